/*
 * Turns JSON specs from the backend into WPF UI: an audio player overlay, standalone sub-windows,
 * a bottom pick menu and the main window's top menu bar. RunAct is the hub that ties these
 * together. It calls ApiClient.Call and speaks any "text" in the reply. It then hands the same
 * reply to ApplyExtras, ApplyWindow, ApplyVideo, ApplyMenu, ApplyTopBar, ApplyOpen (or
 * UpdateDownloader) and ApplyPack, in that order. Top bar updates share two static strings:
 * _topBarSignature lets identical specs be skipped, and _pendingTopBarJson holds a spec deferred
 * while a menu is open until FlushPendingTopBar replays it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WpfApp = System.Windows.Application;   // 项目同时引用 WinForms —— 裸 Application/Button/Control 会报 CS0104 歧义
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;

namespace VelnoNex.Win;

public static partial class UiKit
{
    /// <summary>
    /// Names starting with "http" pass through unchanged. Any other name is tried as base/dir/name,
    /// then base/数据/dir/name, then as given (File.Exists resolves a relative path against the
    /// current directory). The first path that exists is returned, or "" if none does. An empty dir
    /// means "video", so ("", "a.mp3") first checks base\video\a.mp3.
    /// </summary>
    public static string MediaSrc(string dir, string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        if (name.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return name;
        if (string.IsNullOrEmpty(dir)) dir = "video";
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        foreach (var p in new[]
        {
            Path.Combine(baseDir, dir, name), Path.Combine(baseDir, "数据", dir, name), name
        })
            if (File.Exists(p)) return p;
        return "";
    }

    /// <summary>
    /// Builds the audio overlay from a media spec; anything judged to be video goes to
    /// VideoPlay.Show instead. The player state lives in captured locals (ticking, lastSub, subsOn,
    /// mediaClosed, full, pip), which the buttons, the slider and the 300 ms timer all read and
    /// write.
    /// </summary>
    public static void MediaOverlay(JsonElement v, Action<string> say = null)
    {
        string file = Str(v, "file");
        string url = Str(v, "url");
        string title = Str(v, "title");
        // A key counts as set only when v is an object and the property is truthy, so a missing
        // key reads as false.
        bool Flag(string key) => v.ValueKind == JsonValueKind.Object && v.TryGetProperty(key, out JsonElement x) && Truthy(x);
        bool autoplay = Flag("autoplay");
        bool loop = Flag("loop");
        // If subs_on is absent, subtitles start shown; only an explicit falsy value turns them
        // off.
        bool subsOn = !v.TryGetProperty("subs_on", out JsonElement subsOnEl) || Truthy(subsOnEl);
        double dftRate = 1.0;
        // A non-number rate is ignored; the rate is applied later in MediaOpened, and only when it
        // is positive and differs from 1.0.
        if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("rate", out JsonElement rateEl) && rateEl.ValueKind == JsonValueKind.Number) dftRate = rateEl.GetDouble();
        string dir = Str(v, "dir");
        string Find(string name) => MediaSrc(dir, name);
        // url takes priority over file, and both go through MediaSrc with the same dir.
        string found = Find(url.Length > 0 ? url : file);
        // When nothing can be found, the missing dir/name is reported through say and no UI is
        // built.
        if (found.Length == 0) { say?.Invoke("没找到文件：" + dir + "/" + (file.Length > 0 ? file : url)); return; }
        bool stream = found.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
            (found.Contains(".m3u8") || found.StartsWith("rtmp", StringComparison.OrdinalIgnoreCase));
        // kind=audio/video 胜过看文件名猜
        string kind = Str(v, "kind").Trim().ToLowerInvariant();
        bool looksAudio = found.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || found.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
            || found.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) || found.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase);
        // An explicit kind beats the extension: kind "video" sends even an .mp3 to VideoPlay. An
        // empty or unknown kind falls back to the extension test, so "x.ogg" counts as audio.
        bool isAudio = kind == "audio" || (kind != "video" && looksAudio);
        // 视频交给 VideoPlay，这里只放音频
        if (!isAudio) { VideoPlay.Show(v, say); return; }
        // With Manual load and unload behaviors nothing plays until Play() is called, either by
        // autoplay in MediaOpened or by a button.
        var me = new MediaElement
        {
            Source = new Uri(found, UriKind.Absolute), LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual, Stretch = System.Windows.Media.Stretch.Uniform, Volume = 0.8
        };
        var frame = new Border();
        int vidH = Style("media_video", "height", 0);
        // Audio has nothing to show, so the element takes no space and is hidden.
        if (isAudio) { me.Height = 0; me.Visibility = Visibility.Collapsed; }
        else if (vidH > 0) me.Height = vidH;
        AutomationProperties.SetName(me, title.Length > 0 ? title : UiT("media", "媒体"));
        // 音效响起时把媒体声压低
        double userVol = 0.8; bool mediaClosed = false;
        // 闪避在后台线程里问（还攥着它的锁），音量得回界面线程读写；读的那一下限时，界面线程正等那把锁时不会卡死
        Ducking.Attach(() => !mediaClosed && me.Dispatcher.Invoke(() => me.Volume > 0, DispatcherPriority.Send, CancellationToken.None, TimeSpan.FromMilliseconds(200)),
            level => { if (!mediaClosed) me.Dispatcher.InvokeAsync(() => me.Volume = userVol * level); },
            () => !mediaClosed);
        Ducking.Start();
        var time = new TextBlock { Text = "0:00 / 0:00" };
        Sk(time, "media_time");
        AutomationProperties.SetName(time, UiT("progress", "播放进度"));
        AutomationProperties.SetLiveSetting(time, AutomationLiveSetting.Off);  // 不让系统抢念，App 自己念
        // The slider holds a 0–1 fraction of the duration, not seconds.
        var bar = new Slider { Minimum = 0, Maximum = 1, Value = 0 };
        Sk(bar, "media_bar");
        AutomationProperties.SetName(bar, UiT("progress_hint", "播放进度条，左右箭头可调"));
        bool ticking = false;
        // ticking is true while the timer writes bar.Value, so only user moves cause a seek. For
        // example, 0.5 on a 200 s track seeks to 100 s. Nothing happens before the duration is
        // known.
        bar.ValueChanged += (_, _) => {
            if (ticking || !me.NaturalDuration.HasTimeSpan) return;
            double total = me.NaturalDuration.TimeSpan.TotalSeconds;
            if (total > 0) me.Position = TimeSpan.FromSeconds(bar.Value * total);
        };
        // Subtitle cues are stored as (start seconds, text). Inline "subs" entries with a missing
        // t start at 0, and entries with empty text are dropped.
        var subs = new System.Collections.Generic.List<(double t, string text)>();
        if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("subs", out JsonElement subsEl) && subsEl.ValueKind == JsonValueKind.Array)
            foreach (var sb in subsEl.EnumerateArray())
            {
                double t = 0; if (sb.TryGetProperty("t", out JsonElement tEl) && tEl.ValueKind == JsonValueKind.Number) t = tEl.GetDouble();
                string sbText = Str(sb, "text");
                if (sbText.Length > 0) subs.Add((t, sbText));
            }
        string subFile = Str(v, "sub_file");            // 外挂 .srt 字幕：播到哪句显示哪句（要求字幕开关开着）
        if (subFile.Length > 0)
        {
            string sf = Find(subFile);
            if (sf.Length > 0)
                try
                {
                    var lines = File.ReadAllLines(sf, System.Text.Encoding.UTF8);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string ln = lines[i];
                        // Any line containing "-->" is taken as a cue timing line. "00:01:02,500
                        // --> …" becomes "00:01:02.500", which splits into three parts: 0×3600 +
                        // 1×60 + 2.5 = 62.5 s. With other than three parts, or unparsable seconds,
                        // t stays 0.
                        int arrow = ln.IndexOf("-->", StringComparison.Ordinal);
                        if (arrow < 0) continue;
                        var ts = ln[..arrow].Trim().Replace(',', '.').Split(':');
                        double t = 0; if (ts.Length == 3 && double.TryParse(ts[2], out double sec)) t = int.Parse(ts[0]) * 3600 + int.Parse(ts[1]) * 60 + sec;
                        var text = new System.Text.StringBuilder();
                        // The text lines after the timing line, up to the first blank line, are
                        // joined with no separator; a cue with no text is skipped.
                        for (int j = i + 1; j < lines.Length && lines[j].Trim().Length > 0; j++) text.Append(lines[j]);
                        if (text.Length > 0) subs.Add((t, text.ToString()));
                    }
                    // The timer's scan stops at the first cue later than the position, so it
                    // relies on ascending start times.
                    subs.Sort((x, y) => x.t.CompareTo(y.t));
                }
                catch { }
        }
        var subText = new TextBlock { Text = "", TextWrapping = TextWrapping.Wrap };
        Sk(subText, "media_sub");
        // Index of the cue now shown, or -1 for none; the timer rewrites subText only when this
        // changes.
        int lastSub = -1;
        var btns = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        bool full = false, pip = false;
        // MediaBtn may return null, in which case no button is added.
        void Btn(string t, string hint, Action act) { var b = MediaBtn(t, hint, act); if (b != null) btns.Children.Add(b); }
        Btn(UiT("play", "播放"), UiT("play", "播放"), () => me.Play()); Btn(UiT("pause", "暂停"), UiT("pause", "暂停"), () => me.Pause());
        Btn(UiT("replay", "重播"), UiT("replay", "从头重播"), () => { me.Position = TimeSpan.Zero; me.Play(); });
        // Rewinding 15 s clamps at zero.
        Btn(UiT("back15", "退15秒"), UiT("back15", "快退十五秒"), () => { me.Position -= TimeSpan.FromSeconds(15); if (me.Position < TimeSpan.Zero) me.Position = TimeSpan.Zero; });
        Btn(UiT("fwd15", "进15秒"), UiT("fwd15", "快进十五秒"), () => me.Position += TimeSpan.FromSeconds(15));
        Btn(UiT("fwd60", "进1分"), UiT("fwd60", "快进一分钟"), () => me.Position += TimeSpan.FromSeconds(60));
        // Speed halves down to a floor of 0.25 and doubles up to a cap of 3.0: 1 → 2 → 3 → 3, and
        // 1 → 0.5 → 0.25.
        Btn(UiT("slow", "慢放"), UiT("slow", "慢放一半"), () => me.SpeedRatio = Math.Max(0.25, me.SpeedRatio * 0.5));
        Btn(UiT("fast", "快放"), UiT("fast", "加快一倍"), () => me.SpeedRatio = Math.Min(3.0, me.SpeedRatio * 2.0));   // 上限 3 倍
        // Volume moves in steps of 0.1, clamped to 0–1.
        Btn("音量−", UiT("vol_down", "音量减小"), () => me.Volume = Math.Max(0, me.Volume - 0.1));
        Btn("音量+", UiT("vol_up", "音量加大"), () => me.Volume = Math.Min(1, me.Volume + 0.1));
        // Does nothing until the duration is known and works in whole seconds: 125 s is read as 2
        // 分 5 秒.
        Btn(UiT("report", "报进度"), UiT("report", "播报当前进度"), () => { if (!me.NaturalDuration.HasTimeSpan) return; int pos = (int)me.Position.TotalSeconds, total = (int)me.NaturalDuration.TimeSpan.TotalSeconds; say?.Invoke($"进度 {pos / 60} 分 {pos % 60} 秒，共 {total / 60} 分 {total % 60} 秒"); });
        // This toggles only the element's stretch between Fill and Uniform; the window itself is
        // unchanged.
        Btn(UiT("fullscreen", "全屏"), UiT("fullscreen", "全屏/还原"), () => { full = !full; me.Stretch = full ? System.Windows.Media.Stretch.Fill : System.Windows.Media.Stretch.Uniform; });
        // 小窗：主窗口缩成贴在屏幕右下角的置顶小窗，再按一次还原
        Btn(UiT("pip", "小窗"), UiT("pip", "画中画小窗"), () => {
            pip = !pip;
            // pip flips even when there is no main window, in which case nothing else happens.
            if (WpfApp.Current?.MainWindow is not Window m) return;
            m.Topmost = pip;
            if (pip)
            {
                m.WindowState = WindowState.Normal;
                m.Width = 340; m.Height = 200;
                // The window becomes 340×200 and sits 16 px in from the work area's right and
                // bottom edges.
                m.Left = SystemParameters.WorkArea.Right - m.Width - 16;   // 贴右下
                m.Top = SystemParameters.WorkArea.Bottom - m.Height - 16;
                say?.Invoke(UiT("media_pip_on", "小窗"));
            }
            else
            {
                // Turning the small window off maximizes the main window rather than restoring its
                // earlier size.
                m.WindowState = WindowState.Maximized;
            }
        });
        // The label is fixed from subsOn at creation. Toggling clears the shown line and resets
        // lastSub, so the next tick redisplays the current cue under the new setting.
        Btn(UiT("subtitle", "字幕") + (subsOn ? "关" : "开"), "字幕开关", () => { subsOn = !subsOn; lastSub = -1; subText.Text = ""; });
        // mediaClosed is set first so the ducking callbacks stop before the element is stopped and
        // the overlay hidden.
        Btn("关闭", "关闭", () => { mediaClosed = true; me.Stop(); MainWindow.HideOverlay(); });
        // Each "buttons" entry with text becomes a jump to "value" seconds; a missing or zero
        // value makes the button do nothing.
        if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("buttons", out JsonElement btsEl) && btsEl.ValueKind == JsonValueKind.Array)
            foreach (var bt in btsEl.EnumerateArray())
            {
                string t = Str(bt, "text"); if (t.Length == 0) continue;
                string act = Str(bt, "act");
                double val = Num(bt, "value", 0);
                Btn(t, t, () => { if (val != 0) me.Position = TimeSpan.FromSeconds(val); });
            }

        var panel = new StackPanel();
        Sk(panel, "media_panel");
        if (title.Length > 0) { var t = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap }; Sk(t, "media_title"); panel.Children.Add(t); }
        // The warning is shown above the player, and the player is still added after it.
        if (stream) { var warn = new TextBlock { Text = "这是直播流（HLS/RTMP），自带播放器放不了 —— 要播直播得再加一次播放器组件", TextWrapping = TextWrapping.Wrap }; Sk(warn, "media_warn"); panel.Children.Add(warn); }
        panel.Children.Add(me);
        panel.Children.Add(time);
        panel.Children.Add(bar);
        panel.Children.Add(subText);
        panel.Children.Add(btns);
        frame.BorderThickness = new Thickness(1);
        frame.Child = panel;
        Sk(frame, "media_frame");
        Style(frame, v);
        Style(panel, v);
        MainWindow.ShowOverlay(frame, false);

        // Every 300 ms the slider, the time label and the subtitle line are synced. For example,
        // 75.4 s of 200 s shows "1:15 / 3:20".
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        timer.Tick += (_, _) => {
            // Loaded 是异步的 —— 开场几百毫秒 Duration 还没拿到会抛 InvalidOperation。
            if (!me.NaturalDuration.HasTimeSpan) return;
            try
            {
                double pos = me.Position.TotalSeconds, total = me.NaturalDuration.TimeSpan.TotalSeconds;
                ticking = true; if (total > 0) bar.Value = pos / total; ticking = false;
                time.Text = $"{(int)pos / 60}:{(int)pos % 60:D2} / {(int)total / 60}:{(int)total % 60:D2}";
                int cur = -1;
                // Picks the last cue whose start is at or before the position: with cues at 0, 5
                // and 10 s and pos 7, cur is 1.
                for (int i = 0; i < subs.Count; i++) if (pos >= subs[i].t) cur = i; else break;
                // With subtitles off, the index is still tracked but the text shown is empty.
                if (cur != lastSub) { lastSub = cur; subText.Text = subsOn && cur >= 0 ? subs[cur].text : ""; }
            }
            catch { }
        };
        timer.Start();
        // Both unloading the frame and the overlay cleanup stop playback and the timer; only the
        // cleanup also sets mediaClosed.
        frame.Unloaded += (_, _) => { me.Stop(); timer.Stop(); };
        SetOverlayCleanup(() => { mediaClosed = true; timer.Stop(); me.Stop(); });
        // On open: autoplay starts playback, loop seeks to zero and plays again at each end, and a
        // non-default rate is applied.
        me.MediaOpened += (_, _) => { if (autoplay) me.Play(); if (loop) { me.MediaEnded += (_, _) => { me.Position = TimeSpan.Zero; me.Play(); }; } if (dftRate > 0 && Math.Abs(dftRate - 1.0) > 0.001) me.SpeedRatio = dftRate; };
        // Load failures are reported through say with the exception message, when there is one.
        me.MediaFailed += (_, e) => say?.Invoke(UiT("media_fail", "这个文件播不开：") + e.ErrorException?.Message);
    }

    /// <summary>
    /// The first matching key wins: "media", then "video" (both go to MediaOverlay, which still
    /// hands non-audio to VideoPlay), then "video_local". Data that is not an object is ignored.
    /// </summary>
    public static void ApplyVideo(JsonElement data, Action<string> say = null)
    {
        if (data.ValueKind != JsonValueKind.Object) return;
        if (data.TryGetProperty("media", out var med) && med.ValueKind == JsonValueKind.Object) { MediaOverlay(med, say); return; }
        if (data.TryGetProperty("video", out var vid) && vid.ValueKind == JsonValueKind.Object) { MediaOverlay(vid, say); return; }
        if (data.TryGetProperty("video_local", out var loc) && loc.ValueKind == JsonValueKind.Object) VideoLocal.Play(loc, say);
    }

    // ───────────── 独立小窗口 ─────────────
    public static void SubWindow(JsonElement w, Action<string> say = null)
    {
        // Opens a separate, non-taskbar window with a text body, a host for row buttons and a
        // close button. The size defaults to 460×320, with a minimum of 220×160. resizable and
        // topmost are off unless set truthy.
        if (w.ValueKind != JsonValueKind.Object) return;
        string title = Str(w, "title");
        var win = new Window
        {
            Title = title.Length > 0 ? title : "窗口",
            Width = Math.Max(220, Num(w, "width", 460)), Height = Math.Max(160, Num(w, "height", 320)),
            ResizeMode = Truthy(Get(w, "resizable")) ? ResizeMode.CanResize : ResizeMode.NoResize,
            Topmost = Truthy(Get(w, "topmost")), ShowInTaskbar = false
        };
        // The window centers on its owner when centered is truthy, or when neither x nor y is
        // given. If only one of x or y is given, the missing one defaults to 100.
        if (Truthy(Get(w, "centered"))) win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        else if (w.TryGetProperty("x", out _) || w.TryGetProperty("y", out _))
        { win.WindowStartupLocation = WindowStartupLocation.Manual; win.Left = Num(w, "x", 100); win.Top = Num(w, "y", 100); }
        else win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel();
        Sk(panel, "subwindow");
        var body = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Sk(body, "subwindow_text");
        var rowHost = new StackPanel();
        panel.Children.Add(body);
        panel.Children.Add(rowHost);
        var closeBtn = new Button { Content = Str(w, "close_label").Length > 0 ? Str(w, "close_label") : UiT("close", "关闭") };
        Sk(closeBtn, "subwindow_button");
        AutomationProperties.SetName(closeBtn, "关闭窗口");
        closeBtn.Click += (_, _) => win.Close();
        panel.Children.Add(closeBtn);
        win.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        new SubWindowScope { win = win, body = body, rowHost = rowHost, say = say }.Render(w);   // 正文 + 一排行按钮；点行按钮把动作交后端，回来的料重画本窗
        // Escape closes the window when esc_closes is truthy or absent; only an explicit falsy
        // value disables it.
        if (Truthy(Get(w, "esc_closes")) || !w.TryGetProperty("esc_closes", out _))
            win.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) win.Close();
            };
        // The owner is set only when a main window exists, and any failure to set it is ignored.
        if (WpfApp.Current?.MainWindow is { } owner2) try { win.Owner = owner2; } catch { }
        Style(win, w);
        // ShowDialog blocks until the window closes, so for a modal window the announcement below
        // comes only after it is closed.
        if (Truthy(Get(w, "modal"))) win.ShowDialog();
        else win.Show();
        say?.Invoke(title.Length > 0 ? "窗口：" + title : "窗口已打开");
    }
    /// <summary>
    /// Returns the default (Undefined) element when e is not an object or the key is missing, which
    /// the callers pass to Truthy.
    /// </summary>
    static JsonElement Get(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) ? v : default;
    public static void ApplyWindow(JsonElement data, Action<string> say = null)
    {
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("window", out var w) && w.ValueKind == JsonValueKind.Object) SubWindow(w, say);
    }

    /// <summary>
    /// Items without text are skipped. Each kept item records act, params as raw JSON ("" when
    /// absent or not an object), sfx, voice, view and its whole raw JSON. Row ids are the item's
    /// position in spec as strings ("0", "1", …), which PickScope.OnPick maps back to an entry.
    /// </summary>
    public static void Menu(JsonElement m, Action<string> say = null, Action<string> onPickJson = null, Func<string, System.Threading.Tasks.Task> afterPick = null)
    {
        if (m.ValueKind != JsonValueKind.Object) return;
        if (!m.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return;
        var spec = new System.Collections.Generic.List<(string text, string act, string paramsJson, string sfx, string voice, string view, string rawJson)>();
        foreach (var it in items.EnumerateArray())
        {
            string t = Str(it, "text"); if (t.Length == 0) continue;
            spec.Add((t, Str(it, "act"), it.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object ? p.GetRawText() : "",
                Str(it, "sfx"), Str(it, "voice"), Str(it, "view"), it.GetRawText()));
        }
        // When no item has text, no menu is shown.
        if (spec.Count == 0) return;
        string title = Str(m, "title");
        var rows = new System.Collections.Generic.List<(string Id, string Label)>();
        for (int i = 0; i < spec.Count; i++) rows.Add((i.ToString(), spec[i].text));
        BottomMenuControl.Show(title.Length > 0 ? title : "选择", rows, new PickScope { spec = spec, onPickJson = onPickJson, say = say, afterPick = afterPick }.OnPick, null);
    }

    /// <summary>
    /// Only sets HidePageWhileOverlay. An "overlay" object is checked before "ui_page"; an overlay
    /// without hide_page changes nothing. Every exception is swallowed.
    /// </summary>
    public static void ApplyOverlay(JsonElement data)
    {
        try
        {
            if (data.ValueKind != JsonValueKind.Object) return;
            JsonElement overlay = default;
            if (data.TryGetProperty("overlay", out var ov) && ov.ValueKind == JsonValueKind.Object) overlay = ov;
            else if (data.TryGetProperty("ui_page", out var page) && page.ValueKind == JsonValueKind.Object && page.TryGetProperty("hide_page", out var pageHide))
            {
                MainWindow.HidePageWhileOverlay = Truthy(pageHide);
                return;
            }
            if (overlay.ValueKind == JsonValueKind.Object && overlay.TryGetProperty("hide_page", out var hide)) MainWindow.HidePageWhileOverlay = Truthy(hide);
        }
        catch { }
    }

    public static void ApplyMenu(JsonElement data, Action<string> say = null, Func<string, System.Threading.Tasks.Task> afterPick = null)
    {
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("menu", out var m) && m.ValueKind == JsonValueKind.Object) Menu(m, say, null, afterPick);
    }

    /// <summary>
    /// The serialized spec acts as the signature. On a suppressed page the bar is hidden and the
    /// spec is kept as pending. An unchanged spec is skipped. While a menu is open the spec is
    /// deferred, because rebuilding would remove the items the user is in.
    /// </summary>
    public static void TopBar(JsonElement spec, Action<string> say = null)
    {
        var win = WpfApp.Current?.MainWindow as MainWindow;
        if (win?.TopMenuHost == null) return;
        string sig = JsonSerializer.Serialize(spec);
        if (win.SuppressTopMenuForCurrentPage)
        {
            // 当前页不显示顶栏：先隐藏，但记住待显示的内容
            win.TopMenuHost.Visibility = Visibility.Collapsed; _pendingTopBarJson = sig;
            return;
        }
        if (sig == _topBarSignature) return;                 // 内容没变 → 跳过，顶栏停留在原位
        // The log line is written only when the pending spec actually changes, so repeated
        // identical pushes stay quiet.
        if (TopBarIsOpen()) { if (_pendingTopBarJson != sig) { _pendingTopBarJson = sig; try { Logs.W("menu", "顶部菜单内容变化，但菜单正打开 → 延后更新"); } catch { } } return; }   // 还开着就推迟 —— 否则子项全没了
        ApplyTopBarNow(win, spec, say, sig);
    }
    /// <summary>
    /// Rebuilds every item from scratch and hides the bar when no item survives. It then records
    /// the signature and clears pending. On the first build that has items, focus moves to the
    /// page.
    /// </summary>
    static void ApplyTopBarNow(MainWindow win, JsonElement spec, Action<string> say, string signature)
    {
        var itemStyle = win.TopMenuHost.TryFindResource("ThemeMenuItemStyle") as Style;
        bool firstBuild = win.TopMenuHost.Items.Count == 0;
        win.TopMenuHost.Items.Clear();
        int n = 0;
        if (spec.ValueKind == JsonValueKind.Object && spec.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var it in arr.EnumerateArray())
            {
                var mi = MenuNode(it, say, true, itemStyle); if (mi == null) continue;
                win.TopMenuHost.Items.Add(mi); n++;
            }
        win.TopMenuHost.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        _topBarSignature = signature; _pendingTopBarJson = "";
        try { Logs.W("menu", "顶部菜单已更新，项目=" + n); } catch { }
        if (firstBuild && n > 0) win.FocusPageIfFocusNotInPage();
    }
    /// <summary>
    /// A depth-first search that is true if this item or any nested item has its submenu open.
    /// </summary>
    static bool HasOpenSubmenu(MenuItem item)
    {
        if (item.IsSubmenuOpen) return true;
        foreach (var child in item.Items)
            if (child is MenuItem mi && HasOpenSubmenu(mi)) return true;
        return false;
    }

    /// <summary>
    /// A menu opened with the mouse leaves keyboard focus elsewhere, so open submenus are checked
    /// as well as focus.
    /// </summary>
    public static bool TopBarIsOpen()
    {
        var win = WpfApp.Current?.MainWindow as MainWindow;
        if (win?.TopMenuHost == null) return false;
        if (win.TopMenuHost.IsKeyboardFocusWithin) return true;
        // 鼠标点开时焦点不在菜单上 —— 还得看有没有子菜单开着
        foreach (var item in win.TopMenuHost.Items)
            if (item is MenuItem mi && HasOpenSubmenu(mi)) return true;
        return false;
    }

    // 顶栏刷新被挂起后，等菜单一关就把最后一份采纳回来
    public static void FlushPendingTopBar()
    {
        // The pending spec is cleared before TopBar runs, so TopBar can store it again if the page
        // is still suppressed. A parse failure drops the pending spec and logs it.
        if (_pendingTopBarJson.Length == 0 || TopBarIsOpen()) return;
        try { using var doc = JsonDocument.Parse(_pendingTopBarJson); _pendingTopBarJson = ""; TopBar(doc.RootElement, MainWindow.Announce); }
        catch (Exception ex) { _pendingTopBarJson = ""; try { Logs.Err("FlushPendingTopBar", ex, false); } catch { } }
    }

    // 把面板 spec 里的一个菜单项变成 MenuItem：有 items 就是子菜单（递归，任意深度）
    static MenuItem MenuNode(JsonElement it, Action<string> say, bool topLevel, Style style)
    {
        // Returns null for an item without text, and for a submenu whose children all come back
        // null, so empty branches disappear all the way up. Top-level items use the PageBg
        // background and nested items use CardBg.
        string t = Str(it, "text"); if (t.Length == 0) return null;
        var mi = new MenuItem { Header = t };
        if (style != null) mi.Style = style;
        AutomationProperties.SetName(mi, t);
        mi.SetResourceReference(Control.ForegroundProperty, "TextFg");
        mi.SetResourceReference(Control.BackgroundProperty, topLevel ? "PageBg" : "CardBg");
        if (it.TryGetProperty("items", out var sub) && sub.ValueKind == JsonValueKind.Array)
        {
            int n = 0;
            foreach (var c in sub.EnumerateArray()) { var ci = MenuNode(c, say, false, style); if (ci == null) continue; mi.Items.Add(ci); n++; }
            return n > 0 ? mi : null;
        }
        string act = Str(it, "act"), route = Str(it, "route");
        string prm = it.TryGetProperty("params", out var ap) && ap.ValueKind == JsonValueKind.Object ? ap.GetRawText() : "";
        // A route navigates, closing any open overlay first. An act starting with "@" is tried
        // locally and falls through to the backend when RunLocal returns false. An empty act makes
        // RunAct return at once.
        mi.Click += async (_, _) => {
            // 有 route 就用 route 切换；否则先试本地操作，再交后端跑 act
            if (route.Length > 0)
            {
                if (MainWindow.OverlayOpen) MainWindow.HideOverlay();
                if (!Nav.GoTopMenu(route)) say?.Invoke("这个入口暂时打不开");
            }
            else if (act.StartsWith("@") && RunLocal(act, prm)) { /* 本地操作 */ }
            else await RunAct(act, prm, say);
        };
        return mi;
    }
    /// <summary>
    /// Empty input gives null. String values are kept as plain strings and every other kind as raw
    /// JSON text, so {"id":5,"n":"a"} gives id="5" and n="a".
    /// </summary>
    public static object ArgsOf(string paramsJson)
    {
        if (string.IsNullOrEmpty(paramsJson)) return null;
        var dict = new System.Collections.Generic.Dictionary<string, object>();
        using var d = JsonDocument.Parse(paramsJson);
        foreach (var p in d.RootElement.EnumerateObject())
            dict[p.Name] = p.Value.ValueKind != JsonValueKind.String ? p.Value.GetRawText() : p.Value.GetString() ?? "";
        return dict;
    }
    /// <summary>
    /// The match is ordinal and case-sensitive: ("page:home", "page:") gives "home", and a
    /// non-match gives "".
    /// </summary>
    public static string AfterPrefix(string text, string prefix)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(prefix)) return "";
        return text.StartsWith(prefix, StringComparison.Ordinal) ? text[prefix.Length..] : "";
    }

    /// <summary>
    /// Every reply goes through all the Apply handlers in a fixed order. For "update_download"
    /// (ignoring case), UpdateDownloader.Apply replaces ApplyOpen. Any exception, from the call or
    /// from a handler, is reported through say with its message and stops the handlers that follow.
    /// </summary>
    public static async System.Threading.Tasks.Task RunAct(string act, string paramsJson, Action<string> say = null)
    {
        if (string.IsNullOrEmpty(act)) return;
        try
        {
            // When there are no params, an empty anonymous object is sent.
            JsonElement data = await ApiClient.Call(act, ArgsOf(paramsJson) ?? new { }, 25, true);
            string text = Str(data, "text");
            if (text.Length > 0) say?.Invoke(text);
            ApplyExtras(data, say, _ => { }, out DispatcherTimer _);
            ApplyWindow(data, say);
            ApplyVideo(data, say);
            ApplyMenu(data, say, null);
            ApplyTopBar(data, say);
            if (act.Equals("update_download", StringComparison.OrdinalIgnoreCase)) await UpdateDownloader.Apply(data, say);
            else ApplyOpen(data, say);
            ApplyPack(data, say);
        }
        catch (Exception ex)
        {
            say?.Invoke("这一步没成：" + ex.Message);
        }
    }

    /// <summary>
    /// Only a QueryResultPage can re-render in place; any other page is logged and ignored, and
    /// errors are logged rather than thrown.
    /// </summary>
    public static void RenderItemsInPlace(JsonElement data)
    {
        try
        {
            object content = Nav.RootFrame?.Content;
            if (content is QueryResultPage page) { page.RenderItemsInPlace(data); return; }
            try { Logs.W("nav", "render_items：当前页不是列表页（" + (content?.GetType().Name ?? "null") + "），忽略"); } catch { }
        }
        catch (Exception ex) { try { Logs.Err("RenderItemsInPlace", ex, false); } catch { } }
    }

    /// <summary>
    /// Acts only on a "topbar" object, so a missing key leaves the bar unchanged.
    /// </summary>
    public static void ApplyTopBar(JsonElement data, Action<string> say = null)
    {
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("topbar", out var tb) && tb.ValueKind == JsonValueKind.Object) TopBar(tb, say);
    }
}
