/*
 * Turns a JSON page spec into WPF elements and works out focus targets from the same spec.
 * AutoFocusItems walks the tree through ChildNodes and returns readable nodes only when
 * HasInteractiveNode finds no interactive node within depth 8. Build clones the spec, creates a
 * vertical root StackPanel and passes it to BuildNode. Add is the step applied to each element: it
 * sets tab order, automation id, gestures and a scope tag, parents the element, then calls TryLook
 * and starts any animations. TryLook must run after the element is in its host, because it may
 * replace a non-Control with a Border at the same index in that host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Security.Cryptography;
using Path = System.IO.Path;

namespace VelnoNex.Win;

/// <summary>
/// Declarative page engine. A page is one JSON document: a tree of nodes, each with a "type"
/// field, rendered to native WPF elements via UiKit.
/// </summary>
public static partial class UiPage
{
    /// <summary>
    /// Lists the readable nodes (label, focus key) of a page as focus targets,
    /// but only when the page holds no interactive node.
    /// </summary>
    public static List<(string Label, string FocusKey)> AutoFocusItems(JsonElement spec)
    {
        var output = new List<(string Label, string FocusKey)>();
        // An empty list is returned for a non-object spec, or as soon as any interactive node is
        // found, so a page with one button yields no auto focus items at all.
        if (spec.ValueKind != JsonValueKind.Object || HasInteractiveNode(spec, 0)) return output;
        CollectReadableNodes(spec, output, 0);
        return output;
    }

    private static bool HasInteractiveNode(JsonElement spec, int depth)
    {
        // Nodes deeper than depth 8 count as non-interactive, so a button nested at depth 9 does
        // not suppress auto focus items. Visibility is not checked here, so a hidden input still
        // counts.
        if (depth > 8 || spec.ValueKind != JsonValueKind.Object) return false;
        var type = UiKit.Str(spec, "type");
        if (type is "input" or "combo" or "check" or "color" or "password" or "button" or "switch" or "slider"
            or "number" or "date" or "file" or "rich" or "list" or "tabs" or "md" or "pill_input")
            return true;
        foreach (var child in ChildNodes(spec, type))
            if (HasInteractiveNode(child, depth + 1)) return true;
        return false;
    }

    private static void CollectReadableNodes(JsonElement spec, List<(string Label, string FocusKey)> output, int depth)
    {
        if (depth > 8 || spec.ValueKind != JsonValueKind.Object) return;
        // A falsy "visible" skips the node and its whole subtree, so hidden children never become
        // focus targets.
        if (spec.TryGetProperty("visible", out var visible) && !UiKit.Truthy(visible)) return;
        var type = UiKit.Str(spec, "type");
        if (type is "text" or "heading" or "badge" or "avatar_frame")
        {
            // The label falls back from name to text to initial. For example, an avatar_frame with
            // only initial "A" gives the label "A", and a node with none of the three is skipped.
            var label = UiKit.Str(spec, "name");
            if (label.Length == 0) label = UiKit.Str(spec, "text");
            if (label.Length == 0) label = UiKit.Str(spec, "initial");
            if (label.Length > 0)
            {
                var focus = UiKit.Str(spec, "focus_key");
                var duplicate = false;
                // Skips a label and focus key pair that was already collected; the stored label is
                // trimmed.
                foreach (var item in output)
                    if (item.Label == label && item.FocusKey == focus) { duplicate = true; break; }
                if (!duplicate) output.Add((label.Trim(), focus));
            }
        }
        // Children are visited even below readable nodes, so the output follows a depth-first
        // document order.
        foreach (var child in ChildNodes(spec, type)) CollectReadableNodes(child, output, depth + 1);
    }

    private static IEnumerable<JsonElement> ChildNodes(JsonElement spec, string type)
    {
        // An "items" array takes precedence. Otherwise the children come from an array under a
        // property named after the type, for example "row": [...] for type "row".
        if (spec.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray()) yield return item;
        else if (type.Length > 0 && spec.TryGetProperty(type, out var byType) && byType.ValueKind == JsonValueKind.Array)
            foreach (var item in byType.EnumerateArray()) yield return item;
        // Tabs are added on top of the items. Each tab's children come from its own "items" or
        // "tab" array, and nested tabs are handled recursively.
        if (spec.TryGetProperty("tabs", out var tabs) && tabs.ValueKind == JsonValueKind.Array)
            foreach (var tab in tabs.EnumerateArray())
                foreach (var child in ChildNodes(tab, "tab")) yield return child;
    }

    /// <summary>
    /// Builds a panel tree from a spec.
    /// </summary>
    public static FrameworkElement Build(JsonElement spec, Action<string>? say = null)
    {
        // Clone gives an element that stays valid after its JsonDocument is disposed, so the built
        // tree can keep reading the spec later.
        spec = spec.Clone();
        var root = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
        try { BindFg(root); } catch { }
        // The inputs map and the palette counter are passed into the BuildNode recursion, so every
        // nested node shares them.
        var inputs = new Dictionary<string, TextBox>(); // input name → box
        int palette = 0;
        BuildNode(spec, root, inputs, say, ref palette, 0);
        return root;
    }

    /// <summary>Styles and adds an element, applying tab order, focus id, gestures, scope and animation.</summary>
    private static void Add(System.Windows.Controls.Panel host, FrameworkElement el, JsonElement spec)
    {
        int tab = UiKit.Num(spec, "tab", -1);  // native accessibility/automation tab order
        // The default of -1 means no tab index is set and Focusable is left alone.
        if (tab >= 0)
        {
            el.Focusable = true;
            KeyboardNavigation.SetTabIndex(el, tab);
        }
        var focusKey = UiKit.Str(spec, "focus_key");
        if (focusKey.Length > 0)
        {
            try { AutomationProperties.SetAutomationId(el, "focus-target:" + focusKey); } catch { }
        }
        UiKit.HookGestures(el, null);
        try
        {
            // Falls back to the node's "key" when no scope is declared.
            var scope = UiKit.Str(spec, "scope");
            if (scope.Length == 0) scope = UiKit.Str(spec, "key");
            // A FormStamp tag is copied with only its Scope replaced. Any other existing Tag is
            // overwritten with a "scope:<name>" string.
            if (scope.Length > 0) el.Tag = el.Tag is UiKit.FormStamp s ? s with { Scope = scope } : "scope:" + scope;   // 表单控件的上下文留着，作用域记在里面
        }
        catch { }
        host.Children.Add(el);
        TryLook(el, spec);                      // visual style from overrides, once el has its parent (a non-Control is swapped in place for a tinted/rounded Border)
        // Declarative motion (anim/loop_anim/dur/delay/dir) via UiAnim.
        try
        {
            var anim = UiKit.Str(spec, "anim");
            var loop = UiKit.Str(spec, "loop_anim");
            // dur defaults to 400 and delay to 0. A one-shot anim and a loop_anim can both play,
            // with the same timing and direction.
            var dur = UiKit.Num(spec, "dur", 400);
            var delay = UiKit.Num(spec, "delay", 0);
            var dir = UiKit.Str(spec, "dir");
            if (anim.Length > 0) UiAnim.Play(el, anim, dur, delay, dir, false, default);
            if (loop.Length > 0) UiAnim.Play(el, loop, dur, delay, dir, true, default);
        }
        catch { }
    }
    private static void ApplyPillCombo(ComboBox combo)
    {
        // With no Application or no such resource, the combo keeps its current style.
        if (System.Windows.Application.Current?.TryFindResource("UiPillCombo") is Style style) combo.Style = style;
    }
    private static void ApplyPillNavButton(Button button)
    {
        if (System.Windows.Application.Current?.TryFindResource("UiPillNavButton") is Style style) button.Style = style;
    }
    private static void TryLook(FrameworkElement el, JsonElement spec)
    {
        // The whole body is inside one try, so an exception midway keeps the overrides already
        // applied and skips the rest.
        try
        {
            // Applies the node's fg/bg/radius/bold/size/align/halign/valign/opacity/margin overrides.
        var fg = UiKit.Str(spec, "fg"); var bg = UiKit.Str(spec, "bg");
        var radius = UiKit.Num(spec, "radius", 0);
        // Bold applies only when the property is present and truthy.
        var bold = spec.TryGetProperty("bold", out var b0) && UiKit.Truthy(b0);
        var size = UiKit.Num(spec, "size", 0);
        var align = UiKit.Str(spec, "align"); var halign = UiKit.Str(spec, "halign");
        var valign = UiKit.Str(spec, "valign");
        // -1 marks opacity as unset, and only values from 0 to 1 are applied later.
        var opacity = UiKit.Num(spec, "opacity", -1);
        var margin = UiKit.Str(spec, "margin");
        if (el is TextBlock tb)
        {
            if (fg.Length > 0) tb.Foreground = UiAnim.Color(fg, tb.Foreground);
            if (bold) tb.FontWeight = System.Windows.FontWeights.Bold;
            if (size > 0) tb.FontSize = size;
            // "align" sets text alignment inside a TextBlock only. Placing the element itself is
            // left to halign.
            if (align == "center") tb.TextAlignment = System.Windows.TextAlignment.Center;
            else if (align == "right") tb.TextAlignment = System.Windows.TextAlignment.Right;
        }
        // font_weight applies to labels and controls alike; unknown values fall back to bold.
        var fontWeight = UiKit.Str(spec, "font_weight");
        // font_weight runs after the TextBlock bold step, so it wins there. For a Control, the
        // bold step below runs afterwards: bold true with font_weight "normal" ends up Normal on a
        // TextBlock but Bold on a Control.
        if (fontWeight.Length > 0)
        {
            FontWeight resolved;
            switch (fontWeight.Trim().ToLowerInvariant())
            {
                case "900": case "black": case "heavy": resolved = System.Windows.FontWeights.Black; break;
                case "800": case "extrabold": case "extra-bold": resolved = System.Windows.FontWeights.ExtraBold; break;
                case "700": case "bold": resolved = System.Windows.FontWeights.Bold; break;
                case "600": case "semibold": case "semi-bold": resolved = System.Windows.FontWeights.SemiBold; break;
                case "400": case "normal": resolved = System.Windows.FontWeights.Normal; break;
                // Unlisted values such as "500" or "300" resolve to Bold.
                default: resolved = System.Windows.FontWeights.Bold; break;
            }
            if (el is TextBlock textWeight) textWeight.FontWeight = resolved;
            else if (el is Control controlWeight) controlWeight.FontWeight = resolved;
        }
        if (el is Control c)
        {
            if (fg.Length > 0) c.Foreground = UiAnim.Color(fg, c.Foreground);
            if (bold) c.FontWeight = System.Windows.FontWeights.Bold;
            if (size > 0) c.FontSize = size;
            // A background override also sets the Control's border thickness to 0.
            if (bg.Length > 0) { c.Background = UiAnim.Color(bg, c.Background); c.BorderThickness = new System.Windows.Thickness(0); }
            if (radius > 0)
            {
                // a Control doesn't clip its background to a radius — give buttons a rounded Border template
                var px = UiKit.Style("button", "pad_x", 0); var py = UiKit.Style("button", "pad_y", 0);
                if (px > 0 || py > 0) c.Padding = new System.Windows.Thickness(px, py, px, py);
                if (el is Button rbtn)
                {
                    // The new template is a Border bound to the button's Background, BorderBrush,
                    // BorderThickness and Padding, with the content centered inside it.
                    var tmpl = new System.Windows.Controls.ControlTemplate(typeof(Button));
                    var bd = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                    bd.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(radius));
                    bd.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BackgroundProperty));
                    bd.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BorderBrushProperty));
                    bd.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BorderThicknessProperty));
                    bd.SetValue(System.Windows.Controls.Border.PaddingProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.PaddingProperty));
                    var cp = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
                    cp.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                    cp.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                    bd.AppendChild(cp);
                    tmpl.VisualTree = bd;
                    rbtn.Template = tmpl;
                }
            }
        }
        // Example: a TextBlock with radius 8 is wrapped in a Border with CornerRadius 8 and
        // Padding 6; with bg only, the Padding is 0.
        if (bg.Length > 0 || radius > 0)
        {
            // Non-Control widgets get a rounded, tinted Border frame in their place.
            if (!(el is Control))
            {
                // The swap only happens when the parent is a Panel and still holds the element,
                // which is why Add calls TryLook after Children.Add.
                if (el.Parent is System.Windows.Controls.Panel prt)
                {
                    int i = prt.Children.IndexOf(el);
                    if (i >= 0)
                    {
                        prt.Children.RemoveAt(i);
                        var border = new Border { Child = el, CornerRadius = new System.Windows.CornerRadius(Math.Max(0, radius)), Padding = new System.Windows.Thickness(radius > 0 ? 6 : 0) };
                        if (bg.Length > 0) border.Background = UiAnim.Color(bg, null);
                        // The frame copies only a Left horizontal alignment, plus any recognized
                        // valign, so a wrapped element still lines up inside its parent.
                        if (el.HorizontalAlignment == System.Windows.HorizontalAlignment.Left) border.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        if (valign == "center") border.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        else if (valign == "top") border.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        else if (valign == "bottom") border.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        else if (valign == "stretch") border.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                        prt.Children.Insert(i, border);
                    }
                }
            }
        }
        // a height override pins the element's height
        var height = UiKit.Num(spec, "height", 0);
        // Height, halign, valign, opacity and margin are set on the element itself, so for a
        // wrapped element they land inside the Border, not on it.
        if (height > 0) el.Height = height;
        if (halign == "center") el.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        else if (halign == "right") el.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        else if (halign == "stretch") el.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        if (valign == "center") el.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        else if (valign == "top") el.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        else if (valign == "bottom") el.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
        else if (valign == "stretch") el.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        if (opacity >= 0 && opacity <= 1) el.Opacity = opacity;
        // A margin string that UiKit.Thick cannot parse leaves the existing margin unchanged.
        if (margin.Length > 0) { var th = UiKit.Thick(margin); if (th.HasValue) el.Margin = th.Value; }
        } catch { }
    }
}
