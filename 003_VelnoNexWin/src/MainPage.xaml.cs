// MainPage.cs - 菜单页 (HOME / 各二级菜单页)。
//
// 从服务端 menu 接口拿 [{"text","act"}] 列表 (key=当前页名),
// 回车按条目的 act 跳转 (menu_page* 强制入栈), 退格返回上一页。
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class MainPage : Page, IFocusablePage {
    /// <summary>
    /// One menu row: Key identifies the row when the bound collection is refreshed, Name is the
    /// displayed text (ToString returns it, so the list shows it), and Route is the act followed on
    /// Enter. An empty Route marks a row that cannot be opened.
    /// </summary>
    public sealed class MenuEntry {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Route { get; set; } = "";
        public override string ToString() => Name;
        /// <summary>
        /// Overwrites this entry's fields in place, so an item already in the bound collection
        /// keeps its identity while its text changes; a null source is ignored.
        /// </summary>
        public void CopyFrom(MenuEntry o) { if (o == null) return; Key = o.Key; Name = o.Name; Route = o.Route; }
    }

    /// <summary>
    /// Page name sent to the menu request, and compared with "home" to decide whether Backspace
    /// goes back.
    /// </summary>
    private readonly string _page;
    /// <summary>
    /// The parameterless form builds the home page with no title.
    /// </summary>
    public MainPage() : this("home", "") { }
    private readonly List<MenuEntry> _items = new();
    private readonly ObservableCollection<MenuEntry> _view = new();
    /// <summary>
    /// Row last chosen while the list had keyboard focus. It is clamped before each use because a
    /// reload may return fewer rows.
    /// </summary>
    private int _lastIndex;
    private int _loadSeq;            // 防止并发刷新打乱顺序
    /// <summary>
    /// Set around code-driven selection changes so the SelectionChanged handler does not treat them
    /// as the user's position.
    /// </summary>
    private bool _restoring;
    /// <summary>
    /// Makes the automation focus event fire at most once per page instance.
    /// </summary>
    private bool _initialFocusSignaled;
    /// <summary>
    /// Loaded and IsVisibleChanged can both start a load; while one runs, the other returns at
    /// once.
    /// </summary>
    private bool _loadingMenu;
    private Window _hostWindow;
    /// <summary>
    /// Each focus request takes a new number, so an older retry loop stops as soon as a newer
    /// request exists.
    /// </summary>
    private int _focusSeq;           // 组件级焦点调用代次 (竞态防护)

    // 每个菜单页都是独立实例（MainPage_{page}），数据由路由传入，
    // 不再依赖全局 CurrentPage（多页预创建后它会被后加载的页覆盖）。
    public MainPage(string page, string title) {
        // A blank page name falls back to "home"; otherwise it is trimmed, so " shop " becomes
        // "shop".
        _page = string.IsNullOrWhiteSpace(page) ? "home" : page.Trim();
        InitializeComponent();
        MainList.ItemsSource = _view;           // 稳定可观测集合, 刷新时原位更新
        if (!string.IsNullOrWhiteSpace(title)) Title = title.Trim();
        MainList.SelectionChanged += (s, e) => {
            // Records the index only when the user moved it inside the focused list, not during a
            // programmatic restore.
            if (!_restoring && MainList.SelectedIndex >= 0 && MainList.IsKeyboardFocusWithin)
                _lastIndex = MainList.SelectedIndex;
        };
        // 首次加载
        Loaded += async (s, e) => await LoadMenuAsync();
        // NOREC 入栈复用同一实例（Visibility 切换），回到可见时若无数据则取数，否则恢复焦点。
        IsVisibleChanged += async (s, e) => {
            if (!IsVisible) return;
            // An empty view means nothing has loaded yet, so fetch; otherwise only restore focus
            // to the remembered row.
            if (_view.Count == 0) await LoadMenuAsync();
            else FocusInitial();
        };
        Loaded += OnPageLoaded;
        Unloaded += OnPageUnloaded;
    }

    private void OnPageLoaded(object sender, RoutedEventArgs e) {
        Window host = Window.GetWindow(this);
        try { Logs.W("focus", "page loaded host=" + (host != null) + " active=" + (host?.IsActive ?? false)); } catch { }
        // If the page now sits in a different window, the old window's handler is detached so that
        // window no longer drives this page.
        if (_hostWindow != null && !ReferenceEquals(_hostWindow, host)) _hostWindow.Activated -= OnHostActivated;
        _hostWindow = host;
        if (_hostWindow != null) {
            // Removing before adding keeps exactly one subscription even when Loaded fires again
            // for the same window.
            _hostWindow.Activated -= OnHostActivated;
            _hostWindow.Activated += OnHostActivated;
            // An already active window raises no new Activated event, so the handler is queued at
            // idle as if one had arrived.
            if (_hostWindow.IsActive) _ = Dispatcher.BeginInvoke(
                new Action(() => OnHostActivated(_hostWindow, EventArgs.Empty)), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    private void OnPageUnloaded(object sender, RoutedEventArgs e) {
        if (_hostWindow != null) _hostWindow.Activated -= OnHostActivated;
        _hostWindow = null;
    }

    private void OnHostActivated(object sender, EventArgs e) {
        try { Logs.W("focus", "host activated items=" + _items.Count); } catch { }
        // 顶部菜单交互中（展开/前景化）禁止页面再从菜单上抢走焦点，
        // 否则菜单打开的瞬间就会被关掉。
        if (sender is MainWindow mw && mw.IsTopMenuInteractionActive) {
            try { Logs.W("menu", "主菜单页激活：顶部菜单交互中，取消页面抢焦"); } catch { }
            return;
        }
        // The page may be hidden, or still have no rows yet.
        if (!IsVisible || _items.Count == 0) return;
        // Clamps into range: with 3 rows, a _lastIndex of 7 gives 2, and a negative value gives 0.
        var index = Math.Max(0, Math.Min(_lastIndex, _items.Count - 1));
        _ = Dispatcher.BeginInvoke(new Action(() => FocusItemAsync(index)), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // ----------------------------- 数据 -----------------------------

    private async Task LoadMenuAsync() {
        if (_loadingMenu) return;
        _loadingMenu = true;
        try { await LoadMenuCoreAsync(); } finally { _loadingMenu = false; }
    }

    private async Task LoadMenuCoreAsync() {
        // Takes a new load number; the check after the await drops a result once a later load has
        // started.
        var seq = ++_loadSeq;
        var target = new List<MenuEntry>();
        try {
            // menu 接口一次拿齐 [{text,act}]
            JsonElement rows = await ApiClient.Call("menu", new { g = _page, v = SessionState.GameName });
            var ui = UiKit.RowsLoose(rows);
            // The key joins the route and the text, so act "shop" with text "Buy" gives
            // "r:shop|Buy".
            foreach (var r in ui) target.Add(new MenuEntry { Name = r.Text, Route = r.Act, Key = "r:" + r.Act + "|" + r.Text });
        }
        catch (Exception ex) {
            // A failure becomes one row showing the error. Its Route is empty, so Enter does
            // nothing on it.
            target.Add(new MenuEntry { Name = "连接服务器失败：" + ex.Message });
        }
        // An empty reply still shows one placeholder row, so the list never ends up with no rows.
        if (target.Count == 0) target.Add(new MenuEntry { Name = "暂无内容" });
        if (seq != _loadSeq) return; // 已有更新的刷新在进行
        _items.Clear(); _items.AddRange(target);
        // 重复的 Key 按出现次序附加 "#n", 保证集合内每条 Key 唯一; 唯一 Key 保持不变。
        var occurrences = new Dictionary<string, int>();
        // These are the same objects held in _items, so the renamed keys show there too. Example:
        // keys A, A, A become A, A#1, A#2.
        foreach (var e in target) {
            occurrences.TryGetValue(e.Key, out var seen);
            occurrences[e.Key] = seen + 1;
            if (seen > 0) e.Key = e.Key + "#" + seen;
        }
        // Passes Key as the matching key and CopyFrom as the update, so existing rows can be
        // refreshed in place.
        StableList.Apply(_view, target, e => e.Key, (o, n) => o.CopyFrom(n));
        if (_items.Count > 0) {
            var idx = _lastIndex;
            if (idx < 0) idx = 0;
            if (idx >= _items.Count) idx = _items.Count - 1;
            // _restoring stops the SelectionChanged handler from recording this programmatic
            // change.
            _restoring = true; MainList.SelectedIndex = idx; _restoring = false;
            FocusItemAsync(idx);
        }
    }

    /// <summary>
    /// Brings the host window forward, waits 50 ms, then makes up to 25 tries, 40 ms apart, to
    /// focus the row's ListBoxItem. The container may not exist until layout has generated it.
    /// </summary>
    private async Task FocusItemAsync(int index) {
        if (index < 0 || index >= _items.Count) return;
        var seq = ++_focusSeq;
        var host = Window.GetWindow(this);
        var mw = host as MainWindow;
        if (mw != null && mw.IsTopMenuInteractionActive) {
            try { Logs.W("menu", "页面聚焦取消：顶部菜单正在交互"); } catch { }
            return;
        }
        try { var cur = Keyboard.FocusedElement as FrameworkElement;
            Logs.W("focus", "focus enter idx=" + index + " items=" + _items.Count + " active=" + (host?.IsActive ?? false)
                + " current=" + (cur?.GetType().Name ?? "null") + "/" + cur?.Name); } catch { }
        // 确保宿主窗口处于激活状态（后台时先前置），同时也激活自身的 WPF 焦点链路。
        if (host != null) {
            try {
                if (!host.IsActive) host.Activate();
                host.Focus();
                if (host is MainWindow fg) fg.EnsureForegroundForPageFocus();
            } catch { }
            await Task.Delay(50);
        }
        // Each try gives up if a newer focus request exists or the top menu is in use.
        for (var attempt = 0; attempt < 25; attempt++) {
            if (seq != _focusSeq) return;
            var mwAttempt = Window.GetWindow(this) as MainWindow;
            if (mwAttempt != null && mwAttempt.IsTopMenuInteractionActive) return;
            // The container is null until it has been generated; the UpdateLayout below forces
            // generation before the next try.
            var li = MainList.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
            if (li != null && li.DataContext != null) {
                try { MainList.ScrollIntoView(li); } catch { }
                li.Focusable = true;
                // Sets logical focus within the window's focus scope, or within the page when it
                // has no window.
                DependencyObject scope = host ?? (DependencyObject)this;
                try { FocusManager.SetFocusedElement(scope, li); } catch { }
                try { li.Focus(); } catch { }
                try { Keyboard.Focus(li); } catch { }
                // 从第 3 次尝试起, 焦点仍未落到 item 上时, 用 ListBox.MoveFocus 强制遍历一次。
                if (!li.IsKeyboardFocusWithin && attempt >= 2) {
                    try { MainList.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)); } catch { }
                }
                // Logs tries 0 to 3 and then every fifth (5, 10, 15, 20) to limit log volume.
                if (attempt < 4 || attempt % 5 == 0) {
                    try { var fe = Keyboard.FocusedElement as FrameworkElement;
                        Logs.W("focus", "attempt=" + attempt + " liFocus=" + li.IsKeyboardFocusWithin
                            + " current=" + (fe?.GetType().Name ?? "null") + "/" + fe?.Name); } catch { }
                }
                if (li.IsKeyboardFocusWithin) {
                    ConfirmItemFocus(li);
                    // Runs without being awaited; it keeps checking focus after this method has
                    // returned.
                    _ = StabilizeInitialFocusAsync(li);
                    return;
                }
            }
            try { MainList.UpdateLayout(); } catch { }
            await Task.Delay(40);
            if (seq != _focusSeq) return;
        }
    }

    public void FocusInitial() {
        if (_items.Count == 0) return;
        // Same clamping as on activation; an empty list returns before any index is computed.
        var index = Math.Max(0, Math.Min(_lastIndex, Math.Max(0, _items.Count - 1)));
        _ = FocusItemAsync(index);
    }

    // 焦点确认: 空闲时再次设置, 确认菜单项真正获得焦点。
    private void ConfirmItemFocus(ListBoxItem item) {
        // Re-applies focus twice, first at ApplicationIdle and then at the later ContextIdle. Only
        // the second pass signals automation focus.
        _ = Dispatcher.BeginInvoke(new Action(() => {
            var mw = Window.GetWindow(this) as MainWindow;
            if (mw != null && mw.IsTopMenuInteractionActive) return;
            if (IsVisible && !item.IsKeyboardFocusWithin) {
                try { FocusManager.SetFocusedElement(this, item); } catch { }
                try { item.Focus(); } catch { }
                try { Keyboard.Focus(item); } catch { }
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        _ = Dispatcher.BeginInvoke(new Action(() => {
            var mw = Window.GetWindow(this) as MainWindow;
            if (mw != null && mw.IsTopMenuInteractionActive) return;
            if (IsVisible && !item.IsKeyboardFocusWithin) {
                try { FocusManager.SetFocusedElement(this, item); } catch { }
                try { item.Focus(); } catch { }
                try { Keyboard.Focus(item); } catch { }
            }
            SignalInitialFocus(item);
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void SignalInitialFocus(ListBoxItem item) {
        // Fires at most once, and only while the page is visible and the item really holds
        // keyboard focus.
        if (_initialFocusSignaled || !IsVisible || !item.IsKeyboardFocusWithin) return;
        // 只在确认 item 获得焦点后显式触发自动化焦点事件。
        _initialFocusSignaled = true;
        // Uses the item's existing automation peer or creates one, then raises the focus-changed
        // event for UI Automation clients.
        var peer = UIElementAutomationPeer.FromElement(item)
                   ?? UIElementAutomationPeer.CreatePeerForElement(item);
        peer?.RaiseAutomationEvent(AutomationEvents.AutomationFocusChanged);
    }

    private async Task StabilizeInitialFocusAsync(ListBoxItem item) {
        // Checks again after 200, 500 and 1000 ms of further waiting, about 1.7 s in total.
        foreach (var delay in new[] { 200, 500, 1000 }) {
            await Task.Delay(delay);
            if (!IsVisible || Window.GetWindow(this) is not MainWindow mw || !mw.IsActive) return;
            if (mw.IsTopMenuInteractionActive) return;
            var currentFocus = Keyboard.FocusedElement;
            if (!item.IsKeyboardFocusWithin) {
                // Focus held by some element other than the window itself is left alone.
                if (currentFocus != null && !ReferenceEquals(currentFocus, mw)) return;
                mw.EnsureForegroundForPageFocus();
                try { FocusManager.SetFocusedElement(mw, item); } catch { }
                try { item.Focus(); } catch { }
                try { Keyboard.Focus(item); } catch { }
                if (item.IsKeyboardFocusWithin) SignalInitialFocus(item);
            }
        }
    }

    // ----------------------------- 按键 -----------------------------

    private void OnPreviewKeyDown(object sender, KeyEventArgs e) {
        // Tab 不在菜单内移动焦点
        if (e.Key == Key.Tab) { e.Handled = true; return; }
        if (e.Key == Key.Return) {
            // Only rows with a route open something; error and placeholder rows leave Enter
            // unhandled.
            if (MainList.SelectedItem is MenuEntry me && me.Route.Length > 0) {
                e.Handled = true;
                // Remembers the row, so coming back to this page restores the same selection.
                if (MainList.SelectedIndex >= 0) _lastIndex = MainList.SelectedIndex;
                // Routes starting with "menu_page" go through GoForce; all others use Go.
                if (me.Route.StartsWith("menu_page")) Nav.GoForce(me.Route); else Nav.Go(me.Route);
            }
        }
        else if (e.Key == Key.Back) { e.Handled = true; if (_page != "home") Nav.GoBack(); }
    }

    /// <summary>
    /// Returns the named property when it is a JSON string; a missing property or any other kind
    /// gives "".
    /// </summary>
    private static string Str(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";

}
