/*
 * Builds WPF elements from JSON spec nodes for containers, form inputs, shapes, media and visual
 * effects. BuildExtra reads the common fields (name, text, act, view, params) and assigns a
 * keyboard tab index from a running counter. It then offers the node to TryBuildFormControl and
 * otherwise switches on the type string. Container cases recurse through BuildNode with depth + 1
 * and pass along the same inputs dictionary, say callback and seq counter, so nested nodes share
 * them. Each finished element is handed to Add together with its spec, and user actions report
 * back through Emit or FireClick as JSON payloads built by string concatenation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Text.Json;

namespace VelnoNex.Win;

public static partial class UiPage
{
    // 布局/容器 + 表单输入 + 视觉扩展
    static bool BuildExtra(string type, JsonElement spec, Panel host, Dictionary<string, TextBox> inputs, Action<string> say, ref int seq, int depth)
    {
        // Shared fields are read once before the switch. The event lambdas in the cases below
        // capture these locals, so a handler fires with the values the spec had at build time.
        string name = UiKit.Str(spec, "name");
        string text = UiKit.Str(spec, "text");
        string act = UiKit.Str(spec, "act");
        string view = UiKit.Str(spec, "view");
        // The params object is kept as its raw JSON text and forwarded verbatim as a click
        // payload. When params is missing or is not an object, prm is an empty string.
        string prm = spec.TryGetProperty("params", out JsonElement prmEl) && prmEl.ValueKind == JsonValueKind.Object ? prmEl.GetRawText() : "";

        // Tab index rule: with no "tab" (or a negative one) the element takes the next value of
        // the shared counter. An explicit tab pushes the counter up to at least that value.
        // Example: seq 4 and no tab gives 5; tab 10 sets seq to 10, so the next automatic index is
        // 11.
        int tabIndex = UiKit.Num(spec, "tab", -1);
        if (tabIndex < 0) tabIndex = ++seq; else seq = Math.Max(seq, tabIndex);

        // The form-control builder gets the first chance at every type. Any type it claims returns
        // here and never reaches the switch, so a case below with the same type string would not
        // run.
        if (TryBuildFormControl(type, spec, host, inputs, say, name, act, view, prm, tabIndex, ref seq, depth)) return true;

        // Every matched case adds its element to host through Add and returns. The default case
        // returns false.
        switch (type)
        {
            case "card":
                {
                    // Card children are built recursively into a vertical stack, one level deeper.
                    // Because seq is passed by ref, children take their tab indexes from the same
                    // counter as siblings outside the card.
                    var panel = new StackPanel { Orientation = Orientation.Vertical };
                    if (spec.TryGetProperty("items", out JsonElement cItems) && cItems.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement it in cItems.EnumerateArray()) BuildNode(it, panel, inputs, say, ref seq, depth + 1);
                    // Padding comes from the spec's "pad" value, or else from the "card" style's
                    // pad. The corner radius defaults to 8, and a fixed 8 px bottom margin
                    // separates stacked cards.
                    var card = new Border
                    {
                        Child = panel,
                        Padding = new Thickness(UiKit.Num(spec, "pad", UiKit.Style("card", "pad", 0))),
                        CornerRadius = new CornerRadius(UiKit.Num(spec, "radius", 8)),
                        Margin = new Thickness(0, 0, 0, 8),
                        BorderThickness = new Thickness(1),
                    };
                    // 走资源键：边框随主题切换
                    try { card.SetResourceReference(Border.BorderBrushProperty, "BorderFg"); } catch { }
                    // bg：纯色；bg_from/bg_to：上下双色渐变；bg_image：图片底，bg_image_opacity 可调（0-1，默认 1）
                    string bg = UiKit.Str(spec, "bg");
                    // Background precedence is set by assignment order: a solid "bg" first, then a
                    // gradient that replaces it, then an image that replaces both. Only the last
                    // applicable source stays.
                    if (bg.Length > 0) card.Background = UiAnim.Color(bg, null);
                    string gradFrom = UiKit.Str(spec, "bg_from");
                    string gradTo = UiKit.Str(spec, "bg_to");
                    // The gradient is applied only when both ends are given and both resolve to
                    // solid brushes, because only a SolidColorBrush exposes the single Color the
                    // gradient needs.
                    if (gradFrom.Length > 0 && gradTo.Length > 0
                        && UiAnim.Color(gradFrom, UiKit.Tb("CardBg")) is SolidColorBrush gfB
                        && UiAnim.Color(gradTo, UiKit.Tb("PageBg")) is SolidColorBrush gtB)
                    {
                        // In this constructor an angle of 90 degrees runs the gradient vertically,
                        // so bg_from sits at the top and bg_to at the bottom.
                        card.Background = new LinearGradientBrush(gfB.Color, gtB.Color, 90);
                    }
                    string bgImg = UiKit.Str(spec, "bg_image");
                    // If the asset fails to resolve or decode, the empty catch leaves the earlier
                    // solid or gradient background in place.
                    if (bgImg.Length > 0)
                    {
                        try
                        {
                            var bmp = new BitmapImage();
                            bmp.BeginInit();
                            bmp.UriSource = AssetPack.Resolve(bgImg);
                            // OnLoad makes the bitmap decode fully at EndInit instead of keeping
                            // the source open for lazy reads.
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.EndInit();
                            var ib = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
                            // Image opacity is read only when it is a JSON number and is clamped
                            // to the range 0 to 1. For example, 1.5 becomes 1 and -0.2 becomes 0;
                            // if it is absent, the brush keeps its default opacity.
                            if (spec.TryGetProperty("bg_image_opacity", out JsonElement bioEl)
                                && bioEl.ValueKind == JsonValueKind.Number && bioEl.TryGetDouble(out double bio))
                                ib.Opacity = Math.Max(0, Math.Min(1, bio));
                            card.Background = ib;
                        }
                        catch { }
                    }
                    if (name.Length > 0) { try { AutomationProperties.SetName(card, name); } catch { } }
                    // A card becomes clickable only when it has an action or a target view. A hand
                    // cursor shows that it can be clicked.
                    if (act.Length > 0 || view.Length > 0)
                    {
                        card.Cursor = System.Windows.Input.Cursors.Hand;
                        card.MouseLeftButtonUp += (_, e) =>
                        {
                            UiPage.FireClick(e, act, view, prm);
                            // Marking the event handled stops MouseLeftButtonUp from bubbling
                            // further, so a clickable container around this card does not fire its
                            // own click for the same press.
                            e.Handled = true;
                        };
                    }
                    // The shadow is applied after the border is fully configured, and only then is
                    // the card added to the host.
                    UiKit.CardShadow(card);
                    Add(host, card, spec);
                    return true;
                }

            case "scroll":
                {
                    // Scroll children go into a vertical stack that the ScrollViewer wraps.
                    var panel = new StackPanel { Orientation = Orientation.Vertical };
                    if (spec.TryGetProperty("items", out JsonElement sItems) && sItems.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement it in sItems.EnumerateArray()) BuildNode(it, panel, inputs, say, ref seq, depth + 1);
                    // MaxHeight (default 320) is a cap, not a fixed height. Short content stays
                    // short, and the scrollbar appears only when the content grows past the cap.
                    var sv = new ScrollViewer
                    {
                        Content = panel,
                        MaxHeight = UiKit.Num(spec, "height", 320),
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    };
                    // 滚动容器本身不可聚焦，焦点落到里面真正的控件上
                    sv.Focusable = false;
                    Add(host, sv, spec);
                    return true;
                }

            case "master_detail":
                {
                    // BuildMasterDetail can return null. In that case nothing is added, but the
                    // case still reports the type as handled.
                    FrameworkElement? mdEl = BuildMasterDetail(spec, name);
                    if (mdEl != null) Add(host, mdEl, spec);
                    return true;
                }

            case "tabs":
                {
                    // Any variant other than "pills", including none, produces a stock TabControl.
                    // The pills variant is built by hand further down.
                    if (UiKit.Str(spec, "variant") != "pills")
                    {
                    // A missing height gives MinHeight 0, so the control sizes to its content.
                    var tc = new TabControl { MinHeight = UiKit.Num(spec, "height", 0) };
                    if (name.Length > 0) { try { AutomationProperties.SetName(tc, name); } catch { } }
                    if (spec.TryGetProperty("tabs", out JsonElement tItems) && tItems.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement tab in tItems.EnumerateArray())
                        {
                            // Each tab's items are built into their own vertical stack, which
                            // becomes that TabItem's content.
                            var cont = new StackPanel { Orientation = Orientation.Vertical };
                            if (tab.TryGetProperty("items", out JsonElement tcItems) && tcItems.ValueKind == JsonValueKind.Array)
                                foreach (JsonElement it in tcItems.EnumerateArray()) BuildNode(it, cont, inputs, say, ref seq, depth + 1);
                            string header = UiKit.Str(tab, "text");
                            // An empty header is shown as a fallback label, but the automation
                            // name below still uses the raw header, which can be empty.
                            var ti = new TabItem { Header = header.Length > 0 ? header : "页", Content = cont };
                            // 给每页加名字
                            try { AutomationProperties.SetName(ti, header); } catch { }
                            tc.Items.Add(ti);
                        }
                    }
                    // The selected index is clamped into range and set only when there is at least
                    // one tab. Example: 3 tabs with selected 7 selects index 2; selected -1
                    // selects index 0.
                    if (tc.Items.Count > 0)
                    {
                        int sel = UiKit.Num(spec, "selected", 0);
                        tc.SelectedIndex = Math.Max(0, Math.Min(tc.Items.Count - 1, sel));
                    }
                    Add(host, tc, spec);
                    return true;
                    }
                    // variant=pills：自绘标签按钮行 + 每页一个面板，切换走按钮高亮 + Visibility
                    var normalBg = UiAnim.Color(UiKit.Str(spec, "bg"), UiKit.Tb("CardBg"));
                    var normalFg = UiAnim.Color(UiKit.Str(spec, "fg"), UiKit.Tb("TextMuted"));
                    var selectedBg = UiAnim.Color(UiKit.Str(spec, "selected_bg"), UiKit.Tb("Accent"));
                    var selectedFg = UiAnim.Color(UiKit.Str(spec, "selected_fg"), UiKit.Tb("OnAccent"));
                    int radius = UiKit.Num(spec, "radius", 18);
                    int gap = UiKit.Num(spec, "gap", 8);
                    double padW = 16, padH = 8;
                    // "pad" is read as "horizontal,vertical". "20,10" gives 20 and 10; "20"
                    // changes only the horizontal value; an empty string splits into one empty
                    // part that fails to parse, so the defaults 16 and 8 stay.
                    string padStr = UiKit.Str(spec, "pad");
                    string[] padParts = padStr.Split(',');
                    if (padParts.Length >= 1 && double.TryParse(padParts[0].Trim(), out double pw)) padW = pw;
                    if (padParts.Length >= 2 && double.TryParse(padParts[1].Trim(), out double ph)) padH = ph;

                    var panelHost = new StackPanel { Orientation = Orientation.Vertical };
                    var pillRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
                    // buttons and bodies are parallel lists: index i in one belongs with index i
                    // in the other. The select action relies on this to pair a pill with its
                    // panel.
                    var buttons = new List<Button>();
                    var bodies = new List<StackPanel>();
                    int selectedIndex = UiKit.Num(spec, "selected", 0);
                    // select restyles every pill, shows only the matching body panel and collapses
                    // the rest. Optionally it moves keyboard focus to the chosen pill.
                    Action<int, bool> select = (idx, focus) =>
                    {
                        for (int i = 0; i < buttons.Count; i++)
                        {
                            bool on = i == idx;
                            buttons[i].Background = on ? selectedBg : normalBg;
                            buttons[i].Foreground = on ? selectedFg : normalFg;
                            // Only the selected pill is a tab stop, so Tab enters the pill row
                            // once and the arrow keys move inside it.
                            buttons[i].IsTabStop = on;
                            bodies[i].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                        }
                        selectedIndex = idx;
                        // The focus move is bounds-checked, because an out-of-range index would
                        // throw on the list indexer.
                        if (focus && idx >= 0 && idx < buttons.Count) buttons[idx].Focus();
                    };

                    // A custom template replaces the stock button chrome so the pill can have
                    // rounded corners and show the brushes that select assigns.
                    var pillTemplate = new ControlTemplate(typeof(Button));
                    var borderFactory = new FrameworkElementFactory(typeof(Border));
                    // TemplateBinding ties the border's background and padding to the button's own
                    // properties. Without it, changing Background in select would not show up in
                    // the drawn pill.
                    borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                    borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
                    borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
                    var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
                    contentFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                    contentFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                    contentFactory.SetValue(TextElement.ForegroundProperty, new TemplateBindingExtension(Control.ForegroundProperty));
                    borderFactory.AppendChild(contentFactory);
                    pillTemplate.VisualTree = borderFactory;

                    if (spec.TryGetProperty("tabs", out JsonElement tabsArr) && tabsArr.ValueKind == JsonValueKind.Array)
                    {
                        int btnIdx = 0;
                        foreach (JsonElement tab in tabsArr.EnumerateArray())
                        {
                            var panel = new StackPanel { Orientation = Orientation.Vertical };
                            if (tab.TryGetProperty("items", out JsonElement tcItems) && tcItems.ValueKind == JsonValueKind.Array)
                                foreach (JsonElement it in tcItems.EnumerateArray()) BuildNode(it, panel, inputs, say, ref seq, depth + 1);

                            string header = UiKit.Str(tab, "text");
                            // Every pill starts out of the tab order; the initial select call
                            // below then enables the chosen one.
                            var btn = new Button
                            {
                                Content = header,
                                Name = $"pill_{btnIdx}",
                                Focusable = true,
                                IsTabStop = false,
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                Padding = new Thickness(padW, padH, padW, padH),
                                Margin = new Thickness(gap / 2.0, 0, gap / 2.0, 0),
                                FontSize = 16,
                                BorderThickness = new Thickness(0),
                                Template = pillTemplate
                            };
                            AutomationProperties.SetName(btn, header);

                            // The loop index is copied into a local so each pill's handlers keep
                            // their own position rather than the loop variable's final value.
                            int capturedIdx = btnIdx;
                            panel.Tag = btn;
                            // A mouse click selects without moving focus. The click already
                            // focuses the button as needed.
                            btn.Click += (_, _) => select(capturedIdx, false);
                            btn.PreviewKeyDown += (_, e) => {
                                var d = e.Key == Key.Right ? 1 : e.Key == Key.Left ? -1 : 0;
                                if (d != 0 && buttons.Count > 0)
                                {
                                    // Arrow keys wrap around. Example with 3 pills: Left on index
                                    // 0 gives (0 - 1 + 3) % 3 = 2, and Right on index 2 gives (2 +
                                    // 1 + 3) % 3 = 0. Adding the count before the modulo keeps the
                                    // result non-negative.
                                    int next = (capturedIdx + d + buttons.Count) % buttons.Count;
                                    select(next, true);
                                    e.Handled = true;
                                }
                            };
                            pillRow.Children.Add(btn);
                            buttons.Add(btn);
                            bodies.Add(panel);
                            panelHost.Children.Add(panel);
                            btnIdx++;
                        }
                    }
                    // The pill row is inserted at position 0 after all body panels exist, so it
                    // sits above them in the vertical host.
                    panelHost.Children.Insert(0, pillRow);
                    // The stored selected index is clamped before the first select call, and with
                    // no tabs select is never called. Example: 4 tabs and selected 9 gives index
                    // 3.
                    if (buttons.Count > 0)
                        select(Math.Max(0, Math.Min(buttons.Count - 1, selectedIndex)), false);
                    Add(host, panelHost, spec);
                    return true;
                }

            case "expand":
                {
                    // The expander's children are built one level deeper into a vertical stack.
                    var panel = new StackPanel { Orientation = Orientation.Vertical };
                    if (spec.TryGetProperty("items", out JsonElement eItems) && eItems.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement it in eItems.EnumerateArray()) BuildNode(it, panel, inputs, say, ref seq, depth + 1);
                    var ex = new Expander
                    {
                        Header = text.Length > 0 ? text : "展开",
                        Content = panel,
                        IsExpanded = !spec.TryGetProperty("open", out JsonElement op) || UiKit.Truthy(op)
                    };
                    // The accessible name falls back to the header text when no name is given.
                    try { AutomationProperties.SetName(ex, name.Length > 0 ? name : text); } catch { }
                    Add(host, ex, spec);
                    return true;
                }

            case "group":
                {
                    var panel = new StackPanel { Orientation = Orientation.Vertical };
                    if (spec.TryGetProperty("items", out JsonElement gItems) && gItems.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement it in gItems.EnumerateArray()) BuildNode(it, panel, inputs, say, ref seq, depth + 1);
                    // The group box uses text as its header with no fallback, so an empty text
                    // gives an empty header.
                    var gb = new GroupBox { Header = text, Content = panel };
                    try { AutomationProperties.SetName(gb, name.Length > 0 ? name : text); } catch { }
                    Add(host, gb, spec);
                    return true;
                }

            case "wrap":
                {
                    // The wrap panel lays children left to right and starts a new line when the
                    // width runs out.
                    var panel = new WrapPanel { Orientation = Orientation.Horizontal };
                    if (spec.TryGetProperty("items", out JsonElement wItems) && wItems.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement it in wItems.EnumerateArray()) BuildNode(it, panel, inputs, say, ref seq, depth + 1);
                    Add(host, panel, spec);
                    return true;
                }

            case "spacer":
                // The spacer is an empty border whose only job is vertical space; the height
                // defaults to 12.
                Add(host, new Border { Height = UiKit.Num(spec, "height", 12) }, spec);
                return true;

            case "sep":
                {
                    // The separator is a 1 px strip. It takes its colour through the BorderFg
                    // resource reference, so it follows theme changes like the card border does.
                    var sep = new Border { Height = 1, Margin = new Thickness(0, 6, 0, 6) };
                    try { sep.SetResourceReference(Border.BackgroundProperty, "BorderFg"); } catch { }
                    Add(host, sep, spec);
                    return true;
                }

            case "password":
                {
                    string k = UiKit.Str(spec, "key");
                    // The password box is not registered in the inputs dictionary, so its value
                    // leaves only through the Enter handler below.
                    var pb = new PasswordBox { Password = UiKit.Str(spec, "value") };
                    UiKit.Sk(pb, "input");
                    try { AutomationProperties.SetName(pb, name.Length > 0 ? name : k); } catch { }
                    pb.KeyDown += (_, e) =>
                    {
                        // Enter emits only when both an action and a key exist. The password is
                        // escaped; the key is inserted as written. Example: key "pw" and password
                        // ab"c give {"pw":"ab\"c"}, assuming UiKit.Esc backslash-escapes quotes.
                        if (e.Key == Key.Enter && act.Length > 0 && k.Length > 0) UiPage.Emit(act, "{\"" + k + "\":\"" + UiKit.Esc(pb.Password) + "\"}");
                    };
                    Add(host, pb, spec);
                    return true;
                }

            case "number":
                {
                    string k = UiKit.Str(spec, "key");
                    var nb = new TextBox { Text = UiKit.Str(spec, "value") };
                    UiKit.Sk(nb, "input");
                    // Typed text is accepted only when its first character is a digit. Minus signs
                    // and decimal points are rejected at the keyboard.
                    nb.PreviewTextInput += (_, e) => e.Handled = !char.IsDigit(e.Text, 0);
                    try { AutomationProperties.SetName(nb, name.Length > 0 ? name : k); } catch { }
                    if (k.Length > 0)
                    {
                        // The indexer assignment means a later control with the same key replaces
                        // an earlier one in the shared inputs map.
                        inputs[k] = nb;
                    }
                    nb.KeyDown += (_, e) =>
                    {
                        if (e.Key == Key.Enter && act.Length > 0)
                        {
                            // The value is sent as a bare JSON integer when it parses as a long
                            // under the invariant culture, and as an escaped string otherwise.
                            // Example: "42" gives {"qty":42}, and an empty box gives {"qty":""}.
                            // With no key the payload is {}.
                            string payload = k.Length > 0
                                ? "{\"" + k + "\":" + (long.TryParse(nb.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long nv) ? nv.ToString(System.Globalization.CultureInfo.InvariantCulture) : "\"" + UiKit.Esc(nb.Text) + "\"") + "}"
                                : "{}";
                            UiPage.Emit(act, payload);
                        }
                    };
                    Add(host, nb, spec);
                    return true;
                }

            case "combo":
                {
                    var cb = new ComboBox { MinWidth = UiKit.Num(spec, "width", 0) };
                    UiKit.Sk(cb, "input");
                    if (spec.TryGetProperty("options", out JsonElement opts) && opts.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement o in opts.EnumerateArray())
                        {
                            // A string option becomes its own label with an empty Tag. An object
                            // option shows its "text" field and keeps its whole raw JSON in Tag as
                            // the payload.
                            cb.Items.Add(new ComboBoxItem
                            {
                                Content = o.ValueKind == JsonValueKind.String ? o.GetString() : UiKit.Str(o, "text"),
                                Tag = o.ValueKind == JsonValueKind.Object ? o.GetRawText() : ""
                            });
                        }
                    // The initial index is set before the SelectionChanged handler is attached, so
                    // the starting selection does not emit. The default is 0, or -1 when there are
                    // no options.
                    cb.SelectedIndex = UiKit.Num(spec, "index", cb.Items.Count > 0 ? 0 : -1);
                    try { AutomationProperties.SetName(cb, name.Length > 0 ? name : "下拉选择"); } catch { }
                    cb.SelectionChanged += (_, _) =>
                    {
                        // Only options with a Tag longer than 3 characters emit. String options
                        // (empty tag) and an empty object "{}" (2 characters) stay silent, while
                        // {"a":1} (7 characters) is sent as written.
                        if (cb.SelectedItem is ComboBoxItem ci && ci.Tag is string raw && raw.Length > 3) UiPage.Emit(act, raw);
                    };
                    Add(host, cb, spec);
                    return true;
                }

            case "check":
                {
                    var ck = new CheckBox
                    {
                        Content = text,
                        IsChecked = spec.TryGetProperty("checked", out JsonElement chk) && UiKit.Truthy(chk)
                    };
                    UiKit.Sk(ck, "input_check");
                    try { AutomationProperties.SetName(ck, name.Length > 0 ? name : text); } catch { }
                    // Click fires only on user interaction, not when IsChecked is set in code. An
                    // indeterminate (null) state is reported as false.
                    ck.Click += (_, _) =>
                    {
                        if (act.Length > 0) UiPage.Emit(act, "{\"checked\":" + (ck.IsChecked == true ? "true" : "false") + "}");
                    };
                    Add(host, ck, spec);
                    return true;
                }

            case "switch":
            {
                // Height, margin, padding and radius come from the "switch" style entry, and the
                // spec can override only the height.
                int heightFromSpec = UiKit.Num(spec, "height", UiKit.Style("switch", "min_height", 0));
                // GetValueOrDefault turns an unparsable or missing style string into a zero
                // Thickness.
                Thickness marginFromStyle = UiKit.Thick(UiKit.StyleStr("switch", "margin", "")).GetValueOrDefault();
                Thickness paddingFromStyle = UiKit.Thick(UiKit.StyleStr("switch", "pad", "")).GetValueOrDefault();
                int radiusFromStyle = UiKit.Style("switch", "radius", 0);

                var row = new Border
                {
                    MinHeight = heightFromSpec,
                    Margin = marginFromStyle,
                    Padding = paddingFromStyle,
                    Background = UiKit.Tb("CardBg"),
                    BorderBrush = UiKit.Tb("CardBorder"),
                    BorderThickness = new Thickness(1)
                };
                if (radiusFromStyle > 0) row.CornerRadius = new CornerRadius(radiusFromStyle);

                // The star column gives the label all spare width, and the auto column keeps the
                // toggle at its natural size on the right.
                var switchRowPanel = new Grid();
                switchRowPanel.ColumnDefinitions.Add(new ColumnDefinition());
                switchRowPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var label = new TextBlock
                {
                    Text = text,
                    FontSize = UiKit.Num(spec, "size", 16),
                    FontWeight = spec.TryGetProperty("bold", out JsonElement bEl) && UiKit.Truthy(bEl) ? FontWeights.Bold : FontWeights.Normal,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                try { label.SetResourceReference(TextBlock.ForegroundProperty, "TextFg"); } catch { }
                Grid.SetColumn(label, 0);
                switchRowPanel.Children.Add(label);

                var sw = new ToggleButton
                {
                    IsChecked = spec.TryGetProperty("checked", out JsonElement swEl) && UiKit.Truthy(swEl),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The switch look comes from an application resource named UiSwitch. If there is
                // no Application or no such resource, Style is null and the stock ToggleButton
                // look is used.
                sw.Style = Application.Current?.TryFindResource("UiSwitch") as Style;
                AutomationProperties.SetName(sw, name.Length > 0 ? name : text);
                Grid.SetColumn(sw, 1);
                switchRowPanel.Children.Add(sw);

                row.Child = switchRowPanel;

                // The row border borrows the accent colour while the toggle has keyboard focus, so
                // focus is visible on the whole row rather than only the small toggle.
                sw.GotKeyboardFocus += (_, _) => row.BorderBrush = UiKit.Tb("Accent");
                sw.LostKeyboardFocus += (_, _) => row.BorderBrush = UiKit.Tb("CardBorder");
                // Clicking the toggle emits the new state (when there is an action) and writes a
                // log line.
                sw.Click += (_, _) =>
                {
                    if (act.Length > 0) UiPage.Emit(act, "{\"checked\":" + (sw.IsChecked == true ? "true" : "false") + "}");
                    UiPage.LogUi($"SWITCH checked={sw.IsChecked}");
                };
                // Setting IsChecked in code does not raise Click, so the label handler emits the
                // same payload and logs by itself.
                label.MouseLeftButtonUp += (_, _) => { sw.IsChecked = !sw.IsChecked; if (act.Length > 0) UiPage.Emit(act, "{\"checked\":" + (sw.IsChecked == true ? "true" : "false") + "}"); UiPage.LogUi($"LABEL click -> checked={sw.IsChecked}"); };

                Add(host, row, spec);
                return true;
            }

            case "switch_grid":
            {
                // Column count is at least 1, which keeps UniformGrid from getting a zero column
                // count; the default is 3.
                int cols = Math.Max(1, UiKit.Num(spec, "cols", 3));
                // A default JsonElement has ValueKind Undefined. The helpers below check for
                // Object, so without row_style every lookup returns its fallback.
                JsonElement rowStyle = default;
                if (spec.TryGetProperty("row_style", out JsonElement rs) && rs.ValueKind == JsonValueKind.Object)
                    rowStyle = rs;

                // These local helpers read one optional row_style field each and return null or
                // the fallback when it is missing or has the wrong JSON kind.
                Brush? ColorProp(string key)
                {
                    string v = rowStyle.ValueKind == JsonValueKind.Object ? UiKit.Str(rowStyle, key) : "";
                    return v.Length > 0 ? UiAnim.Color(v, null) : null;
                }
                string DimStr(string key, string fallback)
                {
                    string v = rowStyle.ValueKind == JsonValueKind.Object ? UiKit.Str(rowStyle, key) : "";
                    return v.Length > 0 ? v : fallback;
                }
                double DimNum(string key, double fallback)
                {
                    if (rowStyle.ValueKind == JsonValueKind.Object && rowStyle.TryGetProperty(key, out JsonElement v)
                        && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d))
                        return d;
                    return fallback;
                }
                bool FlagProp(string key, bool fallback)
                {
                    if (rowStyle.ValueKind == JsonValueKind.Object && rowStyle.TryGetProperty(key, out JsonElement v))
                        return UiKit.Truthy(v);
                    return fallback;
                }

                // Each colour tries row_style first, then a theme brush. The normal background
                // tries a named Transparent brush before falling back to PageBg.
                var normalBg = ColorProp("bg") ?? UiKit.BrushNamed("Transparent") ?? UiKit.Tb("PageBg");
                var normalFg = ColorProp("fg") ?? UiKit.Tb("TextFg");
                var selectedBg = ColorProp("selected_bg") ?? UiKit.Tb("Accent");
                var selectedFg = ColorProp("selected_fg") ?? UiKit.Tb("OnAccent");
                var hoverBg = ColorProp("hover_bg") ?? UiKit.Tb("CardBorder");
                var borderColor = ColorProp("border") ?? UiKit.Tb("CardBorder");
                // Cell padding tries row_style "padding", then the switch_grid style's
                // fallback_pad, then zero.
                Thickness cellPad = UiKit.Thick(DimStr("padding", "")) ?? UiKit.Thick(UiKit.StyleStr("switch_grid", "fallback_pad", "")) ?? new Thickness();
                double fontSize = DimNum("font", 19);
                bool bold = FlagProp("bold", true);
                double borderWidth = DimNum("border_width", 1);

                // A single style object is shared by every cell, so colours and sizes are set once
                // rather than per item.
                var itemStyle = new Style(typeof(ListBoxItem));
                itemStyle.Setters.Add(new Setter(Control.PaddingProperty, cellPad));
                itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, normalBg));
                itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, normalFg));
                itemStyle.Setters.Add(new Setter(Control.FontSizeProperty, fontSize));
                itemStyle.Setters.Add(new Setter(Control.FontWeightProperty, bold ? FontWeights.Bold : FontWeights.Normal));
                itemStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, borderWidth)));
                itemStyle.Setters.Add(new Setter(Control.BorderBrushProperty, borderColor));
                itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
                var selTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
                selTrigger.Setters.Add(new Setter(Control.BackgroundProperty, selectedBg));
                selTrigger.Setters.Add(new Setter(Control.ForegroundProperty, selectedFg));
                itemStyle.Triggers.Add(selTrigger);
                // The hover trigger is added after the selection trigger. When both are true, the
                // later trigger wins, so a hovered selected cell shows hoverBg.
                var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, hoverBg));
                itemStyle.Triggers.Add(hoverTrigger);

                // The text style sets its own Foreground. That local setter blocks inheritance
                // from the ListBoxItem, which is why the trigger below is needed to flip the
                // colour on selection.
                var cellTextStyle = new Style(typeof(TextBlock));
                cellTextStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, fontSize));
                cellTextStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, bold ? FontWeights.Bold : FontWeights.Normal));
                cellTextStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, normalFg));
                // selected 行内文字反色：用 DataTrigger 按 IsSelected 切前景
                var selText = new DataTrigger { Binding = new System.Windows.Data.Binding("IsSelected") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1) }, Value = true };
                selText.Setters.Add(new Setter(TextBlock.ForegroundProperty, selectedFg));
                cellTextStyle.Triggers.Add(selText);

                // The list itself is not focusable, so keyboard focus lands on the items; the key
                // handlers below work off the selected item.
                var lb = new ListBox
                {
                    Background = UiKit.BrushNamed("Transparent") ?? UiKit.Tb("PageBg"),
                    BorderThickness = new Thickness(0),
                    Focusable = false
                };
                // UniformGrid fills cells row by row. Example: 7 items in 3 columns give rows of
                // 3, 3 and 1.
                var itemsPanel = new FrameworkElementFactory(typeof(UniformGrid));
                itemsPanel.SetValue(UniformGrid.ColumnsProperty, cols);
                lb.ItemsPanel = new ItemsPanelTemplate(itemsPanel);

                // states maps each cell to its toggle, label, text, click action, params and
                // toggle key. Every handler looks cells up here, and cells that are not in the map
                // are ignored.
                var states = new Dictionary<ListBoxItem, (ToggleButton btn, TextBlock lbl, string text, string act, string prm, string key)>();

                // Toggled runs after the toggle state has already changed. It refreshes the cell's
                // spoken name with an on or off suffix and emits the new state.
                void Toggled(ListBoxItem li)
                {
                    if (!states.TryGetValue(li, out var st)) return;
                    bool on = st.btn.IsChecked == true;
                    AutomationProperties.SetName(li, st.text + (on ? "，已开启" : "，已关闭"));
                    // The item's "key" value, not its "act", is used as the action name for toggle
                    // events. Items without a key toggle silently.
                    if (st.key.Length > 0) UiPage.Emit(st.key, "{\"checked\":" + (on ? "true" : "false") + "}");
                }

                if (spec.TryGetProperty("items", out JsonElement itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement it in itemsEl.EnumerateArray())
                    {
                        string rowT = UiKit.Str(it, "text");
                        string rowAct = UiKit.Str(it, "key");
                        string rowClickAct = UiKit.Str(it, "act");
                        string rowPrm = it.TryGetProperty("params", out JsonElement rp) && rp.ValueKind == JsonValueKind.Object ? rp.GetRawText() : "";
                        bool on = it.TryGetProperty("checked", out JsonElement ce) && UiKit.Truthy(ce);

                        var container = new Grid();
                        container.ColumnDefinitions.Add(new ColumnDefinition());
                        container.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        // FontSize and FontWeight set here are local values, which outrank the
                        // cell style's setters. The per-item "size" (default 19) and "bold"
                        // (default off) therefore decide the look, while the style still supplies
                        // the foreground.
                        var l = new TextBlock
                        {
                            Text = rowT,
                            FontSize = UiKit.Num(it, "size", 19),
                            FontWeight = it.TryGetProperty("bold", out JsonElement rb) && UiKit.Truthy(rb) ? FontWeights.Bold : FontWeights.Normal,
                            VerticalAlignment = VerticalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                            Style = cellTextStyle
                        };
                        Grid.SetColumn(l, 0);
                        container.Children.Add(l);

                        // The toggle cannot take focus or tabs, so keyboard control goes through
                        // the list item and the Space handler below.
                        var btn = new ToggleButton
                        {
                            IsChecked = on,
                            Focusable = false,
                            IsTabStop = false,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        btn.Style = Application.Current?.TryFindResource("UiSwitch") as Style;
                        AutomationProperties.SetName(btn, rowT);
                        Grid.SetColumn(btn, 1);
                        container.Children.Add(btn);

                        var item = new ListBoxItem
                        {
                            Content = container,
                            Focusable = true,
                            MinHeight = UiKit.Num(it, "height", 0),
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            Style = itemStyle
                        };
                        // The spoken name carries the state so screen readers announce it together
                        // with the label.
                        AutomationProperties.SetName(item, rowT + (on ? "，已开启" : "，已关闭"));

                        // Tuple order is (btn, lbl, text, act, prm, key). rowClickAct fills the
                        // act slot and rowAct (read from "key") fills the key slot.
                        states[item] = (btn, l, rowT, rowClickAct, rowPrm, rowAct);
                        btn.Click += (_, _) => Toggled(item);
                        // Mouse press, keyboard focus and focus moving inside the cell all select
                        // it, so the selected item follows wherever the user is.
                        item.PreviewMouseLeftButtonDown += (_, _) => lb.SelectedItem = item;
                        item.GotKeyboardFocus += (_, _) => lb.SelectedItem = item;
                        item.IsKeyboardFocusWithinChanged += (_, _) => { if (item.IsKeyboardFocusWithin) lb.SelectedItem = item; };
                        lb.Items.Add(item);
                        item.Style = itemStyle;
                    }
                }
                // Each new selection refreshes the spoken name from the toggle's current state.
                lb.SelectionChanged += (_, _) =>
                {
                    if (lb.SelectedItem is ListBoxItem li && states.TryGetValue(li, out var st))
                    {
                        bool on = st.btn.IsChecked == true;
                        AutomationProperties.SetName(li, st.text + (on ? "，已开启" : "，已关闭"));
                    }
                };
                // Tunnelling focus events select a cell before it actually receives focus, which
                // keeps SelectedItem in sync for the key handler.
                lb.PreviewGotKeyboardFocus += (_, e) =>
                {
                    if (e.NewFocus is ListBoxItem li && states.ContainsKey(li))
                    {
                        lb.SelectedItem = li;
                    }
                };
                // Keys act on the selected cell. Space flips its toggle; Enter (or IME accept)
                // sends its click action. Both mark the key handled so the ListBox's own key
                // handling does not run.
                lb.PreviewKeyDown += (_, e) =>
                {
                    if (lb.SelectedItem is ListBoxItem li && states.TryGetValue(li, out var st))
                    {
                        if (e.Key == Key.Space)
                        {
                            // The toggle is flipped in code, which raises no Click, so Toggled is
                            // called directly to emit and refresh the name. A null state becomes
                            // true.
                            st.btn.IsChecked = st.btn.IsChecked != true;
                            Toggled(li);
                            e.Handled = true;
                        }
                        else if (e.Key == Key.Enter || e.Key == System.Windows.Input.Key.ImeAccept)
                        {
                            // Enter sends the item's params text, which may be empty, and only
                            // when the item has an "act".
                            if (st.act.Length > 0) UiPage.Emit(st.act, st.prm);
                            e.Handled = true;
                        }
                    }
                };
                // Names are refreshed again once the list is loaded, so each cell's spoken state
                // matches its toggle.
                lb.Loaded += (_, _) =>
                {
                    foreach (var kv in states)
                    {
                        AutomationProperties.SetName(kv.Key, kv.Value.text + (kv.Value.btn.IsChecked == true ? "，已开启" : "，已关闭"));
                    }
                };
                Add(host, lb, spec);
                return true;
            }

            case "hotkey_manager":
                // The hotkey manager gets the whole spec and the say callback and builds its own
                // content.
                Add(host, new HotkeyManager(spec, say), spec);
                return true;

            case "radio":
                {
                    var stack = new StackPanel { Orientation = Orientation.Vertical };
                    // Radios are grouped by name when one is given, otherwise by "radio_" plus the
                    // counter, which has already been advanced for this element. Two unnamed radio
                    // lists built in a row therefore get different groups.
                    string group = name.Length > 0 ? name : "radio_" + seq;
                    if (spec.TryGetProperty("options", out JsonElement ro) && ro.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement o in ro.EnumerateArray())
                        {
                            string label = o.ValueKind == JsonValueKind.String ? o.GetString()! : UiKit.Str(o, "text");
                            // 选项可写 {text 显示, value 传给 app 的值}；缺省 value=text
                            string val = o.ValueKind == JsonValueKind.Object ? UiKit.Str(o, "value") : label;
                            var rb = new RadioButton { Content = label, GroupName = group };
                            UiKit.Sk(rb, "input_radio");
                            try { AutomationProperties.SetName(rb, label); } catch { }
                            rb.Click += (_, _) =>
                            {
                                // Each click emits the option's value as an escaped JSON string.
                                UiPage.Emit(act, "{\"value\":\"" + UiKit.Esc(val) + "\"}");
                            };
                            stack.Children.Add(rb);
                        }
                    Add(host, stack, spec);
                    return true;
                }

            case "slider":
            {
                // Snapping to ticks makes the value move in whole "step" units between min and
                // max.
                var sl = new Slider
                {
                    Minimum = UiKit.Num(spec, "min", 0),
                    Maximum = UiKit.Num(spec, "max", 100),
                    Value = UiKit.Num(spec, "value", 0),
                    MinWidth = UiKit.Num(spec, "width", 240),
                    TickFrequency = UiKit.Num(spec, "step", 1),
                    IsSnapToTickEnabled = true
                };
                try { AutomationProperties.SetName(sl, name.Length > 0 ? name : "滑块"); } catch { }
                // act_on_finish=true：拖动过程只本地预览（不下发），松开指针 / 离开焦点 / 键盘松手才落地一次
                bool finishOnly = spec.TryGetProperty("act_on_finish", out JsonElement fo) && UiKit.Truthy(fo);
                // A non-empty "preview" names a second action that gets every intermediate value,
                // tagged with the "channel" field from params.
                string preview = UiKit.Str(spec, "preview");
                string previewControl = spec.TryGetProperty("params", out JsonElement pr) && pr.ValueKind == JsonValueKind.Object
                    ? UiKit.Str(pr, "channel") : "";
                // sent records the last value delivered to the main action. It starts at the
                // initial value, so releasing without changing anything emits nothing.
                int sent = (int)Math.Round(sl.Value);
                System.Windows.Threading.DispatcherTimer? saveTimer = null;

                // Land is the single point that delivers the main action. It cancels any pending
                // timer and emits only when the rounded value differs from sent.
                void Land()
                {
                    saveTimer?.Stop();
                    int v = (int)Math.Round(sl.Value);
                    if (v == sent) return;
                    sent = v;
                    if (act.Length > 0) UiPage.Emit(act, "{\"value\":" + v + "}");
                }

                sl.ValueChanged += (_, e) =>
                {
                    int v = (int)Math.Round(e.NewValue);
                    // The preview is emitted on every change, before the finish-only check, so it
                    // keeps working in both modes.
                    if (preview.Length > 0) UiPage.Emit(preview, "{\"channel\":\"" + UiKit.Esc(previewControl) + "\",\"value\":" + v + "}");
                    if (finishOnly) return;
                    // 连续变更只落最后一次：停手片刻后落地
                    if (saveTimer == null)
                    {
                        // The debounce timer is created lazily on the first change and reused
                        // afterwards.
                        saveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                        saveTimer.Tick += (_, _) => Land();
                    }
                    // Stopping and restarting the timer pushes the deadline back 300 ms on each
                    // change. Example: dragging from 10 to 40 emits 40 once, 300 ms after the last
                    // movement.
                    saveTimer.Stop();
                    saveTimer.Start();
                };
                // In finish-only mode the value lands on mouse release, key release or focus loss.
                // Because of the sent check, repeated triggers with the same value emit once.
                if (finishOnly)
                {
                    sl.PreviewMouseLeftButtonUp += (_, _) => Land();
                    sl.KeyUp += (_, _) => Land();
                    sl.LostKeyboardFocus += (_, _) => Land();
                }
                Add(host, sl, spec);
                return true;
            }

            case "date":
                {
                    // The picker starts on today's date. Its change handler is attached
                    // afterwards, so that starting value is not emitted.
                    var dp = new DatePicker { SelectedDate = DateTime.Today };
                    UiKit.Sk(dp, "input");
                    try { AutomationProperties.SetName(dp, name.Length > 0 ? name : "日期"); } catch { }
                    // A cleared date (null) is ignored. A chosen one is sent in year-month-day
                    // form.
                    dp.SelectedDateChanged += (_, _) =>
                    {
                        if (dp.SelectedDate is DateTime d)
                            UiPage.Emit(act, "{\"value\":\"" + d.ToString("yyyy-MM-dd") + "\"}");
                    };
                    Add(host, dp, spec);
                    return true;
                }

            case "file":
                {
                    // The path box is read-only, so the path can change only through the dialog.
                    var box = new TextBox { Text = "" };
                    box.IsReadOnly = true;
                    UiKit.Sk(box, "input_file_box");
                    var pickBtn = new Button { Content = text.Length > 0 ? text : UiKit.UiT("pick_file", "") };
                    UiKit.Sk(pickBtn, "input_button");
                    pickBtn.Click += (_, _) =>
                    {
                        // This uses the Windows Forms open dialog. Cancelling leaves the box and
                        // the app untouched.
                        var dlg = new System.Windows.Forms.OpenFileDialog { Filter = "All|*.*" };
                        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            box.Text = dlg.FileName;
                            if (act.Length > 0) UiPage.Emit(act, "{\"value\":\"" + UiKit.Esc(dlg.FileName) + "\"}");
                        }
                    };
                    var fp = new StackPanel { Orientation = Orientation.Horizontal };
                    fp.Children.Add(box);
                    fp.Children.Add(pickBtn);
                    try { AutomationProperties.SetName(box, name.Length > 0 ? name : "文件路径"); } catch { }
                    Add(host, fp, spec);
                    return true;
                }

            case "color":
                {
                    // The colour box starts with the spec value, and the swatch beside it previews
                    // whatever the box holds.
                    var box = new TextBox { Text = UiKit.Str(spec, "value") };
                    UiKit.Sk(box, "input_color_box");
                    var sw = new Border { BorderThickness = new Thickness(1) };
                    UiKit.Sk(sw, "input_color_swatch");
                    // 首个色值当色板初始色
                    string firstVal = UiKit.Str(spec, "value");
                    // The swatch is set once here because TextChanged does not fire for the
                    // initial text. Conversion errors are swallowed, so an unreadable value leaves
                    // the swatch as it was.
                    try { sw.Background = UiAnim.Color(firstVal, UiKit.Tb("CardBg")); } catch { }
                    box.TextChanged += (_, _) =>
                    {
                        try { sw.Background = UiAnim.Color(box.Text, UiKit.Tb("CardBg")); } catch { }
                        // 不即时下发色值：输入到一半的色值无效，回车时才落值
                    };
                    // 回车落值
                    box.KeyDown += (_, e) =>
                    {
                        if (e.Key == Key.Enter)
                        {
                            if (act.Length > 0) UiPage.Emit(act, "{\"value\":\"" + UiKit.Esc(box.Text) + "\"}");
                            e.Handled = true;
                        }
                    };
                    try { AutomationProperties.SetName(box, name.Length > 0 ? name : "颜色值"); } catch { }
                    var sp = new StackPanel { Orientation = Orientation.Horizontal };
                    sp.Children.Add(sw);
                    sp.Children.Add(box);
                    Add(host, sp, spec);
                    return true;
                }

            case "heading":
                {
                    // Headings are bold, wrap, default to size 20 and follow the theme text colour
                    // through a resource reference.
                    var h = new TextBlock
                    {
                        Text = text,
                        FontSize = UiKit.Num(spec, "font", 20),
                        FontWeight = FontWeights.Bold,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 6, 0, 4)
                    };
                    try { h.SetResourceReference(TextBlock.ForegroundProperty, "TextFg"); } catch { }
                    Add(host, h, spec);
                    return true;
                }

            case "badge":
                {
                    // The badge reads "tab" directly, separately from the shared counter. Only an
                    // explicit non-negative tab swaps the plain text for a focusable text element.
                    int tabIdx = UiKit.Num(spec, "tab", -1);
                    var badgeText = new TextBlock { Text = text };
                    UiKit.Sk(badgeText, "badge_text");
                    FrameworkElement badgeLabel = badgeText;
                    if (tabIdx >= 0)
                    {
                        // The focusable variant shows the text but announces the name. It is
                        // placed in the tab order at exactly the given index.
                        var fbt = new A11yFocusText { Text = text, SpokenText = name };
                        fbt.SetResourceReference(Control.ForegroundProperty, "TextFg");
                        KeyboardNavigation.SetTabIndex(fbt, tabIdx);
                        if (name.Length > 0) { try { AutomationProperties.SetName(fbt, name); } catch { } }
                        badgeLabel = fbt;
                    }
                    var wrap = new Border
                    {
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Child = badgeLabel
                    };
                    UiKit.Sk(wrap, "badge");
                    string bg = UiKit.Str(spec, "bg");
                    // The background falls back to the accent brush when "bg" is empty or cannot
                    // be converted.
                    try { wrap.Background = UiAnim.Color(bg, UiKit.Tb("Accent")); } catch { }
                    if (name.Length > 0) { try { AutomationProperties.SetName(wrap, name); } catch { } }
                    Add(host, wrap, spec);
                    return true;
                }

            case "avatar":
                {
                    string src = UiKit.Str(spec, "src");
                    // With no src the case adds nothing but still reports the type as handled.
                    if (src.Length > 0)
                    {
                        var img = new Image
                        {
                            Width = UiKit.Num(spec, "size", 48),
                            Height = UiKit.Num(spec, "size", 48),
                            Stretch = Stretch.UniformToFill
                        };
                        try
                        {
                            var bmp = new BitmapImage();
                            bmp.BeginInit();
                            bmp.UriSource = AssetPack.Resolve(src);
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.EndInit();
                            img.Source = bmp;
                        }
                        catch { }
                        // The wrapper's corner radius is half the size (48 gives 24) and it is
                        // left-aligned so it does not stretch.
                        var roundWrap = new Border
                        {
                            CornerRadius = new CornerRadius(UiKit.Num(spec, "size", 48) / 2.0),
                            ClipToBounds = true,
                            Child = img,
                            HorizontalAlignment = HorizontalAlignment.Left
                        };
                        Add(host, roundWrap, spec);
                    }
                    return true;
                }

            case "rating":
                {
                    // max is at least 1. value is clamped for drawing but shown raw in the spoken
                    // name.
                    int mx = Math.Max(1, UiKit.Num(spec, "max", 5));
                    int vl = UiKit.Num(spec, "value", 0);
                    // Filled stars count min(value, max), and empty stars make up the rest.
                    // Example: max 5 and value 3 give ★★★☆☆; value 8 gives five filled and zero
                    // empty.
                    string stars = new string('★', Math.Max(0, Math.Min(vl, mx))) + new string('☆', Math.Max(0, mx - vl));
                    var tb = new TextBlock { Text = stars, FontSize = UiKit.Num(spec, "font", 18) };
                    // The spoken name reads like "评分 3 / 5" when no name is given.
                    try { AutomationProperties.SetName(tb, (name.Length > 0 ? name : "评分") + " " + vl + " / " + mx); } catch { }
                    Add(host, tb, spec);
                    return true;
                }

            case "chart":
            {
                var bars = new StackPanel { Orientation = Orientation.Vertical };
                if (spec.TryGetProperty("bars", out JsonElement bEl) && bEl.ValueKind == JsonValueKind.Array)
                {
                    // The first pass finds the largest value and starts from 1, so an all-zero
                    // chart avoids dividing by zero.
                    double max = 1;
                    foreach (JsonElement b in bEl.EnumerateArray()) max = Math.Max(max, UiKit.Num(b, "value", 0));
                    foreach (JsonElement b in bEl.EnumerateArray())
                    {
                        string label = UiKit.Str(b, "text");
                        int val = UiKit.Num(b, "value", 0);
                        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                        var lbl = new TextBlock { Text = label, Width = UiKit.Num(spec, "label", 90), TextWrapping = TextWrapping.Wrap };
                        // Bar length scales to a 220 px maximum with a 2 px minimum. Example:
                        // values 10 and 40 give max 40, so widths of 55 px and 220 px; a 0 value
                        // draws 2 px.
                        var barRect = new Border { Width = Math.Max(2, 220.0 * val / max), Background = UiAnim.Color(UiKit.Str(spec, "fg"), UiKit.Tb("Accent")) };
                        UiKit.Sk(barRect, "progress");
                        var lblVal = new TextBlock { Text = " " + val, VerticalAlignment = VerticalAlignment.Center };
                        row.Children.Add(lbl); row.Children.Add(barRect); row.Children.Add(lblVal);
                        try { AutomationProperties.SetName(row, label + " " + val); } catch { }
                        bars.Children.Add(row);
                    }
                }
                Add(host, bars, spec);
                return true;
            }

            case "countdown":
            {
                // The countdown starts showing the full value between the prefix and suffix.
                int secs = UiKit.Num(spec, "seconds", 60);
                var t4 = new TextBlock
                {
                    Text = UiKit.Str(spec, "prefix") + secs + UiKit.Str(spec, "suffix"),
                    FontSize = UiKit.Num(spec, "font", 16)
                };
                try { AutomationProperties.SetName(t4, name.Length > 0 ? name : "倒计时"); } catch { }
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                // Each one-second tick decrements the count, shows it clamped at 0 and stops the
                // timer at zero or below. Example: 3 shows 3, 2, 1, 0 and then stops. A start
                // value of 0 or less shows 0 after the first tick.
                timer.Tick += (s, ev) =>
                {
                    secs--;
                    t4.Text = UiKit.Str(spec, "prefix") + Math.Max(0, secs) + UiKit.Str(spec, "suffix");
                    if (secs <= 0) timer.Stop();
                };
                // The timer starts when the element is built, not when it is shown, and nothing
                // stops it earlier than zero.
                timer.Start();
                Add(host, t4, spec);
                return true;
            }

            case "table":
                {
                    // Cells are laid out row by row in a grid of at least one column. Each cell
                    // accepts a plain string or an object with "text".
                    int cols = Math.Max(1, UiKit.Num(spec, "cols", 2));
                    var grid = new UniformGrid { Columns = cols };
                    if (spec.TryGetProperty("cells", out JsonElement cEl) && cEl.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement c in cEl.EnumerateArray())
                        {
                            var cellTb = new TextBlock
                            {
                                Text = c.ValueKind == JsonValueKind.String ? c.GetString()! : UiKit.Str(c, "text"),
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 2, 8, 2)
                            };
                            grid.Children.Add(cellTb);
                        }
                    Add(host, grid, spec);
                    return true;
                }

            case "webview":
                {
                    // The web view gets a URL and inline HTML (either may be empty) and a height
                    // that defaults to 320.
                    string url = UiKit.Str(spec, "url");
                    string html = UiKit.Str(spec, "html");
                    int h = UiKit.Num(spec, "height", 320);
                    Add(host, new WebViewBox(url, html, h), spec);
                    return false;
                }

            case "audio":
            case "video":
            {
                string src = UiKit.Str(spec, "src");
                if (src.Length == 0) return true; // 没给 src 就不建控件
                // Audio uses zero width and height, so it plays with no visible area; video
                // defaults to a height of 220. Volume is given as 0–100 and scaled, so 80 gives
                // 0.8, clamped to 0–1. Manual loaded behaviour is what makes the Play, Pause and
                // Stop calls take effect.
                var me = new MediaElement
                {
                    Source = AssetPack.Resolve(src),
                    LoadedBehavior = MediaState.Manual,
                    Height = type == "video" ? UiKit.Num(spec, "height", 220) : 0,
                    Width = type == "video" ? UiKit.Num(spec, "width", 0) : 0,
                    Volume = Math.Max(0, Math.Min(1, UiKit.Num(spec, "volume", 80) / 100.0)),
                    Stretch = Stretch.Uniform
                };
                me.Loaded += (_, _) => me.Play(); // 自动播放
                var playerPanel = new StackPanel { Orientation = Orientation.Vertical };
                playerPanel.Children.Add(me);
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                var play = new Button { Content = "播放" };
                var pause = new Button { Content = "暂停" };
                var stop = new Button { Content = "停止" };
                // The last button gets a separate style key, apparently for its end-of-row
                // spacing.
                UiKit.Sk(play, "button_small");
                UiKit.Sk(pause, "button_small");
                UiKit.Sk(stop, "button_small_last");
                play.Click += (_, _) => me.Play();
                pause.Click += (_, _) => me.Pause();
                stop.Click += (_, _) => me.Stop();
                row.Children.Add(play); row.Children.Add(pause); row.Children.Add(stop);
                playerPanel.Children.Add(row);
                try { AutomationProperties.SetName(playerPanel, name.Length > 0 ? name : (type == "video" ? "视频" : "音频")); } catch { }
                Add(host, playerPanel, spec);
                return true;
            }

            case "tree":
            {
                // The tree's height is capped rather than fixed, and its rows are built by Node
                // from the "rows" array.
                var tree = new TreeView { MaxHeight = UiKit.Num(spec, "height", 320) };
                UiKit.Sk(tree, "tree");
                try { AutomationProperties.SetName(tree, name.Length > 0 ? name : "树形列表"); } catch { }
                if (spec.TryGetProperty("rows", out JsonElement rows) && rows.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement r in rows.EnumerateArray()) tree.Items.Add(Node(r, say));
                // Only items whose Tag holds a string emit, and that string is sent as the
                // payload.
                tree.SelectedItemChanged += (_, _) =>
                {
                    if (tree.SelectedItem is not TreeViewItem tvi || tvi.Tag is not string raw) return;
                    UiPage.Emit(act, raw);
                };
                Add(host, tree, spec);
                return true;
            }

            case "circle":
            case "dot":
            {
                // "circle" and "dot" share this case: a filled ellipse of the given size, default
                // 48.
                int size = UiKit.Num(spec, "size", 48);
                var dot = new Ellipse { Width = size, Height = size };
                dot.Fill = UiAnim.Color(UiKit.Str(spec, "bg"), UiKit.Tb("Accent"));
                dot.HorizontalAlignment = HorizontalAlignment.Left;
                string fg = UiKit.Str(spec, "fg");
                // An outline is drawn only when "fg" is given, with a thickness that defaults to
                // 2.
                if (fg.Length > 0) { dot.Stroke = UiAnim.Color(fg, UiKit.Tb("OnAccent")); dot.StrokeThickness = UiKit.Num(spec, "thick", 2); }
                Add(host, dot, spec);
                return true;
            }

            case "ring":
            {
                int size = UiKit.Num(spec, "size", 96);
                var ring = new Ellipse { Width = size, Height = size };
                // The ring has no fill; only the stroke is drawn, using the fg colour and a
                // thickness that defaults to 4.
                ring.Fill = null; ring.Stroke = UiAnim.Color(UiKit.Str(spec, "fg"), UiKit.Tb("Accent")); ring.StrokeThickness = UiKit.Num(spec, "thick", 4);
                ring.HorizontalAlignment = HorizontalAlignment.Left;
                // Dash lengths are multiples of the stroke thickness, so 6 on and 4 off at
                // thickness 4 gives 24 px dashes and 16 px gaps.
                if (spec.TryGetProperty("dash", out JsonElement dashEl) && UiKit.Truthy(dashEl))
                    ring.StrokeDashArray = new System.Windows.Media.DoubleCollection { 6, 4 };
                Add(host, ring, spec);
                return true;
            }

            case "rect":
            {
                // The rectangle uses one radius for both corner axes; the defaults are 120 by 60
                // with radius 6.
                var rect = new Rectangle { Width = UiKit.Num(spec, "width", 120), Height = UiKit.Num(spec, "height", 60), RadiusX = UiKit.Num(spec, "radius", 6), RadiusY = UiKit.Num(spec, "radius", 6) };
                rect.Fill = UiAnim.Color(UiKit.Str(spec, "bg"), UiKit.Tb("CardBorder"));
                rect.HorizontalAlignment = HorizontalAlignment.Left;
                Add(host, rect, spec);
                return true;
            }

            case "line":
            {
                // A line is a thin filled rectangle: "thick" sets its height and "width" its
                // length.
                var rect = new Rectangle { Height = UiKit.Num(spec, "thick", 2), Width = UiKit.Num(spec, "width", 200) };
                rect.Fill = UiAnim.Color(UiKit.Str(spec, "fg"), UiKit.Tb("TextMuted"));
                rect.HorizontalAlignment = HorizontalAlignment.Left;
                Add(host, rect, spec);
                return true;
            }

            case "triangle":
            {
                int size = UiKit.Num(spec, "size", 40);
                // The three points form an upward triangle with the apex at the top centre.
                // Example: size 40 gives (0,40), (20,0) and (40,40).
                var tri = new Polygon
                {
                    Points = new System.Windows.Media.PointCollection { new System.Windows.Point(0, size), new System.Windows.Point(size / 2.0, 0), new System.Windows.Point(size, size) }
                };
                tri.Fill = UiAnim.Color(UiKit.Str(spec, "bg"), UiKit.Tb("Accent"));
                tri.HorizontalAlignment = HorizontalAlignment.Left;
                Add(host, tri, spec);
                return true;
            }

            case "star":
            {
                int size = UiKit.Num(spec, "size", 48);
                // At least 3 points are kept, and the inner radius is 45% of the outer, which sets
                // how deep the notches are.
                int pts = Math.Max(3, UiKit.Num(spec, "points", 5));
                var star = new Polygon();
                var points = new System.Windows.Media.PointCollection();
                double cx = size / 2.0, radiusOuter = cx, radiusInner = radiusOuter * 0.45;
                for (int i = 0; i < pts * 2; i++)
                {
                    // The loop gives 2·pts vertices spaced π/pts apart and starts at -π/2, so the
                    // first outer tip points straight up. Example: 5 points give 10 vertices 36°
                    // apart, alternating outer and inner radius.
                    double ang = Math.PI * i / pts - Math.PI / 2;
                    double rad = i % 2 == 0 ? radiusOuter : radiusInner;
                    points.Add(new System.Windows.Point(cx + rad * Math.Cos(ang), cx + rad * Math.Sin(ang)));
                }
                star.Points = points;
                star.Width = size; star.Height = size;
                star.Fill = UiAnim.Color(UiKit.Str(spec, "bg"), UiKit.Tb("Accent"));
                star.HorizontalAlignment = HorizontalAlignment.Left;
                Add(host, star, spec);
                return true;
            }

            case "progress_ring":
            {
                // The value is clamped to 0–100 and treated as a percentage.
                int size = UiKit.Num(spec, "size", 96);
                int thick = UiKit.Num(spec, "thick", 6);
                int val = Math.Max(0, Math.Min(100, UiKit.Num(spec, "value", 0)));
                // Dash units are multiples of the stroke thickness. The stroke's centre line has
                // diameter size − thick, so its length in those units is (size − thick)·π / thick.
                // Example: size 96 and thick 6 give 90π/6 ≈ 47.1.
                double cof = Math.Max(1, (size - thick) * Math.PI / thick);
                var ring = new Ellipse { Width = size, Height = size };
                ring.Fill = null; ring.Stroke = UiAnim.Color(UiKit.Str(spec, "bg"), UiKit.Tb("CardBorder")); ring.StrokeThickness = thick;
                ring.HorizontalAlignment = HorizontalAlignment.Left;
                var prog = new Ellipse { Width = size, Height = size };
                prog.Fill = null; prog.Stroke = UiAnim.Color(UiKit.Str(spec, "fg"), UiKit.Tb("Accent")); prog.StrokeThickness = thick;
                // One dash covers the progress share and is followed by a full-circle gap.
                // Example: 25% of 47.1 is about 11.8 units drawn, and the rest stays empty.
                prog.StrokeDashArray = new System.Windows.Media.DoubleCollection { cof * val / 100, cof };
                prog.HorizontalAlignment = HorizontalAlignment.Left;
                // 旋转至 12 点方向起点
                prog.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                prog.RenderTransform = new System.Windows.Media.RotateTransform(-90);
                // The track ring and the progress ring are stacked in the same grid cell, so the
                // progress arc lies on top of the track.
                var ringPanel = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
                ringPanel.Children.Add(ring);
                ringPanel.Children.Add(prog);
                try { AutomationProperties.SetName(ringPanel, (name.Length > 0 ? name : "进度环") + " " + val + "%"); } catch { }
                Add(host, ringPanel, spec);
                return true;
            }

            case "avatar_frame":
            {
                int size = UiKit.Num(spec, "size", 72);
                // The frame is 16 px larger than the picture, leaving 8 px on each side for the
                // ring.
                var af = new Grid { Width = size + 16, Height = size + 16, HorizontalAlignment = HorizontalAlignment.Left };
                var ringFrame = new Ellipse { Width = size + 16, Height = size + 16 };
                ringFrame.Stroke = UiAnim.Color(UiKit.Str(spec, "fg"), UiKit.Tb("Accent")); ringFrame.StrokeThickness = UiKit.Num(spec, "thick", 3); ringFrame.Fill = null; ringFrame.RenderTransformOrigin = new System.Windows.Point(.5, .5);
                // Dashes are 4 units on and 3 off, scaled by the ring thickness.
                if (spec.TryGetProperty("dash", out JsonElement dEl) && UiKit.Truthy(dEl))
                    ringFrame.StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 };
                var image = new Image { Width = size, Height = size, Stretch = Stretch.UniformToFill };
                string src = UiKit.Str(spec, "src");
                if (src.Length > 0)
                {
                    try
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = AssetPack.Resolve(src);
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        image.Source = bmp;
                    }
                    catch { }
                }
                // Layers from bottom to top: ring, initial letter disc, then image. A loaded image
                // covers the initial; with no src the image stays empty and the initial shows
                // through.
                af.Children.Add(ringFrame);
                string afg = UiKit.Str(spec, "fg");
                // The initial's text uses the same "fg" as the ring, falling back to OnAccent
                // rather than Accent.
                var textBrush = UiAnim.Color(afg, UiKit.Tb("OnAccent"));
                var initText = new TextBlock
                {
                    Text = UiKit.Str(spec, "initial"),
                    Foreground = textBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                if (name.Length > 0) { try { AutomationProperties.SetName(initText, name); } catch { } }
                int initialSize = UiKit.Num(spec, "initial_size", 0);
                // The font size is changed only when initial_size is positive; otherwise the
                // default text size is used.
                if (initialSize > 0) initText.FontSize = initialSize;
                var initBorder = new Border
                {
                    Width = size, Height = size,
                    CornerRadius = new CornerRadius(size / 2.0),
                    ClipToBounds = true,
                    Child = initText,
                    Background = UiAnim.Color(UiKit.Str(spec, "bg"), UiKit.Tb("Accent")),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                af.Children.Add(initBorder);
                // This top layer is the clipped image container, the same size as the initial disc
                // and centred in the frame.
                af.Children.Add(new Border
                {
                    Width = size, Height = size,
                    CornerRadius = new CornerRadius(size / 2.0),
                    ClipToBounds = true,
                    Child = image,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                try { AutomationProperties.SetName(af, name.Length > 0 ? name : "头像"); } catch { }
            
            // A non-negative "tab" adds an invisible 1 px element that takes focus at that tab
            // index and speaks the name. It ignores the mouse, so clicks reach the frame.
            int afTabIdx = UiKit.Num(spec, "tab", -1);
            if (afTabIdx >= 0)
            {
                var focusTrap = new A11yFocusText { SpokenText = name, Width = 1, Height = 1, Opacity = 0, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
                KeyboardNavigation.SetTabIndex(focusTrap, afTabIdx);
                if (name.Length > 0) { try { AutomationProperties.SetName(focusTrap, name); } catch { } }
                af.Children.Add(focusTrap);
            }
            
            // Clicking works like the card: FireClick with the action, view and params, and the
            // event is marked handled so parent handlers do not also fire.
            if (act.Length > 0 || view.Length > 0)
            {
                af.Cursor = System.Windows.Input.Cursors.Hand;
                af.MouseLeftButtonUp += (_, e) =>
                {
                    FireClick(e, act, view, prm);
                    e.Handled = true;
                };
            }
                Add(host, af, spec);
                return true;
            }

            case "gradient":
            {
                var gradBox = new Border { Height = UiKit.Num(spec, "height", 60), CornerRadius = new CornerRadius(UiKit.Num(spec, "radius", 8)), HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 4, 0, 4) };
                // Both ends are cast to SolidColorBrush to read a single colour. With neither from
                // nor to given, both fall back to Accent and the box is one flat colour.
                Color fromColor = ((SolidColorBrush)UiAnim.Color(UiKit.Str(spec, "from"), UiKit.Tb("Accent"))!).Color;
                Color toColor = ((SolidColorBrush)UiAnim.Color(UiKit.Str(spec, "to"), UiKit.Tb("Accent"))!).Color;
                // The start and end points run from the top-left to the bottom-right of the box,
                // so the gradient is diagonal.
                gradBox.Background = new LinearGradientBrush(new GradientStopCollection { new GradientStop(fromColor, 0), new GradientStop(toColor, 1) }, new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
                if (text.Length > 0)
                {
                    var tb = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
                    UiKit.Sk(tb, "on_gradient_text");
                    gradBox.Child = tb;
                }
                Add(host, gradBox, spec);
                return true;
            }

            case "glow":
            {
                var stack = new StackPanel { Orientation = Orientation.Vertical };
                if (spec.TryGetProperty("items", out JsonElement glowItems) && glowItems.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement it in glowItems.EnumerateArray()) BuildNode(it, stack, inputs, say, ref seq, depth + 1);
                // With zero shadow depth the shadow sits directly under the content, so it shows
                // as an even glow on every side.
                stack.Effect = new DropShadowEffect
                {
                    ShadowDepth = 0,
                    BlurRadius = UiKit.Num(spec, "blur", 14),
                    Opacity = Math.Max(0, Math.Min(1, UiKit.Num(spec, "opacity", 45) / 100.0)),
                    Color = ((SolidColorBrush)UiAnim.Color(UiKit.Str(spec, "fg"), UiKit.Tb("Accent"))!).Color
                };
                Add(host, stack, spec);
                return true;
            }

            case "waveform":
            {
                var wave = new StackPanel { Orientation = Orientation.Horizontal, Height = UiKit.Num(spec, "height", 40) };
                // With a "bars" array, each bar's height is twice its value, floored at 0;
                // example: value 15 gives 30. Without it, count bars (at least 1, default 12) take
                // heights from WaveH by index.
                if (spec.TryGetProperty("bars", out JsonElement wBars) && wBars.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement b in wBars.EnumerateArray())
                        wave.Children.Add(WaveBar(UiKit.Num(spec, "bar", 0), Math.Max(0, UiKit.Num(b, "value", 0) * 2), UiKit.Str(spec, "fg")));
                else
                    for (int wi = 0; wi < Math.Max(1, UiKit.Num(spec, "count", 12)); wi++)
                        wave.Children.Add(WaveBar(UiKit.Num(spec, "bar", 0), WaveH(wi), UiKit.Str(spec, "fg")));
                Add(host, wave, spec);
                return true;
            }

            case "icon":
            case "icon_button":
            {
                // "icon" draws a bare path. "icon_button" wraps the same path, with optional text,
                // in a button.
                string iconName = UiKit.Str(spec, "icon");
                int size = UiKit.Num(spec, "size", 20);
                string svgData = UiKit.Str(spec, "d");
                // Explicit path data in "d" takes priority; otherwise IconPath supplies data for
                // the named icon.
                if (svgData.Length == 0) svgData = IconPath(iconName);
                // Geometry.Parse throws on malformed path data, and nothing here catches it.
                var path = new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse(svgData),
                    Fill = UiAnim.Color(UiKit.Str(spec, "fg"), UiKit.Tb("CardBorder")),
                    Stretch = Stretch.Uniform,
                    Width = size,
                    Height = size,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, type == "icon_button" ? 6 : 0, 0)
                };
                // The button variant is handled here and returns early. The code after this block
                // runs only for plain icons.
                if (type == "icon_button")
                {
                    var btn = new Button
                    {
                        Content = new StackPanel { Orientation = Orientation.Horizontal }
                    };
                    UiKit.Sk(btn, "icon_button");
                    var sp = (StackPanel)btn.Content;
                    sp.Children.Add(path);
                    if (text.Length > 0) sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
                    try { AutomationProperties.SetName(btn, name.Length > 0 ? name : (text.Length > 0 ? text : iconName)); } catch { }
                    // The button emits act and params directly, so a "view" on an icon_button has
                    // no effect.
                    btn.Click += (_, _) => { Emit(act, prm); };
                    Add(host, btn, spec);
                    return true;
                }
                try { AutomationProperties.SetName(path, name.Length > 0 ? name : iconName); } catch { }
                // A plain icon is clickable only with an act or view, and it goes through
                // FireClick like the card, though without marking the event handled.
                if (act.Length > 0 || view.Length > 0)
                {
                    path.Cursor = System.Windows.Input.Cursors.Hand;
                    path.MouseLeftButtonUp += (_, e) => { FireClick(e, act, view, prm); };
                }
                Add(host, path, spec);
                return true;
            }

            case "svg":
            {
                // 多 path 写法里没写明的 fill 吃元素的 fg（缺省为主题键），写了 stroke 时缺省色为 TextFg；
                // 单 path 写法（d=）同理吃 fg。app 显式给的颜色仍最高。
                int size = UiKit.Num(spec, "size", 24);
                // The canvas defaults to a size-by-size square; width and height can override
                // either side.
                var canvas = new Canvas
                {
                    Width = UiKit.Num(spec, "width", size),
                    Height = UiKit.Num(spec, "height", size),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // A LayoutTransform scales the space the canvas takes in layout as well as its
                // drawing, so neighbouring elements make room for a scaled figure.
                try { canvas.LayoutTransform = new System.Windows.Media.ScaleTransform(UiKit.Num(spec, "scale", 1), UiKit.Num(spec, "scale", 1)); } catch { }
                if (spec.TryGetProperty("paths", out JsonElement paths) && paths.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement pEl in paths.EnumerateArray())
                    {
                        string pd = UiKit.Str(pEl, "d");
                        // Path entries without data are skipped rather than failing the whole
                        // figure.
                        if (pd.Length == 0) continue;
                        var p = new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse(pd) };
                        // Fill fallback chain: the path's own fill, then the element's fg, then
                        // CardBorder.
                        p.Fill = UiAnim.Color(UiKit.Str(pEl, "fill"), UiAnim.Color(UiKit.Str(spec, "fg"), UiKit.Tb("CardBorder")));
                        p.Stretch = Stretch.None;
                        string ps = UiKit.Str(pEl, "stroke");
                        if (ps.Length > 0) { p.Stroke = UiAnim.Color(ps, UiKit.Tb("TextFg")); p.StrokeThickness = UiKit.Num(pEl, "thick", 1); }
                        // Offsets are applied only when non-zero; an unset Canvas position places
                        // the path at the origin anyway.
                        int px = UiKit.Num(pEl, "x", 0), py = UiKit.Num(pEl, "y", 0);
                        if (px != 0) Canvas.SetLeft(p, px);
                        if (py != 0) Canvas.SetTop(p, py);
                        canvas.Children.Add(p);
                    }
                }
                else
                {
                    // Without a "paths" array, a single "d" path is drawn; with neither, the
                    // canvas stays empty.
                    string d = UiKit.Str(spec, "d");
                    if (d.Length > 0)
                    {
                        var p = new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse(d) };
                        p.Fill = UiAnim.Color(UiKit.Str(spec, "fg"), UiKit.Tb("CardBorder"));
                        p.Stretch = Stretch.None;
                        canvas.Children.Add(p);
                    }
                }
                try { AutomationProperties.SetName(canvas, name.Length > 0 ? name : "图形"); } catch { }
                if (act.Length > 0 || view.Length > 0)
                {
                    canvas.Cursor = System.Windows.Input.Cursors.Hand;
                    canvas.MouseLeftButtonUp += (_, e) => { FireClick(e, act, view, prm); };
                }
                Add(host, canvas, spec);
                return true;
            }

            case "svg_icon":
            {
                // 单 path 图标（d=）：缺省画一个圆环；fill 缺省用主题 CardBorder，fg 覆盖
                int size = UiKit.Num(spec, "size", 20);
                string iconD = UiKit.Str(spec, "d");
                // An empty "d" falls back to a built-in circle outline, which Uniform stretch
                // scales to fit the size.
                var iconPath = new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse(iconD.Length > 0 ? iconD : "M12,3 A9,9 0 0 1 12,21 A9,9 0 0 1 12,3 Z"),
                    Fill = UiAnim.Color(UiKit.Str(spec, "fg"), UiKit.Tb("CardBorder")),
                    Width = size,
                    Height = size,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                try { AutomationProperties.SetName(iconPath, name.Length > 0 ? name : "图标"); } catch { }
                Add(host, iconPath, spec);
                return true;
            }

            case "fx":
            {
                // The effect area defaults to 320 by 200, and ClipToBounds hides particles once
                // they leave it.
                int fxw = UiKit.Num(spec, "width", 320);
                int fxh = UiKit.Num(spec, "height", 200);
                var fxc = new Canvas
                {
                    Width = fxw,
                    Height = fxh,
                    ClipToBounds = true,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // An empty motion becomes "fall". Motion and shape are lowercased so matching
                // ignores case.
                string fmotion = (UiKit.Str(spec, "motion") is { Length: > 0 } fmv ? fmv : "fall").ToLowerInvariant();
                string fshape = (UiKit.Str(spec, "shape") ?? "dot").ToLowerInvariant();
                // Particle count is clamped to 1–200. Example: 500 gives 200 and 0 gives 1.
                int fcount = Math.Max(1, Math.Min(200, UiKit.Num(spec, "count", 24)));
                int fsize = UiKit.Num(spec, "size", 8);
                var fcolor = UiAnim.Color(UiKit.Str(spec, "color"), UiKit.Tb("Accent"));
                int fdur = UiKit.Num(spec, "dur", 2600);
                // The effect repeats unless "repeat" is present and not truthy.
                bool floop = !spec.TryGetProperty("repeat", out JsonElement rep) || UiKit.Truthy(rep);
                string ftext = UiKit.Str(spec, "text");
                string fsrc = UiKit.Str(spec, "src");
                var rnd = new Random();
                var fkeys = new List<string>();
                // Each burst clears the canvas and builds every particle fresh, with new random
                // positions and delays, so a repeat never stacks on the previous run.
                Action burst = () =>
                {
                    fxc.Children.Clear();
                    double cx = fxw / 2.0, cy = fxh / 2.0;
                    // Circles and text count as round. For them a "shoot" travels in canvas-sized
                    // steps; squares, triangles and images travel in steps of their own size.
                    bool circlish = fshape != "square" && fshape != "triangle" && fshape != "image";
                    for (int fi = 0; fi < fcount; fi++)
                    {
                        // An unknown shape becomes a circle. "image" without src and "text"
                        // without text produce null.
                        FrameworkElement? part = fshape switch
                        {
                            "square" => new System.Windows.Shapes.Rectangle { Width = fsize, Height = fsize },
                            "triangle" => new Polygon
                            {
                                Points = new System.Windows.Media.PointCollection
                                    { new System.Windows.Point(fsize / 2.0, 0), new System.Windows.Point(fsize, fsize), new System.Windows.Point(0, fsize) },
                                Width = fsize, Height = fsize
                            },
                            "image" => fsrc.Length > 0
                                ? ((Func<FrameworkElement?>)(() =>
                                    {
                                        var img = new System.Windows.Controls.Image { Width = fsize, Height = fsize, Stretch = Stretch.Uniform };
                                        try
                                        {
                                            var bmp = new BitmapImage();
                                            bmp.BeginInit();
                                            bmp.UriSource = AssetPack.Resolve(fsrc);
                                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                                            bmp.EndInit();
                                            img.Source = bmp;
                                        }
                                        catch { }
                                        return img;
                                    }))()
                                : (FrameworkElement?)null
                            ,
                            "text" => ftext.Length > 0
                                ? (FrameworkElement?)new TextBlock
                                {
                                    Text = ftext,
                                    Foreground = fcolor,
                                    FontSize = fsize,
                                    FontWeight = FontWeights.Bold
                                } : null
                            ,
                            _ => new Ellipse { Width = fsize, Height = fsize }
                        };
                        // Null particles are skipped, so a misconfigured shape gives an empty
                        // canvas rather than an error.
                        if (part == null) continue;
                        if (part is Shape fs) fs.Fill = fcolor;
                        double sx = cx, sy = cy;
                        // Shoot angles are spread evenly around the circle with up to 0.4 rad of
                        // jitter. Example: 24 particles sit 15° apart. dist is a random factor in
                        // 0–1.
                        double ang = (Math.PI * 2 / fcount) * fi + rnd.NextDouble() * 0.4;
                        double dist = rnd.NextDouble();
                        // Start positions: "fall" begins just above the top edge and "rise" just
                        // below the bottom, both at a random x. "courtain" starts on the left edge
                        // at a random height, and "blink" anywhere. Other motions start from the
                        // centre.
                        switch (fmotion)
                        {
                            case "fall":
                                sx = rnd.NextDouble() * fxw;
                                sy = -fsize;
                                break;
                            case "rise":
                                sx = rnd.NextDouble() * fxw;
                                sy = fxh + fsize;
                                break;
                            case "courtain":
                                sx = 0; sy = rnd.NextDouble() * fxh;
                                break;
                            case "blink":
                                sx = rnd.NextDouble() * fxw;
                                sy = rnd.NextDouble() * fxh;
                                break;
                            default:
                                break;
                        }

                        Canvas.SetLeft(part, sx); Canvas.SetTop(part, sy);
                        fxc.Children.Add(part);

                        double ddx = 0, ddy = 0;
                        // Targets: fall and rise cross to the opposite edge at a new random x, and
                        // courtain goes to the right edge. Shoot flies outward, contract moves a
                        // quarter of the offset from the centre, and blink stays in place.
                        switch (fmotion)
                        {
                            case "fall":
                                ddx = rnd.NextDouble() * fxw;
                                ddy = fxh + fsize;
                                break;
                            case "rise":
                                ddx = rnd.NextDouble() * fxw;
                                ddy = -fsize;
                                break;
                            case "courtain":
                                ddx = fxw; ddy = rnd.NextDouble() * fxh;
                                break;
                            case "shoot":
                                // Example: on a 320-wide canvas, a round particle with dist 0.5
                                // and angle 0 targets x = 160 + 320 × 0.5 × 3 = 640, well past the
                                // clipped edge.
                                ddx = cx + Math.Cos(ang) * (circlish ? fxw : fsize) * dist * 3;
                                ddy = cy + Math.Sin(ang) * (circlish ? fxh : fsize) * dist * 3;
                                break;
                            case "contract":
                                ddx = cx + (cx - sx) * 0.25;
                                ddy = cy + (cy - sy) * 0.25;
                                break;
                            case "blink":
                                ddx = sx; ddy = sy;
                                break;
                        }

                        if (fmotion != "blink")
                        {
                            // X and Y each get their own random start delay of up to min(800, fdur
                            // / 3) ms, using integer division. Example: fdur 2600 gives 866,
                            // capped at 800, so each delay is 0–799 ms.
                            var aSx = new DoubleAnimation { From = sx, To = ddx, Duration = TimeSpan.FromMilliseconds(fdur), BeginTime = TimeSpan.FromMilliseconds(rnd.Next((int)Math.Min(800, fdur / 3))) };
                            part.BeginAnimation(Canvas.LeftProperty, aSx);
                            var aSy = new DoubleAnimation { From = sy, To = ddy, Duration = TimeSpan.FromMilliseconds(fdur), BeginTime = TimeSpan.FromMilliseconds(rnd.Next((int)Math.Min(800, fdur / 3))) };
                            part.BeginAnimation(Canvas.TopProperty, aSy);
                        }
                        else
                        {
                            // Blink fades opacity between 0.2 and 1 over a quarter of the
                            // duration, reversing and repeating forever, with a random start delay
                            // under 400 ms.
                            var anim = new DoubleAnimation { From = 0.2, To = 1, Duration = TimeSpan.FromMilliseconds(fdur / 4.0), AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever, BeginTime = TimeSpan.FromMilliseconds(rnd.Next(400)) };
                            part.BeginAnimation(UIElement.OpacityProperty, anim);
                        }
                    }
                };
                // The grid host has the same fixed size as the canvas. Its load and unload events
                // drive the repeat timer.
                var fxHost = new Grid { Width = fxw, Height = fxh, HorizontalAlignment = HorizontalAlignment.Left };
                fxHost.Children.Add(fxc);
                // The first burst runs at build time, so particles exist before the element is
                // shown.
                burst();
                if (floop)
                {
                    // The repeat interval is at least 400 ms, so a tiny or zero duration cannot
                    // rebuild the canvas many times a second.
                    var ftimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(400, fdur)) };
                    ftimer.Tick += (_, _) => burst();
                    ftimer.Start();
                    // The timer is started right away and again on load, and stopped on unload, so
                    // the effect stops rebuilding while it is off screen.
                    fxHost.Loaded += (_, _) => ftimer.Start();
                    fxHost.Unloaded += (_, _) => ftimer.Stop();
                }
                try { AutomationProperties.SetName(fxHost, name.Length > 0 ? name : "特效"); } catch { }
                Add(host, fxHost, spec);
                return true;
            }

            default:
                // Unmatched types return false.
                return false;
        }
    }
}
