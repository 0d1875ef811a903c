/*
 * Turns route strings such as "chat?spec=x" into WPF pages and navigates one shared Frame. The
 * public entry points differ in how they skip repeats and trim the back stack. RouteToPage records
 * each built page with its normalized route, and a Navigated handler maps the landed page back to
 * that route so later calls can skip the current one. A second Navigated handler, attached lazily
 * by HookDrop, applies trims requested just before Navigate: first down to a target depth, then a
 * further count of entries. Until RootFrame is assigned, every method returns without navigating.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text;
using System.Windows.Controls;

namespace VelnoNex.Win;

public static class Nav
{
    /// <summary>
    /// Starts null despite the type; every method checks it before use.
    /// </summary>
    public static Frame RootFrame = null!;

    /// <summary>
    /// Set once HookRouteTracking has attached its handler, so the Frame never gets it twice.
    /// </summary>
    private static bool _routeHooked;
    /// <summary>
    /// Number of back entries the HookDrop handler removes on the next landing; it resets to 0
    /// there, and is only consumed once HookDrop has run.
    /// </summary>
    private static int _pendingDrop;
    /// <summary>
    /// Guards HookDrop so the trimming handler is attached only once.
    /// </summary>
    private static bool _dropHooked;

    /// <summary>Page 实例 → 它的路由串，供 Navigated 落地后得出当前路由（SameCurrentRoute 判重用）。</summary>
    private static readonly Dictionary<Page, string> _pageRoutes = new();
    /// <summary>
    /// Normalized route of the landed page, or "" when that page was not built by RouteToPage
    /// (GoHome and GoLogin create pages directly).
    /// </summary>
    private static string _currentRoute = "";

    // 同一条路由连续导航：700ms 内重复视为无操作。
    private static string _lastRoute = "";
    /// <summary>
    /// MinValue makes the first time gap far larger than 700ms, so the first call is never
    /// throttled.
    /// </summary>
    private static DateTime _lastRouteAt = DateTime.MinValue;

    /// <summary>落地后要把 back 栈截回的层数；HookDrop() 读到 _pendingDepth>=0 时丢掉多余的条目。</summary>
    private static int _pendingDepth = -1;

    /// <summary>顶层菜单第一次导航时 back 栈的条目数；之后 GoTopMenu 每次落地都把栈丢回到这个基线 + 1。</summary>
    private static int _topMenuBaseDepth = -1;

    /// <summary>
    /// Returns false only for a missing frame or an unknown route; every skipped repeat still
    /// returns true. The page is built and recorded before the repeat checks, even when it ends up
    /// unused.
    /// </summary>
    public static bool Go(string route)
    {
        if (RootFrame == null) return false;
        var page = RouteToPage(route);
        if (page == null) return false;
        try { Logs.W("nav", $"Go {route}"); } catch { }
        if (SameCurrentRoute(route)) return true;
        if (SameRouteTooSoon(route)) return true;
        // Compares page classes, not routes, so "farm?target=a" while a FarmPage is showing does
        // nothing.
        if (RootFrame.Content?.GetType() == page.GetType()) return true;
        RootFrame.Navigate(page);
        return true;
    }

    /// <summary>
    /// Compares the raw route string, not the normalized one. A throttled hit does not refresh the
    /// timestamp: "wallet" at 0ms is recorded, at 500ms it is ignored, and at 750ms it navigates
    /// again because 750 ≥ 700 measured from 0.
    /// </summary>
    private static bool SameRouteTooSoon(string route)
    {
        // An empty route is never throttled and never recorded.
        if (string.IsNullOrEmpty(route)) return false;
        var now = DateTime.Now;
        if (route == _lastRoute && (now - _lastRouteAt).TotalMilliseconds < 700)
        {
            try { Logs.W("nav", $"同一条路由 700ms 内重复，忽略一次：{route}"); } catch { }
            return true;
        }
        _lastRoute = route;
        _lastRouteAt = now;
        return false;
    }

    /// <summary>Navigated 钩子：落地后丢到只剩 _pendingDepth 层，再额外丢 _pendingDrop 层；栈回到基线时清掉顶层菜单基线。</summary>
    private static void HookDrop()
    {
        // Every caller that sets pending values calls this before Navigate, so the handler exists
        // when the landing fires.
        if (_dropHooked || RootFrame == null) return;
        _dropHooked = true;
        // Runs on every landing, including GoBack and navigations that set nothing pending, in
        // which case only the baseline check has any effect.
        RootFrame.Navigated += (_, _) =>
        {
            try
            {
                // The depth trim runs before the extra drop. With _pendingDepth 3, drop 2 and 6
                // entries, the stack goes to 3 and then to 1.
                if (_pendingDepth >= 0)
                {
                    var target = _pendingDepth;
                    // Cleared before trimming, so one request applies to one landing only.
                    _pendingDepth = -1;
                    DropBackTo(target);
                    try { Logs.W("nav", $"落地后丢到只剩 {target} 层"); } catch { }
                }
                var drop = _pendingDrop;
                _pendingDrop = 0;
                // Stops once nothing is left to go back to, so a drop larger than the stack
                // removes only what exists.
                for (var i = 0; i < drop && RootFrame != null && RootFrame.CanGoBack; i++)
                    RootFrame.RemoveBackEntry();
                if (drop > 0) { try { Logs.W("nav", $"落地后丢 {drop} 层"); } catch { } }

                // 栈层数回到基线，清掉 _topMenuBaseDepth，让下一次 GoTopMenu 重新记基线。
                if (_topMenuBaseDepth >= 0 && BackDepth() <= _topMenuBaseDepth)
                    _topMenuBaseDepth = -1;
            }
            catch { }
        };
    }

    /// <summary>
    /// Unlike Go, there is no page-class check: a same-class page with a different route is pushed.
    /// It also does not log and returns nothing.
    /// </summary>
    public static void GoForce(string route)
    {
        if (RootFrame == null) return;
        var page = RouteToPage(route);
        if (page == null) return;
        // 当前已是目标路由 → 无操作。
        if (SameCurrentRoute(route)) return;
        if (SameRouteTooSoon(route)) return;
        RootFrame.Navigate(page);
    }

    /// <summary>
    /// Same checks as GoForce, but reports the result and logs. It returns false only when the
    /// frame is missing or the route is unknown.
    /// </summary>
    public static bool GoForceTry(string route)
    {
        if (RootFrame == null) return false;
        var page = RouteToPage(route);
        if (page == null) return false;
        if (SameCurrentRoute(route))
        {
            try { Logs.W("nav", $"当前已是同一路由，忽略重复压页：{route}"); } catch { }
            return true;
        }
        if (SameRouteTooSoon(route)) return true;
        try { Logs.W("nav", $"GoForce {route}"); } catch { }
        RootFrame.Navigate(page);
        return true;
    }

    /// <summary>顶层菜单导航：第一次记下当时 back 栈的条目数作基线，之后每次落地都把栈丢回基线 + 1。</summary>
    public static bool GoTopMenu(string route)
    {
        // Works together with the HookDrop handler, which clears the baseline once any landing
        // leaves the stack at or below it.
        if (RootFrame == null) return false;
        var page = RouteToPage(route);
        if (page == null) return false;
        // 当前已是目标路由（用户在这一层菜单上再点一次）→ 原地无操作。
        if (SameCurrentRoute(route)) return true;
        // 极短时间内（<700ms）同一路由重跳 → 视为无操作。
        if (SameRouteTooSoon(route)) return true;
        HookDrop();
        // The first top-menu jump only records the baseline and trims nothing. Later jumps request
        // a trim to baseline + 1. For example, with base 2 and the user five entries deep,
        // choosing another menu leaves 3 entries after landing.
        if (_topMenuBaseDepth < 0) _topMenuBaseDepth = BackDepth();
        else _pendingDepth = _topMenuBaseDepth + 1;
        try { Logs.W("nav", $"TopMenu {route} base={_topMenuBaseDepth}"); } catch { }
        RootFrame.Navigate(page);
        return true;
    }

    /// <summary>导航到目标路由，落地后丢掉 drop 层（不判断当前是否已是目标页）。</summary>
    public static void GoReplaceForce(string route, int drop = 1)
    {
        // Attaches the handler before resolving the route. The only repeat check is the 700ms
        // throttle.
        if (RootFrame == null) return;
        HookDrop();
        var page = RouteToPage(route);
        if (page == null) return;
        if (SameRouteTooSoon(route)) return;
        try { Logs.W("nav", $"GoReplaceForce {route}"); } catch { }
        // Set only when a navigation actually follows, so an unknown or throttled route leaves the
        // previous pending value untouched.
        _pendingDrop = drop;
        RootFrame.Navigate(page);
    }

    /// <summary>替换当前这层：当前页已是同类型页面时 no-op，否则导航一次并在落地后丢掉 drop 层。</summary>
    public static void GoReplace(string route, int drop = 1)
    {
        // Skips only when the page class matches. It neither consults nor records the 700ms
        // throttle.
        if (RootFrame == null) return;
        var page = RouteToPage(route);
        if (page == null) return;
        // 当前已是目标页面 → no-op。
        if (RootFrame.Content?.GetType() == page.GetType()) return;
        HookDrop();
        _pendingDrop = drop;
        RootFrame.Navigate(page);
    }

    public static void GoHome()
    {
        // Clears the whole back stack first so home has no history. MainPage is built directly, so
        // _currentRoute becomes "" after landing.
        if (RootFrame == null) return;
        while (RootFrame.CanGoBack) RootFrame.RemoveBackEntry();
        RootFrame.Navigate(new MainPage());
        // Notifier and polling are started right after the Navigate request, without waiting for
        // the landing.
        Notifier.Start();
        UiKit.StartPoll(MainWindow.Announce);
    }

    /// <summary>当前 back 栈里有几条历史（不含当前页）。</summary>
    public static int BackDepth()
    {
        try
        {
            // Counts by enumerating the BackStack; any exception counts as 0.
            if (RootFrame == null) return 0;
            int d = 0;
            foreach (var _ in RootFrame.BackStack) d++;
            return d;
        }
        catch { return 0; }
    }

    /// <summary>把 BackStack 删到指定层数（每次最多删 8 层）。</summary>
    public static void DropBackTo(int targetDepth)
    {
        // At most 8 removals per call: from 12 entries with target 2, only 8 go and 4 remain.
        // BackDepth re-counts the stack on every pass.
        if (RootFrame == null) return;
        var guard = 0;
        while (guard++ < 8 && RootFrame.CanGoBack && BackDepth() > targetDepth)
            RootFrame.RemoveBackEntry();
    }

    /// <summary>按返回数据里的 nav 指令执行 replace / push / back。
    /// fallbackRoute 是本次请求的路由；data.nav 若给了 route 则以 nav 为准。</summary>
    public static void ApplyNav(System.Text.Json.JsonElement data, string fallbackRoute = "", int loginDepth = -1)
    {
        // Defaults are mode "replace" and drop 2 when data has no usable "nav" object. Each field
        // is optional, and a value of the wrong JSON type is ignored.
        if (RootFrame == null) return;
        var route = fallbackRoute ?? "";
        var mode = "replace"; var drop = 2; var clean = "";
        try
        {
            if (data.ValueKind == System.Text.Json.JsonValueKind.Object &&
                data.TryGetProperty("nav", out var nav) && nav.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                var r = nav.TryGetProperty("route", out var rr) && rr.ValueKind == System.Text.Json.JsonValueKind.String ? rr.GetString() ?? "" : "";
                if (r.Length > 0) route = r;
                var m = nav.TryGetProperty("mode", out var mm) && mm.ValueKind == System.Text.Json.JsonValueKind.String ? mm.GetString() ?? "" : "";
                if (m.Length > 0) mode = m;
                // Read as a double and truncated, so 1.9 becomes 1.
                if (nav.TryGetProperty("drop", out var dd) && dd.ValueKind == System.Text.Json.JsonValueKind.Number) drop = (int)dd.GetDouble();
                clean = nav.TryGetProperty("clean", out var cc) && cc.ValueKind == System.Text.Json.JsonValueKind.String ? cc.GetString() ?? "" : "";
            }
        }
        catch { }
        // Any mode other than "back" or "push" takes the replace path below.
        if (mode == "back") { GoBack(); return; }
        // Push goes through Go, so Go's repeat checks apply and no pending trim is set.
        if (mode == "push") { Go(route); return; }
        // The replace path has no same-route or throttle check.
        var page = RouteToPage(route);
        if (page == null) return;
        HookDrop();
        // 登录后清理：落地后把 back 栈截回登录发起时记下的层数。
        if (clean == "login" && loginDepth >= 0) _pendingDepth = loginDepth;
        _pendingDrop = drop;
        try { Logs.W("nav", $"ApplyNav replace {route} drop={drop}"); } catch { }
        RootFrame.Navigate(page);
    }

    /// <summary>
    /// False when the frame is null.
    /// </summary>
    public static bool CanGoBack() => RootFrame?.CanGoBack == true;

    /// <summary>清栈回登录页并停掉通知模块。</summary>
    public static void GoLogin()
    {
        // Clears the history before the login page, so back cannot return into the session.
        // Notifier is stopped before the Navigate request.
        if (RootFrame == null) return;
        while (RootFrame.CanGoBack) RootFrame.RemoveBackEntry();
        Notifier.Stop(); // 登出要停掉所有通知模块
        RootFrame.Navigate(new LoginPage());
    }

    /// <summary>返回上一页，然后把焦点钉回落地页里面。</summary>
    public static void GoBack()
    {
        // Focus pinning runs even when there was nothing to go back to.
        if (RootFrame != null && RootFrame.CanGoBack)
            RootFrame.GoBack();
        EnsureFocusInsidePage();
    }

    /// <summary>每 30ms 尝试一次，把焦点钉到当前页里面的控件上；焦点已在页内或尝试满 25 次即停止。</summary>
    public static void EnsureFocusInsidePage()
    {
        // Each call starts its own timer. Up to 25 ticks of 30ms give about 750ms of retries at
        // Background dispatcher priority.
        var dispatcher = RootFrame?.Dispatcher;
        if (dispatcher == null) return;
        var tries = 0;
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(30)
        };
        timer.Tick += (_, _) =>
        {
            tries++;
            // Keeps retrying while the frame has no content yet.
            if (RootFrame?.Content is not System.Windows.DependencyObject dobj)
            {
                if (tries >= 25) timer.Stop();
                return;
            }
            // 焦点已经落到本页里 → 停止，不抢焦。
            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.DependencyObject fe &&
                IsDescendantOf(fe, dobj))
            {
                timer.Stop();
                return;
            }
            // A null target, for example a list not yet loaded, just waits for the next tick.
            var target = FocusTarget(dobj);
            if (target != null && target.Focus())
            {
                timer.Stop();
                return;
            }
            if (tries >= 25) timer.Stop();
        };
        timer.Start();
    }

    /// <summary>起焦点 = 页内第一个列表里已选中的那一项（没有就选 Item[0]）；列表尚未可见或未加载时返回 null，
    /// 找不到列表再退到任意一个能收焦点的控件。</summary>
    private static System.Windows.UIElement? FocusTarget(System.Windows.DependencyObject page)
    {
        // Takes the first ListBox found depth-first; only that one list is considered.
        var list = FindDescendant<ListBox>(page);
        if (list != null)
        {
            // Returns null instead of falling back, so the timer waits for the list rather than
            // focusing some other control.
            if (!list.IsVisible || !list.IsLoaded) return null;
            // Side effect: a list with items and no selection gets item 0 selected.
            if (list.Items.Count > 0 && list.SelectedIndex < 0) list.SelectedIndex = 0;
            var selIdx = list.SelectedIndex >= 0 ? list.SelectedIndex : 0;
            // ContainerFromIndex yields null for an item whose container is not generated. In that
            // case the list itself is tried.
            if (list.ItemContainerGenerator.ContainerFromIndex(selIdx) is System.Windows.UIElement item && item.Focusable && item.Focus())
                return item;
            if (list.Focusable && list.IsVisible && list.IsEnabled) return list;
        }
        return FirstFocusable(page);
    }

    /// <summary>node 是不是 root 的后代（包括 root 自己）。</summary>
    private static bool IsDescendantOf(System.Windows.DependencyObject node, System.Windows.DependencyObject root)
    {
        // Inclusive: node == root counts as inside.
        var cur = node;
        while (cur != null)
        {
            if (ReferenceEquals(cur, root)) return true;
            // Climbs the visual parent for Visual or Visual3D nodes. It falls back to the logical
            // parent when that is null or the node is not visual.
            cur = (cur is System.Windows.Media.Visual || cur is System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(cur) : null) ?? System.Windows.LogicalTreeHelper.GetParent(cur);
        }
        return false;
    }

    /// <summary>
    /// Depth-first pre-order: a child's whole subtree is searched before its next sibling.
    /// </summary>
    private static T? FindDescendant<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
    {
        int count;
        // A node whose children cannot be counted is treated as a leaf.
        try { count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); }
        catch { return null; }
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T hit) return hit;
            var deeper = FindDescendant<T>(child);
            if (deeper != null) return deeper;
        }
        return null;
    }

    /// <summary>
    /// Same traversal as FindDescendant. The first visible, enabled, focusable element wins, and
    /// its own children are not searched.
    /// </summary>
    private static System.Windows.UIElement? FirstFocusable(System.Windows.DependencyObject root)
    {
        int count;
        try { count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); }
        catch { return null; }
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is System.Windows.UIElement ue && ue.Focusable && ue.IsVisible && ue.IsEnabled) return ue;
            var deeper = FirstFocusable(child);
            if (deeper != null) return deeper;
        }
        return null;
    }

    // —— 路由历史 ——
    private static string NormRoute(string route) => (route ?? "").Trim().TrimEnd('/').ToLowerInvariant();

    private static bool SameCurrentRoute(string route)
    {
        // Normalization trims spaces and a trailing slash and lowercases everything, query
        // included, so "Chat?spec=A/" equals "chat?spec=a".
        var norm = NormRoute(route);
        // An empty route never counts as current.
        return norm.Length > 0 && _currentRoute == norm;
    }

    private static void HookRouteTracking()
    {
        // The handler updates _currentRoute on every landing, including back navigation. A
        // returning page finds its route because the dictionary is keyed by page instance.
        if (_routeHooked || RootFrame == null) return;
        _routeHooked = true;
        RootFrame.Navigated += (_, e) =>
        {
            try
            {
                _currentRoute = e.Content is Page p && _pageRoutes.TryGetValue(p, out var r) ? r : "";
            }
            catch { _currentRoute = ""; }
        };
    }

    private static Page? RouteToPage(string route)
    {
        // Tracking is hooked lazily, on the first route that yields a page.
        var page = BuildPage(route);
        if (page != null)
        {
            HookRouteTracking();
            _pageRoutes[page] = NormRoute(route);
        }
        return page;
    }

    private static Page? BuildPage(string route)
    {
        // Only text before a second '?' is kept as the query. Path matching is exact and
        // case-sensitive, unlike NormRoute.
        var parts = route.Split('?');
        var path = parts[0];
        var query = parts.Length > 1 ? parts[1] : "";
        switch (path)
        {
            case "menu_page": return new MainPage(GetQuery(query, "page"), GetQuery(query, "title"));
            case "settings": return new SettingsPage();
            case "voice_library": return new VoiceLibraryPage();
            case "login": return new LoginPage();
            case "account": return new AccountPage();
            case "register": return new RegisterPage();
            case "profile": return new ProfilePage();
            case "theme": return new ThemePage();
            case "activity_hub": return new ActivityHubPage();
            case "hall": return new GameHallPage();   // 游戏大厅
            case "hall_cat":
                var hcat = GetQuery(query, "category");
                var hname = GetQuery(query, "name");
                // A missing category yields null, so the route counts as unknown.
                return hcat.Length > 0 ? new HallCatPage(hcat, hname) : null;   // 游戏大厅分类
            case "activity_list": return new ActivityListPage(GetQuery(query, "category"));
            case "activity_choice": return new ChoicePage(GetQuery(query, "key"));
            case "form": return new FormPage(GetQuery(query, "key"));
            case "forum_hub": return new ForumHubPage();
            case "forum": return new ForumPage();
            case "forum_newthread":
                var fntTitle = GetQuery(query, "title");
                var fntContent = GetQuery(query, "content");
                var fntBoard = GetQuery(query, "board");
                return new ForumNewThreadPage(fntTitle, fntContent, fntBoard);
            case "zdf":
                return new ZdfPage();
            case "zdf_login":
                return new ZdfLoginPage("zdf");
            case "forum_login":
                return new ZdfLoginPage("community");
            case "zdf_post":
                // A tid that is missing, non-numeric or ≤ 0 makes the route unknown.
                if (!int.TryParse(GetQuery(query, "tid"), out var zdfTid) || zdfTid <= 0) return null;
                return new ZdfPostPage(zdfTid);
            case "zdf_newthread":
                var zntTitle = GetQuery(query, "title");
                var zntContent = GetQuery(query, "content");
                var zntBoard = GetQuery(query, "board");
                return new ZdfNewThreadPage(zntTitle, zntContent, zntBoard);
            case "forum_post":
                if (!int.TryParse(GetQuery(query, "id"), out var fpid) || fpid<=0) return null;
                return new ForumPostPage(fpid);
            case "wallet": return new WalletPage();
            case "chat":
                var spec = GetQuery(query, "spec");
                return spec.Length > 0 ? new ChatPage(spec) : null;
            case "farm": return new FarmPage(GetQuery(query, "target"));
            case "ranch": return new RanchPage(GetQuery(query, "target"));
            case "pond": return new PondPage(GetQuery(query, "target"));
            case "pet_audio": return new PetAudioMapPage();
            case "dynamic_page": return new DynamicPagePage(GetQuery(query, "key"));
            case "ui_action":
                var action = GetQuery(query, "action");
                var key = GetQuery(query, "key");
                // The key defaults to the action name when absent.
                if (key.Length == 0) key = action;
                return action.Length > 0 ? new DynamicPagePage(key, action) : null;
            case "query_hub": return new QueryPage(GetQuery(query, "parent"), GetQuery(query, "name"));
            case "query_detail": return new QueryDetailPage(GetQuery(query, "url"), GetQuery(query, "title"));
            case "query_web": return new QueryDetailPage(GetQuery(query, "url"), GetQuery(query, "name"));
            case "query_result":
                // Without "extra", remaining parameters become a JSON object of strings. For
                // "action=q&city=a%20b&x", extra is {"city":"a b","x":""}.
                var extra = GetQuery(query, "extra");
                if (extra.Length == 0)
                {
                    var things = new System.Collections.Generic.List<string>();
                    foreach (var seg in query.Split('&'))
                    {
                        if (seg.Length == 0) continue;
                        var name = seg.Split('=')[0];
                        // These names are passed separately to QueryResultPage, so they are left
                        // out of the JSON.
                        if (name == "action" || name == "name" || name == "extra" || name == "nosearch") continue;
                        things.Add(seg);
                    }
                    if (things.Count > 0)
                    {
                        var jsonSb = new System.Text.StringBuilder("{");
                        for (int iq = 0; iq < things.Count; iq++)
                        {
                            var seg = things[iq];
                            var eq = seg.IndexOf('=');
                            var qk = eq > 0 ? seg.Substring(0, eq) : seg;
                            var qv = eq > 0 ? System.Uri.UnescapeDataString(seg.Substring(eq + 1)) : "";
                            if (iq > 0) jsonSb.Append(',');
                            // Keys only lose double quotes and are not unescaped. Values are
                            // unescaped, then backslashes and quotes are escaped.
                            jsonSb.Append('"').Append(qk.Replace("\"", "")).Append("\":\"").Append(qv.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
                        }
                        jsonSb.Append('}');
                        extra = jsonSb.ToString();
                    }
                }
                return new QueryResultPage(GetQuery(query, "action"), GetQuery(query, "name"), extra, GetQuery(query, "nosearch"));
            case "board":
                var game = GetQuery(query, "game");
                // A failed parse leaves the table at 0.
                int.TryParse(GetQuery(query, "table"), out var boardTable);
                return game.Length > 0 ? new BoardPage(game, GetQuery(query, "title"), boardTable) : null;
            case "cards":
                var cardGame = GetQuery(query, "game");
                var mode = GetQuery(query, "mode");
                int.TryParse(GetQuery(query, "table"), out var table);
                // The room flag is true only for exactly "1".
                return cardGame.Length > 0 ? new CardTablePage(cardGame, mode, table, GetQuery(query, "title"), GetQuery(query, "room") == "1") : null;
            case "arcade":
                var arcadeGame = GetQuery(query, "game");
                return arcadeGame.Length > 0 ? new ArcadePage(arcadeGame, GetQuery(query, "title")) : null;
            case "bj":
                int.TryParse(GetQuery(query, "table"), out var bjTable);
                return new BlackjackPage(GetQuery(query, "game"), GetQuery(query, "mode"), bjTable, GetQuery(query, "title"), GetQuery(query, "room") == "1");
            case "table":
                int.TryParse(GetQuery(query, "table"), out var zjhTable);
                // "table" and "zjh" build the same ZhaJinHuaPage from the same parameters.
                return new ZhaJinHuaPage(GetQuery(query, "game"), GetQuery(query, "mode"), zjhTable, GetQuery(query, "title"), GetQuery(query, "room") == "1");
            case "zjh":
                int.TryParse(GetQuery(query, "table"), out var zjhTable2);
                return new ZhaJinHuaPage(GetQuery(query, "game"), GetQuery(query, "mode"), zjhTable2, GetQuery(query, "title"), GetQuery(query, "room") == "1");
            case "rooms":
                var roomsGame = GetQuery(query, "game");
                return roomsGame.Length > 0 ? new GameRoomListPage(roomsGame, GetQuery(query, "title")) : null;
            case "radio_hub": return new RadioHubPage();      // 广播站
            case "radio_list": return new RadioListPage(GetQuery(query, "cat"));
            case "fishing_casual": return new FishingCasualPage();     // 休闲玩法
            case "fishing_arcade": return new FishingArcadePage();     // 街机玩法
            case "fishing_net": return new FishingNetPage();           // 网络玩法
            case "exchange": return new ExchangePage();
            case "ledger": return new LedgerPage();                   // 中奖记录
            case "member": return new MemberPage();
            case "diamond": return new DiamondPage();
            case "premium": return new PremiumPage();
            case "about": return new AboutPage();
            case "update": return new UpdatePage();
            case "rules":
                var rulesCategory = GetQuery(query, "category");
                // The category defaults to "rules" when absent.
                return new RulesPage(rulesCategory.Length > 0 ? rulesCategory : "rules");
            case "rule":
                // Any integer is accepted here, including 0 and negatives.
                if (!int.TryParse(GetQuery(query, "id"), out var ruleId)) return null;
                return new RuleDetailPage(ruleId);
        }
        return null;
    }

    /// <summary>
    /// Returns the first exact, case-sensitive key match, unescaped. A missing key gives "".
    /// </summary>
    private static string GetQuery(string query, string key)
    {
        foreach (var item in query.Split('&'))
        {
            var pair = item.Split('=');
            // An item holding more than one '=', such as "url=a=b", splits into three parts and is
            // skipped.
            if (pair.Length == 2 && pair[0] == key) return Uri.UnescapeDataString(pair[1]);
        }
        return "";
    }
}
