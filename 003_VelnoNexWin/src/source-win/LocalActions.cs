/*
 * Registers the local handlers for server-sent app actions with UiKit.RegisterLocal, binding each
 * action name to a delegate that takes the raw argument string. Num and StrOf each read one number
 * or string key from that string when it is JSON, and fall back to a default or an empty string on
 * missing, wrong-typed or unparsable input, so parse errors never escape into a handler. Reg
 * swallows registration exceptions, so RegisterAll goes on to the next name after one fails.
 * Handlers that can fail report through MainWindow.Announce instead of throwing.
 */
using System.Text.Json;
using System.Windows;

namespace VelnoNex.Win;

/// <summary>
/// 服务器 app 动作的本地执行器：把 UiKit.RegisterLocal 的注册集中在一处。
/// json 参数名按约定：音量 v、步长 step、快进秒数 sec、播放模式 mode；无/坏数据
/// 一律兜底默认值。
/// </summary>
public static class LocalActions
{
    private static void Reg(string name, Action<string> fn)
    {
        // Any exception from UiKit.RegisterLocal is dropped here, so one bad registration does not
        // abort the remaining Reg calls in RegisterAll.
        try { UiKit.RegisterLocal(name, fn); } catch { }
    }

    /// <summary>
    /// Returns dft unless args parses as JSON whose root holds key as a JSON number. For example,
    /// {"sec":10} with key sec gives 10, while {"sec":"10"}, plain text or a blank string gives
    /// dft. A root that is not an object throws inside TryGetProperty, and that is caught the same
    /// way.
    /// </summary>
    private static double Num(string args, string key, double dft)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(args)) return dft;
            using var d = JsonDocument.Parse(args);
            if (d.RootElement.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number)
                return e.GetDouble();
        }
        catch { }
        return dft;
    }

    /// <summary>取 json 里一个字符串键；没有或坏数据返回空串。</summary>
    private static string StrOf(string args, string key)
    {
        // A string-typed key is required: {"mode":3} yields "" just as a missing key or invalid
        // JSON does.
        try
        {
            if (string.IsNullOrWhiteSpace(args)) return "";
            using var d = JsonDocument.Parse(args);
            if (d.RootElement.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String)
                return e.GetString() ?? "";
        }
        catch { }
        return "";
    }

    public static void RegisterAll()
    {
        // —— 播放控制 ——
        Reg("play_pause", _ => PlayerFocus.TogglePlay());
        Reg("play_stop", _ => PlayerFocus.StopCurrent());
        Reg("play_restart", _ => PlayerFocus.RestartCurrent());
        // Math.Abs makes the direction depend only on the action name. Both {"sec":10} and
        // {"sec":-10} seek forward by 10, and seek_back negates the value. With no sec key, the
        // seek is 5 seconds either way.
        Reg("seek_fwd", a => PlayerFocus.SeekCurrent(Math.Abs(Num(a, "sec", 5))));
        Reg("seek_back", a => PlayerFocus.SeekCurrent(-Math.Abs(Num(a, "sec", 5))));
        // The volume step gets the same sign rule as seeking, with 0.05 as the step when no
        // numeric step key is given.
        Reg("vol_up", a => PlayerFocus.VolumeDelta(Math.Abs(Num(a, "step", 0.05))));
        Reg("vol_down", a => PlayerFocus.VolumeDelta(-Math.Abs(Num(a, "step", 0.05))));
        // When v is absent or not a number, -1 is passed through unchanged. Its meaning is left to
        // VolumeSet.
        Reg("vol_set", a => PlayerFocus.VolumeSet(Num(a, "v", -1)));
        Reg("vol_mute", _ => PlayerFocus.ToggleMute());
        Reg("say_now_playing", _ => MainWindow.Announce(PlayerFocus.StatusText()));
        Reg("play_next", _ => PlayMode.Next());
        Reg("play_prev", _ => PlayMode.Prev());
        Reg("play_mode", _ => MainWindow.Announce(PlayMode.Cycle()));
        Reg("play_mode_set", a => MainWindow.Announce(PlayMode.Set(StrOf(a, "mode"))));
        Reg("player_cur", a => PlayerFocus.SwitchTo(PlayerFocus.WhoFrom(a)));
        Reg("player_go", _ => PlayerFocus.GoCurrent());
        Reg("player_set", _ => PlayerFocus.SetCurrent());
        Reg("player_music", _ => PlayerFocus.SwitchTo("music"));
        Reg("player_radio", _ => PlayerFocus.SwitchTo("radio"));
        // Picks Radio only when Current is Music; any other value of Current, including one that
        // is neither, switches to Music.
        Reg("player_switch", _ => PlayerFocus.SwitchTo(PlayerFocus.Current == PlayerFocus.Music ? PlayerFocus.Radio : PlayerFocus.Music));
        Reg("ducking", _ => Ducking.Toggle());

        // —— 系统 ——
        Reg("check_patch", _ => PatchUpdater.CheckManualAsync(MainWindow.Announce));
        Reg("check_update", _ => UiKit.CheckUpdateManualAsync(MainWindow.Announce));
        Reg("exit", _ => MainWindow.RequestExit());
        Reg("self_test", _ => Task.Run(() =>   // 自检报告：各部分的自检一项一行，记进日志再念出来（要连服务端的几项会等一会）
        {
            // The parts are joined one per line in this order. LocalTts.SelfTest(true) is the
            // quiet form, which reports the worker's state without speaking or starting it.
            var report = string.Join("\n", UiKit.DebugTableSummary, UiKit.SelfTestKeys(), UiKit.SelfTestTable(ApiClient.GameBase),
                LocalTts.SelfTest(true), ScreenReader.SelfTest(true), AudioCfg.SelfTest(ApiClient.GameBase), PlayMode.SelfTest(),
                PlayerFocus.SelfTest(), Ducking.SelfTest(), ScriptSources.SelfTest(), MusicCache.Stats());
            Logs.W("selftest", report);
            MainWindow.Announce(report);
        }));

        // —— 打开本机 app ——
        Reg("open_local_app", p => InstalledAppLocator.Open(p));

        // —— 复制文字 + 打开页面 ——
        Reg("copy", p =>
        {
            var text = StrOf(p, "text");
            // An empty or missing text key makes copy a no-op, with no announcement.
            if (text.Length == 0) return;
            try
            {
                Clipboard.SetText(text);
                var say = StrOf(p, "say");
                // The optional say key replaces the default confirmation phrase. Clipboard.SetText
                // failures land in the catch and announce a failure instead.
                MainWindow.Announce(say.Length > 0 ? say : "已复制");
            }
            catch { MainWindow.Announce("复制失败"); }
        });
        Reg("open_browser", p =>
        {
            var url = StrOf(p, "url");
            if (url.Length == 0 && Uri.IsWellFormedUriString(p, UriKind.Absolute)) url = p;   // 也认直接给的网址（Md 链接、「用浏览器打开」按钮）
            // When there is neither a url key nor a bare absolute URI, the action does nothing.
            if (url.Length == 0) return;
            try
            {
                // Only absolute http or https URIs are launched. A mailto: or file: string, for
                // example, is announced as a failure instead.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    MainWindow.Announce("打开失败");
                    return;
                }
                // UseShellExecute hands the URL to the shell, which opens it with the default
                // handler for that scheme.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                var say = StrOf(p, "say");
                if (say.Length > 0) MainWindow.Announce(say);
            }
            catch { MainWindow.Announce("打开失败"); }
        });
    }
}
