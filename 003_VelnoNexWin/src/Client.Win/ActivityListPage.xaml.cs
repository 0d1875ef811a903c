/*
 * Shows a server-supplied list of activities for one category and runs the selected activity when
 * Enter is pressed. Loading calls activity_list, turns its rows into Item objects and rebuilds the
 * list, then restores the previous selection and keyboard focus. ExecuteAsync picks a handler by
 * the item's Kind. Most handlers speak an opening line, wait for a sound, call the server action,
 * speak the result and reload. The _busy and _loading flags stop actions and loads from
 * overlapping, and an item's Act and Params, when present, replace the default action name and
 * arguments.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static VelnoNex.Win.UiKit;
// 通用活动列表页：签到 / 奖励领取 / 福袋 / 互动活动（翻牌-老虎机-抢红包-大转盘-砸蛋-刮刮乐-骰子）。
// 活动行由服务端下发，执行时调用服务端对应的行为。
namespace VelnoNex.Win;

public partial class ActivityListPage : Page
{
    /// <summary>
    /// One list row built from a server "rows" entry. Kind selects the handler in ExecuteAsync, and
    /// "none" marks an inert text row. Act and Params, when non-empty, replace the handler's
    /// default action name and arguments. Can defaults to true, so a row without a "can" field
    /// counts as available.
    /// </summary>
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Key { get; set; } = "";
        public string Act { get; set; } = "";
        public string Params { get; set; } = "";
        public bool Can { get; set; } = true;
        public bool Claimed { get; set; }
        public int Extra { get; set; }
        public int Remaining { get; set; }
        public int Progress { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// Holds one entry parsed from the response's "items" array.
    /// </summary>
    private sealed class Act
    {
        public string Key = "", Title = "", Desc = "";
        public int Reward, Progress, Target;
        public bool Done, Claimed;
        public int Extra { get; set; }
        public int Remaining { get; set; }
    }

    /// <summary>
    /// Rows currently bound to ActList, which lets FocusIndex check an index against the same list.
    /// </summary>
    private readonly List<Item> _items = new();
    /// <summary>
    /// Set while an action runs, so an extra Enter press during a long action is ignored instead of
    /// starting a second server call.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set while a load is in flight. Overlapping load requests are dropped, not queued.
    /// </summary>
    private bool _loading;
    private string _category = "daily_task";
    /// <summary>
    /// Index to reselect after the next rebuild. ExecuteAsync sets it and BuildList consumes it. -1
    /// means none.
    /// </summary>
    private int _restoreIndex = -1;

    public ActivityListPage(string category)
    {
        InitializeComponent();
        // Keeps this page instance alive across navigation, so the same fields and handlers are in
        // place when the user comes back.
        KeepAlive = true;
        // 按分类取活动，默认"每日任务"。
        _category = category.Length > 0 ? category : "daily_task";
        // Both the first Loaded event and every later return to visibility reload, so counts
        // changed on other pages show up here.
        Loaded += async (_, _) => await LoadAsync();
        IsVisibleChanged += (_, _) => { if (IsVisible) _ = LoadAsync(); };
    }

    /// <summary>
    /// Returns at once if a load is already running. A refresh requested during that time is
    /// skipped, not deferred.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        try { await LoadCoreAsync(); }
        finally { _loading = false; }
    }

    private async Task LoadCoreAsync()
    {
        var acts = new List<Act>();
        var summary = "";
        try
        {
            // Sends the session's game name and this page's category, with a 15-second timeout.
            var r = await ApiClient.Call("activity_list",
                new { gameName = SessionState.GameName, category = _category }, 15);
            if (r.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var i in items.EnumerateArray())
                    acts.Add(new Act
                    {
                        Key = Str(i, "key"), Title = Str(i, "title"), Desc = Str(i, "desc"),
                        Reward = IntOr(i, "reward"), Progress = IntOr(i, "progress"),
                        Target = IntOr(i, "target"),
                        Done = i.TryGetProperty("done", out var d) && d.ValueKind == JsonValueKind.True,
                        Claimed = i.TryGetProperty("claimed", out var c) && c.ValueKind == JsonValueKind.True,
                        Extra = IntOr(i, "extra"), Remaining = IntOr(i, "remaining")
                    });
            // Cleared only after the call succeeds. If the call throws, the old rows stay here,
            // but BuildList shows only the error row.
            _srvList.Clear();
            if (r.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                foreach (var row in rows.EnumerateArray())
                {
                    var nm = UiKit.Str(row, "text");
                    // Rows without display text are dropped, so they can never be selected.
                    if (nm.Length == 0) continue;
                    // Params keeps the raw JSON text only when it is an object. Can becomes false
                    // only when "can" is present and not truthy. Claimed becomes true only when
                    // "claimed" is present and truthy.
                    _srvList.Add(new Item
                    {
                        Name = nm, Key = UiKit.Str(row, "key"),
                        Kind = UiKit.Str(row, "kind"), Act = UiKit.Str(row, "act"),
                        Params = row.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object ? p.GetRawText() : "",
                        Can = !(row.TryGetProperty("can", out var c) && !Truthy(c)),
                        Claimed = row.TryGetProperty("claimed", out var cl) && Truthy(cl),
                        Progress = IntOr(row, "progress"), Extra = IntOr(row, "extra"),
                        Remaining = IntOr(row, "remaining")
                    });
                }
            // A summary line is built only when hands is positive and a label is given. For
            // example, hands 0 yields no text even if label and wins are set.
            if (r.TryGetProperty("summary", out var sum) && sum.ValueKind == JsonValueKind.Object)
            {
                var hands = IntOr(sum, "hands");
                if (hands > 0)
                {
                    var label = Str(sum, "label");
                    var wins = IntOr(sum, "wins");
                    var bets = IntOr(sum, "bets");
                    if (label.Length > 0)
                        summary = label + "：已玩" + CnText.Num(hands) + "局 · 赢"
                            + CnText.Num(wins) + "局 · 押注" + CnText.Num(bets);
                }
            }
        }
        catch (Exception e)
        {
            // Any exception, not only ApiException, turns into a single error row that names the
            // failure message.
            BuildList(acts, summary, "连接服务器失败：" + e.Message);
            return;
        }
        BuildList(acts, summary, "");
    }
    private readonly List<Item> _srvList = new();

    /// <summary>
    /// Chooses what the list shows in this order: an error row, then the server rows, then a notice
    /// that the server sent no rows. It then applies the rows and restores selection and focus.
    /// </summary>
    private void BuildList(List<Act> acts, string summary, string err)
    {
        var list = new List<Item>();
        if (err.Length > 0)
            list.Add(new Item { Name = err, Kind = "none" });
        else if (_srvList.Count > 0)
            list.AddRange(_srvList);
        else
            list.Add(new Item { Name = "服务端版本太旧（没有下发活动行），请让管理员更新服务端", Kind = "none" });
        if (list.Count == 0)
            list.Add(new Item { Name = "暂无活动", Kind = "none" });
        _items.Clear(); _items.AddRange(list);
        ActList.ApplyRows(list);
        if (_items.Count > 0)
        {
            // A saved index that no longer fits falls back to 0. For example, if index 4 was saved
            // and the reload returns 3 rows, row 0 is selected. The index is used once and then
            // reset.
            var idx = _restoreIndex >= 0 && _restoreIndex < _items.Count ? _restoreIndex : 0;
            _restoreIndex = -1;
            ActList.SelectedIndex = idx;
            FocusIndex(idx);
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab is swallowed so focus cannot leave the list.
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            return;
        }
        // Enter acts only on rows with a real Kind. Error and notice rows use "none" and do
        // nothing. The call is not awaited, and _busy guards against repeats.
        if (e.Key == Key.Enter && ActList.SelectedItem is Item cur && cur.Kind.Length > 0 && cur.Kind != "none")
        {
            e.Handled = true;
            _ = ExecuteAsync(cur);
        }
        else if (e.Key == Key.Back)
        {
            // Backspace leaves the page through the app's navigator.
            e.Handled = true;
            Nav.GoBack();
        }
    }

    /// <summary>
    /// Runs a server-named page jump or action. Any failure is swallowed, and the list reloads
    /// either way.
    /// </summary>
    private async Task RunServerActionAsync(string act, string prm)
    {
        // 在 UI 线程执行服务端下发的页面跳转/行为，稍等后刷新这里的计数。
        try
        {
            // UiKit.GoOrRun is run through the application dispatcher and given a callback that
            // does nothing.
            await Application.Current.Dispatcher.InvokeAsync(() =>
                UiKit.GoOrRun(act, prm, _ => { }));
            // Waits 1.1 seconds so the action can take effect before the counts are fetched again.
            await Task.Delay(1100);
        }
        catch { }
        await LoadAsync();
    }

    /// <summary>
    /// A server-supplied action name takes precedence over the handler's default.
    /// </summary>
    private static string ActOf(Item it, string fallback) => it.Act.Length > 0 ? it.Act : fallback;
    /// <summary>
    /// Uses the item's Params when UiKit.ArgsOf turns them into an object. Otherwise it builds
    /// gameName, plus category and key when a key is given.
    /// </summary>
    private object ArgsOf(Item it, string key = "")
        => UiKit.ArgsOf(it.Params)
           ?? (key.Length > 0
               ? (object)new { gameName = SessionState.GameName, category = _category, key }
               : new { gameName = SessionState.GameName });
    private static void Say(string text)
    {
        // 复用主窗口的公共播报。
        if (!string.IsNullOrWhiteSpace(text)) MainWindow.Announce(text!);
    }

    /// <summary>
    /// Unlike Say, this returns the announcement task, so callers can await it before going on.
    /// </summary>
    private static Task<bool> SayAsync(string? text) => MainWindow.AnnounceAsync(text);

    // 优先读服务端返回的提示文本，没有时用本地兜底文本。
    private static string SpeechOf(JsonElement data, string fallback)
        => ApiClient.PageTtsText(
            "activity_result",
            data,
            ApiClient.LastMsg.Length > 0 ? ApiClient.LastMsg : fallback);
    /// <summary>
    /// Saves the selected index before running, so the reload inside every handler reselects the
    /// same row. _busy is cleared in finally even if a handler throws.
    /// </summary>
    private async Task ExecuteAsync(Item it)
    {
        if (_busy) return;
        _busy = true;
        _restoreIndex = ActList.SelectedIndex;
        try
        {
            switch (it.Kind)
            {
                case "claim_all": await RunClaimAll(it); break;
                case "claim": await RunClaim(it); break;
                case "checkin":
                    // Check-in tests Can here, since RunCheckin has no check of its own.
                    if (!it.Can) { Say("今天已经签到"); break; }
                    await RunCheckin(it); break;
                case "gift": await RunGift(it); break;
                case "redpacket": await RunRedpacket(it); break;
                case "wheel": await RunWheel(it); break;
                case "scratch": await RunScratch(it); break;
                case "dice": await RunDice(it); break;
                case "flip_card": await RunStartThen(it, "翻牌开始", "eff_card_flip", "activity_flip_card_flip", "翻牌完成"); break;
                case "lucky_slot": await RunStartThen(it, "老虎机开始转动", "eff_slot_spin", "activity_lucky_slot_play", "本次机会已用完"); break;
                case "egg":
                    if (!it.Can) { Say(it.Claimed ? "今天已经开启过彩蛋" : "现在没有彩蛋"); break; }
                    await RunStartThen(it, "彩蛋开启", "eff_redpacket", "activity_egg_open", "今天已经开启过彩蛋"); break;
                case "egg_smash": await RunStartThen(it, "开始砸蛋", "eff_egg_smash", "activity_egg_smash_smash", "本次机会已用完"); break;
                // These kinds need a user choice, so they open the choice page with the escaped
                // item key instead of calling the server.
                case "lucky_num": case "rps": case "choice": case "double":
                    if (!it.Can) { Say("今天已经完成"); break; }
                    // 需要选择的互动活动：进入选择界面
                    Nav.Go("activity_choice?key=" + Uri.EscapeDataString(it.Key));
                    break;
                case "lucky_color": await RunColorRandom(it); break;
                // Any unknown kind runs the server action only when one was supplied. Otherwise
                // Enter does nothing.
                default:
                    // 其余走服务端下发的行为
                    if (it.Act.Length > 0) await RunServerActionAsync(it.Act, it.Params);
                    break;
            }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Refuses when Can is false. Otherwise it speaks, waits for the sound, opens the bag, speaks
    /// the server text or a reward line, and reloads even after an ApiException.
    /// </summary>
    private async Task RunGift(Item it)
    {
        if (!it.Can) { Say("今日福袋已领取"); return; }
        try
        {
            // 只读/预读不能播放“成功语音”：必须等打开动作真正成功后再播。
            await SayAsync("开启福袋");
            await Task.Delay(Sound.PlaySfxMs("eff_gift_open"));
            var d = await ApiClient.Call(
                ActOf(it, "activity_gift_bag_open"), ArgsOf(it), timeoutSeconds: 15);
            // A missing "reward" counts as 0 and selects the plain "opened" line.
            var reward = d.TryGetProperty("reward", out var rw) ? rw.GetInt32() : 0;
            await SayAsync(SpeechOf(
                d,
                reward > 0
                    ? "福袋开启成功，获得 " + reward + " 冲浪豆"
                    : "福袋已开启"));
        }
        catch (ApiException ae) { Say(ae.Message); }
        await LoadAsync();
    }

    /// <summary>
    /// The message for an unavailable packet depends on Claimed: already grabbed this round, or
    /// none available right now.
    /// </summary>
    private async Task RunRedpacket(Item it)
    {
        if (!it.Can) { Say(it.Claimed ? "本轮红包已经抢过" : "暂时没有可抢的红包"); return; }
        try
        {
            await SayAsync("开始抢红包");
            await Task.Delay(Sound.PlaySfxMs("eff_redpacket"));
            var d = await ApiClient.Call(
                ActOf(it, "activity_redpacket_grab"), ArgsOf(it), timeoutSeconds: 15);
            var reward = d.TryGetProperty("reward", out var rw) ? rw.GetInt32() : 0;
            await SayAsync(SpeechOf(
                d,
                reward > 0
                    ? "抢到红包，获得 " + reward + " 冲浪豆"
                    : "红包已抢"));
        }
        catch (ApiException ae) { Say(ae.Message); }
        await LoadAsync();
    }

    // 签到默认走 activity_claim
    private async Task RunCheckin(Item it)
    {
        // When Params give no arguments, the key sent is "checkin".
        try
        {
            var r = await ApiClient.Call(
                ActOf(it, "activity_claim"), ArgsOf(it, "checkin"), timeoutSeconds: 15);
            var reward = r.TryGetProperty("reward", out var rw) ? rw.GetInt32() : 0;
            await SayAsync(SpeechOf(r,
                reward > 0 ? "签到成功，获得 " + reward + " 冲浪豆" : "签到成功"));
        }
        catch (ApiException ae) { Say(ae.Message); }
        await LoadAsync();
    }

    /// <summary>
    /// Sends the row's own Key, so each reward row claims only itself.
    /// </summary>
    private async Task RunClaim(Item it)
    {
        if (!it.Can) { Say("这项奖励今天已经领过"); return; }
        try
        {
            var r = await ApiClient.Call(
                ActOf(it, "activity_claim"), ArgsOf(it, it.Key), timeoutSeconds: 15);
            var reward = r.TryGetProperty("reward", out var rw) ? rw.GetInt32() : 0;
            await SayAsync(SpeechOf(r,
                reward > 0 ? "领取成功，获得 " + reward + " 冲浪豆" : "奖励已领取"));
        }
        catch (ApiException ae) { Say(ae.Message); }
        await LoadAsync();
    }

    private async Task RunClaimAll(Item it)
    {
        if (!it.Can) { Say("现在没有可领取的奖励"); return; }
        try
        {
            // The key "__all__" asks activity_claim for every claimable reward at once. The reward
            // spoken is the total returned.
            var r = await ApiClient.Call(
                ActOf(it, "activity_claim"), ArgsOf(it, "__all__"), timeoutSeconds: 15);
            var reward = r.TryGetProperty("reward", out var rw) ? rw.GetInt32() : 0;
            await SayAsync(SpeechOf(r,
                reward > 0 ? "全部领取成功，共获得 " + reward + " 冲浪豆" : "没有可领取的奖励"));
        }
        catch (ApiException ae) { Say(ae.Message); }
        await LoadAsync();
    }

    /// <summary>
    /// Has two paths. With a server Act, it spins directly. Without one, it fetches wheel info
    /// first and may ask to buy a spin.
    /// </summary>
    private async Task RunWheel(Item it)
    {
        if (!it.Can) { Say("今天的转盘次数已经用完"); return; }
        try
        {
            // This path returns after its own reload, so the purchase logic below never runs for
            // server-driven wheels.
            if (it.Act.Length > 0)
            {
                // 服务端下发了 act 时直接调用
                await SayAsync("大转盘开始转动");
                await Task.Delay(Sound.PlaySfxMs("eff_wheel_spin"));
                var rr = await ApiClient.Call(it.Act, ArgsOf(it), timeoutSeconds: 15);
                var got = rr.TryGetProperty("reward", out var pw) ? pw.GetInt32() : 0;
                await SayAsync(SpeechOf(rr,
                    got > 0 ? "获得 " + got + " 冲浪豆" : "本次没有奖励"));
                await LoadAsync(); return;
            }
            var info = await ApiClient.Call("activity_wheel",
                new { gameName = SessionState.GameName }, timeoutSeconds: 15);
            var freeLeft = IntOr(info, "free_left");
            var buyLeft = IntOr(info, "buy_left");
            var buyPrice = IntOr(info, "buy_price");
            bool buy = false;
            // A purchase is offered only when free spins are used up and bought spins remain. For
            // example, free_left 0, buy_left 2 and buy_price 100 show a 100-bean prompt. If
            // free_left is 0 and buy_left is 0, the spin is still requested with buy false.
            if (freeLeft <= 0 && buyLeft > 0)
            {
                // Cancelling returns straight away, with no spin, no speech and no reload.
                if (MessageBox.Show("花费" + CnText.Num(buyPrice) + "冲浪豆购买一次转盘机会？", "购买确认",
                        MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                    return;
                buy = true;
            }
            await SayAsync("大转盘开始转动");
            await Task.Delay(Sound.PlaySfxMs("eff_wheel_spin"));
            var d = await ApiClient.Call("activity_wheel_spin",
                new { gameName = SessionState.GameName, buy }, timeoutSeconds: 15);
            var reward = d.TryGetProperty("reward", out var rw) ? rw.GetInt32() : 0;
            await SayAsync(SpeechOf(d,
                reward > 0 ? "获得 " + reward + " 冲浪豆" : "本次没有奖励"));
        }
        catch (ApiException ae) { Say(ae.Message); }
        await LoadAsync();
    }

    // 先播开场语音和音效，再由服务端结算
    private async Task RunStartThen(Item it, string startText, string startSfx, string action, string doneText)
    {
        // Shared flow for the simple one-step games. The text in doneText is spoken when the item
        // is unavailable and when a play returns no reward.
        if (!it.Can) { Say(doneText); return; }
        try
        {
            await SayAsync(startText);
            await Task.Delay(Sound.PlaySfxMs(startSfx));
            var d = await ApiClient.Call(ActOf(it, action), ArgsOf(it), timeoutSeconds: 15);
            var reward = d.TryGetProperty("reward", out var rw) ? rw.GetInt32() : 0;
            await SayAsync(SpeechOf(d,
                reward > 0 ? "获得 " + reward + " 冲浪豆" : doneText));
        }
        catch (ApiException ae) { Say(ae.Message); }
        await LoadAsync();
    }

    private async Task RunDice(Item it)
    {
        if (!it.Can) { Say("今天的骰子次数已经用完"); return; }
        try
        {
            await SayAsync("开始摇骰子");
            await Task.Delay(Sound.PlaySfxMs("eff_sicbo_shake"));
            var data = await ApiClient.Call(ActOf(it, "activity_dice_roll"), ArgsOf(it), timeoutSeconds: 15);
            // After the result comes back, the dice-open sound plays and the method waits 1.2
            // seconds before speaking, so the result is heard after the reveal.
            Sound.PlayDiceOpen(); await Task.Delay(1200);
            var reward = data.TryGetProperty("reward", out var rw) ? rw.GetInt32() : 0;
            await SayAsync(SpeechOf(data,
                reward > 0 ? "摇骰获得 " + reward + " 冲浪豆" : "本次没有奖励"));
        }
        catch (ApiException ae) { Say(ae.Message); }
        await LoadAsync();
    }
    private async Task RunScratch(Item it)
    {
        if (!it.Can) { Say("今天的刮刮乐次数已经用完"); return; }
        try
        {
            // 刮刮乐由服务端结算奖励
            await SayAsync("刮刮乐开始刮奖");
            await Task.Delay(Sound.PlaySfxMs("eff_scratch"));
            var data = await ApiClient.Call(ActOf(it, "activity_scratch_scrape"), ArgsOf(it), timeoutSeconds: 15);
            var reward = data.TryGetProperty("reward", out var rw) ? rw.GetInt32() : 0;
            await SayAsync(SpeechOf(data,
                reward > 0 ? "刮刮乐获得 " + reward + " 冲浪豆" : "本次没有奖励"));
        }
        catch (ApiException ae) { Say(ae.Message); }
        await LoadAsync();
    }

    // 一次性互动活动：点开立即结算
    private async Task RunInstant(Item it, string action, string gotKey, string doneKey)
    {
        // Tests Claimed rather than Can. It always calls the given action with only the game name,
        // ignoring the item's Act and Params.
        if (it.Claimed) { Say("本次机会已经用完"); return; }
        try
        {
            var d = await ApiClient.Call(action, new { gameName = SessionState.GameName }, timeoutSeconds: 15);
            var reward = d.TryGetProperty("reward", out var rw) ? rw.GetInt32() : 0;
            await SayAsync(SpeechOf(d,
                reward > 0 ? "获得 " + reward + " 冲浪豆" : "本次没有奖励"));
        }
        catch (ApiException ae) { Say(ae.Message); }
        await LoadAsync();
    }

    // 猜颜色随机版（lucky_color）：由服务端抽取并结算。
    private async Task RunColorRandom(Item it)
    {
        // Both outcomes speak the reward, since a miss can still pay out.
        if (!it.Can) { Say("今天的猜颜色次数已经用完"); return; }
        try
        {
            var d = await ApiClient.Call(ActOf(it, "activity_color_go"), ArgsOf(it), timeoutSeconds: 15);
            var reward = d.TryGetProperty("reward", out var rw) ? rw.GetInt32() : 0;
            // Only a JSON true counts as a hit. A missing field or any other value counts as a
            // miss.
            var hit = d.TryGetProperty("hit", out var hit0) && hit0.ValueKind == System.Text.Json.JsonValueKind.True;
            await SayAsync(SpeechOf(d,
                hit ? "猜中颜色，获得 " + reward + " 冲浪豆" : "没有猜中，获得 " + reward + " 冲浪豆"));
        }
        catch (ApiException ae) { Say(ae.Message); }
        await LoadAsync();
    }

    /// <summary>
    /// Moves keyboard focus to the row at index, which selection alone does not do. Indexes outside
    /// _items are ignored.
    /// </summary>
    private void FocusIndex(int index)
    {
        if (index < 0 || index >= _items.Count) return;
        // Forces layout so item containers are more likely to exist. Failures here are ignored.
        try { ActList.UpdateLayout(); } catch { }
        // Runs once the dispatcher is idle. It tries up to 20 times, 30 ms apart (about 0.6 s), to
        // get the container for the row, and gives up silently if none appears.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            for (int k = 0; k < 20; k++)
            {
                if (ActList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem c)
                {
                    c.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void Announce(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            // Clearing the text first means repeating the same message still changes the text, so
            // it is announced again.
            LiveMsg.Text = "";
            LiveMsg.Text = text;
        }
        catch { }
    }

    /// <summary>
    /// Returns "" when the property is missing, not a string, or null.
    /// </summary>
    private static string Str(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Returns 0 when the property is missing or not a JSON number.
    /// </summary>
    private static int IntOr(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
}
