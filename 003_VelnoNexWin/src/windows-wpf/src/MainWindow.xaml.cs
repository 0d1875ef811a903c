/*
 * Runs the application's main window: the constructor restores a saved session and opens the login
 * or main page, and each Frame navigation re-skins the page, plays a slide, fade or zoom
 * transition and updates scene audio and the top menu. Flags and time limits (_allowTopMenuFocus,
 * _menuFocusAllowedUntil, the Alt grace timer and the startup focus guard) decide whether keyboard
 * focus may stay on the top menu or must go back into the current page. The static overlay methods
 * disable the Frame, and hide it when asked, while one element sits in OverlayHost, and they
 * restore the earlier focus on close. Closing the window is cancelled in favour of an exit-or-tray
 * prompt unless an exit is already under way. Announce sends speech to local TTS, then the screen
 * reader, and finally to a live text element.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace VelnoNex.Win;

public partial class MainWindow
{
    /// <summary>
    /// Supplies a custom peer, so automation clients see the window under the class name
    /// "MainWindow" and not as a control or content element.
    /// </summary>
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new MainWindowPeer(this);

    /// <summary>这些页面算游戏页（场景音效据此切换）。</summary>
    private static bool IsGameplayPage(Page page) => page.GetType().Name switch
    {
        "BoardPage" or "RanchPage" or "BlackjackPage" or "CardTablePage" or "ZhaJinHuaPage"
            or "ArcadePage" or "FarmPage" or "PondPage" or "FishingNetPage" or "FishingCasualPage"
            or "FishingArcadePage" or "GameRoomListPage" => true,
        _ => false,
    };

    /// <summary>
    /// Attribute id that SetDarkTitleBar passes to DwmSetWindowAttribute to switch the title bar
    /// between dark and light.
    /// </summary>
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    /// <summary>
    /// Asks the server for "app_title" and uses its "full" string as the main window title. In
    /// local mode the local build label is appended in full-width parentheses. Any failure is
    /// swallowed, so a missing server only leaves the existing title.
    /// </summary>
    public static async Task ApplyServerTitleAsync()
    {
        try
        {
            var t = await ApiClient.Call("app_title");
            // A missing or JSON-null "full" becomes "", and the early return then keeps the
            // current title.
            var full = t.TryGetProperty("full", out var f) ? f.GetString() ?? "" : "";
            if (full.Length == 0) return;
            if (Application.Current?.MainWindow is { } mw)
                mw.Title = ApiClient.IsLocal ? $"{full}　（{ApiClient.LocalBuildLabel}）" : full;
        }
        catch { }
    }

    /// <summary>
    /// True only while ChatPage is shown. In that case Alt does not claim the top menu, and
    /// IsTopMenuInteractionActive reports false.
    /// </summary>
    public bool SuppressTopMenuForCurrentPage => RootFrame.Content is ChatPage;

    /// <summary>
    /// Runs on every navigation. ChatPage hides the menu bar and revokes menu focus permission.
    /// Other pages show the bar only when it has items, and then flush any top-bar content UiKit
    /// has queued.
    /// </summary>
    private void SyncTopMenuForPage(Page page)
    {
        if (page is ChatPage)
        {
            TopMenuHost.Visibility = Visibility.Collapsed;
            _allowTopMenuFocus = false;
        }
        else
        {
            TopMenuHost.Visibility = TopMenuHost.Items.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            UiKit.FlushPendingTopBar();
        }
    }
    /// <summary>
    /// Set by Alt or by a mouse press on the menu. Together with _menuFocusAllowedUntil, it lets
    /// the menu keep keyboard focus instead of having focus bounced back to the page.
    /// </summary>
    private bool _allowTopMenuFocus;
    /// <summary>
    /// _altPressed is true between Alt down and Alt up. _altChordUsed records that another key was
    /// pressed meanwhile, so the release counts as a shortcut and not as a menu toggle.
    /// </summary>
    private bool _altPressed;
    private bool _altChordUsed;
    /// <summary>
    /// UTC deadline for _allowTopMenuFocus. A mouse press or menu focus extends it by 5 s and Alt
    /// down by 2 s. MinValue means it has expired.
    /// </summary>
    private DateTime _menuFocusAllowedUntil = DateTime.MinValue;
    /// <summary>
    /// Set to 8 s after Loaded. Until then, focus that lands on the bare window is redirected into
    /// the page.
    /// </summary>
    private DateTime _startupFocusGuardUntil = DateTime.MinValue;
    /// <summary>
    /// Re-entrancy guard, so the startup refocus is not triggered again by the focus events it
    /// causes itself.
    /// </summary>
    private bool _refocusingStartup;
    private DispatcherTimer? _altMenuGraceTimer;
    /// <summary>
    /// Back-stack depth after the previous navigation. It is compared with the new depth to choose
    /// the slide direction.
    /// </summary>
    private int _navDepth;
    /// <summary>
    /// Once true, OnClosing lets the window close instead of asking whether to exit or go to the
    /// tray.
    /// </summary>
    static bool _exitingApp;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked.Exchange, so only the first RequestExit call starts the
    /// shutdown sequence.
    /// </summary>
    static int _exitRequested;
    /// <summary>
    /// Native handle captured in OnSourceInitialized. It stays zero until then, so SetDarkTitleBar
    /// does nothing earlier.
    /// </summary>
    private nint _hwnd;
    /// <summary>
    /// Most recently constructed window. The static Announce paths use it to reach GlobalLive and
    /// its dispatcher.
    /// </summary>
    static MainWindow? _inst;

    public MainWindow()
    {
        _inst = this;
        // Actions, play mode, global keys and player shortcuts are set up before the
        // second-instance check, so they run in every instance.
        try { LocalActions.RegisterAll(); } catch { }
        try { PlayMode.Load(); } catch { }
        GlobalKeys.Start();
        // 播放器桌面快捷键
        UiKit.RegisterLocal("player_auto",  _ => PlayerFocus.GoCurrent());
        UiKit.RegisterLocal("player_music", _ => PlayerFocus.SwitchTo("music"));
        UiKit.RegisterLocal("player_radio", _ => PlayerFocus.SwitchTo("radio"));
        // A second instance skips InitializeComponent and closes itself on Loaded. _exitingApp is
        // set first, so OnClosing does not prompt.
        if (SingleInstance.IsSecond)
        {
            _exitingApp = true;
            Loaded += (_, _) => Close();
            return;
        }
        InitializeComponent();
        // handledEventsToo lets these handlers see menu focus changes even when the menu itself
        // marks the events handled.
        TopMenuHost.AddHandler(Keyboard.PreviewGotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnTopMenuPreviewGotKeyboardFocus), handledEventsToo: true);
        TopMenuHost.AddHandler(Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnTopMenuGotKeyboardFocus), handledEventsToo: true);
        TopMenuHost.AddHandler(Keyboard.LostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnTopMenuLostKeyboardFocus), handledEventsToo: true);
        AddHandler(Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnWindowKeyboardFocus), handledEventsToo: true);
        UiKit.SkinTree(this, "MainWindow");
        // Nav is pointed at this Frame before any navigation, so global back and navigate calls
        // act on it.
        Nav.RootFrame = RootFrame;
        AppPaths.CleanLegacyWebView2();
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The size comes from style settings and saved values, and the window is then centred
        // inside the work area before it is first shown.
        ApplyWindowSize();
        CenterOnScreen(SystemParameters.WorkArea);
        Loaded += (_, _) => MarkShown();
        // Opens the 8 second window in which OnWindowKeyboardFocus pushes focus from the bare
        // window into the page.
        Loaded += (_, _) => _startupFocusGuardUntil = DateTime.UtcNow.AddSeconds(8);
        Loaded += (_, _) => AnnounceIfUpdated();
        // 成功打开主窗口即标记补丁后已启动过一次。
        Loaded += (_, _) => PatchCompletion.MarkStartedOnce();
        Loaded += (_, _) => PatchCompletion.AnnounceIfPending();
        // Moves before MarkShown, or while size is being applied, are ignored. Only later moves
        // count as user moves, and those stop ApplyServerWindowOnce from resizing.
        LocationChanged += (_, _) =>
        {
            if (_shown && !_applying) _userMoved = true;
        };
        Closing += OnClosing;
        // Minimizing, for example with the title bar button, hides the window into the tray
        // instead of leaving it minimized.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized) MinimizeToTray();
        };
        RootFrame.Navigated += (_, _) =>
        {
            int depth = 0;
            // Counts back-stack entries. If enumeration fails, depth stays 0.
            try { foreach (var _ in RootFrame.BackStack) depth++; } catch { }
            try
            {
                var pg = RootFrame.Content as System.Windows.Controls.Page;
                SceneAudio.OnScreenChanged(pg != null && IsGameplayPage(pg), depth);
            }
            catch { }
            try { PlayerFocus.StopIfLeaveStop(); } catch { }
            // When the depth falls (for example 2 to 1), true is passed as AnimateNavigation's
            // back argument and the page slides in from the left. Otherwise it slides in from the
            // right.
            bool forward = depth < _navDepth;
            _navDepth = depth;
            AnimateNavigation(RootFrame.Content as FrameworkElement, forward);
            if (RootFrame.Content is Page page)
            {
                var pk = page.GetType().Name;
                // Skinning and list decoration run now and again on the page's Loaded event, so
                // elements created by that time are also covered.
                UiKit.SkinTree(page, pk);
                UiRow.DecorateLists(page);
                SyncTopMenuForPage(page);
                page.Loaded += (_, _) =>
                {
                    UiKit.SkinTree(page, pk);
                    UiRow.DecorateLists(page);
                };
                FocusPageContent(page);
            }
        };
        // Refocus on activation is deferred to Input priority. It is skipped while the menu is in
        // use, so activating the window does not pull focus away from the menu.
        Activated += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // 菜单交互中：窗口激活必须保留菜单焦点，不得抢回页面
                if (_allowTopMenuFocus || UiKit.TopBarIsOpen())
                {
                    try { Logs.W("menu", "窗口激活：菜单交互中，保留菜单焦点"); } catch { }
                    return;
                }
                if (RootFrame.Content is IFocusablePage fp) fp.FocusInitial();
            }
            catch { }
        }, System.Windows.Threading.DispatcherPriority.Input);
        Loaded += async (_, _) => await ApplyServerTitleAsync();
        // Both the saved token and the saved user must be non-empty. Then the session is restored,
        // notifications and polling start, and MainPage opens; otherwise LoginPage opens.
        Loaded += (_, _) =>
        {
            Tray.Ensure();
            try { Logs.W("app", "主窗口已创建（用来跟那声咚对时间）"); } catch { }
            var (savedToken, savedUser) = SessionStore.Load();
            if (!string.IsNullOrEmpty(savedToken) && !string.IsNullOrEmpty(savedUser))
            {
                SessionState.ForumToken = savedToken;
                SessionState.ForumUser = savedUser;
                SessionState.GameName = savedUser;
                // The profile refresh is fire-and-forget, so navigation does not wait for it.
                _ = ForumClient.RefreshProfileAsync();
                Notifier.Start();
                UiKit.StartPoll(Announce);
                RootFrame.Navigate(new MainPage());
                StartupGate.MarkLoggedIn();
            }
            else RootFrame.Navigate(new LoginPage());
        };
    }

    /// <summary>
    /// Reads anim.nav_ms (default 220) and anim.nav_style (default "slide"). A duration of 0 or
    /// less, an empty style or "none" disables the animation. Durations have a floor of 60 ms, so
    /// nav_ms 30 plays for 60 ms. "fade" animates opacity from 0 to 1, "zoom" scales from 0.94 to 1
    /// around the centre while fading, and any other value slides.
    /// </summary>
    void AnimateNavigation(FrameworkElement? page, bool back)
    {
        if (page == null) return;
        int ms;
        string mode;
        try
        {
            ms = UiKit.Style("anim", "nav_ms", 220);
            mode = UiKit.StyleStr("anim", "nav_style", "slide");
        }
        catch { return; }
        if (ms <= 0 || mode.Length == 0 || mode == "none") return;
        try
        {
            var dur = TimeSpan.FromMilliseconds(Math.Max(60, ms));
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            if (mode == "fade")
            {
                page.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, dur) { EasingFunction = ease });
                return;
            }
            if (mode == "zoom")
            {
                page.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                var sc = new System.Windows.Media.ScaleTransform(0.94, 0.94);
                page.RenderTransform = sc;
                var a = new System.Windows.Media.Animation.DoubleAnimation(0.94, 1, dur) { EasingFunction = ease };
                sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, a);
                sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, a);
                page.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, dur) { EasingFunction = ease });
                return;
            }
            // 新页从右侧滑入（前进）/ 从左侧滑入（后退）
            double w = RootFrame.ActualWidth > 200 ? RootFrame.ActualWidth : 600;
            double offPx = UiKit.Style("anim", "nav_slide_px", 0);
            if (offPx <= 0) offPx = w * 0.5;
            // A back move starts at a negative offset (from the left), a forward move at a
            // positive one, and both end at 0.
            double from = back ? -offPx : offPx;
            var tr = new System.Windows.Media.TranslateTransform(from, 0);
            page.RenderTransform = tr;
            tr.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, dur) { EasingFunction = ease });
        }
        catch { }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The window size is saved on every close attempt. Unless an exit is under way, the close
        // is cancelled and the user chooses what happens.
        SaveWindowSize();
        if (_exitingApp) return;
        e.Cancel = true;
        AskExitOrTray();
    }

    private void AskExitOrTray()
    {
        // Any result other than Exit or Tray leaves the window as it is.
        var r = ExitAsk.Show();
        if (r == ExitAsk.Result.Exit) { RequestExit(); return; }
        if (r == ExitAsk.Result.Tray) MinimizeToTray();
    }

    public void MinimizeToTray(bool hint = true)
    {
        try
        {
            // While VideoPlay reports it is open, the request is only logged and the window stays
            // visible.
            if (VideoPlay.IsOpen)
            {
                Logs.W("win", $"有人想把主界面收进托盘，但播放器开着 → 不藏（hint={hint}）");
                return;
            }
            // The size is saved before hiding, so it is kept even if the process ends while the
            // window is in the tray.
            SaveWindowSize();
            Hide();
            Tray.Ensure();
            if (hint) Tray.HintOnce();
        }
        catch { }
    }

    public static void RequestExit()
    {
        // Calls after the first return at once.
        if (Interlocked.Exchange(ref _exitRequested, 1) != 0) return;
        _ = RequestExitAsync();
    }

    /// <summary>
    /// Stops the notifier, then awaits the offline notice, then sets _exitingApp before Shutdown so
    /// OnClosing lets the window go. A failure at one step does not stop the later steps.
    /// </summary>
    static async Task RequestExitAsync()
    {
        try
        {
            Notifier.Stop();
        }
        catch { }
        try
        {
            await PremiumPresence.NotifyOfflineAsync(true);
        }
        catch { }
        _exitingApp = true;
        try { Tray.Dispose(); } catch { }
        try { Application.Current?.Shutdown(); } catch { }
    }

    /// <summary>把主焦点交回当前 Frame 页面（菜单打开时不抢）。</summary>
    public void FocusCurrentPage()
    {
        try
        {
            if (RootFrame.Content is not Page page) return;
            // Focusable pages get their initial focus synchronously here. FocusPageContent instead
            // defers FocusInitial to Loaded priority.
            if (page is IFocusablePage fp) fp.FocusInitial();
            else FocusPageContent(page);
        }
        catch { }
    }

    /// <summary>焦点若仍在菜单等非页面控件上，补上 FocusPageContent（折叠子菜单后调）。</summary>
    public void FocusPageIfFocusNotInPage()
    {
        // Deferred to Input priority so focus moves from collapsing submenus settle first. It does
        // nothing while the menu is allowed or open, or when focus is already inside the Frame.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (_allowTopMenuFocus || UiKit.TopBarIsOpen()) return;
                if (!RootFrame.IsKeyboardFocusWithin)
                    FocusCurrentPage();
            }
            catch { }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// The menu may hold focus if a top-bar popup is open, if focus is already inside the menu, or
    /// if the flag is set and its deadline has not passed. For example, after Alt at time t the
    /// deadline is t+2 s, so a focus attempt at t+3 s is rejected unless the menu already has
    /// focus.
    /// </summary>
    private bool IsMenuFocusAllowed =>
        UiKit.TopBarIsOpen()
        || TopMenuHost.IsKeyboardFocusWithin
        || (_allowTopMenuFocus && DateTime.UtcNow <= _menuFocusAllowedUntil);

    /// <summary>顶部菜单正在交互期间为 true。</summary>
    public bool IsTopMenuInteractionActive => !SuppressTopMenuForCurrentPage && IsMenuFocusAllowed;

    /// <summary>
    /// Static lookup through Application.Current.MainWindow. It is false when there is no main
    /// window of this type.
    /// </summary>
    public static bool TopMenuInteractionActive
        => Application.Current?.MainWindow is MainWindow mw && mw.IsTopMenuInteractionActive;

    /// <summary>把主窗口拉到前台并夺回键盘焦点。</summary>
    public void EnsureForegroundForPageFocus()
    {
        try
        {
            // Windows restricts which window may take the foreground, so this thread's input is
            // temporarily attached to the foreground window's thread for SetForegroundWindow and
            // SetFocus. It is detached again in finally. Attaching happens only when that thread
            // is nonzero and is not this thread.
            Activate();
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            uint fgThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
            uint me = GetCurrentThreadId();
            bool attached = fgThread != 0 && fgThread != me && AttachThreadInput(me, fgThread, true);
            try
            {
                SetForegroundWindow(hwnd);
                SetFocus(hwnd);
            }
            finally
            {
                if (attached) AttachThreadInput(me, fgThread, false);
            }
        }
        catch { }
    }

    private void OnTopMenuPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A mouse press on the menu grants focus for 5 s and cancels any pending Alt grace expiry.
        _altMenuGraceTimer?.Stop();
        _allowTopMenuFocus = true;
        _menuFocusAllowedUntil = DateTime.UtcNow.AddSeconds(5);
    }

    /// <summary>Alt 短按手柄会抑制后续 MenuItem.Click；须等手柄补发时焦点仍在菜单上。</summary>
    private void ArmAltMenuFocusGrace()
    {
        // Replaces any running timer. After 1.6 s, if the menu is neither focused nor open, the
        // permission is revoked; otherwise it is left in place.
        _altMenuGraceTimer?.Stop();
        _altMenuGraceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1600),
        };
        _altMenuGraceTimer.Tick += (_, _) =>
        {
            _altMenuGraceTimer?.Stop();
            if (TopMenuHost.IsKeyboardFocusWithin || UiKit.TopBarIsOpen()) return;
            _allowTopMenuFocus = false;
            _menuFocusAllowedUntil = DateTime.MinValue;
        };
        _altMenuGraceTimer.Start();
    }

    private void ClearMenuFocusAllowance()
    {
        // Revokes the menu permission immediately and stops the grace timer, so a later tick
        // cannot act on it.
        _altMenuGraceTimer?.Stop();
        _allowTopMenuFocus = false;
        _menuFocusAllowedUntil = DateTime.MinValue;
    }

    private void CloseTopMenuPopups()
    {
        try
        {
            // Closes the submenu of each top-level MenuItem. Items of other types are skipped.
            foreach (var item in TopMenuHost.Items)
                if (item is MenuItem mi) mi.IsSubmenuOpen = false;
        }
        catch { }
    }

    private void OnTopMenuPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // In the preview phase, an unauthorized move onto the menu is blocked by marking the event
        // handled. Popups are closed and focus returns to the page.
        if (IsMenuFocusAllowed) return;
        e.Handled = true;
        CloseTopMenuPopups();
        try { Logs.W("menu", "拦截非主动菜单焦点：" + e.NewFocus?.GetType().Name); } catch { }
        try { FocusCurrentPage(); } catch { }
    }

    private void OnTopMenuGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus that arrived while allowed extends the deadline to 5 s and stops the grace timer,
        // so a focused menu is not revoked. Focus that slipped through otherwise is sent back to
        // the page at once, and again at Input priority in case something refocused the menu in
        // the meantime.
        if (IsMenuFocusAllowed)
        {
            _altMenuGraceTimer?.Stop();
            _menuFocusAllowedUntil = DateTime.UtcNow.AddSeconds(5);
            try { Logs.W("menu", "顶部菜单获得焦点"); } catch { }
            return;
        }
        CloseTopMenuPopups();
        try { Logs.W("menu", "拦截迟到的菜单焦点：" + e.NewFocus?.GetType().Name); } catch { }
        try { FocusCurrentPage(); } catch { }
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsMenuFocusAllowed) FocusCurrentPage();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnTopMenuLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Deferred, because focus can pass between menu items and popups. Only when no top-bar
        // popup is open after the move is the permission revoked and queued top-bar content
        // flushed.
        Dispatcher.BeginInvoke(() =>
        {
            if (UiKit.TopBarIsOpen()) return;
            ClearMenuFocusAllowance();
            try { Logs.W("menu", "顶部菜单关闭"); } catch { }
            UiKit.FlushPendingTopBar();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnWindowKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // When focus is inside the Frame and the menu is not allowed, stale menu permission is
        // cleared and popups closed.
        if (RootFrame.IsKeyboardFocusWithin && !IsMenuFocusAllowed)
        {
            _allowTopMenuFocus = false;
            _menuFocusAllowedUntil = DateTime.MinValue;
            CloseTopMenuPopups();
        }

        if (!ReferenceEquals(e.NewFocus, this)) return;
        // The rest applies only when focus lands on the window itself during the startup guard,
        // with no overlay, menu or refocus in progress.
        if (DateTime.UtcNow > _startupFocusGuardUntil
            || OverlayOpen
            || _refocusingStartup
            || _allowTopMenuFocus
            || UiKit.TopBarIsOpen())
            return;

        Dispatcher.BeginInvoke(() =>
        {
            // All conditions are checked again after dispatch, and the handler acts only if
            // keyboard focus is still on the window itself.
            if (_refocusingStartup || OverlayOpen || DateTime.UtcNow > _startupFocusGuardUntil) return;
            if (_allowTopMenuFocus || UiKit.TopBarIsOpen()) return;
            if (!ReferenceEquals(Keyboard.FocusedElement, this)) return;
            _refocusingStartup = true;
            try
            {
                EnsureForegroundForPageFocus();
                FocusCurrentPage();
            }
            finally
            {
                _refocusingStartup = false;
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// _shown is set on Loaded. _applying is true while code changes the size or position, so
    /// LocationChanged ignores those moves. _userMoved records a real move by the user.
    /// </summary>
    private bool _shown;
    private bool _applying;
    private bool _userMoved;

    /// <summary>
    /// Static because the overlay methods are static. It records whether ShowOverlay hid the Frame,
    /// so HideOverlay only shows again what it hid.
    /// </summary>
    static bool _pageHiddenByOverlay;
    static IInputElement? _focusBeforeOverlay;

    /// <summary>
    /// Reads window.width and window.height, using 1024x780 when a value is 0 or missing. Minimum
    /// sizes are capped to the work area minus 40, but not below 200.
    /// </summary>
    void ApplyWindowSize()
    {
        try
        {
            int w = UiKit.Style("window", "width", 0);
            int h = UiKit.Style("window", "height", 0);
            int minW = UiKit.Style("window", "min_width", 0);
            int minH = UiKit.Style("window", "min_height", 0);

            var screenMin = SystemParameters.WorkArea;
            // For example, min_width 2000 on a 1920 px wide work area gives a MinWidth of 1880.
            if (minW > 0) MinWidth = Math.Min(minW, Math.Max(200, screenMin.Width - 40));
            if (minH > 0) MinHeight = Math.Min(minH, Math.Max(200, screenMin.Height - 40));
            var work = SystemParameters.WorkArea;
            if (w <= 0) w = 1024;
            if (h <= 0) h = 780;
            // 服务器没填就用默认；填了就服务器的。
            double tw = w, th = h;
            // 本地指定尺寸只在服务器给了窗口设定时生效
            if (UiKit.Style("window", "width", 0) > 0)
            {
                var saved = WindowSizeStore.Load();
                if (saved is ({ } sw, { } sh) && (minW <= 0 || sw >= minW) && (minH <= 0 || sh >= minH))
                {
                    tw = sw; th = sh;
                }
            }
            // Clamped to the work area minus 16 and to at least the minimum size. For example,
            // width 1500 on a 1366 px work area becomes 1350.
            tw = Math.Max(MinWidth, Math.Min(tw, work.Width - 16));
            th = Math.Max(MinHeight, Math.Min(th, work.Height - 16));
            // The previous _applying value is restored instead of false, because
            // ApplyServerWindowOnce also sets the flag around this call.
            bool was = _applying;
            _applying = true;
            // A half-pixel tolerance ignores rounding differences. The window is recentred only
            // when its size changed or its position was never set.
            bool changed = Math.Abs(Width - tw) > 0.5 || Math.Abs(Height - th) > 0.5;
            if (changed) { Width = tw; Height = th; }
            if (changed || double.IsNaN(Left) || double.IsNaN(Top))
                CenterOnScreen(work);
            _applying = was;
        }
        catch { }
    }

    /// <summary>
    /// Called on Loaded. From then on, moves count as user moves unless _applying is set.
    /// </summary>
    private void MarkShown() { _shown = true; _applying = false; }

    /// <summary>
    /// 按服务器窗口设定重新调整尺寸。
    /// 用户已经拖过窗口就不拽回去；同一进程只应用一次。
    /// </summary>
    public static void ApplyServerWindowOnce()
    {
        try
        {
            // The first call uses up the one-time application. If the user already moved the
            // window, it is used up without resizing.
            if (_appliedOnce) return;
            if (Application.Current?.MainWindow is not MainWindow mw) return;
            if (mw._userMoved) { _appliedOnce = true; return; }
            _appliedOnce = true;
            mw._applying = true;
            mw.ApplyWindowSize();
            mw._applying = false;
        }
        catch { }
    }
    static bool _appliedOnce;

    /// <summary>
    /// Centres the window on the primary screen's dimensions, then clamps it into the given area
    /// and floors it at 0. For example, a 1024x780 window on a 1920x1080 screen gives left 448 and
    /// top 150. A work-area bottom of 1040 allows a top of at most 260, so 150 stays.
    /// </summary>
    void CenterOnScreen(Rect area)
    {
        try
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            double sw = SystemParameters.PrimaryScreenWidth, sh = SystemParameters.PrimaryScreenHeight;
            double left = (sw - Width) / 2, top = (sh - Height) / 2;
            left = Math.Max(area.Left, Math.Min(left, area.Right - Width));
            top = Math.Max(area.Top, Math.Min(top, area.Bottom - Height));
            Left = Math.Max(0, left);
            Top = Math.Max(0, top);
        }
        catch { }
    }

    void SaveWindowSize()
    {
        try
        {
            // When the window is maximized or minimized, RestoreBounds is saved, so the normal
            // size is kept rather than the full-screen size.
            if (WindowState == WindowState.Normal) WindowSizeStore.Save(Width, Height);
            else WindowSizeStore.Save(RestoreBounds.Width, RestoreBounds.Height);
        }
        catch { }
    }

    static void FocusPageContent(Page page)
    {
        // Deferred to Loaded priority so the page's controls exist before FocusInitial runs. Only
        // IFocusablePage pages are handled.
        if (page is IFocusablePage fp)
            page.Dispatcher.BeginInvoke(() => { try { fp.FocusInitial(); } catch { } },
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Set by ShowOverlay and cleared by HideOverlay. When OverlayBackNavigates is true, closing
    /// the overlay with Back or Esc also goes back one page.
    /// </summary>
    public static bool OverlayOpen { get; private set; }
    public static bool OverlayBackNavigates { get; private set; }
    public static bool OverlayAllowEsc { get; private set; } = true;   // false：Esc 交给弹层自己处理
    /// <summary>
    /// A null scrim gives the default dark colour (18, 20, 28).
    /// </summary>
    public static System.Windows.Media.Brush? OverlayScrim { get; set; }

    /// <summary>
    /// When true, every overlay hides the Frame, as restoreBase does for a single call.
    /// </summary>
    public static bool HidePageWhileOverlay { get; set; } = false;

    // restoreBase：弹层盖住底下的页面（先藏起来），关弹层时再把它恢复出来
    public static void ShowOverlay(UIElement content, bool backNavigates = false, bool allowEsc = true, bool restoreBase = false)
    {
        // Pending overlay cleanup runs first, even when there is no MainWindow and the method then
        // returns with nothing changed.
        UiKit.RunOverlayCleanup();
        if (Application.Current?.MainWindow is not MainWindow mw) return;
        OverlayBackNavigates = backNavigates;
        OverlayAllowEsc = allowEsc;
        mw.OverlayHost.Visibility = Visibility.Visible;
        try
        {
            mw.OverlayHost.Background = OverlayScrim
                ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 20, 28));
        }
        catch { }
        // Only one overlay child exists at a time, so existing content is replaced.
        mw.OverlayHost.Children.Clear();
        mw.OverlayHost.Children.Add(content);
        try
        {
            // The saved focus is restored by HideOverlay. The Frame is disabled so its controls
            // cannot take input under the overlay.
            try { _focusBeforeOverlay = Keyboard.FocusedElement; } catch { }
            mw.RootFrame.IsEnabled = false;
            if (HidePageWhileOverlay || restoreBase) { mw.RootFrame.Visibility = Visibility.Hidden; _pageHiddenByOverlay = true; }
            OverlayOpen = true;
        }
        catch { }
        // OverlayHost itself is not focusable, so focus goes to its content.
        mw.OverlayHost.Focusable = false;
    }

    public static void HideOverlay()
    {
        UiKit.RunOverlayCleanup();
        try
        {
            if (Application.Current?.MainWindow is MainWindow wm)
            {
                wm.RootFrame.IsEnabled = true;
                // The Frame is shown again only if ShowOverlay hid it, and the flag is reset
                // either way.
                if (_pageHiddenByOverlay) wm.RootFrame.Visibility = Visibility.Visible;
                _pageHiddenByOverlay = false;
            }
            OverlayOpen = false;
            OverlayBackNavigates = false;
            OverlayAllowEsc = true;
        }
        catch { }
        if (Application.Current?.MainWindow is not MainWindow mw) return;
        mw.OverlayHost.Visibility = Visibility.Collapsed;
        try { mw.OverlayHost.Background = null; } catch { }
        mw.OverlayHost.Children.Clear();
        // Returns focus to the element that held it before the overlay. Nothing happens when none
        // was recorded.
        try { _focusBeforeOverlay?.Focus(); } catch { }
        _focusBeforeOverlay = null;
    }

    /// <summary>ESC/手柄B：关掉弹层；若菜单允许且可退回上级页，则再 GoBack。</summary>
    public static void CloseOverlayForBack()
    {
        // Read before closing, because HideOverlay resets OverlayBackNavigates. A
        // BottomMenuControl is closed through its own Close(false). Going back happens only when
        // the Frame can go back.
        bool go = OverlayBackNavigates;
        var mw = Application.Current?.MainWindow as MainWindow;
        BottomMenuControl? menu = null;
        if (mw != null)
        {
            foreach (var child in mw.OverlayHost.Children)
                if (child is BottomMenuControl bm) { menu = bm; break; }
        }
        if (menu != null) menu.Close(false);
        else HideOverlay();
        if (go && Nav.RootFrame != null && Nav.RootFrame.CanGoBack)
            Nav.GoBack();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        // The window handle first exists here, so the title bar colour is matched to the current
        // theme at this point.
        base.OnSourceInitialized(e);
        try
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            SetDarkTitleBar(!ThemeManager.IsLight);
        }
        catch { }
    }

    public void SetDarkTitleBar(bool dark)
    {
        if (_hwnd == IntPtr.Zero) return;
        try
        {
            // 1 asks for a dark title bar and 0 for a light one.
            int val = dark ? 1 : 0;
            DwmSetWindowAttribute(_hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref val, sizeof(int));
        }
        catch { }
    }

    /// <summary>
    /// Win32 imports for the title bar attribute and for the foreground and focus handling in
    /// EnsureForegroundForPageFocus.
    /// </summary>
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll")]
    static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);

    [DllImport("user32.dll")]
    static extern IntPtr SetFocus(IntPtr hwnd);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    /// <summary>
    /// The order matters: the chord is marked first, global hotkeys get the key before Alt menu
    /// handling, then come the Backspace sound, overlay Back/Esc, Esc on a root page and finally
    /// BoardPage keys.
    /// </summary>
    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        bool isAlt = e.Key == System.Windows.Input.Key.LeftAlt
                     || e.Key == System.Windows.Input.Key.RightAlt
                     || (e.Key == System.Windows.Input.Key.System
                         && (e.SystemKey == System.Windows.Input.Key.LeftAlt
                             || e.SystemKey == System.Windows.Input.Key.RightAlt));
        // 先标记和弦：Alt+T 与 Alt+L 都应是快捷键，松开时不得再打开顶部菜单。
        if (!isAlt && _altPressed) _altChordUsed = true;
        // 全局快捷键（Alt+字母 / F / Ctrl / 手柄补发）— 需略靠前于 Alt 唤菜单。
        if (UiKit.TryHotkey(null, e))
            return;
        if (isAlt && !SuppressTopMenuForCurrentPage)
        {
            // Only the first key-down of an Alt press takes a snapshot of whether the menu was
            // already active, and auto-repeats do not overwrite it. OnPreviewKeyUp uses the
            // snapshot to choose between closing and opening.
            if (!_altPressed)
            {
                _altChordUsed = false;
                _altMenuWasOpen = _allowTopMenuFocus
                    || TopMenuHost.IsKeyboardFocusWithin
                    || UiKit.TopBarIsOpen();
            }
            _altPressed = true;
            _altMenuGraceTimer?.Stop();
            // Each Alt key-down, repeats included, grants 2 s from now and stops the grace timer.
            _menuFocusAllowedUntil = DateTime.UtcNow.AddSeconds(2);
            if (!_allowTopMenuFocus)
            {
                try { Logs.W("menu", "收到 Alt：允许顶部菜单接管焦点"); } catch { }
            }
            _allowTopMenuFocus = true;
        }
        else if (!TopMenuHost.IsKeyboardFocusWithin)
        {
            // A non-Alt key while focus is outside the menu clears the flag. The deadline alone
            // cannot keep the menu allowed once the flag is false.
            _allowTopMenuFocus = false;
        }
        // 窗口级兜底：焦点在 Frame 里时 Page.PreviewKeyDown 也会收到 Backspace
        if (e.Key == System.Windows.Input.Key.Back && !UiKit.InTextBox()
            && (OverlayOpen || (Nav.RootFrame?.CanGoBack ?? false)))
            try { Sound.PlaySfx("eff_back"); } catch { }
        // Backspace in a text box, or Esc when the overlay keeps Esc for itself, returns without
        // handling the key, leaving it to the focused control.
        if (OverlayOpen)
        {
            if (e.Key == System.Windows.Input.Key.Back
                || e.Key == System.Windows.Input.Key.Escape)
            {
                // TextBox 里 Backspace 是删字，不关弹层
                if (e.Key == System.Windows.Input.Key.Back && UiKit.InTextBox()) return;
                if (e.Key == System.Windows.Input.Key.Escape && !OverlayAllowEsc) return;
                e.Handled = true;
                CloseOverlayForBack();
                return;
            }
        }
        // 根页上 Esc 直达「最小化到托盘」；有内部子页可退时 Esc 交给各页自己的 PreviewKeyDown。
        if (e.Key == System.Windows.Input.Key.Escape && !OverlayOpen
            && (Nav.RootFrame == null || !Nav.RootFrame.CanGoBack))
        {
            // Esc with no overlay on a page with nothing to go back to hides the window into the
            // tray with the hint.
            e.Handled = true;
            MinimizeToTray();
            return;
        }
        if (RootFrame.Content is BoardPage bp)
        {
            // The task is not awaited, so e.Handled here only reflects what the page set
            // synchronously.
            _ = bp.TryHandleKeyAsync(e);
            if (e.Handled) return;
        }
    }

    /// <summary>
    /// Alt 按下瞬间保存当时的真实菜单状态。
    /// </summary>
    private bool _altMenuWasOpen;

    /// <summary>
    /// Reacts only to an Alt release. If another key was pressed during the press (for example
    /// Alt+T), the permission is revoked. If the menu was active at key-down, submenus close and
    /// focus returns to the page, with the release marked handled. Otherwise the grace timer keeps
    /// the menu allowed for 1.6 s.
    /// </summary>
    private void OnPreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (!(e.Key == System.Windows.Input.Key.LeftAlt
              || e.Key == System.Windows.Input.Key.RightAlt
              || (e.Key == System.Windows.Input.Key.System
                  && (e.SystemKey == System.Windows.Input.Key.LeftAlt
                      || e.SystemKey == System.Windows.Input.Key.RightAlt))))
            return;
        // The values are copied and then reset, so the next Alt press starts clean.
        bool altMenuWasOpen = _altMenuWasOpen;
        bool chordUsed = _altChordUsed;
        _altPressed = false;
        _altChordUsed = false;
        _altMenuWasOpen = false;
        if (chordUsed)
        {
            ClearMenuFocusAllowance();
            return;
        }
        if (altMenuWasOpen)
        {
            // 再次 Alt：收起顶部菜单并回页面（窗口级：不依赖延后抓键）
            e.Handled = true;
            foreach (var item in TopMenuHost.Items)
                if (item is MenuItem mi) mi.IsSubmenuOpen = false;
            ClearMenuFocusAllowance();
            FocusCurrentPage();
            return;
        }
        // Opening: stay in grace window for X360 Alt+tap + synthesized ↓/Enter.
        ArmAltMenuFocusGrace();
    }

    /// <summary>
    /// Setting Muted to true also stops local TTS immediately.
    /// </summary>
    static bool _muted;
    /// <summary>全局静音（设置页 → Sound.Muted 镜像）。</summary>
    public static bool Muted { get => _muted; set { _muted = value; if (value) LocalTts.Stop(); } }

    private static string _lastLive = "";
    private static DateTime _lastLiveAt = DateTime.MinValue;

    /// <summary>
    /// Reports the window as neither a control nor a content element and gives it a fixed class
    /// name.
    /// </summary>
    private sealed class MainWindowPeer : System.Windows.Automation.Peers.WindowAutomationPeer
    {
        public MainWindowPeer(MainWindow owner) : base(owner) { }

        protected override bool IsControlElementCore() => false;

        protected override bool IsContentElementCore() => false;

        protected override string GetClassNameCore() => "MainWindow";
    }

    /// <summary>主程序启动时：若版本号与上次记录不同，念一句「更新完成，程序已启动」。</summary>
    private static void AnnounceIfUpdated()
    {
        try
        {
            // With no marker file, or an empty one, nothing is spoken. Only a recorded version
            // that differs from AppInfo.Version triggers the message, at ApplicationIdle priority.
            // The current version is written every time.
            var markerPath = System.IO.Path.Combine(AppPaths.DataDir(), "last_version.txt");
            string last = System.IO.File.Exists(markerPath)
                ? System.IO.File.ReadAllText(markerPath).Trim() : "";
            if (last.Length > 0 && last != AppInfo.Version)
                _inst?.Dispatcher.BeginInvoke(
                    () => Announce("更新完成，程序已启动"), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            System.IO.File.WriteAllText(markerPath, AppInfo.Version);
        }
        catch { }
    }

    /// <summary>全局 Announce（主界面隐藏时仍应能出声）。</summary>
    public static void Announce(string text)
    {
        // Does nothing when muted or for empty text. Local TTS is tried first, then the screen
        // reader. Only when both return false is the text written to GlobalLive, synchronously on
        // the UI thread.
        if (Muted) return;
        if (string.IsNullOrEmpty(text)) return;
        if (LocalTts.Speak(text)) return;
        if (ScreenReader.Speak(text)) return;
        // 兜底写入主界面的 GlobalLive（仅在没有任何 TTS 通道可用时降级）
        try
        {
            _inst?.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (text == _lastLive)
                        if ((DateTime.Now - _lastLiveAt).TotalSeconds < 2) text += "\u200B";
                    _lastLive = text; _lastLiveAt = DateTime.Now;
                    if (_inst.GlobalLive.Text != text) _inst.GlobalLive.Text = text;
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>异步版本，await 直到 TTS 播放完成（供需要串联的调用方使用）。</summary>
    /// <returns>是否已送出播报；静音或兜底写入失败时返回 false。</returns>
    public static async Task<bool> AnnounceAsync(string text)
    {
        // Muted returns false. Empty text returns true without speaking. Local TTS is awaited
        // until it finishes, while the screen reader path returns at once. The GlobalLive fallback
        // returns true once the write has been dispatched.
        if (Muted) return false;
        if (string.IsNullOrEmpty(text)) return true;
        if (await LocalTts.SpeakAndWaitAsync("default", text, 30000)) return true;
        if (ScreenReader.Speak(text)) return true;
        try
        {
            _inst?.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (text == _lastLive)
                        if ((DateTime.Now - _lastLiveAt).TotalSeconds < 2) text += "\u200B";
                    _lastLive = text; _lastLiveAt = DateTime.Now;
                    if (_inst.GlobalLive.Text != text) _inst.GlobalLive.Text = text;
                }
                catch { }
            });
            return true;
        }
        catch { return false; }
    }
}
