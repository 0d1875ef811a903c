/*
 * Drives a server-driven farm game in one WPF list: a stack of view keys picks which server call
 * fills FarmList, and each server row becomes an Item whose Kind string says what Enter does.
 * ExecuteAsync and ExecMenuKindAsync turn a Kind into a view push, a menu opened from a server
 * response, or an action. Actions mostly follow one order: play a local sound and wait for its
 * length, call the API, keep any returned balance, re-render the current view, announce the result
 * after a delay, then stamp _actionDoneMs. After each render, focus comes back from per-view
 * memory or from a one-shot restore index. The _busy flag keeps a second action from starting
 * while one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class FarmPage
{
    /// <summary>
    /// One list row. Kind is the action key the dispatchers switch on, and an empty Kind makes the
    /// row display-only. The Badge fields describe an optional coloured tag that FromRows fills
    /// from the server row.
    /// </summary>
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public string CallAct { get; set; } = "";
        public string CallParams { get; set; } = "";
        // 徽章：Badge/BadgeName/BadgeRest 随行下发
        public string Badge { get; set; } = "";
        private string _badgeName = "";
        /// <summary>
        /// An empty stored value falls back to Name. For example, with Name "A" and no BadgeName
        /// set, BadgeName reads "A".
        /// </summary>
        public string BadgeName { get => _badgeName.Length > 0 ? _badgeName : Name; set => _badgeName = value; }
        public string BadgeRest { get; set; } = "";
        public double BadgeFontSize { get; set; } = 14;
        public System.Windows.Media.Brush? BadgeBackground { get; set; }   // 指色直达绘制（UiKit.BrushNamed）
        public System.Windows.Media.Brush? BadgeForeground { get; set; }
        /// <summary>
        /// With a badge, the text is BadgeName, a full-width comma, Badge and then BadgeRest:
        /// BadgeName "A", Badge "3" and BadgeRest "" give "A，3". Without a badge it is just Name.
        /// ToString returns the same text, so the list item and its spoken text agree.
        /// </summary>
        public string AccessibleText => Badge.Length > 0 ? (BadgeName + "，" + Badge + BadgeRest) : Name;
        public override string ToString() => AccessibleText;   // NVDA 读这个
    }

    // 上下文菜单项
    public sealed class OpItem
    {
        /// <summary>
        /// PopulateMenu shows an entry with an empty Kind as a disabled header line, and
        /// ShowOpsMenu drops such entries entirely.
        /// </summary>
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";   // 空=仅展示
        public override string ToString() => Name;
    }

    // 升级地块可选项（to=升到的品质 key，name=显示名，cost=金币）
    public sealed class UpgradeOption
    {
        /// <summary>
        /// ParseUpgrades creates these only when To is non-empty. Name falls back to To, and Cost
        /// is 0 when the server sends no number.
        /// </summary>
        public string To = "", Name = "";
        public long Cost;
    }

    /// <summary>
    /// Per-slot data for the player's own land, taken from the farm_lands "lands" array. Locked
    /// blocks every land menu for the slot, and State decides which slots the item picker offers.
    /// </summary>
    private sealed class LandMeta
    {
        public string State = "", Text = "", Next = "";
        public int UpCost;
        public bool Locked;
        public List<UpgradeOption> Upgrades = new();   // 这块地当前能升到哪些品质
    }

    /// <summary>
    /// A friend's land state from farm_detail. Only State drives which steal or help operation
    /// BuildTargetLandOps offers.
    /// </summary>
    private sealed class TargetLandMeta
    {
        public string State = "", Text = "";
    }

    /// <summary>
    /// Mirrors the rows last passed to SetList. FocusFirst and FocusListIndex check their indexes
    /// against this list.
    /// </summary>
    private readonly List<Item> _items = new();
    /// <summary>
    /// Navigation stack of view keys, where the top entry is the current view. CurrentView falls
    /// back to "root" if the stack is ever empty.
    /// </summary>
    private readonly List<string> _stack = new();
    /// <summary>
    /// Remembered selected index per view key. SaveFocus writes it when leaving a view, and
    /// FocusFirst writes it after each render.
    /// </summary>
    private readonly Dictionary<string, int> _focus = new();
    /// <summary>
    /// Remembered Kind of the selected row per view. FocusFirst tries this first, so the same row
    /// is found again even if rows shift position.
    /// </summary>
    private readonly Dictionary<string, string> _focusKinds = new();
    private bool _stealRefreshing;                     // 偷菜列表后台刷新防重入
    private List<Item> _stealRows = new();             // 偷菜列表缓冲
    /// <summary>
    /// Slots whose state was "ripe" at the last lands render. The list is cleared at the start of
    /// each RenderLandsAsync.
    /// </summary>
    private readonly List<int> _ripeSlots = new();
    private string _viewTarget = "";                   // 好友农场 view:X 的目标名
    private int _restoreIndex = -1;                    // 操作后定位回旧行
    /// <summary>
    /// Latest balance from any response that carries a numeric balance. Responses without one leave
    /// it unchanged.
    /// </summary>
    private long _balance;
    /// <summary>
    /// Stays 0 until the first home render, so that first render records the level without
    /// announcing a level-up.
    /// </summary>
    private int _lastLevel;
    /// <summary>
    /// True while an action or a menu-opening call runs. ExecuteAsync and ExecMenuKindAsync return
    /// early while it is set, and the menu-closed handlers skip restoring focus.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Tick count (ms) taken when the last action finished its announcement. ExecuteAsync ignores
    /// generic kinds for 300 ms after it.
    /// </summary>
    private long _actionDoneMs;

    /// <summary>
    /// Keyed by slot number. Each lands render replaces entries slot by slot without clearing the
    /// dictionary, so a slot keeps its last known data until a newer response includes it.
    /// </summary>
    private readonly Dictionary<int, LandMeta> _landMeta = new();
    /// <summary>
    /// Cleared and refilled on each successful friend-farm render.
    /// </summary>
    private readonly Dictionary<int, TargetLandMeta> _targetLandMeta = new();
    private int _menuSlot = -1;                        // 菜单针对的地块（-1=非地块菜单）
    private int _returnIndex = -1;                     // 关菜单后光标回到的行
    private string _menuItem = "";                     // 出售菜单针对的产物/宠物产物 key
    private readonly HashSet<string> _ownedItems = new(); // 持有的一次性道具 key 集（背包拉取）
    /// <summary>
    /// Item key chosen through "pick_item:". While it is non-empty the lands view becomes a slot
    /// picker for that item. It is cleared on back, on pick_cancel, on pick_use and on reset.
    /// </summary>
    private string _pendingItem = "";

    /// <summary>
    /// A non-empty target opens straight onto that friend's farm ("farm_view:" plus target) and
    /// records it as _viewTarget. Otherwise the page starts at root.
    /// </summary>
    public FarmPage(string target = "")
    {
        InitializeComponent();
        if (target.Length > 0)
        {
            _stack.Add("farm_view:" + target);
            _viewTarget = target;
        }
        else _stack.Add("root");
        // The global jump hook is registered before the first render, so server rows that trigger
        // jumps find it set.
        Loaded += async (_, _) => { UiKit.ViewJump = ViewJumpTo; await RenderAsync(); };
        Unloaded += (_, _) =>
        {
            UiKit.ViewJump = null;
            // Resetting on unload means that showing the same instance again starts at root, even
            // if it was built for a friend's farm.
            ResetForFreshEntry();
        };
    }

    private void ViewJumpTo(string v)
    {
        // Jump requests are ignored while the page is hidden or when the key is empty. A jump is a
        // push, so Back returns to the view that was showing.
        if (!IsVisible || v.Length == 0) return;
        _ = PushViewAsync(v);
    }

    private string CurrentView() => _stack.Count > 0 ? _stack[_stack.Count - 1] : "root";

    /// <summary>
    /// Clears focus memory, the friend target, any pending item and the stack, leaving only "root".
    /// Land metadata and the steal buffer are kept.
    /// </summary>
    private void ResetForFreshEntry()
    {
        _focus.Clear(); _focusKinds.Clear(); _restoreIndex = -1;
        _viewTarget = ""; _pendingItem = "";
        _stack.Clear(); _stack.Add("root");
    }

    // 带参数的页面归一个缓存键
    private string ListCacheKey()
    {
        var v = CurrentView();
        if (v.StartsWith("farm_view:")) return "farm_view";
        if (v.StartsWith("rank:")) return "rank";
        if (v.StartsWith("store_cat:") || v.StartsWith("store_buy:")) return "store";
        if (v.StartsWith("dex_tier:")) return "dex_tier";
        if (v.StartsWith("pet_act:")) return "pet_act";
        return v;
    }

    private async Task RenderAsync()
    {
        // The view is captured before rendering because an unknown key resets the stack. The perf
        // log should name the view that was asked for.
        var t0 = Environment.TickCount64; var view = CurrentView();
        try
        {
            var v = CurrentView();
            // Prefixed views pass only the text after the prefix. An unknown key resets the stack
            // to root and renders the root page.
            if (v == "root") await RenderRootAsync();
            else if (v == "home") await RenderHomeAsync();
            else if (v == "lands") await RenderLandsAsync();
            else if (v == "steal") await RenderStealAsync();
            else if (v == "warehouse") await RenderWarehouseAsync();
            else if (v == "bag") await RenderBagAsync();
            else if (v == "output") await RenderOutputAsync();
            else if (v == "pets") await RenderPetsAsync();
            else if (v == "store") await RenderStoreAsync();
            else if (v == "ranks") await RenderRanksAsync();
            else if (v == "visitors") await RenderVisitorsAsync();
            else if (v == "auto_tool") await RenderRowsAsync("farm_auto", new { game = SessionState.GameName }, "自动打理");
            else if (v == "dex") await RenderRowsAsync("farm_dex", new { game = SessionState.GameName }, "作物图鉴");
            else if (v == "titles") await RenderRowsAsync("farm_titles", new { game = SessionState.GameName }, "我的称号");
            else if (v.StartsWith("rank:")) await RenderRankAsync(UiKit.AfterPrefix(v, "rank:"));
            else if (v.StartsWith("store_cat:")) await RenderStoreCatAsync(UiKit.AfterPrefix(v, "store_cat:"));
            else if (v.StartsWith("store_buy:")) await RenderStoreBuyAsync(UiKit.AfterPrefix(v, "store_buy:"));
            else if (v.StartsWith("farm_view:")) await RenderFarmViewAsync(UiKit.AfterPrefix(v, "farm_view:"));
            else if (v.StartsWith("dex_tier:")) await RenderRowsAsync("farm_dex_tier", new { game = SessionState.GameName, tier = UiKit.AfterPrefix(v, "dex_tier:") }, "图鉴");
            else if (v.StartsWith("pet_act:")) await RenderPetActAsync(UiKit.AfterPrefix(v, "pet_act:"));
            else { _stack.Clear(); _stack.Add("root"); await RenderRootAsync(); }
        }
        catch
        {
            // Any exception from a render method, or from a placeholder-free path inside it, ends
            // up here. The failure row has no Kind, so Enter on it does nothing.
            SetList(new List<Item> { new() { Name = "连接服务器失败，请稍后重试" } });
        }
        // Runs whether the render succeeded or failed, so selection and keyboard focus always land
        // on a row.
        FocusFirst();
        // Logging sits in its own try, so a logging failure can never break rendering.
        try { Logs.W("perf", $"farm view={view} items={_items.Count} cache={ListCacheKey()} ms={Environment.TickCount64 - t0}"); } catch { }
    }

    /// <summary>
    /// Keeps _items and the ListBox in step. ApplyRows gets the family cache key from ListCacheKey.
    /// </summary>
    private void SetList(List<Item> target)
    {
        _items.Clear();
        _items.AddRange(target);
        StableListExtensions.ApplyRows(FarmList, target, ListCacheKey());
    }

    // 服务端 rows → Item 列表；空表返回 null，调用方显示升级提示
    private static List<Item>? FromRows(JsonElement data)
    {
        // Badge size is 16 × pct / 100 with a floor of 9: pct 50 gives 8, raised to 9, and pct 125
        // gives 20. Colours are set only when Badge is non-empty. A colour name that BrushNamed
        // cannot resolve falls back to the theme's Accent or OnAccent brush.
        var rows = UiKit.Rows(data);
        // Returns null rather than an empty list, so each caller can put in its own placeholder
        // row.
        if (rows.Count == 0) return null;
        var list = new List<Item>();
        foreach (var r in rows) list.Add(new Item
        {
            Name = r.Text, Kind = r.Act,
            Badge = r.Badge, CallAct = r.CallAct, CallParams = r.CallParams, BadgeName = r.BadgeName, BadgeRest = r.BadgeRest,
            BadgeFontSize = Math.Max(9, 16 * r.BadgeFontPct / 100.0),
            BadgeBackground = r.Badge.Length > 0 ? (UiKit.BrushNamed(r.BadgeBg) ?? UiKit.Tb("Accent")) : null,
            BadgeForeground = r.Badge.Length > 0 ? (UiKit.BrushNamed(r.BadgeFg) ?? UiKit.Tb("OnAccent")) : null
        });
        return list;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The local "menu" handler is registered on every key press, before global hotkeys get
        // their chance. A handled hotkey ends processing here.
        UiKit.RegisterLocal("menu", _ => OpenLandOpsMenuForSelected());
        if (UiKit.TryHotkey("farm", e)) return;
        // Tab is swallowed so focus never leaves the list.
        if (e.Key == Key.Tab) { e.Handled = true; return; }
        // While the context menu is open, keys are left to the menu.
        if (FarmMenu.IsOpen) return;
        if (e.Key == Key.Enter)
        {
            var mi = FarmList.SelectedItem as Item;
            // The action runs fire-and-forget. Its own _busy check keeps repeated Enter presses
            // from overlapping.
            if (mi != null) { e.Handled = true; _ = ExecuteAsync(mi); }
        }
        else if (e.Key == Key.Apps
              || (e.Key == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift))
        {
            e.Handled = true;
            // The Apps key or Shift+F10 both open the server land menu for the selected row, but
            // only in the lands view.
            OpenLandOpsMenuForSelected();
        }
        else if (e.Key == Key.Back) { e.Handled = true; HandleBack(); }
    }

    private void OpenLandOpsMenuForSelected()
    {
        // Works only on the lands view, and only for rows whose Kind ends in a slot number.
        if (CurrentView() != "lands") return;
        if (FarmList.SelectedItem is not Item item) return;
        if (TryOwnSlot(item.Kind, out var slot)) OpenLandOpsMenu(slot);
    }

    private void FarmList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (CurrentView() != "lands") return;
        // In the lands view, every right click is marked handled, even one that misses a row.
        e.Handled = true;
        if (!TryRowItemAt(e, out var index, out var item)) return;
        if (TryOwnSlot(item!.Kind, out var slot))
        {
            // The row under the pointer is selected first, so the menu's return index (taken from
            // SelectedIndex) points at the clicked row.
            FarmList.SelectedIndex = index;
            OpenLandOpsMenu(slot);
        }
    }

    private bool TryRowItemAt(MouseEventArgs e, out int index, out Item? item)
    {
        index = -1; item = null;
        var pt = e.GetPosition(FarmList);
        // Walks up the visual tree from the element under the pointer until it finds a ListBoxItem
        // or reaches the list itself. A click on empty space returns false.
        if (FarmList.InputHitTest(pt) is not DependencyObject hit) return false;
        DependencyObject? cur = hit;
        while (cur != null && cur is not System.Windows.Controls.ListBoxItem && cur != FarmList)
            cur = System.Windows.Media.VisualTreeHelper.GetParent(cur);
        if (cur is System.Windows.Controls.ListBoxItem container)
        {
            // The container is mapped back to its index and checked against Items before being
            // cast to Item.
            var idx = FarmList.ItemContainerGenerator.IndexFromContainer(container);
            if (idx >= 0 && idx < FarmList.Items.Count && FarmList.Items[idx] is Item found)
            {
                index = idx; item = found;
                return true;
            }
        }
        return false;
    }

    private static bool TryOwnSlot(string kind, out int slot)
    {
        // 取 kind 末尾的地块号（如 land_menu:N）
        slot = -1;
        // Takes the text after the last colon as the slot. "land_menu:3" gives 3, while
        // "steal_out" (no colon) and "do_plant:2:x" (last segment "x") both give false.
        var i = kind.LastIndexOf(':');
        return i >= 0 && int.TryParse(kind.Substring(i + 1), out slot);
    }

    // 菜单键/右键：服务端下发的土地菜单
    private void OpenLandOpsMenu(int slot)
    {
        // Unknown or locked slots are ignored without any announcement.
        if (!_landMeta.TryGetValue(slot, out var meta) || meta.Locked) return;
        // right: true becomes right=1 in the farm_land_menu request, marking a menu-key or
        // right-click opening instead of Enter.
        _ = OpenLandMenuAsync(slot, right: true);
    }

    private void HandleBack()
    {
        // Leaving any view drops a half-finished item pick.
        _pendingItem = "";
        if (_stack.Count > 1)
        {
            var from = CurrentView();
            // Saves the position of the view being left, so returning to it later lands on the
            // same row.
            SaveFocus();
            _stack.RemoveAt(_stack.Count - 1);
            try { Logs.W("perf", $"farm back {from} -> {CurrentView()}"); } catch { }
            // When the stack has only one entry, the reset below clears page state and Nav.GoBack
            // leaves the page.
            _ = RenderAsync();
        }
        else { ResetForFreshEntry(); Nav.GoBack(); }
    }

    private void SaveFocus()
    {
        // Stores the selected index (0 when nothing is selected) and its Kind under the current
        // view key, before the stack changes.
        var key = CurrentView();
        var i = FarmList.SelectedIndex;
        _focus[key] = i >= 0 ? i : 0;
        _focusKinds[key] = (FarmList.SelectedItem as Item)?.Kind ?? "";
    }

    private async Task PushViewAsync(string key)
    {
        SaveFocus();
        // The one-shot restore index is dropped, so the new view uses its own remembered focus
        // instead of a row index from the previous view.
        _restoreIndex = -1;
        _stack.Add(key);
        await RenderAsync();
    }

    /// <summary>
    /// Kinds that only navigate. goto_lands and goto_visitors are aliases that MapView resolves.
    /// </summary>
    private static bool IsViewJump(string k) =>
        k == "home" || k == "lands" || k == "steal" || k == "warehouse" || k == "bag" || k == "output" || k == "pets" || k == "store"
        || k == "ranks" || k == "visitors" || k == "auto_tool" || k == "goto_lands" || k == "goto_visitors"
        || k.StartsWith("rank:") || k.StartsWith("store_cat:") || k.StartsWith("store_buy:") || k.StartsWith("farm_view:") || k.StartsWith("pet_act:")
        || k == "dex" || k == "titles" || k.StartsWith("dex_tier:");

    // 服务端给的简称 key 映射真实页面 key
    private static string MapView(string k) => k switch
    {
        "goto_lands" => "lands",
        "goto_visitors" => "visitors",
        _ => k,
    };

    private async Task ExecuteAsync(Item it)
    {
        // Rows with no Kind, such as info lines and placeholders, do nothing. Nothing runs while
        // another action holds _busy.
        if (_busy || string.IsNullOrEmpty(it.Kind)) return;
        var k = it.Kind;
        // Auto-manage start and stop go straight to their sound-plus-action path, ahead of the
        // repeat guard and without setting _busy.
        if (k == "auto_start" || k == "auto_stop")
        {
            var act = k == "auto_start" ? "farm_auto_start" : "farm_auto_stop";
            await RunSoundActionAsync(k, act, new { game = SessionState.GameName });
            return;
        }
        if (k == "auto_manage" || k == "auto_steal")
        {
            // The row can name its own action and parameters. Without CallAct the default toggle
            // action is used, and when UiKit.ArgsOf gives null only the game name is sent.
            var act = string.IsNullOrEmpty(it.CallAct) ? "farm_auto_toggle" : it.CallAct;
            await RunSoundActionAsync(k, act, UiKit.ArgsOf(it.CallParams) ?? new { game = SessionState.GameName });
            return;
        }
        // 被偷光的地在本机挡掉
        if (k == "steal_out")
        {
            // Fully stolen land is refused locally with an error sound and a spoken message, and
            // no server call is made.
            Sound.PlaySfx("eff_farm_err");
            MainWindow.Announce("这块地已经被偷光了");
            return;
        }
        // 土地/产物菜单（菜单内容由服务端下发）
        if (k.StartsWith("land_seed:")) { _busy = true; try { await OpenSeedMenuForSlot(int.Parse(k[10..])); } finally { _busy = false; } return; }
        // These kinds open menus and run before the 300 ms repeat guard. The slices skip each
        // prefix: "land_menu:" is 10 characters, "farmland_menu:" 14, "produce_menu:" 13 and
        // "pet_produce_menu:" 17. The final else branch handles plant_all_pick.
        if (k.StartsWith("land_menu:") || k.StartsWith("farmland_menu:") || k.StartsWith("produce_menu:")
            || k.StartsWith("pet_produce_menu:") || k == "plant_all_pick" || k == "upgrade_all_menu")
        {
            _busy = true;
            try
            {
                if (k.StartsWith("land_menu:")) { await OpenLandMenuAsync(int.Parse(k[10..])); }
                else if (k.StartsWith("farmland_menu:")) OpenTargetLandMenu(int.Parse(k[14..]));
                else if (k.StartsWith("produce_menu:")) OpenProduceMenu(k[13..]);
                else if (k.StartsWith("pet_produce_menu:")) OpenPetProduceMenu(k[17..]);
                else if (k == "upgrade_all_menu") await OpenUpgradeAllMenu();
                else await OpenPlantAllSeedMenu();
            }
            finally { _busy = false; }
            return;
        }
        if (k.StartsWith("wear_title:"))
        {
            _busy = true;
            try
            {
                // The format is wear_title:key[:set]. "wear_title:k" sends key k with set "1", and
                // "wear_title:k:0" sends set "0".
                var parts = k.Split(':');
                if (parts.Length >= 2) await RunActionAsync("farm_title_wear", new { game = SessionState.GameName, key = parts[1], set = parts.Length >= 3 ? parts[2] : "1" });
            }
            finally { _busy = false; }
            return;
        }
        // 全部偷取 / 全部帮忙（批量；view:X 目标页，自己农场为空）
        if (k == "steal_all") { _busy = true; try { Sound.PlaySfx("eff_farm_steal"); await RunActionAsync("farm_steal_all", new { game = SessionState.GameName, target = _viewTarget }, voiceKey: "farm_steal"); } finally { _busy = false; } return; }
        if (k == "help_collect_all") { _busy = true; try { Sound.PlaySfx("eff_farm_help"); await RunActionAsync("farm_help_collect_all", new { game = SessionState.GameName, target = _viewTarget }, voiceKey: "farm_help"); } finally { _busy = false; } return; }
        // "steal:5" steals slot 5 on the friend's farm.
        if (k.StartsWith("steal:")) { _busy = true; try { await RunFarmStealAsync(int.Parse(k[6..])); } finally { _busy = false; } return; }
        if (k.StartsWith("help:"))
        {
            _busy = true;
            try
            {
                var parts = k.Split(':');     // help:槽位:方式
                // "help:2:water" sends slot 2 and kind water. The help sound is awaited in full
                // before the request, and Kinds with fewer than three parts do nothing.
                if (parts.Length >= 3)
                {
                    await Task.Delay(Sound.PlaySfxMs("eff_farm_help"));
                    await RunActionAsync("farm_help", new { game = SessionState.GameName, target = _viewTarget, slot = int.Parse(parts[1]), kind = parts[2] }, voiceKey: "farm_help");
                }
            }
            finally { _busy = false; }
            return;
        }
        // Everything below this line is ignored within 300 ms of the last finished action. That
        // stops a held key from firing the next row's action after the list re-renders.
        if (Environment.TickCount64 - _actionDoneMs < 300) return;   // 操作刚发出，忽略忘记松手的连发
        _busy = true;
        try
        {
            // Navigation kinds are pushed after MapView, so "goto_lands" opens "lands".
            if (IsViewJump(k)) { await PushViewAsync(MapView(k)); return; }
            // 一键批量操作
            if (k == "harvest_all") { await RunBulkServerAsync("harvest", "ripe"); return; }
            if (k == "water_all") { await RunBulkServerAsync("water", "need_water"); return; }
            if (k == "weed_all") { await RunBulkServerAsync("weed", "weed"); return; }
            if (k == "pest_all") { await RunBulkServerAsync("pest", "pest"); return; }
            if (k == "blight_all") { await RunBulkServerAsync("blight", "blight"); return; }
            if (k == "fall_all") { await RunBulkServerAsync("fall", "fall"); return; }
            if (k == "dig_all") { await RunBulkServerAsync("dig", "dead"); return; }
            if (k == "sell_all_produce") { await RunSellAllProduceAsync(); return; }
            if (k == "fertilize_all") { await RunFertilizeAllAsync(); return; }
            if (k == "sell_all_pet") { await RunSellAllPetAsync(); return; }
            // 选道具(pick_item) → 进土地页挑可用地块(pick_use) → use_item+slot
            if (k.StartsWith("pick_item:")) { _pendingItem = k[10..]; await PushViewAsync("lands"); return; }
            // Cancelling re-renders the lands view in its normal form.
            if (k == "pick_cancel") { _pendingItem = ""; await RenderAsync(); return; }
            if (k.StartsWith("pick_use:"))
            {
                // The pending key is read and cleared before the call, so the following render no
                // longer shows the picker.
                var itm = _pendingItem; _pendingItem = "";
                // The sound key is built as "use_item:" plus the item, so ExecSfx picks the item's
                // own sound through ItemSfx.
                await RunSoundActionAsync("use_item:" + itm, "farm_use_item", new { game = SessionState.GameName, key = itm, slot = int.Parse(k[9..]) });
                // 返回到选道具页（弹掉土地页 + 重渲）
                if (_stack.Count > 1 && _stack[^1] == "lands") _stack.RemoveAt(_stack.Count - 1);
                await RenderAsync(); return;
            }
            var g = SessionState.GameName;
            // The format is do_plant:slot:crop. It goes through RunActionAsync without a local
            // sound, and with fewer than three parts nothing happens. The single-slot branches
            // below slice off their prefix and play the matching ExecSfx sound first.
            if (k.StartsWith("do_plant:"))   // do_plant:槽位:作物
            {
                var parts = k.Split(':');
                if (parts.Length >= 3) { await RunActionAsync("farm_plant", new { game = g, slot = int.Parse(parts[1]), crop = parts[2] }); return; }
            }
            else if (k.StartsWith("water:")) { await RunSoundActionAsync(k, "farm_action", new { game = g, slot = int.Parse(k[6..]), kind = "water" }); return; }
            else if (k.StartsWith("weed:")) { await RunSoundActionAsync(k, "farm_action", new { game = g, slot = int.Parse(k[5..]), kind = "weed" }); return; }
            else if (k.StartsWith("pest:")) { await RunSoundActionAsync(k, "farm_action", new { game = g, slot = int.Parse(k[5..]), kind = "pest" }); return; }
            else if (k.StartsWith("blight:")) { await RunSoundActionAsync(k, "farm_action", new { game = g, slot = int.Parse(k[7..]), kind = "blight" }); return; }
            else if (k.StartsWith("fall:")) { await RunSoundActionAsync(k, "farm_action", new { game = g, slot = int.Parse(k[5..]), kind = "fall" }); return; }
            else if (k.StartsWith("fertilize:")) { await RunSoundActionAsync(k, "farm_action", new { game = g, slot = int.Parse(k[10..]), kind = "fertilize" }); return; }
            else if (k.StartsWith("harvest:")) { await RunSoundActionAsync(k, "farm_action", new { game = g, slot = int.Parse(k[8..]), kind = "harvest" }); return; }
            else if (k.StartsWith("dig:")) { await RunSoundActionAsync(k, "farm_action", new { game = g, slot = int.Parse(k[4..]), kind = "dig" }); return; }
            else if (k.StartsWith("upgrade:")) { await RunSoundActionAsync(k, "farm_action", new { game = g, slot = int.Parse(k[8..]), kind = "upgrade" }); return; }
            else if (k.StartsWith("feed:")) { await RunSoundActionAsync(k, "farm_pet_action", new { game = g, petKey = k[5..], kind = "feed" }); return; }
            else if (k.StartsWith("play:")) { await RunSoundActionAsync(k, "farm_pet_action", new { game = g, petKey = k[5..], kind = "play" }); return; }
            else if (k.StartsWith("collect:")) { await RunSoundActionAsync(k, "farm_pet_action", new { game = g, petKey = k[8..], kind = "collect" }); return; }
            else if (k == "mystery") { await RunSoundActionAsync(k, "farm_mystery", new { game = g }); return; }
            else if (k.StartsWith("use_item:")) { await RunSoundActionAsync(k, "farm_use_item", new { game = g, key = k[9..] }); return; }
            else if (k.StartsWith("pet_item:"))
            {
                // The format is pet_item:item:pet. With fewer than three parts nothing is sent.
                var pp = k.Split(':');
                if (pp.Length >= 3) await RunSoundActionAsync(k, "farm_use_item", new { game = g, key = pp[1], petKey = pp[2] });
            }
            else if (k.StartsWith("do_buy:"))
            {
                // The format is do_buy:kind:key:qty. For example, "do_buy:seed:k:5" buys 5 of k in
                // kind seed.
                var pp = k.Split(':');
                if (pp.Length >= 4) await RunSoundActionAsync(k, "farm_buy", new { game = g, kind = pp[1], key = pp[2], qty = int.Parse(pp[3]) });
                return;
            }
        }
        finally { _busy = false; }
    }

    // 动作回执：刷新农场页 + 操作后定位回旧行 + 播报结果
    private async Task RunActionAsync(string action, object prms, bool fromMenu = false, string voiceKey = "")
    {
        // Coming back from a menu, the row the menu was opened on is restored. Otherwise the
        // current selection is restored.
        _restoreIndex = fromMenu && _returnIndex >= 0 ? _returnIndex : FarmList.SelectedIndex;
        var result = "";
        try
        {
            var rj = await ApiClient.Call(action, prms);
            // The balance is taken only from an object response with a numeric "balance".
            if (rj.ValueKind == JsonValueKind.Object && rj.TryGetProperty("balance", out var bEl) && bEl.ValueKind == JsonValueKind.Number)
                _balance = bEl.GetInt64();                     // 服务端回的余额
            // An empty server message becomes a generic success text. An ApiException puts its
            // message in result and plays the error sound, and other exception types are not
            // caught here.
            result = ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : "操作成功";
        }
        catch (ApiException e) { result = e.Message; Sound.PlaySfx("eff_farm_err"); }   // 失败走本地错误音效
        // Menu state is cleared before the render, so the render and the menu-closed handler see
        // no open menu.
        if (fromMenu) ResetMenuState();
        // Rendering first means the announcement is spoken over the updated list.
        await RenderAsync();                        // 先换成操作后的农场页
        await AnnounceDelayed(result);              // 再播报结果
        // Stamped after the announcement delay, so the 300 ms repeat guard counts from the end of
        // the whole sequence.
        _actionDoneMs = Environment.TickCount64;
    }

    private async Task RunSoundActionAsync(string k, string action, object prms)
    {
        // PlaySfxMs returns a length in milliseconds, and the request waits for it. Kinds without
        // a sound send at once.
        var sfx = ExecSfx(k);
        if (sfx.Length > 0) await Task.Delay(Sound.PlaySfxMs(sfx));
        await RunActionAsync(action, prms, voiceKey: ExecVoice(k));
    }

    // 道具中文名
    private static string ItemCn(string item) => item switch
    {
        "zengchan" => "增产剂", "jiasu" => "加速灵水", "wanling" => "万灵药",
        "daocaoren" => "稻草人", "chucaoji" => "除草剂", "chuchongji" => "除虫剂",
        _ => item,
    };

    // 作物状态 ↔ 道具：哪些状态能用哪种道具
    private static bool ItemFitsState(string item, string state) => item switch
    {
        "zengchan" => state is "need_water" or "weed" or "pest" or "blight" or "fall" or "growing",
        "jiasu" => state is "need_water" or "weed" or "pest" or "blight" or "fall" or "growing",
        "wanling" => state is "weed" or "pest" or "blight" or "fall",
        "daocaoren" => state is "need_water" or "weed" or "pest" or "fall" or "ripe" or "blight" or "growing",
        "chucaoji" => state == "weed",
        "chuchongji" => state == "pest",
        _ => false,
    };

    // 道具使用音效
    private static string ItemSfx(string item) => item switch
    {
        "zengchan" => "eff_farm_fert", "jiasu" => "eff_farm_water", "wanling" => "eff_farm_pest",
        "daocaoren" => "eff_farm_help", "chucaoji" => "eff_farm_weed", "chuchongji" => "eff_farm_pest",
        "wanju" => "eff_farm_play", "gaoji_siliao" => "eff_farm_feed", "caihong" => "eff_farm_mystery",
        _ => "eff_farm_ok",
    };

    // 操作触发的本地音效 key
    private static string ExecSfx(string k)
    {
        // Prefixes are checked in order. Blight shares the pest sound, and fall shares the weed
        // sound.
        if (k.StartsWith("water:")) return "eff_farm_water";
        if (k.StartsWith("weed:")) return "eff_farm_weed";
        if (k.StartsWith("pest:")) return "eff_farm_pest";
        if (k.StartsWith("blight:")) return "eff_farm_pest";
        if (k.StartsWith("fall:")) return "eff_farm_weed";
        if (k.StartsWith("fertilize:")) return "eff_farm_fert";
        if (k.StartsWith("harvest:")) return "eff_farm_harvest";
        if (k.StartsWith("dig:")) return "eff_farm_dig";
        if (k.StartsWith("upgrade:")) return "eff_farm_up";
        if (k.StartsWith("feed:")) return "eff_farm_feed";
        // The pet key is appended, so "play:p1" plays "eff_farm_play_p1".
        if (k.StartsWith("play:")) return "eff_farm_play_" + k[5..];
        if (k.StartsWith("use_item:")) return ItemSfx(k[9..]);
        // Uses the item part of pet_item:item:pet. A bare prefix maps through ItemSfx("") to its
        // fallback sound.
        if (k.StartsWith("pet_item:")) { var pp = k.Split(':'); return ItemSfx(pp.Length >= 2 ? pp[1] : ""); }
        if (k.StartsWith("do_use_item:")) return ItemSfx(k[12..]);
        if (k.StartsWith("collect:")) return "eff_farm_collect";
        if (k == "mystery") return "eff_farm_mystery";
        if (k.StartsWith("do_buy:")) return "eff_farm_buy";   // 商店购买
        return "";
    }

    // 语音 key（effects_txt）
    private static string ExecVoice(string k)
    {
        // Maps an action kind to its voice key. Kinds that are not listed get an empty key.
        if (k.StartsWith("water:")) return "farm_water";
        if (k.StartsWith("weed:")) return "farm_weed";
        if (k.StartsWith("pest:")) return "farm_pest";
        if (k.StartsWith("blight:")) return "farm_blight";
        if (k.StartsWith("fall:")) return "farm_fall";
        if (k.StartsWith("fertilize:")) return "farm_fert";
        if (k.StartsWith("harvest:")) return "farm_harvest";
        if (k.StartsWith("dig:")) return "farm_dig";
        if (k.StartsWith("upgrade:")) return "farm_up";
        if (k.StartsWith("feed:")) return "farm_feed";
        if (k.StartsWith("play:")) return "farm_play";
        if (k.StartsWith("collect:")) return "farm_collect";
        if (k == "mystery") return "farm_mystery";
        if (k.StartsWith("do_buy:")) return "farm_buy";
        return "";
    }

    // 单块直种：先播种植音效，再发动作并播报结果
    private async Task RunPlantWithSoundAsync(int slot, string crop)
    {
        // Behaves like RunActionAsync called from a menu: it restores the menu's row, waits for
        // the plant-start sound and always clears menu state before rendering.
        _restoreIndex = _returnIndex >= 0 ? _returnIndex : FarmList.SelectedIndex;
        await Task.Delay(Sound.PlayFarmPlantStart());
        var result = "";
        try
        {
            var rj = await ApiClient.Call("farm_plant", new { game = SessionState.GameName, slot, crop });
            if (rj.TryGetProperty("balance", out var bEl) && bEl.ValueKind == JsonValueKind.Number) _balance = bEl.GetInt64();
            result = ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : "操作成功";
        }
        catch (ApiException e) { result = e.Message; Sound.PlaySfx("eff_farm_err"); }   // 失败走本地错误音效
        ResetMenuState();
        await RenderAsync();
        await AnnounceDelayed(result);
        _actionDoneMs = Environment.TickCount64;
    }

    // 批量操作：一次往返，本地先播完音效再报结果
    private async Task RunBulkServerAsync(string action, string state)
    {
        // Runs a whole bulk operation in one farm_bulk round trip. Only the server's "text" is
        // announced, and nothing is announced when it is empty.
        _restoreIndex = FarmList.SelectedIndex;
        // Actions without an entry, such as "pest" alternatives not listed, play no sound and
        // start the request at once.
        var sfx = action switch { "water" => "eff_farm_water", "weed" => "eff_farm_weed", "pest" => "eff_farm_pest", "blight" => "eff_farm_pest", "fall" => "eff_farm_weed",
            "dig" => "eff_farm_dig", "harvest" => "eff_farm_harvest", _ => "" };
        if (sfx.Length > 0) await Task.Delay(Sound.PlaySfxMs(sfx));
        try
        {
            var rj = await ApiClient.Call("farm_bulk", new { game = SessionState.GameName, action, state });
            var text = GetStr(rj, "text");
            await RenderAsync();
            if (text.Length > 0) await AnnounceDelayed(text);
        }
        catch (ApiException e) { Sound.PlaySfx("eff_farm_err"); await AnnounceDelayed(e.Message); }
        _actionDoneMs = Environment.TickCount64;
    }

    // 出售产物：单条（走 farm_sell，用产物 key）
    private async Task RunProduceSellAsync(string item, int count)
    {
        // count comes from the do_sell menu entry, and the produce key comes from _menuItem. The
        // spoken text comes from ApiClient.PageTtsText, with a default sale text when it is empty.
        _restoreIndex = _returnIndex >= 0 ? _returnIndex : FarmList.SelectedIndex;
        var result = "";
        await Task.Delay(Sound.PlaySfxMs("eff_gold"));   // 出售金币声
        try
        {
            var rj = await ApiClient.Call("farm_sell", new { game = SessionState.GameName, item, count });
            if (rj.TryGetProperty("balance", out var bEl) && bEl.ValueKind == JsonValueKind.Number) _balance = bEl.GetInt64();
            result = ApiClient.PageTtsText("farm_sell", rj, ApiClient.LastMsg);
        }
        catch (ApiException e) { Sound.PlaySfx("eff_farm_err"); ResetMenuState(); await RenderAsync(); await AnnounceDelayed(e.Message); _actionDoneMs = Environment.TickCount64; return; }
        ResetMenuState();
        await RenderAsync();
        await AnnounceDelayed(result.Length > 0 ? result : "卖出成功");
        _actionDoneMs = Environment.TickCount64;
    }

    // 一键施肥
    private async Task RunFertilizeAllAsync()
    {
        // Started from a row, not from a menu, so the current selection is restored and menu state
        // is left alone.
        _restoreIndex = FarmList.SelectedIndex;
        var result = "";
        await Task.Delay(Sound.PlaySfxMs("eff_farm_fert"));
        try
        {
            var rj = await ApiClient.Call("farm_fertilize_all", new { game = SessionState.GameName });
            if (rj.ValueKind == JsonValueKind.Object && rj.TryGetProperty("balance", out var bEl) && bEl.ValueKind == JsonValueKind.Number)
                _balance = bEl.GetInt64();
            // An empty message is replaced with the generic success text below.
            result = ApiClient.LastMsg;
        }
        catch (ApiException e) { Sound.PlaySfx("eff_farm_err"); await RenderAsync(); await AnnounceDelayed(e.Message); _actionDoneMs = Environment.TickCount64; return; }
        await RenderAsync();
        await AnnounceDelayed(result.Length > 0 ? result : "操作成功");
        _actionDoneMs = Environment.TickCount64;
    }

    // 一键出售产物
    private async Task RunSellAllProduceAsync()
    {
        // Sells every produce item in one call. The coin sound is awaited before the request.
        _restoreIndex = FarmList.SelectedIndex;
        var result = "";
        await Task.Delay(Sound.PlaySfxMs("eff_gold"));   // 出售金币声
        try
        {
            var rj = await ApiClient.Call("farm_sell_all_produce", new { game = SessionState.GameName });
            if (rj.TryGetProperty("balance", out var bEl) && bEl.ValueKind == JsonValueKind.Number) _balance = bEl.GetInt64();
            result = ApiClient.PageTtsText("farm_sell_all_produce", rj, ApiClient.LastMsg);
        }
        catch (ApiException e) { Sound.PlaySfx("eff_farm_err"); await RenderAsync(); await AnnounceDelayed(e.Message); _actionDoneMs = Environment.TickCount64; return; }
        await RenderAsync();
        await AnnounceDelayed(result.Length > 0 ? result : "卖出成功");
        _actionDoneMs = Environment.TickCount64;
    }

    // 一键出售宠物产物
    private async Task RunSellAllPetAsync()
    {
        // Same sequence as the produce sale, but for pet produce.
        _restoreIndex = FarmList.SelectedIndex;
        var result = "";
        await Task.Delay(Sound.PlaySfxMs("eff_gold"));
        try
        {
            var rj = await ApiClient.Call("farm_sell_all_pet", new { game = SessionState.GameName });
            if (rj.TryGetProperty("balance", out var bEl) && bEl.ValueKind == JsonValueKind.Number) _balance = bEl.GetInt64();
            result = ApiClient.PageTtsText("farm_sell_all_pet", rj, ApiClient.LastMsg);
        }
        catch (ApiException e) { Sound.PlaySfx("eff_farm_err"); await RenderAsync(); await AnnounceDelayed(e.Message); _actionDoneMs = Environment.TickCount64; return; }
        await RenderAsync();
        await AnnounceDelayed(result.Length > 0 ? result : "卖出成功");
        _actionDoneMs = Environment.TickCount64;
    }

    // 宠物产物：按数量卖出
    private async Task RunPetProduceSellAsync(string item, int count)
    {
        // The pet produce key comes from _menuItem, which OpenPetProduceMenu set.
        _restoreIndex = _returnIndex >= 0 ? _returnIndex : FarmList.SelectedIndex;
        var result = "";
        await Task.Delay(Sound.PlaySfxMs("eff_gold"));   // 出售金币声
        try
        {
            var rj = await ApiClient.Call("farm_sell_pet_produce", new { game = SessionState.GameName, item, count });
            if (rj.TryGetProperty("balance", out var bEl) && bEl.ValueKind == JsonValueKind.Number) _balance = bEl.GetInt64();
            result = ApiClient.PageTtsText("farm_sell_pet_produce", rj, ApiClient.LastMsg);
        }
        catch (ApiException e) { Sound.PlaySfx("eff_farm_err"); ResetMenuState(); await RenderAsync(); await AnnounceDelayed(e.Message); _actionDoneMs = Environment.TickCount64; return; }
        ResetMenuState();
        await RenderAsync();
        await AnnounceDelayed(result.Length > 0 ? result : "卖出成功");
        _actionDoneMs = Environment.TickCount64;
    }

    // 一键播种：挑种→批量
    private async Task OpenPlantAllSeedMenu()
    {
        // Remembers the row to return to (0 when nothing is selected) before the server menu of
        // seeds opens.
        _returnIndex = FarmList.SelectedIndex >= 0 ? FarmList.SelectedIndex : 0;
        await OpenServerMenuAsync("farm_plant_all_menu", new { game = SessionState.GameName });
    }

    private async Task RunPlantAllAsync(string crop)
    {
        // crop comes from a "do_plant_all:" menu kind. Every empty plot is planted in a single
        // farm_plant_all call.
        _restoreIndex = _returnIndex >= 0 ? _returnIndex : FarmList.SelectedIndex;
        var result = "";
        await Task.Delay(Sound.PlayFarmPlantStart());
        try
        {
            var rj = await ApiClient.Call("farm_plant_all", new { game = SessionState.GameName, crop });
            if (rj.ValueKind == JsonValueKind.Object && rj.TryGetProperty("balance", out var bEl) && bEl.ValueKind == JsonValueKind.Number)
                _balance = bEl.GetInt64();
            result = ApiClient.LastMsg;
        }
        catch (ApiException e) { Sound.PlaySfx("eff_farm_err"); ResetMenuState(); await RenderAsync(); await AnnounceDelayed(e.Message); _actionDoneMs = Environment.TickCount64; return; }
        ResetMenuState();
        await RenderAsync();
        await AnnounceDelayed(result.Length > 0 ? result : "操作成功");
        _actionDoneMs = Environment.TickCount64;
    }

    // 一键升级：先挑目标品质
    private async Task OpenUpgradeAllMenu()
    {
        // Remembers the return row, then asks the server for the quality options for upgrading
        // everything.
        _returnIndex = FarmList.SelectedIndex >= 0 ? FarmList.SelectedIndex : 0;
        await OpenServerMenuAsync("farm_upgrade_all_options", new { game = SessionState.GameName });
    }

    private async Task RunUpgradeAllAsync(string target)
    {
        // target is the quality key from a "do_upgrade_all:" menu kind.
        _restoreIndex = _returnIndex >= 0 ? _returnIndex : FarmList.SelectedIndex;
        var result = "";
        await Task.Delay(Sound.PlaySfxMs("eff_farm_up"));
        try
        {
            var rj = await ApiClient.Call("farm_upgrade_all", new { game = SessionState.GameName, target });
            if (rj.ValueKind == JsonValueKind.Object && rj.TryGetProperty("balance", out var bEl) && bEl.ValueKind == JsonValueKind.Number)
                _balance = bEl.GetInt64();
            result = ApiClient.LastMsg;
        }
        catch (ApiException e) { Sound.PlaySfx("eff_farm_err"); ResetMenuState(); await RenderAsync(); await AnnounceDelayed(e.Message); _actionDoneMs = Environment.TickCount64; return; }
        ResetMenuState();
        await RenderAsync();
        await AnnounceDelayed(result.Length > 0 ? result : "操作成功");
        _actionDoneMs = Environment.TickCount64;
    }

    // ─── 上下文菜单（服务端下发可做动作） ───
    private async Task OpenServerMenuAsync(string action, object prms)
    {
        // A response with a "menu" object is handed to UiKit.Menu. MenuDoneAsync then re-renders
        // and speaks whatever text the menu reports when it finishes.
        try
        {
            var rj = await ApiClient.Call(action, prms);
            if (rj.TryGetProperty("menu", out var me) && me.ValueKind == JsonValueKind.Object)
            {
                UiKit.Menu(me, t => _ = MenuDoneAsync(t));
                return;      // 菜单自己负责播报
            }
            // Without a menu, the server's "text" is announced, or a default "nothing available"
            // line when that is empty.
            var txt = GetStr(rj, "text");
            await AnnounceDelayed(txt.Length > 0 ? txt : "现在没有可用操作");
        }
        catch { await AnnounceDelayed("菜单没打开，再试一次"); }   // 服务端出错不静默
    }

    // 土地菜单（回车/菜单键/右键）
    private async Task OpenLandMenuAsync(int slot, bool right = false)
    {
        // Slot and return row are stored before the await, so a menu choice later acts on this
        // slot and focus comes back to this row.
        if (!_landMeta.TryGetValue(slot, out var meta) || meta.Locked) return;
        _menuSlot = slot;
        _returnIndex = FarmList.SelectedIndex >= 0 ? FarmList.SelectedIndex : 0;
        try
        {
            // right is sent as 1 or 0. Enter uses 0, and the menu key and right click use 1.
            var rj = await ApiClient.Call("farm_land_menu", new { game = SessionState.GameName, slot, right = right ? 1 : 0 });
            if (rj.TryGetProperty("menu", out var me) && me.ValueKind == JsonValueKind.Object)
            {
                UiKit.Menu(me, t => _ = MenuDoneAsync(t));
                return;
            }
            var txt = GetStr(rj, "text");
            await AnnounceDelayed(txt.Length > 0 ? txt : "这块地现在没有可用操作");
        }
        catch { await AnnounceDelayed("菜单没打开，再试一次"); }   // 服务端出错/连不上不静默
    }

    /// <summary>
    /// Friend land menus are built locally from the last farm_detail state and shown in the bottom
    /// menu, not the context menu.
    /// </summary>
    private void OpenTargetLandMenu(int slot)
    {
        if (!_targetLandMeta.TryGetValue(slot, out var meta)) return;
        _menuSlot = slot;
        _returnIndex = FarmList.SelectedIndex >= 0 ? FarmList.SelectedIndex : 0;
        ShowOpsMenu("地块操作", BuildTargetLandOps(slot));
    }

    private List<OpItem> BuildTargetLandOps(int slot)
    {
        // States outside the six handled here give an empty list, and ShowOpsMenu then opens
        // nothing.
        if (!_targetLandMeta.TryGetValue(slot, out var meta)) return new();
        var ops = new List<OpItem>();
        switch (meta.State)
        {
            case "ripe": ops.Add(new() { Name = "偷菜", Kind = "do_steal" }); break;
            case "need_water": ops.Add(new() { Name = "帮忙浇水", Kind = "do_help:water" }); break;
            case "weed": ops.Add(new() { Name = "帮忙除草", Kind = "do_help:weed" }); break;
            case "pest": ops.Add(new() { Name = "帮忙除虫", Kind = "do_help:pest" }); break;
            case "blight": ops.Add(new() { Name = "帮忙除病", Kind = "do_help:blight" }); break;
            case "fall": ops.Add(new() { Name = "帮忙扶正", Kind = "do_help:fall" }); break;
        }
        return ops;
    }

    // 把菜单项塞进上下文菜单
    private void PopulateMenu(List<OpItem> ops)
    {
        // Entries without a Kind become disabled headers. The rest carry their Kind in Tag for
        // OnMenuClick.
        FarmMenu.Items.Clear();
        foreach (var op in ops)
        {
            if (string.IsNullOrEmpty(op.Kind))
            {
                FarmMenu.Items.Add(new System.Windows.Controls.MenuItem { Header = op.Name, IsEnabled = false });
                continue;
            }
            // A "do_seed_menu" entry keeps the menu open when clicked, and every other entry
            // closes it.
            var mi = new System.Windows.Controls.MenuItem
            {
                Header = op.Name, Tag = op.Kind,
                StaysOpenOnClick = op.Kind == "do_seed_menu"     // 选种子不关菜单（选完再关）
            };
            mi.Click += OnMenuClick;
            FarmMenu.Items.Add(mi);
        }
    }

    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        // Only MenuItems whose Tag holds a kind string act. The kind goes through the same path as
        // the bottom menu.
        if (sender is System.Windows.Controls.MenuItem mi && mi.Tag is string kind) _ = ExecMenuKindAsync(kind);
    }

    private async Task ExecMenuKindAsync(string k)
    {
        // Menu kinds share the _busy flag with list actions, so a second click during a running
        // action is dropped.
        if (_busy) return;
        _busy = true;
        try
        {
            // The slot is read once at the start. Each helper below later clears menu state, which
            // resets _menuSlot to -1.
            var slot = _menuSlot;
            var g = SessionState.GameName;
            var voiceKey = KindVoice(k);
            if (k.StartsWith("do_sell:"))
            {
                var parts = k.Split(':');
                // "do_sell:5" sells 5 of the produce in _menuItem. A count that is not a number
                // does nothing.
                if (parts.Length >= 2 && int.TryParse(parts[1], out var cnt))
                    await RunProduceSellAsync(_menuItem, cnt);
                return;
            }
            if (k.StartsWith("do_pet_sell:"))
            {
                var parts = k.Split(':');
                if (parts.Length >= 2 && int.TryParse(parts[1], out var cnt))
                    await RunPetProduceSellAsync(_menuItem, cnt);
                return;
            }
            if (k.StartsWith("do_upgrade_to:"))
            {
                // The target quality is the text after the 14-character "do_upgrade_to:" prefix.
                var to = k.Substring(14);
                await RunActionAsync("farm_upgrade_land_to", new { game = g, slot, to }, fromMenu: true, voiceKey: "farm_up");
                return;
            }
            // The prefixes are 13 and 15 characters long. What remains is the crop key and the
            // target quality.
            if (k.StartsWith("do_plant_all:")) { await RunPlantAllAsync(k.Substring(13)); return; }
            if (k.StartsWith("do_upgrade_all:")) { await RunUpgradeAllAsync(k.Substring(15)); return; }
            // Steals from the slot of the friend land menu, on the farm named by _viewTarget.
            if (k == "do_steal") { await RunFarmStealAsync(slot); return; }
            if (k.StartsWith("do_help:"))
            {
                var parts = k.Split(':');
                if (parts.Length >= 2)
                    await RunActionAsync("farm_help", new { game = g, target = _viewTarget, slot, kind = parts[1] }, fromMenu: true, voiceKey: voiceKey);
                return;
            }
            if (k.StartsWith("do_use_item:"))
            {
                // The item key follows the 12-character "do_use_item:" prefix. Its sound is
                // awaited before the item is used on the menu's slot.
                var key = k.Substring(12);
                var sfx = ItemSfx(key);
                if (sfx.Length > 0) await Task.Delay(Sound.PlaySfxMs(sfx));
                await RunActionAsync("farm_use_item", new { game = g, key, slot }, fromMenu: true);
                return;
            }
        }
        finally { _busy = false; }
    }

    // 菜单动作 kind → 音效
    private static string KindSfx(string k)
    {
        // All help kinds share one sound, and any "do_buy:" kind gets the purchase sound. Kinds
        // that are not listed get an empty key.
        if (k.StartsWith("do_help:")) return "eff_farm_help";
        return k switch
        {
            "do_harvest" => "eff_farm_harvest", "do_water" => "eff_farm_water", "do_weed" => "eff_farm_weed", "do_pest" => "eff_farm_pest", "do_blight" => "eff_farm_pest", "do_fall" => "eff_farm_weed",
            "do_fertilize" => "eff_farm_fert", "do_dig" => "eff_farm_dig", "do_upgrade" => "eff_farm_up",
            "do_feed" => "eff_farm_feed", "do_play" => "eff_farm_play", "do_collect" => "eff_farm_collect",
            "do_mystery" => "eff_farm_mystery", _ => k.StartsWith("do_buy:") ? "eff_farm_buy" : "",
        };
    }

    // 菜单动作 → 语音 key（effects_txt）
    private static string KindVoice(string k)
    {
        // Maps a menu kind to its voice key. Kinds that are not listed get an empty key.
        if (k.StartsWith("do_help:")) return "farm_help";
        if (k.StartsWith("do_buy:")) return "farm_buy";
        return k switch
        {
            "do_harvest" => "farm_harvest", "do_water" => "farm_water", "do_weed" => "farm_weed", "do_pest" => "farm_pest", "do_blight" => "farm_blight", "do_fall" => "farm_fall", "do_fertilize" => "farm_fert",
            "do_dig" => "farm_dig", "do_upgrade" => "farm_up", "do_feed" => "farm_feed", "do_play" => "farm_play",
            "do_collect" => "farm_collect", "do_mystery" => "farm_mystery", _ => "",
        };
    }

    // 偷取单块成熟作物（farm_steal）
    private async Task RunFarmStealAsync(int slot)
    {
        // The target is _viewTarget. The steal sound finishes before the request, and a failure's
        // message is announced like a success message.
        _restoreIndex = _returnIndex >= 0 ? _returnIndex : FarmList.SelectedIndex;
        await Task.Delay(Sound.PlaySfxMs("eff_farm_steal"));
        var result = "";
        try
        {
            var rj = await ApiClient.Call("farm_steal", new { game = SessionState.GameName, target = _viewTarget, slot });
            if (rj.TryGetProperty("balance", out var bEl) && bEl.ValueKind == JsonValueKind.Number) _balance = bEl.GetInt64();
            result = ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : "操作成功";
        }
        catch (ApiException e) { result = e.Message; Sound.PlaySfx("eff_farm_err"); }
        ResetMenuState();
        await RenderAsync();
        await AnnounceDelayed(result);
        _actionDoneMs = Environment.TickCount64;
    }

    // 种子菜单（farm_seed_menu）
    private async Task OpenSeedMenuForSlot(int slot)
    {
        // Slot and return row are stored first, so a seed choice from the menu plants this slot
        // and focus returns here.
        _menuSlot = slot;
        _returnIndex = FarmList.SelectedIndex >= 0 ? FarmList.SelectedIndex : 0;
        try
        {
            var rj = await ApiClient.Call("farm_seed_menu", new { game = SessionState.GameName, slot });
            if (rj.TryGetProperty("menu", out var me) && me.ValueKind == JsonValueKind.Object)
            {
                UiKit.Menu(me, t => _ = MenuDoneAsync(t));
                return;
            }
        }
        catch { }
        // Reached both when the response has no menu and when the call throws. Either way the user
        // hears one retry prompt.
        await AnnounceDelayed("种子菜单没打开，再试一次");
    }

    // 重开同一菜单：先关再开，焦点落回首项
    private void ReopenMenu()
    {
        // The menu is closed, then reopened at ApplicationIdle, so the popup is rebuilt before
        // focus moves to its first entry.
        FarmMenu.IsOpen = false;
        Dispatcher.BeginInvoke(() => { FarmMenu.IsOpen = true; FocusFirstMenuItem(); }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // 菜单关上：没有动作在执行才回列表（否则服务端的结果文案和行情播报会撞）
    private void OnFarmMenuClosed(object sender, RoutedEventArgs e)
    {
        // While an action runs, its own render and announcement handle focus, so closing the menu
        // does nothing more.
        if (_busy) return;
        // The return row is read before ResetMenuState sets it to -1.
        var back = _returnIndex;
        ResetMenuState();
        FocusListIndex(back);
    }

    // 底部操作菜单：只列有动作的项，回车执行
    private void ShowOpsMenu(string title, List<OpItem> ops)
    {
        // Only entries with a Kind are offered. If none remain the menu is not shown, and
        // _menuSlot and _returnIndex stay as they were set.
        var entries = new List<(string key, string text)>();
        foreach (var o in ops)
            if (!string.IsNullOrEmpty(o.Kind)) entries.Add((o.Kind, o.Name));
        if (entries.Count == 0) return;
        BottomMenuControl.Show(title, entries,
            k => _ = ExecMenuKindAsync(k),
            () => OnOpsMenuClosed());
    }

    // 操作菜单关上：没有动作在执行才回列表
    private void OnOpsMenuClosed()
    {
        if (_busy) return;
        var back = _returnIndex;
        ResetMenuState();
        FocusListIndex(back);
    }

    /// <summary>
    /// -1 means there is no menu slot and no return row. _menuItem is left as it is.
    /// </summary>
    private void ResetMenuState() { _menuSlot = -1; _returnIndex = -1; }

    private void FocusFirstMenuItem()
    {
        // An empty menu has nothing to focus.
        if (FarmMenu.Items.Count == 0) return;
        try { FarmMenu.UpdateLayout(); }
        catch { }
        // The container for the first entry may not exist yet. The check is tried up to 20 times,
        // 30 ms apart, at ApplicationIdle, and then stops without focusing.
        Dispatcher.BeginInvoke(() =>
        {
            for (int tries = 0; tries < 20; tries++)
            {
                if (FarmMenu.ItemContainerGenerator.ContainerFromIndex(0) is System.Windows.Controls.MenuItem mi)
                {
                    mi.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void FocusListIndex(int index)
    {
        // Indexes outside the current rows are ignored, including the -1 that ResetMenuState
        // leaves.
        if (index < 0 || index >= _items.Count) return;
        FarmList.SelectedIndex = index;
        try { FarmList.UpdateLayout(); }
        catch { }
        // Same retry as for the menu: up to 20 checks, 30 ms apart (about 600 ms in all), for the
        // row container before it gets keyboard focus.
        Dispatcher.BeginInvoke(() =>
        {
            for (int tries = 0; tries < 20; tries++)
            {
                if (FarmList.ItemContainerGenerator.ContainerFromIndex(index) is System.Windows.Controls.ListBoxItem lbi)
                {
                    lbi.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // ─── 页面渲染 ───
    private async Task RefreshOwnedItemsAsync()
    {
        // The set is cleared before the call, so a failed fetch leaves it empty and not stale.
        _ownedItems.Clear();
        try
        {
            var rj = await ApiClient.Call("farm_backpack", new { game = SessionState.GameName });
            if (rj.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in items.EnumerateArray())
                {
                    var k = GetStr(it, "key");
                    // Only keys with a positive count are kept. An entry with count 0 is not
                    // counted as owned.
                    if (k.Length > 0 && GetInt(it, "count") > 0) _ownedItems.Add(k);
                }
            }
        }
        catch { }
    }

    private async Task RenderRootAsync()
    {
        await RefreshOwnedItemsAsync();
        List<Item>? srv = null;
        // The server returns the root menu rows. A failed call or empty rows both lead to the
        // placeholder line below.
        try { srv = FromRows(await ApiClient.Call("farm_status", new { game = SessionState.GameName, view = "root" })); }
        catch { }
        if (srv == null) srv = new() { new() { Name = "农场菜单要服务端升级：farm_status 没下发 rows" } };
        SetList(srv);
    }

    private async Task RenderHomeAsync()
    {
        List<Item>? srv = null;
        int lv = 1;
        try
        {
            // lv stays 1 if the call fails or has no "farm" object. The balance then reads 0 when
            // "farm" exists but has no balance.
            var rj = await ApiClient.Call("farm_status", new { game = SessionState.GameName, view = "home" });
            srv = FromRows(rj);
            if (rj.TryGetProperty("farm", out var farmEl)) { lv = GetInt(farmEl, "level", 1); _balance = GetLong(farmEl, "balance"); }
        }
        catch { }
        if (srv == null) srv = new() { new() { Name = "农场信息要服务端升级：farm_status 没下发 rows" } };
        SetList(srv);
        // A level-up is announced only when a previous level is known and the new one is higher.
        // Going from 3 to 4 announces, and the first visit only records the level.
        if (lv > _lastLevel && _lastLevel > 0) await AnnounceDelayed("升级啦，现在是 " + CnText.Num(lv) + " 级");
        _lastLevel = lv;
    }

    // 土地页；挑了道具时只列能用这件道具的地块，选了直接使用
    private async Task RenderLandsAsync()
    {
        await RefreshOwnedItemsAsync();
        var target = new List<Item>();
        _ripeSlots.Clear();
        List<Item>? srv = null;
        try
        {
            var rj = await ApiClient.Call("farm_lands", new { game = SessionState.GameName });
            // The previous balance is kept when the response has none.
            _balance = GetLong(rj, "balance", _balance);
            srv = FromRows(rj);
            if (rj.TryGetProperty("lands", out var lands) && lands.ValueKind == JsonValueKind.Array)
                foreach (var l in lands.EnumerateArray())
                {
                    var s = GetInt(l, "slot");
                    var st = GetStr(l, "state");
                    if (st == "ripe") _ripeSlots.Add(s);
                    // Locked is true only for a JSON literal true. A missing value, 1 or the
                    // string "true" all count as unlocked.
                    _landMeta[s] = new LandMeta
                    {
                        State = st, Text = GetStr(l, "text"),
                        Next = GetStr(l, "next_land"), UpCost = GetInt(l, "up_cost"),
                        Locked = l.TryGetProperty("locked", out var lk) && lk.ValueKind == JsonValueKind.True,
                        Upgrades = ParseUpgrades(l)
                    };
                }
        }
        catch { }
        if (srv != null) target.AddRange(srv);
        // A failed call leaves target empty, so the placeholder row is shown.
        if (target.Count == 0) target.Add(new() { Name = "土地数据要服务端升级：farm_lands 没下发 rows" });
        // Picker mode replaces the server rows with one row per slot that fits. Slots come from
        // _landMeta in slot order and are numbered from one: slot 0 shows as the first land, and
        // its Kind is "pick_use:0".
        if (_pendingItem.Length > 0)
        {
            var itemCn = ItemCn(_pendingItem);
            var target2 = new List<Item> { new() { Name = "取消选择 · 退格返回", Kind = "pick_cancel" } };
            bool any = false;
            foreach (var kv in _landMeta.OrderBy(k => k.Key))
            {
                // Locked slots, and slots whose state this item cannot act on (per ItemFitsState),
                // are skipped.
                if (kv.Value.Locked || !ItemFitsState(_pendingItem, kv.Value.State)) continue;   // 状态匹配
                any = true;
                target2.Add(new() { Name = $"第{CnText.Num(kv.Key + 1)}块地 · {kv.Value.Text} · 用{itemCn}", Kind = "pick_use:" + kv.Key });
            }
            // When no slot fits, an explanation row is added after the cancel row, so the list is
            // never just the cancel entry.
            if (!any) target2.Add(new() { Name = "没有可以使用的作物/地块" });   // 没有可用地块时也不留空列表
            SetList(target2);
            return;
        }
        SetList(target);
    }

    /// <summary>
    /// Shared loader for the simpler views. Failure or empty rows give one placeholder row naming
    /// the page and the action.
    /// </summary>
    private async Task RenderRowsAsync(string action, object prms, string what)
    {
        List<Item>? srv = null;
        try { srv = FromRows(await ApiClient.Call(action, prms)); }
        catch { }
        if (srv == null) srv = new() { new() { Name = what + "要服务端升级：" + action + " 没下发 rows" } };
        SetList(srv);
    }

    private async Task RenderStealAsync()
    {
        // The cache key includes the game name, so each game keeps its own steal list snapshot.
        var cacheKey = "steal:farm:" + SessionState.GameName;
        if (_stealRows.Count == 0)   // 本次进程还没缓冲过：先读本地快照
        {
            // Only an empty buffer reads the local snapshot, with an age limit of 86400 passed to
            // LocalListCache.Load.
            var snap = LocalListCache.Load(cacheKey, 86400);
            // Snapshot rows keep only text and action, so rows rebuilt from it have no badge.
            _stealRows = snap.Select(x => new Item { Name = x.Text, Kind = x.Act }).ToList();
        }
        // Cached rows are shown at once, and the network refresh runs in the background. With
        // nothing cached, the render waits for the network.
        if (_stealRows.Count > 0) { SetList(CloneRows(_stealRows)); _ = RefreshStealAsync(cacheKey); return; }
        await RefreshStealAsync(cacheKey);
    }

    private async Task RefreshStealAsync(string cacheKey)
    {
        // A refresh that is already running makes this call return, so a quick re-entry does not
        // start a second request.
        if (_stealRefreshing) return;
        _stealRefreshing = true;
        try
        {
            var rows = FromRows(await ApiClient.Call("farm_steal_list", new { game = SessionState.GameName }));
            // An empty or missing response leaves both the buffer and the saved snapshot
            // unchanged.
            if (rows == null || rows.Count == 0) return;   // 空帧不覆盖缓冲
            _stealRows = rows;
            LocalListCache.Save(cacheKey, rows.Select(x => new LocalListCache.Row { Text = x.Name, Act = x.Kind }));
            // The list is replaced only if the user is still on the steal view.
            if (CurrentView() == "steal")
            {
                var sel = FarmList.SelectedItem as Item;
                // The selected row's Kind is remembered, so FocusFirst finds the same target after
                // the rows are replaced.
                if ((sel?.Kind ?? "").Length > 0) _focusKinds["steal"] = sel!.Kind;   // 保住停留不移动
                SetList(CloneRows(_stealRows));
                FocusFirst();
            }
            // 用户在别页 → 不动焦点
        }
        catch { }
        finally { _stealRefreshing = false; }
    }

    /// <summary>
    /// Only Name and Kind are copied, so the shown rows are new objects without badge data.
    /// </summary>
    private static List<Item> CloneRows(IEnumerable<Item> rows) =>
        rows.Select(x => new Item { Name = x.Name, Kind = x.Kind }).ToList();

    private async Task RenderFarmViewAsync(string targetKey)
    {
        // Set before the call, so steal and help actions on this page go to this friend even if
        // the call fails.
        _viewTarget = targetKey;
        List<Item>? srv = null;
        try
        {
            var rj = await ApiClient.Call("farm_detail", new { game = SessionState.GameName, target = targetKey });
            srv = FromRows(rj);
            // Cleared only after the call returns. A failed request keeps the previous friend's
            // land data.
            _targetLandMeta.Clear();
            // Friend land entries sit under "farm" → "lands", each with a slot, a state and a
            // text.
            if (rj.TryGetProperty("farm", out var farm) && farm.TryGetProperty("lands", out var lands) && lands.ValueKind == JsonValueKind.Array)
                foreach (var l in lands.EnumerateArray())
                    _targetLandMeta[GetInt(l, "slot")] = new TargetLandMeta { State = GetStr(l, "state"), Text = GetStr(l, "text") };
        }
        catch { }
        if (srv == null) srv = new() { new() { Name = "好友农场要服务端升级：farm_detail 没下发 rows" } };
        SetList(srv);
    }

    /// <summary>
    /// Thin wrappers over RenderRowsAsync. The last argument names the page in the placeholder row.
    /// </summary>
    private Task RenderWarehouseAsync() => RenderRowsAsync("farm_warehouse", new { game = SessionState.GameName }, "种子仓库");

    private Task RenderBagAsync() => RenderRowsAsync("farm_bag", new { game = SessionState.GameName }, "背包");

    private Task RenderOutputAsync() => RenderRowsAsync("farm_output", new { game = SessionState.GameName }, "仓库");

    private Task RenderPetsAsync() => RenderRowsAsync("farm_pets", new { game = SessionState.GameName }, "宠物");

    private async Task RenderStoreAsync()
    {
        List<Item>? srv = null;
        try
        {
            var rj = await ApiClient.Call("farm_store", new { game = SessionState.GameName });
            srv = FromRows(rj);
            // The store page reports the balance inside its "store" object.
            if (rj.TryGetProperty("store", out var se)) _balance = GetLong(se, "balance", _balance);
        }
        catch { }
        if (srv == null) srv = new() { new() { Name = "商店要服务端升级：farm_store 没下发 rows" } };
        SetList(srv);
    }

    private async Task RenderStoreCatAsync(string kind)
    {
        List<Item>? srv = null;
        // kind is the category key taken from the "store_cat:" view.
        try { srv = FromRows(await ApiClient.Call("farm_store", new { game = SessionState.GameName, kind })); }
        catch { }
        if (srv == null) srv = new() { new() { Name = "商店要服务端升级：farm_store 没下发 rows" } };
        SetList(srv);
    }

    private async Task RenderStoreBuyAsync(string spec)
    {
        // The spec is "kind:key". "tool:k" gives kind tool and key k. Without a colon, or with one
        // at the very start, the kind is "seed" and the whole spec is the key, so "k" gives seed
        // and k.
        var colon = spec.IndexOf(':');
        var kind = colon > 0 ? spec[..colon] : "seed";
        var key = colon > 0 ? spec[(colon + 1)..] : spec;
        List<Item>? srv = null;
        try
        {
            var rj = await ApiClient.Call("farm_store", new { game = SessionState.GameName, kind, key });
            srv = FromRows(rj);
            if (rj.TryGetProperty("store", out var se)) _balance = GetLong(se, "balance", _balance);
        }
        catch { }
        if (srv == null) srv = new() { new() { Name = "商店要服务端升级：farm_store 没下发 rows" } };
        SetList(srv);
    }

    private Task RenderRanksAsync() => RenderRowsAsync("farm_rank", new { game = SessionState.GameName }, "排行榜");

    /// <summary>
    /// Same action as the rank list, with the chosen rank added as a parameter.
    /// </summary>
    private Task RenderRankAsync(string rank) => RenderRowsAsync("farm_rank", new { game = SessionState.GameName, rank }, "排行榜");

    private Task RenderVisitorsAsync() => RenderRowsAsync("farm_visitors", new { game = SessionState.GameName }, "访客记录");

    private Task RenderPetActAsync(string petKey) => RenderRowsAsync("farm_pet_act", new { game = SessionState.GameName, petKey }, "宠物操作");

    private void OpenPetProduceMenu(string item)
    {
        // The key is remembered for the "do_pet_sell:" choice that follows in ExecMenuKindAsync.
        _menuItem = item;
        _returnIndex = FarmList.SelectedIndex >= 0 ? FarmList.SelectedIndex : 0;
        _ = OpenServerMenuAsync("farm_pet_produce_menu", new { game = SessionState.GameName, key = item });
    }

    private void OpenProduceMenu(string item)
    {
        // The key is remembered for the "do_sell:" choice that follows in ExecMenuKindAsync.
        _menuItem = item;
        _returnIndex = FarmList.SelectedIndex >= 0 ? FarmList.SelectedIndex : 0;
        _ = OpenServerMenuAsync("farm_produce_menu", new { game = SessionState.GameName, key = item });
    }

    private void FocusFirst()
    {
        // An empty list leaves selection and memory untouched.
        if (_items.Count == 0) return;
        var cv = CurrentView();
        int idx;
        var wantKind = _focusKinds.TryGetValue(cv, out var wk) ? wk : "";
        // Priority is the remembered Kind, then the one-shot restore index, then the remembered
        // index, then 0. For example, if "steal:2" moved from index 1 to 3 after a refresh, the
        // remembered Kind picks index 3.
        var foundIdx = wantKind.Length > 0 ? _items.FindIndex(x => string.Equals(x.Kind, wantKind, StringComparison.Ordinal)) : -1;
        // A Kind match also uses up the restore index, so it cannot affect a later render.
        if (foundIdx >= 0) { idx = foundIdx; _restoreIndex = -1; }
        else if (_restoreIndex >= 0 && _restoreIndex < _items.Count) { idx = _restoreIndex; _restoreIndex = -1; }
        else idx = _focus.TryGetValue(cv, out var remembered) && remembered >= 0 && remembered < _items.Count ? remembered : 0;
        // Writes the chosen index back, so a later render without a Kind match starts from this
        // row.
        _focus[cv] = idx;   // 落点写回记忆，避免继续停在旧行
        FarmList.SelectedIndex = idx;
        // Scrolling first brings the row into view, so its container can be created for the focus
        // loop below.
        try { FarmList.ScrollIntoView(FarmList.Items[idx]); } catch { }
        try { Logs.W("focus", $"farm idx={idx} kind={(FarmList.SelectedItem as Item)?.Kind}"); } catch { }
        try { FarmList.UpdateLayout(); }
        catch { }
        // Keyboard focus moves to the row container once it exists. The loop tries up to 20 times,
        // 30 ms apart, at ApplicationIdle.
        Dispatcher.BeginInvoke(() =>
        {
            for (int tries = 0; tries < 20; tries++)
            {
                if (FarmList.ItemContainerGenerator.ContainerFromIndex(idx) is System.Windows.Controls.ListBoxItem lbi)
                {
                    lbi.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // 先把当前界面换成操作后的结果，再播报
    private async Task MenuDoneAsync(string text)
    {
        // Runs when a server menu finishes. The re-render comes first so the spoken result follows
        // the updated list, and errors from either step are swallowed so the announcement still
        // happens.
        try { await RenderAsync(); }
        catch { }
        try { FocusFirst(); }
        catch { }
        await AnnounceDelayed(text);
    }

    private async Task AnnounceDelayed(string text)
    {
        // Null or empty text announces nothing and does not wait.
        if (string.IsNullOrEmpty(text)) return;
        // A 450 ms pause before speaking keeps the result from being cut off by the list's own
        // focus announcement.
        await Task.Delay(450);
        MainWindow.Announce(text);
    }

    /// <summary>
    /// A missing property or a non-number value gives the default.
    /// </summary>
    private static int GetInt(JsonElement el, string p, int def = 0) =>
        el.TryGetProperty(p, out var pr) && pr.ValueKind == JsonValueKind.Number ? pr.GetInt32() : def;

    /// <summary>
    /// Same as GetInt, for 64-bit values such as balances and costs.
    /// </summary>
    private static long GetLong(JsonElement el, string p, long def = 0) =>
        el.TryGetProperty(p, out var pr) && pr.ValueKind == JsonValueKind.Number ? pr.GetInt64() : def;

    private static List<UpgradeOption> ParseUpgrades(JsonElement land)
    {
        // Reads the land's "upgrades" array. A missing array, or entries without "to", give no
        // options.
        var ups = new List<UpgradeOption>();
        if (land.TryGetProperty("upgrades", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var up in arr.EnumerateArray())
            {
                var to = GetStr(up, "to");
                if (to.Length > 0)
                    ups.Add(new UpgradeOption { To = to, Name = GetStr(up, "name", to), Cost = GetLong(up, "cost") });
            }
        return ups;
    }

    /// <summary>
    /// Only string values count. A number or null under the name gives the default, so {"name": 5}
    /// returns def.
    /// </summary>
    private static string GetStr(JsonElement el, string p, string def = "") =>
        el.TryGetProperty(p, out var pr) && pr.ValueKind == JsonValueKind.String ? (pr.GetString() ?? def) : def;
}
