/*
 * A keyboard-driven casual fishing page. It loads spots, baits, balance and spoken-text overrides
 * from the fishing_casual_status call, then draws each screen (main selection, tension round,
 * result, help) as a flat list of Item rows, and each row's Kind string decides what Enter does. A
 * cast posts the chosen spot and bait; while the response phase is tension, each pull posts an
 * action, until a non-tension phase brings the result message. The _busy flag makes a second Enter
 * during a cast or pull request do nothing, and every response refreshes _balance. Display text
 * goes through T, so any key present in _tx replaces the built-in Chinese default.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>
/// 休闲垂钓：语音播报台词可由服务端 texts 配置，由 _tx 字典提供。
/// </summary>
public partial class FishingCasualPage : Page
{
    /// <summary>
    /// Mirrors the rows last passed to SetList; FocusFirst reads its count to decide whether there
    /// is anything to focus.
    /// </summary>
    private readonly List<Item> _items = new();
    private readonly List<Spot> _spots = new();
    private readonly List<Bait> _baits = new();
    /// <summary>
    /// Set only by CastAsync and PullAsync for the length of one request, so repeated Enter presses
    /// during the delay and the API await are dropped.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// HandleBack checks this for the help screen, and ExecuteAsync resets it to main before
    /// redrawing after a result.
    /// </summary>
    private string _view = "main";   // main / tension / result / help
    /// <summary>
    /// These hold keys, not names: they are sent as spot_type and bait_type on cast and matched
    /// against Spot.Key and Bait.Key for display.
    /// </summary>
    private string _spot = "pond";   // 当前选中钓点
    private string _bait = "worm"; // 当前选中鱼饵

    // 拉力赛状态
    private string _fish = "";
    /// <summary>
    /// Every read passes the current value as the default, so a response without a numeric balance
    /// keeps the last known one.
    /// </summary>
    private int _balance;
    /// <summary>
    /// ShowTension displays _rounds plus one, so a round count of 0 is shown as round 1.
    /// </summary>
    private int _tension;
    private int _rounds;

    // 服务端下发的全部播报台词 key→台词，初始为空
    private readonly Dictionary<string, string> _tx = new();

    public FishingCasualPage()
    {
        InitializeComponent();
        // Status is fetched once the page has loaded, and the main list is drawn only after that
        // call returns or fails.
        Loaded += async (_, _) => await LoadStatusAsync();
    }

    /// <summary>
    /// Row model for the list: Name is the shown text, and ToString returns it. Kind is the action
    /// tag, and an empty Kind makes the row do nothing in ExecuteAsync.
    /// </summary>
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public override string ToString() => Name;
    }

    private async Task LoadStatusAsync()
    {
        try
        {
            // An ApiException is swallowed, so the main list is still drawn with whatever spots,
            // baits and balance are already held, which are empty on first load.
            var d = await ApiClient.Call("fishing_casual_status", new { game_name = SessionState.GameName });
            TextsFrom(d);
            _balance = GetInt(d, "balance", _balance);
            ParseSpots(d);
            ParseBaits(d);
        }
        catch (ApiException) { }
        ShowMain();
        FocusFirst();
    }

    /// <summary>
    /// Used after a failed cast or pull to re-read the balance and texts; unlike LoadStatusAsync it
    /// leaves spots and baits untouched, and it ignores a second failure.
    /// </summary>
    private async Task RefreshBalanceAsync()
    {
        try
        {
            var d = await ApiClient.Call("fishing_casual_status", new { game_name = SessionState.GameName });
            TextsFrom(d);
            _balance = GetInt(d, "balance", _balance);
        }
        catch (ApiException) { }
    }

    private void ParseSpots(System.Text.Json.JsonElement data)
    {
        _spots.Clear();
        // A missing or non-array spots field leaves the list empty after the Clear, so the main
        // screen then shows only headings and action rows.
        if (!data.TryGetProperty("spots", out var v) || v.ValueKind != System.Text.Json.JsonValueKind.Array) return;
        foreach (var s in v.EnumerateArray())
        {
            var key = GetStr(s, "key", "");
            var name = GetStr(s, "name", "");
            // Entries without a key are skipped; a missing ticket becomes 0.
            if (key != "") _spots.Add(new Spot { Key = key, Name = name, Ticket = GetInt(s, "ticket") });
        }
    }

    private void ParseBaits(System.Text.Json.JsonElement data)
    {
        _baits.Clear();
        if (!data.TryGetProperty("baits", out var v) || v.ValueKind != System.Text.Json.JsonValueKind.Array) return;
        foreach (var b in v.EnumerateArray())
        {
            var key = GetStr(b, "key", "");
            if (key != "") _baits.Add(new Bait { Key = key, Name = GetStr(b, "name", ""), Note = GetStr(b, "note", "") });
        }
    }

    private void TextsFrom(System.Text.Json.JsonElement data)
    {
        // Texts are merged, not replaced: keys already in _tx stay unless this response overrides
        // them, and non-string values are ignored.
        if (!data.TryGetProperty("texts", out var v) || v.ValueKind != System.Text.Json.JsonValueKind.Object) return;
        foreach (var p in v.EnumerateObject())
        {
            if (p.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                _tx[p.Name] = p.Value.GetString() ?? "";
        }
    }

    /// <summary>
    /// An override is used only when it is non-empty; for example, texts {"back": ""} still shows
    /// the default 退出.
    /// </summary>
    private string T(string key, string dft) => _tx.TryGetValue(key, out var v) && v.Length > 0 ? v : dft;

    /// <summary>
    /// Fills each {} placeholder left to right with the next argument. Extra arguments are dropped
    /// once no placeholder is left, and unfilled placeholders stay as literal text: Fmt("{}：{}",
    /// "A") gives "A：{}".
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

    // ===== 视图 =====

    private void ShowMain()
    {
        _view = "main";
        var items = new List<Item>();
        // If _spot matches no loaded spot, for example before spots arrive, the name is empty and
        // the ticket shown is 0.
        var sName = SpotName(_spot);
        var bName = BaitName(_bait);
        var ticket = SpotTicket(_spot);
        items.Add(new Item { Name = Fmt(T("sel_line", "已选钓点 {} · 鱼饵 {} · 冲浪豆 {}"), sName, bName, CnText.Num(_balance)) });
        items.Add(new Item { Name = T("spots_head", "钓点") });
        foreach (var s in _spots)
        {
            // Each spot row's Kind is spot_ plus its key, which ExecuteAsync strips to set _spot;
            // the selected suffix marks the current choice.
            items.Add(new Item
            {
                Name = Fmt(T("spot", "{}：门票 {} 豆"), s.Name, CnText.Num(s.Ticket)) + (s.Key == _spot ? T("selected", "（已选）") : ""),
                Kind = "spot_" + s.Key,
            });
        }
        items.Add(new Item { Name = T("baits_head", "鱼饵") });
        foreach (var b in _baits)
        {
            items.Add(new Item
            {
                Name = Fmt(T("bait", "{}：{}"), b.Name, b.Note) + (b.Key == _bait ? T("selected", "（已选）") : ""),
                Kind = "bait_" + b.Key,
            });
        }
        // The cast row shows the ticket of the spot currently selected, which is the spot
        // CastAsync sends.
        items.Add(new Item { Name = Fmt(T("cast", "甩竿 · 扣 {} 门票 {} 豆"), sName, CnText.Num(ticket)), Kind = "cast" });
        items.Add(new Item { Name = T("help", "玩法说明"), Kind = "help" });
        items.Add(new Item { Name = T("back", "退出"), Kind = "back" });
        SetList(items);
    }

    private void ShowTension()
    {
        _view = "tension";
        // Only the pull rows carry a Kind. The part after pull_ is the action string sent to the
        // API and matched by PullAsync to pick a sound, so those Chinese suffixes must match both.
        var items = new List<Item>
        {
            new() { Name = Fmt(T("tension_line", "钓上 {} 啦！第 {} 轮拉力 {}，保持四到七"), _fish, CnText.Num(_rounds + 1), CnText.Num(_tension)) },
            new() { Name = T("pull_up", "收线（拉力加二）"), Kind = "pull_收线" },
            new() { Name = T("pull_down", "放线（拉力减一）"), Kind = "pull_放线" },
            new() { Name = T("pull_hold", "僵持（拉力不变）"), Kind = "pull_僵持" },
            new() { Name = Fmt(T("balance", "冲浪豆 {}"), CnText.Num(_balance)) },
        };
        SetList(items);
    }

    private void ShowResult(string msg)
    {
        _view = "result";
        // Again returns to the main selection with the same spot and bait still chosen.
        var items = new List<Item>
        {
            new() { Name = msg },
            new() { Name = Fmt(T("balance", "冲浪豆 {}"), CnText.Num(_balance)) },
            new() { Name = T("again", "再来一局"), Kind = "again" },
            new() { Name = T("back", "退出"), Kind = "back" },
        };
        SetList(items);
    }

    private void ShowHelp()
    {
        _view = "help";
        var items = new List<Item>
        {
            new() { Name = T("help_1", "选好钓点和鱼饵后按甩竿，甩竿扣除该钓点门票。") },
            new() { Name = T("help_2", "有鱼咬钩后开始拉力赛，收线拉力加二、放线减一、僵持不变。") },
            new() { Name = T("help_3", "把拉力保持在四到七之间，三轮后把鱼钓上来。") },
            new() { Name = T("help_4", "钓点越好钓到的鱼越大，赢的冲浪豆越多。") },
            new() { Name = T("help_5", "拉力太高鱼线会崩断，太低鱼会挣脱跑掉。") },
            new() { Name = Fmt(T("balance", "冲浪豆 {}"), CnText.Num(_balance)) },
            new() { Name = T("main_back", "返回选择"), Kind = "main" },
        };
        SetList(items);
    }

    // ===== 交互 =====

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab is swallowed; Enter is handled only when a row is selected, and Backspace always
        // goes to HandleBack.
        if (e.Key == Key.Tab) { e.Handled = true; return; }
        if (e.Key == Key.Enter)
        {
            // ExecuteAsync is started without awaiting it; the _busy checks keep a second request
            // from starting while one is running.
            if (FishList.SelectedItem is Item it) { e.Handled = true; _ = ExecuteAsync(it); return; }
        }
        else if (e.Key == Key.Back) { e.Handled = true; HandleBack(); }
    }

    private void HandleBack()
    {
        // From help, back returns to the main screen; from every other view it leaves the page,
        // including during a tension round.
        if (_view == "help") { ShowMain(); FocusFirst(); return; }
        Nav.GoBack();
    }

    private async Task ExecuteAsync(Item it)
    {
        // While a request runs, even spot and bait selection rows are ignored.
        if (_busy) return;
        var kind = it.Kind;
        if (string.IsNullOrEmpty(kind)) return;
        // The key is the Kind suffix, so spot_pond sets _spot to pond. The main list is rebuilt so
        // the selected marker moves, and focus returns to the first row.
        if (kind.StartsWith("spot_")) { _spot = kind["spot_".Length..]; ShowMain(); FocusFirst(); }
        else if (kind.StartsWith("bait_")) { _bait = kind["bait_".Length..]; ShowMain(); FocusFirst(); }
        else if (kind == "cast") { await CastAsync(); }
        else if (kind == "help") { ShowHelp(); FocusFirst(); }
        else if (kind == "main") { ShowMain(); FocusFirst(); }
        else if (kind == "again") { _view = "main"; ShowMain(); FocusFirst(); }
        else if (kind == "back") { Nav.GoBack(); }
        else if (kind.StartsWith("pull_")) { await PullAsync(kind["pull_".Length..]); }
    }

    // ===== 游戏流程 =====

    private async Task CastAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            Sound.PlaySfx("eff_fish_splash");
            SetLive(T("live_cast", "正在甩竿…"));
            // The pause lets the splash effect play before the request is sent.
            await Task.Delay(900);
            var d = await ApiClient.Call("fishing_casual_cast",
                new { game_name = SessionState.GameName, spot_type = _spot, bait_type = _bait });
            _balance = GetInt(d, "balance", _balance);
            // Any phase other than tension is treated as a finished cast with no bite.
            if (GetStr(d, "phase") == "tension")
            {
                _fish = GetStr(d, "fish");
                var fkey = GetStr(d, "fkey");
                // Tension falls back to 5 and rounds to 0 when the response omits them.
                _tension = GetInt(d, "tension", 5);
                _rounds = GetInt(d, "rounds");
                ShowTension();
                FocusFirst();
                // Plays the bite voice, then fish_ plus the response fkey; an empty fkey gives the
                // bare fish_ id.
                Sound.PlaySfxThenVoices("eff_fish_bite", new[] { "fish_bite", "fish_" + fkey });
            }
            else
            {
                var msg = GetStr(d, "msg", "等了很久，没鱼上钩，损失门票");
                ShowResult(msg);
                FocusFirst();
                SetLive(msg);
                Sound.PlaySfxThenVoices("eff_fish_miss", new[] { "fish_none" });
            }
        }
        catch (ApiException ex)
        {
            // On an API error the status is fetched again for the balance, and the main screen is
            // shown.
            Sound.PlaySfx("eff_farm_err");
            SetLive(ex.Message);
            await RefreshBalanceAsync();
            ShowMain();
            FocusFirst();
        }
        finally { _busy = false; }
    }

    private async Task PullAsync(string action)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // 拉力动作：收线/放线/僵持各一条音效。
            Sound.PlaySfx(action switch
            {
                "收线" => "eff_fish_reel",
                "放线" => "eff_fish_release",
                _ => "eff_fish_hold",
            });
            // Gives the reel, release or hold effect time to play before the request.
            await Task.Delay(650);
            var d = await ApiClient.Call("fishing_casual_pull",
                new { game_name = SessionState.GameName, action });
            _balance = GetInt(d, "balance", _balance);
            if (GetStr(d, "phase") == "tension")
            {
                // Missing fields keep the previous tension, round count and fish name, whereas
                // CastAsync falls back to fixed defaults.
                _tension = GetInt(d, "tension", _tension);
                _rounds = GetInt(d, "rounds", _rounds);
                _fish = GetStr(d, "fish", _fish);
                ShowTension();
                FocusFirst();
            }
            else
            {
                var msg = GetStr(d, "msg", "垂钓结束");
                var fkey = GetStr(d, "fkey");
                // The ok flag counts JSON true or any nonzero integer as a catch.
                var ok = GetBool(d, "ok", false);
                ShowResult(msg);
                FocusFirst();
                SetLive(msg);
                // 钓到 → 收获音效加鱼名播报；崩线 → 断线音效；跑了 → 脱钩音效
                if (ok) Sound.PlaySfxThenVoices("eff_fish_catch", new[] { "fish_" + fkey });
                else
                {
                    // A broken line is detected from the message text, so a loss whose msg has
                    // neither phrase plays the escape sound.
                    var broke = msg.Contains("线崩断") || msg.Contains("线断");
                    Sound.PlaySfxThenVoices(broke ? "eff_fish_break" : "eff_fish_miss", new[] { broke ? "fish_break" : "fish_escape" });
                }
            }
        }
        catch (ApiException ex)
        {
            Sound.PlaySfx("eff_farm_err");
            SetLive(ex.Message);
            await RefreshBalanceAsync();
            ShowMain();
            FocusFirst();
        }
        finally { _busy = false; }
    }

    // ===== 辅助 =====

    private string SpotName(string key) { foreach (var s in _spots) if (s.Key == key) return s.Name; return ""; }
    /// <summary>
    /// These lookups scan by key in order and return an empty name or a 0 ticket when no entry
    /// matches.
    /// </summary>
    private string BaitName(string key) { foreach (var b in _baits) if (b.Key == key) return b.Name; return ""; }
    private int SpotTicket(string key) { foreach (var s in _spots) if (s.Key == key) return s.Ticket; return 0; }

    private void SetList(List<Item> target)
    {
        _items.Clear();
        _items.AddRange(target);
        // The rows are handed to FishList.ApplyRows together with the style name "default".
        FishList.ApplyRows(target, "default");
    }

    private void FocusFirst()
    {
        if (_items.Count == 0) return;
        // Selecting index 0 and forcing a layout pass lets the first row's container be generated;
        // any exception here is ignored.
        try { FishList.SelectedIndex = 0; FishList.UpdateLayout(); } catch { }
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // At idle priority the callback checks up to 20 times, 30 ms apart (about 600 ms in
            // all), for the first row's container, focuses it when found, and otherwise gives up
            // quietly.
            for (var i = 0; i < 20; i++)
            {
                if (FishList.ItemContainerGenerator.ContainerFromIndex(0) is System.Windows.Controls.ListBoxItem li)
                {
                    li.Focus();
                    return;
                }
                Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void SetLive(string msg)
    {
        try
        {
            // 只放当前一句：先清空再写，避免播报排队堆积。
            LiveMsg.Text = "";
            LiveMsg.Text = msg;
        }
        catch { }
    }

    private static long GetLong(System.Text.Json.JsonElement el, string p, long def = 0)
    {
        // Non-numbers, and numbers that do not fit a long, give the default.
        if (!el.TryGetProperty(p, out var v) || v.ValueKind != System.Text.Json.JsonValueKind.Number) return def;
        return v.TryGetInt64(out var n) ? n : def;
    }
    private static int GetInt(System.Text.Json.JsonElement el, string p, int def = 0)
    {
        var n = GetLong(el, p, def);
        // Values above int.MaxValue are clamped, so 3000000000 becomes 2147483647.
        return n > int.MaxValue ? int.MaxValue : (int)n;
    }
    private static bool GetBool(System.Text.Json.JsonElement el, string p, bool def = false)
    {
        if (!el.TryGetProperty(p, out var v)) return def;
        // JSON true or any nonzero integer is true; false, strings, null and zero give false; only
        // a missing property returns def.
        return v.ValueKind == System.Text.Json.JsonValueKind.True
            || (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt64(out var n) && n != 0);
    }
    /// <summary>
    /// A missing property, or any value that is not a string, gives def.
    /// </summary>
    private static string GetStr(System.Text.Json.JsonElement el, string p, string def = "")
        => el.TryGetProperty(p, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? def : def;

    /// <summary>
    /// Ticket is the cost shown on the spot rows and on the cast row.
    /// </summary>
    private sealed class Spot { public string Key = ""; public string Name = ""; public int Ticket; }
    private sealed class Bait { public string Key = ""; public string Name = ""; public string Note = ""; }
}
