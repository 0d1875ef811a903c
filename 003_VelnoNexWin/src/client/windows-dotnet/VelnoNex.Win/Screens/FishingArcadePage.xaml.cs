/*
 * Runs a fishing arcade screen as a WPF page backed by two server calls, one for status (balance,
 * shot tiers, paytable) and one to fire a shot. On load the status call fills the shared fields,
 * then every screen state (main menu, paytable, result) is rebuilt as a list of Item rows and
 * pushed to ArcadeList. Enter runs the selected row's Kind through ExecuteAsync, while Backspace
 * steps back or leaves the page. The _busy flag stops a second shot while one is in flight, and
 * Nav handles leaving the page.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>
/// 模拟捕鱼机：选炮台价目档(豆/炮)，开炮后按命中鱼种倍率 × 炮台价目结算。
/// 复用冲浪豆余额；Enter 确认，Backspace 返回/退出。
/// </summary>
public partial class FishingArcadePage : Page
{
    /// <summary>
    /// One list row; an empty Kind marks a display-only row that ExecuteAsync ignores, and ToString
    /// returns Name.
    /// </summary>
    public sealed class Item { public string Name { get; set; } = ""; public string Kind { get; set; } = ""; public override string ToString() => Name; }

    /// <summary>
    /// Mirror of the rows currently shown; FocusFirst checks it to skip focusing an empty list.
    /// </summary>
    private readonly List<Item> _items = new();
    private bool _busy;
    private int _balance;
    private readonly List<int> _tiers = new();          // 击鱼价目（每炮豆）
    /// <summary>
    /// Zero means no tier chosen yet, and FireAsync refuses to fire while it is zero or below.
    /// </summary>
    private int _tier;                                  // 当前选中档
    private readonly List<PtEntry> _paytable = new();   // 鱼种 → 倍率赔付表
    /// <summary>视图：main=击鱼机选单，paytable=赔率表，result=结算。</summary>
    private string _view = "main";
    /// <summary>上一局结算文案。</summary>
    private string _result = "";

    private sealed class PtEntry { public string Fish = ""; public int Mult; }

    public FishingArcadePage()
    {
        InitializeComponent();
        // Status loads each time the page raises Loaded, not in the constructor.
        Loaded += async (_, _) => await LoadStatusAsync();
    }

    /// <summary>读余额 + 价目 + 鱼种赔付表（进入时加载）。</summary>
    private async System.Threading.Tasks.Task LoadStatusAsync()
    {
        try
        {
            var st = await ApiClient.Call("fishing_arcade_status", new { game_name = SessionState.GameName });
            // Passing the current balance as the default keeps the old value when the response
            // lacks a numeric balance.
            _balance = GetInt(st, "balance", _balance);
            _tiers.Clear();
            // Entries that are not numbers or do not fit in an int are skipped silently.
            if (st.TryGetProperty("shot_tiers", out var t) && t.ValueKind == JsonValueKind.Array)
                foreach (var v in t.EnumerateArray())
                    if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var x)) _tiers.Add(x);
            _paytable.Clear();
            if (st.TryGetProperty("paytable", out var pt) && pt.ValueKind == JsonValueKind.Array)
                foreach (var e in pt.EnumerateArray())
                {
                    var fish = GetStr(e, "fish");
                    var mult = GetInt(e, "mult");
                    // Entries without a fish name are dropped; a missing mult becomes 0.
                    if (fish.Length > 0) _paytable.Add(new PtEntry { Fish = fish, Mult = mult });
                }
            // The first tier is picked only when none is selected yet, so a reload keeps the
            // player's choice.
            if (_tier == 0 && _tiers.Count > 0) _tier = _tiers[0];
        }
        catch (ApiException) { }
        ShowMain();
        FocusFirst();
    }

    private async System.Threading.Tasks.Task RefreshBalanceAsync()
    {
        try
        {
            var st = await ApiClient.Call("fishing_arcade_status", new { game_name = SessionState.GameName });
            _balance = GetInt(st, "balance", _balance);
        }
        catch (ApiException) { }
    }

    #region 菜单渲染

    private void ShowMain()
    {
        _view = "main";
        var l = new List<Item>();
        // The multiplier shown is the tier divided by 10 in integer division, so tier 50 shows 5 倍
        // and tier 5 shows 0 倍.
        l.Add(new Item { Name = "已选炮台 " + CnText.Num(_tier / 10) + " 倍 · 每炮 " + CnText.Num(_tier) + " 豆 · 冲浪豆 " + CnText.Num(_balance) });
        foreach (var t in _tiers)
            l.Add(new Item { Name = "炮台" + CnText.Num(t / 10) + "倍：每炮 " + CnText.Num(t) + " 豆" + (t == _tier ? "（已选）" : ""), Kind = "tier_" + t });
        l.Add(new Item { Name = "开炮", Kind = "fire" });
        l.Add(new Item { Name = "冲浪豆 " + CnText.Num(_balance) });
        l.Add(new Item { Name = "赔率表", Kind = "paytable" });
        l.Add(new Item { Name = "退出", Kind = "back" });
        SetList(l);
    }

    private void ShowPaytable()
    {
        _view = "paytable";
        var l = new List<Item>();
        foreach (var e in _paytable) l.Add(new Item { Name = $"{e.Fish}：{CnText.Num(e.Mult)}倍" });
        l.Add(new Item { Name = "命中鱼按 倍率 × 炮台 结算，返奖约 95%" });
        l.Add(new Item { Name = "返回选择", Kind = "main" });
        SetList(l);
    }

    private void ShowResult(string msg)
    {
        _view = "result";
        var l = new List<Item>();
        l.Add(new Item { Name = msg });
        l.Add(new Item { Name = "冲浪豆 " + CnText.Num(_balance) });
        l.Add(new Item { Name = "再来一炮", Kind = "again" });
        l.Add(new Item { Name = "退出", Kind = "back" });
        SetList(l);
    }
    #endregion

    #region 手柄键盘
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Tab is swallowed so focus cannot leave the list.
            case Key.Tab: e.Handled = true; break;
            case Key.Enter:
                // The task is not awaited, so key handling returns at once and _busy guards
                // overlapping shots.
                if (ArcadeList.SelectedItem is Item it) { e.Handled = true; _ = ExecuteAsync(it); }
                break;
            case Key.Back:
                e.Handled = true;
                HandleBack();
                break;
        }
    }

    /// <summary>赔率表 → 返回击鱼选单；其他 → 退出机台。</summary>
    private void HandleBack()
    {
        if (_view == "paytable") { ShowMain(); FocusFirst(); return; }
        Nav.GoBack();
    }

    private async System.Threading.Tasks.Task ExecuteAsync(Item it)
    {
        // Ignores input while a shot is in flight and ignores display-only rows.
        if (_busy || string.IsNullOrEmpty(it.Kind)) return;
        var k = it.Kind;
        if (k.StartsWith("tier_"))
        {
            // If the suffix does not parse, the old tier stays, but the menu still redraws.
            if (int.TryParse(k.Substring("tier_".Length), out var t)) _tier = t;
            ShowMain(); FocusFirst(); return;
        }
        if (k == "fire") { await FireAsync(); return; }
        if (k == "paytable") { ShowPaytable(); FocusFirst(); return; }
        if (k == "main") { ShowMain(); FocusFirst(); return; }
        // "Play again" only returns to the menu; it does not fire by itself.
        if (k == "again") { ShowMain(); FocusFirst(); return; }
        if (k == "back") { Nav.GoBack(); return; }
    }

    /// <summary>开炮：先播开炮音效并等待动画，再请求服务端结算并播报结果。</summary>
    private async System.Threading.Tasks.Task FireAsync()
    {
        if (_busy || _tier <= 0) return;
        // _busy 包住「音效 + 等待 + API」整链，否则期间的确认键会再发一炮。
        _busy = true;
        try
        {
            Sound.PlaySfx("eff_fish_fire");                    // 开炮音效
            SetLive("正在开炮…");                               // 回显「正在开炮」
            await System.Threading.Tasks.Task.Delay(650);        // 约 0.65s 开炮动画
            var st = await ApiClient.Call("fishing_arcade_fire", new { game_name = SessionState.GameName, tier = _tier });
            _balance = GetInt(st, "balance", _balance);
            var fish = GetStr(st, "fish", "空炮");
            var fkey = GetStr(st, "fkey", "");
            var win = GetInt(st, "win");
            var net = GetInt(st, "net");
            // A win shows the win amount; otherwise the loss shown is -net, so with tier 10, win 0
            // and net -10 the text reads "输 10".
            _result = win > 0 ? "开炮！" + fish + "！赢 " + CnText.Num(win) + " 冲浪豆" : "开炮！" + fish + "，输 " + CnText.Num(-net) + " 冲浪豆";
            ShowResult(_result); FocusFirst();
            SetLive(_result);
            // 命中：捕获音效后播鱼种语音；落空：落空音效后播落空语音。
            if (win > 0) Sound.PlaySfxThenVoices("eff_fish_catch", new[] { "fish_" + fkey });
            else Sound.PlaySfxThenVoices("eff_fish_miss", new[] { "fish_miss" });
        }
        catch (ApiException ex)
        {
            Sound.PlaySfx("eff_farm_err");
            // The balance is refetched after a failure because the server-side result of the shot
            // is unknown.
            SetLive(ex.Message); await RefreshBalanceAsync(); ShowMain(); FocusFirst();
        }
        finally
        {
            // Cleared on success and on failure alike, so the page never stays locked.
            _busy = false;
        }
    }
    #endregion

    #region 列表工具
    private void SetList(List<Item> target)
    {
        _items.Clear(); _items.AddRange(target);
        ArcadeList.ApplyRows(target, "default");
    }

    private void FocusFirst()
    {
        if (_items.Count == 0) return;
        try { ArcadeList.SelectedIndex = 0; ArcadeList.UpdateLayout(); } catch { }
        // Runs at ApplicationIdle and polls up to 20 times with 30 ms sleeps on the UI thread,
        // about 600 ms at most, until the first row's container exists.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            for (int i = 0; i < 20; i++)
            {
                if (ArcadeList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem c) { c.Focus(); return; }
                System.Threading.Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>刷新底部回显行（先清空再赋值，强制重绘）。</summary>
    private void SetLive(string msg)
    {
        // Errors from the text block are ignored.
        try { LiveMsg.Text = ""; LiveMsg.Text = msg; } catch { }
    }
    #endregion

    #region JSON 取值
    /// <summary>
    /// Falls back to the default when the property is missing, not a number, or outside the long
    /// range.
    /// </summary>
    private static long GetLong(JsonElement el, string p, long def = 0)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x) ? x : def;
    private static int GetInt(JsonElement el, string p, int def = 0)
    {
        var l = GetLong(el, p, def);
        // Values above int.MaxValue are clamped to it rather than wrapping.
        return l > int.MaxValue ? int.MaxValue : (int)l;
    }
    /// <summary>
    /// A missing, non-string or null value yields the default.
    /// </summary>
    private static string GetStr(JsonElement el, string p, string def = "")
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? def) : def;
    #endregion
}
