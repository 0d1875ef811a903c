/*
 * Runs a list-based fishing-net betting page: once loaded it asks the status endpoint for balance,
 * bet tiers, paytable and text templates, then builds the main rows. Every row carries a Kind
 * string, and ExecuteAsync dispatches on it when Enter is pressed. Each view switch rebuilds the
 * whole list through SetList and moves focus back to the first row. A cast plays a sound, waits,
 * calls the cast endpoint, updates the balance, shows the result line and queues catch or miss
 * audio. Row labels come from templates in _tx, with built-in defaults when a key is missing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace VelnoNex.Win;

/// <summary>
/// 撒网捕鱼页 —— fishing_net_* 接口。
///
///   fishing_net_status {game}                     -> balance, bet_tiers[], paytable[], texts{...}
///   fishing_net_cast   {game, bet}                -> net, win, balance, msg, result, fkeys[], texts{...}
///
/// 下注档由服务端下发（默认取第一个、页内可选择）；
/// result 是本次撒网结算整句，由服务端拼好；
/// texts 是服务端文案模板（sel_line/bet/cast/balance/pay_row 等），客户端只代填占位符，
/// 不在客户端硬编码话术。旧版本服务端没这些字段，回退到兜底文案。
/// </summary>
public partial class FishingNetPage : Page
{
    /// <summary>
    /// One list row; ToString returns Name so the list shows the label, and an empty Kind marks a
    /// display-only row that ExecuteAsync ignores.
    /// </summary>
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public override string ToString() => Name;
    }

    /// <summary>
    /// Paytable row parsed from the status response; entries without a fish name are dropped.
    /// </summary>
    private sealed class PtEntry
    {
        public string Fish = "";
        public int Mult;
    }

    private readonly List<Item> _items = new();
    private readonly List<int> _bets = new();
    private readonly List<PtEntry> _paytable = new();

    /// <summary>
    /// Stays set for the whole cast, including the 1050 ms delay, so Enter presses in that window
    /// are dropped by both ExecuteAsync and CastAsync.
    /// </summary>
    private bool _busy;
    private int _balance;
    private int _bet; // 0 表示还没拿到档位
    private string _view = "main"; // main / paytable / result
    private string _result = "";

    // 服务端下发的 texts 模板
    private readonly Dictionary<string, string> _tx = new();

    public FishingNetPage()
    {
        InitializeComponent();
        // Rows are built only after the status call returns or fails, so the list is empty until
        // then.
        Loaded += async (_, _) => await LoadStatusAsync();
    }

    // ---------------- 数据：状态 ----------------
    private async System.Threading.Tasks.Task LoadStatusAsync()
    {
        try
        {
            var r = await ApiClient.Call("fishing_net_status",
                new { game = SessionState.GameName }, 15, true);
            // Balance keeps its previous value when the field is missing or not a number.
            _balance = GetInt(r, "balance", _balance);

            // Templates merge into _tx rather than replacing it, so keys from earlier responses
            // stay until overwritten.
            TextsFrom(r);

            // 下注档位
            _bets.Clear();
            // Non-integer tier entries are skipped; with no tiers _bet stays 0 and CastAsync
            // returns without doing anything.
            if (r.TryGetProperty("bet_tiers", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var v in arr.EnumerateArray())
                    if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var b)) _bets.Add(b);

            // 赔率表
            _paytable.Clear();
            if (r.TryGetProperty("paytable", out var pt) && pt.ValueKind == JsonValueKind.Array)
                foreach (var p in pt.EnumerateArray())
                {
                    var fish = GetStr(p, "fish");
                    var mult = GetInt(p, "mult");
                    if (fish.Length > 0) _paytable.Add(new PtEntry { Fish = fish, Mult = mult });
                }

            // A bet that is already chosen is kept if this runs again.
            if (_bet == 0 && _bets.Count > 0) _bet = _bets[0]; // 服务端档位第一个优先
        }
        catch (ApiException) { /* 保留默认：进页时不应被拉状态打断 */ }
        // Reached after a caught failure too, so the main rows still appear with default texts and
        // the old values.
        ShowMain();
        FocusFirst();
    }

    /// <summary>
    /// Re-reads only the balance; it is used after a failed cast so the shown balance matches the
    /// server.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshBalanceAsync()
    {
        try
        {
            var r = await ApiClient.Call("fishing_net_status",
                new { game = SessionState.GameName }, 15, true);
            _balance = GetInt(r, "balance", _balance);
        }
        catch (ApiException) { }
    }

    /// <summary>
    /// Non-string values are ignored; a null string is stored as empty, which T treats as missing.
    /// </summary>
    private void TextsFrom(JsonElement data)
    {
        if (!data.TryGetProperty("texts", out var t) || t.ValueKind != JsonValueKind.Object) return;
        foreach (var p in t.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.String) _tx[p.Name] = p.Value.GetString() ?? "";
    }

    /// <summary>
    /// Returns the template for key, or dft when the key is absent or empty.
    /// </summary>
    private string T(string key, string dft) => _tx.TryGetValue(key, out var s) && s.Length > 0 ? s : dft;
    /// <summary>
    /// Fills "{}" placeholders left to right, e.g. "{}：{}倍" with "A","3" gives "A：3倍"; surplus args
    /// are dropped and unfilled placeholders stay.
    /// </summary>
    private static string Fmt(string tpl, params string[] args)
    {
        foreach (var a in args)
        {
            var i = tpl.IndexOf("{}", StringComparison.Ordinal);
            if (i < 0) break;
            tpl = tpl.Remove(i, 2).Insert(i, a ?? "");
        }
        return tpl;
    }

    // ---------------- 画面 ----------------
    private void ShowMain()
    {
        _view = "main";
        var target = new List<Item>();
        // Header row has no Kind, so it is display-only.
        target.Add(new Item { Name = Fmt(T("sel_line", "已选下注 {} 豆 · 冲浪豆 {}"), CnText.Num(_bet), CnText.Num(_balance)) });
        foreach (var b in _bets)
            target.Add(new Item { Name = Fmt(T("bet", "下注 {} 豆"), CnText.Num(b)) + (b == _bet ? T("selected", "（已选）") : ""), Kind = $"bet_{b}" });
        target.Add(new Item { Name = T("cast", "撒网"), Kind = "cast" });
        target.Add(new Item { Name = Fmt(T("balance", "冲浪豆 {}"), CnText.Num(_balance)) });
        target.Add(new Item { Name = T("paytable", "赔率表"), Kind = "paytable" });
        target.Add(new Item { Name = T("back", "退出"), Kind = "back" });
        SetList(target);
    }

    private void ShowPaytable()
    {
        _view = "paytable";
        var target = new List<Item>();
        foreach (var p in _paytable)
            target.Add(new Item { Name = Fmt(T("pay_row", "{}：{}倍"), p.Fish, CnText.Num(p.Mult)) });
        target.Add(new Item { Name = T("pay_note", "撒网随机出 1~3 条鱼，按 总倍数 × 下注 结算，返奖约 95%") });
        target.Add(new Item { Name = T("main_back", "返回选择"), Kind = "main" });
        SetList(target);
    }

    private void ShowResult(string msg)
    {
        _view = "result";
        var target = new List<Item>();
        target.Add(new Item { Name = msg });
        target.Add(new Item { Name = Fmt(T("balance", "冲浪豆 {}"), CnText.Num(_balance)) });
        target.Add(new Item { Name = T("again", "再撒一网"), Kind = "again" });
        target.Add(new Item { Name = T("back", "退出"), Kind = "back" });
        SetList(target);
    }

    // ---------------- 输入 ----------------
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab is swallowed so focus cannot leave the list.
        if (e.Key == Key.Tab) { e.Handled = true; return; }
        if (e.Key == Key.Enter)
        {
            if (NetList.SelectedItem is Item it) { e.Handled = true; _ = ExecuteAsync(it); }
        }
        else if (e.Key == Key.Back)
        {
            e.Handled = true;
            // From the paytable Backspace returns to the main rows; from main or result it leaves
            // the page.
            HandleBack();
        }
    }

    private void HandleBack()
    {
        if (_view == "paytable") { ShowMain(); FocusFirst(); }
        else Nav.GoBack();
    }

    private async System.Threading.Tasks.Task ExecuteAsync(Item it)
    {
        if (_busy || string.IsNullOrEmpty(it.Kind)) return;
        var kind = it.Kind;

        if (kind.StartsWith("bet_"))
        {
            // kind[4..] strips "bet_"; if parsing fails _bet is unchanged but the list is still
            // redrawn.
            if (int.TryParse(kind[4..], out var b)) _bet = b;
            ShowMain(); FocusFirst();
            return;
        }
        if (kind == "cast") { await CastAsync(); return; }
        if (kind == "paytable") { ShowPaytable(); FocusFirst(); return; }
        if (kind == "main") { ShowMain(); FocusFirst(); return; }
        // Only returns to the main rows; a new cast still needs the cast row.
        if (kind == "again") { ShowMain(); FocusFirst(); return; }
        if (kind == "back") Nav.GoBack();
    }

    // ---------------- 撒网 ----------------
    private async System.Threading.Tasks.Task CastAsync()
    {
        if (_busy || _bet <= 0) return;
        _busy = true;
        try
        {
            // 撒网音先播、稍等再结算，结算后出 结果 + 口播
            Sound.PlaySfx("eff_fish_net");
            SetLive(T("live_cast", "正在撒网…"));
            // Gives the cast sound time to play before the request is sent.
            await System.Threading.Tasks.Task.Delay(1050);

            var r = await ApiClient.Call("fishing_net_cast",
                new { game = SessionState.GameName, bet = _bet }, 15, true);

            _balance = GetInt(r, "balance", _balance);
            var msg = GetStr(r, "msg", "网里空空如也");   // 旧版本兜底
            var win = GetInt(r, "win");
            var net = GetInt(r, "net");

            // The cast response may carry updated templates too.
            TextsFrom(r);
            var fresh = GetStr(r, "result", "");
            // An empty or missing result falls back to a fixed notice instead of an empty row.
            _result = fresh.Length > 0 ? fresh : "服务端版本太旧（没给结果文案）";
            ShowResult(_result); FocusFirst();

            // 中鱼与否只差口播素材
            SetLive(_result);
            // win decides the audio: each non-empty string in fkeys becomes a voice key, e.g. "x"
            // becomes "fish_x", played after the catch sound.
            if (win > 0)
            {
                var extra = new List<string>();
                if (r.TryGetProperty("fkeys", out var fks) && fks.ValueKind == JsonValueKind.Array)
                    foreach (var fk in fks.EnumerateArray())
                    {
                        var v = fk.ValueKind == JsonValueKind.String ? fk.GetString() ?? "" : "";
                        if (v.Length > 0) extra.Add("fish_" + v);
                    }
                // 先播中鱼音效，再逐条播 fish_xxx
                Sound.PlaySfxThenVoices("eff_fish_catch", extra);
            }
            else
            {
                Sound.PlaySfxThenVoices("eff_fish_miss", new[] { "fish_miss" });
            }
        }
        catch (ApiException ex)
        {
            // On an API error the message is announced, the balance re-fetched and the main rows
            // shown so the player can retry.
            Sound.PlaySfx("eff_farm_err");
            SetLive(ex.Message); // 失败原因直接播报
            await RefreshBalanceAsync();
            ShowMain(); FocusFirst();
        }
        finally { _busy = false; }
    }

    // ---------------- 工具 ----------------
    private void SetList(List<Item> target)
    {
        // _items mirrors the current rows so FocusFirst can tell whether there is anything to
        // focus.
        _items.Clear(); _items.AddRange(target);
        NetList.ApplyRows(target, "default");
    }

    private void FocusFirst()
    {
        // Selects row 0, then at idle priority polls up to 20 times, 30 ms apart, for its
        // container and focuses it; after about 600 ms it gives up silently.
        if (_items.Count == 0) return;
        try { NetList.SelectedIndex = 0; NetList.UpdateLayout(); } catch { }
        Dispatcher.BeginInvoke(() =>
        {
            for (var i = 0; i < 20; i++)
                if (NetList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem c) { c.Focus(); return; }
                else System.Threading.Thread.Sleep(30);
        }, DispatcherPriority.ApplicationIdle);
    }
    private void SetLive(string msg)
    {
        // Clearing first makes the text change even when msg equals the current text.
        try { LiveMsg.Text = ""; LiveMsg.Text = msg; } catch { }
    }

    /// <summary>
    /// Returns def when the property is missing, not a number, or does not fit in a long.
    /// </summary>
    private static long GetLong(JsonElement el, string p, long def = 0) =>
        el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x)
            ? x : def;
    private static int GetInt(JsonElement el, string p, int def = 0)
    {
        var x = GetLong(el, p, def);
        // Clamps values above int.MaxValue, e.g. 3000000000 becomes 2147483647.
        return x > int.MaxValue ? int.MaxValue : (int)x;
    }
    /// <summary>
    /// Returns def when the property is missing or not a string.
    /// </summary>
    private static string GetStr(JsonElement el, string p, string def = "") =>
        el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? def : def;
}
