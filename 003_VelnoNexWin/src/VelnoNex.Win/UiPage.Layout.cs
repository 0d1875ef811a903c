/*
 * Helpers for a page engine driven by JSON specs. Merge folds one input field into a flat JSON
 * parameter object. Node turns a nested "items" tree into WPF tree items, and IconPath maps icon
 * names to path-geometry strings. BuildMasterDetail builds a two-column layout where the selected
 * list item fills a read-only text pane. WaveH and WaveBar size and create bars for a wave display
 * from values read through UiKit.Style. The helpers don't call one another, apart from Node
 * calling itself and IconPathLocal forwarding to IconPath.
 */
using System.Collections.Generic;

namespace VelnoNex.Win;

// 通用页面引擎：精简 JSON 規格 -> 渲染草稿 / 动作
public static partial class UiPage
{
    // ---- input value / layout helpers --------------------------------------
    internal static string Merge(string prm, string key, string value)
    {
        // 原样透传到后端：用户填写的信息就是数据本身，不再套包装层。
        var d = new Dictionary<string, object?>();
        // An empty or null prm skips parsing, so the result holds only the key being set, or is
        // "{}" when key is empty too.
        if (!string.IsNullOrEmpty(prm))
        {
            // Malformed JSON, or a root that is not an object (EnumerateObject throws), is
            // swallowed, and the merge proceeds from an empty dictionary, discarding prm.
            try
            {
                // The document is disposed at the end of this block, so non-string values are
                // cloned to stay valid after disposal. String values are unwrapped so they
                // serialize back as plain JSON strings, not as nested element objects.
                using var j = System.Text.Json.JsonDocument.Parse(prm);
                foreach (var p in j.RootElement.EnumerateObject())
                    d[p.Name] = p.Value.ValueKind == System.Text.Json.JsonValueKind.String
                        ? p.Value.GetString() ?? "" : (object)p.Value.Clone();
            }
            catch { }
        }
        // An empty key adds nothing, an existing key of the same name is overwritten, and a null
        // value is stored as "". Example: prm {"a":"x","n":3}, key "b", value "y" gives
        // {"a":"x","n":3,"b":"y"}.
        if (!string.IsNullOrEmpty(key)) d[key] = value ?? "";   // 总是覆盖/登记此字段
        // Cloned JsonElement values serialize as their raw JSON, so numbers, arrays and nested
        // objects round-trip unchanged.
        return System.Text.Json.JsonSerializer.Serialize(d);
    }

    /// <summary>
    /// Recursive: each element of an "items" array becomes a child item, so the tree depth follows
    /// the JSON nesting.
    /// </summary>
    static System.Windows.Controls.TreeViewItem Node(
        System.Text.Json.JsonElement r, System.Action<string> say)
    {
        // An empty or missing "text" shows the placeholder header "项", and Tag keeps the whole
        // source element for later lookups.
        var txt = UiKit.Str(r, "text");
        var ti = new System.Windows.Controls.TreeViewItem
        {
            Header = txt.Length > 0 ? txt : "项",
            Tag = r
        };
        // The accessible name gets the raw text, even when empty, and any failure here is ignored
        // so that building the tree continues.
        try { System.Windows.Automation.AutomationProperties.SetName(ti, txt); } catch { }
        // Children are added only when "items" exists and is an array. Any other kind is treated
        // as a leaf.
        if (r.TryGetProperty("items", out var ch)
            && ch.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var c in ch.EnumerateArray())
                ti.Items.Add(Node(c, say));
        return ti;
    }

    /// <summary>
    /// Public entry point that returns exactly what the private lookup returns.
    /// </summary>
    public static string IconPathLocal(string ic) => IconPath(ic);

    // 內置常用小圖標（PathGeometry，best-effort 渲染，不痕跡化硬編碼）。未知名降級為朴素圓。
    static string IconPath(string ic)
    {
        // Matching is case-insensitive, and null is treated as an empty name, which falls to the
        // default shape. Coordinates lie within roughly 0 to 24 on each axis, so all icons can
        // share one scale.
        switch ((ic ?? "").ToLowerInvariant())
        {
            case "play":   return "M6,4 L20,12 L6,20 Z";
            case "pause":  return "M6,4 L11,4 L11,20 L6,20 Z M13,4 L18,4 L18,20 L13,20 Z";
            case "stop":   return "M5,5 L19,5 L19,19 L5,19 Z";
            case "next":   return "M6,4 L15,12 L6,20 Z M16,4 L19,4 L19,20 L16,20 Z";
            case "prev":   return "M18,4 L9,12 L18,20 Z M5,4 L8,4 L8,20 L5,20 Z";
            case "up":     return "M12,4 L22,17 L2,17 Z";
            case "down":   return "M12,20 L2,7 L22,7 Z";
            case "left":   return "M4,12 L17,2 L17,22 Z";
            case "right":  return "M20,12 L7,2 L7,22 Z";
            case "plus":   return "M10,3 L14,3 L14,10 L21,10 L21,14 L14,14 L14,21 L10,21 L10,14 L3,14 L3,10 L10,10 Z";
            case "minus":  return "M3,10 L21,10 L21,14 L3,14 Z";
            case "check":  return "M9,16 L4,11 L2,13 L9,20 L22,6 L20,4 Z";
            case "close":  return "M4,6 L6,4 L12,10 L18,4 L20,6 L14,12 L20,18 L18,20 L12,14 L6,20 L4,18 L10,12 Z";
            case "home":   return "M12,2 L22,11 L19,11 L19,21 L14,21 L14,15 L10,15 L10,21 L5,21 L5,11 L2,11 Z";
            case "user":   return "M12,3 A4,4 0 0 1 12,11 A4,4 0 0 1 12,3 Z M4,20 C4,15 8,13 12,13 C16,13 20,15 20,20 Z";
            case "search": return "M10,2 A8,8 0 0 1 10,18 A8,8 0 0 1 10,2 Z M10,4 A6,6 0 0 0 10,16 A6,6 0 0 0 10,4 Z M16,16 L22,22 L20,22 L14,16 Z";
            case "settings": return "M11,2 L13,2 L13,6 L11,6 Z M11,18 L13,18 L13,22 L11,22 Z M2,11 L6,11 L6,13 L2,13 Z M18,11 L22,11 L22,13 L18,13 Z M12,8 A4,4 0 0 1 12,16 A4,4 0 0 1 12,8 Z";
            case "bell":   return "M12,2 C16,2 18,5 18,9 L18,15 L20,18 L4,18 L6,15 L6,9 C6,5 8,2 12,2 Z M10,19 L14,19 C14,21 12,22 12,22 C12,22 10,21 10,19 Z";
            case "star":   return "M12,2 L15,9 L22,9 L16,14 L18,22 L12,17 L6,22 L8,14 L2,9 L9,9 Z";
            case "heart":  return "M12,21 C4,15 2,11 2,8 C2,5 4,3 7,3 C9,3 11,5 12,7 C13,5 15,3 17,3 C20,3 22,5 22,8 C22,11 20,15 12,21 Z";
            case "info":   return "M11,2 L13,2 L13,4 L11,4 Z M11,7 L13,7 L13,21 L11,21 Z M2,11 L2,13 L22,13 L22,11 Z";
            case "warn":   return "M12,2 L23,21 L1,21 Z M11,9 L13,9 L13,15 L11,15 Z M11,17 L13,17 L13,19 L11,19 Z";
            case "clock":  return "M12,2 A10,10 0 0 1 12,22 A10,10 0 0 1 12,2 Z M11,5 L13,5 L13,12 L18,12 L18,14 L11,14 Z";
            case "lock":   return "M7,10 L7,7 C7,4 9,2 12,2 C15,2 17,4 17,7 L17,10 L19,10 L19,22 L5,22 L5,10 Z M9,10 L15,10 L15,7 C15,5 14,4 12,4 C10,4 9,5 9,7 Z";
            case "mail":   return "M2,5 L22,5 L22,19 L2,19 Z M4,7 L12,13 L20,7 Z";
            case "gift":   return "M3,10 L21,10 L21,14 L3,14 Z M5,14 L19,14 L19,22 L5,22 Z M11,10 L13,10 L13,22 L11,22 Z M9,10 C6,10 4,8 5,6 C6,4 9,5 12,10 Z";
            case "crown":  return "M3,20 L3,8 L8,12 L12,5 L16,12 L21,8 L21,20 Z";
            case "coin":   return "M12,3 A9,9 0 0 1 12,21 A9,9 0 0 1 12,3 Z M12,6 A6,6 0 0 0 12,18 A6,6 0 0 0 12,6 Z";
            case "fire":   return "M12,2 C14,7 19,9 19,14 C19,18 16,21 12,21 C8,21 5,18 5,14 C5,10 10,8 12,2 Z";
            case "cart":   return "M2,4 L6,4 L9,15 L19,15 L22,7 L7,7 M9,18 A2,2 0 1 0 9,22 A2,2 0 1 0 9,18 M18,18 A2,2 0 1 0 18,22 A2,2 0 1 0 18,18 Z";
            case "download": return "M11,2 L13,2 L13,12 L17,12 L12,19 L7,12 L11,12 Z M4,20 L20,20 L20,22 L4,22 Z";
            case "upload":   return "M11,20 L13,20 L13,10 L17,10 L12,3 L7,10 L11,10 Z M4,2 L20,2 L20,4 L4,4 Z";
            case "share":    return "M18,2 A3,3 0 1 1 18,8 A3,3 0 1 1 18,2 M6,9 A3,3 0 1 1 6,15 A3,3 0 1 1 6,9 M18,16 A3,3 0 1 1 18,22 A3,3 0 1 1 18,16 Z";
            case "refresh":  return "M12,3 A9,9 0 0 1 21,12 L18,12 A6,6 0 0 0 12,6 Z M12,21 A9,9 0 0 1 3,12 L6,12 A6,6 0 0 0 12,18 Z";
            case "camera":   return "M3,7 L7,7 L9,4 L15,4 L17,7 L21,7 L21,19 L3,19 Z M12,9 A4,4 0 0 1 12,17 A4,4 0 0 1 12,9 Z";
            case "eye":      return "M12,6 C18,6 22,12 22,12 C22,12 18,18 12,18 C6,18 2,12 2,12 C2,12 6,6 12,6 Z M12,9 A3,3 0 0 1 12,15 A3,3 0 0 1 12,9 Z";
            case "menu":     return "M3,5 L21,5 L21,7 L3,7 Z M3,11 L21,11 L21,13 L3,13 Z M3,17 L21,17 L21,19 L3,19 Z";
            case "edit":     return "M3,17 L17,3 L21,7 L7,21 L3,21 Z";
            case "trash":    return "M6,7 L18,7 L17,22 L7,22 Z M9,3 L15,3 L16,6 L8,6 Z";
            case "folder":   return "M2,5 L10,5 L12,8 L22,8 L22,20 L2,20 Z";
            case "file":     return "M6,2 L14,2 L20,8 L20,22 L6,22 Z M14,2 L14,8 L20,8 Z";
            case "pin":      return "M12,2 L19,9 L15,9 L15,14 L17,18 L7,18 L9,14 L9,9 L5,9 Z M11,18 L13,18 L13,23 L11,23 Z";
            case "speaker":  return "M4,9 L8,9 L13,5 L13,19 L8,15 L4,15 Z M16,8 C18,10 18,14 16,16 M18,6 C21,9 21,15 18,18";
            case "mute":     return "M4,9 L8,9 L13,5 L13,19 L8,15 L4,15 Z M16,9 L22,15 M22,9 L16,15";
            case "phone":    return "M6,2 L10,2 L11,7 L9,9 C10,12 12,14 15,15 L17,13 L22,14 L22,18 C22,20 20,22 18,22 C9,22 2,15 2,6 C2,4 4,2 6,2 Z";
            case "chat":     return "M3,4 L21,4 L21,17 L10,17 L5,21 L5,17 L3,17 Z";
            case "calendar": return "M4,5 L20,5 L20,21 L4,21 Z M8,2 L10,2 L10,6 L8,6 Z M14,2 L16,2 L16,6 L14,6 Z M6,10 L18,10 L18,12 L6,12 Z";
            case "gps":      return "M11,2 L13,2 L13,6 A7,7 0 0 1 18,11 L22,11 L22,13 L18,13 A7,7 0 0 1 13,18 L13,22 L11,22 L11,18 A7,7 0 0 1 6,13 L2,13 L2,11 L6,11 A7,7 0 0 1 11,6 Z M12,9 A3,3 0 0 1 12,15 A3,3 0 0 1 12,9 Z";
            case "agriculture": return "M12,22 L10,12 L14,12 Z M12,13 C8,13 5,10 5,6 C9,6 12,9 12,13 Z M12,13 C16,13 19,10 19,6 C15,6 12,9 12,13 Z";
            case "pets":     return "M6,7 A2,2 0 1 0 6,11 A2,2 0 1 0 6,7 M10,4 A2,2 0 1 0 10,8 A2,2 0 1 0 10,4 M14,4 A2,2 0 1 0 14,8 A2,2 0 1 0 14,4 M18,7 A2,2 0 1 0 18,11 A2,2 0 1 0 18,7 M12,11 C17,11 21,15 19,19 C17,22 14,17 12,17 C10,17 7,22 5,19 C3,15 7,11 12,11 Z";
            case "water":    return "M12,2 C12,2 5,10 5,15 A7,7 0 1 0 19,15 C19,10 12,2 12,2 Z";
            // Unknown names get a circle of radius 9 centred at (12,12), drawn as two half-circle
            // arcs.
            default:       return "M12,3 A9,9 0 0 1 12,21 A9,9 0 0 1 12,3 Z";
        }
    }

    // MasterDetail: left is one focusable ListBox; right is one read-only pane.
    static System.Windows.FrameworkElement BuildMasterDetail(
        System.Text.Json.JsonElement spec, string name)
    {
        // A spec without an "items" array yields null rather than an empty layout, so callers must
        // handle a null element.
        if (!spec.TryGetProperty("items", out var it)
            || it.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
        // Spec sizes are clamped from below: height at least 180 (default 420), left width at
        // least 120 (default 230), and gap at least 0 (default 12). For example, a height of 100
        // becomes 180.
        int total = System.Math.Max(180, UiKit.Num(spec, "height", 420));
        int leftW = System.Math.Max(120, UiKit.Num(spec, "left_width", 230));
        int gap = System.Math.Max(0, UiKit.Num(spec, "gap", 12));
        // The group label prefixes the accessible names of the list and the pane. An empty name
        // falls back to "联动内容".
        string group = name.Length > 0 ? name : "联动内容";
        // The left column has a fixed width, and the star column gives the pane all of the
        // remaining width.
        var grid = new System.Windows.Controls.Grid { MinHeight = total };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        { Width = new System.Windows.GridLength(leftW) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        System.Windows.Automation.AutomationProperties.SetName(grid, group);

        var list = new System.Windows.Controls.ListBox { MinHeight = total };
        list.Background = UiKit.Tb("CardBg");
        list.Foreground = UiKit.Tb("TextFg");
        list.BorderBrush = UiKit.Tb("CardBorder");
        list.BorderThickness = new System.Windows.Thickness(1);
        list.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        System.Windows.Automation.AutomationProperties.SetName(list, group + "，左侧列表");
        // The item style gives every entry a bordered card look with spacing beneath it.
        var ics = new System.Windows.Style(typeof(System.Windows.Controls.ListBoxItem));
        ics.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.PaddingProperty,
            new System.Windows.Thickness(12, 10, 12, 10)));
        ics.Setters.Add(new System.Windows.Setter(
            System.Windows.Controls.ListBoxItem.MarginProperty, new System.Windows.Thickness(0, 0, 0, 6)));
        ics.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.BackgroundProperty,
            UiKit.Tb("CardBg")));
        ics.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.ForegroundProperty,
            UiKit.Tb("TextFg")));
        ics.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.BorderBrushProperty,
            UiKit.Tb("CardBorder")));
        ics.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.BorderThicknessProperty,
            new System.Windows.Thickness(1)));
        ics.Setters.Add(new System.Windows.Setter(
            System.Windows.Controls.ListBoxItem.HorizontalContentAlignmentProperty,
            System.Windows.HorizontalAlignment.Stretch));
        // A selected item switches to the Accent border at thickness 2 instead of 1, so the
        // selection stays visible without changing the background.
        var ist = new System.Windows.Trigger
        {
            Property = System.Windows.Controls.ListBoxItem.IsSelectedProperty,
            Value = true
        };
        ist.Setters.Add(new System.Windows.Setter(
            System.Windows.Controls.ListBoxItem.BorderBrushProperty, UiKit.Tb("Accent")));
        ist.Setters.Add(new System.Windows.Setter(
            System.Windows.Controls.ListBoxItem.BorderThicknessProperty, new System.Windows.Thickness(2)));
        ics.Triggers.Add(ist);
        list.ItemContainerStyle = ics;
        System.Windows.Controls.Grid.SetColumn(list, 0);

        // The pane is read-only but keeps a visible caret, so keyboard users can still move
        // through and select the text. Its left margin equals the gap, which separates it from the
        // list.
        var editor = new System.Windows.Controls.TextBox
        {
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            AcceptsReturn = true,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            MinHeight = total,
            Padding = new System.Windows.Thickness(14),
            Background = UiKit.Tb("CardBg"),
            Foreground = UiKit.Tb("TextFg"),
            BorderBrush = UiKit.Tb("CardBorder"),
            BorderThickness = new System.Windows.Thickness(1),
            Margin = new System.Windows.Thickness(gap, 0, 0, 0)
        };
        System.Windows.Automation.AutomationProperties.SetName(editor, group + "，只读正文");
        System.Windows.Controls.Grid.SetColumn(editor, 1);

        // Entries without "text" are skipped, so list indices can differ from spec indices.
        // "content" may be empty, which shows an empty pane.
        foreach (var child in it.EnumerateArray())
        {
            string text = UiKit.Str(child, "text");
            if (text.Length == 0) continue;
            string content = UiKit.Str(child, "content");
            // Tag carries the body text that the selection handler copies into the pane.
            var item = new System.Windows.Controls.ListBoxItem { Content = text, Tag = content };
            System.Windows.Automation.AutomationProperties.SetName(item, text);
            list.Items.Add(item);
        }
        // When the selection is cleared or the item has no string Tag, the pane is emptied rather
        // than keeping stale text.
        list.SelectionChanged += (_, _) =>
            editor.Text = (list.SelectedItem as System.Windows.Controls.ListBoxItem)?.Tag as string ?? "";
        // Any key press reaching the list queues a focus request through UiGamepad before the list
        // handles the key.
        list.PreviewKeyDown += (_, __) => UiGamepad.QueueAppFocus();
        // Selecting the first item on load raises SelectionChanged, so the pane shows content
        // right away. Loaded can fire again if the grid is re-attached, which returns the
        // selection to the first item.
        list.Loaded += (_, _) => list.SelectedIndex = 0;

        // Adding order does not matter for placement, since each child already has its column set.
        grid.Children.Add(list);
        grid.Children.Add(editor);
        return grid;
    }

    // Event-driven wave: length comes from render spec `style`, fallback is no-overflow.
    // optional style：wave_bar{min_height,step,cycle} / wave_phase / wave_per_bar（UI 移植使用）
    static double WaveH(int i)
    {
        // All three values default to 0 when the style does not provide them.
        int min = UiKit.Style("wave_bar", "min_height", 0), step = UiKit.Style("wave_bar", "step", 0);
        int cycle = UiKit.Style("wave_bar", "cycle", 0);
        // Any value that is zero or negative disables the computed height. WaveBar then leaves
        // Height unset for a zero result.
        if (min <= 0 || step <= 0 || cycle <= 0) return 0;  // 未提供 style
        // Evaluated as min + (i % cycle) * step. Example: min 8, step 4, cycle 5 gives 8, 12, 16,
        // 20, 24 for i = 0 to 4, then 8 again at i = 5.
        return min + i % cycle * step;
    }

    static System.Windows.Controls.Border WaveBar(double w, double h, string fg)
    {
        // Bottom alignment makes bars of different heights rise from a shared baseline.
        var b = new System.Windows.Controls.Border
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom
        };
        UiKit.Sk(b, "wave_bar");                 // style="wave_bar"：尺寸共享外部样式（贴 UI）
        // Only positive sizes are applied here, so a zero width or height leaves that property
        // untouched by this method.
        if (w > 0) b.Width = w;
        if (h > 0) b.Height = h;
        // The fg string is passed along with the Accent value from UiKit.Tb as a second argument.
        b.Background = UiAnim.Color(fg, UiKit.Tb("Accent"));
        return b;
    }
}
