/*
 * Builds WPF controls and runs client-side actions from JSON sent by the server. It covers one
 * replaceable repeating action timer tied to the current page, loose item lists, pick lists and
 * edit-box variants, opening links, a periodic poll whose reply goes through the Apply* handlers,
 * resource-pack unzipping and self-update through a batch script, and brush and style lookups.
 * Static state is shared: _srvTimer, _srvOwner and _srvTicks drive the action timer, _pollTimer
 * guards the poll, and _iconsPulled limits the style pull to one request. Many widgets keep their
 * value in an invisible 1×1 TextBox whose Tag holds the field key, so their values are read the
 * same way as plain edit boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Diag = System.Diagnostics;

namespace VelnoNex.Win;

/// <summary>UI原語執行器：依伺服端回的 type+data 構造控件。</summary>
public static partial class UiKit
{
    // ---------------- 循环动作（后端定时器轮询专用，页面不知道有轮询这回事）----------------

    // 协议只给一个动作、间隔、次数：替换掉旧的；次数到了或切走页面就停
    // 定时器本身不发请求，只按服务端给的动作名执行一次对应的动作
    public static void ApplyTimer(JsonElement t)
    {
        try
        {
            // A payload that is not an object, such as null or a missing value, is treated as a
            // stop request.
            if (t.ValueKind != JsonValueKind.Object) { StopTimer(); return; }
            int ms = 0, times = 0; string act = "", prm = ""; bool stop = false;
            // Numbers are read as double and rounded, so "ms": 1500.4 gives 1500. Each field is
            // parsed in its own try, so a malformed field keeps its default and the others still
            // apply.
            try { if (t.TryGetProperty("ms", out var e2) && e2.ValueKind == JsonValueKind.Number) ms = (int)Math.Round(e2.GetDouble()); } catch { }
            try { if (t.TryGetProperty("times", out var e2) && e2.ValueKind == JsonValueKind.Number) times = (int)Math.Round(e2.GetDouble()); } catch { }
            try { if (t.TryGetProperty("action", out var e2) && e2.ValueKind == JsonValueKind.String) act = e2.GetString() ?? ""; } catch { }
            // params is kept as raw JSON text and passed unchanged to RunAct on every tick.
            try { if (t.TryGetProperty("params", out var e2) && e2.ValueKind == JsonValueKind.Object) prm = e2.GetRawText(); } catch { }
            try { if (t.TryGetProperty("stop", out var e2)) stop = Truthy(e2); } catch { }
            // The previous timer is stopped before the new spec is checked, so even an invalid or
            // stop payload cancels it; at most one server timer exists at a time.
            StopTimer();
            // If stop is set, the interval is not positive, or the action name is empty, the
            // method returns with no timer running.
            if (stop || ms <= 0 || act.Length == 0) return;
            // The interval has a floor of 200 ms, so "ms": 50 runs every 200 ms.
            if (ms < 200) ms = 200;
            // Stores the page shown when the timer starts; each tick compares the frame's content
            // to it by reference to detect navigation.
            _srvOwner = Nav.RootFrame?.Content;
            _srvTicks = 0;
            _srvTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            _srvTimer.Tick += (s2, e2) =>
            {
                // Any exception from the action stops the timer, so a failure is not repeated on
                // every tick.
                try
                {
                    if (Nav.RootFrame?.Content != _srvOwner) { StopTimer(); return; }   // 已切走
                    _srvTicks++;
                    RunAct(act, prm, null);
                    // times of 0 or less means unlimited. With times 3, the counter reaches 3 on
                    // the third tick after the action runs, so the action runs exactly three
                    // times.
                    if (times > 0 && _srvTicks >= times) StopTimer();
                }
                catch { StopTimer(); }
            };
            _srvTimer.Start();
            // Logging sits in its own try, so a logging failure does not reach the outer catch
            // after the timer has started.
            try { Logs.W("timer", "定时器开：" + act + " 每 " + ms + "ms（" + (times > 0 ? times + " 次" : "不限次") + "）"); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Can be called again with no timer running; in that case only the owner is cleared. Tick
    /// handlers also call it.
    /// </summary>
    public static void StopTimer()
    {
        // Nulling the field after Stop lets the next ApplyTimer call build a new timer from
        // scratch.
        try { if (_srvTimer != null) { _srvTimer.Stop(); _srvTimer = null; } } catch { }
        _srvOwner = null;
    }

    // 服务端的 items：读出 [{text,act,params,url}]
    public static List<URow> RowsLoose(JsonElement msg)
    {
        var rows = new List<URow>();
        // Returns an empty list when msg is not an object or when items is missing or not an
        // array.
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("items", out var iv) || iv.ValueKind != JsonValueKind.Array) return rows;
        foreach (var e in iv.EnumerateArray())
        {
            // The text comes from text, then title, then name; the first non-empty one wins.
            var txt = Str(e, "text"); if (txt.Length == 0) txt = Str(e, "title"); if (txt.Length == 0) txt = Str(e, "name");
            // The action comes from act, then route, then action, in that order.
            var act = Str(e, "act"); if (act.Length == 0) act = Str(e, "route"); if (act.Length == 0) act = Str(e, "action");
            var url = Str(e, "url");
            // Entries with no text, action or url are dropped; an entry with only a url is kept.
            if (txt.Length == 0 && act.Length == 0 && url.Length == 0) continue;
            var pj = "";
            if (e.TryGetProperty("params", out var pp) && pp.ValueKind == JsonValueKind.Object) pj = pp.GetRawText();
            // NoSearch is true only when nosearch is present and Truthy accepts it.
            rows.Add(new URow { Text = txt, Act = act, Params = pj, Url = url, NoSearch = e.TryGetProperty("nosearch", out var q) && Truthy(q) });
        }
        return rows;
    }

    // ---------------- 多选/单选挂件：子控件写进隐藏框的 Text，取值照常 ----------------

    public static FrameworkElement CheckList(JsonElement f)
    {
        return _PickList(f, true);
    }

    public static FrameworkElement RadioList(JsonElement f)
    {
        return _PickList(f, false);
    }

    /// <summary>
    /// The hidden box is the panel's first child and carries the key in Tag. Checkboxes write a
    /// comma-joined list into it; radio buttons write the single chosen option.
    /// </summary>
    private static FrameworkElement _PickList(JsonElement f, bool multi)
    {
        string key = Str(f, "key"), dft = Str(f, "default");
        // A width and height of 1 with opacity 0 keep the box in the visual tree but invisible.
        var box = new TextBox { Text = dft, Width = 1, Height = 1, Opacity = 0, Tag = key };
        var panel = new StackPanel();
        panel.Children.Add(box);
        if (f.TryGetProperty("options", out var op) && op.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in op.EnumerateArray())
            {
                // ToString returns the text of a string element and the raw JSON of any other
                // kind.
                var opt = e.ToString();
                if (multi)
                {
                    // The initial state is a substring test on the default, so a default of
                    // "red,blue" checks the options "red" and "blue".
                    var cb = new CheckBox { Content = opt, IsChecked = dft.Contains(opt) };
                    System.Windows.Automation.AutomationProperties.SetName(cb, opt);
                    cb.Click += (s2, e2) =>
                    {
                        // The selection is rebuilt from the box text on each click. A checked
                        // option is appended only if absent, and unchecking removes it, so the
                        // order is the defaults followed by click order.
                        var sel = new List<string>((box.Text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                        if (cb.IsChecked == true) { if (!sel.Contains(opt)) sel.Add(opt); } else sel.Remove(opt);
                        box.Text = string.Join(",", sel);   // 逗号拼接
                    };
                    panel.Children.Add(cb);
                }
                else
                {
                    // The group name comes from the key, so radio sets for different keys stay
                    // independent. Initial selection needs an exact match with the default.
                    var rb = new RadioButton { Content = opt, GroupName = key + "_g", IsChecked = dft == opt };
                    System.Windows.Automation.AutomationProperties.SetName(rb, opt);
                    rb.Click += (s2, e2) => box.Text = opt;
                    panel.Children.Add(rb);
                }
            }
        }
        return panel;
    }

    // ---------------- 编辑框变体：多行/密码/遮罩/搜索/时间 ----------------

    public static FrameworkElement EditBox(JsonElement f)
    {
        // Dispatches on type: time, datetime, password, textarea, masked and search get their own
        // builds, and everything else gets a plain labeled box.
        string key = Str(f, "key"), type = Str(f, "type"), dft = Str(f, "default"), label = Str(f, "label");
        if (type == "time")
        {
            var hh = new TextBox { Text = "00", TextAlignment = TextAlignment.Center };
            var mm = new TextBox { Text = "00", TextAlignment = TextAlignment.Center };
            Sk(hh, "time_box"); Sk(mm, "time_box");
            // A default of "9:30" gives hh "9" and mm "30". The handlers are attached only later,
            // so these values are not reformatted, and the hidden box starts at "9:30".
            if (dft.Contains(":")) { var pp = dft.Split(':'); hh.Text = pp[0]; mm.Text = pp.Length > 1 ? pp[1] : "00"; }
            System.Windows.Automation.AutomationProperties.SetName(hh, "时");
            System.Windows.Automation.AutomationProperties.SetName(mm, "分");
            var box = new TextBox { Width = 1, Height = 1, Opacity = 0, Tag = key };
            // Typing 7 becomes "07" and 30 becomes "23". Text that does not parse is left as typed
            // but is still copied into the hidden box.
            hh.TextChanged += (s2, e2) => { int v; if (int.TryParse(hh.Text, out v)) { if (v < 0) v = 0; if (v > 23) v = 23; hh.Text = v.ToString("00"); } _kv(); };
            mm.TextChanged += (s2, e2) => { int v; if (int.TryParse(mm.Text, out v)) { if (v < 0) v = 0; if (v > 59) v = 59; mm.Text = v.ToString("00"); } _kv(); };
            // The hidden value is always the two box texts joined by a colon.
            void _kv() => box.Text = hh.Text + ":" + mm.Text;
            _kv();
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(hh);
            var l1 = new TextBlock { Text = UiT("hour", "时") }; Sk(l1, "time_label"); sp.Children.Add(l1);
            sp.Children.Add(mm);
            var l2 = new TextBlock { Text = UiT("minute", "分") }; Sk(l2, "time_label"); sp.Children.Add(l2);
            // The hidden box is added last; the datetime branch finds it as the final child.
            sp.Children.Add(box);
            return sp;
        }
        if (type == "datetime")
        {
            // Only the first 10 characters are parsed, as yyyy-MM-dd in the invariant culture; if
            // parsing fails, no date is selected.
            var d = new DatePicker(); if (dft.Length >= 10 && DateTime.TryParseExact(dft.Substring(0, 10), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dd0)) d.SelectedDate = dd0;
            if (label.Length > 0) System.Windows.Automation.AutomationProperties.SetName(d, label);
            // For a default shaped like yyyy-MM-dd HH:mm, the text from index 11 is HH:mm; shorter
            // defaults fall back to 00:00.
            string dftTime = dft.Length > 11 ? dft.Substring(11) : "00:00";
            // Reuses the time branch by building a small JSON spec for it.
            var tm = EditBox(Make("time", key, dftTime, label));
            // [^1] takes the last child of the time panel, which is its hidden box; that box also
            // carries the key in Tag.
            var tmBox = (TextBox)((StackPanel)tm).Children[^1];
            var box = new TextBox { Width = 1, Height = 1, Opacity = 0, Tag = key };
            // With no date picked, the value is the time after a leading space, such as " 08:15".
            void Kv() { box.Text = ((d.SelectedDate != null) ? d.SelectedDate.Value.ToString("yyyy-MM-dd") : "") + " " + tmBox.Text; }
            d.SelectedDateChanged += (s2, e2) => Kv();
            tmBox.TextChanged += (s2, e2) => Kv();
            Kv();
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(d); sp.Children.Add(tm); sp.Children.Add(box);
            return sp;
        }
        var tb = new TextBox { Text = dft };
        // 给输入框设无障碍名字（优先 label，其次 a11y），Tag 记 key，按 edit 样式渲染
        FrameworkElement Labeled(TextBox box, string a11y) => new LabeledBox { label = label, key = key, text = box }.Prepare(box, a11y);
        if (type == "password")
        {
            // The password variant returns a bare PasswordBox with the key in Tag, not a
            // TextBox-backed value.
            var pb = new System.Windows.Controls.PasswordBox();
            if (label.Length > 0) System.Windows.Automation.AutomationProperties.SetName(pb, label);
            pb.Tag = key;
            return pb;
        }
        if (type == "textarea") { tb.AcceptsReturn = true; tb.TextWrapping = TextWrapping.Wrap; Sk(tb, "edit_memo"); return Labeled(tb, "多行文字"); }
        // Typed text containing any non-digit character is rejected before it is inserted.
        if (type == "masked") { tb.PreviewTextInput += (s2, e2) => e2.Handled = e2.Text.Any(ch => !char.IsDigit(ch)); return Labeled(tb, "只填数字"); }
        if (type == "search")
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal };
            p.Children.Add(Labeled(tb, "搜索"));
            var clr = new Button { Content = UiT("clear", "清空") };
            Sk(clr, "search_button"); System.Windows.Automation.AutomationProperties.SetName(clr, "清空");
            // Clearing sets the visible box's Text to empty.
            clr.Click += (s2, e2) => tb.Text = "";
            p.Children.Add(clr);
            return p;
        }
        // The email, tel, url and any other remaining types share a plain box; only the accessible
        // name differs.
        return Labeled(tb, type == "email" ? "邮箱" : type == "tel" ? "电话" : type == "url" ? "网址" : "输入");
    }

    private static JsonElement Make(string type, string key, string dft, string label)
    {
        // Clone detaches the element from the JsonDocument, so it stays valid after the parse.
        return JsonDocument.Parse("{\"type\":\"" + type + "\",\"key\":\"" + key + "\",\"default\":\"" + dft + "\",\"label\":\"" + label + "\"}").RootElement.Clone();
    }

    // ---------------- 打开链接 ----------------

    // 用系统默认浏览器打开
    public static void OpenUrl(string url)
    {
        // Null or empty URLs are ignored without any message.
        if (string.IsNullOrEmpty(url)) return;
        // UseShellExecute hands the URL to the shell, which opens it with the default handler; any
        // failure is shown in a message box.
        try { Diag.Process.Start(new Diag.ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { System.Windows.MessageBox.Show("打不开：" + e.Message); }
    }

    // ---------------- 轮询 / 下载 / 资源 ----------------

    // 装新版：拉起安装程序（静默、不重启）
    internal static void LaunchInstallerAfterExit(string path)
    {
        try
        {
            // The installer is started through the shell with silent and no-restart switches; an
            // error is logged and not rethrown.
            Diag.Process.Start(new Diag.ProcessStartInfo(path, "/SILENT /NORESTART") { UseShellExecute = true });
            UpdateCheckLog("已安排退出后启动安装程序：" + path);
        }
        catch (Exception e) { UpdateCheckLog("安排安装程序失败：" + e.Message); }
    }

    public static void StartPoll(Action<string> say = null, int minutes = 30, string action = "app_poll")
    {
        // Only the first call sets up the timer; later calls with other arguments are ignored.
        if (_pollTimer != null) return;   // 挂过了，不再叠
        // The interval has a floor of one minute, so minutes 0 polls every minute.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(Math.Max(1, minutes)) };
        _pollTimer.Tick += async (s2, e2) =>
        {
            try
            {
                // The reply is applied in a fixed order: top bar, window, video, menu and extras,
                // then open, download and finally packs. Self-update shuts the app down, so it
                // comes after everything else.
                var r = await ApiClient.Call(action, new { }, 15, true);
                ApplyTopBar(r, say);
                ApplyWindow(r, say);
                ApplyVideo(r, say);
                ApplyMenu(r, say, null);
                ApplyExtras(r, say, _ => { }, out _);
                // open is used only when it is a string; any other kind yields an empty string and
                // is skipped.
                string op = r.ValueKind == JsonValueKind.Object && r.TryGetProperty("open", out var oo) && oo.ValueKind == JsonValueKind.String ? oo.GetString()! : "";
                if (op.Length > 0) OpenUrl(op);
                if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("download", out var dd) && dd.ValueKind == JsonValueKind.Object) Download(dd, say);
                ApplyPack(r, say);
            }
            catch { /* 轮询失败就算了，不影响客户端 */ }
        };
        _pollTimer.Start();
    }

    // 料里 open 是要用默认浏览器开的网址，download 是要下载的文件
    public static void ApplyOpen(JsonElement data, Action<string> say = null)
    {
        // Handles the same open and download fields as the poll, for data passed in directly.
        if (data.ValueKind != JsonValueKind.Object) return;
        if (data.TryGetProperty("open", out var op) && op.ValueKind == JsonValueKind.String) OpenUrl(op.GetString()!);
        if (data.TryGetProperty("download", out var dd) && dd.ValueKind == JsonValueKind.Object) Download(dd, say);
    }

    // 解压本地资源包。目录相对安装目录，解出来已有的文件会被覆盖。
    public static void Unzip(JsonElement u, Action<string> say = null)
    {
        if (u.ValueKind != JsonValueKind.Object) return;
        // Returns without a message when no zip name is given.
        string zip = Str(u, "zip"); if (zip.Length == 0) return;
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // The package must be a local file found by SrcIn; names starting with http never match.
        string src = SrcIn(baseDir, Str(u, "dir"), zip);
        if (src.Length == 0 || !File.Exists(src)) { if (say != null) say.Invoke("没找到资源包：" + zip); return; }
        // Environment variables in the target are expanded. An empty target means the install
        // folder, and a relative target is combined with it.
        string to = Environment.ExpandEnvironmentVariables(Str(u, "to"));
        if (to.Length == 0) to = baseDir;
        if (!Path.IsPathRooted(to)) to = Path.Combine(baseDir, to);
        string title = Str(u, "title");
        try
        {
            using (var ar = ZipFile.OpenRead(src))
            {
                int total = 0;
                // Entries ending in "/" are folders and are left out of the file count.
                foreach (var e in ar.Entries) if (!e.FullName.EndsWith("/")) total++;
                if (say != null) say.Invoke((title.Length > 0 ? title : "正在更新资源") + "：共 " + total + " 个文件");
                int n = 0, lastPct = -1;
                foreach (var e in ar.Entries)
                {
                    if (e.FullName.EndsWith("/")) continue;
                    // Each entry is mapped to an absolute path under the target, with '/'
                    // converted to the platform separator.
                    string outp = Path.GetFullPath(Path.Combine(to, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // Entries that resolve outside the target folder, such as ones using ".."
                    // segments, are skipped and not counted as written.
                    if (!outp.StartsWith(Path.GetFullPath(to).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    string od = Path.GetDirectoryName(outp);
                    if (!string.IsNullOrEmpty(od) && !Directory.Exists(od)) Directory.CreateDirectory(od);
                    // File.Create replaces any existing file with the same name.
                    using (var st = e.Open()) using (var fs = File.Create(outp)) st.CopyTo(fs);
                    n++;
                    int pct = total > 0 ? (n * 100 / total) : 100;
                    // Reports only when the percentage enters a new 20% bucket. Because -1/20 is 0
                    // in integer division, with 7 files the messages are 20, 40, 60, 80 and 100%,
                    // and nothing appears at 14%.
                    if (pct / 20 != lastPct / 20) { lastPct = pct; if (say != null) say.Invoke("已更新 " + (pct / 20 * 20) + "%"); }
                }
                // With del_zip, the package is deleted after extraction; a failed delete is
                // ignored.
                if (Truthy(Get(u, "del_zip"))) { try { File.Delete(src); } catch { } }
                if (say != null) say.Invoke("资源更新完成" + (Truthy(Get(u, "reload")) ? "，重新进一下这一页就能看到" : ""));
            }
        }
        catch (Exception e) { if (say != null) say.Invoke("资源包解压失败：" + e.Message); }
    }

    // 客户端自更新：主程序不能自己覆盖自己；把更新包解到临时目录，
    // 写一个批处理在本进程退出后用它盖掉安装目录，再拉起新客户端，然后自己退出。
    // 料字段：zip / dir / restart / keep_backup。
    public static void SelfUpdate(JsonElement su, Action<string> say = null)
    {
        if (su.ValueKind != JsonValueKind.Object) return;
        string zip = Str(su, "zip");
        if (zip.Length == 0) { if (say != null) say.Invoke("没给更新包"); return; }
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string src = SrcIn(baseDir, Str(su, "dir"), zip);
        if (src.Length == 0 || !File.Exists(src)) { if (say != null) say.Invoke("没找到更新包：" + zip); return; }
        try
        {
            // 解到临时目录，批处理再盖掉目录里的旧文件
            string tempDir = Path.Combine(Path.GetTempPath(), "surf_update_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            // The folder name carries a timestamp down to the second.
            Directory.CreateDirectory(tempDir);
            // Extraction overwrites files already in the temp folder.
            ZipFile.ExtractToDirectory(src, tempDir, true);
            // An empty executable path turns off both the backup and the restart steps.
            string selfExe = Diag.Process.GetCurrentProcess().MainModule?.FileName ?? "";
            // The trailing separator is trimmed so the quoted robocopy argument does not end in a
            // backslash right before its closing quote.
            string dir = baseDir.TrimEnd(Path.DirectorySeparatorChar);
            string bat = Path.Combine(Path.GetTempPath(), "surf_update.cmd");
            var sb = new StringBuilder();
            sb.Append("@echo off\r\n");
            // The ping acts as a delay of about two seconds, so this process can exit and release
            // its files before copying.
            sb.Append("ping -n 3 127.0.0.1 >nul\r\n");
            string exeName = selfExe.Length > 0 ? Path.GetFileName(selfExe) : "";
            bool keepB = Truthy(Get(su, "keep_backup")) && selfExe.Length > 0;
            if (keepB) sb.Append("copy /y \"" + selfExe + "\" \"" + selfExe + ".bak\" >nul\r\n");
            // /E copies subfolders, including empty ones; /R:1 /W:1 allows one retry after a
            // one-second wait; the /N* switches and >nul hide the output.
            sb.Append("robocopy \"" + tempDir + "\" \"" + dir + "\" /E /NFL /NDL /NJH /NJS /R:1 /W:1 >nul\r\n");
            if (Truthy(Get(su, "restart")) && selfExe.Length > 0) sb.Append("start \"\" \"" + selfExe + "\"\r\n");
            // A longer wait lets the restarted client start or crash before the check that
            // follows.
            sb.Append("ping -n 7 127.0.0.1 >nul\r\n");
            if (keepB && exeName.Length > 0)
            {
                // 起不来或闪退就把备份换回去，再起一次旧版，别让人对着消失的程序干瞪眼
                sb.Append("tasklist /fi \"imagename eq " + exeName + "\" | find /i \"" + exeName + "\" >nul\r\n");
                // find sets errorlevel 1 when the executable is not in the task list. The backup
                // is then copied back and started; otherwise the backup is deleted.
                sb.Append("if errorlevel 1 (\r\n");
                sb.Append("  copy /y \"" + selfExe + ".bak\" \"" + selfExe + "\" >nul\r\n");
                sb.Append("  start \"\" \"" + selfExe + "\"\r\n");
                sb.Append(") else (\r\n");
                sb.Append("  del \"" + selfExe + ".bak\" >nul 2>nul\r\n");
                sb.Append(")\r\n");
            }
            // Removes the extracted files; %~f0 on the next line expands to the script's own full
            // path, so the script deletes itself.
            sb.Append("rd /s /q \"" + tempDir + "\"\r\n");
            sb.Append("del \"%~f0\"\r\n");
            // cmd 按本机 OEM 代码页读没有 BOM 的文件，所以按这个代码页写（936/437 这些代码页要先登记才拿得到）
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var encoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            // The bytes written must match the code page cmd uses to read the script, or non-ASCII
            // paths would not match.
            File.WriteAllText(bat, sb.ToString(), encoding);
            // The script runs through cmd without a window, and this process does not wait for it.
            Diag.Process.Start(new Diag.ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = Diag.ProcessWindowStyle.Hidden });
            if (say != null) say.Invoke("更新程序已启动，本程序会自己关掉再打开（别手动关）");
            // Shutting down releases the locks on the installed files; the script's first delay
            // allows time for this.
            System.Windows.Application.Current?.Shutdown();
        }
        catch (Exception e) { if (say != null) say.Invoke("自更新失败：" + e.Message); }
    }

    // 找现成的文件：先 dir/name，再 数据/name，再运行目录/name；找不到返回空串
    private static string SrcIn(string baseDir, string dir, string name)
    {
        if (name.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return "";   // 网址名不算现成的文件
        // A rooted path that exists is returned as is. A rooted path that does not exist falls
        // through; Path.Combine then returns it unchanged, so none of the candidates exist either.
        if (Path.IsPathRooted(name) && File.Exists(name)) return name;
        if (dir.Length == 0) dir = "";
        // With an empty dir, the first and third candidates are the same path.
        foreach (var c in new[] { Path.Combine(baseDir, dir, name), Path.Combine(baseDir, "数据", name), Path.Combine(baseDir, name) })
            if (File.Exists(c)) return c;
        return "";
    }

    // 资源包+自更新
    public static void ApplyPack(JsonElement data, Action<string> say = null)
    {
        if (data.ValueKind != JsonValueKind.Object) return;
        // Resources are unzipped before self_update, because a self-update shuts the app down.
        if (data.TryGetProperty("unzip", out var uz) && uz.ValueKind == JsonValueKind.Object) Unzip(uz, say);
        if (data.TryGetProperty("self_update", out var su) && su.ValueKind == JsonValueKind.Object) SelfUpdate(su, say);
    }

    // ---------------- 样式 + 画笔 ----------------

    static Brush BrushOf(string v)
    {
        // Blank input gives null, meaning no brush.
        if (string.IsNullOrWhiteSpace(v)) return null;
        // 先查主题令牌，没有再查应用资源，最后按色值解析
        var tok = ThemeManager.Token(v);
        // A theme token replaces v and is then parsed as a color. Application resources are
        // checked only when there is no token.
        if (!string.IsNullOrEmpty(tok)) v = tok;
        else try { if (System.Windows.Application.Current?.Resources[v] is Brush b) return b; } catch { }
        // BrushConverter accepts color strings such as "#RRGGBB" or named colors; anything it
        // rejects gives null.
        try { return new BrushConverter().ConvertFromString(v) as Brush; } catch { return null; }
    }

    // 按组名查样式表
    public static System.Text.Json.JsonElement? StyleGroup(string name)
    {
        // Group names are matched in lowercase; a missing group or a lookup error gives null.
        try { if (!string.IsNullOrEmpty(name) && _style.TryGetValue(name.ToLowerInvariant(), out var g)) return g; } catch { }
        return null;
    }

    public static void PullIconsOnce()
    {
        // The flag is set before the request is queued, so only one request is made even if it
        // fails.
        if (_iconsPulled) return;
        _iconsPulled = true;
        // 拉样式表按后台优先级排队，不插到部件前面
        var disp = (System.Windows.Application.Current as object as System.Windows.Threading.DispatcherObject)?.Dispatcher;
        if (disp == null) return;
        // The reply is not used here. Background priority queues the call behind pending widget
        // work.
        disp.BeginInvoke(new Action(async () => { try { await ApiClient.Call("ui_style"); } catch { } }), System.Windows.Threading.DispatcherPriority.Background);
    }

    // 按名取画笔
    public static Brush BrushNamed(string v) => BrushOf(v);

    // 装饰开关：decor.enabled 为 0 时关掉装饰
    public static bool DecorOn()
    {
        // The default of 1 keeps decoration on unless the style sets it to 0; any error also
        // leaves it on.
        try { return Style("decor", "enabled", 1) != 0; } catch { return true; }
    }

    // 渐变底色：库值「起色→落色」对出线性渐变（"→"、"->"、"|"都认）
    static Brush GradBrush(string v)
    {
        try
        {
            // "#fff|#000" and "#fff->#000" both become "#fff→#000"; parts after the second are
            // ignored.
            var parts = (v ?? "").Replace("->", "→").Replace("|", "→").Split('→');
            if (parts.Length < 2) return null;
            // Only solid colors work as endpoints; a gradient or image resource makes the result
            // null.
            var c1 = BrushOf(parts[0].Trim()) as SolidColorBrush; if (c1 == null) return null;
            var c2 = BrushOf(parts[1].Trim()) as SolidColorBrush; if (c2 == null) return null;
            // An angle of 90 runs the gradient from top to bottom.
            var g = new System.Windows.Media.LinearGradientBrush(c1.Color, c2.Color, 90);
            // Freezing makes the brush read-only, so it can be shared and used across threads.
            g.Freeze();
            return g;
        }
        catch { return null; }
    }
}
