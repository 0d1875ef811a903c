/*
 * Turns a JSON element tree into WPF controls, recursing through containers and appending each
 * built element to a host panel through Add. Container nodes (col, row, grid, either declared by
 * "type" or implied by a key holding the child array) build a StackPanel or Grid. Each child gets
 * its own vertical StackPanel, is rendered at depth + 1, and is kept only if it produced
 * something. Leaf nodes branch on type to build text, buttons, inputs, pill-shaped fields, a
 * birthday picker, images, progress bars or lists; unknown types go to BuildExtra before falling
 * back to a list. The caller's inputs dictionary collects text boxes by key, say is passed on to
 * action calls, and seq is a tab counter shared by reference through the whole walk.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Text.Json;

namespace VelnoNex.Win;

/// <summary>Renders a fragment into WPF.</summary>
public static partial class UiPage
{
    /// <summary>
    /// Recursive core of the renderer. spec is one node and host receives what it builds. inputs
    /// and seq are shared across the whole walk, and depth counts nesting. A node that is unusable,
    /// hidden or renders nothing adds nothing to host; containers rely on this to drop such
    /// children.
    /// </summary>
    static void BuildNode(JsonElement spec, Panel host, Dictionary<string, TextBox> inputs, Action<string> say, ref int seq, int depth)
    {
        // Any value that isn't a JSON object, and any node at a depth above 6, is dropped
        // silently. Each recursion passes depth + 1, so this limit caps nesting, not the number of
        // nodes.
        if (spec.ValueKind != JsonValueKind.Object || depth > 6) return;
        var t = UiKit.Str(spec, "type");
        // Containers are implicit: { "col": [ ... ] }, { "row": [ ... ] },
        // { "grid": [ ... ], "cols": N } — drawn, authored, and diffable as
        // if they were declared.
        if (t.Length == 0) t = spec.TryGetProperty("col", out _) ? "col" : spec.TryGetProperty("row", out _) ? "row" : spec.TryGetProperty("grid", out _) ? "grid" : "";
        // A node with neither a type nor one of the three container keys has nothing to render.
        if (t.Length == 0) return;

        // pad and gap are read for every node but only the container branch uses them. Both
        // default to 0, which turns the related margins off.
        var pad = UiKit.Num(spec, "pad", 0);
        var gap = UiKit.Num(spec, "gap", 0);

        // Containers build a panel, render each child into it and return here; leaves carry on
        // below.
        if (t is "col" or "row" or "grid")
        {
            Panel panel;
            if (t == "grid")
            {
                var grid = new Grid();
                // A cols value below 1 still yields one column, so cols 0 renders a single-column
                // grid. All columns are star-sized and share the width equally.
                var gridColumns = UiKit.Num(spec, "cols", 1);
                for (var c = 0; c < Math.Max(1, gridColumns); c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                panel = grid;
            }
            else if (t == "row" && spec.TryGetProperty("equal", out var equalCols) && UiKit.Truthy(equalCols))
            {
                // An equal row is a Grid with one star column per entry of "items". The count
                // comes only from the "items" array, and a missing or empty array still gives one
                // column.
                var grid = new Grid();
                var count = spec.TryGetProperty("items", out var ec) && ec.ValueKind == JsonValueKind.Array ? ec.GetArrayLength() : 0;
                for (var c = 0; c < Math.Max(1, count); c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                panel = grid;
            }
            else if (t == "row" && spec.TryGetProperty("auto_cols", out var autoCols) && UiKit.Truthy(autoCols))
            {
                // auto_cols sizes each column to its content instead of splitting the width. equal
                // is tested first, so a spec with both flags gets equal columns.
                var grid = new Grid();
                var count = spec.TryGetProperty("items", out var ac) && ac.ValueKind == JsonValueKind.Array ? ac.GetArrayLength() : 0;
                for (var c = 0; c < Math.Max(1, count); c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                panel = grid;
            }
            else panel = new StackPanel { Orientation = t == "row" ? Orientation.Horizontal : Orientation.Vertical };
            // pad becomes the container's outer margin on all four sides; it does not space the
            // children apart.
            if (pad > 0) panel.Margin = new Thickness(pad);
            // Children come from "items" when that is an array. Otherwise they come from the array
            // stored under the type's own key, as in { "row": [ ... ] }.
            if (!spec.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                spec.TryGetProperty(t, out items); // implicit container: the array is the value itself
            // itemIndex counts only children that actually rendered, so grid cells and row gaps
            // close up around skipped children.
            var itemIndex = 0;
            if (items.ValueKind == JsonValueKind.Array) foreach (var child in items.EnumerateArray())
            {
                if (panel is Grid gapGrid && gap > 0) gapGrid.Margin = new Thickness(pad);
                // Each grid child after the first adds one Auto row. An Auto row that ends up with
                // no child in it measures to zero height.
                if (t == "grid" && panel is Grid itemGrid && itemIndex > 0) itemGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The wrapper, not the child, receives grid placement and gap margins, so a child
                // spec needs no layout fields of its own.
                var wrap = new StackPanel { Orientation = Orientation.Vertical };
                if (t == "row" && UiKit.Str(spec, "valign") == "center") wrap.VerticalAlignment = VerticalAlignment.Center;
                // In a row, every item except the first gets a left gap. In a col, every item gets
                // a bottom gap, including the last. Grids get no per-item gap. Example: gap 8 in a
                // row of three gives left margins 0, 8 and 8.
                if (gap > 0 && t == "row") wrap.Margin = new Thickness(itemIndex == 0 ? 0 : gap, 0, 0, 0);
                else if (gap > 0 && t != "grid") wrap.Margin = new Thickness(0, 0, 0, gap);
                // The recursion shares inputs, say and seq, so tab numbers keep counting across
                // nested containers.
                BuildNode(child, wrap, inputs, say, ref seq, depth + 1);
                // A wrapper that received nothing is discarded before itemIndex advances.
                if (wrap.Children.Count == 0) continue;
                if (panel is Grid grid)
                {
                    // A row grid places item n in column n, clamped to the last defined column, so
                    // any children beyond the column count share that last column.
                    if (t == "row") { Grid.SetRow(wrap, 0); Grid.SetColumn(wrap, Math.Min(itemIndex, grid.ColumnDefinitions.Count - 1)); }
                    else
                    {
                        // Grid cells fill left to right and then wrap. Example: with cols 3,
                        // itemIndex 4 gives row 4 / 3 = 1 and column 4 % 3 = 1, the middle cell of
                        // the second row. With cols 1, each child takes its own row in column 0.
                        var columns = Math.Max(1, UiKit.Num(spec, "cols", 1));
                        var cellRow = columns > 1 ? itemIndex / columns : itemIndex;
                        var cellColumn = columns > 1 ? itemIndex % columns : 0;
                        Grid.SetRow(wrap, cellRow); Grid.SetColumn(wrap, cellColumn);
                    }
                }
                panel.Children.Add(wrap);
                itemIndex++;
            }
            // An empty container adds nothing, so a nested container whose children all dropped
            // out also vanishes from its parent.
            if (panel.Children.Count > 0) Add(host, panel, spec);
            return;
        }
        // visible false hides a leaf before it takes a tab number. Containers return above this
        // point, so they never check the flag.
        if (spec.TryGetProperty("visible", out var visibleValue) && !UiKit.Truthy(visibleValue)) return;
        var tab = UiKit.Num(spec, "tab", -1);
        // A leaf without a tab takes the next number from the shared counter. An explicit tab
        // pushes the counter up, so later automatic numbers follow it. Example: from seq 3, an
        // untabbed node gets 4, a node with tab 10 lifts seq to 10, and the next untabbed node
        // gets 11.
        if (tab < 0) tab = ++seq; else seq = Math.Max(seq, tab);
        var name = UiKit.Str(spec, "name");
        var act = UiKit.Str(spec, "act"); var view = UiKit.Str(spec, "view");
        // act, view and params are read once for every leaf type. params keeps its raw JSON text
        // and stays empty unless it is an object, so a params array or string is ignored.
        var prm = spec.TryGetProperty("params", out var evp) && evp.ValueKind == JsonValueKind.Object ? evp.GetRawText() : "";
        switch (t)
        {
            case "text":
            {
                // The text case reads tab directly from the spec. Only an explicit tab adds the
                // focus element below; the number taken from the shared counter is not used here.
                var tabIndex = UiKit.Num(spec, "tab", -1);
                var tb = new TextBlock { Text = UiKit.Str(spec, "text"), FontSize = UiKit.Num(spec, "font", 15), TextWrapping = TextWrapping.Wrap };
                // Any exception from the resource lookup is ignored, and the text keeps its
                // default foreground.
                try { tb.SetResourceReference(TextBlock.ForegroundProperty, "TextFg"); } catch { }
                if (name.Length > 0) try { AutomationProperties.SetName(tb, name); } catch { }
                Add(host, tb, spec);
                if (tabIndex >= 0)
                {
                    // A 1×1, fully transparent, non-hit-testable element placed with the text
                    // gives it a keyboard stop at the explicit tab index. It carries name as its
                    // SpokenText. The visible TextBlock itself is not a tab stop.
                    var focusText = new A11yFocusText { Width = 1, Height = 1, Opacity = 0, IsHitTestVisible = false, SpokenText = name, InitialFocus = UiKit.Truthy(spec.TryGetProperty("initial_focus", out var iniFocus) ? iniFocus : default) };
                    focusText.HorizontalAlignment = HorizontalAlignment.Left;
                    focusText.VerticalAlignment = VerticalAlignment.Top;
                    KeyboardNavigation.SetTabIndex(focusText, tabIndex);
                    if (name.Length > 0) try { AutomationProperties.SetName(focusText, name); } catch { }
                    // auto_focus waits for Loaded and then queues the focus call at Input
                    // priority, so focus is set only once the element is in the visual tree.
                    if (UiKit.Truthy(spec.TryGetProperty("auto_focus", out var autoFocus) ? autoFocus : default))
                        focusText.Loaded += (_, _) => focusText.Dispatcher.BeginInvoke(() => Keyboard.Focus(focusText), System.Windows.Threading.DispatcherPriority.Input);
                    Add(host, focusText, spec);
                }
                break;
            }
            case "divider":
            {
                var line = new Border { Height = 1, Margin = new Thickness(0, 6, 0, 6) };
                try { line.SetResourceReference(Border.BackgroundProperty, "BorderFg"); } catch { }
                Add(host, line, spec);
                break;
            }
            case "button":
            {
                // ResolveLocalAppButton supplies the label, action, params and spoken name, given
                // the spec's values and local_app_name. view and close still come straight from
                // the spec.
                var buttonSpec = ResolveLocalAppButton(spec, UiKit.Str(spec, "text"), act, prm, name, UiKit.Str(spec, "local_app_name"));
                var b = new Button { Content = buttonSpec.Text };
                // Height and font size fall back from the spec to the shared button style and then
                // to 0. A value of 0 leaves the WPF default in place.
                var height = UiKit.Num(spec, "height", UiKit.Style("button", "height", 0));
                if (height > 0) b.MinHeight = height;
                var controlWidth = UiKit.Num(spec, "width", 0);
                if (controlWidth > 0) b.MinWidth = controlWidth;
                var padX = UiKit.Style("button", "pad_x", 0);
                var padY = UiKit.Style("button", "pad_y", 0);
                if (padX > 0 || padY > 0) b.Padding = new Thickness(padX, padY, padX, padY);
                var buttonFont = UiKit.Num(spec, "size", UiKit.Style("button", "font", 0));
                if (buttonFont > 0) b.FontSize = buttonFont;
                if (UiKit.StyleBool("button", "bold", false)) b.FontWeight = FontWeights.Bold;
                b.BorderThickness = new Thickness(0);
                b.HorizontalAlignment = HorizontalAlignment.Left; var buttonName = buttonSpec.Name;
                try { AutomationProperties.SetName(b, buttonName); } catch { } var doClose = spec.TryGetProperty("close", out var cl) && UiKit.Truthy(cl);
                // Click priority: close wins, then the resolved action through GoOrRun with the
                // say callback, then view navigation. With none of these set, the button does
                // nothing.
                b.Click += (_, _) => { if (doClose) UiHost.CloseSurface(); else if (buttonSpec.Act.Length > 0) UiKit.GoOrRun(buttonSpec.Act, buttonSpec.Prm, say); else if (view.Length > 0) UiHost.Show(view); };
                UiKit.PressFeedback(b);
                Add(host, b, spec);
                break;
            }
            case "input":
            {
                // value seeds the text. The box is reachable later through the inputs dictionary
                // under its key.
                var box = new TextBox { Text = UiKit.Str(spec, "value") };
                var multi = UiKit.Truthy(spec.TryGetProperty("multi", out var ml) ? ml : default);
                var roInput = UiKit.Truthy(spec.TryGetProperty("readonly", out var roi) ? roi : default);
                var inHeight = UiKit.Num(spec, "height", 0);
                var inMax = UiKit.Num(spec, "max_height", 0);
                box.AcceptsReturn = multi; box.TextWrapping = TextWrapping.Wrap;
                // Single-line boxes get a 34 px minimum height and no vertical scrollbar.
                // Multi-line boxes have no minimum and show a scrollbar when their content
                // overflows.
                box.IsReadOnly = roInput; box.IsTabStop = true; box.MinHeight = multi ? 0 : 34; box.VerticalScrollBarVisibility = multi ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
                if (inHeight > 0) box.Height = inHeight;
                // A multi-line box without max_height is capped at 300, so long text scrolls
                // inside the box instead of growing the page.
                if (inMax <= 0 && multi) inMax = 300;
                if (inMax > 0) box.MaxHeight = inMax;
                // For multi-line boxes, the paging, Home/End and arrow keys are marked unhandled
                // during the preview phase, which leaves them for the box's own caret movement.
                if (multi) box.PreviewKeyDown += (_, e) => { if (e.Key is Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Left or Key.Up or Key.Right or Key.Down) e.Handled = false; };
                // The spoken name falls back to key when name is empty.
                var an = name.Length > 0 ? name : UiKit.Str(spec, "key"); try { AutomationProperties.SetName(box, an); } catch { }
                // A box registers under its key. An empty key keeps it out of inputs, and a
                // repeated key replaces the earlier box, so the last one rendered wins.
                var key = UiKit.Str(spec, "key"); box.Tag = key; if (key.Length > 0) inputs[key] = box;
                // Enter in a single-line box is consumed and calls UiHost.SaveAndBack. Multi-line
                // boxes accept Enter as a newline instead.
                if (box.AcceptsReturn is false) box.KeyDown += (_, e) => { if (e.Key == Key.Enter || e.Key == Key.Return) { e.Handled = true; UiHost.SaveAndBack(); } };
                Add(host, box, spec);
                break;
            }
            case "pill_input":
            {
                var label = UiKit.Str(spec, "label"); var meta = UiKit.Str(spec, "meta");
                var key = UiKit.Str(spec, "key"); var multi = UiKit.Truthy(spec.TryGetProperty("multi", out var pm) ? pm : default);
                // Pill height never drops below 50, whatever the spec says.
                var pillHeight = Math.Max(50, UiKit.Num(spec, "height", 50));
                var box = new TextBox
                {
                    Text = UiKit.Str(spec, "value"), AcceptsReturn = multi,
                    BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                    Foreground = UiKit.Tb("TextFg"), CaretBrush = UiKit.Tb("TextFg"), FontSize = 16, Padding = new Thickness(0),
                    // Single-line pill: one line only, VERTICALLY CENTERED,
                    // scrolls horizontally like a native input. Multi is the
                    // opposite: wrap at the right margin, top aligned.
                    TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    VerticalContentAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center,
                    VerticalScrollBarVisibility = multi ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
                    IsTabStop = true,
                };
                // Caption, field and optional meta sit in one grid row. Caption and meta size to
                // their content, and the field takes the remaining width.
                var caption = new TextBlock { Text = label, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = UiKit.Tb("TextFg"), VerticalAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
                var content = new Grid();
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (meta.Length > 0) content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                content.Children.Add(caption);
                Grid.SetColumn(box, 1); content.Children.Add(box);
                if (meta.Length > 0)
                {
                    var metaText = new TextBlock { Text = meta, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = UiKit.Tb("Accent"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    var metaCapsule = new Border
                    {
                        Height = 32, Padding = new Thickness(10, 0, 10, 0), CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1),
                        BorderBrush = UiKit.Tb("CardBorder"), Background = UiKit.Tb("SelectedBg"), Child = metaText,
                    };
                    // The meta capsule is wrapped in a focusable ListBoxItem so the keyboard can
                    // reach it and it is announced by its own text. Its border thickens to the
                    // focus ring while focus is inside it.
                    var metaItem = new ListBoxItem
                    {
                        Content = metaCapsule, Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(0),
                        Background = Brushes.Transparent, BorderThickness = new Thickness(0), Focusable = true, IsTabStop = true,
                        HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    AutomationProperties.SetName(metaItem, meta);
                    metaItem.IsKeyboardFocusWithinChanged += (_, _) => { var focused = metaItem.IsKeyboardFocusWithin; metaCapsule.BorderBrush = focused ? UiKit.Tb("FocusRing") : UiKit.Tb("CardBorder"); metaCapsule.BorderThickness = new Thickness(focused ? 2 : 1); };
                    Grid.SetColumn(metaItem, 2); content.Children.Add(metaItem);
                    // Source order is the keyboard order: field first, then meta.
                    KeyboardNavigation.SetTabIndex(box, 0);
                    KeyboardNavigation.SetTabIndex(metaItem, 1);
                }
                // Single-line pills use half their height as the corner radius, which gives fully
                // round ends; multi-line pills use a fixed 18. Example: height 60 gives radius 30.
                var outer = new Border
                {
                    Height = pillHeight, Padding = multi ? new Thickness(18, 12, 18, 12) : new Thickness(18, 0, 18, 0), CornerRadius = new CornerRadius(multi ? 18 : pillHeight / 2),
                    BorderThickness = new Thickness(1),
                    BorderBrush = UiKit.Tb("CardBorder"), Background = UiKit.Tb("CardBg"),
                    Child = content,
                };
                // Continue lets Tab move through the field and meta, then out of the pill to the
                // next element.
                KeyboardNavigation.SetTabNavigation(outer, KeyboardNavigationMode.Continue);
                // The field's spoken name falls back to the visible label.
                AutomationProperties.SetName(box, name.Length > 0 ? name : label);
                box.Tag = key; if (key.Length > 0) inputs[key] = box;
                // Enter saves and goes back. The exception is a multi-line pill with Shift held,
                // where Enter passes through and inserts a newline. The help text on the next line
                // announces the same rule.
                box.KeyDown += (_, e) => { if (e.Key == Key.Enter && (!multi || (Keyboard.Modifiers & ModifierKeys.Shift) == 0)) { e.Handled = true; UiHost.SaveAndBack(); } };
                AutomationProperties.SetHelpText(box, multi ? "按回车保存，Shift 加回车换行" : "按回车保存");
                // Pill focus feedback: the ring follows focus INTO the field,
                // so arriving here is visible without first pressing a key.
                outer.IsKeyboardFocusWithinChanged += (_, _) =>
                {
                    var focused = outer.IsKeyboardFocusWithin;
                    outer.BorderBrush = focused ? UiKit.Tb("FocusRing") : UiKit.Tb("CardBorder");
                    outer.BorderThickness = new Thickness(focused ? 2 : 1);
                };
                Add(host, outer, spec);
                break;
            }
            case "pill_combo":
            {
                var label = UiKit.Str(spec, "label");
                var key = UiKit.Str(spec, "key");
                var pillHeight = Math.Max(50, UiKit.Num(spec, "height", 50));
                var caption = new TextBlock { Text = label, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = UiKit.Tb("TextFg"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
                var combo = new ComboBox
                {
                    BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = UiKit.Tb("TextFg"), FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center, IsTabStop = true,
                };
                // The same ApplyPillCombo and input setup is used for the birthday picker's
                // combos, so all pill combos look alike.
                ApplyPillCombo(combo);
                UiKit.Sk(combo, "input");
                // Options may be plain strings, where text and value are both the string, or
                // objects with text and value fields. Each value is kept in the item's Tag for
                // saving.
                if (spec.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Array)
                    foreach (var option in options.EnumerateArray())
                    {
                        var text = option.ValueKind == JsonValueKind.String ? option.GetString() ?? "" : UiKit.Str(option, "text");
                        var value = option.ValueKind == JsonValueKind.Object ? UiKit.Str(option, "value") : text;
                        combo.Items.Add(new ComboBoxItem { Content = text, Tag = value });
                    }
                // index selects the starting option. Without it, the first option is chosen, or
                // none when there are no options. No handler is attached yet, so this selection is
                // not saved.
                combo.SelectedIndex = UiKit.Num(spec, "index", combo.Items.Count > 0 ? 0 : -1);
                var content = new Grid();
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                content.Children.Add(caption);
                Grid.SetColumn(combo, 1);
                content.Children.Add(combo);
                var outer = new Border
                {
                    Height = pillHeight, Padding = new Thickness(18, 0, 12, 0),
                    CornerRadius = new CornerRadius(pillHeight / 2), BorderThickness = new Thickness(1),
                    BorderBrush = UiKit.Tb("CardBorder"), Background = UiKit.Tb("CardBg"), Child = content,
                };
                AutomationProperties.SetName(combo, name.Length > 0 ? name : label);
                // Only selections made while keyboard focus is inside the combo are written to
                // SettingsBackend under key. The saved value is the item's Tag, or an empty string
                // when the Tag is null.
                combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is ComboBoxItem item && combo.IsKeyboardFocusWithin) SettingsBackend.SetValue(key, item.Tag?.ToString() ?? ""); };
                outer.IsKeyboardFocusWithinChanged += (_, _) =>
                {
                    var focused = outer.IsKeyboardFocusWithin;
                    outer.BorderBrush = focused ? UiKit.Tb("FocusRing") : UiKit.Tb("CardBorder");
                    outer.BorderThickness = new Thickness(focused ? 2 : 1);
                };
                Add(host, outer, spec);
                break;
            }
            case "pill_nav":
            {
                var label = UiKit.Str(spec, "label"); var value = UiKit.Str(spec, "value");
                var pillHeight = Math.Max(50, UiKit.Num(spec, "height", 50));
                // Label, value and arrow share one row. The label sizes to its content, the value
                // is right-aligned in the stretch column and trimmed with an ellipsis, and the
                // arrow sits at the end.
                var content = new Grid(); content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                content.Children.Add(new TextBlock { Text = label, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = UiKit.Tb("TextFg"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) });
                var valueText = new TextBlock { Text = value, FontSize = 15, Foreground = UiKit.Tb("TextMuted"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(valueText, 1); content.Children.Add(valueText);
                var arrow = new TextBlock { Text = "›", FontSize = 20, Foreground = UiKit.Tb("TextMuted"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }; Grid.SetColumn(arrow, 2); content.Children.Add(arrow);
                var button = new Button
                {
                    Content = content, Height = pillHeight, Padding = new Thickness(18, 0, 12, 0),
                    Background = UiKit.Tb("CardBg"), BorderBrush = UiKit.Tb("CardBorder"), BorderThickness = new Thickness(1),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center,
                };
                ApplyPillNavButton(button);
                // Without name, the spoken name joins label and value, so the current value is
                // announced along with the field.
                AutomationProperties.SetName(button, name.Length > 0 ? name : label + "：" + value);
                // Unlike the plain button, pill_nav runs act through UiHost.Act rather than
                // GoOrRun, and it has no close option.
                button.Click += (_, _) => { if (act.Length > 0) UiHost.Act(act, prm); else if (view.Length > 0) UiHost.Show(view); };
                Add(host, button, spec);
                break;
            }
            case "birthday_picker":
            {
                // The birthday row is at least 54 tall.
                var label = UiKit.Str(spec, "label"); var pillHeight = Math.Max(54, UiKit.Num(spec, "height", 54));
                var caption = new TextBlock { Text = label, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = UiKit.Tb("TextFg"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
                var showCombo = new ComboBox
                {
                    Width = 92, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                    Foreground = UiKit.Tb("TextFg"), FontSize = 15, IsTabStop = true, VerticalAlignment = VerticalAlignment.Center,
                };
                ApplyPillCombo(showCombo);
                UiKit.Sk(showCombo, "input");
                // Index 0 means show (Tag "1") and index 1 means hide (Tag "0"). The rest of this
                // case tests SelectedIndex, not the Tag.
                showCombo.Items.Add(new ComboBoxItem { Content = "展示", Tag = "1" });
                showCombo.Items.Add(new ComboBoxItem { Content = "不展示", Tag = "0" });
                var showIndex = UiKit.Num(spec, "show_index", 1);
                // show_index defaults to 1 and is clamped into the range 0..1, so the picker
                // starts hidden unless the spec says otherwise.
                showCombo.SelectedIndex = Math.Max(0, Math.Min(1, showIndex));
                AutomationProperties.SetName(showCombo, "生日展示状态");
                var yearCombo = DateCombo("出生年", 92);
                var monthCombo = DateCombo("出生月", 62);
                var dayCombo = DateCombo("出生日", 62);
                var thisYear = DateTime.Today.Year;
                // Years run from the current year down to 1900, newest first. Months and days are
                // two-digit strings, and every month lists 31 days, so impossible dates are
                // filtered out when saving.
                for (var y = thisYear; y >= 1900; y--) yearCombo.Items.Add(y.ToString());
                for (var m = 1; m <= 12; m++) monthCombo.Items.Add(m.ToString("00"));
                for (var d = 1; d <= 31; d++) dayCombo.Items.Add(d.ToString("00"));
                // Preselection needs an exact string match against the lists. A month of "5"
                // selects nothing, while "05" selects the fifth month.
                var wantYear = UiKit.Str(spec, "year"); var wantMonth = UiKit.Str(spec, "month"); var wantDay = UiKit.Str(spec, "day");
                yearCombo.SelectedItem = yearCombo.Items.Contains(wantYear) ? wantYear : null;
                monthCombo.SelectedItem = monthCombo.Items.Contains(wantMonth) ? wantMonth : null;
                dayCombo.SelectedItem = dayCombo.Items.Contains(wantDay) ? wantDay : null;
                // The starting value is recorded before any handler is attached. As a result,
                // building the picker never submits, and later saves skip when nothing has
                // changed.
                var lastBirthdayValue = birthdayValue();
                // 当前值：展示状态|年|月|日，没变就不重复提交
                string birthdayValue() => showCombo.SelectedIndex + "|" + yearCombo.Text + "|" + monthCombo.Text + "|" + dayCombo.Text;
                // update simply calls save, so selection changes and focus loss both end up in the
                // same routine.
                void update() => save();
                void save()
                {
                    var current = birthdayValue();
                    // An unchanged state is never submitted twice. This value is only updated
                    // after a submit, so an incomplete date is tried again on each later change.
                    if (current == lastBirthdayValue) return;
                    // Hiding submits straight away with show "0" and the combo texts as they are,
                    // even when they are blank or partial.
                    if (showCombo.SelectedIndex != 0)
                    {
                        lastBirthdayValue = current;
                        if (act.Length > 0) UiKit.GoOrRun(act, JsonSerializer.Serialize(new { show = "0", year = yearCombo.Text, month = monthCombo.Text, day = dayCombo.Text }), say);
                        return;
                    }
                    // 展示时只提交完整且存在的日期
                    if (!int.TryParse(yearCombo.Text, out var year) || !int.TryParse(monthCombo.Text, out var month) || !int.TryParse(dayCombo.Text, out var day)
                        || year < 1900 || year > thisYear || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return;
                    // Reaching this line means the date passed the check above: year, month and
                    // day all parsed, the year lies between 1900 and this year, and the day
                    // exists. For example, 2023-02-29 stops above because February 2023 has 28
                    // days.
                    lastBirthdayValue = current;
                    // A shown date is sent as unpadded numbers, so month "05" goes out as "5".
                    // This differs from the raw texts sent when hidden.
                    if (act.Length > 0) UiKit.GoOrRun(act, JsonSerializer.Serialize(new { show = "1", year = year.ToString(), month = month.ToString(), day = day.ToString() }), say);
                }
                // The date combos are visible only while index 0 (show) is selected, both at start
                // and after each change below.
                var datePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), Visibility = showCombo.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed };
                yearCombo.Margin = new Thickness(0, 0, 6, 0); monthCombo.Margin = new Thickness(0, 0, 6, 0);
                datePanel.Children.Add(yearCombo); datePanel.Children.Add(monthCombo); datePanel.Children.Add(dayCombo);
                showCombo.SelectionChanged += (_, _) => { datePanel.Visibility = showCombo.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed; update(); };
                yearCombo.SelectionChanged += (_, _) => update(); monthCombo.SelectionChanged += (_, _) => update(); dayCombo.SelectionChanged += (_, _) => update();
                // Losing focus also calls save, which returns early when nothing has changed.
                yearCombo.LostKeyboardFocus += (_, _) => save(); monthCombo.LostKeyboardFocus += (_, _) => save(); dayCombo.LostKeyboardFocus += (_, _) => save();
                // Escape in any date combo calls UiHost.PreviousOrClose.
                foreach (var item in new[] { yearCombo, monthCombo, dayCombo }) item.KeyDown += (_, e) => { if (e.Key == Key.Escape) UiHost.PreviousOrClose(); };
                var content = new Grid(); content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                content.Children.Add(caption); Grid.SetColumn(showCombo, 1); content.Children.Add(showCombo); Grid.SetColumn(datePanel, 2); content.Children.Add(datePanel);
                var outer = new Border
                {
                    Height = pillHeight, Padding = new Thickness(18, 0, 12, 0), CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(1),
                    BorderBrush = UiKit.Tb("CardBorder"), Background = UiKit.Tb("CardBg"), Child = content,
                };
                outer.IsKeyboardFocusWithinChanged += (_, _) =>
                {
                    var focused = outer.IsKeyboardFocusWithin;
                    outer.BorderBrush = focused ? UiKit.Tb("FocusRing") : UiKit.Tb("CardBorder");
                    outer.BorderThickness = new Thickness(focused ? 2 : 1);
                };
                Add(host, outer, spec);
                break;
            }
            case "image":
            {
                // Height defaults to 160. align accepts center or right; any other value aligns
                // left.
                var img = new Image { Height = UiKit.Num(spec, "height", 160), Stretch = Stretch.Uniform,
                    HorizontalAlignment = UiKit.Str(spec, "align") == "center" ? HorizontalAlignment.Center : UiKit.Str(spec, "align") == "right" ? HorizontalAlignment.Right : HorizontalAlignment.Left };
                var src = UiKit.Str(spec, "src");
                // src goes through AssetPack.Resolve, and OnLoad reads the whole image during
                // EndInit. Any failure is swallowed, leaving an image with no source that still
                // reserves its height.
                if (src.Length > 0) try { var b = new BitmapImage(); b.BeginInit(); b.UriSource = AssetPack.Resolve(src); b.CacheOption = BitmapCacheOption.OnLoad; b.EndInit(); img.Source = b; } catch { }
                var an = name.Length > 0 ? name : UiKit.Str(spec, "alt"); if (an.Length > 0) try { AutomationProperties.SetName(img, an); } catch { }
                // Images become clickable only when act or view is set. act wins and runs through
                // UiHost.Act.
                if (act.Length > 0 || view.Length > 0) { img.Cursor = System.Windows.Input.Cursors.Hand; img.MouseLeftButtonUp += (_, _) => { if (act.Length > 0) UiHost.Act(act, prm); else if (view.Length > 0) UiHost.Show(view); }; }
                Add(host, img, spec);
                break;
            }
            case "progress":
            {
                // max is raised to at least 1 so the bar always has a nonzero range; value is
                // passed through as given.
                var v = new ProgressBar { Minimum = 0, Maximum = Math.Max(1, UiKit.Num(spec, "max", 100)), Value = UiKit.Num(spec, "value", 0), HorizontalAlignment = HorizontalAlignment.Stretch };
                UiKit.Sk(v, "progress"); if (UiKit.Truthy(spec.TryGetProperty("indeterminate", out var iv) ? iv : default)) v.IsIndeterminate = true;
                try { AutomationProperties.SetName(v, name.Length > 0 ? name : "进度"); } catch { }
                Add(host, v, spec);
                break;
            }
            case "list":
            default:
                // Unknown types are offered to BuildExtra first and fall back to a list only when
                // it returns false. The list type itself skips that call.
                if (t != "list" && BuildExtra(t, spec, host, inputs, say, ref seq, depth)) break;
                // height caps the list at 320 by default. Content scrolling makes the list scroll
                // item by item.
                var lb = new ListBox { MaxHeight = UiKit.Num(spec, "height", 320) };
                UiKit.Sk(lb, "list_box");
                ScrollViewer.SetHorizontalScrollBarVisibility(lb, ScrollBarVisibility.Disabled);
                ScrollViewer.SetVerticalScrollBarVisibility(lb, ScrollBarVisibility.Auto);
                ScrollViewer.SetCanContentScroll(lb, true);
                lb.Loaded += (_, _) => SelectFirstListItem(lb);
                var rich = (spec.TryGetProperty("rich", out var rv) && UiKit.Truthy(rv));
                // A list becomes rich either through the rich flag or when any row carries detail,
                // meta, button, icon or badge. A single such row turns every row into a card.
                if (spec.TryGetProperty("rows", out var rr) && rr.ValueKind == JsonValueKind.Array)
                    foreach (var r in rr.EnumerateArray()) { if (UiKit.Str(r, "detail").Length > 0 || UiKit.Str(r, "meta").Length > 0 || UiKit.Str(r, "button").Length > 0 || UiKit.Str(r, "icon").Length > 0 || UiKit.Str(r, "badge").Length > 0) { rich = true; break; } }
                // Rich lists drop the ListBox padding and border and take the card background, so
                // the cards themselves provide the framing.
                if (rich) { lb.Padding = new Thickness(0); lb.BorderThickness = new Thickness(0); try { lb.SetResourceReference(Control.BackgroundProperty, "CardBg"); } catch { } }
                if (spec.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                    foreach (var r in rows.EnumerateArray()) {
                    // Rows without text are skipped in both modes. Plain rows become text items,
                    // with the row's JSON kept in Tag.
                    var text = UiKit.Str(r, "text"); if (text.Length == 0) continue;
                    if (!rich) { lb.Items.Add(new ListBoxItem { Content = text, Tag = r }); continue; }
                    var gapY = UiKit.Num(spec, "row_gap", 8);
                    var minHeight = UiKit.Num(spec, "row_height", 76);
                    var iconSize = Math.Max(32, UiKit.Num(spec, "icon_size", 50));
                    // Card metrics come from the list spec, so every row shares them. The icon
                    // column is at least the icon size plus 6: the defaults give max(50 + 6, 56) =
                    // 56, and icon_size 64 gives 70.
                    var iconColumn = Math.Max(iconSize + 6, UiKit.Num(spec, "icon_column", 56));
                    var textGap = Math.Max(0, UiKit.Num(spec, "text_gap", 10));
                    var rowPadding = UiKit.Thick(UiKit.Str(spec, "row_pad")) ?? new Thickness(12, 9, 12, 9);
                    var sentinel = UiKit.Tb("Accent");
                    var borderBrush = UiKit.Tb("CardBorder");
                    // selected_bg is passed to UiAnim.Color along with the accent brush, and the
                    // result is used as the card's focus fill.
                    var focusBrush = UiAnim.Color(UiKit.Str(spec, "selected_bg"), sentinel);
                    var card = new Border
                    {
                        MinHeight = minHeight,
                        Padding = rowPadding,
                        CornerRadius = new CornerRadius(12),
                        BorderThickness = new Thickness(1),
                        BorderBrush = borderBrush,
                        Background = UiKit.Tb("CardBg"),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                    };
                    var content = new Grid();
                    content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(iconColumn) });
                    content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    // The corner radius scales with the tile: 0.26 × 50 gives 13.
                    var iconTile = new Border
                    {
                        Width = iconSize,
                        Height = iconSize,
                        CornerRadius = new CornerRadius(iconSize * 0.26),
                        Background = sentinel,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    var icon = UiKit.Str(r, "icon");
                    var iconSrc = UiKit.Str(r, "icon_src");
                    var imageLoaded = false;
                    // An icon_src image turns the tile transparent and sits 4 px smaller than it.
                    // If loading fails, the accent tile stays and the vector icon below is tried
                    // instead.
                    if (iconSrc.Length > 0)
                    {
                        try
                        {
                            var image = new BitmapImage();
                            image.BeginInit();
                            image.UriSource = RichListIconUri(iconSrc);
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.EndInit();
                            iconTile.Background = Brushes.Transparent;
                            iconTile.Child = new Image
                            {
                                Source = image,
                                Width = iconSize - 4,
                                Height = iconSize - 4,
                                Stretch = Stretch.Uniform,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                            };
                            imageLoaded = true;
                        }
                        catch { }
                    }
                    // A vector icon is drawn only when no image loaded. Its geometry string comes
                    // from IconPath, and it fills 48% of the tile.
                    if (!imageLoaded && icon.Length > 0) iconTile.Child = new Path { Data = Geometry.Parse(IconPath(icon)), Fill = UiKit.Tb("OnAccent"), Width = iconSize * 0.48, Height = iconSize * 0.48, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(iconTile, 0); content.Children.Add(iconTile);
                    var text_col = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(textGap, 0, textGap, 0) };
                    var badge = UiKit.Str(r, "badge");
                    // Constant, center-aligned title row so the name's vertical
                    // centre never jumps when a badge appears with "已启用".
                    var titleRow = new Grid { VerticalAlignment = VerticalAlignment.Center };
                    // A badge adds a second auto column after the title. Without a badge, the
                    // title gets a single star column.
                    if (badge.Length > 0)
                    {
                        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        // Badge text size is a percentage of 18 with a floor of 9. The default 85
                        // gives 15.3, while 40 would give 7.2 and is raised to 9.
                        var badgeFontPct = UiKit.Num(r, "badge_font_pct", 85);
                        // badge_bg and badge_fg fall back to the accent pair whenever BrushNamed
                        // returns null.
                        var badgeLabel = new Border
                        {
                            Background = UiKit.BrushNamed(UiKit.Str(r, "badge_bg")) ?? UiKit.Tb("Accent"),
                            CornerRadius = new CornerRadius(10),
                            Padding = new Thickness(7, 1, 7, 1),
                            Margin = new Thickness(6, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Child = new TextBlock { Text = badge, FontSize = Math.Max(9, 18 * badgeFontPct / 100.0), FontWeight = FontWeights.SemiBold, Foreground = UiKit.BrushNamed(UiKit.Str(r, "badge_fg")) ?? UiKit.Tb("OnAccent") },
                        };
                        Grid.SetColumn(badgeLabel, 1);
                        titleRow.Children.Add(badgeLabel);
                    }
                    else
                        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    var titleText = new TextBlock { Text = text, FontSize = 18, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Foreground = UiKit.Tb("TextFg") };
                    Grid.SetColumn(titleText, 0);
                    titleRow.Children.Add(titleText);
                    text_col.Children.Add(titleRow);
                    var detail = UiKit.Str(r, "detail");
                    if (detail.Length > 0) text_col.Children.Add(new TextBlock { Text = detail, FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = UiKit.Tb("TextMuted"), Margin = new Thickness(0, 2, 0, 0) });
                    var meta = UiKit.Str(r, "meta");
                    if (meta.Length > 0) text_col.Children.Add(new TextBlock { Text = meta, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = UiKit.Tb("TextMuted"), Margin = new Thickness(0, 2, 0, 0) });
                    Grid.SetColumn(text_col, 1); content.Children.Add(text_col);
                    Button? action = null;
                    // Row buttons go through the same ResolveLocalAppButton as plain buttons, with
                    // the row title as the local app name. After this line, only the resolved
                    // text, action and params are used.
                    var btn = UiKit.Str(r, "button"); var button_act = UiKit.Str(r, "button_act"); var button_params = r.TryGetProperty("button_params", out var bp) && bp.ValueKind == JsonValueKind.Object ? bp.GetRawText() : ""; var bs = ResolveLocalAppButton(r, btn, button_act, button_params, btn, text); btn = bs.Text; button_act = bs.Act; button_params = bs.Prm;
                    // item is assigned only after the button is built. The click handler reads it
                    // at click time, when it already holds this row's ListBoxItem.
                    ListBoxItem item = null!;
                    if (btn.Length > 0)
                    {
                        // Tab skips the action button (IsTabStop is false), but it stays
                        // focusable, so the user reaches it with Right arrow from its row.
                        action = new Button { Content = btn, MinWidth = 74, Height = 34, Padding = new Thickness(14, 2, 14, 2), IsTabStop = false, Focusable = true, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Background = sentinel, Foreground = UiKit.Tb("OnAccent"), BorderThickness = new Thickness(0) };
                        AutomationProperties.SetName(action, btn);
                        // The custom template draws only a rounded border around centred content.
                        // A radius of 17 is half the 34 px height, which gives a pill shape.
                        var template = new ControlTemplate(typeof(Button));
                        var border = new FrameworkElementFactory(typeof(Border));
                        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(17));
                        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
                        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
                        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                        border.AppendChild(presenter);
                        template.VisualTree = border;
                        action.Template = template;
                        action.Click += (_, _) =>
                        {
                            // Revert the card's focus/selection fill BEFORE we
                            // navigate away, or the row keeps painting the
                            // focus colour over the newly opened page.
                            var owner = ItemsControl.ItemsControlFromItemContainer(item) as ListBox;
                            // When the row sits in a ListBox but is not its selected item, the
                            // card's fill and border return to their resting colours before the
                            // action runs. A selected row keeps its selected look.
                            if (owner is not null && ReferenceEquals(owner.SelectedItem, item) is false)
                            {
                                card.Background = UiKit.Tb("CardBg");
                                card.BorderBrush = borderBrush;
                            }
                            // With no resolved action, the click falls back to
                            // NavigateLocalAppButton using the row title.
                            if (button_act.Length > 0) UiKit.GoOrRun(button_act, button_params, say);
                            else UiKit.NavigateLocalAppButton(r, fallbackName: text);
                        };
                        Grid.SetColumn(action, 2); content.Children.Add(action);
                    }
                    card.Child = content;
                    // Each card sits in a ListBoxItem without chrome, with a bottom margin of
                    // row_gap (default 8) spacing the cards. Tag holds the row's JSON.
                    item = new ListBoxItem { Content = card, Tag = r, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(0), Margin = new Thickness(0, 0, 0, gapY), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
                    // The spoken name joins badge, title, detail and meta with a full-width comma.
                    // A row with a badge, title and detail is read as badge，title，detail.
                    var itemSpokenParts = new List<string> { badge.Length > 0 ? badge + "，" + text : text };
                    if (detail.Length > 0) itemSpokenParts.Add(detail);
                    if (meta.Length > 0) itemSpokenParts.Add(meta);
                    AutomationProperties.SetName(item, string.Join("，", itemSpokenParts));
                    if (action is not null)
                    {
                        var boundAction = action;
                        // Right arrow on the row moves focus to its button. Up or Down on the
                        // button goes to MoveActionKey, with Down passed as true.
                        item.PreviewKeyDown += (_, e) =>
                        {
                            if (e.Key != Key.Right) return;
                            boundAction.Focus(); e.Handled = true;
                        };
                        action.PreviewKeyDown += (_, e) =>
                        {
                            if (e.Key != Key.Up && e.Key != Key.Down) return;
                            MoveActionKey(boundAction, e.Key == Key.Down);
                        };
                    }
                    // Selection feedback lives on the content, not the whole
                    // ListBoxItem, so the focused action button stays visible.
                    void style(bool selected)
                    {
                        // Focus on the button counts as focus for the card fill, icon tile and
                        // title colour. The border turns accent only when the row is selected.
                        var actionFocused = action?.IsKeyboardFocusWithin == true;
                        var hasFocus = selected || actionFocused;
                        card.Background = hasFocus ? focusBrush : UiKit.Tb("CardBg");
                        card.BorderBrush = selected ? sentinel : borderBrush;
                        iconTile.Background = hasFocus ? UiKit.Tb("CardBg") : sentinel;
                        titleText.SetValue(TextBlock.ForegroundProperty, hasFocus ? UiKit.Tb("OnAccent") : UiKit.Tb("TextFg"));
                    }
                    // Selection fades; focus-within is a separate (instant)
                    // trigger, and the gate keeps them apart.
                    item.Selected += (_, _) => { if (action?.IsKeyboardFocusWithin != true) UiAnim.Animate(0, 1, e => { card.Background = UiAnim.Color(UiKit.Tb("CardBg"), focusBrush, e); card.BorderBrush = UiAnim.Color(borderBrush, sentinel, e); }, owner: item); };
                    // Select and unselect animate the fill and border between the resting and
                    // focus colours, from 0 to 1 and back. Both skip while the action button holds
                    // focus, so the immediate styling from focus changes stays in place.
                    item.Unselected += (_, _) => { if (action?.IsKeyboardFocusWithin != true) UiAnim.Animate(1, 0, e => { card.Background = UiAnim.Color(UiKit.Tb("CardBg"), focusBrush, e); card.BorderBrush = UiAnim.Color(borderBrush, sentinel, e); }); };
                    // Any change of focus within the row reapplies the style at once, based on
                    // whether the row is its ListBox's selected item.
                    item.IsKeyboardFocusWithinChanged += (_, _) => { style(ItemsControl.ItemsControlFromItemContainer(item) is ListBox owner && ReferenceEquals(owner.SelectedItem, item)); };
                    item.MouseDoubleClick += (_, _) => ActivateListRow(lb);
                    lb.Items.Add(item);
                }
                if (name.Length > 0) try { AutomationProperties.SetName(lb, name); } catch { }
                if (rich && lb.Items.Count > 0) lb.Loaded += (_, _) => SelectFirstListItem(lb);
                // Default selection is decided once at load; after that the
                // live selection is never programmatically overwritten, or a
                // saved change hands focus back to the wrong row.
                lb.PreviewKeyDown += (_, e) =>
                {
                    // Enter or Space activates a row only when keyboard focus is on the
                    // ListBoxItem itself. While the row's button has focus, these keys pass
                    // through to the button.
                    if (e.Key is not (Key.Enter or Key.Space) || Keyboard.FocusedElement is not ListBoxItem selected) return;
                    ActivateListRow(lb);
                    e.Handled = true;
                };
                Add(host, lb, spec);
                break;
        }

        // Builds one non-editable date combo with text search, the shared pill combo look, and the
        // given width and spoken name. It is static, so it captures nothing from the enclosing
        // node.
        static ComboBox DateCombo(string comboName, int width)
        {
            var combo = new ComboBox
            {
                Width = width, IsEditable = false, IsTextSearchEnabled = true,
                BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                Foreground = UiKit.Tb("TextFg"), FontSize = 15, IsTabStop = true, VerticalAlignment = VerticalAlignment.Center,
            };
            ApplyPillCombo(combo);
            UiKit.Sk(combo, "input");
            AutomationProperties.SetName(combo, comboName);
            return combo;
        }
    }
}
