/*
 * Shows a JSON-described dialog as a native Windows dialog instead of inside the web view. Apply
 * reads the payload's "dialog" object and drops it if another dialog is already open or if an
 * identical one closed under three seconds ago. Otherwise it makes the main window visible and
 * sends the dialog by kind to a TaskDialog message, a TaskDialog choice, a WinForms input or
 * read-only text box, or NativeFormDialog. After the user answers, the handlers merge the result
 * into the button's params JSON and pass it to UiKit.GoOrRun or Nav.GoReplaceForce. They call
 * ReleaseGate first, so a dialog opened by that follow-up is not rejected. The static fields keep
 * the open flag, the last dialog's key and close time, and the live progress bar across calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Text.Json.Nodes;

namespace VelnoNex.Win;

/// <summary>
/// 原生消息框。跟 WebView 里的弹窗是两件事：没有 WebView2，也没有网页运行环境。
///
/// 主脚本要弹窗得把界面栈挂起来，等 WebView 那边报"点了哪个按钮"。
/// 原生弹窗是 .App 自己调的，点完直接拿返回值、`await` 下去 —— 不能再走那条路，
/// 否则会出现"界面在等弹窗，弹窗要等界面"的死锁。
/// </summary>
public static class NativeDialog
{
    /// <summary>
    /// Holds the "kind|title|text" key of the last dialog that got past the guards; together with
    /// _lastAt it suppresses repeats.
    /// </summary>
    private static string _lastKey = "";
    /// <summary>
    /// Stamped in Apply's finally, so the three-second repeat window counts from when the previous
    /// dialog closed. MinValue means the first dialog can never count as a repeat.
    /// </summary>
    private static DateTime _lastAt = DateTime.MinValue;
    // True when OS-level modal display is active (ShowDialog or TaskDialog).
    // Without this flag a second Dialog.Show() call can open a second modal
    // while the first one is still on screen, leaving the user with two
    // confused dialog windows and no clear way to dismiss either.
    private static bool _open;

    // ShowDialog runs a nested message loop that re-entrant code cannot bypass.
    // Release the gate before navigation or any work that must proceed after this
    // modal closes, otherwise the next dialog is silently discarded.
    public static void ReleaseGate()
    {
        // Apply's finally also clears the flag. Handlers call this earlier, before running a
        // button's action, so a dialog that the action opens passes the _open check.
        _open = false;
    }

    /// <summary>
    /// 弹。`say` 是 TTS 说话函数 —— 有标题就念一遍，盲人用户弹出来必须知道这是弹窗，不然正常页 MsgNav 照说一样的话。
    /// 同一条同一弹窗 3 秒内不弹第二遍（app 偶尔会连发两次 toast）。
    /// </summary>
    public static void Apply(JsonElement data, Action<string?>? say = null)
    {
        try
        {
            // A payload that is not an object, or that has no "dialog" object, is ignored without
            // logging.
            if (data.ValueKind != JsonValueKind.Object) return;
            if (!data.TryGetProperty("dialog", out var d) || d.ValueKind != JsonValueKind.Object) return;

            // 已经有一个弹窗开着 → 忽略新的。否则会出现两个一模一样的模态框，
            // 点永远关不掉，看起来就是"首页没了"。
            if (_open)
            {
                // Logging sits in its own try so a failing logger cannot break out of the guard.
                try { Logs.W("Dialog", "已经有一个弹窗开着，忽略新的"); } catch { }
                return;
            }

            // For example, kind "ask", no title and text "Hi" give the key "ask||Hi".
            var key = UiKit.Str(d, "kind") + "|" + UiKit.Str(d, "title") + "|" + UiKit.Str(d, "text");
            // The two separators alone make length 2, so a dialog with empty kind, title and text
            // is never treated as a repeat.
            if (key.Length > 2 && key == _lastKey && (DateTime.Now - _lastAt).TotalSeconds < 3)
            {
                try { Logs.W("Dialog", "同一句刚弹过，不重复弹"); } catch { }
                return;
            }
            // The key is updated before the dialog shows, but the time is only updated when it
            // closes.
            _lastKey = key;

            // 在弹之前就标记为打开 —— 如果 TTS 或首次 MsgNav 压住了第一个弹窗，
            // 等 OS 模态输出时第一个弹窗实际已被外部操作关闭。
            _open = true;
            try
            {
                EnsureWindowVisible();

                // Kind is trimmed and lower-cased. Any unknown or empty kind falls back to a plain
                // message.
                switch (UiKit.Str(d, "kind").Trim().ToLowerInvariant())
                {
                    case "ask": Ask(d, say); break;
                    case "input": Edit(d, say, false); break;
                    case "text": Edit(d, say, true); break;
                    case "form": NativeFormDialog.Show(d, say); break;
                    default: Message(d, say); break;
                }
            }
            finally
            {
                // Runs even if a handler throws, so a failed dialog never leaves the gate shut.
                _open = false;
                _lastAt = DateTime.Now;
            }
        }
        catch (Exception ex) { _open = false; try { Logs.Err("NativeDialog", ex, false); } catch { } }
    }

    // ---------- 一条消息 ----------

    private static void Message(JsonElement d, Action<string?>? say)
    {
        // The message's heading comes from "text" and falls back to "heading". The same string is
        // spoken and shown as the heading.
        var title = UiKit.Str(d, "text");
        // The detail line shows "heading" only when it differs from the chosen title. Text "Saved"
        // with heading "Path" shows heading "Saved" and detail "Path". With empty text and heading
        // "Path", it shows heading "Path" and an empty detail.
        if (title.Length == 0) title = UiKit.Str(d, "heading");
        try { say?.Invoke(title); } catch { /* TTS 坏了不影响弹窗 */ }

        var page = new TaskDialogPage
        {
            Caption = Caption(d),
            Heading = title,
            // text 是可选的详情，没有就留空。
            Text = UiKit.Str(d, "heading").Length > 0 && title != UiKit.Str(d, "heading")
                ? UiKit.Str(d, "heading")
                : "",
            Icon = TaskDialogIcon.Information,
            AllowCancel = true,
        };
        var okText = UiKit.Str(d, "ok_text");
        // The only button. Its result is discarded, so a plain message never runs an action.
        page.Buttons.Add(new TaskDialogButton(okText.Length > 0 ? okText : "确定", true, true));
        // Called after the button is added, so FillPage's default-button lookup can find it.
        FillPage(page, d);
        ShowPage(page);
    }

    // ---------- 多条选择 ----------

    private static void Ask(JsonElement d, Action<string?>? say)
    {
        var heading = UiKit.Str(d, "heading");
        var text = UiKit.Str(d, "text");
        // 询问类先念出来呢，还是按按钮时才念？先念 —— 用户得先知道自己在被问什么。
        try { if (heading.Length > 0) say?.Invoke(heading); } catch { }

        var page = new TaskDialogPage
        {
            Caption = Caption(d),
            Heading = heading,
            Text = text,
            Icon = TaskDialogIcon.Information,
            AllowCancel = true,
        };

        // 每个按钮带它自己的"点了会怎样"。
        var actions = new List<(TaskDialogButton btn, string act, string prm, string route)>();
        // Buttons with empty text are skipped. Each kept button is stored with its act, its params
        // as JSON text and its route, so the clicked button can be matched back later.
        if (d.TryGetProperty("buttons", out var bs) && bs.ValueKind == JsonValueKind.Array)
        {
            foreach (var b in bs.EnumerateArray())
            {
                var label = UiKit.Str(b, "text");
                if (label.Length == 0) continue;
                var btn = new TaskDialogButton(label, true, true);
                page.Buttons.Add(btn);
                actions.Add((btn, UiKit.Str(b, "act"), UiKit.JsonText(b, "params"), UiKit.Str(b, "route")));
            }
        }

        // 取消键另算 —— 不带任何动作。
        var cancel = UiKit.Str(d, "cancel_text");
        // The cancel button is not put in actions. Choosing it, or closing with Esc, matches no
        // entry and runs nothing.
        if (cancel.Length > 0) page.Buttons.Add(new TaskDialogButton(cancel, true, true));

        // 至少要有一个可选 —— 空的弹窗没法关，只能按 Esc。
        if (page.Buttons.Count == 0) page.Buttons.Add(new TaskDialogButton("确定", true, true));
        // Runs after every button exists, so the "default" text can match the cancel or fallback
        // button too.
        FillPage(page, d);

        // Null when TaskDialog failed and the fallback box was shown. Null matches no button, so
        // no action runs.
        var rawChosen = ShowPage(page);
        // 关窗后读单选组 / 勾选框的值。
        string pick = "";
        try
        {
            // Radio and checkbox state are read after the dialog closes. The text of the first
            // checked radio button becomes the pick.
            foreach (TaskDialogRadioButton r in page.RadioButtons)
            {
                if (r.Checked) { pick = r.Text ?? ""; break; }
            }
        }
        catch { }
        bool check = false;
        // Verification is null when the payload had no "check" object, which leaves check false.
        try { check = page.Verification?.Checked ?? false; } catch { }

        // Buttons are matched by reference against the object ShowPage returned.
        foreach (var (btn, a, prm, route) in actions)
        {
            if (rawChosen != btn) continue;
            // Released before navigating or running the action, so a dialog opened by it is not
            // discarded.
            ReleaseGate();
            // route 优先于 act —— 跳转是另一套一定要的栈语义，
            // 不该被"借到脚本一侧"的通用帧覆盖掉。
            if (route.Length > 0) { Nav.GoReplaceForce(route, 1); return; }
            // 选中结果要别人看得到 → 合进 params 的 pick/checked 再走；否则别人永远不知道用户选了哪个。
            var p = (pick.Length > 0 || check) ? MergePick(prm, pick, check) : prm;
            // A button with an empty act does nothing, even when a pick or checkbox value was
            // merged in.
            if (a.Length > 0) UiKit.GoOrRun(a, p ?? "", say);
            return;
        }
    }

    /// <summary>
    /// Shared by Message and Ask. Adds whichever optional parts the payload carries: progress bar,
    /// radio group, checkbox, expander, footnote and default button.
    /// </summary>
    private static void FillPage(TaskDialogPage page, JsonElement d)
    {
        // 进度条（不遮正文，正文在 Text / Heading 上照常说）。
        if (d.TryGetProperty("progress", out var pg) && pg.ValueKind == JsonValueKind.Object)
        {
            // Missing numbers default to a 0–100 range starting at 0.
            var bar = new TaskDialogProgressBar
            {
                Minimum = UiKit.Num(pg, "min", 0),
                Maximum = UiKit.Num(pg, "max", 100),
                Value = UiKit.Num(pg, "value", 0),
            };
            // The state name is matched case-insensitively. Anything else, including a missing
            // state, gives a normal bar.
            switch (UiKit.Str(pg, "state").Trim().ToLowerInvariant())
            {
                case "error": bar.State = TaskDialogProgressBarState.Error; break;
                case "paused": bar.State = TaskDialogProgressBarState.Paused; break;
                case "marquee": bar.State = TaskDialogProgressBarState.Marquee; break;
                default: bar.State = TaskDialogProgressBarState.Normal; break;
            }
            page.ProgressBar = bar;
            // This is the only place LiveProgress is set. It keeps pointing at this bar after the
            // dialog closes, until a later progress dialog replaces it.
            LiveProgress = bar;
        }

        // 单选组：options 给选项数组，value 给默认值。
        if (d.TryGetProperty("radio", out var rd) && rd.ValueKind == JsonValueKind.Object)
        {
            // An empty value means "check the first option". Otherwise the option whose text
            // equals value is checked.
            var value = UiKit.Str(rd, "value");
            var first = true;
            if (rd.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
            {
                foreach (var o in opts.EnumerateArray())
                {
                    // Non-string options use their raw JSON text, so the number 5 becomes "5".
                    // Empty labels are skipped and do not use up the "first" slot.
                    var label = o.ValueKind == JsonValueKind.String ? o.GetString() ?? "" : o.ToString();
                    if (label.Length == 0) continue;
                    // With options ["A","B"] and empty value, A is checked. With value "B", only B
                    // is checked.
                    var rb = new TaskDialogRadioButton(label) { Checked = first ? value.Length == 0 : label == value };
                    page.RadioButtons.Add(rb);
                    first = false;
                }
            }
            // A second pass sets Checked again on every option whose text exactly equals value.
            if (page.RadioButtons.Count > 0 && value.Length > 0)
                foreach (TaskDialogRadioButton rb in page.RadioButtons) if (rb.Text == value) rb.Checked = true;
        }

        // 勾选框。
        if (d.TryGetProperty("check", out var ck) && ck.ValueKind == JsonValueKind.Object)
        {
            // A missing "value" passes a default JsonElement to UiKit.Truthy.
            page.Verification = new TaskDialogVerificationCheckBox(UiKit.Str(ck, "text"), false)
            {
                Checked = UiKit.Truthy(ck.TryGetProperty("value", out var cv) ? cv : default),
            };
        }

        // 展开 / 收起的详情（diff、清单）。
        if (d.TryGetProperty("expander", out var ex) && ex.ValueKind == JsonValueKind.Object)
        {
            // Empty button captions fall back to fixed default texts.
            page.Expander = new TaskDialogExpander(UiKit.Str(ex, "text"))
            {
                CollapsedButtonText = Fallback(UiKit.Str(ex, "collapsed_text"), "展开看更多"),
                ExpandedButtonText = Fallback(UiKit.Str(ex, "expanded_text"), "收起"),
            };
            // The expander starts expanded only when "expanded" is present and truthy.
            if (ex.TryGetProperty("expanded", out var ee)) page.Expander.Expanded = UiKit.Truthy(ee);
        }

        // 说明行：弹窗手续 / 原因 / 注意 放这里，不和正文争位置。
        var footer = UiKit.Str(d, "footer");
        // An empty footer adds no footnote.
        if (footer.Length > 0) page.Footnote = new TaskDialogFootnote(footer);

        // Enter 落到哪个按钮 —— 按文字匹配；匹不上落第一个。
        var def = UiKit.Str(d, "default");
        // Enter goes to the button whose trimmed text equals the trimmed "default". With buttons
        // "Yes","No" and default " No ", "No" is chosen. No match, or no default, means the first
        // button.
        if (page.Buttons.Count > 0)
        {
            TaskDialogButton db = page.Buttons[0];
            if (def.Length > 0)
                foreach (TaskDialogButton b in page.Buttons)
                    if ((b.Text ?? "").Trim() == def.Trim()) { db = b; break; }
            page.DefaultButton = db;
        }
    }

    /// <summary>
    /// An empty v gives the fallback; anything else is returned unchanged.
    /// </summary>
    private static string Fallback(string v, string dft) => v.Length > 0 ? v : dft;

    /// <summary>系统 TaskDialogProgressBar 实例 —— 运行时能拿到 instance 去逐帧改值。静态属性方便 .App 侧直接取。</summary>
    public static TaskDialogProgressBar? LiveProgress { get; private set; }

    // ---------- 受控输入 / 只读文本 ----------

    private static void Edit(JsonElement d, Action<string?>? say, bool readOnly)
    {
        // Input boxes start from "value"; read-only boxes show "text".
        var prompt = UiKit.Str(d, "prompt");
        var value = readOnly ? UiKit.Str(d, "text") : UiKit.Str(d, "value");
        // Rows default to 14 for read-only text and 3 for input.
        var rows = UiKit.Num(d, "rows", readOnly ? 14 : 3);
        bool multiline = readOnly;
        // Read-only text is always multiline, whatever "multiline" says.
        if (d.TryGetProperty("multiline", out var ml)) multiline = UiKit.Truthy(ml) || readOnly;
        bool password = false;
        if (d.TryGetProperty("password", out var pw)) password = UiKit.Truthy(pw);
        // A multiline box asked for fewer than 2 rows gets 3.
        if (multiline && rows < 2) rows = 3;

        try { if (prompt.Length > 0) say?.Invoke(prompt); } catch { }

        // 行数越多框体越高，至少 160。
        var boxHeight = Math.Max(160, 92 + rows * 22);

        // Height is 92 plus 22 per row, at least 160. Three rows give 158, raised to 160; fourteen
        // rows give 400.
        using var form = new Form
        {
            Text = Caption(d),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.Sizable,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            KeyPreview = true,
            ClientSize = new System.Drawing.Size(600, boxHeight),
            MinimumSize = new System.Drawing.Size(420, 160),
        };

        // Three rows from top to bottom: the prompt sized to fit, the text box filling the rest,
        // and the button bar sized to fit.
        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12),
        };
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        if (prompt.Length > 0)
        {
            var lab = new Label
            {
                Text = prompt,
                AutoSize = true,
                // NVDA 念的时候念这条 Name，不念控件类型名 —— 光传 hint 不够，必须写 Name。
                AccessibleName = prompt,
                Margin = new Padding(0, 0, 0, 6),
            };
            // Without a prompt, row 0 stays empty and auto-sizes to nothing.
            stack.Controls.Add(lab, 0, 0);
        }

        var box = new TextBox
        {
            Text = value,
            Multiline = multiline,
            ReadOnly = readOnly,
            WordWrap = true,
            Dock = DockStyle.Fill,
            // 必须有可访问名 —— Multiline 只是 hint 不够，得让 UIA 把这条读出来。
            AccessibleName = prompt.Length > 0 ? prompt : (readOnly ? "内容" : "输入"),
            TabStop = true,
        };
        if (multiline) box.ScrollBars = ScrollBars.Vertical;
        // Password masking applies only to editable boxes.
        if (password && !readOnly) box.UseSystemPasswordChar = true;
        stack.Controls.Add(box, 0, 1);

        // 按钮行：从右往左排，额外按钮点完走对应的 act。
        var bar = new FlowLayoutPanel
        {
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0),
        };

        var okText = UiKit.Str(d, "ok_text");
        if (okText.Length == 0) okText = readOnly ? "关闭" : "确定";
        // DialogResult.OK makes this button close the form with OK.
        var ok = new Button { Text = okText, DialogResult = DialogResult.OK, AutoSize = true, Padding = new Padding(10, 4, 10, 4) };
        // 只有输入窗才有取消键；文字空就用"取消"。
        var cancelText = UiKit.Str(d, "cancel_text");
        // Cancel is added first, so with right-to-left flow it sits rightmost and is Controls[0],
        // which the CancelButton line depends on.
        if (!readOnly)
        {
            if (cancelText.Length == 0) cancelText = "取消";
            var cancel = new Button { Text = cancelText, DialogResult = DialogResult.Cancel, AutoSize = true, Padding = new Padding(10, 4, 10, 4) };
            bar.Controls.Add(cancel);
        }

        // 额外按钮（复制/跳过/换一首 …）各走自己的 act。
        if (d.TryGetProperty("actions", out var acts) && acts.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in acts.EnumerateArray())
            {
                var label = UiKit.Str(a, "text");
                var actAct = UiKit.Str(a, "act");
                // An extra button needs both text and an act, or it is skipped.
                if (label.Length == 0 || actAct.Length == 0) continue;
                var b = new Button { Text = label, AutoSize = true, Padding = new Padding(10, 4, 10, 4), AccessibleName = label };
                var actPrm = UiKit.JsonText(a, "params");
                // These buttons have no DialogResult, so the form stays open while the action
                // runs. Each closure keeps its own act and params.
                b.Click += (_, _) => { ReleaseGate(); UiKit.GoOrRun(actAct, actPrm, say); };
                bar.Controls.Add(b);
            }
        }
        // Added last, so OK ends up leftmost in the bar.
        bar.Controls.Add(ok);
        stack.Controls.Add(bar, 0, 2);

        form.Controls.Add(stack);
        form.AcceptButton = ok;
        if (!readOnly) form.CancelButton = (Button)bar.Controls[0];       // 输入窗 Esc = 取消键
        // Focus goes to the text box; read-only text puts the caret at the start.
        form.Shown += (_, _) => { try { box.Focus(); if (readOnly) box.SelectionStart = 0; } catch { } };

        // 输入窗口和主窗同一条进程，Owner 拿主窗口句柄。
        var owner = OwnerWindow();
        // Without a main window handle the form opens unowned.
        var result = owner != null ? form.ShowDialog(owner) : form.ShowDialog();

        // The act and params are read only after the form closes, and the gate is released before
        // either runs.
        var act2 = UiKit.Str(d, "act");
        var prm = UiKit.JsonText(d, "params");
        ReleaseGate();
        if (readOnly)
        {
            // 只读窗关闭后也走 act。
            if (act2.Length > 0) UiKit.GoOrRun(act2, prm ?? "", say);
            return;
        }
        // On OK, the typed text is merged into params as "value". Any other result, including
        // closing the window, runs cancel_act with the original params instead.
        if (result == DialogResult.OK && act2.Length > 0)
            UiKit.GoOrRun(act2, MergeValue(prm, box.Text), say);
        else if (result != DialogResult.OK)
        {
            // 取消不走 act，走单独的 cancel_act。
            var cAct = UiKit.Str(d, "cancel_act");
            if (cAct.Length > 0) UiKit.GoOrRun(cAct, prm ?? "", say);
        }
    }

    // ---------- 内部 ----------

    private static string Caption(JsonElement d)
    {
        // An empty title gets a fixed default caption.
        var t = UiKit.Str(d, "title");
        return t.Length > 0 ? t : "冲浪娱乐中心";
    }

    /// <summary>把 pick（单选值）和 checked（勾选状态）合进 params 的 pick/checked。</summary>
    private static string MergePick(string paramsJson, string pick, bool check)
    {
        // For example, params {"id":1} with pick "B" and check false give
        // {"id":1,"pick":"B","checked":false}. Non-object JSON is replaced by a new object, and a
        // parse error returns the params unchanged.
        try
        {
            var obj = string.IsNullOrWhiteSpace(paramsJson)
                ? new System.Text.Json.Nodes.JsonObject()
                : System.Text.Json.Nodes.JsonNode.Parse(paramsJson) as System.Text.Json.Nodes.JsonObject
                  ?? new System.Text.Json.Nodes.JsonObject();
            if (pick.Length > 0) obj["pick"] = pick;
            obj["checked"] = check;
            return obj.ToJsonString();
        }
        catch { return paramsJson; }
    }

    // 把用户改过的文本合进 params。原始 params 是对象就写 value 字段；不是就换成只带 value 的新对象。
    private static string MergeValue(string paramsJson, string v)
    {
        // For example, params {"id":1} and text "hi" give {"id":1,"value":"hi"}. If parsing
        // throws, the result is just {"value":"hi"}.
        try
        {
            var obj = string.IsNullOrWhiteSpace(paramsJson)
                ? new System.Text.Json.Nodes.JsonObject()
                : (System.Text.Json.Nodes.JsonNode.Parse(paramsJson) as System.Text.Json.Nodes.JsonObject
                   ?? new System.Text.Json.Nodes.JsonObject());
            obj["value"] = v ?? "";
            return obj.ToJsonString();
        }
        catch { return new System.Text.Json.Nodes.JsonObject { ["value"] = v ?? "" }.ToJsonString(); }
    }
    /// <summary>
    /// Returns the clicked button. If TaskDialog throws, it logs the error, shows a WPF message box
    /// with the heading and text, and returns null.
    /// </summary>
    private static TaskDialogButton? ShowPage(TaskDialogPage page)
    {
        try { return TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterScreen); }
        catch (Exception ex)
        {
            // 莫名其妙的环境下 TaskDialog 会抛 —— 至少弹个最旧的东西，不让用户眼睁睁看着没反应。
            try { Logs.Err("NativeDialog.TaskDialog", ex, false); } catch { }
            try { System.Windows.MessageBox.Show(page.Heading + Environment.NewLine + page.Text, page.Caption ?? "冲浪娱乐中心", MessageBoxButton.OK, MessageBoxImage.Information); } catch { }
            return null;
        }
    }

    /// <summary>当前主窗口的 HWND 包成 IWin32Window —— 让原生弹窗能挂在主窗上，不飞出去。</summary>
    private static System.Windows.Forms.IWin32Window? OwnerWindow()
    {
        // Returns null when there is no WPF application or main window, when the handle is not yet
        // created, or on any exception.
        try
        {
            // instance 是静态属性，直接拿 —— 不依赖调用点传没传 owner
            var w = System.Windows.Application.Current?.MainWindow;
            if (w == null) return null;
            var h = new WindowInteropHelper(w).Handle;
            return h == IntPtr.Zero ? null : new Win32Owner(h);
        }
        catch { return null; }
    }

    /// <summary>主窗口隐藏时先把它显示出来，再让调度器走一轮，弹窗才挂得上去。</summary>
    private static void EnsureWindowVisible()
    {
        // Does nothing when there is no main window or it is already visible. Exceptions are
        // swallowed so the dialog still shows.
        try
        {
            var w = System.Windows.Application.Current?.MainWindow;
            if (w == null) return;
            // If main window is already visible, nothing to do
            if (w.IsVisible) return;
            // Show + Activate the window so the dialog appears on top
            Tray.ShowMain();
            System.Windows.Application.Current?.Dispatcher.Invoke(() => {});
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Wraps a raw window handle so WinForms ShowDialog can take it as the owner.
    /// </summary>
    private sealed class Win32Owner : System.Windows.Forms.IWin32Window
    {
        public Win32Owner(IntPtr h) { Handle = h; }
        public IntPtr Handle { get; }
    }
}
