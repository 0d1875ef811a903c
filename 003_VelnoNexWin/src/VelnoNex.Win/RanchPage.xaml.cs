/*
 * Shows a server-driven ranch game as one navigable list. Each view is a key on a navigation
 * stack, and RenderAsync turns the key on top into an API call whose rows become Item objects in
 * RanchList. Enter sends the selected row's Kind through ExecuteAsync. That either pushes a view,
 * opens a server-loaded popup menu, or runs a server action and then re-renders and announces the
 * result after a delay. After every render, focus is restored from a per-view memory of the
 * selected Kind, a pending restore index or a saved index. The _busy flag and a cooldown measured
 * from _actionDoneMs stop actions from overlapping or repeating, and popup commands read the slot
 * or item that the popup's opener stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class RanchPage : Page
{
    /// <summary>
    /// One list row. Kind is the routing string that ExecuteAsync and the focus code match on. An
    /// empty Kind marks an information row that Enter ignores. The badge properties are filled only
    /// by FromRows, so rows rebuilt from the steal snapshot carry just Name and Kind.
    /// </summary>
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";   // 内部标识，模板条目
        /// <summary>
        /// Empty means unset, so the BadgeName getter falls back to Name. Assigning an empty string
        /// brings the fallback back.
        /// </summary>
        private string _badgeName = "";
        /// <summary>大徽标前半；未设置时用 Name</summary>
        public string BadgeName { get => _badgeName.Length > 0 ? _badgeName : Name; set => _badgeName = value; }
        /// <summary>
        /// Stays null unless the server row has a badge. In that case FromRows always sets it,
        /// using either the named brush or a themed fallback.
        /// </summary>
        public System.Windows.Media.Brush? BadgeBackground { get; set; }
        public System.Windows.Media.Brush? BadgeForeground { get; set; }
        /// <summary>大徽标：名称 + 品质大词</summary>
        public string Badge { get; set; } = "";
        /// <summary>大徽标后半（次要后缀，小字）</summary>
        public string BadgeRest { get; set; } = "";
        /// <summary>按服务端百分比换算后的徽标字号</summary>
        public double BadgeFontSize { get; set; } = 14;
        /// <summary>预解析调用，Enter 直接执行；空则走 Kind 自定义分支</summary>
        public string CallAct { get; set; } = "";
        /// <summary>
        /// Raw parameter text that is passed to UiKit.ArgsOf when CallAct runs. If that returns
        /// null, ExecuteAsync sends only the game name.
        /// </summary>
        public string CallParams { get; set; } = "";
        /// <summary>辅助朗读用完整文本（显示 Name 砍掉的后缀不能丢）</summary>
        public string AccessibleText => Badge.Length > 0 ? BadgeName + "，" + Badge + BadgeRest : Name;
        /// <summary>
        /// ToString returns AccessibleText so anything that falls back to ToString reads the full
        /// text. With a badge it joins BadgeName, a Chinese comma, then Badge and BadgeRest with no
        /// separator. For example, BadgeName "A", Badge "B" and BadgeRest "c" give "A，Bc". Without
        /// a badge it is just Name.
        /// </summary>
        public override string ToString() => AccessibleText;
    }

    /// <summary>
    /// One popup menu entry. An empty Kind marks a read-only line, which PopulateMenu adds disabled
    /// and ShowOpsMenu leaves out. Otherwise Kind is the command string that ExecMenuKindAsync
    /// matches.
    /// </summary>
    public sealed class OpItem
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public override string ToString() => Name;
    }

    // _items：当前菜单行列表
    private readonly List<Item> _items = new();
    /// <summary>
    /// Navigation stack of view keys, with the last entry being the visible view. The constructor,
    /// ResetForFreshEntry and the default branch of RenderAsync all leave at least one entry, and
    /// every removal checks that more than one remains. CurrentView and HandleBack depend on that.
    /// </summary>
    private readonly List<string> _stack = new();
    // 焦点记忆：离开某菜单前记下选中下标，回来时拉回原位
    private readonly Dictionary<string, int> _focus = new();
    // 种类记忆：连选中下标一起记，重渲时优先按种类找回，
    //           偷取列表刷新不会把焦点拉偏一格
    private readonly Dictionary<string, string> _focusKinds = new();
    // 偷取列表的本进程快照：切界面先显示快照，不等网络
    private List<Item> _stealRows = new();

    // 出售弹窗状态
    private string _menuItem = "";
    // 操作前的选中下标，转场回弹用
    private int _returnIndex = -1;
    // 可收成栏舍槽位
    private readonly List<int> _readyPens = new();
    // 栏舍一轮拉取的结构化数据
    private readonly Dictionary<int, PenMeta> _penMeta = new();
    /// <summary>
    /// Per-pen snapshot from the last ranch_pens response, keyed by slot. OpenPenMenuAsync opens a
    /// menu only for slots present here. The map is cleared at the start of every pens render, so
    /// it reflects only the latest fetch.
    /// </summary>
    private sealed class PenMeta
    {
        public int Slot;
        public string State = "";
        public string Text = "";
        public bool Empty, Baby, Dirty, Ready;
        public string Next = "";     // next_tier
        public int UpCost;           // up_cost
        /// <summary>
        /// Defaults to 1, the same default RenderPensAsync passes to GetInt when tier is missing.
        /// </summary>
        public int Tier = 1;
    }
    /// <summary>
    /// Set while ExecuteAsync or ExecMenuKindAsync runs. Both return at once if it is already set.
    /// Both popup-closed handlers skip refocusing while it is set and leave focus to the render
    /// that follows the action.
    /// </summary>
    private bool _busy;
    // 当前操作弹窗对应的目标槽位
    private int _menuSlot = -1;
    /// <summary>
    /// Last known bean balance. It is overwritten by any response that carries a numeric balance
    /// and is shown as the final row of both animal purchase lists.
    /// </summary>
    private long _balance;
    // 正在看的别人牧场
    private string _viewTarget = "";
    // 动作完成后重渲时要落回的下标
    private int _restoreIndex = -1;
    // 当前界面的视图：栈顶
    private string CurrentView() => _stack.Count > 0 ? _stack[^1] : "root";
    // 偷取列表刷新进行中：同一时间只发一份请求
    private bool _stealRefreshing;
    // 上次看到的牧场等级，用于升级提示
    private int _lastLevel;

    // target 非空时直接打开"去别人的牧场玩"这个视图
    public RanchPage(string target = "")
    {
        InitializeComponent();
        // A non-empty target opens the page straight on that ranch's view with _viewTarget set, so
        // steal and help actions address that ranch. The stack then holds only that entry, so Back
        // from it leaves the page.
        if (target.Length > 0)
        {
            _stack.Add("farm_view:" + target);
            _viewTarget = target;
        }
        else _stack.Add("root");
        // Loaded registers the hotkey jump callback and renders the current view. Unloaded removes
        // the callback and resets navigation. If the same instance is loaded again it therefore
        // starts at root, even when it was built with a target.
        Loaded += async (_, _) => { UiKit.ViewJump = ViewJumpTo; await RenderAsync(); };
        Unloaded += (_, _) => { UiKit.ViewJump = null; ResetForFreshEntry(); };
    }
    // 热键跳到对应视图
    private void ViewJumpTo(string v)
    {
        // 热键只在牧场页自己可见时生效
        if (!IsVisible || v.Length == 0) return;
        // Fire-and-forget push through PushViewAsync, the same path a menu row jump takes, so
        // focus in the current view is saved before the new view renders.
        _ = PushViewAsync(v);
    }

    // 离开再回来必须拿到全新 UI；只有一层菜单内切换才保留焦点/页面顺序。
    private void ResetForFreshEntry()
    {
        // _stealRows and _lastLevel are deliberately left alone here, so the steal snapshot and
        // the level baseline for upgrade announcements survive leaving the page.
        _focus.Clear();
        _focusKinds.Clear();
        _restoreIndex = -1;
        _viewTarget = "";
        _stack.Clear();
        _stack.Add("root");
    }

    // farm_view:<name> 带牧场名前缀，统一折叠成 "farm_view"，免得每个牧场名一份缓存
    private string ListCacheKey()
    {
        // Maps the current view to the key given to RanchList.ApplyRows. For example,
        // "farm_view:x" becomes "farm_view", "rank:y" becomes "rank", "store_cat:a" and
        // "store_buy:b" both become "store", and "buy_animal:3" becomes "buy_animal". Plain keys
        // such as "pens" are returned unchanged.
        string cur = CurrentView();
        if (cur.StartsWith("farm_view:")) return "farm_view";
        if (cur.StartsWith("rank:")) return "rank";
        // 商店二三级共用一个缓存键
        if (cur.StartsWith("store_cat:") || cur.StartsWith("store_buy:")) return "store";
        if (cur.StartsWith("buy_animal:")) return "buy_animal";
        return cur;
    }

    // 按当前视图渲染，末尾打一行 perf 日志
    private async Task RenderAsync()
    {
        string cur = CurrentView();
        // Start time for the elapsed-milliseconds figure written after focus is placed, so the
        // figure covers both the fetch and the focus work.
        long t0 = Environment.TickCount64;
        try
        {
            switch (cur)
            {
                case "root": await RenderRootAsync(); break;
                case "home": await RenderHomeAsync(); break;
                case "pens": await RenderPensAsync(); break;
                case "steal": await RenderStealAsync(); break;
                // Prefixed view keys are matched by guard clauses after the exact keys.
                // "buy_animal_all" is tested before "buy_animal:" and does not start with it, so
                // the two never capture each other. The "buy_animal_all" test is a prefix test, so
                // any key starting with those letters lands there.
                case var v when v.StartsWith("farm_view:"): await RenderFarmViewAsync(UiKit.AfterPrefix(v, "farm_view:")); break;
                case "backpack": await RenderBackpackAsync(); break;
                case "store": await RenderStoreAsync(); break;
                case "warehouse": await RenderWarehouseAsync(); break;
                case "dog": await RenderDogAsync(); break;
                case "dex": await RenderRowsAsync("ranch_dex", new { game = SessionState.GameName }, "牧场图鉴"); break;
                case "titles": await RenderRowsAsync("ranch_titles", new { game = SessionState.GameName }, "牧场称号"); break;
                case "ranks": await RenderRanksAsync(); break;
                case var v when v.StartsWith("rank:"): await RenderRankAsync(UiKit.AfterPrefix(v, "rank:")); break;
                case "auto_tool": await RenderRowsAsync("ranch_auto", new { game = SessionState.GameName }, "自动打理"); break;
                case "visitors": await RenderVisitorsAsync(); break;
                case var v when v.StartsWith("store_cat:"): await RenderStoreCatAsync(UiKit.AfterPrefix(v, "store_cat:")); break;
                case var v when v.StartsWith("store_buy:"): await RenderStoreBuyAsync(UiKit.AfterPrefix(v, "store_buy:")); break;
                case var v when v.StartsWith("buy_animal_all"): await RenderBuyAnimalAllAsync(); break;
                // int.Parse throws on a non-numeric slot. The catch below turns that into the
                // single failure row like any other exception.
                case var v when v.StartsWith("buy_animal:"): await RenderBuyAnimalAsync(int.Parse(UiKit.AfterPrefix(v, "buy_animal:"))); break;
                // Any key not listed, including a mistyped Kind that IsViewJump let through,
                // resets the stack to root and renders root.
                default:
                    // 菜单栈走到没定义的视图：回根，别留空白
                    _stack.Clear(); _stack.Add("root"); await RenderRootAsync(); break;
            }
        }
        catch (Exception)    // 连接超时/拒绝，单机也会走到这里
        {
            // Every exception from a render ends here, not only network errors. The replacement
            // row has an empty Kind, so pressing Enter on it does nothing.
            SetList(new List<Item> { new() { Name = "连接服务器失败，请稍后重试" } });
        }
        // Runs after both success and failure, so focus is always placed on the new rows before
        // the timing line.
        FocusFirst();
        try { Logs.W("perf", $"ranch view={cur} items={_items.Count} cache={ListCacheKey()} ms={Environment.TickCount64 - t0}"); } catch { }
    }

    /// <summary>
    /// _items mirrors exactly what RanchList receives. The focus code searches Kinds and
    /// bounds-checks indexes against this list instead of reading back from the control.
    /// </summary>
    private void SetList(List<Item> target)
    {
        _items.Clear();
        _items.AddRange(target);
        RanchList.ApplyRows(target, ListCacheKey());
    }

    // 服务端 rows → 本页 Item；服务端没下发 rows 时返回 null，由调用方兜底
    private static List<Item>? FromRows(JsonElement data)
    {
        // Returns null only when there are no rows at all, and callers then substitute their own
        // placeholder. Badge font size is 16 scaled by the server percentage with a floor of 9.
        // For example, 100 gives 16, 150 gives 24, and 50 gives 8, which is raised to 9.
        List<UiKit.RowDef> rows = UiKit.Rows(data);
        if (rows.Count == 0) return null;
        var result = new List<Item>();
        foreach (UiKit.RowDef row in rows)
        {
            var item = new Item
            {
                Name = row.Text, Kind = row.Act, CallAct = row.CallAct, CallParams = row.CallParams,
                Badge = row.Badge, BadgeName = row.BadgeName, BadgeRest = row.BadgeRest,
                BadgeFontSize = Math.Max(9, 16 * row.BadgeFontPct / 100.0)
            };
            if (row.Badge.Length > 0)
            {
                // When the row names no brush, or the name does not resolve, the themed Accent and
                // OnAccent brushes are used, so a badged row never has a null brush.
                item.BadgeBackground = UiKit.BrushNamed(row.BadgeBg) ?? UiKit.Tb("Accent");
                item.BadgeForeground = UiKit.BrushNamed(row.BadgeFg) ?? UiKit.Tb("OnAccent");
            }
            result.Add(item);
        }
        return result;
    }

    // 纯服务端 rows 视图：拿不到 rows 时显示一行提示
    private async Task RenderRowsAsync(string action, object prms, string what)
    {
        // Any failure, whether an exception or a response without rows, leaves rows null and falls
        // through to the placeholder. Views built on this helper therefore never reach the
        // connection-failure row in RenderAsync.
        List<Item>? rows = null;
        try { rows = FromRows(await ApiClient.Call(action, prms)); }
        catch { }
        // The placeholder names the action that sent no rows and has an empty Kind, so it cannot
        // be executed.
        rows ??= new List<Item>
        {
            new() { Name = what + "要服务端升级：" + action + " 没下发 rows" }
        };
        SetList(rows);
    }

    /// <summary>
    /// Handles keys on the preview pass, so they are seen before the list's own handling. The local
    /// "menu" action is registered on every key press before the hotkey check.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // 本地动作 "menu"：打开选中栏舍的菜单
        UiKit.RegisterLocal("menu", _ => OpenPenMenuForSelectedAsync());
        // 快捷键先拦，弹窗打开时也生效
        if (UiKit.TryHotkey("ranch", e)) return;
        // Tab is swallowed so keyboard focus cannot move out of the list.
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            return;
        }
        // While the RanchMenu popup is open, Enter, the menu keys and Backspace are left to the
        // popup.
        if (RanchMenu.IsOpen) return;
        if (e.Key == Key.Enter)
        {
            // With no selected Item, Enter is left unhandled and nothing runs.
            if (RanchList.SelectedItem is Item selected)
            {
                e.Handled = true;
                _ = ExecuteAsync(selected);
            }
            return;
        }
        // Shift+F10 和独立菜单键都是"打开菜单"
        if (e.Key == Key.Apps || (e.Key == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift))
        {
            e.Handled = true;
            // The menu key is consumed in every view but opens a pen menu only in the pens view.
            if (CurrentView() == "pens") _ = OpenPenMenuForSelectedAsync();
            return;
        }
        // Backspace always goes through HandleBack, which either pops one view or leaves the page.
        if (e.Key == Key.Back)
        {
            e.Handled = true;
            HandleBack();
        }
    }

    // 行 Kind 最后一个冒号后是槽号
    private static bool TryRowSlot(string kind, out int slot)
    {
        // Reads the integer after the last colon. For example, "pen_menu:3" gives 3 and
        // "do_buy:a:b:2" gives 2, while "home" returns false with slot -1. When parsing fails
        // after a colon, TryParse leaves slot at 0, so callers must act on the return value and
        // not on slot.
        slot = -1;
        int cut = kind.LastIndexOf(':');
        return cut >= 0 && int.TryParse(kind[(cut + 1)..], out slot);
    }

    private async Task OpenPenMenuForSelectedAsync()
    {
        // Does nothing when nothing is selected or the selected Kind has no numeric slot suffix.
        if (RanchList.SelectedItem is Item it && TryRowSlot(it.Kind, out int slot))
            await OpenPenMenuAsync(slot);
    }

    // 右键整行打开对应槽位的栏舍菜单；先同步 SelectedIndex 再弹
    private void RanchList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Outside the pens view the right-click is not marked handled and passes through
        // untouched.
        if (CurrentView() != "pens") return;
        e.Handled = true;
        DependencyObject? hit = RanchList.InputHitTest(e.GetPosition(RanchList)) as DependencyObject;
        if (hit == null) return;
        DependencyObject? row = hit;
        // Walks up the visual tree from the element that was hit until it reaches a ListBoxItem or
        // the list itself. This way a click on text or an image inside a row still resolves to
        // that row.
        while (row != null && row is not ListBoxItem && row != RanchList)
            row = System.Windows.Media.VisualTreeHelper.GetParent(row);
        if (row is not ListBoxItem lbi) return;
        int index = RanchList.ItemContainerGenerator.IndexFromContainer(lbi);
        if (index < 0 || index >= RanchList.Items.Count) return;
        if (RanchList.Items[index] is not Item item) return;
        // Selects the row before opening, so the _returnIndex recorded by OpenPenMenuAsync is the
        // clicked row and focus returns there when the popup closes.
        RanchList.SelectedIndex = index;
        if (TryRowSlot(item.Kind, out int slot)) _ = OpenPenMenuAsync(slot);
    }

    // 栈内返回上一层；到底则交给 Nav.GoBack()
    private void HandleBack()
    {
        // SaveFocus runs before the pop, so it records the child view being left. The parent's own
        // memory, written when the child was pushed, then places focus when the parent re-renders.
        if (_stack.Count > 1)
        {
            string left = CurrentView();
            SaveFocus();
            _stack.RemoveAt(_stack.Count - 1);
            try { Logs.W("perf", $"ranch back {left} -> {CurrentView()}"); } catch { }
            _ = RenderAsync();
        }
        else
        {
            // At the bottom of the stack, navigation is reset before leaving so the next visit
            // starts at root with empty focus memory.
            ResetForFreshEntry();
            Nav.GoBack();
        }
    }

    /// <summary>
    /// Records the current view's selected index, using 0 when nothing is selected, and the
    /// selected Kind. An empty Kind is ignored by FocusFirst, which then falls back to indexes.
    /// </summary>
    private void SaveFocus()
    {
        string view = CurrentView();
        int index = RanchList.SelectedIndex >= 0 ? RanchList.SelectedIndex : 0;
        _focus[view] = index;
        // 记种类：刷新后按种类回找同一项，而不是按下标硬拉到那一格
        _focusKinds[view] = (RanchList.SelectedItem as Item)?.Kind ?? "";
    }

    // 进入子视图：先记下当前焦点
    private async Task PushViewAsync(string key)
    {
        // Clears any pending restore index, so an index captured for an action in the old view
        // cannot land in the newly pushed view.
        SaveFocus();
        _restoreIndex = -1;
        _stack.Add(key);
        await RenderAsync();
    }

    // 这些 Kind 直接换视图
    private static bool IsViewJump(string k) =>
        k == "home" || k == "pens" || k == "steal" || k == "backpack" ||
        k == "store" || k == "warehouse" || k == "dog" ||
        k == "dex" || k == "titles" || k == "ranks" ||
        k == "auto_tool" || k == "visitors" || k == "buy_animal_all" ||
        k.StartsWith("rank:") || k.StartsWith("store_cat:") || k.StartsWith("store_buy:") ||
        k.StartsWith("buy_animal:") || k.StartsWith("farm_view:");

    // 服务端自定义条目直接带了视图名
    private static string MapView(string k) => k;

    /// <summary>
    /// Branch order matters. Fixed Kinds and prefixes are checked first, then view jumps, then a
    /// row's own CallAct, and only last the per-pen "&lt;verb&gt;:&lt;slot&gt;" forms. A Kind that
    /// matches nothing does nothing.
    /// </summary>
    private async Task ExecuteAsync(Item it)
    {
        if (_busy || string.IsNullOrEmpty(it.Kind)) return;   // 说明行无可执行

        string k = it.Kind;
        // 刚完成一次动作后的短暂冷却，挡住重复提交
        if (Environment.TickCount64 - _actionDoneMs < 300) return;
        _busy = true;
        try
        {
            if (k == "auto_start" || k == "auto_stop")
            {
                string act = k == "auto_start" ? "ranch_auto_start" : "ranch_auto_stop";
                await RunRanchActionAsync(k, act, new { game = SessionState.GameName });
                return;
            }

            // View-jump Kinds are pushed as they are. "steal" opens the steal list, while
            // "steal:<n>" and "steal_all" are actions handled below.
            if (IsViewJump(k))
            {
                await PushViewAsync(MapView(k));
                return;
            }

            // 偷取：服务端一次拿下所有可偷份，文案由服务端合成
            if (k == "steal_all")
            {
                await RunRanchActionAsync(k, "ranch_steal_all", new { game = SessionState.GameName, viewtarget = _viewTarget });
                return;
            }

            // 服务端合批处理，viewtarget 带上当前所看的牧场
            if (k == "help_collect_all")
            {
                await RunRanchActionAsync(k, "ranch_help_collect_all", new { game = SessionState.GameName, viewtarget = _viewTarget });
                return;
            }

            if (k == "help_clean_all")
            {
                await RunRanchActionAsync(k, "ranch_help_clean_all", new { game = SessionState.GameName, viewtarget = _viewTarget });
                return;
            }

            // 畜栏一键收成 / 清理：服务端批量处理，文案也由它合成
            if (k == "collect_all")
            {
                await RunBulkServerAsync("collect");
                return;
            }

            if (k == "sell_all_produce")
            {
                await RunSellAllProduceAsync();
                return;
            }

            if (k.StartsWith("produce_menu:"))
            {
                OpenProduceMenu(k.Substring("produce_menu:".Length));
                return;
            }

            if (k.StartsWith("pen_menu:"))
            {
                if (int.TryParse(k.Substring("pen_menu:".Length), out int penSlot))
                    await OpenPenMenuAsync(penSlot);
                return;
            }

            if (k == "upgrade_all_menu")
            {
                await OpenUpgradeAllMenuAsync();
                return;
            }

            if (k == "clean_all")
            {
                await RunBulkServerAsync("clean");
                return;
            }

            // 自动购买：先进动物清单界面再选
            if (k == "buy_animal_all_pick")
            {
                await PushViewAsync("buy_animal_all");
                return;
            }
            if (k.StartsWith("do_buy_first:"))
            {
                await RunRanchActionAsync(k, "ranch_buy_first", new { game = SessionState.GameName, animal_key = k.Substring("do_buy_first:".Length) });
                return;
            }
            if (k.StartsWith("do_buy_animal_all:"))
            {
                await RunBuyAnimalAllAsync(k.Substring("do_buy_animal_all:".Length));
                return;
            }
            if (k.StartsWith("do_buy_animal:"))
            {
                // Expects "do_buy_animal:<slot>:<key>", as built by RenderBuyAnimalAsync. Only the
                // third segment is used as the animal key, and a missing or empty key does
                // nothing.
                string[] pa = k.Split(':');
                if (pa.Length >= 3 && int.TryParse(pa[1], out int slot2) && !string.IsNullOrEmpty(pa[2]))
                    await RunBuyAnimalAsync(slot2, pa[2]);
                return;
            }

            // 狗
            if (k == "feed_dog")
            {
                await RunRanchActionAsync(k, "ranch_feed_dog", new { game = SessionState.GameName });
                return;
            }
            if (k == "play_dog") { await RunRanchActionAsync(k, "ranch_play_dog", new { game = SessionState.GameName }); return; }
            if (k == "mystery") { await RunRanchActionAsync(k, "ranch_mystery", new { game = SessionState.GameName }); return; }

            if (k.StartsWith("steal:"))
            {
                if (int.TryParse(k.Substring("steal:".Length), out int sn))
                    await RunRanchActionAsync(k, "ranch_steal", new { game = SessionState.GameName, viewtarget = _viewTarget, slot = sn });
                return;
            }

            if (k.StartsWith("help:"))
            {
                string[] ph = k.Split(':');
                // Expects "help:<slot>:<name>". The name is sent as h_name together with the ranch
                // in _viewTarget.
                if (ph.Length >= 3 && int.TryParse(ph[1], out int hslot) && ph[2].Length > 0)
                    await RunRanchActionAsync(k, "ranch_help", new { game = SessionState.GameName, viewtarget = _viewTarget, slot = hslot, h_name = ph[2] });
                return;
            }

            if (k.StartsWith("do_buy:"))  // do_buy:<kind>:<item_key>:<slot>
            {
                // For example, "do_buy:a:b:4" sends kind "a", item_key "b" and slot 4. A fourth
                // segment that is not an integer, or too few segments, does nothing.
                string[] pb = k.Split(':');
                if (pb.Length >= 4 && int.TryParse(pb[3], out int bslot))
                    await RunRanchActionAsync(k, "ranch_buy", new { game = SessionState.GameName, kind = pb[1], item_key = pb[2], slot = bslot });
                return;
            }

            // 服务端自定义条目：按行下发的 call 直接执行
            if (!string.IsNullOrEmpty(it.CallAct))
            {
                // Reached only by Kinds that none of the named branches above caught. Such a row
                // runs its own server call with its own parameters.
                await RunRanchActionAsync(k, it.CallAct, UiKit.ArgsOf(it.CallParams) ?? new { game = SessionState.GameName });
                return;
            }

            // 单个栏舍的动作：<kind>:<slot>
            string game = SessionState.GameName;
            string kind = "";
            int slot = -1;
            // Maps the per-pen verbs to one ranch_action call. For example, "collect:2" sends kind
            // "collect" with slot 2, and RanchSfx plays the collect effect first because it sees
            // the same Kind string.
            if (k.StartsWith("feed:")) { kind = "feed"; int.TryParse(k.Substring("feed:".Length), out slot); }
            else if (k.StartsWith("growth:")) { kind = "growth"; int.TryParse(k.Substring("growth:".Length), out slot); }
            else if (k.StartsWith("clean:")) { kind = "clean"; int.TryParse(k.Substring("clean:".Length), out slot); }
            else if (k.StartsWith("collect:")) { kind = "collect"; int.TryParse(k.Substring("collect:".Length), out slot); }
            else if (k.StartsWith("sell:")) { kind = "sell"; int.TryParse(k.Substring("sell:".Length), out slot); }
            else if (k.StartsWith("upgrade:")) { kind = "upgrade"; int.TryParse(k.Substring("upgrade:".Length), out slot); }

            if (kind.Length > 0 && slot >= 0)
            {
                await RunRanchActionAsync(k, "ranch_action", new { game, slot, kind });
                return;
            }
        }
        finally { _busy = false; }
    }

    // 各动作的本地即时音效
    private static string RanchSfx(string k)
    {
        // Returns the effect name for a Kind, or an empty string for Kinds without one. The Run
        // methods then skip both the sound and its delay.
        if (k.StartsWith("feed:")) return "eff_ranch_feed";
        if (k.StartsWith("growth:")) return "eff_ranch_growth";
        if (k.StartsWith("clean:")) return "eff_ranch_clean";
        if (k.StartsWith("collect:")) return "eff_ranch_collect";
        if (k.StartsWith("sell:")) return "eff_gold";
        if (k.StartsWith("upgrade:")) return "eff_ranch_ok";
        if (k.StartsWith("do_buy:")) return "eff_ranch_buy";
        if (k.StartsWith("do_buy_animal:")) return "eff_ranch_buy";
        if (k.StartsWith("do_buy_first:")) return "eff_ranch_buy";
        if (k == "mystery") return "eff_ranch_mystery";
        if (k == "feed_dog") return "eff_ranch_bark";
        if (k == "play_dog") return "eff_farm_play";
        if (k == "steal_all") return "eff_ranch_steal";
        if (k == "help_collect_all" || k == "help_clean_all") return "eff_ranch_help";
        if (k.StartsWith("steal:")) return "eff_ranch_steal";
        if (k.StartsWith("help:")) return "eff_ranch_help";
        return "";
    }

    // 动作的语义语音分类
    private static string RanchVoice(string k)
    {
        // Maps a Kind to a voice category, or an empty string when there is none. Upgrades and the
        // two dog actions have no category here, although RanchSfx gives them effects.
        if (k.StartsWith("feed:")) return "ranch_feed";
        if (k.StartsWith("growth:")) return "ranch_growth";
        if (k.StartsWith("clean:")) return "ranch_clean";
        if (k.StartsWith("collect:")) return "ranch_collect";
        if (k.StartsWith("sell:")) return "ranch_sell";
        if (k.StartsWith("do_buy:")) return "ranch_buy";
        if (k.StartsWith("do_buy_animal:")) return "ranch_buy";
        if (k.StartsWith("do_buy_first:")) return "ranch_buy";
        if (k == "mystery") return "ranch_mystery";
        if (k == "steal_all") return "ranch_steal";
        if (k == "help_collect_all" || k == "help_clean_all") return "ranch_help";
        if (k.StartsWith("steal:")) return "ranch_steal";
        if (k.StartsWith("help:")) return "ranch_help";
        return "";
    }

    // 通用动作：先播音效，再调用服务端，重渲后播报结果
    private async Task RunRanchActionAsync(string kind, string action, object prms)
    {
        // The selected row is captured before any await. After the re-render FocusFirst can return
        // to it, unless a remembered Kind for this view matches first.
        _restoreIndex = RanchList.SelectedIndex;
        string sfx = RanchSfx(kind);
        if (sfx.Length > 0)
        {
            // The server call starts only after the effect's reported length has elapsed. A length
            // of 0 means no wait.
            int sfxMs = Sound.PlaySfxMs(sfx);
            if (sfxMs > 0) await Task.Delay(sfxMs);
        }
        string result = "";
        try
        {
            JsonElement data = await ApiClient.Call(action, prms);
            // Balance is taken only from an object response whose balance is a JSON number.
            // Otherwise the previous value is kept.
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b) && b.ValueKind == JsonValueKind.Number) _balance = b.GetInt64();
            // Only ApiException is caught here, and its message becomes the announcement. Other
            // exceptions propagate to the caller, whose finally still clears _busy.
            result = ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : "操作成功";
        }
        catch (ApiException e) { result = e.Message; Sound.PlaySfx("eff_ranch_err"); }
        // The view re-renders on success and on API errors alike, so the list shows the server's
        // latest state before the result is spoken.
        await RenderAsync();
        await AnnounceDelayed(result);
        // Stamped after the 450 ms announcement delay, so the 300 ms repeat guard starts only
        // after the result has been handed over.
        _actionDoneMs = Environment.TickCount64;
    }

    // 给指定栏舍买动物；服务端负责询价、扣款与入栏
    private async Task RunBuyAnimalAsync(int slot, string animalKey)
    {
        // Same flow as RunRanchActionAsync with a fixed purchase effect and the purchase call. The
        // difference is the view pop on success.
        _restoreIndex = RanchList.SelectedIndex;
        int sfxMs = Sound.PlaySfxMs("eff_ranch_buy");
        if (sfxMs > 0) await Task.Delay(sfxMs);
        string result = "";
        bool ok = false;
        try
        {
            JsonElement data = await ApiClient.Call("ranch_buy_animal", new { game = SessionState.GameName, slot, animal_key = animalKey });
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b) && b.ValueKind == JsonValueKind.Number) _balance = b.GetInt64();
            result = ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : "买好了";
            ok = true;
        }
        catch (ApiException e) { result = e.Message; Sound.PlaySfx("eff_ranch_err"); }
        // On success, and only if the top view is a per-pen animal list, that list is popped. The
        // render then shows the view underneath. A failed purchase stays on the list.
        if (ok && _stack.Count > 1 && _stack[^1].StartsWith("buy_animal:")) _stack.RemoveAt(_stack.Count - 1);
        await RenderAsync();
        await AnnounceDelayed(result);
        _actionDoneMs = Environment.TickCount64;
    }

    // 整栏收成 / 清理：服务端一次批量处理，文案全在回复里
    private async Task RunBulkServerAsync(string action)
    {
        // Plays the collect effect for "collect" and the clean effect for anything else, then
        // sends the action word to ranch_bulk.
        _restoreIndex = RanchList.SelectedIndex;
        int sfxMs = Sound.PlaySfxMs(action == "collect" ? "eff_ranch_collect" : "eff_ranch_clean");
        if (sfxMs > 0) await Task.Delay(sfxMs);
        try
        {
            JsonElement data = await ApiClient.Call("ranch_bulk", new { game = SessionState.GameName, action });
            // Unlike the other action methods, there is no object check before reading balance.
            if (data.TryGetProperty("balance", out JsonElement b) && b.ValueKind == JsonValueKind.Number) _balance = b.GetInt64();
            // 什么都没干成的情况服务端不给 voice/exp，补一声失败音效
            if (GetStr(data, "voice", "").Length == 0 && GetInt(data, "exp", 0) <= 0)
                Sound.PlaySfx("eff_ranch_err");
            // The announcement is taken from the response's text field, not from
            // ApiClient.LastMsg. An empty text field announces nothing.
            string text = GetStr(data, "text", "");
            await RenderAsync();
            if (text.Length > 0) await AnnounceDelayed(text);
        }
        catch (ApiException ex)
        {
            Sound.PlaySfx("eff_ranch_err");
            await RenderAsync();
            await AnnounceDelayed(ex.Message);
        }
        _actionDoneMs = Environment.TickCount64;
    }

    // ───────── 各视图：全部走服务端 rows，本地零判定 ─────────

    // 根菜单
    private Task RenderRootAsync() => RenderRowsAsync("ranch_status", new { game = SessionState.GameName, view = "root" }, "牧场菜单");

    // 主页：顺带记下等级与余额
    private async Task RenderHomeAsync()
    {
        // Level defaults to 1 when the response has no ranch object or no level, and balance is
        // replaced from ranch.balance with 0 as its default.
        List<Item>? rows = null;
        int lv = 1;
        try
        {
            JsonElement data = await ApiClient.Call("ranch_status", new { game = SessionState.GameName, view = "home" });
            rows = FromRows(data);
            if (data.TryGetProperty("ranch", out JsonElement ranch)) { lv = GetInt(ranch, "level", 1); _balance = GetLong(ranch, "balance", 0L); }
        }
        catch { }
        rows ??= new List<Item> { new() { Name = "牧场信息要服务端升级：ranch_status 没下发 rows" } };
        SetList(rows);
        // 等级变了就播报（首次拉取只记数，不报喜）
        if (lv > _lastLevel && _lastLevel > 0)
        {
            // The first successful fetch only records the level, because _lastLevel starts at 0.
            // For example, after level 3 has been seen, a later fetch of 4 announces level four,
            // while a fetch of 3 again is silent.
            _lastLevel = lv;
            await AnnounceDelayed("升级啦，现在是 " + CnText.Num(lv) + " 级");
        }
        else _lastLevel = lv;
    }

    // 畜栏列表：行来自服务端 rows，栏舍状态记进 _penMeta
    private async Task RenderPensAsync()
    {
        var target = new List<Item>();
        // Both caches are cleared before the fetch, so a failed fetch leaves no stale pens and the
        // pen menu cannot open for them.
        _readyPens.Clear();
        _penMeta.Clear();

        List<Item>? srv = null;
        try
        {
            JsonElement ps = await ApiClient.Call("ranch_pens", new { game = SessionState.GameName });
            if (ps.TryGetProperty("balance", out JsonElement bb) && bb.ValueKind == JsonValueKind.Number) _balance = bb.GetInt64();
            srv = FromRows(ps);
            if (ps.TryGetProperty("pens", out JsonElement pens) && pens.ValueKind == JsonValueKind.Array)
                foreach (JsonElement p in pens.EnumerateArray())
                {
                    int slot = GetInt(p, "slot");
                    string txt = GetStr(p, "text");
                    string state = GetStr(p, "state");
                    // Only a JSON true counts. A missing field, false, a string or a number all
                    // read as false.
                    bool dirty = p.TryGetProperty("dirty", out JsonElement d) && d.ValueKind == JsonValueKind.True;
                    bool ready = p.TryGetProperty("ready", out JsonElement r) && r.ValueKind == JsonValueKind.True;
                    // Ready slots are collected in response order. A slot listed twice appears
                    // twice here, while _penMeta keeps only its last entry.
                    if (ready) _readyPens.Add(slot);
                    _penMeta[slot] = new PenMeta
                    {
                        Slot = slot, State = state, Text = txt, Dirty = dirty, Ready = ready,
                        Empty = state == "empty", Baby = state == "baby",
                        Next = GetStr(p, "next_tier"), UpCost = GetInt(p, "up_cost"),
                        Tier = GetInt(p, "tier", 1)
                    };
                }
        }
        catch { }

        if (srv != null) target.AddRange(srv);
        // Pen metadata can be present even when the placeholder row is shown, if the response had
        // pens but no rows.
        if (target.Count == 0) target.Add(new Item { Name = "畜栏数据要服务端升级：ranch_pens 没下发 rows" });
        SetList(target);
    }

    // 栏舍操作菜单：只对本轮拉到的栏舍打开，菜单内容由服务端下发
    private async Task OpenPenMenuAsync(int slot)
    {
        // The return index and the slot are recorded before the slot check. If the slot is
        // unknown, the method returns with both still set and no popup opened.
        _returnIndex = RanchList.SelectedIndex >= 0 ? RanchList.SelectedIndex : 0;
        _menuSlot = slot;
        if (!_penMeta.TryGetValue(slot, out PenMeta? pm)) return;

        // The server decides what the pen menu contains. This page only supplies the slot.
        await OpenServerMenuAsync("ranch_pen_menu", new { game = SessionState.GameName, slot });
    }

    // 服务端加载型菜单：有 menu 就弹菜单，否则播报 text——
    // 共用 pen/produce/upgrade 三种弹窗
    private async Task OpenServerMenuAsync(string action, object prms)
    {
        // With a menu object, UiKit.Menu shows it and later hands back a result text to
        // MenuDoneAsync. Without one, the server's text, or a default line, is announced. Any
        // exception announces a retry message.
        try
        {
            JsonElement data = await ApiClient.Call(action, prms);
            if (data.TryGetProperty("menu", out JsonElement menu) && menu.ValueKind == JsonValueKind.Object)
            {
                UiKit.Menu(menu, t => _ = MenuDoneAsync(t));
            }
            else
            {
                string t = GetStr(data, "text");
                await AnnounceDelayed(t.Length > 0 ? t : "现在没有可用操作");
            }
        }
        catch { await AnnounceDelayed("菜单没打开，再试一次"); }
    }

    // 栏舍可升级的各档选项
    private async Task<List<OpItem>> FetchUpgradeOps(int slot)
    {
        // Each option with a positive "to" becomes a line showing the target's name and cost, with
        // Kind "do_upgrade_to:<to>", which ExecMenuKindAsync sends to RunPenUpgradeToAsync. Any
        // failure returns an empty list.
        var list = new List<OpItem>();
        try
        {
            JsonElement po = await ApiClient.Call("ranch_pen_options", new { game = SessionState.GameName, slot });
            if (po.TryGetProperty("options", out JsonElement opts) && opts.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement opt in opts.EnumerateArray())
                {
                    int to = GetInt(opt, "to");
                    string name = GetStr(opt, "name");
                    long cost = GetLong(opt, "cost");
                    if (to > 0) list.Add(new OpItem { Name = "升级栏舍 · 升到" + name + "，需 " + CnText.Num(cost) + " 豆", Kind = "do_upgrade_to:" + to });
                }
                return list;
            }
        }
        catch { }
        return list;
    }

    // 把当前弹窗对应的栏舍升到指定档，服务端校验余额
    private async Task RunPenUpgradeToAsync(int target)
    {
        // Prefers the row that opened the popup over the current selection, which the popup may
        // have left elsewhere.
        _restoreIndex = _returnIndex >= 0 ? _returnIndex : RanchList.SelectedIndex;
        int sfxMs = Sound.PlaySfxMs("eff_ranch_ok");
        if (sfxMs > 0) await Task.Delay(sfxMs);
        string result = "";
        try
        {
            // Uses the slot stored when the pen menu was opened, so it must run before
            // ResetMenuState clears it.
            JsonElement data = await ApiClient.Call("ranch_upgrade_to", new { game = SessionState.GameName, slot = _menuSlot, target });
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b) && b.ValueKind == JsonValueKind.Number) _balance = b.GetInt64();
            result = ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : "升级成功";
        }
        catch (ApiException e) { result = e.Message; Sound.PlaySfx("eff_ranch_err"); }
        // Popup state is cleared before re-rendering, so a close event arriving later finds no
        // return index to act on.
        ResetMenuState();
        await RenderAsync();
        await AnnounceDelayed(result);
        _actionDoneMs = Environment.TickCount64;
    }

    // 打开"升级全部栏舍"菜单
    private async Task OpenUpgradeAllMenuAsync()
    {
        // No slot is recorded for this menu. Its commands carry the target tier themselves, as
        // "do_upgrade_all:<tier>".
        _returnIndex = RanchList.SelectedIndex >= 0 ? RanchList.SelectedIndex : 0;
        await OpenServerMenuAsync("ranch_upgrade_all_options", new { game = SessionState.GameName });
    }

    // 把全部栏舍升到指定档
    private async Task RunUpgradeAllAsync(int target)
    {
        _restoreIndex = _returnIndex >= 0 ? _returnIndex : RanchList.SelectedIndex;
        int sfxMs = Sound.PlaySfxMs("eff_ranch_ok");
        if (sfxMs > 0) await Task.Delay(sfxMs);
        string result = "";
        try
        {
            // Sends only the game and the target tier. The server decides which pens it applies
            // to.
            JsonElement data = await ApiClient.Call("ranch_upgrade_all", new { game = SessionState.GameName, target });
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b) && b.ValueKind == JsonValueKind.Number) _balance = b.GetInt64();
            result = ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : "升级完成";
        }
        catch (ApiException e) { result = e.Message; Sound.PlaySfx("eff_ranch_err"); }
        ResetMenuState();
        await RenderAsync();
        await AnnounceDelayed(result);
        _actionDoneMs = Environment.TickCount64;
    }

    // 动物清单（全部栏舍），回车直接购买，末行显示余额
    private async Task RenderBuyAnimalAllAsync()
    {
        // Builds its rows locally from store.animals instead of server rows. Entries without a key
        // are skipped, and a final balance row with an empty Kind is always appended. If the fetch
        // fails, only that balance row is shown.
        var rows = new List<Item>();
        try
        {
            JsonElement data = await ApiClient.Call("ranch_store", new { game = SessionState.GameName });
            if (data.TryGetProperty("store", out JsonElement store) && store.TryGetProperty("animals", out JsonElement an) && an.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement x in an.EnumerateArray())
                {
                    string key = GetStr(x, "key"), name = GetStr(x, "name");
                    long price = GetLong(x, "price"); string note = GetStr(x, "note");
                    if (key.Length == 0) continue;
                    // For example, an animal with name N, price 120 and note T reads "N · 120 豆 ·
                    // T" after CnText.Num formats the price, and carries Kind
                    // "do_buy_animal_all:<key>".
                    rows.Add(new Item { Name = name + " · " + CnText.Num(price) + " 豆 · " + note, Kind = "do_buy_animal_all:" + key });
                }
            }
        }
        catch { }
        rows.Add(new Item { Name = "冲浪豆 " + CnText.Num(_balance) });
        SetList(rows);
    }

    private async Task RunBuyAnimalAllAsync(string animalKey)
    {
        _restoreIndex = RanchList.SelectedIndex;
        int sfxMs = Sound.PlaySfxMs("eff_ranch_buy");
        if (sfxMs > 0) await Task.Delay(sfxMs);
        string result = ""; bool ok = false;
        try
        {
            JsonElement data = await ApiClient.Call("ranch_buy_animal_all", new { game = SessionState.GameName, animal_key = animalKey });
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b) && b.ValueKind == JsonValueKind.Number) _balance = b.GetInt64();
            result = ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : "买好了"; ok = true;
        }
        catch (ApiException e) { result = e.Message; Sound.PlaySfx("eff_ranch_err"); }
        // Pops the list only after a successful purchase and only when it is on top, so an error
        // keeps the player on the list to try again.
        if (ok && _stack.Count > 1 && _stack[^1] == "buy_animal_all") _stack.RemoveAt(_stack.Count - 1);
        await RenderAsync();
        await AnnounceDelayed(result);
        _actionDoneMs = Environment.TickCount64;
    }

    // 动物清单（单个栏舍），回车买进该栏舍
    private async Task RenderBuyAnimalAsync(int slot)
    {
        // Same construction as RenderBuyAnimalAllAsync, but each Kind embeds the slot as
        // "do_buy_animal:<slot>:<key>", which ExecuteAsync splits apart again.
        var rows = new List<Item>();
        try
        {
            JsonElement data = await ApiClient.Call("ranch_store", new { game = SessionState.GameName });
            if (data.TryGetProperty("store", out JsonElement store) && store.TryGetProperty("animals", out JsonElement an) && an.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement x in an.EnumerateArray())
                {
                    string key = GetStr(x, "key"), name = GetStr(x, "name");
                    long price = GetLong(x, "price"); string note = GetStr(x, "note");
                    if (key.Length == 0) continue;
                    rows.Add(new Item { Name = name + " · " + CnText.Num(price) + " 豆 · " + note, Kind = "do_buy_animal:" + slot + ":" + key });
                }
            }
        }
        catch { }
        rows.Add(new Item { Name = "冲浪豆 " + CnText.Num(_balance) });
        SetList(rows);
    }

    // 偷取列表：有快照先显示快照，再后台刷新；没有快照就等网络
    private async Task RenderStealAsync()
    {
        // The snapshot key includes the game name, so each game keeps its own steal list.
        string cacheKey = "steal:ranch:" + SessionState.GameName;
        if (_stealRows.Count == 0)
        {
            List<LocalListCache.Row> snap = LocalListCache.Load(cacheKey, 86400);
            // Only text and action are restored from the cache, so snapshot rows have no badges.
            _stealRows = snap.Select(r => new Item { Name = r.Text, Kind = r.Act }).ToList();
        }
        if (_stealRows.Count > 0)
        {
            // The snapshot is shown at once as clones, and the refresh runs without being awaited.
            // It replaces the rows later if the server answers.
            SetList(CloneRows(_stealRows));
            _ = RefreshStealAsync(cacheKey);
        }
        else
        {
            // With no snapshot there is nothing to show, so the fetch is awaited and the render
            // waits on the network.
            await RefreshStealAsync(cacheKey);
        }
    }

    private async Task RefreshStealAsync(string cacheKey)
    {
        // A refresh already running makes this call return at once, without waiting for that
        // refresh.
        if (_stealRefreshing) return;
        _stealRefreshing = true;
        try
        {
            List<Item>? fresh = FromRows(await ApiClient.Call("ranch_steal_list", new { game = SessionState.GameName }));
            // A null or empty result leaves both the snapshot and the visible list unchanged.
            if (fresh == null || fresh.Count == 0) return;
            _stealRows = fresh;
            LocalListCache.Save(cacheKey, fresh.Select(x => new LocalListCache.Row { Text = x.Name, Act = x.Kind }));
            // 仍在偷取界面时换上新数据，并按种类回找原来选中的项
            if (CurrentView() == "steal")
            {
                // The current selection's Kind replaces the remembered one before the rows are
                // swapped. FocusFirst then lands on the same entry even if its position has
                // changed.
                string prev = (RanchList.SelectedItem as Item)?.Kind ?? "";
                if (prev.Length > 0) _focusKinds["steal"] = prev;
                SetList(CloneRows(_stealRows));
                FocusFirst();
            }
        }
        catch { /* 静默失败，旧快照继续用 */ }
        finally { _stealRefreshing = false; }
    }

    // 快照的 Item 是缓存还指着的原对象，克隆后再摆进列表
    private static List<Item> CloneRows(IEnumerable<Item> rows) =>
        rows.Select(x => new Item { Name = x.Name, Kind = x.Kind }).ToList();

    // 去别人牧场玩
    private async Task RenderFarmViewAsync(string targetKey)
    {
        // Updated on every render of the farm view. Steal and help actions read it, and it is
        // cleared only by ResetForFreshEntry.
        _viewTarget = targetKey;
        await RenderRowsAsync("ranch_detail", new { game = SessionState.GameName, viewtarget = targetKey }, "好友牧场");
    }

    // ───────── 剩余单级菜单：全部走服务端 rows ─────────

    private Task RenderBackpackAsync() => RenderRowsAsync("ranch_feed_store", new { game = SessionState.GameName }, "背包");

    // 商店：顺带记下余额
    private async Task RenderStoreAsync()
    {
        List<Item>? srv = null;
        try
        {
            JsonElement data = await ApiClient.Call("ranch_store", new { game = SessionState.GameName });
            srv = FromRows(data);
            // When store.balance is missing or not a number, the previous balance is passed as the
            // default and kept.
            if (data.TryGetProperty("store", out JsonElement store)) _balance = GetLong(store, "balance", _balance);
        }
        catch { }
        srv ??= new List<Item> { new() { Name = "商店要服务端升级：ranch_store 没下发 rows" } };
        SetList(srv);
    }

    // 商店分类二级菜单：按 kind 取单一分类
    private async Task RenderStoreCatAsync(string kind)
    {
        List<Item>? srv = null;
        try
        {
            // The category is sent as kind. Unlike the top store view, the balance is not read
            // here.
            JsonElement data = await ApiClient.Call("ranch_store", new { game = SessionState.GameName, kind });
            srv = FromRows(data);
        }
        catch { }
        srv ??= new List<Item> { new() { Name = "商店要服务端升级：ranch_store 没下发 rows" } };
        SetList(srv);
    }

    // 商店三级：spec 为 <mode>:<key>，没有冒号时 mode 为 item
    private async Task RenderStoreBuyAsync(string spec)
    {
        // For example, "a:b" gives mode "a" and key "b", and "abc" gives mode "item" and key
        // "abc". A leading colon, as in ":x", fails the colon > 0 test and gives mode "item" with
        // key ":x".
        int colon = spec.IndexOf(':');
        string mode = colon > 0 ? spec[..colon] : "item";
        string key = colon > 0 ? spec[(colon + 1)..] : spec;
        List<Item>? srv = null;
        try
        {
            JsonElement data = await ApiClient.Call("ranch_store", new { game = SessionState.GameName, mode, key });
            srv = FromRows(data);
            if (data.TryGetProperty("store", out JsonElement store)) _balance = GetLong(store, "balance", _balance);
        }
        catch { }
        srv ??= new List<Item> { new() { Name = "商店要服务端升级：ranch_store 没下发 rows" } };
        SetList(srv);
    }

    private Task RenderDogAsync() => RenderRowsAsync("ranch_dog", new { game = SessionState.GameName }, "看门狗");

    private Task RenderRanksAsync() => RenderRowsAsync("ranch_rank", new { game = SessionState.GameName }, "排行榜");

    /// <summary>
    /// The rank name is the suffix after "rank:", sent as the rank parameter.
    /// </summary>
    private Task RenderRankAsync(string rank) => RenderRowsAsync("ranch_rank", new { game = SessionState.GameName, rank }, "排行榜");

    // 访客记录：纯服务端下发
    private Task RenderVisitorsAsync() => RenderRowsAsync("ranch_visitors", new { game = SessionState.GameName }, "访客记录");

    // 产物仓库
    private Task RenderWarehouseAsync() => RenderRowsAsync("ranch_produce", new { game = SessionState.GameName }, "产物仓库");

    // 单件产物的出售菜单，内容由服务端下发
    private void OpenProduceMenu(string item)
    {
        // The item is stored for the "do_sell:<count>" commands, and the return index points focus
        // back at the opening row when the popup closes.
        _menuItem = item; _returnIndex = RanchList.SelectedIndex >= 0 ? RanchList.SelectedIndex : 0;
        _ = OpenServerMenuAsync("ranch_produce_menu", new { game = SessionState.GameName, item });
    }

    /// <summary>
    /// Rebuilds RanchMenu from scratch. Actionable entries keep their Kind in Tag, which
    /// OnMenuClick reads back.
    /// </summary>
    private void PopulateMenu(List<OpItem> ops)
    {
        RanchMenu.Items.Clear();
        foreach (OpItem o in ops)
        {
            if (string.IsNullOrEmpty(o.Kind))
            {
                // 只读信息行
                RanchMenu.Items.Add(new System.Windows.Controls.MenuItem { Header = o.Name, IsEnabled = false });
                continue;
            }
            var mi = new System.Windows.Controls.MenuItem { Header = o.Name, Tag = o.Kind };
            mi.Click += OnMenuClick;
            RanchMenu.Items.Add(mi);
        }
    }

    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        // Items without a string Tag, such as the disabled information lines, do nothing when
        // clicked.
        if (sender is MenuItem mi && mi.Tag is string k) _ = ExecMenuKindAsync(k);
    }

    private async Task ExecMenuKindAsync(string k)
    {
        // Shares _busy with ExecuteAsync but has no cooldown check of its own.
        if (_busy) return;
        _busy = true;
        try
        {
            if (k.StartsWith("do_sell:"))
            {
                // For example, "do_sell:5" sells 5 of the item stored by OpenProduceMenu. A count
                // that is not an integer does nothing.
                string[] parts = k.Split(':');
                if (parts.Length >= 2 && int.TryParse(parts[1], out int count))
                    await RunSellProduceAsync(_menuItem, count);
                return;
            }
            if (k == "do_goto_buy_animal" && _menuSlot >= 0)
            {
                // The slot is copied before ResetMenuState clears it, because the pushed view key
                // needs it.
                int slotBuy = _menuSlot;
                ResetMenuState();
                // The popup is closed while _busy is still set, so its closed handler returns
                // early and focus is left to the pushed view's render.
                RanchMenu.IsOpen = false;
                await PushViewAsync("buy_animal:" + slotBuy);
                return;
            }
            // 栏舍升级：do_upgrade_to:<目标档>
            if (k.StartsWith("do_upgrade_to:"))
            {
                if (int.TryParse(k["do_upgrade_to:".Length..], out int target))
                    await RunPenUpgradeToAsync(target);
                return;
            }
            // 升级全部栏舍：do_upgrade_all:<档位>
            if (k.StartsWith("do_upgrade_all:"))
            {
                if (int.TryParse(k["do_upgrade_all:".Length..], out int target))
                    await RunUpgradeAllAsync(target);
                return;
            }
            // 栏舍菜单动作：do_pen:<动词>，槽位取自打开菜单的那一行
            if (k.StartsWith("do_pen:"))
            {
                string verb = k["do_pen:".Length..];
                // Only these five verbs are passed on, and only when a pen slot was recorded. Any
                // other verb is ignored.
                if (_menuSlot >= 0 && (verb == "feed" || verb == "growth" || verb == "clean" || verb == "collect" || verb == "sell"))
                {
                    // The Kind is rebuilt as "<verb>:<slot>" so RanchSfx chooses the same effect
                    // as the matching list row would.
                    await RunRanchActionAsync(verb + ":" + _menuSlot, "ranch_action", new { game = SessionState.GameName, slot = _menuSlot, kind = verb });
                }
                return;
            }
        }
        finally { _busy = false; }
    }

    // 出售单件产物
    private async Task RunSellProduceAsync(string item, int count)
    {
        // Prefers the row that opened the produce menu as the focus target after the re-render.
        _restoreIndex = _returnIndex >= 0 ? _returnIndex : RanchList.SelectedIndex;
        int sfxMs = Sound.PlaySfxMs("eff_gold");
        if (sfxMs > 0) await Task.Delay(sfxMs);
        string result = "";
        try
        {
            JsonElement data = await ApiClient.Call("ranch_sell_produce", new { game = SessionState.GameName, item, count });
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b) && b.ValueKind == JsonValueKind.Number) _balance = b.GetInt64();
            // The spoken result comes from ApiClient.PageTtsText, with LastMsg passed in. An empty
            // result later falls back to a default success line.
            result = ApiClient.PageTtsText("ranch_sell_produce", data, ApiClient.LastMsg);
        }
        catch (ApiException e) { result = e.Message; Sound.PlaySfx("eff_ranch_err"); }
        ResetMenuState();
        await RenderAsync();
        await AnnounceDelayed(result.Length > 0 ? result : "卖出成功");
        _actionDoneMs = Environment.TickCount64;
    }

    // 一键全部出售：整仓下架，服务端一步拿下
    private async Task RunSellAllProduceAsync()
    {
        // Works from the current selection, because this action is started from a list row and not
        // from a popup.
        _restoreIndex = RanchList.SelectedIndex;
        int sfxMs = Sound.PlaySfxMs("eff_gold");
        if (sfxMs > 0) await Task.Delay(sfxMs);
        string result = "";
        try
        {
            JsonElement data = await ApiClient.Call("ranch_sell_all_produce", new { game = SessionState.GameName });
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("balance", out JsonElement b) && b.ValueKind == JsonValueKind.Number) _balance = b.GetInt64();
            result = ApiClient.PageTtsText("ranch_sell_all_produce", data, ApiClient.LastMsg);
        }
        catch (ApiException e) { result = e.Message; Sound.PlaySfx("eff_ranch_err"); }
        await RenderAsync();
        await AnnounceDelayed(result.Length > 0 ? result : "卖出成功");
        _actionDoneMs = Environment.TickCount64;
    }

    // 服务端菜单执行完：重渲、焦点归位，再播报结果
    private async Task MenuDoneAsync(string text)
    {
        // Each step is guarded on its own, so a failed render or focus attempt cannot stop the
        // result being spoken.
        try { await RenderAsync(); } catch { }
        try { FocusFirst(); } catch { }   // 焦点归位单独兜底，绝不能跳过语音
        await AnnounceDelayed(text);
    }

    private void OnRanchMenuClosed(object sender, RoutedEventArgs e)
    {
        if (_busy) return;   // 动作进行中关闭弹窗时，焦点由动作完成后的重渲处理
        // The index is captured before ResetMenuState sets it back to -1.
        int idx = _returnIndex;
        ResetMenuState();
        FocusListIndex(idx);
    }

    /// <summary>
    /// Clears all three popup fields together. The Run methods call it after their server call, and
    /// both close handlers call it before refocusing.
    /// </summary>
    private void ResetMenuState()
    {
        _menuItem = "";
        _returnIndex = -1;
        _menuSlot = -1;
    }

    // 底部弹层菜单：Kind 空的只读行不进菜单
    private void ShowOpsMenu(string title, List<OpItem> ops)
    {
        // Only actionable entries are shown. If none remain, no bottom menu is opened at all.
        var pairs = new List<(string key, string text)>();
        foreach (OpItem o in ops)
        {
            if (string.IsNullOrEmpty(o.Kind)) continue;   // 跳过只读信息行
            pairs.Add((o.Kind, o.Name));
        }
        if (pairs.Count == 0) return;
        BottomMenuControl.Show(title, pairs, k => _ = ExecMenuKindAsync(k), OnOpsMenuClosed);
    }

    // 底部弹层关闭：焦点拉回打开前的行
    private void OnOpsMenuClosed()
    {
        if (_busy) return;
        int idx = _returnIndex;
        ResetMenuState();
        FocusListIndex(idx);
    }

    /// <summary>
    /// The first menu container may not exist yet, so the focus attempt is queued at
    /// ApplicationIdle priority and retried up to 20 times with 30 ms sleeps, about 600 ms at most.
    /// </summary>
    private void FocusFirstMenuItem()
    {
        if (RanchMenu.Items.Count == 0) return;
        try { RanchMenu.UpdateLayout(); } catch { }
        Dispatcher.BeginInvoke(() =>
        {
            for (int i = 0; i < 20; i++)
            {
                if (RanchMenu.ItemContainerGenerator.ContainerFromIndex(0) is MenuItem container)
                {
                    container.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // 关弹窗用的焦点归位：只拉回选中行，等界面空闲后再抢焦点
    private void FocusListIndex(int index)
    {
        // An out-of-range index falls back to 0, so the -1 left by an unset return index selects
        // the top row.
        if (_items.Count == 0) return;
        if (index < 0 || index >= _items.Count) index = 0;
        RanchList.SelectedIndex = index;
        try { RanchList.UpdateLayout(); } catch { }
        Dispatcher.BeginInvoke(() =>
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                if (RanchList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem container)
                {
                    container.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // 重渲后的焦点落位：种类记忆优先，其次动作前的下标，再次下标记忆，都没有就落顶端
    private void FocusFirst()
    {
        // Example: if the steal view remembers Kind "steal:2" and a refresh moves that row from
        // index 1 to 3, focus goes to 3. If that Kind has gone, a pending _restoreIndex of 4 among
        // 6 rows is used. Failing that, the saved index is used if it is in range, and otherwise
        // 0.
        if (_items.Count == 0) return;
        string view = CurrentView();
        _focusKinds.TryGetValue(view, out string? wantKind);
        int found = string.IsNullOrEmpty(wantKind)
            ? -1 : _items.FindIndex(x => string.Equals(x.Kind, wantKind, StringComparison.Ordinal));
        int idx;
        // The restore index is consumed when the Kind or the restore index itself decides the
        // position. When it is out of range it is not cleared here.
        if (found >= 0) { idx = found; _restoreIndex = -1; }
        else if (_restoreIndex >= 0 && _restoreIndex < _items.Count) { idx = _restoreIndex; _restoreIndex = -1; }
        else idx = _focus.TryGetValue(view, out int saved) && saved >= 0 && saved < _items.Count ? saved : 0;
        // Whatever position is chosen becomes the view's saved index, so a later render without
        // better information returns to it.
        _focus[view] = idx;
        RanchList.SelectedIndex = idx;
        // The chosen row is scrolled into view first. Keyboard focus then moves to its container
        // only once the layout is idle, using the same 20-try retry as the other focus helpers.
        try { RanchList.ScrollIntoView(RanchList.Items[idx]); } catch { }
        try { Logs.W("focus", $"ranch idx={idx} kind={(RanchList.SelectedItem as Item)?.Kind}"); } catch { }
        try { RanchList.UpdateLayout(); } catch { }
        Dispatcher.BeginInvoke(() =>
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                if (RanchList.ItemContainerGenerator.ContainerFromIndex(idx) is ListBoxItem container)
                {
                    container.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // 稍等片刻再播报，免得被界面切换盖掉
    private async Task AnnounceDelayed(string text)
    {
        // Empty text is skipped entirely, so callers can pass possibly empty results without
        // checking.
        if (string.IsNullOrEmpty(text)) return;
        await Task.Delay(450);
        MainWindow.Announce(text);
    }

    /// <summary>
    /// Returns the default when the property is missing or not a JSON number. A number with a
    /// fraction or outside the Int32 range makes GetInt32 throw.
    /// </summary>
    private static int GetInt(JsonElement el, string p, int def = 0)
    {
        if (!el.TryGetProperty(p, out JsonElement v) || v.ValueKind != JsonValueKind.Number) return def;
        return v.GetInt32();
    }

    /// <summary>
    /// Same rules as GetInt but reads Int64. Balances and prices use it, so larger values fit.
    /// </summary>
    private static long GetLong(JsonElement el, string p, long def = 0L)
    {
        if (!el.TryGetProperty(p, out JsonElement v) || v.ValueKind != JsonValueKind.Number) return def;
        return v.GetInt64();
    }

    /// <summary>
    /// A missing property, a JSON null or a non-string value all return the default.
    /// </summary>
    private static string GetStr(JsonElement el, string p, string def = "")
    {
        if (!el.TryGetProperty(p, out JsonElement v) || v.ValueKind != JsonValueKind.String) return def;
        return v.GetString() ?? def;
    }

    // 一次性动作完成的时刻，ExecuteAsync 的连按冷却以它为起点
    private long _actionDoneMs;
}
