/*
 * Dispatches keyboard shortcuts and gestures from a table received from the server, and runs the
 * startup and manual update checks. A key event becomes an upper-case combo string in ComboOf.
 * TryHotkey then searches index lists in _keyPages in three scopes: the focused control, the page,
 * and global. Each index points into _keys, and a match runs a route, a view jump, a local action
 * registered through RegisterLocal, or a server action through GoOrRun. HandleGlobalCombo serves
 * only the system-level entries listed in _sysIdx. Both update checks go through
 * FetchUpdateInfoAsync, show a dialog on the WPF dispatcher and append their progress to a log
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VelnoNex.Win;

public static partial class UiKit
{
    /// <summary>配置界面来显示快捷键表：系统级条目（买/发红包/领福利）。</summary>
    public static List<(string Combo, string Act, string Say)> SysRows()
    {
        // Collects the combo, action and parameters for each index in _sysIdx, skipping indexes
        // outside _keys; an exception returns whatever rows were collected before it.
        var o = new List<(string Combo, string Act, string Say)>();
        try { foreach (var i in _sysIdx) if (i >= 0 && i < _keys.Count) { var r = _keys[i]; o.Add((r.Item1, r.Item2, r.Item3)); } }
        catch { }
        return o;
    }

    /// <summary>系统级表的“形态”：每行的 键>动作>参数，排序后拼起来。服务端换词了，这串就不一样。</summary>
    public static string SysSignature
    {
        get
        {
            try
            {
                var rows = new List<string>();
                // Each row becomes "combo>action>params", and the rows are sorted before joining,
                // so the order of _sysIdx does not matter: "ALT+2>@b>" and "ALT+1>@a>" always give
                // "ALT+1>@a>|ALT+2>@b>". Any exception yields "?".
                foreach (var i in _sysIdx) if (i >= 0 && i < _keys.Count) { var r = _keys[i]; rows.Add(r.Item1 + ">" + r.Item2 + ">" + r.Item3); }
                rows.Sort(); return string.Join("|", rows);
            }
            catch { return "?"; }
        }
    }

    /// <summary>自检一句话：到底拉下来没有。</summary>
    public static string DebugTableSummary
    {
        get
        {
            try
            {
                var rows = new List<string>();
                // A row with an empty action shows its fifth field instead, which TryHotkey
                // unpacks as the route.
                foreach (var r in _keys) rows.Add(r.Item1 + "→" + (r.Item2.Length > 0 ? r.Item2 : r.Item5));
                return "共 " + _keys.Count + " 条 · " + string.Join(" | ", rows);
            }
            catch { return "?"; }
        }
    }

    /// <summary>这一页正在被用的快捷键——从表上拉，两套快捷键（应用内/Windows 全局）共用同一份。</summary>
    public static string HotkeyCombo(string page, string act)
    {
        try
        {
            // Page lists are keyed "page:" plus the trimmed lower-case page name; a null page
            // looks up "page:" and usually finds nothing, returning "".
            string pk = "page:" + (page ?? "").Trim().ToLowerInvariant();
            if (!_keyPages.TryGetValue(pk, out var idx)) return "";
            foreach (var i in idx)
            {
                if (i < 0 || i >= _keys.Count) continue;
                var r = _keys[i];
                // An empty act returns the first in-range row on the page; otherwise the action is
                // compared case-insensitively, with or without a leading "@".
                if (string.IsNullOrEmpty(act) || string.Equals(r.Item2, "@" + act, StringComparison.OrdinalIgnoreCase) || string.Equals(r.Item2, act, StringComparison.OrdinalIgnoreCase))
                    return r.Item1;
            }
        }
        catch { }
        return "";
    }
    /// <summary>终端实测：一个组合 = “修饰键 + 一个主键”，修饰键在组合前面会重排。
    /// “空格 ctrl”写的是 ctrl+space，这里按这里的顺序合回去——下一站移动端/电视/原生写法不同，归他们。</summary>
    public static string ComboOf(KeyEventArgs e)
    {
        // Modifiers come from Keyboard.Modifiers rather than the event and are always emitted in
        // the order CTRL, ALT, SHIFT, WIN, then the main key, so Ctrl+Shift+D1 gives
        // "CTRL+SHIFT+1"; table combos must use this order to match exactly.
        var mods = new List<string>();
        var mk = Keyboard.Modifiers;
        if ((mk & ModifierKeys.Control) != 0) mods.Add("CTRL");
        if ((mk & ModifierKeys.Alt) != 0) mods.Add("ALT");
        if ((mk & ModifierKeys.Shift) != 0) mods.Add("SHIFT");
        if ((mk & ModifierKeys.Windows) != 0) mods.Add("WIN");
        Key k = e.Key == Key.System ? e.SystemKey : e.Key; // Alt+数字键被系统当成 System
        mods.Add(KeyToken(k));
        return string.Join("+", mods);
    }
    internal static string KeyToken(Key k)
    {
        // Uses the Key enum name in upper case, renames RETURN to ENTER and strips the D from
        // D0–D9, so the main-row 1 gives "1" while the keypad 1 stays "NUMPAD1" and never matches
        // "1".
        string t = k.ToString().ToUpperInvariant();
        if (t == "RETURN") t = "ENTER";
        if (t.Length == 2 && t[0] == 'D' && t[1] >= '0' && t[1] <= '9') t = t.Substring(1);
        return t;
    }

    /// <summary>表里写的键名归一：大写、去空格、别名换成统一写法，主键盘数字 D1 记成 1。</summary>
    static string NormCombo(string combo)
    {
        // Works on the whole string before splitting on '+'. WINDOWS is replaced before WINDOW,
        // otherwise "WINDOWS" would turn into "WINS"; e.g. "control + windows + d1" becomes
        // "CTRL+WIN+1".
        var parts = (combo ?? "").Trim().ToUpperInvariant().Replace(" ", "")
            .Replace("CONTROL", "CTRL").Replace("WINDOWS", "WIN").Replace("WINDOW", "WIN")
            .Replace("ESCAPE", "ESC").Replace("RETURN", "ENTER").Replace("PRIOR", "PAGEUP").Replace("NEXT", "PAGEDOWN")
            .Replace("DELETE", "DELETE").Replace("INSERT", "INSERT").Replace("OEMCOMMA", "OEMCOMMA")
            .Split('+');
        // Drops the D from D0–D9 in each part, the same rule KeyToken applies to pressed keys, so
        // table and keyboard spellings agree.
        for (int i = 0; i < parts.Length; i++)
        {
            string p = parts[i];
            if (p.Length == 2 && p[0] == 'D' && p[1] >= '0' && p[1] <= '9') p = p.Substring(1);
            parts[i] = p;
        }
        return string.Join("+", parts);
    }

    public static bool InTextBox()
    {
        try
        {
            // Walks up from the focused element, at most 32 steps, using the visual parent and
            // falling back to the logical parent for elements outside the visual tree. Any
            // exception counts as not typing.
            DependencyObject o = Keyboard.FocusedElement as DependencyObject;
            int up = 0;
            while (o != null && up++ < 32)
            {
                if (o is System.Windows.Controls.Primitives.TextBoxBase || o is PasswordBox)
                    return true;
                DependencyObject p = VisualTreeHelper.GetParent(o) ?? LogicalTreeHelper.GetParent(o);
                // Stops if an element reports itself as its parent, which would otherwise spin
                // until the step limit.
                if (p == o)
                    break;
                o = p;
            }
        }
        catch { }
        return false;
    }

    /// <summary>终端实测：表里拿到的本地动作都认什么——用户在设置里自己指派动作时拿来挑的下拉。</summary>
    public static string LocalActNames
    {
        // Names are already lower-case from RegisterLocal; they are sorted so the list reads the
        // same on every call.
        get { try { var a = new List<string>(_localActs.Keys); a.Sort(); return string.Join(" ", a); } catch { return ""; } }
    }

    /// <summary>动作名注册：各页加载时往这里挂几行，全局钩子/表壳/表底都查这一份；注销由页面自己退场时摘掉。</summary>
    public static void RegisterLocal(string name, Action<string>? handler)
    {
        if (string.IsNullOrEmpty(name)) return;
        // A null handler removes the entry instead of storing null, so RunLocal never meets a null
        // delegate added here.
        if (handler is null) { _localActs.Remove(name); return; }
        // Keys are stored lower-case and a later registration of the same name replaces the
        // earlier one; RunLocal lowercases and strips "@", so "@Play_Pause" in the table reaches a
        // handler registered as "play_pause".
        _localActs["" + name.ToLowerInvariant()] = handler;
    }

    /// <summary>给自检报告看的“查阅本地动作”。</summary>
    public static bool RunLocal(string name, string args = "")
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Returns true whenever a handler exists, even if it threw, because handler exceptions are
        // swallowed; false means only that no one registered the name.
        if (_localActs.TryGetValue(name.TrimStart('@').ToLowerInvariant(), out var h)) { try { h(args); } catch { } return true; }
        return false;
    }
    public static void UnregisterLocal(params string[] names)
    {
        // Tolerates a null array and null names, and lowercases each one to match the keys written
        // by RegisterLocal.
        foreach (var n in names ?? Array.Empty<string>()) _localActs.Remove((n ?? "").ToLowerInvariant());
    }

    /// <summary>键名归一自检（入口改按语义名合成按键时，是“拿自己喂自己”还是活的——分清楚）。</summary>
    public static string SelfTestKeys()
    {
        try
        {
            // Checks four facts together: table "Alt+1" and "Alt+D1" both normalise to "ALT+1", a
            // main-row 1 press yields "ALT+1", and a keypad press yields "ALT+NUMPAD1", which must
            // not match.
            string table = NormCombo("Alt+1");             // 表里的写法
            string mainDigit = NormCombo("Alt+D1");        // 捡不着主键盘分量：只认主键盘
            string demoMain = "ALT+" + KeyToken(Key.D1);   // 假设捡到了主键盘数字：命中
            string demoNum = "ALT+" + KeyToken(Key.NumPad1); // 假设捡到了小键盘：不命中——按要求
            bool ok = table == "ALT+1" && mainDigit == table && demoMain == table && demoNum != table;
            return (ok ? "数字键（只认主键盘）OK" : "★数字键归一异常")
                + "（表里 Alt+1=" + table + "；表里 Alt+D1=" + mainDigit + "；按下主键盘=" + demoMain + "（命中）；按下小键盘=" + demoNum + "（不命中，按你的要求））；"
                + "表里已收到的播放器键位：" + (CountPlayerKeys() > 0 ? CountPlayerKeys() + " 条" : "还没拉到表（正常：启动后才有）");
        }
        catch (Exception e) { return "键名体检异常：" + e.Message; }
    }

    /// <summary>自检用：把快捷键表从服务端拉回来，挑几个关键键位看动作名对不对。</summary>
    public static string SelfTestTable(string baseUrl)
    {
        try
        {
            // Strips trailing slashes so the path never becomes "//api/call"; the request blocks
            // the caller through GetResult, for at most 12 seconds.
            string url = (baseUrl ?? "").TrimEnd('/') + "/api/call";
            using var h = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            using var body = new StringContent(JsonSerializer.Serialize(new Dictionary<string, object?> { ["act"] = "hotkeys", ["client_lite"] = new { } }), System.Text.Encoding.UTF8, "application/json");
            using var resp = h.PostAsync(url, body).GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var root = doc.RootElement;
            // Takes the "data" property when present, otherwise the whole response, and the probes
            // below read _keys after ApplyHotkeys returns.
            ApplyHotkeys(root.TryGetProperty("data", out var d) ? d : doc.RootElement);
            var probe = new[] { "ALT+1", "ALT+2", "ALT+3", "ALT+Z", "ALT+D" };
            var lines = new List<string>();
            foreach (var p in probe)
            {
                string act = "";
                // Takes the first row whose combo equals the probe exactly, showing its action or,
                // failing that, its route.
                foreach (var r in _keys) if (r.Item1 == p) { act = r.Item2.Length > 0 ? r.Item2 : r.Item5; break; }
                lines.Add(p + (act.Length > 0 ? "→" + act : "→★表里没有"));
            }
            return "快捷键表（从服务端拉）：共 " + _keys.Count + " 条；" + string.Join("；", lines);
        }
        catch (Exception e) { return "快捷键表：拉取失败——" + e.Message; }
    }

    /// <summary>找焦点所在格子的作用域（Tag 写成 scope:xxx）。</summary>
    static string ScopeKey()
    {
        try
        {
            // Climbs visual parents from the focused element, so the nearest ancestor tagged
            // "scope:xxx" (Substring(6) drops "scope:") or holding a FormStamp with a non-empty
            // Scope decides the scope.
            for (DependencyObject? o = Keyboard.FocusedElement as DependencyObject; o != null; o = VisualTreeHelper.GetParent(o))
                if (o is FrameworkElement f && f.Tag is string t && t.StartsWith("scope:")) return t.Substring(6);
                else if (o is FrameworkElement { Tag: FormStamp { Scope.Length: > 0 } fs }) return fs.Scope;
        } catch { }
        return "";
    }

    /// <summary>整个软件只有一个入口：所有按键先来这里。
    /// 记日志、查表，命中就执行并标记已处理。</summary>
    public static bool TryHotkey(string page, KeyEventArgs e, Action<string>? say = null)
    {
        // Returns before building a combo while HotkeyCaptureActive is set, leaving the key
        // unhandled.
        if (HotkeyCaptureActive) return false;
        string combo = ComboOf(e);
        try
        {
            // Logs only combos starting with ALT.
            if (combo.StartsWith("ALT"))
                Logs.W("hk", "按键到达：" + combo + "（表里 " + _keys.Count + " 条）");
        }
        catch { }
        // A plain Space stays with text boxes and focused buttons, so typing a space and pressing
        // buttons keep working.
        if (combo == "SPACE" && (InTextBox() || Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase)) return false;
        // With an empty table nothing is handled, not even the Space fallback for players at the
        // end.
        if (_keys.Count == 0) return false;
        string cmb = combo;
        // CTRL combos inside a text box go to the box; ALT combos are still looked up.
        if (InTextBox() && cmb.StartsWith("CTRL")) return false;
        // 查键的三级：①这一格的控件 ②这一格在的页 ③全局。
        string so = ScopeKey();
        // The first match in list order wins, so a control-scoped binding overrides a page or
        // global one; scope "grid" on page "Home" gives "ctrl:grid", "page:home", "global".
        var lookups = new List<string>();
        if (so.Length > 0) lookups.Add("ctrl:" + so);
        if (!string.IsNullOrEmpty(page)) lookups.Add("page:" + page.ToLowerInvariant());
        lookups.Add("global");
        foreach (var lk in lookups)
        if (_keyPages.TryGetValue(lk, out var idx))
            foreach (var i in idx)
            {
                // The tuple fields are: combo, action, parameters, view, route, spoken text, a
                // "once" marker and a flag.
                var (kcombo, act, prm, view, route, say2, once, cap) = _keys[i];
                if (kcombo != cmb) continue;
                // Navigation keys in NAV_KEYS, and empty combos, keep their normal behaviour
                // unless the entry has once == "ctrl" or the flag set.
                if (IsNavOnly(kcombo) && once != "ctrl" && !cap) continue;
                if (kcombo == "SPACE" && act == "@play_pause" && !PlayerFocus.HasAny) continue; // 没有播放器在听：空格让位
                // The key is consumed before the action runs, so an exception inside it still ends
                // in a handled key and a true result.
                e.Handled = true;
                try
                {
                    // Order of precedence: route, then view (only when ViewJump is set), then
                    // local "@" action, then server action, then spoken text.
                    if (route.Length > 0) { Nav.Go(route); return true; }
                    if (view.Length > 0 && ViewJump != null) { ViewJump(view); return true; }
                    if (act.StartsWith("@"))
                    {
                        bool hit = RunLocal(act, prm);
                        try { Logs.W("hk", "命中 " + kcombo + " → " + act + "（本地动作：" + (hit ? "已执行" : "★没人接") + "）"); } catch { }
                        // When no handler answers, Handled is reset and false returned at once;
                        // later scopes in the lookup list are not tried.
                        if (hit) { e.Handled = true; return true; } else { e.Handled = false; return false; }
                    }
                    else if (act.Length > 0)
                    {
                        try { Logs.W("hk", "命中 " + kcombo + " → " + act); } catch { }
                        GoOrRun(act, prm, say); return true;
                    }
                    // An entry carrying only text speaks it through say when given and still
                    // counts as handled.
                    if (say2.Length > 0) say?.Invoke(say2);
                }
                catch { }
                return true;
            }


        // 本地键位补底：表里没有命中时，有播放器在听就让空格切换播放/暂停。
        if (PlayerFocus.HasAny && combo == "SPACE") { e.Handled = true; PlayerFocus.TogglePlay(); return true; }
        return false;
    }

    public static bool HandleGlobalCombo(string combo)
    {
        try
        {
            // Compares the combo exactly, with no normalising, so the caller must build it in
            // ComboOf's format.
            if (string.IsNullOrEmpty(combo) || _keys.Count == 0) return false;
            if (!_keyPages.TryGetValue("global", out var idx)) return false;
            foreach (var i in idx)
            {
                if (!_sysIdx.Contains(i)) continue; // 只有系统级条目进全局钩子
                var o = _keys[i];
                if (o.Item1 != combo || IsNavOnly(o.Item1)) continue;
                // Rows with a route or view are left to TryHotkey inside the window.
                if (o.Item5.Length > 0 || o.Item4.Length > 0) continue; // 带跳转的条目只在本窗口里管，不进全局钩子

                string act = o.Item2, prm = o.Item3;
                bool local = act.StartsWith("@");
                if (!local && act.Length == 0) continue;
                try { Logs.W("hk", "全局钩子命中：" + combo + " → " + act); } catch { }
                var app = Application.Current;
                // BeginInvoke queues the action on the WPF dispatcher and returns at once, so true
                // means queued, not succeeded; without an Application the action runs inline.
                var run = new Action(() => { try { if (local) RunLocal(act, prm); else GoOrRun(act, prm, MainWindow.Announce); } catch { } });
                if (app != null) app.Dispatcher.BeginInvoke(run); else run();
                return true;
            }
        }
        catch { }
        return false;
    }

    static int CountPlayerKeys()
    {
        int n = 0;
        // Counts rows whose action is one of four player actions, compared case-sensitively.
        foreach (var k in _keys) if (k.Item2 == "@player_music" || k.Item2 == "@player_radio" || k.Item2 == "@player_switch" || k.Item2 == "@player_auto") n++;
        return n;
    }

    /// <summary>
    /// An empty combo counts as navigation-only, so blank table rows never fire.
    /// </summary>
    static bool IsNavOnly(string combo) => Array.IndexOf(NAV_KEYS, combo) >= 0 || combo == "";

    public static void UpdateNoticeOnce()
    {
        // Interlocked.Exchange lets only the first call per process start the check; later calls
        // return immediately.
        if (Interlocked.Exchange(ref _updateChecked, 1) == 1) return;
        Task.Run(async () =>
        {
            // 这一次启动只查一次；有更新就弹提示窗。
            // 服务端没回应先有两次机会再放行
            for (int attempt = 0; attempt < 3; attempt++)
                try
                {
                    var info = await FetchUpdateInfoAsync();
                    // The startup path decides on the "prompt" field alone.
                    bool newer = info.TryGetProperty("prompt", out var n) && Truthy(n);
                    UpdateCheckLog("第" + (attempt + 1) + "次：ver=" + AppInfo.Version + " prompt=" + newer + " "
                        + "hasPage=" + (info.ValueKind == JsonValueKind.Object && info.TryGetProperty("ui_page", out _)));
                    if (!newer)
                    {
                        await Task.Delay(1500);
                        // With no prompt, a true result from PatchUpdater ends the loop without
                        // calling StartupGate.MarkUpdateReady; otherwise the gate is marked ready.
                        if (await PatchUpdater.CheckAndApplyAsync())
                            break;
                        StartupGate.MarkUpdateReady(); // 各家程序能说所有权时，主程序行为不变
                        break;
                    }
                    // 通知只回答 prompt/ui_page/ui_rows
                    int wait = 3000;
                    // Reads delay_ms at the top level, else inside ui_page, clamped to 0..60000:
                    // 90000 becomes 60000, -5 becomes 0, and a missing or non-numeric value keeps
                    // 3000.
                    try { if (info.TryGetProperty("delay_ms", out var dl) && dl.ValueKind == JsonValueKind.Number) wait = Math.Max(0, Math.Min(60000, (int)dl.GetDouble())); else if (info.TryGetProperty("ui_page", out var up2) && up2.ValueKind == JsonValueKind.Object && up2.TryGetProperty("delay_ms", out var dl2)) wait = Math.Max(0, Math.Min(60000, (int)dl2.GetDouble())); } catch { }
                    UpdateCheckLog("按服务端要求延迟 " + wait + " 毫秒再弹");
                    if (wait > 0) await Task.Delay(wait);
                    var app = Application.Current;
                    // Without an Application there is nowhere to show the dialog, so the attempt
                    // waits 1.5 s and uses up one of the three tries.
                    if (app is null)
                    {
                        await Task.Delay(1500);
                        continue;
                    }
                    // Speaks "tts" when present, otherwise "say".
                    string say = Str(info, "tts"); if (say.Length == 0) say = Str(info, "say");
                    if (say.Length > 0) MainWindow.Announce(say);
                    // 字段齐全就照更新专用卡片弹；服务端这次没带 ui_page 就走 ui_rows 兜底。
                    if (info.TryGetProperty("ui_page", out var page) && page.ValueKind == JsonValueKind.Object)
                    {
                        await app.Dispatcher.InvokeAsync(() => UpdatePromptDialog.Show(info));
                        UpdateCheckLog("已弹出（更新专用卡片）");
                        break;
                    }
                    string title = Str(info, "prompt_title");
                    var rows = Rows(info);
                    // Empty rows end the check silently, with nothing shown.
                    if (rows.Count == 0) break;
                    await app.Dispatcher.InvokeAsync(() => ShowRowsDialog(title.Length > 0 ? title : "有新版本", rows));
                    UpdateCheckLog("已弹出（来自服务端 rows）");
                    break;
                }
                catch (Exception ex)
                {
                    UpdateCheckLog("出错：" + ex.Message);
                    // After the third failure the gate is still marked ready, as on the no-update
                    // path.
                    if (attempt == 2) StartupGate.MarkUpdateReady();
                    await Task.Delay(1500);
                }
        });
    }

    /// <summary>托盘菜单里的“检查更新手动”。查动作 = update_info，和启动时用的是同一份。
    /// 手动是“玩家自己点的”，所以结果一定要回音：有更新弹提示窗，没更新就说一句。</summary>
    public static async Task CheckUpdateManualAsync(Action<string>? say = null)
    {
        // A second manual check while one is running returns at once without announcing anything.
        if (Interlocked.Exchange(ref _manualChecking, 1) == 1) return;
        UpdateCheckLog("手动检查开始：ver=" + AppInfo.Version);
        MainWindow.Announce("正在检查更新，请稍等");
        // 节流 1.5 秒
        if ((DateTime.Now - _manualCheckedAt).TotalSeconds < 1.5) { Interlocked.Exchange(ref _manualChecking, 0); return; }
        _manualCheckedAt = DateTime.Now;
        try
        {
            var info = await FetchUpdateInfoAsync();
            // Unlike the startup check, this one needs "newer" to be truthy and a non-empty "url".
            bool newer = info.ValueKind == JsonValueKind.Object
                && info.TryGetProperty("newer", out var nw) && Truthy(nw);
            string url = Str(info, "url");
            UpdateCheckLog("手动检查更新：ver=" + AppInfo.Version + " newer=" + newer + " url=" + url);
            if (!newer || url.Length == 0)
            {
                // The server's "say" text, or a default message, goes to the caller's callback
                // when given, otherwise to MainWindow.Announce.
                string done = Str(info, "say"); if (done.Length == 0) done = "已是最新版本";
                if (say != null) say(done); else MainWindow.Announce(done);
                return;
            }
            var app = Application.Current;
            if (app is null) { say?.Invoke("发现新版本，请稍后再试"); return; }
            // 有 ui_page 就走统一的更新专用卡片，没这个字段才落回 rows 兜底。
            if (info.TryGetProperty("ui_page", out var pg) && pg.ValueKind == JsonValueKind.Object)
            {
                // Speaks "tts", else "say", else the title, before opening the dialog.
                string tt = Str(info, "title"), ts = Str(info, "tts"); if (ts.Length == 0) ts = Str(info, "say");
                string line = ts.Length > 0 ? ts : tt;
                if (line.Length > 0) MainWindow.Announce(line);
                await app.Dispatcher.InvokeAsync(() => UpdatePromptDialog.Show(info));
                UpdateCheckLog("手动检查：已弹出（更新专用卡片）");
                return;
            }
            string title = Str(info, "title");
            var rows = Rows(info);
            // Rows are required for the fallback dialog; none means the user is told there is no
            // description.
            if (rows.Count == 0) { say?.Invoke("发现有新版本，但服务器没给说明"); return; }
            await app.Dispatcher.InvokeAsync(() => ShowRowsDialog(title.Length > 0 ? title : "有新版本", rows, say));
            UpdateCheckLog("手动检查：已弹出（rows 兜底）");
        }
        catch (Exception ex) { UpdateCheckLog("手动检查更新出错：" + ex.Message); say?.Invoke("检查更新失败：" + ex.Message); }
        finally { Interlocked.Exchange(ref _manualChecking, 0); }
    }

    /// <summary>查更新的唯一一次服务端提问（update_info）——启动、自动弹窗、手动检查全走这一处；
    /// 调用方自己看超时和异常，这里不兜。</summary>
    internal static async Task<JsonElement> FetchUpdateInfoAsync()
    {
        // The request carries the version, the last applied patch id, the game name and the forum
        // token.
        var body = JsonSerializer.Serialize(new {
            act = "update_info",
            client_lite = new { ver = AppInfo.Version, updaterApplied = PatchCompletion.LatestAppliedId(), player = SessionState.GameName, forum_token = SessionState.ForumToken } });
        var resp = await _updateHttp.PostAsync(ApiClient.GameBase + "/api/call",
            new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        // Clone is needed because the JsonDocument is disposed on return; a response without
        // "data" yields default(JsonElement), whose ValueKind is Undefined.
        return doc.RootElement.TryGetProperty("data", out var d) ? d.Clone() : default;
    }

    /// <summary>更新弹窗为什么不出来的老实话——记一个文件，玩家把文件发回来就能定位。</summary>
    public static void UpdateCheckLog(string line)
    {
        try
        {
            // Creates the data directory if needed and appends a timestamped line; any file error
            // is swallowed so logging never breaks the check.
            string dir = AppPaths.DataDir();
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "update_check.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>通用按钮弹窗。弹出来的按钮本身不依赖快捷键。
    /// 弹窗出现时，Esc 能关；Backspace 在不处于输入框时也能关。</summary>
    public static void ShowRowsDialog(string title, List<RowDef> rows, Action<string>? say = null)
    {
        var body = new StackPanel { Orientation = Orientation.Vertical };
        Sk(body, "dialog_body");
        var t = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap };
        Sk(t, "dialog_title"); try { t.SetResourceReference(TextBlock.ForegroundProperty, "TextFg"); } catch { }
        body.Children.Add(t);
        Button? first = null;
        foreach (var r in rows)
        {
            // A row with no action, payload, view or route becomes plain text; every other row
            // becomes a button.
            if (r.Act.Length == 0 && r.Payload.Length == 0 && r.View.Length == 0 && r.Route.Length == 0)
            {
                var tx = new TextBlock { Text = r.Text, TextWrapping = TextWrapping.Wrap };
                Sk(tx, "dialog_text"); try { tx.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted"); } catch { }
                body.Children.Add(tx);
                continue;
            }
            var b = new Button { Content = r.Text, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, BorderThickness = new Thickness(0) };
            Sk(b, "dialog_button"); try { b.SetResourceReference(Control.BackgroundProperty, "Accent"); } catch { } try { b.SetResourceReference(Control.ForegroundProperty, "OnAccent"); } catch { }
            string act = r.Act, prm = r.Params, payload = r.Payload, view = r.View, route = r.Route;
            // Each click hides the overlay first, then follows the route, the view or the action;
            // a row with a payload only closes the dialog. The locals captured above give each
            // button its own values.
            b.Click += (_, _) => { MainWindow.HideOverlay(); if (route.Length > 0) { Nav.Go(route); return; }
                 if (view.Length > 0 && ViewJump != null) { ViewJump(view); return; }
                 if (payload.Length > 0) return; GoOrRun(act, prm, say); };
            body.Children.Add(b);
            // Remembers the first button so it can take focus once the dialog is shown.
            first ??= b;
        }
        var card = new Border { Child = body, BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Sk(card, "dialog");
        try { card.SetResourceReference(Border.BackgroundProperty, "CardBg"); } catch { }
        try { card.SetResourceReference(Border.BorderBrushProperty, "CardBorder"); } catch { }
        // PreviewKeyDown on the card sees keys before its children; Back inside a text box is left
        // for editing, while Escape always closes.
        card.PreviewKeyDown += (_, e) => { if (e.Key == Key.Back || e.Key == Key.Escape) { if (e.Key == Key.Back && InTextBox()) return; e.Handled = true; MainWindow.HideOverlay(); } };
        MainWindow.ShowOverlay(card, false);
        try { first?.Focus(); } catch { }
    }

    /// <summary>手势绑定：来自服务端数据的 gestures 字段；识别到就执行。</summary>
    public static void ApplyGestures(JsonElement data)
    {
        try
        {
            // The map is replaced only when "gestures" is an object, so a reply without it keeps
            // the old bindings; names are lowercased and "params" is kept as raw JSON text, or ""
            // when not an object.
            if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("gestures", out var g) || g.ValueKind != JsonValueKind.Object) return;
            _ges.Clear();
            foreach (var p in g.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Object)
                    _ges[p.Name.ToLowerInvariant()] = (Str(p.Value, "act"), p.Value.TryGetProperty("params", out var pm) && pm.ValueKind == JsonValueKind.Object ? pm.GetRawText() : "", Str(p.Value, "view"), Str(p.Value, "route"), Str(p.Value, "say"));
        }
        catch { }
    }

    public static bool TryGesture(string kind, Action<string>? say = null)
    {
        // Returns true whenever a binding exists, even if nothing ran; precedence is route, view,
        // action, then spoken text.
        if (_ges.Count == 0) return false;
        if (!_ges.TryGetValue(kind, out var d)) return false;
        try
        {
            if (d.Item4.Length > 0) { Nav.Go(d.Item4); return true; }
            if (d.Item3.Length > 0 && ViewJump != null) { ViewJump(d.Item3); return true; }
            if (d.Item1.Length > 0) { GoOrRun(d.Item1, d.Item2, say); return true; }
            if (d.Item5.Length > 0 && say != null) say(d.Item5);
        }
        catch { }
        return true;
    }
}
