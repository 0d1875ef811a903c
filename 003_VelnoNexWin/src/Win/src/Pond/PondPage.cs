/*
 * Drives a server-backed pond game through one keyboard-driven list, a right-click or context-key
 * menu, and a stack of view keys. RenderAsync reads the top view key and calls the matching server
 * action through ApiClient. It turns the reply into Item rows, mostly through FromRows, then
 * passes them to SetList and FocusFirst. Enter on a row goes to ExecuteAsync, which either pushes
 * a new view key or runs an action. An action runner plays a sound, calls the server, stores any
 * returned balance, re-renders, and then announces the result after a short delay. Focus is
 * remembered per view, by row Kind and by index, and the shared _busy flag and the 300 ms
 * _actionDoneMs window stop a second action from starting while one is running or has just
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelnoNex.Win
{
    /// 鱼塘模块页。
    ///
    /// 方向键列表 + 右键菜单 + 返回栈；
    /// 菜单与数据必须全来自服务端；客户端只刷新和展示。
    public partial class PondPage : Page
    {
        /// <summary>
        /// One list row. Name is the text shown when there is no badge. Kind is the key that
        /// ExecuteAsync dispatches on, and an empty Kind makes the row inert. CallAct and
        /// CallParams let a row declared by the server carry its own server action.
        /// </summary>
        public sealed class Item
        {
            public string Name { get; set; } = "";
            public string Kind { get; set; } = "";
            public string Badge { get; set; } = "";
            string _badgeName = "";
            /// <summary>
            /// An unset or empty badge name falls back to Name, so a badged row still reads its
            /// main text before the badge.
            /// </summary>
            public string BadgeName { get { return _badgeName.Length > 0 ? _badgeName : Name; } set { _badgeName = value; } }
            /// 徽标后的其余文字，原样参与可访问文本。
            public string BadgeRest { get; set; } = "";
            public double BadgeFontSize { get; set; } = 14;
            public Brush? BadgeBackground { get; set; } = null;
            public Brush? BadgeForeground { get; set; } = null;
            public string CallAct { get; set; } = "";
            public string CallParams { get; set; } = "";
            /// <summary>
            /// Example: BadgeName "A", Badge "3" and BadgeRest "x" give "A，3x". With an empty Badge
            /// the text is just Name, and BadgeName and BadgeRest are ignored.
            /// </summary>
            public string AccessibleText { get { return Badge.Length > 0 ? BadgeName + "，" + Badge + BadgeRest : Name; } }
            /// <summary>
            /// Returning AccessibleText keeps any string rendering of the row identical to the
            /// accessible reading.
            /// </summary>
            public override string ToString() { return AccessibleText; }
        }

        /// <summary>
        /// One menu entry. An empty Kind marks a label: PopulateMenu adds it as a disabled item,
        /// and ShowOpsMenu drops it.
        /// </summary>
        public sealed class OpItem
        {
            public string Name { get; set; } = "";
            public string Kind { get; set; } = "";
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Mirrors the rows last passed to SetList. FocusFirst and FocusListIndex check their
        /// indexes against this list rather than against the control.
        /// </summary>
        private readonly List<Item> _items = new List<Item>();
        /// <summary>
        /// View keys, with the current view on top. The constructor, ResetForFreshEntry and the
        /// unknown-key branch of RenderAsync each leave at least one entry, and Back at a single
        /// entry leaves the page.
        /// </summary>
        private readonly List<string> _stack = new List<string>();
        /// <summary>
        /// Selected index per view key, written by SaveFocus and FocusFirst. FocusFirst uses it
        /// only when neither a remembered Kind nor _restoreIndex applies.
        /// </summary>
        private readonly Dictionary<string, int> _focus = new Dictionary<string, int>();
        /// 刷新后优先按行身份回到原来的菜单；序号只作没有身份可查时的兜底。
        private readonly Dictionary<string, string> _focusKinds = new Dictionary<string, string>();
        /// <summary>
        /// Makes RefreshStealAsync single-flight: a call that arrives while a refresh is in
        /// progress returns at once instead of issuing a second request.
        /// </summary>
        private bool _stealRefreshing = false;

        /// 偷菜清单和主界面一样先画本机快照，再在后台刷新。副本避免“取消已偷”
        /// 的原地改写影响上一帧，也不会把同一批可变对象同时交给两个 ListBox。
        static List<Item> CloneRows(IEnumerable<Item> rows)
        {
            // Only Name and Kind are copied. Badges, brushes and CallAct from the source rows are
            // not carried into the clone.
            return new List<Item>(System.Linq.Enumerable.Select(rows, x => new Item { Name = x.Name, Kind = x.Kind }));
        }
        /// <summary>
        /// Last known steal list, from the local cache or the server. SetList only ever receives a
        /// clone of it.
        /// </summary>
        private List<Item> _stealRows = new List<Item>();

        /// <summary>
        /// Per-pool facts parsed from the "pools" array of pond_pools. Tier defaults to 1, and
        /// Empty and Baby are derived from the state string.
        /// </summary>
        sealed class PenMeta
        {
            public int Slot;
            public bool Empty, Baby, Dirty, Ready;
            public int UpCost;
            public string State = "", Text = "", Next = "";
            public int Tier = 1;
        }

        /// <summary>
        /// Slots whose egg_ready flag was JSON true in the latest pools render. It is cleared at
        /// the start of each such render.
        /// </summary>
        private readonly List<int> _readyPens = new List<int>();
        /// <summary>
        /// Slot-to-meta map refilled on every pools render. OpenPenMenuAsync refuses any slot
        /// missing here, so a pool menu can only open after the pools view has loaded.
        /// </summary>
        private readonly Dictionary<int, PenMeta> _penMeta = new Dictionary<int, PenMeta>();
        /// <summary>
        /// Produce item of the open sell menu. "do_sell:" menu rows sell this item.
        /// </summary>
        private string _menuItem = "";
        /// <summary>
        /// List row to refocus after a menu closes or a menu action finishes. -1 means none, and
        /// ResetMenuState clears it.
        /// </summary>
        private int _returnIndex = -1;
        /// <summary>
        /// Pool slot of the open pool menu, -1 when none. It is read by do_pen, do_upgrade_to and
        /// do_goto_buy_animal menu rows.
        /// </summary>
        private int _menuSlot = -1;
        /// <summary>
        /// Friend key sent with steal and help actions. It is set on construction with a target and
        /// on every friend-view render.
        /// </summary>
        private string _viewTarget = "";
        /// 一次性恢复位置：为真实结果播报让出队列后回到同一塘/同一箱，别落到第一项。
        private int _restoreIndex = -1;
        /// <summary>
        /// Last balance reported by the server. It is shown as the last row of the fish-buying
        /// lists.
        /// </summary>
        private long _balance;
        /// <summary>
        /// Starts at 0, so the first home render only records the level and never announces a
        /// level-up.
        /// </summary>
        private int _lastLevel;
        private bool _busy;
        /// <summary>
        /// Tick count when the last action finished. ExecuteAsync ignores Enter for 300 ms after
        /// it.
        /// </summary>
        private long _actionDoneMs;

        /// target 非空（k-v 传进来）时直接进好友鱼塘视图。
        public PondPage(string target = "")
        {
            InitializeComponent();

            // With a target, the friend view is the only stack entry, so Back from it leaves the
            // page directly.
            if (target.Length > 0)
            {
                _stack.Add("farm_view:" + target);
                _viewTarget = target;
            }
            else
            {
                _stack.Add("root");
            }

            // Every load re-registers the view-jump callback and renders the top view. On unload
            // the callback is removed and the stack reset, so a later load starts at root even if
            // the page was built with a target.
            Loaded += async (s, e) =>
            {
                UiKit.ViewJump = v => ViewJumpTo(v);
                await RenderAsync();
            };
            Unloaded += (s, e) => { UiKit.ViewJump = null; ResetForFreshEntry(); };
        }

        private void ViewJumpTo(string v)
        {
            // Jumps are ignored while the page is hidden or when the key is empty.
            if (!IsVisible || v.Length == 0) return;
            PushViewAsync(v);
        }

        private string CurrentView()
        {
            // Falls back to "root" if the stack is ever empty.
            return _stack.Count > 0 ? _stack[_stack.Count - 1] : "root";
        }

        /// 记忆植根于“这一次进入”，而不是整个应用会话：焦点和旧视图状态直接丢弃。
        void ResetForFreshEntry()
        {
            // The order of these calls does not matter. What matters is that "root" is added last,
            // so CurrentView afterwards is "root".
            _focus.Clear();
            _focusKinds.Clear();
            _restoreIndex = -1;
            _viewTarget = "";
            _stack.Clear();
            _stack.Add("root");
        }

        /// <summary>
        /// Groups parameterised view keys into one cache key for PondList.ApplyRows and the perf
        /// log. For example, "store_cat:x" and "store_buy:y" both give "store", "farm_view:abc"
        /// gives "farm_view", and fixed keys such as "pools" are returned unchanged.
        /// </summary>
        private string ListCacheKey()
        {
            string v = CurrentView();
            if (v.StartsWith("farm_view:")) return "farm_view";
            if (v.StartsWith("rank:")) return "rank";
            if (v.StartsWith("store_cat:") || v.StartsWith("store_buy:")) return "store";
            if (v.StartsWith("buy_fish:")) return "buy_fish";
            return v;
        }

        private async Task RenderAsync()
        {
            // The view name and start time are captured before rendering, so the log names the
            // view that was asked for.
            string viewName = CurrentView();
            long renderStarted = Environment.TickCount64;
            try
            {
                // Fixed keys are matched exactly first. Parameterised keys are matched by prefix
                // in the default branch, and the text after the prefix is passed on as the
                // argument.
                switch (viewName)
                {
                    case "root": await RenderRootAsync(); break;
                    case "home": await RenderHomeAsync(); break;
                    case "pools": await RenderPensAsync(); break;
                    case "steal": await RenderStealAsync(); break;
                    case "backpack": await RenderBackpackAsync(); break;
                    case "store": await RenderStoreAsync(); break;
                    case "warehouse": await RenderWarehouseAsync(); break;
                    case "dog": await RenderDogAsync(); break;
                    case "auto_tool": await RenderAutoToolAsync(); break;
                    case "dex": await RenderRowsAsync("pond_dex", new { inst = SessionState.GameName }, "鱼塘图鉴"); break;
                    case "titles": await RenderRowsAsync("pond_titles", new { inst = SessionState.GameName }, "鱼塘称号"); break;
                    case "ranks": await RenderRanksAsync(); break;
                    case "visitors": await RenderVisitorsAsync(); break;
                    case "buy_animal_all": await RenderBuyAnimalAllAsync(); break;
                    default:
                        if (viewName.StartsWith("rank:")) { await RenderRankAsync(UiKit.AfterPrefix(viewName, "rank:")); break; }
                        if (viewName.StartsWith("store_cat:")) { await RenderStoreCatAsync(UiKit.AfterPrefix(viewName, "store_cat:")); break; }
                        if (viewName.StartsWith("store_buy:")) { await RenderStoreBuyAsync(UiKit.AfterPrefix(viewName, "store_buy:")); break; }
                        // A non-numeric slot makes int.Parse throw. The catch below turns that
                        // into the single failure row.
                        if (viewName.StartsWith("buy_fish:")) { await RenderBuyAnimalAsync(int.Parse(UiKit.AfterPrefix(viewName, "buy_fish:"))); break; }
                        if (viewName.StartsWith("farm_view:")) { await RenderFarmViewAsync(UiKit.AfterPrefix(viewName, "farm_view:")); break; }
                        // Any key that matched nothing collapses the stack to root, so Back from
                        // the resulting view leaves the page.
                        _stack.Clear();
                        _stack.Add("root");
                        await RenderRootAsync();
                        break;
                }
            }
            catch (Exception)
            {
                // Only exceptions that escape a renderer reach this catch. Most renderers swallow
                // their own errors and show placeholder rows instead.
                SetList(new List<Item> { new Item { Name = "连接服务器失败，请稍后重试" } });
            }
            // Focus is restored after every render, including the failure row.
            FocusFirst();
            /// 视图切换耗时只有分类名和毫秒，不序列化房间、名字或服务端原始回应。
            try { Logs.W("perf", "pond view=" + viewName + " items=" + _items.Count + " cache=" + ListCacheKey() + " ms=" + (Environment.TickCount64 - renderStarted)); } catch { }
        }

        private void SetList(List<Item> target)
        {
            // _items is refilled before ApplyRows, so FocusFirst, which runs next, checks bounds
            // against the same rows the control shows.
            _items.Clear();
            _items.AddRange(target);
            PondList.ApplyRows(target, ListCacheKey());
        }

        /// 声明式数据的替换路径：项目结构保持 Name/Kind 可变，只展示和朗读由声明控制。
        static List<Item>? FromRows(JsonElement data)
        {
            // Returns null when the server sent no row definitions, so callers can show a
            // placeholder. When it is not null, it has exactly one Item per definition.
            List<UiKit.RowDef> defs = UiKit.Rows(data);
            if (defs.Count == 0) return null;
            List<Item> result = new List<Item>();
            foreach (UiKit.RowDef d in defs)
            {
                Item it = new Item
                {
                    Name = d.Text,
                    Kind = d.Act,
                    CallAct = d.CallAct,
                    CallParams = d.CallParams,
                    Badge = d.Badge,
                    BadgeName = d.BadgeName,
                    BadgeRest = d.BadgeRest,
                    BadgeFontSize = Math.Max(9, 16 * d.BadgeFontPct / 100.0)
                };
                // Brushes are only set on badged rows. Unknown colour names fall back to the
                // theme's Accent and OnAccent brushes.
                if (d.Badge.Length > 0)
                {
                    it.BadgeBackground = UiKit.BrushNamed(d.BadgeBg) ?? UiKit.Tb("Accent");
                    it.BadgeForeground = UiKit.BrushNamed(d.BadgeFg) ?? UiKit.Tb("OnAccent");
                }
                result.Add(it);
            }
            return result;
        }

        /// 单屏列表的通用渲染入口。
        private async Task RenderRowsAsync(string action, object prms, string what)
        {
            // A failed call and a reply without rows are treated alike. Both end as one
            // placeholder row naming the action, so this method never throws into RenderAsync.
            List<Item>? srv = null;
            try
            {
                JsonElement data = await ApiClient.Call(action, prms);
                srv = FromRows(data);
            }
            catch { }
            if (srv == null)
                srv = new List<Item> { new Item { Name = what + "要服务端升级：" + action + " 没下发 rows" } };
            SetList(srv);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The "menu" local handler is re-registered on every key press before hotkeys are
            // checked, so it points at this page whenever a hotkey runs.
            UiKit.RegisterLocal("menu", _ => OpenPenMenuForSelectedAsync());
            // Page hotkeys take priority. If one consumes the key, no list handling follows.
            if (UiKit.TryHotkey("pond", e, null)) return;
            // Tab is swallowed so keyboard focus cannot leave the list.
            if (e.Key == Key.Tab) { e.Handled = true; return; }
            // While the pop-up menu is open, keys are left to the menu.
            if (PondMenu.IsOpen) return;
            if (e.Key == Key.Enter)
            {
                // ExecuteAsync is started without awaiting it. The handler returns at once, and
                // _busy guards against repeated presses.
                if (PondList.SelectedItem is Item it) { e.Handled = true; ExecuteAsync(it); }
            }
            /// 应用键或 Shift+F10：打开选中鱼池的打理菜单。
            else if (e.Key == Key.Apps || (e.Key == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift))
            {
                e.Handled = true;
                if (CurrentView() == "pools") OpenPenMenuForSelectedAsync();
            }
            else if (e.Key == Key.Back) { e.Handled = true; HandleBack(); }
        }

        /// 行的 Kind 以 ":<槽位>" 结尾，取最后一个冒号后的数字。
        private static bool TryRowSlot(string kind, out int slot)
        {
            // Examples: "pool_menu:3" gives true and 3. "steal" has no colon, so it gives false
            // and the slot stays -1. "a:b" gives false, and TryParse sets the slot to 0. Callers
            // read the slot only when the result is true.
            slot = -1;
            int i = kind.LastIndexOf(':');
            return i >= 0 && int.TryParse(kind.Substring(i + 1), out slot);
        }

        private async Task OpenPenMenuForSelectedAsync()
        {
            if (PondList.SelectedItem is Item it && TryRowSlot(it.Kind, out int slot))
                await OpenPenMenuAsync(slot);
        }

        /// 鼠标右键 = 应用键（鱼塘列表）。WPF ListBox 会在右键按下时顺手改选中项，
        /// 所以这里先定格确切目标行，再打开菜单。
        private void PondList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Outside the pools view the event is left unhandled, so the list keeps its normal
            // right-click behaviour.
            if (CurrentView() != "pools") return;
            // Marking the event handled before the hit test stops the ListBox from changing its
            // selection, even when the click misses every row.
            e.Handled = true;
            Point p = e.GetPosition(PondList);
            if (!(PondList.InputHitTest(p) is DependencyObject hit))
                return;
            DependencyObject? cur = hit;
            // Walks up the visual parents from the hit element to its ListBoxItem, and stops at
            // the list itself when the click landed between rows.
            while (cur != null && !(cur is ListBoxItem) && cur != PondList)
                cur = VisualTreeHelper.GetParent(cur);
            if (cur is not ListBoxItem lbi)
                return;
            int idx = PondList.ItemContainerGenerator.IndexFromContainer(lbi);
            if (idx < 0 || idx >= PondList.Items.Count)
                return;
            if (!(PondList.Items[idx] is Item it))
                return;
            // The clicked row is selected first, so OpenPenMenuAsync records it as the row to
            // return to.
            PondList.SelectedIndex = idx;
            if (TryRowSlot(it.Kind, out int slot))
                OpenPenMenuAsync(slot);
        }

        private void HandleBack()
        {
            if (_stack.Count > 1)
            {
                string leaving = CurrentView();
                // The leaving view's position is saved before popping, so returning to it later
                // restores the same row.
                SaveFocus();
                _stack.RemoveAt(_stack.Count - 1);
                try { Logs.W("perf", "pond back " + leaving + " -> " + CurrentView()); } catch { }
                // Not awaited. The pop is already done, and the previous view redraws in the
                // background.
                RenderAsync();
            }
            else
            {
                // At the bottom of the stack, state is cleared before navigating away, so the next
                // entry starts fresh.
                ResetForFreshEntry();
                Nav.GoBack();
            }
        }

        private void SaveFocus()
        {
            string v = CurrentView();
            // With no selection, index 0 is stored.
            int i = PondList.SelectedIndex >= 0 ? PondList.SelectedIndex : 0;
            _focus[v] = i;
            // The Kind is stored so FocusFirst can find the same row by identity even if rows are
            // reordered or inserted.
            _focusKinds[v] = (PondList.SelectedItem as Item)?.Kind ?? "";
        }

        private async Task PushViewAsync(string key)
        {
            // The current view's focus is saved before the push. _restoreIndex is cleared so a
            // pending restore meant for the old view is not applied to the new one.
            SaveFocus();
            _restoreIndex = -1;
            _stack.Add(key);
            await RenderAsync();
        }

        /// <summary>
        /// Kinds that name a view rather than an action. ExecuteAsync pushes them onto the stack
        /// instead of calling the server.
        /// </summary>
        static bool IsViewJump(string k)
        {
            return k == "home" || k == "pools" || k == "steal" || k == "backpack" || k == "store"
                || k == "warehouse" || k == "dog" || k == "auto_tool" || k == "dex" || k == "titles"
                || k == "ranks" || k == "visitors" || k == "buy_animal_all"
                || k.StartsWith("rank:") || k.StartsWith("store_cat:") || k.StartsWith("store_buy:")
                || k.StartsWith("buy_fish:") || k.StartsWith("farm_view:");
        }

        static string MapView(string k)
        {
            // The key is returned unchanged, so a view-jump row's Kind is also its view key.
            return k;
        }

        private async Task ExecuteAsync(Item it)
        {
            // Rows with an empty Kind, such as the balance row, do nothing. Presses during a
            // running action are also dropped.
            if (_busy || string.IsNullOrEmpty(it.Kind)) return;
            string kind = it.Kind;
            // Example: if the last action finished at tick 10000, an Enter at 10250 is ignored and
            // one at 10300 is accepted.
            if (Environment.TickCount64 - _actionDoneMs < 300) return;
            // _busy is set only after both early checks. The finally block clears it on every
            // return path, including view jumps.
            _busy = true;
        try {
            // View jumps are checked first, so any key IsViewJump accepts never reaches the action
            // branches below.
            if (IsViewJump(kind)) { await PushViewAsync(MapView(kind)); return; }
            if (kind == "steal_all")
            {
                await RunRanchActionAsync(kind, "pond_steal_all", new { inst = SessionState.GameName, target = _viewTarget });
                return;
            }
            if (kind == "help_collect_all")
            {
                await RunRanchActionAsync(kind, "pond_help_collect_all", new { inst = SessionState.GameName, target = _viewTarget });
                return;
            }
            if (kind == "help_clean_all")
            {
                await RunRanchActionAsync(kind, "pond_help_clean_all", new { inst = SessionState.GameName, target = _viewTarget });
                return;
            }
            if (kind == "collect_all")
            {
                await RunBulkServerAsync("collect");
                return;
            }
            if (kind == "sell_all_produce")
            {
                await RunSellAllProduceAsync();
                return;
            }
            if (kind.StartsWith("produce_menu:"))
            {
                // The text after "produce_menu:" is passed on unchanged as the produce item id.
                OpenProduceMenu(kind.Substring("produce_menu:".Length));
                return;
            }
            if (kind.StartsWith("pool_menu:"))
            {
                // A non-numeric slot opens nothing.
                if (int.TryParse(kind.Substring("pool_menu:".Length), out int ps)) await OpenPenMenuAsync(ps);
                return;
            }
            if (kind == "upgrade_all_menu")
            {
                await OpenUpgradeAllMenuAsync();
                return;
            }
            if (kind == "clean_all")
            {
                await RunBulkServerAsync("clean");
                return;
            }
            // Opens the picker for buying into every pool. The purchase itself happens later
            // through a "do_buy_animal_all:" row.
            if (kind == "buy_animal_all_pick")
            {
                await PushViewAsync("buy_animal_all");
                return;
            }
            if (kind.StartsWith("do_buy_first:"))
            {
                await RunRanchActionAsync(kind, "pond_buy_fish_first",
                    new { inst = SessionState.GameName, key = UiKit.AfterPrefix(kind, "do_buy_first:") });
                return;
            }
            if (kind.StartsWith("do_buy_animal_all:"))
            {
                await RunBuyAnimalAllAsync(kind.Substring("do_buy_animal_all:".Length));
                return;
            }
            if (kind.StartsWith("do_buy_animal:"))
            {
                // The format is "do_buy_animal:<slot>:<key>". Example: "do_buy_animal:2:k" buys k
                // into slot 2. A missing or empty key sends nothing.
                string[] sp = kind.Split(':');
                if (sp.Length >= 3 && int.TryParse(sp[1], out int slot) && !string.IsNullOrEmpty(sp[2]))
                    await RunBuyAnimalAsync(slot, sp[2]);
                return;
            }
            if (kind == "feed_dog")
            {
                // The dog row kind calls the cat endpoint. Both the sound and the server action
                // come from this mapping.
                await RunRanchActionAsync(kind, "pond_feed_cat", new { inst = SessionState.GameName });
                return;
            }
            if (kind == "play_cat")
            {
                await RunRanchActionAsync(kind, "pond_play_cat", new { inst = SessionState.GameName });
                return;
            }
            if (kind == "mystery")
            {
                await RunRanchActionAsync(kind, "pond_mystery", new { inst = SessionState.GameName });
                return;
            }
            if (kind.StartsWith("steal:"))
            {
                // Steal targets the friend in _viewTarget and the slot after the colon.
                if (int.TryParse(kind.Substring("steal:".Length), out int ss))
                    await RunRanchActionAsync(kind, "pond_steal",
                        new { inst = SessionState.GameName, target = _viewTarget, slot = ss });
                return;
            }
            if (kind.StartsWith("help:"))
            {
                // The format is "help:<slot>:<task>". A non-numeric slot or an empty task sends
                // nothing.
                string[] hp = kind.Split(':');
                if (hp.Length >= 3 && int.TryParse(hp[1], out int hs) && hp[2].Length > 0)
                    await RunRanchActionAsync(kind, "pond_help",
                        new { inst = SessionState.GameName, target = _viewTarget, slot = hs, task = hp[2] });
                return;
            }
            if (kind.StartsWith("do_buy:"))
            {
                // The format is "do_buy:<stype>:<stock>:<price>". It needs all four parts and a
                // numeric price.
                string[] sp = kind.Split(':');
                if (sp.Length >= 4 && int.TryParse(sp[3], out int p))
                    await RunRanchActionAsync(kind, "pond_buy",
                        new { inst = SessionState.GameName, stype = sp[1], stock = sp[2], price = p });
                return;
            }
            /// 声明式行自带动作：打理 pond_tool_run / 化验 analyze(pond) / 抽奖 draw(pond)。
            if (!string.IsNullOrEmpty(it.CallAct))
            {
                await RunRanchActionAsync(kind, it.CallAct, UiKit.ArgsOf(it.CallParams) ?? new { inst = SessionState.GameName });
                return;
            }
            // Per-pool shortcuts: the prefix selects the op and the number after it is the slot.
            // "sell:" and "catch:" both send the op "catch".
            string op = SessionState.GameName, opKind = ""; int ps2 = -1;
            if (kind.StartsWith("feed:")) { opKind = "feed"; int.TryParse(kind.Substring(5), out ps2); }
            else if (kind.StartsWith("growth:")) { opKind = "growth"; int.TryParse(kind.Substring(7), out ps2); }
            else if (kind.StartsWith("clean:")) { opKind = "clean"; int.TryParse(kind.Substring(6), out ps2); }
            else if (kind.StartsWith("collect:")) { opKind = "collect"; int.TryParse(kind.Substring(8), out ps2); }
            else if (kind.StartsWith("sell:") || kind.StartsWith("catch:")) { opKind = "catch"; int.TryParse(kind.Substring(kind.IndexOf(':') + 1), out ps2); }
            else if (kind.StartsWith("upgrade:")) { opKind = "upgrade"; int.TryParse(kind.Substring(8), out ps2); }
            // Nothing is sent for a Kind that matched no prefix, because opKind stays empty.
            if (opKind.Length > 0 && ps2 >= 0)
                await RunRanchActionAsync(kind, "pond_action",
                    new { inst = op, slot = ps2, op = opKind });
        } finally { _busy = false; }
        }

        /// <summary>
        /// Maps a Kind to the sound played before the server call. Kinds with no entry, including
        /// declared CallAct rows, return "", and no sound plays.
        /// </summary>
        static string RanchSfx(string k)
        {
            if (k.StartsWith("feed:")) return "eff_pond_feed";
            if (k.StartsWith("growth:")) return "eff_pond_growth";
            if (k.StartsWith("clean:")) return "eff_pond_clean";
            if (k.StartsWith("collect:")) return "eff_pond_collect";
            if (k.StartsWith("sell:") || k.StartsWith("catch:")) return "eff_ranch_sell";
            if (k.StartsWith("upgrade:")) return "eff_pond_ok";
            if (k.StartsWith("do_buy:")) return "eff_pond_buy";
            if (k.StartsWith("do_buy_animal:")) return "eff_pond_buy";
            if (k.StartsWith("do_buy_first:")) return "eff_pond_buy";
            if (k == "mystery") return "eff_pond_mystery";
            if (k == "feed_dog") return "eff_pond_bark";
            if (k == "play_cat") return "eff_farm_play";
            // Bulk steal and bulk help share the sounds of their single-slot forms.
            if (k == "steal_all") return "eff_pond_steal";
            if (k == "help_collect_all" || k == "help_clean_all") return "eff_pond_help";
            if (k.StartsWith("steal:")) return "eff_pond_steal";
            if (k.StartsWith("help:")) return "eff_pond_help";
            return "";
        }

        /// <summary>
        /// Maps a Kind to a voice key, in the same way as RanchSfx. Upgrade, feed_dog and play_cat
        /// have a sound there but no voice entry here.
        /// </summary>
        static string RanchVoice(string k)
        {
            if (k.StartsWith("feed:")) return "pond_feed";
            if (k.StartsWith("growth:")) return "pond_growth";
            if (k.StartsWith("clean:")) return "pond_clean";
            if (k.StartsWith("collect:")) return "pond_collect";
            if (k.StartsWith("sell:") || k.StartsWith("catch:")) return "pond_catch";
            if (k.StartsWith("do_buy:")) return "pond_buy";
            if (k.StartsWith("do_buy_animal:")) return "pond_buy";
            if (k.StartsWith("do_buy_first:")) return "pond_buy";
            if (k == "mystery") return "pond_mystery";
            if (k == "steal_all") return "pond_steal";
            if (k == "help_collect_all" || k == "help_clean_all") return "pond_help";
            if (k.StartsWith("steal:")) return "pond_steal";
            if (k.StartsWith("help:")) return "pond_help";
            return "";
        }

        /// 只服务这一页的鱼塘打理动作。播报真实结果前先短暂落音，再重绘并交还报读机会；
        /// 服务端仍是钱、经验和池子状态的唯一真相。
        private async Task RunRanchActionAsync(string kind, string action, object prms)
        {
            // The selection is saved so the re-render can restore it when no remembered row Kind
            // for the view matches.
            _restoreIndex = PondList.SelectedIndex;
            string sfx = RanchSfx(kind);
            // Waits for the sound's reported length, so the sound finishes before the server call
            // and before the announcement.
            if (sfx.Length > 0) { int sd = Sound.PlaySfxMs(sfx); if (sd > 0) await Task.Delay(sd); }
            string result = "";
            try
            {
                JsonElement data = await ApiClient.Call(action, prms);
                // The balance is only replaced when the reply is an object with a numeric
                // "balance". Otherwise the old value stays.
                if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b)
                    && b.ValueKind == JsonValueKind.Number)
                    _balance = b.GetInt64();
                // The announced text comes from PageTtsText. Its fallback is the API's last
                // message, or a fixed success text when that message is empty.
                result = ApiClient.PageTtsText("pond_action", data,
                    ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : "操作成功");
            }
            catch (ApiException ex) { result = ex.Message; Sound.PlaySfx("eff_pond_err"); }
            // The list is re-rendered before announcing, so the announcement follows the rebuilt
            // list and its restored focus.
            await RenderAsync();
            await AnnounceDelayed(result);
            // The 300 ms Enter lockout counts from here, after the announcement, not from when the
            // action started.
            _actionDoneMs = Environment.TickCount64;
        }

        private async Task RunBuyAnimalAsync(int slot, string animalKey)
        {
            _restoreIndex = PondList.SelectedIndex;
            int bd = Sound.PlaySfxMs("eff_pond_buy"); if (bd > 0) await Task.Delay(bd);
            string result = "";
            bool ok = false;
            try
            {
                JsonElement data = await ApiClient.Call("pond_buy_fish",
                    new { inst = SessionState.GameName, slot, key = animalKey });
                if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b)
                    && b.ValueKind == JsonValueKind.Number) _balance = b.GetInt64();
                result = ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : "买好了";
                ok = true;
            }
            catch (ApiException ex) { result = ex.Message; Sound.PlaySfx("eff_pond_err"); }
            // After a successful buy, the fish picker is popped, so the render shows the view that
            // opened it. On failure the picker stays for another try.
            if (ok && _stack.Count > 1 && _stack[_stack.Count - 1].StartsWith("buy_fish:"))
                _stack.RemoveAt(_stack.Count - 1);
            await RenderAsync();
            await AnnounceDelayed(result);
            _actionDoneMs = Environment.TickCount64;
        }

        private async Task RunBulkServerAsync(string action)
        {
            _restoreIndex = PondList.SelectedIndex;
            // "collect" picks the collect sound, and every other action picks the clean sound.
            int bd = Sound.PlaySfxMs(action == "collect" ? "eff_ranch_collect" : "eff_ranch_clean"); if (bd > 0) await Task.Delay(bd);
            try
            {
                JsonElement data = await ApiClient.Call("pond_bulk",
                    new { inst = SessionState.GameName, action });
                if (data.TryGetProperty("balance", out JsonElement bb) && bb.ValueKind == JsonValueKind.Number)
                    _balance = bb.GetInt64();
                /// 后端空操作不带声音也不带经验；若给收池子声会把“没事”误听成成功。
                if (GetStr(data, "voice", "").Length == 0 && GetInt(data, "exp", 0) <= 0)
                    Sound.PlaySfx("eff_ranch_err");
                string bt = GetStr(data, "text", "");
                bt = ApiClient.PageTtsText("pond_bulk", data, bt);
                // The list is re-rendered before announcing. An empty text skips the announcement.
                await RenderAsync();
                if (bt.Length > 0) await AnnounceDelayed(bt);
            }
            catch (ApiException ex)
            {
                Sound.PlaySfx("eff_ranch_err");
                await RenderAsync();
                await AnnounceDelayed(ex.Message);
            }
            _actionDoneMs = Environment.TickCount64;
        }

        /// 没升级全部时只显示后端已经核过金款的阶梯。本页不能用本地筛选决定“谁能升”，
        /// 也不能把“木头 -> 铜”写成猜测目标；这条回合式列表由 pond.upgrade_options 单一提供。
        private async Task OpenUpgradeAllMenuAsync()
        {
            // The return row is captured before the await, while the selection still belongs to
            // the row that opened the menu.
            _returnIndex = PondList.SelectedIndex >= 0 ? PondList.SelectedIndex : 0;
            await OpenServerMenuAsync("pond_upgrade_all_options", new { inst = SessionState.GameName });
        }

        /// 这些已核账的升级阶梯都走同一个业务动作。负余额不用前端猜；后端写回真实余额。
        private async Task RunUpgradeAllAsync(int target)
        {
            // The row captured when the menu opened is preferred, because the menu may have moved
            // the selection.
            _restoreIndex = _returnIndex >= 0 ? _returnIndex : PondList.SelectedIndex;
            int bd = Sound.PlaySfxMs("eff_pond_ok"); if (bd > 0) await Task.Delay(bd);
            string result = "";
            try
            {
                JsonElement data = await ApiClient.Call("pond_upgrade_all",
                    new { inst = SessionState.GameName, target });
                if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b)
                    && b.ValueKind == JsonValueKind.Number)
                    _balance = b.GetInt64();
                result = ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : "升级完成";
            }
            catch (ApiException ex) { result = ex.Message; Sound.PlaySfx("eff_pond_err"); }
            // Menu state is cleared before rendering, so the close handlers find no return row and
            // do not refocus a second time.
            ResetMenuState();
            await RenderAsync();
            await AnnounceDelayed(result);
            _actionDoneMs = Environment.TickCount64;
        }

        /// <summary>
        /// Builds the all-pools fish picker from store.fishes. Entries without a key are skipped,
        /// and each row's Kind is "do_buy_animal_all:&lt;key&gt;".
        /// </summary>
        private async Task RenderBuyAnimalAllAsync()
        {
            List<Item> target = new List<Item>();
            try
            {
                JsonElement data = await ApiClient.Call("pond_store", new { inst = SessionState.GameName });
                if (data.TryGetProperty("store", out JsonElement s)
                    && s.TryGetProperty("fishes", out JsonElement fishes)
                    && fishes.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement f in fishes.EnumerateArray())
                    {
                        string key = GetStr(f, "key"), name = GetStr(f, "name");
                        long price = GetLong(f, "price");
                        string note = GetStr(f, "note");
                        if (key.Length == 0) continue;
                        target.Add(new Item { Name = name + " · " + CnText.Num(price) + " 豆 · " + note,
                            Kind = "do_buy_animal_all:" + key });
                    }
                }
            }
            catch { }
            /// 商店没连上时也在末尾附上当前余额。
            target.Add(new Item { Name = "冲浪豆 " + CnText.Num(_balance) });
            SetList(target);
        }

        /// 全池批量买：总价由服务端结算；这里刷新分池菜单而不预判池数。
        private async Task RunBuyAnimalAllAsync(string animalKey)
        {
            _restoreIndex = PondList.SelectedIndex;
            int bd = Sound.PlaySfxMs("eff_pond_buy"); if (bd > 0) await Task.Delay(bd);
            string result = "";
            bool ok = false;
            try
            {
                JsonElement data = await ApiClient.Call("pond_buy_fish_all",
                    new { inst = SessionState.GameName, key = animalKey });
                if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b)
                    && b.ValueKind == JsonValueKind.Number) _balance = b.GetInt64();
                result = ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : "买好了";
                ok = true;
            }
            catch (ApiException ex) { result = ex.Message; Sound.PlaySfx("eff_pond_err"); }
            // On success the picker view is popped only if it is still on top.
            if (ok && _stack.Count > 1 && _stack[_stack.Count - 1] == "buy_animal_all")
                _stack.RemoveAt(_stack.Count - 1);
            await RenderAsync();
            await AnnounceDelayed(result);
            _actionDoneMs = Environment.TickCount64;
        }

        /// 把一只放养体买进指定鱼塘；规格复用服务端 store.fishes，客户端只展示并提交 key。
        private async Task RenderBuyAnimalAsync(int slot)
        {
            // Same picker as RenderBuyAnimalAllAsync, but each Kind also carries the pool slot.
            // Example: slot 2 with key k gives "do_buy_animal:2:k".
            List<Item> target = new List<Item>();
            try
            {
                JsonElement data = await ApiClient.Call("pond_store", new { inst = SessionState.GameName });
                if (data.TryGetProperty("store", out JsonElement s)
                    && s.TryGetProperty("fishes", out JsonElement fishes)
                    && fishes.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement f in fishes.EnumerateArray())
                    {
                        string key = GetStr(f, "key"), name = GetStr(f, "name");
                        long price = GetLong(f, "price");
                        string note = GetStr(f, "note");
                        if (key.Length == 0) continue;
                        target.Add(new Item { Name = name + " · " + CnText.Num(price) + " 豆 · " + note,
                            Kind = "do_buy_animal:" + slot + ":" + key });
                    }
                }
            }
            catch { }
            target.Add(new Item { Name = "冲浪豆 " + CnText.Num(_balance) });
            SetList(target);
        }

        /// 偷菜清单：先画本机缓存（一天内有效），再在后台向服务端刷新。
        private async Task RenderStealAsync()
        {
            // The cache key is per game name, so switching games never shows another game's steal
            // list.
            string cacheKey = "steal:pond:" + SessionState.GameName;
            // The disk cache is read only while the in-memory list is empty. After the first
            // successful refresh, memory is used.
            if (_stealRows.Count == 0)
                _stealRows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                    LocalListCache.Load(cacheKey, 86400), x => new Item { Name = x.Text, Kind = x.Act }));
            // When cached rows exist, they are drawn at once and the refresh runs without being
            // awaited. Otherwise this render waits for the server.
            if (_stealRows.Count > 0) { SetList(CloneRows(_stealRows)); _ = RefreshStealAsync(cacheKey); return; }
            await RefreshStealAsync(cacheKey);
        }
        private async Task RefreshStealAsync(string cacheKey)
        {
            if (_stealRefreshing) return;
            _stealRefreshing = true;
        try
        {
            List<Item>? fresh = FromRows(await ApiClient.Call("pond_steal_list", new { inst = SessionState.GameName }));
            // An empty or missing server list keeps the old rows and the old cache instead of
            // blanking them.
            if (fresh == null || fresh.Count == 0) return;
            _stealRows = fresh;
            // The cache stores only text and action, so restored rows have no badges or declared
            // actions.
            LocalListCache.Save(cacheKey, System.Linq.Enumerable.Select(fresh, x => new LocalListCache.Row { Text = x.Name, Act = x.Kind }));
            // The list is redrawn only if the user is still on the steal view when the reply
            // arrives.
            if (CurrentView() == "steal")
            {
                // The current row's Kind becomes the remembered identity, so FocusFirst puts focus
                // back on the same row after the replacement.
                string remembered = (PondList.SelectedItem as Item)?.Kind ?? "";
                if (remembered.Length > 0) _focusKinds["steal"] = remembered;
                SetList(CloneRows(_stealRows)); FocusFirst();
            }
        }
        catch { }
        finally { _stealRefreshing = false; }
        }

        /// 好友鱼塘详情：服务器只返回朋友可互动口；客户端保存的只是本页临时列表。
        private Task RenderFarmViewAsync(string targetKey)
        {
            // Setting _viewTarget here makes steal and help actions from this view go to this
            // friend.
            _viewTarget = targetKey;
            return RenderRowsAsync("pond_detail", new { inst = SessionState.GameName, target = targetKey }, "好友鱼塘");
        }

        private Task RenderBackpackAsync() => RenderRowsAsync("pond_inv", new { inst = SessionState.GameName }, "背包");

        private async Task RenderStoreAsync()
        {
            List<Item>? srv = null;
            try
            {
                JsonElement data = await ApiClient.Call("pond_store", new { inst = SessionState.GameName });
                srv = FromRows(data);
                // The balance comes from store.balance and keeps the previous value when that
                // field is absent.
                if (data.TryGetProperty("store", out JsonElement s))
                    _balance = GetLong(s, "balance", _balance);
            }
            catch { }
            if (srv == null)
                srv = new List<Item> { new Item { Name = "商店要服务端升级：pond_store 没下发 rows" } };
            SetList(srv);
        }

        private async Task RenderStoreCatAsync(string kind)
        {
            List<Item>? srv = null;
            try { srv = FromRows(await ApiClient.Call("pond_store", new { inst = SessionState.GameName, cat = kind })); }
            catch { }
            if (srv == null)
                srv = new List<Item> { new Item { Name = "商店要服务端升级：pond_store 没下发 rows" } };
            SetList(srv);
        }

        private async Task RenderStoreBuyAsync(string spec)
        {
            /// spec 形如 "类型:键"；没有类型时按 item 处理。
            int sep = spec.IndexOf(':');
            // Examples: "seed:abc" gives type "seed" and key "abc". "abc" gives "item" and "abc".
            // ":abc" has its separator at 0, so it gives "item" and ":abc".
            string kind = sep > 0 ? spec.Substring(0, sep) : "item";
            string key = sep > 0 ? spec.Substring(sep + 1) : spec;
            List<Item>? srv = null;
            try
            {
                JsonElement data = await ApiClient.Call("pond_store", new { inst = SessionState.GameName, buytype = kind, buy = key });
                srv = FromRows(data);
                if (data.TryGetProperty("store", out JsonElement s))
                    _balance = GetLong(s, "balance", _balance);
            }
            catch { }
            if (srv == null)
                srv = new List<Item> { new Item { Name = "商店要服务端升级：pond_store 没下发 rows" } };
            SetList(srv);
        }

        private Task RenderDogAsync() => RenderRowsAsync("pond_cat", new { inst = SessionState.GameName }, "看门狗");

        private Task RenderAutoToolAsync() => RenderRowsAsync("pond_auto", new { inst = SessionState.GameName }, "自动打理");

        private async Task RenderRanksAsync()
        {
            await RenderRowsAsync("pond_rank", new { inst = SessionState.GameName }, "排行榜");
        }

        private Task RenderRankAsync(string rank) => RenderRowsAsync("pond_rank", new { inst = SessionState.GameName, rank }, "排行榜");

        private Task RenderVisitorsAsync() => RenderRowsAsync("pond_visitors", new { inst = SessionState.GameName }, "访客记录");

        private Task RenderWarehouseAsync() => RenderRowsAsync("pond_eggs", new { inst = SessionState.GameName }, "产物仓库");

        /// 打开一行产物的出售档位菜单，档位由服务端下发。
        private void OpenProduceMenu(string item)
        {
            _menuItem = item;
            // The return row is captured before the server menu opens.
            _returnIndex = PondList.SelectedIndex >= 0 ? PondList.SelectedIndex : 0;
            // Not awaited. The menu appears whenever the server replies.
            OpenServerMenuAsync("pond_produce_menu", new { inst = SessionState.GameName, item });
        }

        /// 菜单项换成当前选中这一行的操作（打理 + 出售）。
        private void PopulateMenu(List<OpItem> ops)
        {
            // Empty Kinds become disabled header items. Every other entry keeps its Kind in Tag
            // for OnMenuClick.
            PondMenu.Items.Clear();
            foreach (OpItem op in ops)
            {
                if (string.IsNullOrEmpty(op.Kind))
                {
                    PondMenu.Items.Add(new MenuItem { Header = op.Name, IsEnabled = false });
                }
                else
                {
                    MenuItem mi = new MenuItem { Header = op.Name, Tag = op.Kind }; mi.Click += OnMenuClick;
                    PondMenu.Items.Add(mi);
                }
            }
        }

        private void OnMenuClick(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is string k)
                ExecMenuKindAsync(k);
        }

        private async Task ExecMenuKindAsync(string k)
        {
            // Shares _busy with ExecuteAsync, so a menu action and a list action never overlap.
            if (_busy) return;
            _busy = true;
        try {
            /// 卖产物菜单行：do_sell:<个数>。
            if (k.StartsWith("do_sell:"))
            {
                // Example: "do_sell:5" sells 5 of _menuItem. A non-numeric count does nothing.
                string[] sp = k.Split(':');
                if (sp.Length >= 2 && int.TryParse(sp[1], out int cnt))
                    await RunSellProduceAsync(_menuItem, cnt);
                return;
            }
            /// 鱼塘打理菜单行：跳到鱼市买放养体，买到后回鱼塘列表重绘。
            if (k == "do_goto_buy_animal" && _menuSlot >= 0)
            {
                // The slot is copied first, because ResetMenuState sets _menuSlot to -1. The menu
                // is closed before the picker is pushed.
                int saved = _menuSlot; ResetMenuState();
                PondMenu.IsOpen = false;
                await PushViewAsync("buy_fish:" + saved);
                return;
            }
            if (k.StartsWith("do_upgrade_to:"))
            {
                if (int.TryParse(k.Substring("do_upgrade_to:".Length), out int pt)) await RunPenUpgradeToAsync(pt);
                return;
            }
            if (k.StartsWith("do_upgrade_all:"))
            {
                if (int.TryParse(k.Substring("do_upgrade_all:".Length), out int ua)) await RunUpgradeAllAsync(ua);
                return;
            }
            if (k.StartsWith("do_pen:"))
            {
                string act = k.Substring("do_pen:".Length);
                // "sell" is an alias for "catch". Only these five ops are sent, and they need a
                // known slot.
                if (act == "sell") act = "catch";
                if (_menuSlot >= 0 && (act == "feed" || act == "growth" || act == "clean" || act == "collect" || act == "catch"))
                    await RunRanchActionAsync(act + ":" + _menuSlot, "pond_action",
                        new { inst = SessionState.GameName, slot = _menuSlot, op = act });
            }
        } finally { _busy = false; }
        }

        /// 鱼塘卖产物：金豆落账后刷新列表，再播报结果。
        private async Task RunSellProduceAsync(string item, int count)
        {
            // The row saved when the sell menu opened is preferred over the current selection.
            _restoreIndex = _returnIndex >= 0 ? _returnIndex : PondList.SelectedIndex;
            int d = Sound.PlaySfxMs("eff_gold");
            if (d > 0) await Task.Delay(d);
            string result = "";
            try
            {
                JsonElement data = await ApiClient.Call("pond_sell_eggs",
                    new { inst = SessionState.GameName, item, count });
                if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b)
                    && b.ValueKind == JsonValueKind.Number)
                    _balance = b.GetInt64();
                // There is no fixed fallback here. An empty result is replaced by a default text
                // when it is announced.
                result = ApiClient.PageTtsText("pond_sell_eggs", data, ApiClient.LastMsg);
            }
            catch (ApiException ex) { result = ex.Message; Sound.PlaySfx("eff_pond_err"); }
            // Menu state is cleared before rendering, so the close handlers do not refocus over
            // the restored row.
            ResetMenuState();
            await RenderAsync();
            await AnnounceDelayed(result.Length > 0 ? result : "卖出成功");
            _actionDoneMs = Environment.TickCount64;
        }

        /// 列表项「卖全部产物」：整筐一次结算。
        private async Task RunSellAllProduceAsync()
        {
            // This comes from a list row, not a menu, so the current selection is the row to
            // restore.
            _restoreIndex = PondList.SelectedIndex;
            int d = Sound.PlaySfxMs("eff_gold");
            if (d > 0) await Task.Delay(d);
            string result = "";
            try
            {
                JsonElement data = await ApiClient.Call("pond_sell_all_eggs",
                    new { inst = SessionState.GameName });
                if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b)
                    && b.ValueKind == JsonValueKind.Number)
                    _balance = b.GetInt64();
                result = ApiClient.PageTtsText("pond_sell_all_eggs", data, ApiClient.LastMsg);
            }
            catch (ApiException ex) { result = ex.Message; Sound.PlaySfx("eff_pond_err"); }
            await RenderAsync();
            await AnnounceDelayed(result.Length > 0 ? result : "卖出成功");
            _actionDoneMs = Environment.TickCount64;
        }

        private void OnPondMenuClosed(object sender, RoutedEventArgs e)
        {
            // While an action is running, its own render restores focus, so closing the menu does
            // nothing here.
            if (_busy) return;
            int back = _returnIndex;
            ResetMenuState();
            FocusListIndex(back);
        }

        private void ShowOpsMenu(string title, List<OpItem> ops)
        {
            List<(string kind, string name)> entries = new List<(string, string)>();
            foreach (OpItem op in ops)
                if (!string.IsNullOrEmpty(op.Kind)) entries.Add((op.Kind, op.Name));
            // A menu with no actionable entries is not shown at all.
            if (entries.Count == 0) return;
            // The menu callback starts ExecMenuKindAsync without awaiting it.
            BottomMenuControl.Show(title, entries, k => { ExecMenuKindAsync(k); }, OnOpsMenuClosed);
        }

        private void OnOpsMenuClosed()
        {
            if (_busy) return;
            int back = _returnIndex;
            ResetMenuState();
            FocusListIndex(back);
        }

        private void ResetMenuState()
        {
            _menuItem = "";
            _returnIndex = -1;
            _menuSlot = -1;
        }

        private void FocusFirstMenuItem()
        {
            if (PondMenu.Items.Count == 0) return;
            // A layout pass is forced so menu containers can exist before the deferred focus
            // attempt.
            try { PondMenu.UpdateLayout(); } catch { }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Up to 20 attempts, 30 ms apart, are made to find the first item container and
                // focus it.
                for (int i = 0; i < 20; i++)
                {
                    if (PondMenu.ItemContainerGenerator.ContainerFromIndex(0) is MenuItem mi) { mi.Focus(); return; }
                    System.Threading.Thread.Sleep(30);
                }
            }), DispatcherPriority.ApplicationIdle);
        }

        private void FocusListIndex(int index)
        {
            if (_items.Count == 0) return;
            // An out-of-range index, including -1, falls back to the first row.
            if (index < 0 || index >= _items.Count) index = 0;
            PondList.SelectedIndex = index;
            try { PondList.UpdateLayout(); } catch { }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                for (int i = 0; i < 20; i++)
                {
                    if (PondList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem lbi) { lbi.Focus(); return; }
                    System.Threading.Thread.Sleep(30);
                }
            }), DispatcherPriority.ApplicationIdle);
        }

        private void FocusFirst()
        {
            if (_items.Count == 0) return;
            string curView = CurrentView();
            int idx;
            // The remembered Kind is compared ordinally. An empty or missing entry skips the
            // identity lookup.
            string wantKind = _focusKinds.TryGetValue(curView, out string? remembered) ? remembered ?? "" : "";
            int identity = wantKind.Length == 0
                ? -1 : _items.FindIndex(x => string.Equals(x.Kind, wantKind, StringComparison.Ordinal));
            // Priority order: remembered Kind, then the one-shot _restoreIndex, then the saved
            // index, then 0. Example: with 5 rows, no Kind match and _restoreIndex 3, the index is
            // 3. A saved 7 would fall back to 0.
            if (identity >= 0) { idx = identity; _restoreIndex = -1; }
            else if (_restoreIndex >= 0 && _restoreIndex < _items.Count) { idx = _restoreIndex; _restoreIndex = -1; }
            else idx = (_focus.TryGetValue(curView, out int f) && f >= 0 && f < _items.Count) ? f : 0;
            /// 同一尺寸保存回此值，这样即使用户没有动过选择也只有一个事实来源。
            _focus[curView] = idx;
            PondList.SelectedIndex = idx;
            // Scrolling first lets a virtualised list create the container that the deferred focus
            // loop waits for.
            try { PondList.ScrollIntoView(PondList.Items[idx]); } catch { }
            try { Logs.W("focus", "pond idx=" + idx + " kind=" + (PondList.SelectedItem as Item)?.Kind); } catch { }
            try { PondList.UpdateLayout(); } catch { }
            // Keyboard focus is set later at idle priority, retrying up to 20 times 30 ms apart
            // until the row container exists.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                for (int i = 0; i < 20; i++)
                {
                    if (PondList.ItemContainerGenerator.ContainerFromIndex(idx) is ListBoxItem lbi) { lbi.Focus(); return; }
                    System.Threading.Thread.Sleep(30);
                }
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Used as the result callback of server menus. It re-renders, refocuses and announces the
        /// text.
        /// </summary>
        private async Task MenuDoneAsync(string text)
        {
            try { await RenderAsync(); } catch { }
            try { FocusFirst(); } catch { }
            await AnnounceDelayed(text);
        }

        /// 操作结果 TTS 延迟播报，让结算声先响。
        private async Task AnnounceDelayed(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // The 450 ms pause lets the settlement sound start before the spoken result.
            await Task.Delay(450);
            MainWindow.Announce(text);
        }

        private async Task RenderRootAsync()
        {
            /// 根菜单由服务端下发；客户端只做接收与绑定展示。
            await RenderRowsAsync("pond_status", new { inst = SessionState.GameName, view = "root" }, "鱼塘菜单");
        }

        /// 1) 主界面：状态 + 各类菜单入口。
        private async Task RenderHomeAsync()
        {
            List<Item>? srv = null;
            // The level defaults to 1 when the reply has no "pond" object or the call fails.
            int lv = 1;
            try
            {
                JsonElement data = await ApiClient.Call("pond_status", new { inst = SessionState.GameName, view = "home" });
                srv = FromRows(data);
                if (data.TryGetProperty("pond", out JsonElement p))
                {
                    lv = GetInt(p, "level", 1);
                    // The balance resets to 0 when pond.balance is missing, unlike the store
                    // views, which keep the old value.
                    _balance = GetLong(p, "balance", 0);
                }
            }
            catch { }
            if (srv == null)
            {
                /// 服务端未升级时显示明示占位，避免把塘数/到期态伪造成“正常”。
                srv = new List<Item> { new Item { Name = "鱼塘信息要服务端升级：pond_status 没下发 rows" } };
            }
            SetList(srv);
            // Example: _lastLevel 3 and a new level of 4 announces the level-up. A drop, an equal
            // level, or a first render only records the new level.
            if (lv > _lastLevel && _lastLevel > 0)
            {
                _lastLevel = lv;
                await AnnounceDelayed("升级啦，现在是 " + CnText.Num(lv) + " 级");
            }
            else
            {
                _lastLevel = lv;
            }
        }

        /// 2) 鱼塘列表：一个鱼塘一条，右键打理 + Enter 进详情。
        private async Task RenderPensAsync()
        {
            List<Item> target = new List<Item>();
            // Cleared before the fetch, so a failed fetch leaves no stale pool data and pool menus
            // stay closed.
            _readyPens.Clear();
            _penMeta.Clear();
            List<Item>? srv = null;
            try
            {
                JsonElement data = await ApiClient.Call("pond_pools", new { inst = SessionState.GameName });
                if (data.TryGetProperty("balance", out JsonElement b) && b.ValueKind == JsonValueKind.Number)
                    _balance = b.GetInt64();
                srv = FromRows(data);
                if (data.TryGetProperty("pools", out JsonElement pools) && pools.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement p in pools.EnumerateArray())
                    {
                        // A pool without a numeric "slot" is stored under slot 0.
                        int slot = GetInt(p, "slot", 0);
                        string text = GetStr(p, "text", "");
                        string state = GetStr(p, "state", "");
                        // The flags are true only for a JSON true. Strings and numbers count as
                        // false.
                        bool dirty = p.TryGetProperty("water_bad", out JsonElement db) && db.ValueKind == JsonValueKind.True;
                        bool ready = p.TryGetProperty("egg_ready", out JsonElement rb) && rb.ValueKind == JsonValueKind.True;
                        if (ready) _readyPens.Add(slot);
                        _penMeta[slot] = new PenMeta
                        {
                            Slot = slot, State = state, Text = text, Dirty = dirty, Ready = ready,
                            Empty = state == "empty", Baby = state == "baby",
                            Next = GetStr(p, "next_tier"), UpCost = GetInt(p, "up_cost"), Tier = GetInt(p, "tier", 1)
                        };
                    }
                }
            }
            catch { }
            // Visible rows come only from the server's rows. The pools array feeds only _penMeta
            // and _readyPens.
            if (srv != null) target.AddRange(srv);
            if (target.Count == 0) target.Add(new Item { Name = "鱼池数据要服务端升级：pond_pools 没下发 rows" });
            SetList(target);
        }

        /// 打开选中鱼池的打理菜单；菜单内容全由服务端下发。
        private async Task OpenPenMenuAsync(int slot)
        {
            // The return row and slot are recorded even when the slot is unknown and no menu
            // opens.
            _returnIndex = (PondList.SelectedIndex >= 0 ? PondList.SelectedIndex : 0);
            _menuSlot = slot;
            if (!_penMeta.TryGetValue(slot, out PenMeta? m)) return;
            await OpenServerMenuAsync("pond_pool_menu", new { inst = SessionState.GameName, slot });
        }

        /// 叶内服务端菜单：任一 pond.menu op 都直接吃下发的 JSON，前端不持有业务映射。
        private async Task OpenServerMenuAsync(string action, object prms)
        {
            try
            {
                JsonElement data = await ApiClient.Call(action, prms);
                // A "menu" object is handed to UiKit.Menu. Otherwise the reply's text, or a
                // default, is spoken.
                if (data.TryGetProperty("menu", out JsonElement menu) && menu.ValueKind == JsonValueKind.Object)
                {
                    UiKit.Menu(menu, t => { MenuDoneAsync(t); });
                    return;
                }
                string message = GetStr(data, "text");
                await AnnounceDelayed(message.Length > 0 ? message : "现在没有可用操作");
            }
            catch { await AnnounceDelayed("菜单没打开，再试一次"); }
        }

        /// 后端复核“能掏钱的后一个状态”；跨多档时必须回服务端写对应状态，不能客户端加一级。
        private async Task<List<OpItem>> FetchUpgradeOps(int slot)
        {
            List<OpItem> result = new List<OpItem>();
            try
            {
                JsonElement data = await ApiClient.Call("pond_pool_options", new { inst = SessionState.GameName, slot });
                if (data.TryGetProperty("options", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement opt in arr.EnumerateArray())
                    {
                        int to = GetInt(opt, "to");
                        string n = GetStr(opt, "name");
                        long cost = GetLong(opt, "cost");
                        if (to > 0) result.Add(new OpItem { Name = "升级鱼池 · 升到" + n + "，需 " + CnText.Num(cost) + " 豆", Kind = "do_upgrade_to:" + to });
                    }
                }
            }
            catch { }
            return result;
        }

        private async Task RunPenUpgradeToAsync(int target)
        {
            _restoreIndex = _returnIndex >= 0 ? _returnIndex : PondList.SelectedIndex;
            int d = Sound.PlaySfxMs("eff_pond_ok"); if (d > 0) await Task.Delay(d);
            string result = ""; try
            {
                // Reads _menuSlot directly, so it must run before ResetMenuState, which is called
                // afterwards.
                JsonElement data = await ApiClient.Call("pond_upgrade_to", new { inst = SessionState.GameName, slot = _menuSlot, to = target });
                if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b) && b.ValueKind == JsonValueKind.Number) _balance = b.GetInt64();
                result = ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : "升级成功";
            }
            catch (ApiException ex) { result = ex.Message; Sound.PlaySfx("eff_pond_err"); }
            ResetMenuState(); await RenderAsync(); await AnnounceDelayed(result); _actionDoneMs = Environment.TickCount64;
        }

        private static int GetInt(JsonElement el, string p, int def = 0)
        {
            // A missing field or a non-number gives the default. GetInt32 throws for numbers that
            // do not fit an int.
            return el.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : def;
        }

        private static long GetLong(JsonElement el, string p, long def = 0)
        {
            // Same rule as GetInt, with the 64-bit range.
            return el.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : def;
        }

        private static string GetStr(JsonElement el, string p, string def = "")
        {
            // Only JSON strings are read. Numbers and other kinds give the default rather than
            // being converted.
            return el.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? def) : def;
        }
    }
}
