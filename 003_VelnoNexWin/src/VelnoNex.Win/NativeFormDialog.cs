/*
 * Builds a modal WinForms form from a JSON description, runs it, and hands the collected field
 * values to whatever action the description names. Show reads the top-level settings, turns each
 * entry of the "items" array into a labeled control in a two-column table, and records a getter
 * for every keyed field in a list. After the dialog closes, every getter is run to fill a JSON
 * object. That object is merged into the action's params under "values" and passed to navigation
 * or to an action runner. The form is parented to the WPF main window when one exists, and a
 * shared gate is released before any follow-up action runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace VelnoNex.Win;

public static class NativeFormDialog
{
    public static void Show(JsonElement d, Action<string> say)
    {
        string title = UiKit.Str(d, "title");
        // An empty or missing title falls back to a built-in default so the window caption is
        // never blank.
        if (title.Length == 0) title = "冲浪娱乐中心";
        string heading = UiKit.Str(d, "heading");
        string text = UiKit.Str(d, "text");
        int width = UiKit.Num(d, "width", 660);
        // A height of 0 (the default) means "no preference": the client area then starts at 420
        // pixels tall, while width defaults to 660.
        int minH = UiKit.Num(d, "height", 0);

        // Holds one deferred reader per keyed field. The lambdas capture the live controls and are
        // run only after ShowDialog returns. The form is disposed only at the end of Show, so the
        // controls can still be read then.
        var gather = new List<(string key, Func<string> get)>();

        using var form = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.Sizable,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            KeyPreview = true, ClientSize = new Size(width, minH > 0 ? minH : 420),
            MinimumSize = new Size(420, 240), AutoScroll = true,
        };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12),
        };

        // —— 辅助：把「标签 + 控件」作为新行加进 table（标签列自动右对齐）——
        void AddRow(string label, Control ctl)
        {
            // RowCount++ returns the old count, so the new row index is the next free row (0, 1,
            // 2, …), and the count grows in the same step.
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var lbl = new Label { Text = label, AutoSize = true, AccessibleName = label,
                Margin = new Padding(0, 8, 10, 0) };
            table.Controls.Add(lbl, 0, row);
            // Text and list controls fill the value column; other controls dock to the top so they
            // keep their natural height.
            ctl.Dock = (ctl is TextBox or RichTextBox or ListBox or CheckedListBox) ? DockStyle.Fill : DockStyle.Top;
            table.Controls.Add(ctl, 1, row);
        }
        void AddWide(string label, Control ctl)
        {
            // An empty label adds no caption row, so headings and notices take a single full-width
            // row.
            if (label.Length > 0)
            {
                int lr = table.RowCount++;
                table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                var lbl = new Label { Text = label, AutoSize = true };
                // Spanning both columns lets the caption and the control use the whole table
                // width, not just the value column.
                table.Controls.Add(lbl, 0, lr); table.SetColumnSpan(lbl, 2);
            }
            int cr = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            ctl.Dock = DockStyle.Fill;
            table.Controls.Add(ctl, 0, cr); table.SetColumnSpan(ctl, 2);
        }

        // Column 0 sizes to its widest label, and column 1 takes all the remaining width, so
        // inputs stretch when the form is resized.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        if (heading.Length > 0)
        {
            var h = new Label { Text = heading, AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont!, FontStyle.Bold) };
            AddWide("", h);
        }
        if (text.Length > 0)
        {
            var notice = new Label { Text = text, AutoSize = true };
            AddWide("", notice);
        }

        // Entries are laid out in array order. Non-object entries and unrecognised "type" values
        // add no control.
        if (d.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in items.EnumerateArray())
            {
                if (it.ValueKind != JsonValueKind.Object) continue;
                // The type is trimmed and lower-cased, so " Input " and "INPUT" both match the
                // "input" case.
                string t = UiKit.Str(it, "type").Trim().ToLowerInvariant();
                string key = UiKit.Str(it, "key");
                string label = UiKit.Str(it, "label");
                // "value" is read as a string for every type. Each case interprets it in its own
                // way: as text, the option to select, a number, a date or a colour.
                string curVal = UiKit.Str(it, "value");

                switch (t)
                {
                    case "label":
                    case "hint":
                    {
                        // Label and hint items show "label" when present, otherwise "text". They
                        // have no getter, so they never add to the collected values.
                        var lbl = new Label { Text = label.Length > 0 ? label : UiKit.Str(it, "text"), AutoSize = true };
                        AddWide("", lbl);
                        break;
                    }
                    case "heading":
                    {
                        var h2 = new Label { Text = label, AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont!, FontStyle.Bold) };
                        AddWide("", h2);
                        break;
                    }
                    case "sep":
                    {
                        var sep = new Label { Text = new string('─', 40), AutoSize = true,
                            ForeColor = System.Drawing.Color.Gray };
                        AddWide("", sep);
                        break;
                    }
                    // An item with no key is still shown, but its value is not collected. If two
                    // items share a key, the later getter overwrites the earlier one in the result
                    // object.
                    case "input":
                    {
                        var box = new TextBox { Text = curVal };
                        box.Multiline = UiKit.Truthy(it.TryGetProperty("multiline", out var ml) ? ml : default);
                        box.AccessibleName = label;
                        // Height is 22 pixels per row with at least 2 rows, so rows=1 gives 44 and
                        // the default rows=3 gives 66.
                        if (box.Multiline) box.Height = 22 * Math.Max(2, UiKit.Num(it, "rows", 3));
                        if (UiKit.Truthy(it.TryGetProperty("password", out var pw) ? pw : default)) box.UseSystemPasswordChar = true;
                        AddRow(label, box);
                        if (key.Length > 0) gather.Add((key, () => box.Text));
                        break;
                    }
                    case "readonly":
                    {
                        var tb = new TextBox
                        {
                            Text = UiKit.Str(it, "text"), Multiline = true, ReadOnly = true,
                            ScrollBars = ScrollBars.Vertical, WordWrap = true,
                        };
                        // Read-only text shows at least 3 rows and 10 by default (220 pixels). Its
                        // text is still returned when a key is given.
                        tb.Height = 22 * Math.Max(3, UiKit.Num(it, "rows", 10));
                        tb.AccessibleName = label.Length > 0 ? label : "内容";
                        AddRow(label, tb);
                        if (key.Length > 0) gather.Add((key, () => tb.Text));
                        break;
                    }
                    case "rich":
                    {
                        var rtb = new RichTextBox { Text = UiKit.Str(it, "text") };
                        rtb.Height = 22 * Math.Max(3, UiKit.Num(it, "rows", 8));
                        rtb.AccessibleName = label.Length > 0 ? label : "富文本";
                        rtb.ReadOnly = UiKit.Truthy(it.TryGetProperty("readonly", out var ro) ? ro : default);
                        AddRow(label, rtb);
                        if (key.Length > 0) gather.Add((key, () => rtb.Text));
                        break;
                    }
                    case "combo":
                    {
                        var cb = new ComboBox();
                        cb.DropDownStyle = UiKit.Truthy(it.TryGetProperty("editable", out var ed) ? ed : default)
                            ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
                        cb.AccessibleName = label;
                        if (it.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
                            foreach (var o in opts.EnumerateArray())
                                cb.Items.Add(o.ValueKind == JsonValueKind.String ? o.GetString() ?? "" : o.ToString());
                        // A given value is placed into the combo's text; with no value, the first
                        // option is preselected so the field does not start empty.
                        if (curVal.Length > 0) cb.Text = curVal;
                        else if (cb.Items.Count > 0) cb.SelectedIndex = 0;
                        AddRow(label, cb);
                        if (key.Length > 0) gather.Add((key, () => cb.Text ?? ""));
                        break;
                    }
                    case "list":
                    {
                        bool multi = UiKit.Truthy(it.TryGetProperty("multi", out var mv) ? mv : default);
                        var lb = new ListBox { SelectionMode = multi ? SelectionMode.MultiExtended : SelectionMode.One };
                        lb.Height = 22 * Math.Max(3, UiKit.Num(it, "rows", 6));
                        lb.AccessibleName = label;
                        if (it.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
                            foreach (var o in opts.EnumerateArray())
                                lb.Items.Add(o.ValueKind == JsonValueKind.String ? o.GetString() ?? "" : o.ToString());
                        // Each option equal (ordinal, case-sensitive) to "value" is selected. A
                        // value that matches nothing leaves no selection.
                        if (curVal.Length > 0)
                            for (int i = 0; i < lb.Items.Count; i++)
                                if (string.Equals(lb.Items[i]?.ToString(), curVal, StringComparison.Ordinal))
                                    lb.SelectedIndex = i;
                        AddRow(label, lb);
                        if (key.Length > 0) gather.Add((key, () =>
                        {
                            var sel = new List<string>();
                            foreach (var s in lb.SelectedItems) sel.Add(s?.ToString() ?? "");
                            // Selected items are joined with a newline, so picking "a" and "b"
                            // yields "a\nb", and no selection yields an empty string.
                            return string.Join("\n", sel);
                        }));
                        break;
                    }
                    case "checks":
                    {
                        var clb = new CheckedListBox { CheckOnClick = true };
                        clb.Height = 22 * Math.Max(3, UiKit.Num(it, "rows", 5));
                        clb.AccessibleName = label;
                        if (it.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
                            foreach (var o in opts.EnumerateArray())
                            {
                                string os = o.ValueKind == JsonValueKind.String ? o.GetString() ?? "" : o.ToString();
                                // An option starts checked only when its JSON ToString exactly
                                // equals "value". For a string option this is its plain text, so
                                // at most the matching entries are checked.
                                clb.Items.Add(os, string.Equals(o.ToString(), curVal, StringComparison.Ordinal));
                            }
                        AddRow(label, clb);
                        if (key.Length > 0) gather.Add((key, () =>
                        {
                            var sel = new List<string>();
                            foreach (var s in clb.CheckedItems) sel.Add(s?.ToString() ?? "");
                            // The result uses the same newline-joined format as the list type.
                            return string.Join("\n", sel);
                        }));
                        break;
                    }
                    case "radio":
                    {
                        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true };
                        panel.AccessibleName = label;
                        if (it.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
                        {
                            bool first = true;
                            foreach (var o in opts.EnumerateArray())
                            {
                                string os = o.ValueKind == JsonValueKind.String ? o.GetString() ?? "" : o.ToString();
                                var rb = new RadioButton
                                {
                                    Text = os, AutoSize = true,
                                    Checked = curVal.Length > 0 ? os == curVal : first,
                                };
                                panel.Controls.Add(rb);
                                first = false;
                            }
                        }
                        AddRow(label, panel);
                        if (key.Length > 0) gather.Add((key, () =>
                        {
                            // Radio buttons in the same panel form one group, so the first checked
                            // button found gives the answer. If none is checked, the result is "".
                            foreach (Control c in panel.Controls)
                                if (c is RadioButton r && r.Checked) return r.Text ?? "";
                            return "";
                        }));
                        break;
                    }
                    case "check":
                    {
                        var ck = new CheckBox
                        {
                            Text = label,
                            Checked = UiKit.Truthy(it.TryGetProperty("value", out var v) ? v : default),
                            AutoSize = true, AccessibleName = label,
                        };
                        // The checkbox carries its own text, so the label column of this row stays
                        // empty.
                        AddRow("", ck);
                        // The state is reported as "1" or "0", not as true/false.
                        if (key.Length > 0) gather.Add((key, () => ck.Checked ? "1" : "0"));
                        break;
                    }
                    case "spin":
                    {
                        var nud = new NumericUpDown
                        {
                            Minimum = UiKit.Num(it, "min", 0),
                            Maximum = UiKit.Num(it, "max", 9999),
                            Increment = Math.Max(1, UiKit.Num(it, "step", 1)),
                        };
                        nud.AccessibleName = label;
                        // The value is clamped into [Minimum, Maximum]. For example, with min 0
                        // and max 10, a value of "25" becomes 10. A string that decimal.Parse
                        // rejects is ignored, and the control keeps its initial value.
                        try { nud.Value = Math.Min(nud.Maximum, Math.Max(nud.Minimum,
                            decimal.Parse(curVal.Length > 0 ? curVal : "0"))); } catch { }
                        AddRow(label, nud);
                        if (key.Length > 0) gather.Add((key, () => nud.Value.ToString()));
                        break;
                    }
                    case "slider":
                    {
                        var tb = new TrackBar
                        {
                            Minimum = UiKit.Num(it, "min", 0), Maximum = UiKit.Num(it, "max", 100),
                            TickFrequency = Math.Max(1, UiKit.Num(it, "step", 5)),
                        };
                        tb.AccessibleName = label;
                        // The value is clamped the same way as for spin. An empty or non-integer
                        // value leaves the trackbar at its initial position.
                        try { if (curVal.Length > 0) tb.Value = Math.Min(tb.Maximum, Math.Max(tb.Minimum, int.Parse(curVal))); } catch { }
                        AddRow(label, tb);
                        if (key.Length > 0) gather.Add((key, () => tb.Value.ToString()));
                        break;
                    }
                    case "progress":
                    {
                        var pb = new ProgressBar { Minimum = UiKit.Num(it, "min", 0), Maximum = UiKit.Num(it, "max", 100) };
                        // The progress value is clamped into the bar's range. The bar is
                        // display-only and has no getter even when a key is given.
                        pb.Value = Math.Min(pb.Maximum, Math.Max(pb.Minimum, UiKit.Num(it, "value", 0)));
                        pb.Height = 20;
                        string st = UiKit.Str(it, "state").Trim().ToLowerInvariant();
                        pb.Style = st == "marquee" ? ProgressBarStyle.Marquee
                                 : st == "continuous" ? ProgressBarStyle.Continuous
                                 : ProgressBarStyle.Blocks;
                        // Progress is added as a wide row, so its label sits on its own line above
                        // the bar.
                        AddWide(label, pb);
                        break;
                    }
                    case "date": case "time": case "datetime":
                    {
                        var dt = new DateTimePicker { AccessibleName = label, Width = 240 };
                        if (t == "time") { dt.Format = DateTimePickerFormat.Custom; dt.CustomFormat = "HH:mm"; dt.ShowUpDown = true; }
                        else if (t == "datetime") { dt.Format = DateTimePickerFormat.Custom; dt.CustomFormat = "yyyy-MM-dd HH:mm"; }
                        else { dt.Format = DateTimePickerFormat.Custom; }
                        // The date type ends up with "yyyy-MM-dd" and datetime with "yyyy-MM-dd
                        // HH:mm". Time keeps "HH:mm" with an up-down spinner in place of a
                        // calendar.
                        if (t != "time") dt.CustomFormat = t == "datetime" ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd";
                        // DateTime.Parse uses the current culture. A value it cannot parse is
                        // ignored, and the picker keeps its initial value.
                        try { if (curVal.Length > 0) dt.Value = DateTime.Parse(curVal); } catch { }
                        AddRow(label, dt);
                        if (key.Length > 0) gather.Add((key, () =>
                        {
                            // The returned string uses the same pattern as the displayed format,
                            // so a time field yields text like "09:30".
                            return t == "time" ? dt.Value.ToString("HH:mm")
                                 : t == "datetime" ? dt.Value.ToString("yyyy-MM-dd HH:mm")
                                 : dt.Value.ToString("yyyy-MM-dd");
                        }));
                        break;
                    }
                    case "color":
                    {
                        var btn = new Button { Text = curVal.Length > 0 ? curVal : "选颜色", AutoSize = true, AccessibleName = label };
                        // "chosen" is a local captured by both the click handler and the getter,
                        // so a colour picked in the dialog is what gets returned later.
                        string chosen = curVal;
                        btn.Click += (_, _) =>
                        {
                            using var cd = new ColorDialog { FullOpen = true };
                            // An existing value is passed to the colour dialog as its starting
                            // colour; text that ColorTranslator cannot read is ignored.
                            try { if (chosen.Length > 0) cd.Color = System.Drawing.ColorTranslator.FromHtml(chosen); } catch { }
                            if (cd.ShowDialog() == DialogResult.OK)
                            {
                                // The result is an uppercase #RRGGBB string. For example, R=255,
                                // G=128, B=0 gives "#FF8000". Alpha is dropped.
                                chosen = "#" + cd.Color.R.ToString("X2") + cd.Color.G.ToString("X2") + cd.Color.B.ToString("X2");
                                btn.Text = chosen; btn.BackColor = cd.Color;
                            }
                        };
                        AddRow(label, btn);
                        if (key.Length > 0) gather.Add((key, () => chosen));
                        break;
                    }
                    case "file":
                    {
                        var btn = new Button { Text = curVal.Length > 0 ? curVal : "选文件…", AutoSize = true, AccessibleName = label };
                        string chosen = curVal;
                        btn.Click += (_, _) =>
                        {
                            // The "folder" flag is read when the button is clicked, and it chooses
                            // between a folder picker and a file picker.
                            bool folder = UiKit.Truthy(it.TryGetProperty("folder", out var fo) ? fo : default);
                            if (folder)
                            {
                                using var fd = new FolderBrowserDialog();
                                // A cancelled picker leaves both the previous choice and the
                                // button text unchanged.
                                if (fd.ShowDialog() == DialogResult.OK) { chosen = fd.SelectedPath; btn.Text = chosen; }
                            }
                            else
                            {
                                using var od = new OpenFileDialog();
                                if (od.ShowDialog() == DialogResult.OK) { chosen = od.FileName; btn.Text = chosen; }
                            }
                        };
                        AddRow(label, btn);
                        if (key.Length > 0) gather.Add((key, () => chosen));
                        break;
                    }
                }
            }
        }

        // 底部按钮条
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true, Padding = new Padding(12, 6, 12, 12),
        };
        string cancelText = UiKit.Str(d, "cancel_text");
        if (cancelText.Length == 0) cancelText = "取消";
        var cancelBtn = new Button { Text = cancelText, AutoSize = true, DialogResult = DialogResult.Cancel, Padding = new Padding(10, 4, 10, 4) };
        string okText = UiKit.Str(d, "ok_text");
        if (okText.Length == 0) okText = "确定";
        var okBtn = new Button { Text = okText, AutoSize = true, DialogResult = DialogResult.OK, Padding = new Padding(10, 4, 10, 4) };
        // The footer flows right-to-left, so Cancel, added first, sits at the far right with OK to
        // its left.
        footer.Controls.Add(cancelBtn);
        footer.Controls.Add(okBtn);
        // Enter triggers OK and Escape triggers Cancel. Each button's DialogResult closes the form
        // with that result.
        form.AcceptButton = okBtn;
        form.CancelButton = cancelBtn;

        form.Controls.Add(table);
        form.Controls.Add(footer);

        // 用 owner 包一层 IWin32Window（ShowDialog 需要），避免模态卡 WPF
        IWin32Window? owner = null;
        try
        {
            // The WPF main window's handle is used as the dialog owner. Any failure while reading
            // it leaves owner null.
            var mw = System.Windows.Application.Current?.MainWindow;
            if (mw != null)
            {
                var h = new System.Windows.Interop.WindowInteropHelper(mw).Handle;
                if (h != IntPtr.Zero) owner = new OwnerWrap(h);
            }
        }
        catch { }

        // Without an owner handle, the dialog is shown with the parameterless ShowDialog.
        DialogResult res = owner != null ? form.ShowDialog(owner) : form.ShowDialog();

        // 收集字段值
        var vals = new JsonObject();
        // Values are gathered whether the user pressed OK or Cancel, so cancel actions receive
        // them too. A getter that throws just leaves its key out.
        foreach (var (k, get) in gather)
            try { vals[k] = get(); } catch { }

        // Only the first object in "buttons" supplies the OK action's act, params and route.
        var act = FirstButton(d, "确定");
        string actionStr = UiKit.Str(act, "act");
        string actParams = UiKit.JsonText(act, "params");
        string route = UiKit.Str(act, "route");
        // The gate is released before any navigation or action runs, and on both the OK and the
        // cancel path.
        NativeDialog.ReleaseGate();
        if (res == DialogResult.OK)
        {
            // A non-empty route takes priority: the act is then ignored and no values are passed.
            if (route.Length > 0) Nav.Go(route);
            else if (actionStr.Length > 0) UiKit.GoOrRun(actionStr, MergeValues(actParams, vals), say);
        }
        else
        {
            // On cancel, or any close that is not OK, "cancel_act" runs with the top-level
            // "params" and the gathered values merged in.
            string cancelAct = UiKit.Str(d, "cancel_act");
            if (cancelAct.Length > 0)
                UiKit.GoOrRun(cancelAct, MergeValues(UiKit.JsonText(d, "params"), vals), say);
        }
    }

    /// <summary>
    /// Returns the first object element of the "buttons" array. If there is none, or the lookup
    /// throws, it returns a default JsonElement.
    /// </summary>
    private static JsonElement FirstButton(JsonElement d, string dftText)
    {
        try
        {
            if (d.TryGetProperty("buttons", out var bs) && bs.ValueKind == JsonValueKind.Array)
                foreach (var b in bs.EnumerateArray())
                    if (b.ValueKind == JsonValueKind.Object) return b;
        }
        catch { }
        return default;
    }

    /// <summary>
    /// Returns the params JSON with the gathered values stored under "values". For example, params
    /// {"id":3} and values {"name":"a"} give {"id":3,"values":{"name":"a"}}.
    /// </summary>
    private static string MergeValues(string paramsJson, JsonObject vals)
    {
        try
        {
            JsonObject node;
            if (!string.IsNullOrWhiteSpace(paramsJson))
                node = JsonNode.Parse(paramsJson) as JsonObject ?? new JsonObject();
            else node = new JsonObject();
            // Any existing "values" property in the params is replaced by the gathered values.
            node["values"] = vals;
            return node.ToJsonString();
        }
        catch
        {
            // If the params text is not valid JSON, the result contains only the values object.
            return new JsonObject { ["values"] = vals }.ToJsonString();
        }
    }

    /// <summary>
    /// Exposes a raw window handle as an IWin32Window so that ShowDialog can use a WPF window as
    /// its owner.
    /// </summary>
    private sealed class OwnerWrap : IWin32Window
    {
        public OwnerWrap(IntPtr h) => Handle = h;
        public IntPtr Handle { get; }
    }
}
