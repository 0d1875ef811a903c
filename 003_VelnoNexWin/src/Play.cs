/*
 * Plays video in one of two ways. VideoPlay hands a web link, or a local file resolved from a
 * lobby message, to an external mpv session. It keeps that session in a static slot and retries
 * once with browser cookies when the first open fails. VideoPlayBuiltin shows a borderless,
 * screen-sized WPF window that plays through a MediaElement: Prepare opens the window first, and
 * SetSource supplies the source later, while ShowSrc does both. Inside that window, time is
 * tracked as absolute seconds equal to _base plus the in-clip position, and sources that cannot
 * seek natively are fetched again through VideoLocal.Reseek on every jump. Feedback goes through
 * spoken strings: the say callback for mpv, and a hidden assertive live region for the builtin
 * window.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;

namespace VelnoNex.Win;

/// <summary>用外部播放组件（mpv）放视频的入口。</summary>
internal static class VideoPlay
{
    /// <summary>
    /// The mpv session this class currently owns. Opening a new video disposes the old one first,
    /// and a session's Exited handler clears this slot only while the slot still points at that
    /// session.
    /// </summary>
    private static MpvSession? _cur;

    /// <summary>这台机器上有没有播放组件。没有就别假装能放。</summary>
    public static bool MpvReady => MpvSession.FindMpv() != null;

    public static bool IsOpen => _cur != null;

    public static void CloseCurrent()
    {
        // Clears the slot before disposing, so the Exited check on the old session finds it
        // already replaced. Errors thrown by Dispose are swallowed.
        var x = _cur; _cur = null;
        try { x?.Dispose(); } catch { }
    }

    /// <summary>打开一段视频；头一次不带浏览器登录信息，失败了再带上试一次。</summary>
    public static void OpenWeb(string url, string title, bool autoplay, Action<string>? say, List<MpvSession.Item>? list = null, int start = 0) =>
        Open(url, title, autoplay, say, false, true, list, start);

    /// <summary>打开一段网络视频。withCookies 用来第二次试：有的站认浏览器登录信息的 cookie。</summary>
    private static void Open(string url, string title, bool autoplay, Action<string>? say, bool withCookies, bool retryWithCookies, List<MpvSession.Item>? list = null, int start = 0)
    {
        if (string.IsNullOrEmpty(url)) { say?.Invoke("这个视频没有地址"); return; }
        if (!MpvReady) { say?.Invoke("这台机器上没有播放组件（mpv），请更新客户端后再试"); return; }

        // On the cookie retry this call runs from inside the failed session's Failed handler and
        // disposes that same session.
        CloseCurrent();
        try
        {
            // If the constructor throws, _cur keeps the null left by CloseCurrent and the catch
            // below reports the error.
            var s = new MpvSession(url, title, withCookies, list, start, autoplay);
            // A list with one item counts as a single video, so the episode-key hint is left out.
            var multi = list != null && list.Count > 1;
            _cur = s;

            s.Opened += () => say?.Invoke((autoplay ? "正在播放" : "已打开，暂停中") + (title.Length > 0 ? "：" + title : "") + "。空格暂停，左右光标快进快退，上下光标调音量，退格关掉。" + (multi ? "ALT加右光标下一集，ALT加左光标上一集。" : ""));
            s.PauseChanged += p => say?.Invoke(p ? "已暂停" : "正在播放");
            s.VolumeChanged += v => say?.Invoke("音量 " + v + "%");
            // When another item follows, Ended says nothing, because ItemChanged announces the
            // next title.
            s.Ended += () => { if (!s.HasNext) say?.Invoke("播放完了。想再放一遍就按空格。"); };
            s.ItemChanged += t => say?.Invoke("正在播放：" + t);
            s.Failed += msg =>
            {
                // Only the first attempt (withCookies false, retryWithCookies true) retries. The
                // retry passes true/false, so there are at most two attempts, and a second failure
                // reports msg.
                if (retryWithCookies && !withCookies)
                {
                    say?.Invoke("这个链接要浏览器的登录信息，我用你的浏览器信息再试一次");
                    Open(url, title, autoplay, say, true, false, list, start);   // 带浏览器登录信息再起一次
                }
                else say?.Invoke(msg);
            };
            s.Exited += () =>
            {
                // A session replaced by a newer one, such as the cookie retry, must not clear the
                // newer session's slot.
                if (ReferenceEquals(_cur, s)) _cur = null;
                if (!s.ClosedByEof) say?.Invoke("播放器已关闭");
                try
                {
                    // 播放器关了，把主窗口找回来：显示、从最小化展开、激活。
                    var main = System.Windows.Application.Current?.MainWindow;
                    // A minimized main window comes back maximized, not restored to its previous
                    // size.
                    if (main != null) { if (!main.IsVisible) main.Show(); if (main.WindowState == System.Windows.WindowState.Minimized) main.WindowState = System.Windows.WindowState.Maximized; main.Activate(); }
                }
                catch { }
            };
        }
        catch (Exception ex) { say?.Invoke("打开播放器失败：" + ex.Message); }
    }

    /// <summary>大厅播放宿主：收 video 消息。</summary>
    public static void Show(JsonElement v, Action<string>? say)
    {
        // Messages that are not JSON objects are dropped without a word.
        if (v.ValueKind != JsonValueKind.Object) return;
        var title = UiKit.Str(v, "title");
        var file = UiKit.Str(v, "file");
        var url = UiKit.Str(v, "url");
        // url wins over file when both are present.
        var src = url.Length > 0 ? url : file;
        // autoplay defaults to true when the property is absent; a present value is judged by
        // UiKit.Truthy.
        var autoplay = !v.TryGetProperty("autoplay", out var av) || UiKit.Truthy(av);

        // Anything not starting with "http", case-insensitive, which also covers https, is treated
        // as local and resolved against dir. An empty result means the file was not found.
        if (!src.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            var path = UiKit.MediaSrc(UiKit.Str(v, "dir"), src);
            if (path.Length == 0) { say?.Invoke("没找到文件：" + src); return; }
            src = path;
        }
        OpenWeb(src, title, autoplay, say);
    }
}

/// <summary>老播放器：拿 .NET 的 MediaElement 放在 WPF 窗口里。</summary>
internal static class VideoPlayBuiltin
{
    /// <summary>
    /// The one builtin window currently open; Gone clears it when that window closes.
    /// </summary>
    private static VideoWindowBuiltin? _cur;

    public static bool IsOpen => _cur != null;

    public static void CloseCurrent()
    {
        var x = _cur; _cur = null;
        try { x?.Close(); } catch { }
    }

    /// <summary>先开窗再给源。</summary>
    public static VideoWindowBuiltin? Prepare(string title, Action<string>? say)
    {
        CloseCurrent();
        // The window is shown before any source exists. A null return makes ShowSrc's ?. skip
        // SetSource.
        try { var w = new VideoWindowBuiltin(title); _cur = w; w.Show(); return w; }
        catch (Exception ex) { say?.Invoke("打开播放器失败：" + ex.Message); return null; }
    }

    /// <summary>拿到源了开始放。</summary>
    public static void ShowSrc(string src, string title, bool autoplay, double startSec, string stopId, double duration, bool nativeSeek, Action<string>? say)
    {
        if (string.IsNullOrEmpty(src)) { say?.Invoke("这个视频没有地址"); return; }
        Prepare(title, say)?.SetSource(src, stopId, duration, nativeSeek, autoplay, startSec);
    }

    internal static void Gone(VideoWindowBuiltin w)
    {
        // Only clears the slot if it still holds this window, so a closing older window cannot
        // drop a newer one.
        if (ReferenceEquals(_cur, w)) _cur = null;
    }
}

/// <summary>老播放器的窗。控件条在另一个顶层窗里（<see cref="VideoBarWindow"/>）。</summary>
internal sealed class VideoWindowBuiltin : Window
{
    private readonly System.Windows.Controls.MediaElement _me;
    private readonly VideoBarWindow _bar;
    private readonly System.Windows.Controls.TextBlock _status;
    private readonly System.Windows.Controls.TextBlock _live;
    private readonly System.Windows.Threading.DispatcherTimer _tick;
    private readonly System.Windows.Threading.DispatcherTimer _hide;
    private readonly System.Windows.Threading.DispatcherTimer _cursor;
    private readonly string _title;

    /// <summary>
    /// Handle given to VideoLocal for Reseek and Stop; each successful Reseek replaces it.
    /// </summary>
    private string _stopId = "";
    /// <summary>
    /// True means seeks set Position directly; false means each seek fetches a new source starting
    /// at the target second.
    /// </summary>
    private bool _native = true;
    private double _base;        // 当前源起点的绝对秒；native 源恒为 0，否则是切源时的起点
    private double _durFull;     // 整片长度（绝对秒）；准备好前为 0
    private double _startSec;
    /// <summary>
    /// Defaults until OnTick reads the style values. Volume is on MediaElement's 0 to 1 scale.
    /// </summary>
    private int _seekSec = 5;
    private double _volStep = 0.05;
    private double _vol = 0.8;
    /// <summary>
    /// The intended play state. Besides play and pause, it turns stall recovery on and off.
    /// </summary>
    private bool _wantPlay = true;
    /// <summary>
    /// Set when the user toggles before the source arrives, so SetSource's autoplay does not
    /// override that choice.
    /// </summary>
    private bool _userSet;
    /// <summary>
    /// Full-screen mode: the control bar stays hidden and the cursor is blanked.
    /// </summary>
    private bool _pure;
    private bool _ready;         // 已经给过源
    private bool _saidHello;
    /// <summary>
    /// Starts at -1 so the first position read, including 0, counts as progress.
    /// </summary>
    private double _lastPos = -1;
    private int _stall;          // 播放位置连续没动的次数
    private int _kicks;          // 已经自动恢复过几次，太多就放弃
    private System.Drawing.Point _cursorLast;

    public bool Cancelled { get; private set; }

    /// <summary>
    /// Stacks the MediaElement, a centred status text and an invisible live region in one grid. The
    /// control bar is a separate top-level window, re-placed over this one whenever either window
    /// moves or resizes. It also wires the hide, cursor-poll and 300 ms progress timers.
    /// </summary>
    public VideoWindowBuiltin(string title)
    {
        _title = title ?? "";
        Title = _title.Length > 0 ? _title : UiKit.UiT("video", "视频播放");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        // The owner is the main window. OnSourceInitialized picks its screen from the owner, and
        // OnClosed re-activates it.
        try { var main = Application.Current?.MainWindow; if (main != null && !ReferenceEquals(main, this)) Owner = main; } catch { }

        _me = new System.Windows.Controls.MediaElement();
        _bar = new VideoBarWindow();
        _status = new System.Windows.Controls.TextBlock();
        UiKit.Sk(this, "video_window");
        if (Background == null) { try { Background = TryFindResource("PageBg") as System.Windows.Media.Brush; } catch { } }
        // Manual behaviour means playback starts and stops only through the explicit Play and
        // Pause calls in DoPlay and DoPause.
        _me.LoadedBehavior = System.Windows.Controls.MediaState.Manual;
        _me.UnloadedBehavior = System.Windows.Controls.MediaState.Manual;
        _me.Stretch = System.Windows.Media.Stretch.Uniform;
        _me.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        _me.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        System.Windows.Automation.AutomationProperties.SetName(_me, Title);

        _status.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        _status.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        UiKit.Sk(_status, "video_status");
        // Live updates are turned off here so the status text does not double the announcements
        // made through _live.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(_status, System.Windows.Automation.AutomationLiveSetting.Off);
        _status.Text = UiKit.UiT("video_preparing", "正在准备…");

        // 看不见的播报区，要说的话放这里让朗读器读。
        _live = new System.Windows.Controls.TextBlock();
        _live.Opacity = 0; _live.IsHitTestVisible = false; _live.Focusable = false;
        System.Windows.Automation.AutomationProperties.SetLiveSetting(_live, System.Windows.Automation.AutomationLiveSetting.Assertive);

        var grid = new System.Windows.Controls.Grid();
        grid.Children.Add(_me);
        grid.Children.Add(_status);
        grid.Children.Add(_live);
        Content = grid;

        _bar.Toggle += () => Toggle();
        _bar.Back += () => Seek(-_seekSec);
        _bar.Forward += () => Seek(_seekSec);
        _bar.VolDown += () => Nudge(-1);
        _bar.VolUp += () => Nudge(1);
        _bar.Full += () => SetPure(!_pure);
        _bar.CloseBar += () => Close();
        _bar.SeekAbs += Jump;
        _bar.SizeChanged += (s, e) => _bar.PlaceOver(this);

        _hide = new System.Windows.Threading.DispatcherTimer();
        // One-shot: it stops itself and hides the bar, and ShowBar restarts it.
        _hide.Tick += (s, e) => { _hide.Stop(); HideBar(); };

        // 鼠标动了就把控件条亮出来。
        _cursor = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _cursor.Tick += (s, e) =>
        {
            // Polls the global cursor position every 150 ms; any change shows the bar.
            try { var p = System.Windows.Forms.Cursor.Position; if (p != _cursorLast) { _cursorLast = p; ShowBar(); } } catch { }
        };

        // Also fires after Jump swaps the source, so the remembered intent is re-applied silently.
        // Before _ready it is ignored.
        _me.MediaOpened += (s, e) => { if (_ready) { if (_wantPlay) DoPlay(false); else DoPause(false); } };
        _me.MediaEnded += (s, e) => { _wantPlay = false; _bar.SetPlaying(false); ShowBar(); Announce("播放完了"); };
        _me.MediaFailed += (s, e) =>
        {
            // Clearing _wantPlay stops the stall recovery from kicking a failed source.
            _wantPlay = false; _bar.SetPlaying(false); ShowBar();
            Announce("这个视频放不了（编码不支持，或者源断了）");
            UiKit.UpdateCheckLog("老播放器放不了：" + (e.ErrorException?.Message ?? "未知"));
        };

        _tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _tick.Tick += (s, e) => OnTick();
        // Starts at once, but OnTick returns early until a source has been given.
        _tick.Start();

        PreviewKeyDown += OnKey;
        Closed += OnClosed;
        LocationChanged += (s, e) => _bar.PlaceOver(this);
        SizeChanged += (s, e) => _bar.PlaceOver(this);
        Loaded += (s, e) =>
        {
            try { Activate(); Focus(); } catch { }
            try { _bar.Show(); _bar.PlaceOver(this); } catch { }
            _cursor.Start();
            ShowBar();
        };
    }

    /// <summary>
    /// Covers the full bounds of the screen holding the owner (or this window), taskbar included,
    /// and converts device pixels to DIPs. For example, a 3840×2160 screen at scale 1.5 gives
    /// 2560×1440.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // 撑开成整块屏幕，用 Bounds 不用 WorkingArea。
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var ownerHwnd = Owner != null ? new System.Windows.Interop.WindowInteropHelper(Owner).Handle : IntPtr.Zero;
            var scr = System.Windows.Forms.Screen.FromHandle(ownerHwnd != IntPtr.Zero ? ownerHwnd : hwnd);
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(Owner ?? this);
            // A non-positive DPI scale falls back to 1 to avoid dividing by zero.
            var sx = dpi.DpiScaleX <= 0 ? 1 : dpi.DpiScaleX;
            var sy = dpi.DpiScaleY <= 0 ? 1 : dpi.DpiScaleY;
            WindowState = WindowState.Normal;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = scr.Bounds.Left / sx;
            Top = scr.Bounds.Top / sy;
            Width = scr.Bounds.Width / sx;
            Height = scr.Bounds.Height / sy;
        }
        catch { }
    }

    // ---------- 对内入口 ----------

    /// <summary>拿到源了。native 源直接改位置来跳；否则跳的时候重新取源，绝对时间＝base＋片内时间。</summary>
    public void SetSource(string src, string stopId, double duration, bool nativeSeek, bool autoplay, double startSec)
    {
        if (Cancelled) return;
        _stopId = stopId ?? "";
        _native = nativeSeek;
        _startSec = startSec;
        _durFull = duration;
        // A toggle made while the window was preparing takes priority over autoplay.
        if (!_userSet) _wantPlay = autoplay;
        _ready = true;
        _status.Text = "";
        // An invalid URI is swallowed; the window still counts as ready.
        try { _me.Source = new Uri(src, UriKind.Absolute); } catch { }
        // No Pause call is needed when autoplay is off: MediaOpened later applies DoPause.
        if (_wantPlay) DoPlay(false);
        _bar.SetPlaying(_wantPlay);
        Announce(_wantPlay ? "准备完成，正在播放" : "准备完成，按空格开始放");
        UiKit.UpdateCheckLog("老播放器给源：" + _title + " native=" + nativeSeek);
    }

    public void Fail(string msg)
    {
        if (Cancelled) return;
        Announce(msg);
        _status.Text = msg;
        // Closes after 1.5 s so the message can be heard and read first.
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        t.Tick += (s, e) => { t.Stop(); Close(); };
        t.Start();
    }

    // ---------- 周期 ----------

    private void OnTick()
    {
        try
        {
            if (!_ready) return;
            // The style is re-read every tick, so changes take effect while the video plays.
            _seekSec = UiKit.Style("video_window", "seek_sec", 5);
            _volStep = UiKit.Style("video_window", "vol_step", 5) / 100.0;
            // Absolute time: after a non-native jump to 120 s, a Position of 15 s reads as 135 s.
            var now = _base + _me.Position.TotalSeconds;
            // The media's own length is used only when no duration was given and the source has
            // not been re-based, because a fetched-again source only covers the remainder of the
            // film.
            if (_durFull <= 0 && _base <= 0 && _me.NaturalDuration.HasTimeSpan)
                _durFull = _me.NaturalDuration.TimeSpan.TotalSeconds;
            _bar.SetClock(now, _durFull);

            // Progress means moving more than 10 ms. While play is wanted, three ticks without
            // progress (about 0.9 s) trigger another Play, up to kick_max (default 8) times. Any
            // progress resets both counters.
            if (now > _lastPos + 0.01) { _lastPos = now; _stall = 0; _kicks = 0; }
            else if (_wantPlay)
            {
                _stall++;
                if (_stall >= 3 && _kicks < UiKit.Style("video_window", "kick_max", 8))
                {
                    _kicks++; _stall = 0;
                    try { _me.Play(); } catch { }          // 位置不动了，再踢一下
                }
            }

            // The length and key help are announced once, as soon as the length is known.
            if (!_saidHello && _durFull > 0)
            {
                _saidHello = true;
                Announce("共 " + Cn(_durFull) + "。空格暂停，左右键快进快退，上下键调音量，退格键关闭。");
            }
        }
        catch { }
    }

    // ---------- 操作 ----------

    private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case System.Windows.Input.Key.Space:
                e.Handled = true; Toggle(); break;
            case System.Windows.Input.Key.Escape:
                // 全屏时 Esc 只退全屏，否则关窗
                e.Handled = true; if (_pure) SetPure(false); else Close(); break;
            case System.Windows.Input.Key.Back:
                // 退格关窗
                e.Handled = true; Close(); break;
            case System.Windows.Input.Key.Left:
                e.Handled = true; Seek(-_seekSec); break;
            case System.Windows.Input.Key.Right:
                e.Handled = true; Seek(_seekSec); break;
            case System.Windows.Input.Key.Up:
                e.Handled = true; Nudge(1); break;
            case System.Windows.Input.Key.Down:
                e.Handled = true; Nudge(-1); break;
            case System.Windows.Input.Key.F:
            case System.Windows.Input.Key.F11:
                e.Handled = true; SetPure(!_pure); break;
            case System.Windows.Input.Key.MediaPlayPause:
                e.Handled = true; Toggle(); break;
            case System.Windows.Input.Key.Tab:       // Tab 吃掉，不让焦点跑走
                e.Handled = true; break;
        }
    }

    private void Toggle()
    {
        // Before the source arrives, only the intent flips; it is applied in SetSource.
        if (!_ready) { _wantPlay = !_wantPlay; _userSet = true; Announce(_wantPlay ? "好，准备完就开始播放" : "好，准备完先暂停"); return; }
        if (_wantPlay) DoPause(); else DoPlay();
    }

    private void DoPlay(bool say = true)
    {
        // Resets stall tracking so time spent paused is not counted as a stall.
        _wantPlay = true; _stall = 0; _lastPos = -1;
        try { _me.Play(); } catch { }
        _bar.SetPlaying(true); ShowBar();
        if (say) Announce("正在播放");
    }

    private void DoPause(bool say = true)
    {
        _wantPlay = false;
        try { _me.Pause(); } catch { }
        _bar.SetPlaying(false); ShowBar();
        if (say) Announce("已暂停");
    }

    private void Seek(double sec)
    {
        if (!_ready) { Announce("还在准备，等它开始放再跳"); return; }
        // At 100 s, seeking -5 gives 95 s. At 3 s it gives -2, which is clamped to 0.
        var target = NowSec() + sec;
        if (target < 0) target = 0;
        Jump(target);
        ShowBar();
        Announce((sec >= 0 ? "前进 " : "后退 ") + Math.Abs((int)sec) + " 秒，现在 " + Cn(target));
    }

    /// <summary>跳到整片里的第 <paramref name="to"/> 秒。native 直接改位置；否则重起一次取源。</summary>
    private void Jump(double to)
    {
        if (to < 0) to = 0;
        if (!_ready) return;
        // The target is clamped to the full length when that length is known.
        if (_durFull > 0 && to > _durFull) to = _durFull;

        if (_native)
        {
            // Native sources keep _base at 0, so the absolute target is also the clip position.
            try { _me.Position = TimeSpan.FromSeconds(to); } catch { }
            ShowBar();
            return;
        }

        // Reseek returns a new stop id, or null if it cannot seek. The new source starts at `to`,
        // so _base becomes `to` and Position counts from 0 again.
        var src = VideoLocal.Reseek(_stopId, to);
        if (src == null) { Announce("这条源跳不了"); return; }
        _stopId = src;
        _base = to;
        _lastPos = -1; _stall = 0; _kicks = 0;
        // A jump always resumes playback: MediaOpened sees _wantPlay and calls DoPlay.
        _wantPlay = true;                                 // 跳完就接着放
        try { _me.Source = new Uri(VideoLocal.UrlOf(src), UriKind.Absolute); } catch { }
        ShowBar();
    }

    /// <summary>当前播放位置（整片绝对秒）：base＋Position。</summary>
    private double NowSec()
    {
        // If Position cannot be read, the clip start is returned.
        try { return _base + _me.Position.TotalSeconds; } catch { return _base; }
    }

    /// <summary>调音量，一步多少按样式里的 vol_step。</summary>
    private void Nudge(int dir)
    {
        _volStep = UiKit.Style("video_window", "vol_step", 5) / 100.0;
        // With step 5 the increment is 0.05, so 0.8 becomes 0.85. The result stays within 0 to 1.
        _vol = Math.Clamp(_vol + dir * _volStep, 0, 1);
        try { _me.Volume = _vol; } catch { }
        ShowBar(); Announce("音量 " + (int)Math.Round(_vol * 100) + "%" + (_ready ? "" : "，还在准备"));
    }

    private void SetPure(bool on)
    {
        _pure = on;
        if (on) HideBar(); else ShowBar();
        try { Cursor = on ? System.Windows.Input.Cursors.None : System.Windows.Input.Cursors.Arrow; } catch { }
        Announce(on ? "全屏，控件条已隐藏，按 F 可以调出来" : "控件条已调出");
    }

    /// <summary>把控件条露出来并重新计时。全屏时不出来。</summary>
    private void ShowBar()
    {
        // In full-screen mode nothing shows. Otherwise each call restarts the hide countdown.
        if (_pure) return;
        try { _bar.PlaceOver(this); _bar.ShowBarNow(); } catch { }
        _hide.Stop();
        _hide.Start();
    }

    private void HideBar()
    {
        _hide.Stop();
        try { _bar.HideBarNow(); } catch { }
    }

    /// <summary>让朗读器读这一句。同一句再说时后面加个零宽空格，好让文字有变化。</summary>
    private void Announce(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            // Appending a zero-width space makes a repeated sentence still change the text, so it
            // is read again.
            _live.Text = _live.Text == text ? text + "\u200B" : text;
            // 发 LiveRegionChanged 事件，让朗读器读出播报区。
            var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(_live)
                ?? System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(_live);
            peer?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
        }
        catch { }
    }

    private static string Cn(double sec)
    {
        // 3725.4 rounds to 3725, which is 1 hour 2 min 5 s. Zero hours or minutes are left out,
        // seconds are always given, and negative values become 0.
        var s = (int)Math.Round(Math.Max(0, sec));
        var h = s / 3600; var m = (s % 3600) / 60; var x = s % 60;
        return (h > 0 ? h + " 小时 " : "") + (m > 0 ? m + " 分 " : "") + x + " 秒";
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Guards against the cleanup running twice.
        if (Cancelled) return;
        Cancelled = true;
        // Deregisters first, so a new window opened in the meantime keeps its slot.
        VideoPlayBuiltin.Gone(this);
        try { _tick.Stop(); _hide.Stop(); _cursor.Stop(); } catch { }
        try { _bar.Close(); } catch { }
        try { _me.Stop(); _me.Close(); } catch { }
        // Releases whatever VideoLocal holds for the last stop id.
        try { VideoLocal.Stop(_stopId); } catch { }
        UiKit.UpdateCheckLog("老播放器关闭：" + (_title.Length > 0 ? _title : "(无标题)"));
        try { var owner = Owner; owner?.Activate(); } catch { }
    }
}
