/*
 * Turns JSON control specs into WPF form controls for the UiPage form builder. TryBuildFormControl
 * switches on the type string, builds and styles the control, stamps action context on it and
 * hooks keyboard, selection or change events that send a URL built by UiKit to Go or Run, then
 * hands the control to Add. Unrecognized types return false and are left to the caller. The
 * helpers below read options and values from the spec, and "panel" recurses through BuildNode with
 * the same inputs dictionary. WebViewBox embeds a WebView2 page and falls back to a browser button
 * if that fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace VelnoNex.Win;

public static partial class UiPage
{
    /// <summary>
    /// Builds one control for a known type and returns true, or returns false with nothing added.
    /// Only textarea and readonly register in inputs, and seq and depth are used only when a panel
    /// recurses into its children.
    /// </summary>
    private static bool TryBuildFormControl(string type, System.Text.Json.JsonElement spec, System.Windows.Controls.Panel host, Dictionary<string, System.Windows.Controls.TextBox> inputs, Action<string> say, string name, string act, string view, string prm, int tab, ref int seq, int depth)
    {
        string key = UiKit.Str(spec, "key");
        // The accessible label falls back from label to name to key, so a spec with only key
        // "title" is announced as "title".
        string label0 = UiKit.Str(spec, "label"); string lab = label0.Length > 0 ? label0 : (name.Length > 0 ? name : key);
        switch (type)
        {
            case "textarea":
            case "readonly":
                {
                    // The "readonly" type is always read-only. For "textarea" the optional
                    // readonly flag decides, and a missing flag passes a default JsonElement to
                    // Truthy.
                    bool ro = type == "readonly" || UiKit.Truthy(spec.TryGetProperty("readonly", out var ro0) ? ro0 : default);
                    // The initial text is value when it is non-empty, otherwise default. MinHeight
                    // comes from height, or 120 if height is absent.
                    var tb = new System.Windows.Controls.TextBox { Text = UiKit.Str(spec, "value").Length > 0 ? UiKit.Str(spec, "value") : UiKit.Str(spec, "default"), AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap, IsReadOnly = ro, IsTabStop = true, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, MinHeight = UiKit.Num(spec, "height", 120) };
                    // max_height defaults to 320. Zero or a negative value leaves the height
                    // unbounded.
                    int mh = UiKit.Num(spec, "max_height", 320); if (mh > 0) tb.MaxHeight = mh;
                    UiKit.Sk(tb, "form_input");
                    UiKit.StampCtx(tb, act, prm, view, tab); Wire(tb);
                    System.Windows.Automation.AutomationProperties.SetName(tb, lab.Length > 0 ? lab : "多行文本");
                    // A keyed box is registered so its text can be collected later. A second field
                    // with the same key replaces the first entry.
                    if (key.Length > 0) inputs[key] = tb;
                    tb.PreviewKeyDown += delegate (object s, KeyEventArgs e)
                    {
                        // Plain Enter inserts a newline because AcceptsReturn is on. Shift+Enter
                        // or Escape sends the text instead.
                        if (((e.Key == Key.Enter || e.Key == Key.Return) && (Keyboard.Modifiers & ModifierKeys.Shift) != 0) || (e.Key == Key.Escape))
                        {
                            // StampUrl merges the context StampCtx stored in Tag with the current
                            // text. Go gets the first try, and Run is used only when Go returns
                            // false.
                            e.Handled = true; string tu = UiKit.StampUrl(tb.Tag, tb.Text);
                            if (Go(tu, say)) return;
                            Run(tu, tb.Text, say);
                        }
                    };
                    Add(host, tb, spec);
                    return true;
                }
            case "combo2":
                {
                    var row = new System.Windows.Controls.WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                    // Each combo's minimum width is width or width2, falling back to the shared
                    // form_size combo2 style value.
                    var left = new System.Windows.Controls.ComboBox { MinWidth = UiKit.Num(spec, "width", UiKit.Style("form_size", "combo2", 0)) };
                    int gap = UiKit.Style("form_spacing", "gap", 0);
                    var right = new System.Windows.Controls.ComboBox { MinWidth = UiKit.Num(spec, "width2", UiKit.Style("form_size", "combo2", 0)), Margin = new System.Windows.Thickness(gap, 0, 0, 0) };
                    UiKit.Sk(left, "form_combo");
                    UiKit.Sk(right, "form_combo");
                    FillCombo(left, spec, "options");
                    FillCombo(right, spec, "options2");
                    // Selection uses value, then default. SelectCombo picks the first option when
                    // neither matches.
                    SelectCombo(left, SpecText(spec, "value", SpecText(spec, "default", "")));
                    SelectCombo(right, SpecText(spec, "value2", SpecText(spec, "default2", "")));
                    UiKit.StampCtx(left, act, prm, view, tab); Wire(left);
                    System.Windows.Automation.AutomationProperties.SetName(left, lab + "，第一项");
                    System.Windows.Automation.AutomationProperties.SetName(right, lab + "，第二项");
                    // Both handlers return early while loading is true. It is cleared only after
                    // both combos are in the row.
                    bool loading = true;
                    left.SelectionChanged += delegate
                    {
                        if (loading) return;
                        // Both halves report under the same key with only their own value, so the
                        // receiver sees which half changed and not the pair.
                        string url = UiKit.OnChangeUrl(act, key, ComboValue(left), prm, view, tab, prm);
                        if (url.Length > 0) Run(url, ComboValue(left), say);
                    };
                    right.SelectionChanged += delegate
                    {
                        if (loading) return;
                        string url = UiKit.OnChangeUrl(act, key, ComboValue(right), prm, view, tab, prm);
                        if (url.Length > 0) Run(url, ComboValue(right), say);
                    };
                    row.Children.Add(left);
                    row.Children.Add(right);
                    loading = false;
                    Add(host, row, spec);
                    return true;
                }
            case "multilist":
                {
                    // Multiple mode toggles an item on each click without Ctrl. Here height caps
                    // the list through MaxHeight, and min_height is its floor.
                    var lb = new System.Windows.Controls.ListBox { SelectionMode = System.Windows.Controls.SelectionMode.Multiple, MaxHeight = UiKit.Num(spec, "height", 220), MinHeight = UiKit.Num(spec, "min_height", 0) };
                    UiKit.Sk(lb, "form_list");
                    // SplitValues turns "a, b；c" into {a, b, c}. Items whose value is in the set
                    // start selected, and this happens before the SelectionChanged handler exists,
                    // so no change is reported at build time.
                    HashSet<string> selected = SplitValues(SpecText(spec, "value", SpecText(spec, "default", "")));
                    foreach (var o in Options(spec, "options"))
                    {
                        var item = new System.Windows.Controls.ListBoxItem { Content = o.Label, Tag = o.Value };
                        if (selected.Contains(o.Value)) item.IsSelected = true;
                        lb.Items.Add(item);
                    }
                    UiKit.StampCtx(lb, act, prm, view, tab); Wire(lb);
                    System.Windows.Automation.AutomationProperties.SetName(lb, lab.Length > 0 ? lab : "多选列表");
                    lb.SelectionChanged += delegate
                    {
                        // Each change reports every selected item's value joined with commas.
                        string url = UiKit.OnChangeUrl(act, key, SelectedValues(lb), prm, view, tab, prm);
                        if (url.Length > 0) Run(url, SelectedValues(lb), say);
                    };
                    Add(host, lb, spec);
                    return true;
                }
            case "sort":
                {
                    var values = new List<(string Label, string Value)>();
                    foreach (var o in Options(spec, "options")) values.Add(o);
                    // With no options, each non-blank trimmed line of default becomes an entry,
                    // used as both label and value. So "x\n\n y" gives x and y.
                    if (values.Count == 0)
                    {
                        foreach (var line in SpecText(spec, "default", "").Split('\n'))
                        {
                            string t = line.Trim(); if (t.Length > 0) values.Add((t, t));
                        }
                    }
                    // Only the values reach SortBox, and option labels are dropped.
                    var sb = new FormPage.SortBox(values.Select(o => o.Value).ToList(), lab);
                    sb.Changed += delegate { Run(UiKit.OnChangeUrl(act, key, sb.Value, prm, view, tab, prm), sb.Value, say); };
                    Add(host, sb, spec);
                    return true;
                }
            case "spin":
                {
                    // The bounds default to 0 and 9999 and the step to 1. The starting text falls
                    // back from value to default to "0".
                    int mn = UiKit.Num(spec, "min", 0), mx = UiKit.Num(spec, "max", 9999), step = UiKit.Num(spec, "step", 1);
                    string v = SpecText(spec, "value", SpecText(spec, "default", "0"));
                    var sp = new FormPage.SpinBox(v, mn, mx, step);
                    sp.Changed += delegate { Run(UiKit.OnChangeUrl(act, key, sp.Value, prm, view, tab, prm), sp.Value, say); };
                    Add(host, sp, spec);
                    return true;
                }
            case "rich":
                {
                    var wrap = new System.Windows.Controls.StackPanel();
                    var rtb = new System.Windows.Controls.RichTextBox { MinHeight = UiKit.Num(spec, "height", 140), AcceptsReturn = true, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, IsReadOnly = UiKit.Truthy(spec.TryGetProperty("readonly", out var ro0) ? ro0 : default) };
                    UiKit.Sk(rtb, "form_rich");
                    string rm0 = SpecText(spec, "value", SpecText(spec, "default", ""));
                    // The document is cleared first so that at most the one paragraph below
                    // remains. The initial value goes in as plain text, with no formatting read
                    // from it.
                    rtb.Document.Blocks.Clear();
                    if (rm0.Length > 0) rtb.Document.Blocks.Add(new Paragraph(new System.Windows.Documents.Run(rm0)));
                    System.Windows.Automation.AutomationProperties.SetName(rtb, (lab.Length > 0 ? lab : "富文本") + "，Ctrl 加 B 加粗、I 斜体、U 下划线");
                    var bar = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                    // 按钮条上的一个格式按钮：命令直接作用到富文本框
                    void AddBarButton(string caption, string tip, RoutedUICommand cmd)
                    {
                        // CommandTarget aims the editing command at the rich box. Without it the
                        // command would route from the button, which has focus after the click.
                        var b = new System.Windows.Controls.Button { Content = caption, ToolTip = tip, Command = cmd, CommandTarget = rtb, MinWidth = 28, Margin = new Thickness(0, 0, 6, 0) };
                        System.Windows.Automation.AutomationProperties.SetName(b, tip);
                        bar.Children.Add(b);
                    }
                    if (!rtb.IsReadOnly)
                    {
                        AddBarButton("B", "加粗", EditingCommands.ToggleBold);
                        AddBarButton("I", "斜体", EditingCommands.ToggleItalic);
                        AddBarButton("U", "下划线", EditingCommands.ToggleUnderline);
                    }
                    rtb.PreviewKeyDown += delegate (object s, KeyEventArgs e)
                    {
                        // Only Shift+Enter sends. Unlike the plain textarea, Escape does nothing
                        // here and Go is not tried.
                        if ((e.Key == Key.Enter || e.Key == Key.Return) && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                        {
                            // RichText sends plain text, so bold, italic and underline are lost in
                            // what is sent.
                            e.Handled = true; string text = RichText(rtb);
                            string url = UiKit.OnChangeUrl(act, key, text, prm, view, tab, prm);
                            if (url.Length > 0) Run(url, text, say);
                        }
                    };
                    wrap.Children.Add(rtb);
                    if (!rtb.IsReadOnly && bar.Children.Count > 0) wrap.Children.Add(bar);
                    Add(host, wrap, spec);
                    return true;
                }
            case "time":
                {
                    // The starting time falls back from value to default to "00:00". The datetime
                    // box below falls back to an empty string instead.
                    var tb = new FormPage.TimeBox(SpecText(spec, "value", SpecText(spec, "default", "00:00")));
                    tb.Changed += delegate { Run(UiKit.OnChangeUrl(act, key, tb.Value, prm, view, tab, prm), tb.Value, say); };
                    Add(host, tb, spec);
                    return true;
                }
            case "datetime":
                {
                    var dt = new FormPage.DateTimeBox(SpecText(spec, "value", SpecText(spec, "default", "")));
                    dt.Changed += delegate { Run(UiKit.OnChangeUrl(act, key, dt.Value, prm, view, tab, prm), dt.Value, say); };
                    Add(host, dt, spec);
                    return true;
                }
            case "md":
                {
                    // The Markdown editor gets its start text, its label and a height that
                    // defaults to 220.
                    var md = new MdEditBox(SpecText(spec, "value", SpecText(spec, "default", "")), lab, UiKit.Num(spec, "height", 220));
                    UiKit.StampCtx(md, act, prm, view, tab); Wire(md);
                    md.PreviewKeyDown += delegate (object s, KeyEventArgs e)
                    {
                        if ((e.Key == Key.Enter || e.Key == Key.Return) && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                        {
                            // This mirrors the textarea: the stamped Tag plus the current Markdown
                            // go to Go, then to Run if Go declines.
                            e.Handled = true; string tu = UiKit.StampUrl(md.Tag, md.Value);
                            if (Go(tu, say)) return;
                            Run(tu, md.Value, say);
                        }
                    };
                    Add(host, md, spec);
                    return true;
                }
            case "md_view":
                {
                    // The preview is read-only but still a tab stop, so keyboard users can reach
                    // and scroll it.
                    var v = new System.Windows.Controls.RichTextBox { IsReadOnly = true, IsTabStop = true, MinHeight = UiKit.Num(spec, "height", 120), VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
                    v.Document = Md.ToDoc(SpecText(spec, "value", SpecText(spec, "default", "")), UiKit.Num(spec, "size", 15));
                    UiKit.Sk(v, "form_rich");
                    System.Windows.Automation.AutomationProperties.SetName(v, lab.Length > 0 ? lab : "Markdown 预览");
                    Add(host, v, spec);
                    return true;
                }
            case "checks":
                {
                    var wrap = new System.Windows.Controls.WrapPanel();
                    HashSet<string> selected = SplitValues(SpecText(spec, "value", SpecText(spec, "default", "")));
                    var boxes = new List<(System.Windows.Controls.CheckBox Box, string Value)>();
                    foreach (var o in Options(spec, "options"))
                    {
                        // IsChecked is set before the Checked and Unchecked handlers are attached,
                        // so the initial state sends nothing.
                        var box = new System.Windows.Controls.CheckBox { Content = o.Label, IsChecked = selected.Contains(o.Value), Margin = new Thickness(0, 0, 12, 6) };
                        // Every toggle sends all checked values in option order, for example
                        // "a,c". The closures read the shared boxes list, which is fully filled
                        // before the user can click.
                        box.Checked += delegate { Run(UiKit.OnChangeUrl(act, key, CheckedValues(boxes), prm, view, tab, prm), CheckedValues(boxes), say); };
                        box.Unchecked += delegate { Run(UiKit.OnChangeUrl(act, key, CheckedValues(boxes), prm, view, tab, prm), CheckedValues(boxes), say); };
                        boxes.Add((box, o.Value));
                        wrap.Children.Add(box);
                    }
                    System.Windows.Automation.AutomationProperties.SetName(wrap, lab.Length > 0 ? lab : "多选");
                    Add(host, wrap, spec);
                    return true;
                }
            case "hotkey":
                {
                    var hb = new HotkeyBox(SpecText(spec, "value", SpecText(spec, "default", "")), lab);
                    // The change URL gets "Enter" as its fourth argument where other controls pass
                    // prm. Nothing runs when that URL is empty.
                    hb.Confirmed += delegate { string u = UiKit.OnChangeUrl(act, key, hb.Value, "Enter", view, tab, prm); if (u.Length > 0) Run(u, hb.Value, say); };
                    Add(host, hb, spec);
                    return true;
                }
            case "hint":
            case "label":
                {
                    // The text comes from text when it is non-empty, otherwise from label.
                    string t = UiKit.Str(spec, "text").Length > 0 ? UiKit.Str(spec, "text") : SpecText(spec, "label", "");
                    var txt = new System.Windows.Controls.TextBlock { Text = t, TextWrapping = System.Windows.TextWrapping.Wrap };
                    // SetResourceReference keeps the colour bound to the theme resource, so it
                    // follows later theme changes. Hints use the muted brush.
                    if (type == "hint") txt.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMuted");
                    else txt.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFg");
                    Add(host, txt, spec);
                    return true;
                }
            case "panel":
                {
                    // The header is the spec's label, or lab when label is absent.
                    var box = new System.Windows.Controls.GroupBox { Header = SpecText(spec, "label", lab), Margin = new Thickness(0, 6, 0, 8), Padding = new Thickness(10) };
                    UiKit.Sk(box, "form_group");
                    var inner = new System.Windows.Controls.StackPanel();
                    System.Text.Json.JsonElement kids;
                    // items is used when it is an array. Otherwise fields is read, and children
                    // are built only if the result is an array.
                    if (!(spec.TryGetProperty("items", out kids) && kids.ValueKind == System.Text.Json.JsonValueKind.Array))
                        spec.TryGetProperty("fields", out kids);
                    if (kids.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var kid in kids.EnumerateArray())
                            BuildNode(kid, inner, inputs, say, ref seq, depth + 1);
                    }
                    box.Content = inner;
                    Add(host, box, spec);
                    return true;
                }
            case "submit":
                {
                    // The caption falls back from text to label to "确定".
                    string caption = UiKit.Str(spec, "text").Length > 0 ? UiKit.Str(spec, "text") : SpecText(spec, "label", "确定");
                    var btn = new System.Windows.Controls.Button { Content = caption, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                    UiKit.Sk(btn, "form_button");
                    UiKit.StampCtx(btn, act, prm, view, tab); Wire(btn);
                    System.Windows.Automation.AutomationProperties.SetName(btn, btn.Content is string toolTip2 ? toolTip2 : "确定");
                    btn.Click += delegate (object s, RoutedEventArgs e)
                    {
                        // A submit sends an empty value. The context comes from the clicked
                        // button's Tag, which StampCtx set.
                        string tu = UiKit.StampUrl((s as FrameworkElement)?.Tag, "");
                        if (Go(tu, say)) return;
                        Run(tu, "", say);
                    };
                    Add(host, btn, spec);
                    return true;
                }
        }
        return false;
    }
    private static void FillCombo(System.Windows.Controls.ComboBox cb, System.Text.Json.JsonElement spec, string prop)
    {
        // Each option's label is shown, and its value is kept in Tag for SelectCombo and
        // ComboValue.
        foreach (var o in Options(spec, prop)) cb.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = o.Label, Tag = o.Value });
    }
    private static void SelectCombo(System.Windows.Controls.ComboBox cb, string value)
    {
        foreach (var one in cb.Items)
        {
            var item = one as System.Windows.Controls.ComboBoxItem;
            // The first item whose Tag text equals value wins.
            if (item != null && Convert.ToString(item.Tag) == value) { cb.SelectedItem = item; return; }
        }
        // With no match the first item is selected, so value "" over options a and b selects a. An
        // empty combo keeps no selection.
        if (cb.Items.Count > 0) cb.SelectedIndex = 0;
    }
    private static string ComboValue(System.Windows.Controls.ComboBox cb)
    {
        var item = cb.SelectedItem as System.Windows.Controls.ComboBoxItem;
        // Returns "" when nothing is selected or the Tag has no text.
        return item == null ? "" : (Convert.ToString(item.Tag) ?? "");
    }
    private static List<(string Label, string Value)> Options(System.Text.Json.JsonElement spec, string prop)
    {
        var list = new List<(string Label, string Value)>();
        System.Text.Json.JsonElement opts;
        // A missing or non-array property yields an empty list.
        if (!spec.TryGetProperty(prop, out opts) || opts.ValueKind != System.Text.Json.JsonValueKind.Array) return list;
        foreach (var o in opts.EnumerateArray())
        {
            if (o.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // The label falls back from label to text to value.
                string name = UiKit.Str(o, "label"); if (name.Length == 0) name = UiKit.Str(o, "text"); if (name.Length == 0) name = SpecText(o, "value", "");
                // The value falls back from value to key to the label, so {"text":"Red","key":"r"}
                // gives ("Red", "r").
                string v = UiKit.Str(o, "value"); if (v.Length == 0) v = UiKit.Str(o, "key"); if (v.Length == 0) v = name;
                list.Add((name, v));
            }
            else
            {
                // Scalar entries serve as both label and value. Strings keep their text and other
                // kinds keep raw JSON, so 5 gives "5" and true gives "true", unlike SpecText's
                // "1".
                string v = o.ValueKind == System.Text.Json.JsonValueKind.String ? (o.GetString() ?? "") : o.GetRawText();
                list.Add((v, v));
            }
        }
        return list;
    }
    private static HashSet<string> SplitValues(string s)
    {
        // Splits on ASCII and full-width commas and semicolons and on newlines, and trims each
        // part. Null gives an empty set and duplicates collapse.
        return new HashSet<string>((s ?? "").Split(new char[] { ',', '，', '\n', ';', '；' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0));
    }
    private static string SelectedValues(System.Windows.Controls.ListBox lb)
    {
        // Joins the Tag values of the selected items with commas, skipping empty ones.
        return string.Join(",", lb.SelectedItems.Cast<System.Windows.Controls.ListBoxItem>().Select(x => Convert.ToString(x.Tag) ?? "").Where(x => x.Length > 0));
    }
    private static string CheckedValues(List<(System.Windows.Controls.CheckBox Box, string Value)> boxes)
    {
        // Only boxes that are explicitly checked count. An indeterminate (null) state counts as
        // unchecked.
        return string.Join(",", boxes.Where(x => x.Box.IsChecked == true).Select(x => x.Value));
    }
    private static string RichText(System.Windows.Controls.RichTextBox rtb)
    {
        // The whole-document TextRange ends with the last paragraph's break, and TrimEnd removes
        // it along with any other trailing newlines.
        return new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd).Text.TrimEnd('\r', '\n');
    }
    private static string SpecText(System.Text.Json.JsonElement spec, string key, string fallback)
    {
        System.Text.Json.JsonElement v;
        // Missing keys and null, object or array values yield fallback.
        if (!spec.TryGetProperty(key, out v)) return fallback;
        switch (v.ValueKind)
        {
            case System.Text.Json.JsonValueKind.String: return v.GetString() ?? fallback;
            // Numbers keep their JSON spelling, so 3.50 stays "3.50".
            case System.Text.Json.JsonValueKind.Number: return v.GetRawText();
            // Booleans become "1" and "0".
            case System.Text.Json.JsonValueKind.True: return "1";
            case System.Text.Json.JsonValueKind.False: return "0";
            default: return fallback;
        }
    }
    // 自定义 ComboBox：去掉原生边框，透明底，套上胶囊样式
    internal static System.Windows.Controls.ComboBox NewCombo(string comboName, int width)
    {
        // The box is not editable. Text search lets typing jump to a matching item, and Width is
        // fixed rather than a minimum.
        var cb = new System.Windows.Controls.ComboBox { Width = width, IsEditable = false, IsTextSearchEnabled = true, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, Foreground = UiKit.Tb("TextFg"), FontSize = 15, IsTabStop = true, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        ApplyPillCombo(cb);
        UiKit.Sk(cb, "input");
        System.Windows.Automation.AutomationProperties.SetName(cb, comboName);
        return cb;
    }
    /// <summary>
    /// Shows embedded web content. The WebView2 control is created lazily on the first Loaded
    /// event, and html takes precedence over url.
    /// </summary>
    internal sealed class WebViewBox : System.Windows.Controls.ContentControl
    {
        private readonly System.Windows.Controls.Grid _root = new System.Windows.Controls.Grid();
        private readonly string _url; private readonly string _html;
        public WebViewBox(string url, string html, int h)
        {
            _url = url ?? ""; _html = html ?? "";
            // Zero or a negative height gives a minimum height of 320.
            MinHeight = h > 0 ? h : 320;
            Content = _root;
            // Loaded can fire again when the control is re-added to a visual tree, so InitAsync
            // guards against running twice.
            Loaded += async (s, e) => await InitAsync();
        }
        private async System.Threading.Tasks.Task InitAsync()
        {
            // Any child means initialization has already started or the fallback panel is showing.
            if (_root.Children.Count > 0) return;
            try
            {
                var wv = new Microsoft.Web.WebView2.Wpf.WebView2();
                // The WebView2 is added before any await, so a second Loaded during startup hits
                // the guard above.
                _root.Children.Add(wv);
                try
                {
                    // 把 WebView2 的缓存放在 %LocalAppData%
                    string udf = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelnoNex", "WebView2");
                    // CreateDirectory does nothing if the folder already exists.
                    System.IO.Directory.CreateDirectory(udf);
                    // A null browser folder lets WebView2 use the installed runtime, with the user
                    // data folder set to the path above.
                    var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, udf);
                    await wv.EnsureCoreWebView2Async(env);
                }
                catch (Exception) { await wv.EnsureCoreWebView2Async(); }
                if (_html.Length > 0) wv.NavigateToString(_html);
                else if (_url.Length > 0) wv.Source = new Uri(_url);
            }
            catch (Exception err)
            {
                // Logging is wrapped so that a failure while logging cannot stop the fallback from
                // showing.
                try { Logs.Err("UiPage.webview", err, false); } catch { }
                // WebView2 运行时在某些环境/架构下可能装载失败：退回"用默认浏览器打开"。
                _root.Children.Clear();
                var panel = new System.Windows.Controls.StackPanel();
                panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "这台机器没有 WebView2 运行时，内嵌网页用不了；可以点下面的按钮用系统浏览器打开。", TextWrapping = System.Windows.TextWrapping.Wrap });
                var btn = new System.Windows.Controls.Button { Content = "用浏览器打开", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0,8,0,0) };
                // The button passes _url, which is empty for a box built from html only.
                btn.Click += (s2, e2) => UiKit.GoOrRun("@open_browser", _url);
                panel.Children.Add(btn);
                _root.Children.Add(panel);
            }
        }
    }
}
