/*
 * Runs one card-table page for a keyboard and screen-reader player, fed by a WebSocket connection
 * that opens each time the page loads. OnWs routes each incoming JSON message by its type. Game
 * states go to HandleState and room snapshots go to HandleRoom; both store a cloned copy and call
 * Render. Render rebuilds a scratch list of info and action rows from the flags and the latest
 * snapshot, and Apply copies that list in place into the bound collection. Enter on an action row
 * goes to DoAction, which sends a typed message or the raw message a server row carries. The
 * _dealing and _settling flags hold back the options and speech while deal and settlement sounds
 * play.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class ZhaJinHuaPage : Page
{
    private readonly string _game;
    /// <summary>
    /// Sent as the mode query parameter on every connect.
    /// </summary>
    private readonly string _mode;
    private readonly int _table;
    /// <summary>
    /// Picks the socket path and whether the page opens in the seat-picking view.
    /// </summary>
    private readonly bool _room;
    private GameWs? _ws;
    private bool _busy;                 // 连按 Enter 防抖
    /// <summary>
    /// Stays false until the first state message, so Render shows a waiting row instead of reading
    /// an empty _last.
    /// </summary>
    private bool _hasLast;
    private JsonElement _last;
    /// <summary>
    /// Stays the default element until a room message arrives; HasRows and RowsOf check ValueKind
    /// first, so they yield nothing for it.
    /// </summary>
    private JsonElement _lastRoom;
    private BottomMenuControl? _menuCtl;
    /// <summary>
    /// True while DealThenShowAsync waits out the deal sound; the list then shows a single
    /// "dealing" row in place of the options.
    /// </summary>
    private bool _dealing;
    /// <summary>
    /// True from a settled state until SettleDone runs; Render leaves the list empty while it is
    /// set.
    /// </summary>
    private bool _settling;
    private System.Windows.Threading.DispatcherTimer? _settleFallback;
    /// <summary>
    /// Cleared by the first state message and set again by a room message whose "started" is not
    /// true.
    /// </summary>
    private bool _seating;
    /// <summary>
    /// Takes precedence over every other view in Render, until onReconnect or a fresh ConnectAsync
    /// clears it.
    /// </summary>
    private bool _disconnected;
    /// <summary>
    /// Created on the first Say and reused after that.
    /// </summary>
    private AutomationPeer? _livePeer;
    private readonly string _name = SessionState.GameName;
    /// <summary>
    /// The ListBox's bound source. Apply edits it in place so the selected Row object survives a
    /// refresh.
    /// </summary>
    private readonly ObservableCollection<Row> _shown = new();
    /// <summary>
    /// Rebuilt from scratch on every Render, then merged into _shown.
    /// </summary>
    private readonly List<Row> _rows = new();

    public ZhaJinHuaPage(string game, string mode, int table, string title = "", bool room = true)
    {
        InitializeComponent();
        // Blank arguments fall back to "zjh". _mode is the one that is sent in the connect URL.
        _game = string.IsNullOrWhiteSpace(game) ? "zjh" : game.Trim();
        _mode = string.IsNullOrWhiteSpace(mode) ? "zjh" : mode.Trim();
        _table = table;
        _room = room;
        _seating = room;                // 进房间先选座位
        Title = title.Length > 0 ? title : "炸金花";
        // Keeps the page instance across navigation, so these fields survive and Loaded fires
        // again on return, which reconnects.
        KeepAlive = true;
        // 回到本页时重新连接
        Loaded += async (_, _) =>
        {
            if (_ws is not null && _ws.IsOpen) return;   // 已连着就别并发第二条
            await ConnectAsync();
        };
        Unloaded += (_, _) =>
        {
            // 离开页面：起身并断开
            try { if (_ws is not null && _ws.IsOpen) _ws.Send(new { type = "stand_up" }); } catch { }
            // The stand-up message above goes out before the socket closes; if the order were
            // reversed, it could not be sent.
            try { _ws?.Close(); } catch { }
            CloseMenu();
            // Drops any queued sounds, so speech from this table does not carry over to the next
            // page.
            Sound.QueueClear();
        };
    }

    private async Task ConnectAsync()
    {
        // Closes any previous socket before opening a new one, so two connections never feed OnWs
        // at once.
        try { _ws?.Close(); } catch { }
        _disconnected = false;
        // For table 3 the path is "/ws/table_3" in room mode and "/ws/3" otherwise.
        string tag = _room ? $"/ws/table_{_table}" : $"/ws/{_table}";
        _ws = await GameWs.ConnectAsync(
            $"{tag}?mode={Uri.EscapeDataString(_mode)}&name={Uri.EscapeDataString(_name)}&gender={Uri.EscapeDataString(SessionState.Gender)}",
            Dispatcher,
            OnWs,
            onClosed: why =>
            {
                // Render checks this flag first, so after a drop only the disconnect notice is
                // listed and the board is hidden.
                _disconnected = true;
                try { CloseMenu(); } catch { }
                Render();
                Say(why + "。按退格键返回，再重新进来（这一局作废，不结算）");
            },
            onReconnect: () =>
            {
                _disconnected = false;
                Render();
                Say("已重新连上");
            });
        // A null result means the connection failed; none of the callbacks will run and Send will
        // refuse.
        if (_ws is null)
            Say("进不去牌桌（网络或服务器问题），按退格返回");
    }

    // ---------- WebSocket 消息 ----------
    private void OnWs(JsonElement msg)
    {
        string type = Str(msg, "type");
        Dbg.Log("WS", type + "|" + Str(msg, "text"));

        // Accepts any type ending in "_state", so other games' state messages take the same path.
        if (type == "zjh_state" || type.EndsWith("_state"))   // 各游戏的 *_state 都吃
        {
            HandleState(msg);
        }
        else if (type == "room_tts")
        {
            // 这房里别人的动静（加入/离开/上下桌……）：说一次就够，不用刷界面
            string note = Str(msg, "tts");
            // Presence notes go to their own speech channel and skip Render, because they do not
            // change the list.
            if (note.Length > 0) LocalTts.SpeakOnChannel("room_presence", note);
        }
        else if (type == "room")
        {
            HandleRoom(msg);
        }
        else if (type == "bid_request" || type == "your_turn")
        {
            // The message body is not read; the list is just redrawn from the last stored state.
            Render();                 // 叫分/出牌请求：刷新列表
        }
        else if (type == "info" || type == "error")
        {
            string text = Str(msg, "text");
            var voice = StrList(msg, "voice");
            string sfx = Str(msg, "sfx");
            if (sfx.Length > 0) Sound.QueueSfx(sfx);
            // The sound effect is queued before the voice. A voice list takes priority over the
            // text, which is spoken only when there are no voice keys.
            if (voice.Count > 0) Sound.QueueVoice(voice, Pack(msg));
            else if (text.Length > 0) Say(text);
        }
    }

    private void HandleState(JsonElement msg)
    {
        // Clone gives a copy that stays valid after the incoming message's document is gone,
        // because _last is read later by Render and DoAction.
        _last = msg.Clone();
        _hasLast = true;
        _seating = false;             // 开局了，座位界面让位给牌局
        _statusText = Str(msg, "text");
        Dbg.Log("STATE", _statusText);
        long dealSeq = Long(msg, "deal_seq");
        // Long returns -1 when the field is missing, so such a message never counts as a new deal.
        // With 4 stored, a 5 is new, and a repeated 5 is not.
        bool newDeal = dealSeq != _lastDealSeq && dealSeq >= 0;
        // 本局已结算却赶在"再来一局"发牌前到达：不算新局、不冲掉结算
        if (Bool(msg, "ended")) newDeal = false;
        if (newDeal)
        {
            // Also resets _settling, because the previous hand has closed when a new one is dealt.
            _lastDealSeq = dealSeq;
            _settling = false;        // 收到新局 = 上一局已散场，结算状态复位
        }
        // 动作音效：发牌那条消息不播（发牌另有音效）
        long actionSeq = Long(msg, "action_seq");
        // The action sound plays once per new action_seq and is skipped on the deal message. A
        // missing action_seq reads as -1, which matches the initial value, so nothing plays.
        if (!newDeal && actionSeq != _lastActionSeq)
        {
            _lastActionSeq = actionSeq;
            var actionSfx = StrList(msg, "action_sfx");
            if (actionSfx.Count > 0) Sound.QueueVoice(actionSfx, Pack(msg));
        }
        Render();
        // Called after Render, and on every state message; MaybeShowMenu itself skips a menu
        // already on screen.
        MaybeShowMenu(msg);

        if (newDeal)
        {
            // Not awaited, so this handler returns at once. The status text is spoken inside
            // DealThenShowAsync after the delay.
            _ = DealThenShowAsync(msg);
        }
        else if (!_dealing && !_settling && _statusText.Length > 0 && _statusText != _lastSaidStatus)
        {
            // Each distinct status text is spoken once. During a deal or a settlement it is held
            // back, and those paths speak it when they finish.
            _lastSaidStatus = _statusText;
            Dbg.Log("SAY-STATE", _statusText);
            Say(_statusText);
        }
        // Runs on every state, including a new deal; its own guard keeps it to one settlement per
        // deal sequence.
        SettleIfEnded(msg, dealSeq);
    }

    // 结算音效在这里播，播完再把界面放回来
    private void SettleIfEnded(JsonElement msg, long dealSeq)
    {
        // Stops unless the hand has ended and this deal sequence has not been settled yet, so
        // repeated end states do not replay the sound.
        if (!Bool(msg, "ended") || _resultSfxSeq == dealSeq) return;
        _resultSfxSeq = (int)dealSeq;
        string sfx = "";
        if (msg.TryGetProperty("settle", out var st) && st.ValueKind == JsonValueKind.Object)
            sfx = Str(st, "sfx");
        // This Render runs with _settling already set, so it empties the list before the
        // settlement sound starts.
        _settling = true;
        Render();   // 先清空列表，别跟着结算音一起念
        // SettleDone is handed to the sound queue as the completion action.
        if (sfx.Length > 0) Sound.QueueSfx(sfx, SettleDone);
        else SettleDone();
        // 兜底：万一音效播放器没回调，也得让界面回来
        try { _settleFallback?.Stop(); } catch { }
        _settleFallback = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromSeconds(2.5) };
        // The timer is started even after an immediate SettleDone; when it fires 2.5 s later,
        // SettleDone returns early because _settling is already false.
        _settleFallback.Tick += (_, _) => { _settleFallback?.Stop(); SettleDone(); };
        _settleFallback.Start();
    }

    private void SettleDone()
    {
        // Whichever comes first, the sound callback or the timer, stops the timer. The second
        // caller then exits at the _settling check.
        try { _settleFallback?.Stop(); } catch { }
        _settleFallback = null;
        if (!_settling) return;
        _settling = false;
        Render();   // 音效放完，选项回来
        // Marks the status as spoken so the next identical state in HandleState does not repeat
        // it.
        _lastSaidStatus = _statusText;
        if (_statusText.Length > 0) Say(_statusText);
        FocusRows();
    }

    // 发牌要时间：按音效时长等完再显示牌桌和选项
    private async Task DealThenShowAsync(JsonElement msg)
    {
        _dealing = true;
        var dealKeys = StrList(msg, "deal_sfx");
        // The return value of PlaySfxKeys is used as the wait in milliseconds; with no deal keys
        // the wait is 0.
        int playMs = dealKeys.Count > 0 ? Sound.PlaySfxKeys(dealKeys) : 0;
        Render();
        // The wait is clamped to 300–4000 ms: 0 becomes 300, 1200 stays 1200, and 6000 becomes
        // 4000.
        await Task.Delay(Math.Max(300, Math.Min(playMs, 4000)));
        _dealing = false;
        Render();
        // Speaks the status text directly, without touching _lastSaidStatus, so the following
        // state message may say it once more.
        if (_statusText.Length > 0) Say(_statusText);
    }

    private string Pack(JsonElement msg)
    {
        // The voice pack comes from "action_voice", then "voice", and falls back to the player's
        // gender, with "male" for anything other than "female".
        string v = Str(msg, "action_voice");
        if (v.Length == 0) v = Str(msg, "voice");
        return v.Length > 0 ? v : (SessionState.Gender == "female" ? "female" : "male");
    }

    // ---------- 列表 ----------
    private void Render()
    {
        // The order of the branches sets priority: disconnected, settling, seating, no state yet,
        // and then the game itself.
        _rows.Clear();
        if (_disconnected)
        {
            // 没连上牌桌就画"发牌中/看牌/跟注"是假象：玩家点了啥都动不了
            _rows.Add(new Row { Text = "连接已断开：按退格键返回，再重新进来（这一局作废，不结算）" });
            BoardBox.Visibility = Visibility.Collapsed;
        }
        else if (_settling)
        {
            // 结算音效期间：整块空白，别让选项跟着冒出来（包括「再来一局」）
        }
        else if (_seating)
        {
            RenderSeating();
        }
        else if (!_hasLast)
        {
            _rows.Add(new Row { Text = "正在发牌…" });
            BoardBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            ShowBoard(_last);
            // The status line is added only when the server sent no row list of its own.
            if (_statusText.Length > 0 && !HasRows(_last)) _rows.Add(new Row { Text = _statusText });
            if (_dealing)
            {
                _rows.Add(new Row { Text = "发牌中…" });
            }
            else if (HasRows(_last))
            {
                // 服务端给了整份菜单：照原样列出
                foreach (var r in RowsOf(_last)) _rows.Add(r);
            }
            else
            {
                var m = _last;
                bool ended = Bool(m, "ended");
                bool looked = Bool(m, "looked");

                // Action rows come first, so SelectFirstActionable lands on the first move rather
                // than the card or pot summary.
                if (!ended)   // 没结束才列出可做的操作
                {
                    // 可操作项排在前面：选中项默认落在第一个可操作项上
                    if (Bool(m, "can_look")) _rows.Add(new Row { Text = "看牌", Kind = "action", Act = "look" });
                    if (Bool(m, "can_call")) _rows.Add(new Row { Text = "跟注 " + CnText.Num(Int(m, "level")), Kind = "action", Act = "call" });
                    if (Bool(m, "can_raise"))
                        foreach (int opt in IntList(m, "raise_options"))
                            _rows.Add(new Row { Text = "加注到 " + CnText.Num(opt), Kind = "action", Act = "raise_" + opt });
                    if (Bool(m, "can_compare"))
                    {
                        string target = Str(m, "compare_target");
                        // The opponent's name is shown only when the state supplies
                        // compare_target.
                        _rows.Add(new Row { Text = target.Length > 0 ? "比牌（和 " + target + "）" : "比牌", Kind = "action", Act = "compare" });
                    }
                    if (Bool(m, "can_all_in")) _rows.Add(new Row { Text = "全押", Kind = "action", Act = "all_in" });
                    if (Bool(m, "can_fold")) _rows.Add(new Row { Text = "弃牌", Kind = "action", Act = "fold" });
                }

                var myCards = StrList(m, "my_cards");
                if (myCards.Count > 0)
                    _rows.Add(new Row { Text = "我的牌：" + string.Join("、", myCards)
                        + (Str(m, "my_type").Length > 0 ? "（" + Str(m, "my_type") + "）" : "") });
                else if (!looked)
                    _rows.Add(new Row { Text = "还没看牌" });

                // Missing numbers read as 0, so the line always appears, even before any bet.
                _rows.Add(new Row { Text = "底池 " + CnText.Num(Int(m, "pot")) + "，你已投 " + CnText.Num(Int(m, "my_total")) });
                // Always an action row; DoAction answers it by speaking PlayersText for the stored
                // state.
                _rows.Add(new Row { Text = "各家情况", Kind = "action", Act = "players" });

                // Offered only after the hand has ended, when no other actions are listed.
                if (ended) _rows.Add(new Row { Text = "再来一局", Kind = "action", Act = "next" });
            }
        }
        Apply();
    }

    private void ShowBoard(JsonElement msg)
    {
        var lines = StrList(msg, "board");
        // Hides the board when there are no lines or all of them are blank. Only the first three
        // lines are shown.
        if (lines.Count == 0 || lines.TrueForAll(x => x.Length == 0))
        {
            BoardBox.Visibility = Visibility.Collapsed;
            return;
        }
        BoardLine1.Text = lines.Count > 0 ? lines[0] : "";
        BoardLine2.Text = lines.Count > 1 ? lines[1] : "";
        BoardLine3.Text = lines.Count > 2 ? lines[2] : "";
        BoardBox.Visibility = Visibility.Visible;
    }

    // 就地更新：重绑整个集合会丢掉选中
    private void Apply()
    {
        // The source is assigned only once; after that the collection is edited rather than
        // rebound.
        if (!ReferenceEquals(RowList.ItemsSource, _shown)) RowList.ItemsSource = _shown;
        // Reuses existing Row objects for overlapping indexes. With 5 shown and 3 new rows, 3 are
        // updated and indexes 4 and 3 are removed; with 2 shown and 4 new rows, 2 are updated and
        // 2 are appended.
        int n = Math.Min(_shown.Count, _rows.Count);
        for (int i = 0; i < n; i++)
        {
            var target = _shown[i];
            var src = _rows[i];
            target.Text = src.Text;   // 就地改，绑定会跟着刷新
            target.Kind = src.Kind;
            target.Act = src.Act;
            target.Index = src.Index;
            target.Msg = src.Msg;
        }
        // Removes from the end, so the indexes still to be removed stay valid.
        for (int i = _shown.Count - 1; i >= _rows.Count; i--) _shown.RemoveAt(i);
        for (int i = _shown.Count; i < _rows.Count; i++) _shown.Add(_rows[i]);

        // 选中项还在列表里就别动；否则跳到第一个可操作项
        if (RowList.SelectedItem is Row cur && _shown.Contains(cur)) return;
        // Runs only when the selected Row was removed or nothing was selected.
        SelectFirstActionable();
    }

    private void SelectFirstActionable()
    {
        int pick = -1;
        for (int i = 0; i < _shown.Count; i++)
            if (_shown[i].Kind != "info") { pick = i; break; }
        RowList.SelectedIndex = pick;
        FocusRows();
    }

    // 焦点留在选中项上（弹层开着时别抢焦点）
    private void FocusRows()
    {
        // Leaves focus alone while the bottom menu overlay is open.
        if (_menuCtl is not null) return;
        if (RowList.Items.Count == 0) return;
        // Deferred to idle priority, so the list has generated its item containers before
        // ContainerFromIndex is asked.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                RowList.UpdateLayout();
                // With no selection, or before a container exists, focus goes to the ListBox
                // itself.
                if (RowList.SelectedIndex < 0) { RowList.Focus(); return; }
                var container = RowList.ItemContainerGenerator.ContainerFromIndex(RowList.SelectedIndex) as ListBoxItem;
                if (container is not null) container.Focus(); else RowList.Focus();
            }
            catch { }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void HandleRoom(JsonElement msg)
    {
        // Cloned for the same reason as _last: RenderSeating reads it after this handler returns.
        _lastRoom = msg.Clone();
        string text = Str(msg, "text");
        // Speaks room text only when it differs from the last room text, however much time has
        // passed.
        if (text.Length > 0 && text != _lastRoomText) { _lastRoomText = text; Say(text); }
        if (msg.TryGetProperty("host_seat", out var h) && h.ValueKind == JsonValueKind.Number)
            _hostSeat = (int)h.GetDouble();
        // A room message can switch the page back to seat picking, for example between hands.
        _seating = !Bool(msg, "started");
        _seats = new List<JsonElement>();
        // Each seat is cloned, because the list outlives the incoming message.
        if (msg.TryGetProperty("seats", out var sv) && sv.ValueKind == JsonValueKind.Array)
            foreach (var s in sv.EnumerateArray()) _seats.Add(s.Clone());
        Render();
    }

    private void RenderSeating()
    {
        // 选座：先一行概况，再每个座位一行，最后是邀请机器人/准备/房主的「开始游戏」
        if (HasRows(_lastRoom))
        {
            // Server rows replace the whole local seat layout, including the summary line.
            foreach (var r in RowsOf(_lastRoom)) _rows.Add(r);   // 服务端给了整份菜单就照用
            return;
        }
        // An empty seat list means the room message has not arrived yet, or it had no seats.
        if (_seats.Count == 0) { _rows.Add(new Row { Text = "正在进入房间…" }); return; }
        int n = 0;
        // Counts occupied seats, meaning seats with a non-empty name.
        foreach (var s in _seats) if (Str(s, "name").Length > 0) n++;
        var sb = new StringBuilder();
        // _mySeat is set only by PickSeat; room messages never update it.
        if (_mySeat < 0) sb.Append("选一个座位坐下");
        else
        {
            sb.Append("你在 ").Append(CnText.Zh(_mySeat + 1)).Append(" 号座位，");
            // The bounds check covers a seat list that shrank after the player sat down.
            sb.Append(_mySeat < _seats.Count && Bool(_seats[_mySeat], "ready") ? "已准备" : "未准备");
        }
        // With 4 seats and 3 names, this appends that 1 more player is needed and that bots can be
        // invited.
        if (n < _seats.Count) sb.Append("，还差 ").Append(CnText.Num(_seats.Count - n)).Append(" 人（可邀请机器人）");
        else
        {
            bool allReady = true;
            // Only occupied seats count; one unready player is enough to suppress the "all ready"
            // note.
            foreach (var s in _seats) if (Str(s, "name").Length > 0 && !Bool(s, "ready")) allReady = false;
            if (allReady) sb.Append("，都准备好了，可以开始游戏");
        }
        _rows.Add(new Row { Text = sb.ToString() });

        // Used only to decide whether the bot-invite row is offered.
        int firstEmpty = -1;
        for (int i = 0; i < _seats.Count; i++)
        {
            var s = _seats[i];
            string name = Str(s, "name");
            bool occ = name.Length > 0;
            if (!occ && firstEmpty < 0) firstEmpty = i;
            string head = CnText.Zh(i + 1) + "号座位：" + (occ ? name : "空着");
            if (occ)
            {
                if (i == _mySeat) head += "·你";
                if (i == _hostSeat) head += "·房主";
                if (Bool(s, "bot")) head += "·机器人";
                string gc = Str(s, "gender_cn");
                if (gc.Length > 0) head += "·" + gc;
                if (i != _mySeat) head += Bool(s, "ready") ? "·已准备" : "·未准备";
            }
            // Every seat, occupied or not, is an action row, and its position is carried in Index
            // for PickSeat.
            _rows.Add(new Row { Text = head, Kind = "action", Act = "seat_pick", Index = i });
        }
        if (firstEmpty >= 0) _rows.Add(new Row { Text = "邀请机器人", Kind = "action", Act = "seat_bot" });
        if (_mySeat >= 0)
        {
            bool ready = _mySeat < _seats.Count && Bool(_seats[_mySeat], "ready");
            // The label and action toggle on the current ready flag of the player's own seat.
            _rows.Add(new Row { Text = ready ? "取消准备" : "准备", Kind = "action", Act = ready ? "seat_unready" : "seat_ready" });
            // The start row is shown only when the player's locally recorded seat matches the host
            // seat.
            if (_mySeat == _hostSeat) _rows.Add(new Row { Text = "开始游戏", Kind = "action", Act = "seat_start" });
        }
    }

    private void PickSeat(int seat)
    {
        // 空座位才坐下；有人就报出是谁
        if (seat < 0 || seat >= _seats.Count) return;
        // Sits only on an empty seat. Asking about an occupied seat speaks who holds it, or "your
        // seat" for the player's own.
        if (Str(_seats[seat], "name").Length == 0)
        {
            // Recorded locally as soon as the sit message is sent.
            _mySeat = seat;
            Send(new { type = "sit", seat });
            Say("已坐下");
        }
        else
        {
            Say(seat == _mySeat ? "这是你的座位" : "这个座位有人了：" + Str(_seats[seat], "name"));
        }
    }

    // ---------- 键盘 ----------
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab is swallowed, so focus cannot leave the list.
        if (e.Key == Key.Tab) { e.Handled = true; return; }          // 焦点不离开列表
        if (e.Key == Key.Space) { e.Handled = true; return; }        // 空格不交给列表处理
        // Backspace and Escape navigate back, which fires Unloaded, and Unloaded stands up and
        // closes the socket.
        if (e.Key == Key.Back || e.Key == Key.Escape) { e.Handled = true; Nav.GoBack(); return; }   // 退格键/Esc = 返回
        // Arrow keys are left unhandled so the ListBox moves the selection itself.
        if (e.Key is Key.Left or Key.Up or Key.Right or Key.Down) return;   // 方向键交给列表移动选中
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Ignores an Enter that arrives while an action is still running.
        if (_busy) return;                       // 连按 Enter 防抖：别重复下注
        if (RowList.SelectedItem is not Row r) return;
        if (r.Kind == "action")
        {
            _busy = true;
            // DoAction runs synchronously, so the flag is cleared as soon as it returns, even if
            // it throws.
            try { DoAction(r); } finally { _busy = false; }
        }
        else Say("这是提示信息，选下面的操作");
    }

    // ---------- 操作：Enter 执行选中项 ----------
    private void DoAction(Row r)
    {
        // A row with Msg came from a server menu; its packet is sent as-is and Act is ignored.
        if (r.Msg.Length > 0) { SendRaw(r.Msg); return; }   // 服务端菜单项：原样回发它带的包
        // The "players" row is built only when a state exists, so in practice m is the stored
        // state.
        var m = _hasLast ? _last : default;   // 各家情况看的是当前牌局
        // Raise rows are matched by prefix before the switch: "raise_20" sends a raise with amount
        // 20. A suffix that does not parse falls through to the switch, and nothing happens.
        if (r.Act.StartsWith("raise_") && int.TryParse(r.Act[6..], out int amt)) { Send(new { type = "raise", amount = amt }); return; }
        switch (r.Act)
        {
            case "seat_pick": PickSeat(r.Index); break;
            case "seat_bot": Send(new { type = "add_bot" }); Say("请机器人入座"); break;
            case "seat_ready": Send(new { type = "ready", ready = true }); Say("已准备"); break;
            case "seat_unready": Send(new { type = "ready", ready = false }); Say("已取消准备"); break;
            case "seat_start": Send(new { type = "start" }); Say("开始游戏"); break;
            case "look": Send(new { type = "look" }); break;
            case "call": Send(new { type = "call" }); break;
            case "compare": Send(new { type = "compare" }); break;
            case "all_in": Send(new { type = "all_in" }); break;
            case "fold": Send(new { type = "fold" }); break;
            case "next": Send(new { type = "next" }); Say("再来一局"); break;
            // Speaks the summary and sends nothing.
            case "players": Say(PlayersText(m)); break;
        }
    }

    private string PlayersText(JsonElement msg)
    {
        // Without a players array the reply is a fixed "no game info yet" sentence.
        if (!msg.TryGetProperty("players", out var arr) || arr.ValueKind != JsonValueKind.Array) return "还没有牌局信息";
        // A missing my_seat reads as 0 here, the same as a real seat 0.
        int mySeat = Int(msg, "my_seat");
        var parts = new List<string>();
        foreach (var p in arr.EnumerateArray())
        {
            int seat = Int(p, "seat");
            // The player's own entry is called "you"; a nameless seat falls back to its seat
            // number counted from 1, so seat 0 becomes seat one.
            string name = seat == mySeat ? "你" : Str(p, "name");
            if (name.Length == 0) name = CnText.Zh(seat + 1) + "号座位";
            string gender = Str(p, "gender_cn");
            parts.Add(name + (gender.Length > 0 ? "（" + gender + "）" : "") + "：" + Str(p, "state")
                      + "，已投 " + CnText.Num(Int(p, "total")));
        }
        // Entries are joined with a Chinese semicolon, so they are read as one sentence.
        return string.Join("；", parts);
    }

    private static List<int> IntList(JsonElement el, string p)
    {
        var r = new List<int>();
        // Non-number items are skipped, and numbers are truncated to int through double.
        if (el.TryGetProperty(p, out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var x in a.EnumerateArray()) if (x.ValueKind == JsonValueKind.Number) r.Add((int)x.GetDouble());
        return r;
    }

    // ---------- 服务端下发的菜单 ----------
    private static bool HasRows(JsonElement el)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty("rows", out var r)
           && r.ValueKind == JsonValueKind.Array && r.GetArrayLength() > 0;

    /// <summary>
    /// Rows without text are dropped. Rows with an object "msg" become action rows whose raw JSON
    /// is sent back as-is.
    /// </summary>
    private static List<Row> RowsOf(JsonElement el)
    {
        var list = new List<Row>();
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty("rows", out var r)
            || r.ValueKind != JsonValueKind.Array) return list;
        foreach (var it in r.EnumerateArray())
        {
            string text = Str(it, "text");
            if (text.Length == 0) continue;
            var row = new Row { Text = text };
            if (it.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.Object)
            {
                row.Kind = "action";
                // Stored as raw text and parsed again in SendRaw when the row is chosen.
                row.Msg = m.GetRawText();     // 点这项时原样回发
            }
            list.Add(row);
        }
        return list;
    }

    private void MaybeShowMenu(JsonElement msg)
    {
        // 状态里带了 menu 就弹出底部菜单
        string title = "";
        var labels = new List<string>();
        var bodies = new List<string>();
        // Each item's label and body stay at the same index; an item whose msg is not an object
        // gets an empty body.
        if (msg.TryGetProperty("menu", out var menu) && menu.ValueKind == JsonValueKind.Object)
        {
            title = Str(menu, "title");
            if (menu.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var it in items.EnumerateArray())
                {
                    labels.Add(Str(it, "label"));
                    bodies.Add(it.TryGetProperty("msg", out var bm) && bm.ValueKind == JsonValueKind.Object
                        ? bm.GetRawText() : "");
                }
        }
        // Signature example: title "A" with labels "x" and "y" gives "A|x|y". A change in either
        // one opens a new popup.
        string sig = title + "|" + string.Join("|", labels);
        if (labels.Count == 0)
        {
            // When the state no longer carries a menu, any open popup is closed and the signature
            // is cleared.
            if (_menuSig.Length > 0) { _menuSig = ""; CloseMenu(); }
            return;
        }
        if (sig == _menuSig) return;             // 同一份菜单不重开（每条状态消息都会带着它）
        _menuSig = sig;
        Say(title.Length > 0 ? title : "选择要出的牌型");   // 只报标题
        var map = new List<(string Key, string Label)>();
        // Menu keys are the item indexes as strings, plus "cancel" added last.
        for (int i = 0; i < labels.Count; i++) map.Add((i.ToString(), labels[i]));
        map.Add(("cancel", "取消"));
        // Closes any previous popup before the new one is opened.
        CloseMenu();
        var pop = new BottomMenuControl(title.Length > 0 ? title : "选择要出的牌型", map);
        pop.Picked += key =>
        {
            // Cancel sends a combo message with index 0. It also clears _menuCtl only if this
            // popup is still the current one, so a newer popup is not forgotten.
            if (key == "cancel") { _menuSig = ""; if (ReferenceEquals(_menuCtl, pop)) _menuCtl = null; SendRaw("{\"type\":\"combo\",\"index\":0}"); FocusRows(); return; }
            // A pick whose body is empty, or whose index is out of range, sends nothing.
            if (int.TryParse(key, out int i) && i >= 0 && i < bodies.Count && bodies[i].Length > 0)
            {
                _menuSig = ""; if (ReferenceEquals(_menuCtl, pop)) _menuCtl = null; SendRaw(bodies[i]); FocusRows();
            }
        };
        // Closing the popup sends the same index-0 combo message as cancel.
        pop.Closed += () => { _menuSig = ""; if (ReferenceEquals(_menuCtl, pop)) _menuCtl = null; SendRaw("{\"type\":\"combo\",\"index\":0}"); FocusRows(); };
        _menuCtl = pop;
        MainWindow.ShowOverlay(pop);
    }

    private void CloseMenu()
    {
        // The reference is cleared even if Close throws.
        try { _menuCtl?.Close(true); } catch { }   // true → 静默关闭弹层
        _menuCtl = null;
    }

    private void SendRaw(string json)
    {
        // The JSON is parsed again and the cloned root is sent. Parse or send errors are
        // swallowed, so a bad packet is simply not sent.
        if (_ws is null || !_ws.IsOpen) { Say("还没连上牌桌，稍等"); return; }
        try
        {
            // 原样回发菜单项带的包
            using var doc = JsonDocument.Parse(json);
            _ws.Send(doc.RootElement.Clone());
        }
        catch { }
    }

    private void Send(object payload)
    {
        // Both send paths speak a "not connected yet" notice instead of sending when the socket is
        // missing or closed.
        if (_ws is null || !_ws.IsOpen) { Say("还没连上牌桌，稍等"); return; }
        _ws.Send(payload);
    }

    // ---------- 语音 ----------
    private string _lastRoomText = "";
    /// <summary>
    /// Together with _lastSaidAt, this lets Say drop a repeat of the same sentence within 2
    /// seconds.
    /// </summary>
    private string _lastSaid = "";
    private DateTime _lastSaidAt = DateTime.MinValue;   // 同一句 2 秒内不重念
    /// <summary>
    /// The last status text spoken, compared in HandleState so the same status is not repeated.
    /// </summary>
    private string _lastSaidStatus = "";
    /// <summary>
    /// Signature of the menu on screen; an empty value means no popup.
    /// </summary>
    private string _menuSig = "";
    private string _statusText = "";   // 当前 state 自带的提示句
    private long _lastActionSeq = -1;  // 动作音效序号
    private long _lastDealSeq = -1;    // 上次发牌序号
    private int _resultSfxSeq = -1;    // 上次结算音的局序号
    /// <summary>
    /// -1 means the player has not sat down.
    /// </summary>
    private int _mySeat = -1;
    /// <summary>
    /// -1 until a room message supplies a numeric host_seat.
    /// </summary>
    private int _hostSeat = -1;
    /// <summary>
    /// Replaced by every room message and read by RenderSeating and PickSeat.
    /// </summary>
    private List<JsonElement> _seats = new();

    private void Say(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // A different sentence is always spoken; the same sentence is skipped when it was said
        // less than 2 seconds ago.
        if (text == _lastSaid && (DateTime.Now - _lastSaidAt).TotalSeconds < 2) { Dbg.Log("SAY-SKIP", text); return; }
        Dbg.Log("SAY", text);
        _lastSaid = text;
        _lastSaidAt = DateTime.Now;
        // 写进 live region 并发出变更事件，让读屏软件念出来
        try
        {
            // The text is set only when it changed, but the event below is raised in both cases,
            // so a repeat after 2 seconds is still announced.
            if (LiveMsg.Text != text) LiveMsg.Text = text;
            // Uses the existing peer for LiveMsg, or creates one, and caches it for later calls.
            _livePeer ??= UIElementAutomationPeer.FromElement(LiveMsg)
                          ?? UIElementAutomationPeer.CreatePeerForElement(LiveMsg);
            _livePeer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch { }
    }

    // ---------- 小工具 ----------
    private static int Int(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : 0;

    /// <summary>
    /// Missing or non-numeric values read as -1 here, while Int above reads them as 0. The sequence
    /// checks depend on -1 meaning "none".
    /// </summary>
    private static long Long(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? (long)v.GetDouble() : -1;

    /// <summary>
    /// Only a JSON true counts; a missing field, false, or a string "true" all read as false.
    /// </summary>
    private static bool Bool(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns "" for a missing field or a non-string value, never null.
    /// </summary>
    private static string Str(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Non-string items are skipped, so the result holds only strings and may be shorter than the
    /// array.
    /// </summary>
    private static List<string> StrList(JsonElement el, string p)
    {
        var list = new List<string>();
        if (el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Array)
            foreach (var x in v.EnumerateArray()) if (x.ValueKind == JsonValueKind.String) list.Add(x.GetString() ?? "");
        return list;
    }
    /// <summary>
    /// 列表里的一行。Text 改动会通知绑定，Apply 就地改 Text 时界面跟着刷新而不丢选中。
    /// </summary>
    public sealed class Row : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Only Text raises PropertyChanged; Apply changes the other properties in place without
        /// notifying.
        /// </summary>
        private string _text = "";
        public string Text
        {
            get => _text;
            set { if (_text != value) { _text = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text))); } }
        }
        /// <summary>
        /// Any value other than "info" makes the row selectable by SelectFirstActionable, but
        /// OnPreviewKeyDown runs only rows whose Kind is exactly "action".
        /// </summary>
        public string Kind { get; set; } = "info";   // action = 可操作项（Enter 执行）
        public string Act { get; set; } = "";
        /// <summary>
        /// Used only by seat rows; -1 elsewhere.
        /// </summary>
        public int Index { get; set; } = -1;
        public string Msg { get; set; } = "";        // 服务端菜单项的原始包：选中后回发这个
        /// <summary>
        /// Returns Text, so the row's string form is its visible label.
        /// </summary>
        public override string ToString() => Text;
    }
}
