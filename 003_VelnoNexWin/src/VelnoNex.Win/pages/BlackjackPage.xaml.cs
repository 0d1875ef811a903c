/*
 * Runs one card-table screen for a screen-reader user: a websocket connection to the table
 * delivers JSON messages, and each one updates page state and is rendered as a list of spoken
 * rows. Enter on an action row sends a message back. The loop is Loaded → ConnectAsync → OnWs,
 * which stores the latest room or bj_state message and switches the seating, dealing and settling
 * flags. Render then rebuilds _rows from those flags, and Apply copies the result into the bound
 * _shown collection in place, so focus stays put. DealThenShowAsync and SettleIfEnded hold the
 * rows back until the deal or result sound has played. Say sends every spoken line through one
 * live region, with a two-second repeat filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace VelnoNex.Win
{
    /// <summary>
    /// 21 点 / 斗地主牌桌。服务端下发了行（<see cref="UiKit.RowDef"/>）就照着出，这里负责：
    ///   1) 房间未开局时出入座行，开局后把 bj_state 渲染成可朗读的行；
    ///   2) 收到新一副牌时先播发牌音，发牌结束再出行；结算音放完再出按钮。
    ///
    /// 台面顶端的"发牌区"（BoardBox）只显示几行桌面文字。
    /// </summary>
    public partial class BlackjackPage : Page
    {
        /// <summary>
        /// One list entry. Instances in _shown are reused across renders and overwritten by Apply,
        /// so only Text raises a change notification; Kind, Act, Msg and Index change silently and
        /// are read only when Enter is pressed.
        /// </summary>
        public sealed class Row : INotifyPropertyChanged
        {
            private string _text = "";

            /// <summary>界面上要朗读的文字。改了会发 PropertyChanged，让列表原地刷新。</summary>
            public string Text
            {
                get => _text;
                set
                {
                    // Skipping equal values means Apply can rewrite every row on each render
                    // without firing change events for rows whose text did not change.
                    if (_text != value)
                    {
                        _text = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
                    }
                }
            }

            /// <summary>info（只读提示行）/ action（按回车执行）。</summary>
            public string Kind { get; set; } = "info";
            /// <summary>动作键：hit/stand/bet_20/seat_pick/... —— 由 DoAction 分发。</summary>
            public string Act { get; set; } = "";
            /// <summary>带载荷的动作：整条 JSON 消息，直接发给服务器。</summary>
            public string Msg { get; set; } = "";
            /// <summary>action 行带的序号（座位号等）。</summary>
            public int Index { get; set; } = -1;

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Returns the spoken text, so anything that turns a row into a string shows what would
            /// be read.
            /// </summary>
            public override string ToString() => Text;
        }

        /// <summary>
        /// Read once when the page is built; a later change to the session name does not reach the
        /// connection query string.
        /// </summary>
        private readonly string _name = SessionState.GameName;
        private readonly string _game;   // bj / ddz
        private readonly string _mode;   // 连接时带给服务器的 mode
        private readonly int _table;
        /// <summary>
        /// Chooses the websocket path form in ConnectAsync and whether the page starts in seating
        /// mode.
        /// </summary>
        private readonly bool _room;

        /// <summary>
        /// Replaced on every ConnectAsync; the previous socket is closed first.
        /// </summary>
        private GameWs _ws;
        /// <summary>
        /// Set only while DoAction runs, so an Enter that arrives during it is ignored.
        /// </summary>
        private bool _busy;
        private string _statusText = "";
        /// <summary>
        /// Tells whether _last holds a bj_state yet; until then _last is a default JsonElement.
        /// </summary>
        private bool _hasLast;
        private JsonElement _last;
        private JsonElement _lastRoom;

        // 发牌 / 结算状态
        private bool _dealing;
        /// <summary>本局结算音播放中：行列表清空，放完再出。</summary>
        private bool _settling;
        /// <summary>
        /// Sequence numbers start at -1, which is also what Long returns for a missing field, so
        /// messages without these fields never register as new.
        /// </summary>
        private long _lastActionSeq = -1;
        private long _lastDealSeq = -1;
        /// <summary>
        /// Holds the deal sequence that has already been settled, so each deal plays its result
        /// sound and clears the rows only once.
        /// </summary>
        private int _resultSfxSeq = -1;
        /// <summary>结算回调丢了就靠它兜底出按钮（见 SettleIfEnded）。</summary>
        private DispatcherTimer _settleFallback;

        // 邀人入座（房间未开局时显示）
        private bool _seating;
        /// <summary>
        /// Set only locally by PickSeat, never from room messages, so it records the seat this
        /// client asked for.
        /// </summary>
        private int _mySeat = -1;
        /// <summary>
        /// Taken from room messages; it keeps its old value when a room message has no numeric
        /// host_seat.
        /// </summary>
        private int _hostSeat = -1;
        private List<JsonElement> _seats = new List<JsonElement>();

        // 牌桌列表。个数不变就原地改 Text，这样键盘焦点停在原来的行上，不用整个换 ItemsSource。
        private readonly ObservableCollection<Row> _shown = new ObservableCollection<Row>();
        /// <summary>
        /// Scratch list rebuilt from scratch by every Render; Apply merges it into _shown, and any
        /// extra Row objects it appends become the long-lived instances.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();

        // 播报去重：同一句 2 秒内不重复。
        private string _lastSaid = "";
        /// <summary>
        /// MinValue makes the first Say always pass the two-second repeat check.
        /// </summary>
        private DateTime _lastSaidAt = DateTime.MinValue;

        /// <summary>
        /// A blank game or mode falls back to "bj". With room true the page starts in seating mode.
        /// KeepAlive keeps this instance when navigating away, so Loaded and Unloaded can each fire
        /// more than once.
        /// </summary>
        public BlackjackPage(string game, string mode,
            int table, string title = "", bool room = true)
        {
            InitializeComponent();
            _game = string.IsNullOrWhiteSpace(game) ? "bj" : game.Trim();
            _mode = string.IsNullOrWhiteSpace(mode) ? "bj" : mode.Trim();
            _table = table;
            _room = room;
            _seating = room;
            Title = title.Length > 0 ? title : "21点";
            KeepAlive = true;

            // Loaded fires again when the user returns to the kept-alive page; it reconnects only
            // when there is no open socket.
            Loaded += async (_, _) =>
            {
                if (_ws != null && _ws.IsOpen)
                {
                    return;
                }
                await ConnectAsync();
            };
            // 离开页面：起身、断开连接、清掉排队的声音。
            Unloaded += (_, _) =>
            {
                // Each teardown step has its own try, so a failing stand_up send does not skip
                // Close or the sound-queue clear.
                try
                {
                    if (_ws != null && _ws.IsOpen)
                    {
                        _ws.Send(new { type = "stand_up" });
                    }
                }
                catch
                {
                }
                try
                {
                    _ws?.Close();
                }
                catch
                {
                }
                Sound.QueueClear();
            };
        }

        /// <summary>
        /// Closes any earlier socket, then builds the path. Room tables use /ws/table_{n} and
        /// others /ws/{n}, with mode, name and gender escaped as query values; for example table 3
        /// in room mode gives "/ws/table_3?mode=…&amp;name=…&amp;gender=…". OnWs receives messages
        /// and DieBack receives close reasons.
        /// </summary>
        private async System.Threading.Tasks.Task ConnectAsync()
        {
            try
            {
                _ws?.Close();
            }
            catch
            {
            }
            string path = (_room ? $"/ws/table_{_table}" : $"/ws/{_table}")
                + "?mode=" + Uri.EscapeDataString(_mode)
                + "&name=" + Uri.EscapeDataString(_name)
                + "&gender=" + Uri.EscapeDataString(SessionState.Gender);
            _ws = await GameWs.ConnectAsync(
                 path,
                 Dispatcher,
                 OnWs,
                 why => DieBack(why));
            // A null result means the connection failed, and the user is told how to leave.
            if (_ws == null)
            {
                Say("进不去牌桌（网络或服务器问题），按退格返回");
            }
        }

        /// <summary>
        /// Close callback passed to GameWs: speaks the reason with the back-key hint appended.
        /// </summary>
        private void DieBack(string why)
        {
            Say(why + "，按退格返回");
        }

        /// <summary>
        /// Dispatches on the message's type field; unknown types are ignored.
        /// </summary>
        private void OnWs(JsonElement msg)
        {
            switch (Str(msg, "type"))
            {
                case "room_tts":
                    {
                        string tts = Str(msg, "tts");
                        if (tts.Length > 0)
                        {
                            // Presence announcements go to their own TTS channel instead of Say,
                            // so they bypass the repeat filter and leave the live region
                            // untouched.
                            LocalTts.SpeakOnChannel("room_presence", tts); // 别人坐下/走了
                        }
                        break;
                    }
                case "room":
                    // Kept for RenderSeating, which draws server-supplied rows from the last room
                    // message.
                    _lastRoom = msg.Clone();
                    HandleRoom(msg);
                    break;
                case "bj_state":
                    _last = msg.Clone();
                    _hasLast = true;
                    // Any game state ends seating mode, even if no room message has said started.
                    _seating = false;
                    _statusText = Str(msg, "text");
                    // 新的一副牌：记下序号，重置结算状态
                    long dealSeq = Long(msg, "deal_seq");
                    // A new deal needs a non-negative deal_seq different from the last one. For
                    // example, last 4 and incoming 5 is fresh, and 5 again is not. An ended state
                    // is never fresh, and then _lastDealSeq is not advanced.
                    bool fresh = dealSeq != _lastDealSeq && dealSeq >= 0;
                    if (Bool(msg, "ended"))
                    {
                        fresh = false;
                    }
                    if (fresh)
                    {
                        _lastDealSeq = dealSeq;
                        _settling = false;
                    }
                    long actionSeq = Long(msg, "action_seq");
                    // Action sounds play only on non-fresh states whose action_seq changed. A
                    // fresh deal does not record its action_seq, so the first state after a deal
                    // plays its sound whenever its action_seq differs from the last one stored.
                    if (!fresh && actionSeq != _lastActionSeq)
                    {
                        _lastActionSeq = actionSeq;
                        List<string> sfx = StrList(msg, "action_sfx");
                        if (sfx.Count > 0)
                        {
                            Sound.QueueVoice(sfx, Pack(msg), null);
                        }
                    }

                    // Renders before DealThenShowAsync sets _dealing; that method renders again at
                    // once, so the dealing placeholder replaces these rows right away.
                    Render();
                    if (fresh)
                    {
                        _ = DealThenShowAsync(msg); // 发牌：行在发牌音放完后才出
                    }
                    else if (!_dealing && !_settling && _statusText.Length > 0)
                    {
                        Say(_statusText);
                    }
                    // Runs after the render above, so on the first ended state the rows just drawn
                    // are cleared again until the result sound ends.
                    SettleIfEnded(msg, dealSeq);
                    break;
                case "bid_request":
                case "your_turn":
                    // These types only redraw from the stored state; their own payload is not
                    // read.
                    Render();
                    break;
                case "info":
                case "error":
                    {
                        string t = Str(msg, "text");
                        List<string> v = StrList(msg, "voice");
                        string s = Str(msg, "sfx");
                        // The sound effect is queued first; a voice list takes precedence over
                        // plain text, and text goes through Say only when there is no voice list.
                        if (s.Length > 0)
                        {
                            Sound.QueueSfx(s);
                        }
                        if (v.Count > 0)
                        {
                            Sound.QueueVoice(v, Pack(msg), null);
                        }
                        else if (t.Length > 0)
                        {
                            Say(t);
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// 结算开始（bj_state.ended 且这副牌还没结算过）→ 先清空行，放完结算音再出按钮。
        /// </summary>
        private void SettleIfEnded(JsonElement msg, long dealSeq)
        {
            // Returns unless the state is ended and this deal has not been settled yet. Because
            // _resultSfxSeq starts at -1, an ended state without deal_seq (read as -1) is treated
            // as already settled.
            if (!Bool(msg, "ended") || _resultSfxSeq == dealSeq)
            {
                return;
            }
            _resultSfxSeq = (int)dealSeq;
            string resultSfx = "";
            if (msg.TryGetProperty("settle", out JsonElement settle) && settle.ValueKind == JsonValueKind.Object)
            {
                resultSfx = Str(settle, "sfx");
            }

            // Setting the flag before Render makes Render empty the list, so buttons from the
            // finished round cannot be pressed.
            _settling = true;
            Render();   // 立刻清空行，免得还能点上一帧的按钮
            if (resultSfx.Length > 0)
            {
                Sound.QueueSfx(resultSfx, SettleDone);   // 放完再出按钮
            }
            else
            {
                // With no result sound, SettleDone runs at once. The fallback timer below is still
                // started, but when it fires SettleDone finds _settling already false and only
                // stops the timer.
                SettleDone();
            }
            // 结算回调要是丢了，2.5 秒兜底保证按钮一定出来
            try
            {
                _settleFallback?.Stop();
            }
            catch
            {
            }
            // Any earlier fallback was stopped above, so at most one timer is pending; whichever
            // of it and the sound callback comes first does the work.
            _settleFallback = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _settleFallback.Tick += (_, _) =>
            {
                _settleFallback?.Stop();
                SettleDone();
            };
            _settleFallback.Start();
        }

        /// <summary>结算播报完：重新出行、读状态、把焦点放回列表。</summary>
        private void SettleDone()
        {
            // Safe to call twice: the first call clears _settling and redraws, and any later call
            // only stops the timer and returns.
            try
            {
                _settleFallback?.Stop();
            }
            catch
            {
            }
            _settleFallback = null;
            if (!_settling)
            {
                return;
            }
            _settling = false;
            Render();
            if (_statusText.Length > 0)
            {
                Say(_statusText);
            }
            FocusRows();
        }

        /// <summary>
        /// 发牌：先放发牌音，等它放完（最少 300ms、最多 4 秒）再出行并读状态。
        /// </summary>
        private async System.Threading.Tasks.Task DealThenShowAsync(JsonElement msg)
        {
            // PlaySfxKeys' return value is used as milliseconds and clamped to 300–4000. For
            // example, 2500 waits 2500, no cues (0) waits 300, and 6000 waits 4000. The caller
            // does not await this, so OnWs returns while the deal sound plays.
            _dealing = true;
            List<string> cues = StrList(msg, "deal_sfx");
            int playMs = cues.Count > 0 ? Sound.PlaySfxKeys(cues) : 0;
            Render();   // 立刻显示"发牌中"
            await System.Threading.Tasks.Task.Delay(Math.Max(300, Math.Min(playMs, 4000)));
            _dealing = false;
            Render();
            if (_statusText.Length > 0)
            {
                Say(_statusText);
            }
        }

        /// <summary>
        /// Picks the voice pack name: action_voice, then voice, then the session gender. Str reads
        /// only string values, so an array-valued voice field, like the one info messages carry,
        /// falls through to the next choice.
        /// </summary>
        private string Pack(JsonElement msg)
        {
            string voice = Str(msg, "action_voice");
            if (voice.Length == 0)
            {
                voice = Str(msg, "voice");
            }
            if (voice.Length == 0)
            {
                voice = SessionState.Gender == "female" ? "female" : "male";
            }
            return voice;
        }

        // ===== 界面 =====

        private void Render()
        {
            // Builds rows in strict priority: settling (empty), then seating, then the no-state
            // placeholder, then server-supplied rows, then the built-in blackjack layout. Every
            // path ends in Apply.
            _rows.Clear();
            if (_settling)
            {
                // 结算播报中：行列表清空，等 SettleDone 再出。
                Apply();
                return;
            }
            if (_seating)
            {
                RenderSeating();
                Apply();
                return;
            }
            if (!_hasLast)
            {
                _rows.Add(new Row { Text = "正在发牌…" });
                BoardBox.Visibility = Visibility.Collapsed;
                Apply();
                return;
            }
            // The board is updated before the dealing check, so it refreshes even while rows are
            // held back.
            ShowBoard(_last);

            // 服务端下发了行就照着出（所有牌桌游戏共用）。
            if (UiKit.HasRows(_last))
            {
                if (_dealing)
                {
                    _rows.Add(new Row { Text = "发牌中…" });
                    Apply();
                    return;
                }
                // A row without an explicit kind counts as an action if it has an act or a
                // payload, otherwise it is info.
                foreach (UiKit.RowDef rd in UiKit.Rows(_last))
                {
                    _rows.Add(new Row
                    {
                        Text = rd.Text,
                        Kind = rd.Kind.Length > 0 ? rd.Kind : (rd.Act.Length > 0 || rd.Payload.Length > 0 ? "action" : "info"),
                        Act = rd.Act,
                        Msg = rd.Payload,
                        Index = rd.Index
                    });
                }
                Apply();
                return;
            }

            // Built-in layout order: status line, action choices, read-only hand lines, then the
            // query rows.
            if (_statusText.Length > 0)
            {
                _rows.Add(new Row { Text = _statusText });
            }
            if (_dealing)
            {
                _rows.Add(new Row { Text = "发牌中…" });
                Apply();
                return;
            }

            JsonElement m = _last;
            string phase = Str(m, "phase");
            bool ended = Bool(m, "ended");
            List<string> myCards = StrList(m, "player");
            int myValue = Int(m, "player_value");
            List<string> dealerCards = StrList(m, "dealer");

            // 保险
            if (Bool(m, "can_insure"))
            {
                _rows.Add(new Row { Text = "买保险 " + CnText.Num(Int(m, "ins_amount")), Kind = "action", Act = "ins_yes" });
                _rows.Add(new Row { Text = "不买保险", Kind = "action", Act = "ins_no" });
            }
            // 下注：每档一个动作
            if (Bool(m, "can_bet"))
            {
                // The amount is encoded in the act, for example 50 becomes "bet_50", and DoAction
                // parses it back out.
                foreach (int b in IntList(m, "bet_options"))
                {
                    _rows.Add(new Row { Text = "下注 " + CnText.Num(b), Kind = "action", Act = "bet_" + b });
                }
            }
            if (phase == "bidding" && !ended && Bool(m, "can_bid"))
            {
                _rows.Add(new Row { Text = "当庄家", Kind = "action", Act = "bid_accept" });
                _rows.Add(new Row { Text = "不要庄家", Kind = "action", Act = "bid_decline" });
            }
            if (Bool(m, "can_hit"))
            {
                _rows.Add(new Row { Text = "要牌", Kind = "action", Act = "hit" });
                _rows.Add(new Row { Text = "停牌", Kind = "action", Act = "stand" });
                if (Bool(m, "can_double"))
                {
                    _rows.Add(new Row { Text = "加倍", Kind = "action", Act = "double" });
                }
                if (Bool(m, "can_split"))
                {
                    _rows.Add(new Row { Text = "分牌", Kind = "action", Act = "split" });
                }
                if (Bool(m, "can_surrender"))
                {
                    _rows.Add(new Row { Text = "投降", Kind = "action", Act = "surrender" });
                }
            }

            // 只读行
            List<string> doudizhuHandRows = HandRows(m);
            // Per-hand lines, which cover split and doubled hands, replace the single player-card
            // line whenever player_hands yields any non-empty hand.
            if (doudizhuHandRows.Count > 0)
            {
                foreach (string myRow in doudizhuHandRows)
                {
                    _rows.Add(new Row { Text = myRow });
                }
            }
            else if (myCards.Count > 0)
            {
                _rows.Add(new Row { Text = "我的牌：" + string.Join("、", myCards) + "，" + CnText.Num(myValue) + " 点" });
            }
            if (dealerCards.Count > 0)
            {
                _rows.Add(new Row { Text = "庄家：" + string.Join("、", dealerCards) });
            }
            if (Int(m, "my_ins") > 0)
            {
                _rows.Add(new Row { Text = "已买保险 " + CnText.Num(Int(m, "my_ins")) });
            }

            // 可动作
            _rows.Add(new Row { Text = "闲家点数", Kind = "action", Act = "counts" });
            // These query rows are always present; DoAction answers them by speaking from _last
            // without sending anything.
            _rows.Add(new Row { Text = "庄家点数", Kind = "action", Act = "dealer" });
            _rows.Add(new Row { Text = "报倍数", Kind = "action", Act = "bet" });
            if (ended)
            {
                _rows.Add(new Row { Text = "再来一局", Kind = "action", Act = "next" });
            }
            Apply();
        }

        /// <summary>台面顶端"发牌区"：最多三行桌面文字，全空就收起。</summary>
        private void ShowBoard(JsonElement msg)
        {
            // Only the first three board lines are shown and missing ones are blanked; a list of
            // only empty strings hides the box, the same as no list.
            List<string> lines = StrList(msg, "board");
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

        /// <summary>
        /// 把已有行原地改（改 Text 触发 INotifyPropertyChanged 刷新文本），个数变了再增删。
        /// </summary>
        private void Apply()
        {
            // Merges _rows into _shown in three steps. For example, with 5 shown and 3 new, rows
            // 0–2 are overwritten and 4 and 3 are removed; with 2 shown and 4 new, rows 0–1 are
            // overwritten and _rows[2] and _rows[3] are appended.
            if (!ReferenceEquals(RowList.ItemsSource, _shown))
            {
                RowList.ItemsSource = _shown;
            }
            int n = Math.Min(_shown.Count, _rows.Count);
            for (int i = 0; i < n; i++)
            {
                Row dst = _shown[i], src = _rows[i];
                dst.Text = src.Text;
                dst.Kind = src.Kind;
                dst.Act = src.Act;
                dst.Msg = src.Msg;
                dst.Index = src.Index;
            }
            for (int i = _shown.Count - 1; i >= _rows.Count; i--)
            {
                _shown.RemoveAt(i);
            }
            for (int i = _shown.Count; i < _rows.Count; i++)
            {
                _shown.Add(_rows[i]);
            }

            // 选中项还在列表里就不动焦点；丢了（或还没选过）才落到第一条可动作行。
            if (RowList.SelectedItem is Row cur && _shown.Contains(cur))
            {
                // Row objects are reused, so a selected row that survives keeps its position even
                // if its content became a different action; focus moves only when the selected row
                // was removed or nothing was selected.
                return;
            }
            SelectFirstActionable();
        }

        /// <summary>选中第一条可动作行；一行也没有就不选，焦点放到列表上。</summary>
        private void SelectFirstActionable()
        {
            // Any kind other than "info" counts as actionable, including server-defined kinds.
            // With none found, the index -1 clears the selection.
            int idx = -1;
            for (int i = 0; i < _shown.Count; i++)
            {
                if (_shown[i].Kind != "info")
                {
                    idx = i;
                    break;
                }
            }
            RowList.SelectedIndex = idx;
            FocusRows();
        }

        /// <summary>
        /// 等布局完成后把焦点放到选中行的 ListBoxItem 上，没有就放到列表本身。
        /// </summary>
        private void FocusRows()
        {
            // With an empty list there is nothing to focus. Otherwise the work is deferred to
            // ApplicationIdle, and UpdateLayout runs before ContainerFromIndex so the item
            // container exists; any exception is swallowed.
            if (RowList.Items.Count == 0)
            {
                return;
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    RowList.UpdateLayout();
                    if (RowList.SelectedIndex < 0)
                    {
                        RowList.Focus();
                        return;
                    }
                    if (RowList.ItemContainerGenerator.ContainerFromIndex(RowList.SelectedIndex) is ListBoxItem item)
                    {
                        item.Focus();
                    }
                    else
                    {
                        RowList.Focus();
                    }
                }
                catch
                {
                }
            }), DispatcherPriority.ApplicationIdle);
        }

        // ===== 邀人入座（房间未开局）=====

        private void HandleRoom(JsonElement msg)
        {
            // A room message with started false puts the page back in seating mode. With started
            // true and no bj_state yet, Render falls through to the dealing placeholder.
            if (msg.TryGetProperty("host_seat", out JsonElement hs) && hs.ValueKind == JsonValueKind.Number)
            {
                _hostSeat = (int)hs.GetDouble();
            }
            bool started = Bool(msg, "started");
            _seating = !started;
            _seats = new List<JsonElement>();
            if (msg.TryGetProperty("seats", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement s in arr.EnumerateArray())
                {
                    _seats.Add(s.Clone());
                }
            }
            Render();
        }

        /// <summary>
        /// Server-supplied rows from the last room message take precedence. Otherwise it builds a
        /// header line, one row per seat, then bot, ready and start actions.
        /// </summary>
        private void RenderSeating()
        {
            if (UiKit.HasRows(_lastRoom))
            {
                foreach (UiKit.RowDef rd in UiKit.Rows(_lastRoom))
                {
                    _rows.Add(new Row
                    {
                        Text = rd.Text,
                        Kind = rd.Kind.Length > 0 ? rd.Kind : (rd.Act.Length > 0 || rd.Payload.Length > 0 ? "action" : "info"),
                        Act = rd.Act,
                        Msg = rd.Payload,
                        Index = rd.Index
                    });
                }
                return;
            }

            if (_seats.Count == 0)
            {
                _rows.Add(new Row { Text = "正在进入房间…" });
                return;
            }

            // 顶行：几人到场 / 我在几号位 / 可不可以开始
            int filled = 0;
            // A seat counts as filled when it has a non-empty name. For example, 4 seats with 3
            // named produce the "still short 1" text; the all-ready text is added only when every
            // seat is filled and every named seat is ready.
            foreach (JsonElement seatElement in _seats)
            {
                if (Str(seatElement, "name").Length > 0)
                {
                    filled++;
                }
            }
            var head = new StringBuilder();
            if (_mySeat < 0)
            {
                head.Append("选一个座位坐下");
            }
            else
            {
                head.Append("你在 ").Append(CnText.Zh(_mySeat + 1)).Append(" 号座位，");
                // The bounds check matters because _mySeat is chosen locally and the seat list
                // from a later room message may be shorter.
                head.Append(_mySeat < _seats.Count && Bool(_seats[_mySeat], "ready") ? "已准备" : "未准备");
            }
            if (filled < _seats.Count)
            {
                head.Append("，还差 ").Append(CnText.Num(_seats.Count - filled)).Append(" 人（可邀请机器人）");
            }
            else
            {
                bool fullReady = true;
                foreach (JsonElement s in _seats)
                {
                    if (Str(s, "name").Length > 0 && !Bool(s, "ready"))
                    {
                        fullReady = false;
                    }
                }
                if (fullReady)
                {
                    head.Append("，都准备好了，可以开始游戏");
                }
            }
            _rows.Add(new Row { Text = head.ToString() });

            // 每个座位一行，按回车坐下
            int firstEmpty = -1;
            // firstEmpty only decides whether the invite-bot row is offered.
            for (int i = 0; i < _seats.Count; i++)
            {
                JsonElement s = _seats[i];
                string occ = Str(s, "name");
                bool occupied = occ.Length > 0;
                if (!occupied && firstEmpty < 0)
                {
                    firstEmpty = i;
                }
                string line = CnText.Zh(i + 1) + "号座位：" + (occupied ? occ : "空着");
                if (occupied)
                {
                    if (i == _mySeat)
                    {
                        line += "·你";
                    }
                    if (i == _hostSeat)
                    {
                        line += "·房主";
                    }
                    if (Bool(s, "bot"))
                    {
                        line += "·机器人";
                    }
                    string gender = Str(s, "gender_cn");
                    if (gender.Length > 0)
                    {
                        line += "·" + gender;
                    }
                    // Your own readiness is already in the header, so it is not repeated on your
                    // seat line.
                    if (i != _mySeat)
                    {
                        line += Bool(s, "ready") ? "·已准备" : "·未准备";
                    }
                }
                // Every seat row is an action, occupied ones too; PickSeat decides what Enter does
                // on it.
                _rows.Add(new Row { Text = line, Kind = "action", Act = "seat_pick", Index = i });
            }
            if (firstEmpty >= 0)
            {
                _rows.Add(new Row { Text = "邀请机器人", Kind = "action", Act = "seat_bot" });
            }
            if (_mySeat >= 0)
            {
                bool ready = _mySeat < _seats.Count && Bool(_seats[_mySeat], "ready");
                _rows.Add(new Row { Text = ready ? "取消准备" : "准备", Kind = "action", Act = ready ? "seat_unready" : "seat_ready" });
                // Start is offered only when the locally chosen seat equals the host seat from the
                // server.
                if (_mySeat == _hostSeat)
                {
                    _rows.Add(new Row { Text = "开始游戏", Kind = "action", Act = "seat_start" });
                }
            }
        }

        /// <summary>
        /// Out-of-range seats are ignored. On an empty seat it records the seat and says it is
        /// seated before any server reply, so _mySeat can disagree with the server if the sit is
        /// refused.
        /// </summary>
        private void PickSeat(int seat)
        {
            if (seat < 0 || seat >= _seats.Count)
            {
                return;
            }
            if (Str(_seats[seat], "name").Length == 0)
            {
                _mySeat = seat;
                Send(new { type = "sit", seat });
                Say("已坐下");
            }
            else if (seat == _mySeat)
            {
                Say("这是你的座位");
            }
            else
            {
                Say("这个座位有人了：" + Str(_seats[seat], "name"));
            }
        }

        /// <summary>
        /// Tab and Space are swallowed so they neither move focus away nor activate the list item.
        /// Arrow keys pass through to the list's own navigation. Back and Escape go back. Only
        /// Enter acts on the selected row.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Tab / 空格一律拦掉。
            if (e.Key == Key.Tab)
            {
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Space)
            {
                e.Handled = true;
                return;
            }
            // 退格 / ESC：返回上一页
            if (e.Key == Key.Back || e.Key == Key.Escape)
            {
                e.Handled = true;
                Nav.GoBack();
                return;
            }
            if (e.Key is Key.Left or Key.Up or Key.Right or Key.Down)
            {
                return;
            }
            if (e.Key != Key.Enter)
            {
                return;
            }
            e.Handled = true;
            if (_busy)
            {
                return;
            }
            if (RowList.SelectedItem is not Row row)
            {
                return;
            }
            if (row.Kind == "action")
            {
                _busy = true;
                try
                {
                    DoAction(row);
                }
                finally
                {
                    _busy = false;
                }
            }
            else
            {
                // Enter on an info row only speaks a hint.
                Say("这是提示信息，选下面的操作");
            }
        }

        /// <summary>
        /// A row's Msg payload takes precedence and is parsed and sent as it is. If parsing throws,
        /// the row falls back to its Act. Bet acts are matched by prefix before the switch.
        /// </summary>
        private void DoAction(Row r)
        {
            if (r.Msg.Length > 0)
            {
                try
                {
                    Send(JsonDocument.Parse(r.Msg).RootElement);
                    return;
                }
                catch
                {
                }
            }
            JsonElement m = _hasLast ? _last : default;
            // AsSpan(4) skips "bet_", so "bet_100" sends amount 100; a non-numeric suffix matches
            // no case below and does nothing.
            if (r.Act.StartsWith("bet_") && int.TryParse(r.Act.AsSpan(4), out int bet))
            {
                Send(new { type = "bet", amount = bet });
                return;
            }
            switch (r.Act)
            {
                case "seat_pick":
                    PickSeat(r.Index);
                    break;
                case "seat_bot":
                    Send(new { type = "add_bot" });
                    Say("请机器人入座");
                    break;
                case "seat_ready":
                    Send(new { type = "ready", ready = true });
                    Say("已准备");
                    break;
                case "seat_unready":
                    Send(new { type = "ready", ready = false });
                    Say("已取消准备");
                    break;
                case "seat_start":
                    Send(new { type = "start" });
                    Say("开始游戏");
                    break;
                case "bid_accept":
                    Send(new { type = "bid", action = "accept" });
                    Say("当庄家");
                    break;
                case "bid_decline":
                    Send(new { type = "bid", action = "decline" });
                    Say("不要庄家");
                    break;
                case "hit":
                    Send(new { type = "hit" });
                    break;
                case "stand":
                    Send(new { type = "stand" });
                    break;
                case "double":
                    Send(new { type = "double" });
                    break;
                case "split":
                    Send(new { type = "split" });
                    break;
                case "surrender":
                    Send(new { type = "surrender" });
                    break;
                case "ins_yes":
                    Send(new { type = "insurance", buy = true });
                    Say("买保险");
                    break;
                case "ins_no":
                    Send(new { type = "insurance", buy = false });
                    Say("不买保险");
                    break;
                case "next":
                    Send(new { type = "next" });
                    Say("再来一局");
                    break;
                case "counts":
                    Say(HandsText(m));
                    break;
                case "dealer":
                    {
                        List<string> dc = StrList(m, "dealer");
                        // A missing dealer_value reads as -1 from Long, which selects the
                        // hidden-card wording instead of a total.
                        Say(dc.Count > 0
                            ? "庄家：" + string.Join("、", dc) + (Long(m, "dealer_value") >= 0 ? "，" + CnText.Num(Int(m, "dealer_value")) + " 点" : "，还有暗牌")
                            : "庄家还没定");
                        break;
                    }
                case "bet":
                    Say("你下注 " + CnText.Num(Int(m, "bet")) + "，余额 " + CnText.Num(Long(m, "balance")));
                    break;
            }
        }

        /// <summary>
        /// Builds one clause per entry in hands, joined with "；". Your own seat is named 你, and a
        /// nameless seat is described by seat+1 through CnText.Zh. A missing or non-array hands
        /// field gives the no-info text.
        /// </summary>
        private string HandsText(JsonElement msg)
        {
            if (!msg.TryGetProperty("hands", out JsonElement hands) || hands.ValueKind != JsonValueKind.Array)
            {
                return "还没有牌桌信息";
            }
            var lines = new List<string>();
            int mySeat = Int(msg, "my_seat");
            foreach (JsonElement h in hands.EnumerateArray())
            {
                int seat = Int(h, "seat");
                string name = seat == mySeat ? "你" : Str(h, "name");
                if (name.Length == 0)
                {
                    name = CnText.Zh(seat + 1) + "号座位";
                }
                string gender = Str(h, "gender_cn");
                string role = Str(h, "role");
                lines.Add(name + (gender.Length > 0 ? "（" + gender + "）" : "") + (role.Length > 0 ? "·" + role : "") + "：" + Str(h, "state") + "，" + CnText.Num(Int(h, "value")) + " 点");
            }
            return string.Join("；", lines);
        }

        /// <summary>
        /// A hand with no cards is skipped, but its index still counts, so numbering follows the
        /// server's order. A number is added only when the array holds more than one hand.
        /// </summary>
        private static List<string> HandRows(JsonElement msg)
        {
            var rows = new List<string>();
            if (!msg.TryGetProperty("player_hands", out JsonElement hands) || hands.ValueKind != JsonValueKind.Array)
            {
                return rows;
            }
            List<JsonElement> handList = hands.EnumerateArray().ToList();
            for (int i = 0; i < handList.Count; i++)
            {
                JsonElement hand = handList[i];
                List<string> cards = StrList(hand, "cards");
                if (cards.Count == 0)
                {
                    continue;
                }
                string prefix = handList.Count > 1 ? "我的牌（" + CnText.Zh(i + 1) + "）：" : "我的牌：";
                string line = prefix + string.Join("、", cards) + "，" + CnText.Num(Int(hand, "value")) + " 点";
                if (Bool(hand, "doubled"))
                {
                    line += "（已加倍）";
                }
                if (Bool(hand, "done"))
                {
                    line += "（已停牌）";
                }
                rows.Add(line);
            }
            return rows;
        }

        /// <summary>
        /// Non-numeric entries are skipped, and fractional values are truncated by the int cast.
        /// </summary>
        private static List<int> IntList(JsonElement el, string p)
        {
            var result = new List<int>();
            if (el.TryGetProperty(p, out JsonElement a) && a.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement v in a.EnumerateArray())
                {
                    if (v.ValueKind == JsonValueKind.Number)
                    {
                        result.Add((int)v.GetDouble());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// When the socket is not open, the message is dropped and the user is asked to wait;
        /// nothing is queued for later.
        /// </summary>
        private void Send(object payload)
        {
            if (_ws == null || !_ws.IsOpen)
            {
                Say("还没连上牌桌，稍等");
                return;
            }
            _ws.Send(payload);
        }

        /// <summary>
        /// Every spoken line goes through here. Empty text is ignored, and the same text within two
        /// seconds of the last announcement is dropped, whichever path produced it.
        /// </summary>
        private void Say(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // 同一句 2 秒内不重播。
            if (text == _lastSaid && (DateTime.Now - _lastSaidAt).TotalSeconds < 2)
            {
                return;
            }
            _lastSaid = text;
            _lastSaidAt = DateTime.Now;
            try
            {
                // 换 LiveMsg 的文字再发 LiveRegionChanged，让读屏软件读出来。
                if (LiveMsg.Text != text)
                {
                    // Text is only replaced when it changed, but the LiveRegionChanged event is
                    // raised in either case, so the same sentence said again after two seconds is
                    // announced again.
                    LiveMsg.Text = text;
                }
                var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(LiveMsg)
                    ?? System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(LiveMsg);
                peer?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Missing or non-numeric fields read as 0; values are truncated through a double cast.
        /// </summary>
        private static int Int(JsonElement el, string p) =>
            el.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.Number
                ? (int)v.GetDouble()
                : 0;

        /// <summary>
        /// Unlike Int, a missing field reads as -1, which the sequence checks and the dealer_value
        /// test rely on.
        /// </summary>
        private static long Long(JsonElement el, string p) =>
            el.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.Number
                ? (long)v.GetDouble()
                : -1;

        /// <summary>
        /// Only a literal JSON true counts; a missing field, false, strings and numbers are all
        /// false.
        /// </summary>
        private static bool Bool(JsonElement el, string p) =>
            el.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Missing, null or non-string fields read as an empty string, which callers use as
        /// "absent".
        /// </summary>
        private static string Str(JsonElement el, string p) =>
            el.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? ""
                : "";

        /// <summary>
        /// Non-string entries are skipped, so a mixed array returns only its strings, in order.
        /// </summary>
        private static List<string> StrList(JsonElement el, string p)
        {
            var result = new List<string>();
            if (el.TryGetProperty(p, out JsonElement a) && a.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement v in a.EnumerateArray())
                {
                    if (v.ValueKind == JsonValueKind.String)
                    {
                        result.Add(v.GetString() ?? "");
                    }
                }
            }

            return result;
        }
    }
}
