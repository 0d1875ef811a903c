/*
 * Runs a keyboard-and-speech card table page driven by a WebSocket game server. Server messages
 * arrive in OnWs, which stores the latest state snapshot, queues sounds and speech, and calls
 * Render to rebuild a flat list of Row items. Apply merges those rows into the observable list
 * bound to RowList and decides which row gets keyboard focus. OnPreviewKeyDown turns Enter on a
 * row into a server message through DoCard, DoAction or SendPayload. Render lets the dealing,
 * settling, disconnected and room seating modes take precedence over the normal rows, and sequence
 * numbers from state messages keep deal, action, lord and result audio from replaying.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace VelnoNex.Win;

public partial class CardTablePage : Page, IFocusablePage
{
    /// <summary>
    /// Suit prefixes that PointOf strips from a card string before mapping the remaining rank; a
    /// card with none of these prefixes is mapped as a whole.
    /// </summary>
    private static readonly string[] Suits = { "黑桃", "红桃", "梅花", "方块" };

    private readonly string _game;
    private readonly string _mode;
    private readonly int _table;
    /// <summary>
    /// Set once at construction, so the name sent in the connect query is whatever SessionState
    /// held when the page was built.
    /// </summary>
    private readonly string _name = SessionState.GameName;
    private readonly string _title;
    private GameWs? _ws;
    /// <summary>
    /// Time of the last accepted Enter press; OnPreviewKeyDown ignores another Enter within 400 ms
    /// of it.
    /// </summary>
    private DateTime _lastActAt = DateTime.MinValue;
    /// <summary>
    /// Scratch list that every Render clears and refills; Apply copies it into _shown, which is the
    /// collection actually bound to RowList.
    /// </summary>
    private readonly List<Row> _rows = new();
    private readonly ObservableCollection<Row> _shown = new();
    /// <summary>
    /// Set by Render when the state's phase differs from the previous one; Apply then moves the
    /// selection to the first actionable row instead of keeping the old one.
    /// </summary>
    private bool _phaseChanged;
    private string _lastPhase = "";
    private string _statusText = "";
    /// <summary>
    /// Sequence sentinels start at -1, which is also what Long returns for an absent field. A state
    /// without deal_seq therefore never counts as a new deal, while the first state with deal_seq 0
    /// does.
    /// </summary>
    private long _lastDealSeq = -1;
    /// <summary>
    /// Deal sequence whose end-of-game result handling has already started, so a repeated ended
    /// state for the same deal settles only once.
    /// </summary>
    private long _resultSfxSeq = -1;
    private long _lastActionSeq = -1;
    /// <summary>
    /// Deal sequence whose lord announcement voice has already been queued.
    /// </summary>
    private long _lordDoneDealSeq = -1;
    private List<string> _lastVoiceKeys = new();
    private string _lastVoicePack = "";
    /// <summary>
    /// Latest full state snapshot, cloned so it stays usable after the message document is gone;
    /// _hasLast guards every read of it.
    /// </summary>
    private JsonElement _last;
    private bool _hasLast;
    /// <summary>
    /// True when the latest state is marked event_only. OnWs then only refreshes the board, and
    /// Apply forces selection and focus onto the first row.
    /// </summary>
    private bool _eventOnly;
    /// <summary>
    /// True while DealThenShowAsync plays the deal sound. Render shows only a dealing row, and the
    /// key handler swallows everything except quit and arrow navigation.
    /// </summary>
    private bool _dealing;
    /// <summary>
    /// Group text and group size remembered by DoCard. ShowCombos and ShowComboMenu read them when
    /// the server's combos reply arrives, to title the menu and to decide whether to skip it.
    /// </summary>
    private string _comboCard = "";
    private int _comboGroupCount = 1;
    /// <summary>
    /// Card indices from the last hint_result. When non-empty and it is the player's turn in the
    /// playing phase, Render puts a one-press "play the hint" row at the top.
    /// </summary>
    private List<int> _hintIdx = new();
    private string _hintText = "";
    private bool _focusHintRow;
    /// <summary>
    /// _quitPending is true only during a runaway quit. Any error or info text arriving meanwhile
    /// sets _quitAcked, which ends QuitTableAsync's wait early.
    /// </summary>
    private bool _quitPending;
    private bool _quitAcked;
    /// <summary>
    /// _room selects the table_ endpoint and enables seating. _seating stays true until a state
    /// message arrives or a room message reports started.
    /// </summary>
    private bool _room;
    private bool _seating;
    /// <summary>
    /// Seat index chosen in PickSeat, -1 while not seated; _hostSeat comes from room messages.
    /// </summary>
    private int _mySeat = -1;
    private int _hostSeat = -1;
    private List<JsonElement> _seats = new();
    /// <summary>
    /// Whether the bid row offers "call" (true) or "rob" (false). It resets to true on each new
    /// deal and is overwritten by bid_can_call or can_call when the server sends them.
    /// </summary>
    private bool _canCall = true;
    private bool _disconnected;
    /// <summary>
    /// True from the moment an ended state is handled until SettleDone runs; Render shows only a
    /// settlement row meanwhile.
    /// </summary>
    private bool _settling;
    /// <summary>
    /// Forces SettleDone after 2.5 s in case the result sound's completion callback is not reached.
    /// </summary>
    private DispatcherTimer? _settleFallback;
    private DispatcherTimer? _turnTimer;
    /// <summary>
    /// Seconds left on the current turn countdown. StartTurnTimer copies it, along with the
    /// thresholds and cues below, from the state's turn object.
    /// </summary>
    private int _turnLeft;
    private int _turnRemindAt;
    private int _turnTickLast;
    private string _turnText = "";
    private List<string> _turnVoice = new();
    private string _turnSfx = "";
    private string _turnPack = "";
    /// <summary>
    /// Last spoken text and the time it was spoken; Say uses them to drop an identical announcement
    /// repeated within two seconds.
    /// </summary>
    private string _lastSaid = "";
    private DateTime _lastSaidAt = DateTime.MinValue;

    /// <summary>
    /// Blank game or mode fall back to doudizhu and 3p, and a blank title falls back to the game.
    /// Room pages begin in seating mode.
    /// </summary>
    public CardTablePage(string game, string mode, int table, string title = "", bool room = false)
    {
        InitializeComponent();
        _game = string.IsNullOrWhiteSpace(game) ? "doudizhu" : game.Trim();
        _mode = string.IsNullOrWhiteSpace(mode) ? "3p" : mode.Trim();
        _table = table;
        _room = room;
        _seating = room;
        _title = title.Length > 0 ? title : _game;
        Title = _title;
        // KeepAlive keeps this page instance when it is navigated away from, so Loaded can fire
        // again on return; the open-socket check there prevents a second connection.
        KeepAlive = true;
        Loaded += async (_, _) =>
        {
            if (_ws is { IsOpen: true })
                return;
            await ConnectAsync();
        };
        // Leaving the page closes the socket and empties the sound queue; failures from Close are
        // ignored.
        Unloaded += (_, _) =>
        {
            try { _ws?.Close(); } catch { }
            Sound.QueueClear();
        };
    }

    /// <summary>
    /// Closes any previous socket, then connects to /ws/table_{n} for rooms or /ws/{n} otherwise,
    /// with mode, name and gender escaped as query values. Messages go to OnWs on the page's
    /// Dispatcher. The two callbacks flip _disconnected and re-render with a spoken notice when the
    /// link drops or comes back. A null result means the connection could not be opened.
    /// </summary>
    private async Task ConnectAsync()
    {
        try { _ws?.Close(); } catch { }
        _disconnected = false;
        _ws = await GameWs.ConnectAsync(
            (_room ? "/ws/table_" + _table : "/ws/" + _table)
            + "?mode=" + Uri.EscapeDataString(_mode)
            + "&name=" + Uri.EscapeDataString(_name)
            + "&gender=" + Uri.EscapeDataString(SessionState.Gender),
            Dispatcher, OnWs,
            why =>
            {
                _disconnected = true;
                Render();
                Say(why + "。按退格键返回，再重新进来（这一局作废，不结算）");
            },
            () =>
            {
                _disconnected = false;
                Render();
                Say("已重新连上");
            });
        if (_ws is null)
            Say("进不去牌桌（网络或服务器问题），按退格返回");
    }

    /// <summary>
    /// Dispatches on the message's type field; unknown types are ignored.
    /// </summary>
    private void OnWs(JsonElement msg)
    {
        switch (Str(msg, "type"))
        {
            case "state":
                _last = msg.Clone();
                _hasLast = true;
                _eventOnly = Bool(msg, "event_only");
                if (_room)
                    _seating = false;
                _statusText = Str(msg, "text");
                // Example: with _lastDealSeq 4, a deal_seq of 5 is a new deal, which clears the
                // hint and resets the call and settle flags. An ended state never counts as a new
                // deal, so the final state is not mistaken for a fresh deal.
                long seq = Long(msg, "deal_seq");
                bool newDeal = seq != _lastDealSeq;
                if (Bool(msg, "ended"))
                    newDeal = false;
                if (newDeal)
                {
                    _lastDealSeq = seq;
                    ClearHint();
                    _canCall = true;
                    _settling = false;
                }
                // Only a real JSON boolean overrides _canCall; a missing field or any other kind
                // leaves the value from the deal reset or from bid_request.
                if (msg.TryGetProperty("bid_can_call", out var bidCallEl)
                    && bidCallEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    _canCall = bidCallEl.ValueKind == JsonValueKind.True;
                // Action audio plays once per change of action_seq and never together with a new
                // deal, whose own sound DealThenShowAsync handles.
                long aseq = Long(msg, "action_seq");
                if (!newDeal && aseq != _lastActionSeq)
                {
                    _lastActionSeq = aseq;
                    ClearHint();
                    PlayActionAudio(msg);
                }
                // Event-only states refresh the board lines but skip lord audio, row rebuilding,
                // the turn timer and all announcements.
                if (_eventOnly)
                {
                    ShowBoard(msg);
                    break;
                }
                // The lord announcement is queued at most once per deal. It uses lord_voice as the
                // pack when given and the Pack fallback chain otherwise.
                List<string> lordSfx = StrList(msg, "lord_sfx");
                if (!newDeal && lordSfx.Count > 0
                    && _lordDoneDealSeq != seq)
                {
                    _lordDoneDealSeq = seq;
                    string lordVoice = Str(msg, "lord_voice");
                    Sound.QueueVoice(lordSfx, lordVoice.Length > 0 ? lordVoice : Pack(msg));
                }
                // Runs for every state that is not event-only, so each such state restarts the
                // turn countdown.
                Render();
                StartTurnTimer(msg);
                if (newDeal)
                {
                    // Started without awaiting. DealThenShowAsync speaks the status itself after
                    // dealing, so the Say in the else branch is not used here.
                    _ = DealThenShowAsync(msg);
                }
                else
                {
                    // Status is spoken only when no deal or settlement screen is showing, because
                    // those paths speak it when they finish.
                    if (!_dealing && !_settling && _statusText.Length > 0)
                        Say(_statusText);
                    // Settlement begins once per deal: only for an ended state whose deal_seq
                    // differs from _resultSfxSeq.
                    if (!Bool(msg, "ended") || _resultSfxSeq == seq)
                        break;
                    _resultSfxSeq = seq;
                    string resultSfx = "";
                    if (msg.TryGetProperty("result", out var rs)
                        && rs.ValueKind == JsonValueKind.Object)
                        resultSfx = Str(rs, "sfx");
                    // Settling is set before the sound starts so that Render shows the settlement
                    // row. SettleDone clears it either from the sound's completion callback or at
                    // once when there is no result sound. The fallback timer starts either way; if
                    // settling is already cleared, its later tick has no effect.
                    _settling = true;
                    Render();
                    if (resultSfx.Length > 0)
                        Sound.QueueSfx(resultSfx, () => SettleDone());
                    else
                        SettleDone();
                    try { _settleFallback?.Stop(); } catch { }
                    _settleFallback = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
                    _settleFallback.Tick += (_, _) =>
                    {
                        _settleFallback?.Stop();
                        SettleDone();
                    };
                    _settleFallback.Start();
                }
                break;
            // This text is spoken through LocalTts's room_presence channel, not through the page's
            // live region.
            case "room_tts":
                string again = Str(msg, "tts");
                if (again.Length > 0)
                    LocalTts.SpeakOnChannel("room_presence", again);
                break;
            case "room":
                HandleRoom(msg);
                break;
            case "your_turn":
                Render();
                break;
            case "bid_request":
            case "double_request":
                // can_call changes _canCall only when present; Bool turns anything other than JSON
                // true into false.
                if (msg.TryGetProperty("can_call", out _))
                    _canCall = Bool(msg, "can_call");
                Render();
                break;
            case "hint_result":
                HandleHint(msg);
                break;
            case "combos":
                ShowCombos(msg);
                break;
            case "error" or "info":
                string txt = Str(msg, "text");
                // A sound key plays first. Voice keys take priority over the text, so the text is
                // spoken only when no voice list comes with it.
                if (txt.Length > 0 && _quitPending) _quitAcked = true;
                List<string> voice = StrList(msg, "voice");
                string sfx = Str(msg, "sfx");
                if (sfx.Length > 0)
                    Sound.QueueSfx(sfx);
                if (voice.Count > 0)
                {
                    string pk = Str(msg, "pack");
                    Sound.QueueVoice(voice, pk.Length > 0 ? pk : Pack(msg));
                }
                else if (txt.Length > 0)
                {
                    Say(txt);
                }
                break;
        }
    }

    /// <summary>
    /// Chooses the voice pack name in this order: action_voice, then voice, then the last pack used
    /// by PlayActionAudio. If all are empty, it uses female when the session gender is female and
    /// male for anything else.
    /// </summary>
    private string Pack(JsonElement msg)
    {
        string pk = Str(msg, "action_voice");
        if (pk.Length == 0)
            pk = Str(msg, "voice");
        if (pk.Length == 0)
            pk = _lastVoicePack;
        if (pk.Length == 0)
            pk = SessionState.Gender == "female" ? "female" : "male";
        return pk;
    }

    /// <summary>
    /// Queues the play sound effect, then the action's voice keys. The pack used is remembered so
    /// that later messages without a pack reuse it.
    /// </summary>
    private void PlayActionAudio(JsonElement msg)
    {
        string play = Str(msg, "play_sfx");
        if (play.Length > 0)
            Sound.QueueSfx(play);
        List<string> keys = StrList(msg, "action_sfx");
        if (keys.Count == 0)
            return;
        string pk = Pack(msg);
        _lastVoiceKeys = keys;
        _lastVoicePack = pk;
        Sound.QueueVoice(keys, pk);
    }

    /// <summary>
    /// Shows the dealing row for as long as PlaySfxKeys reports, clamped to 300–4000 ms. For
    /// example, 0 ms (no deal sound) waits 300, 1200 waits 1200 and 6000 waits 4000. It then
    /// renders the normal rows and speaks the status text.
    /// </summary>
    private async Task DealThenShowAsync(JsonElement msg)
    {
        _dealing = true;
        List<string> deal = StrList(msg, "deal_sfx");
        int ms = deal.Count > 0 ? Sound.PlaySfxKeys(deal) : 0;
        Render();
        await Task.Delay(Math.Max(300, Math.Min(ms, 4000)));
        _dealing = false;
        Render();
        if (_statusText.Length > 0)
            Say(_statusText);
    }

    /// <summary>
    /// Handles the server's combos reply to a card-group press. With no options it speaks the
    /// server text or a default notice, and with exactly one option it plays that option without
    /// asking. When the pressed group is a single card and every option is of kind single, it plays
    /// the first one directly. Otherwise it opens the menu, titled with the remembered group text.
    /// </summary>
    private void ShowCombos(JsonElement msg)
    {
        var opts = new List<(string Text, List<int> Ix, string Kind)>();
        if (msg.TryGetProperty("options", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var el in arr.EnumerateArray())
                opts.Add((Str(el, "text"), IntList(el, "indices"), Str(el, "kind")));
        string title = Str(msg, "text");
        if (opts.Count == 0)
        {
            Say(title.Length > 0 ? title : "这张牌现在出不了");
            return;
        }
        if (opts.Count == 1)
        {
            Send(new { type = "play", indices = opts[0].Ix.ToArray() });
            return;
        }
        // 本来只有一张牌 → 直接出，不弹菜单
        if (_comboGroupCount == 1
            && !opts.Any(o => o.Kind != "single")
            && opts.FirstOrDefault(o => o.Kind == "single") is { Text: not null } only)
        {
            Send(new { type = "play", indices = only.Ix.ToArray() });
            return;
        }
        title = _comboCard.Length > 0 ? _comboCard + "：选择要出的牌型" : "选择要出的牌型";
        ShowComboMenu(title, opts);
    }

    /// <summary>
    /// For groups of three or more cards that have plane options, reorders the list to singles,
    /// then plane kinds, then everything else; otherwise the server's order stays. Menu keys are
    /// positions in this ordered list, so the chosen key maps back to its indices. Cancel and
    /// dismiss both return focus to the rows.
    /// </summary>
    private void ShowComboMenu(string title,
        List<(string Text, List<int> Ix, string Kind)> opts)
    {
        Say(title);
        var ordered = opts;
        if (_comboGroupCount >= 3)
        {
            var planes = opts.Where(o =>
                o.Kind is "plane" or "plane_one" or "plane_pair").ToList();
            if (planes.Count > 0)
                ordered = opts.Where(o => o.Kind == "single")
                    .Concat(planes)
                    .Concat(opts.Where(o => o.Kind != "single"
                                            && o.Kind is not ("plane" or "plane_one" or "plane_pair")))
                    .ToList();
        }
        var items = new List<(string Key, string Text)>();
        for (int i = 0; i < ordered.Count; i++)
            items.Add((i.ToString(), TrimNo(ordered[i].Text)));
        items.Add(("cancel", "取消"));
        BottomMenuControl.Show(title, items,
            key =>
            {
                if (key == "cancel")
                {
                    FocusRows();
                    return;
                }
                if (int.TryParse(key, out int i) && i >= 0 && i < ordered.Count)
                    Send(new { type = "play", indices = ordered[i].Ix.ToArray() });
            },
            () => FocusRows());
    }

    /// <summary>
    /// Strips a leading "N." number and any spaces after it, so "2. 对子" becomes "对子" and "12.x"
    /// becomes "x". Text with no leading digits, with no dot right after them, or ending right
    /// after the digits (such as "3") is returned unchanged.
    /// </summary>
    private static string TrimNo(string text)
    {
        int i = 0;
        while (i < text.Length && char.IsDigit(text[i]))
            i++;
        if (i == 0 || i >= text.Length || text[i] != '.')
            return text;
        i++;
        while (i < text.Length && text[i] == ' ')
            i++;
        return text.Substring(i);
    }

    /// <summary>
    /// Maps combo kind codes to their Chinese names; unknown codes pass through unchanged.
    /// </summary>
    private static string KindName(string kind) => kind switch
    {
        "single" => "单张",
        "pair" => "对子",
        "triple" => "三张",
        "triple_one" => "三带一",
        "triple_pair" => "三带二",
        "straight" => "顺子",
        "straight_pair" => "连对",
        "plane" => "飞机",
        "plane_one" => "飞机带单",
        "plane_pair" => "飞机带对",
        "four_two" => "四带二",
        "four_two_pair" => "四带两对",
        "bomb" => "炸弹",
        "rocket" => "王炸",
        _ => kind,
    };

    /// <summary>
    /// Speaks the hint through its voice keys when given, otherwise through its text. The label for
    /// the hint row comes from label, else from the text with a leading 建议出： (four characters)
    /// removed, else from the first card name. With indices present it arms the top "play hint" row
    /// and asks Apply to focus it; an empty index list clears any earlier hint.
    /// </summary>
    private void HandleHint(JsonElement msg)
    {
        List<string> key = StrList(msg, "sfx");
        if (key.Count > 0)
            Sound.QueueVoice(key, Pack(msg));
        string spoken = Str(msg, "text");
        if (key.Count == 0 && spoken.Length > 0)
            Say(spoken);
        string label = Str(msg, "label");
        if (label.Length == 0)
            label = spoken.StartsWith("建议出：", StringComparison.Ordinal)
                ? spoken.Substring(4)
                : spoken;
        if (label.Length == 0)
            label = StrList(msg, "cards").FirstOrDefault() ?? "";
        _hintIdx = IntList(msg, "indices");
        if (_hintIdx.Count > 0)
        {
            _hintText = "出：" + label;
            _focusHintRow = true;
        }
        else
        {
            ClearHint();
        }
        Render();
    }

    private void ClearHint()
    {
        _hintIdx = new List<int>();
        _hintText = "";
    }

    /// <summary>
    /// Rebuilds _rows from the current flags and the latest snapshot, and always ends in Apply. The
    /// first matching mode among dealing, settling, disconnected and room seating replaces all
    /// other rows and returns early. Otherwise the hint row and status line come first.
    /// Server-supplied UiKit rows, when present, replace the built-in phase rows entirely.
    /// </summary>
    private void Render()
    {
        _rows.Clear();
        if (_dealing)
        {
            _rows.Add(new Row { Text = "正在发牌中…", Kind = "info" });
            BoardBox.Visibility = Visibility.Collapsed;
            Apply();
            return;
        }
        if (_settling)
        {
            _rows.Add(new Row { Text = "本局已结束，正在播放结算结果…", Kind = "info" });
            BoardBox.Visibility = Visibility.Collapsed;
            Apply();
            return;
        }
        if (_disconnected)
        {
            _rows.Add(new Row { Text = "连接已断开：按退格键返回，再重新进来（这一局作废，不结算）" });
            BoardBox.Visibility = Visibility.Collapsed;
            Apply();
            return;
        }
        if (_room && _seating)
        {
            RenderSeating();
            Apply();
            return;
        }
        // Reset before the no-snapshot check, so rendering without a snapshot never counts as a
        // phase change.
        _phaseChanged = false;
        // The one-press hint row appears only while it is still the player's turn in the playing
        // phase. ClearHint drops the hint on a new deal or a new action.
        bool seeThrough = _hintIdx.Count > 0
            && _hintText.Length > 0
            && !_dealing
            && _hasLast
            && Str(_last, "phase") == "playing"
            && Bool(_last, "can_act");
        if (seeThrough)
            _rows.Add(new Row { Text = _hintText, Kind = "action", Act = "hint_play" });
        if (_statusText.Length > 0)
            _rows.Add(new Row { Text = _statusText, Kind = "info" });
        if (!_hasLast)
        {
            _rows.Add(new Row { Text = "正在发牌…", Kind = "info" });
            BoardBox.Visibility = Visibility.Collapsed;
            Apply();
            return;
        }
        JsonElement msg = _last;
        ShowBoard(msg);
        string phase = Str(msg, "phase");
        _phaseChanged = phase != _lastPhase;
        _lastPhase = phase;
        // For a UiKit row with no kind, the kind becomes action when the row carries an act or a
        // payload, and info otherwise.
        if (UiKit.HasRows(msg))
        {
            foreach (var r in UiKit.Rows(msg))
                _rows.Add(new Row
                {
                    Text = r.Text,
                    Kind = r.Kind.Length > 0 ? r.Kind :
                        (r.Act.Length > 0 || r.Payload.Length > 0 ? "action" : "info"),
                    Act = r.Act,
                    Index = r.Index,
                    Count = r.Count,
                    Payload = r.Payload
                });
            Apply();
            return;
        }
        // Bidding offers call or rob (depending on _canCall) plus pass, and doubling offers double
        // or decline. When it is another player's turn, only a waiting line is shown.
        bool canAct = Bool(msg, "can_act") && !_dealing;
        bool trusted = Bool(msg, "trusted");
        if (phase == "bidding")
        {
            if (canAct)
            {
                _rows.Add(new Row
                {
                    Text = _canCall ? "叫地主" : "抢地主",
                    Kind = "action", Act = _canCall ? "bid_call" : "bid_rob",
                });
                _rows.Add(new Row { Text = _canCall ? "不叫" : "不抢", Kind = "action", Act = "bid_pass" });
            }
            else
            {
                _rows.Add(new Row { Text = "等别人叫地主…", Kind = "info" });
            }
        }
        else if (phase == "doubling")
        {
            if (canAct)
            {
                _rows.Add(new Row { Text = "加倍", Kind = "action", Act = "double_yes" });
                _rows.Add(new Row { Text = "不加倍", Kind = "action", Act = "double_no" });
            }
            else
            {
                _rows.Add(new Row { Text = "等别人加倍…", Kind = "info" });
            }
        }
        else if (phase == "playing")
        {
            if (canAct)
            {
                // A missing can_pass counts as allowed; only a present value that is not true
                // hides the pass row.
                if (!msg.TryGetProperty("can_pass", out var cp) || cp.ValueKind == JsonValueKind.True)
                    _rows.Add(new Row { Text = "不要", Kind = "action", Act = "pass" });
                _rows.Add(new Row { Text = "提示", Kind = "action", Act = "hint" });
            }
            // Groups consecutive cards of the same rank into one row. For example,
            // ["黑桃3","红桃3","梅花5"] gives "对三" with Index 1 and Count 2, then "五" with Index 3 and
            // Count 1. Index is the 1-based position of the group's first card, and equal ranks
            // merge only when they are adjacent in your_hand.
            var hand = StrList(msg, "your_hand");
            for (int i = 0; i < hand.Count;)
            {
                string point = PointOf(hand[i]);
                int j = i + 1;
                while (j < hand.Count && PointOf(hand[j]) == point)
                    j++;
                _rows.Add(new Row
                {
                    Text = GroupText(j - i, point),
                    Kind = "card",
                    Index = i + 1,
                    Count = j - i
                });
                i = j;
            }
            _rows.Add(new Row { Text = "各家张数", Kind = "action", Act = "counts" });
            _rows.Add(new Row { Text = "报倍数", Kind = "action", Act = "mult" });
            // A two-player table always gets a single "view opponent" row that maps to the
            // upstream seat. With more players, the upstream and downstream rows appear only for
            // seats that have a seats_last entry.
            if (SeatCount(msg) == 2)
            {
                _rows.Add(new Row { Text = "查看对方", Kind = "action", Act = "see_up" });
            }
            else
            {
                if (HasSeatLast(msg, SeatUp(msg)))
                    _rows.Add(new Row { Text = "查看上家", Kind = "action", Act = "see_up" });
                if (HasSeatLast(msg, SeatDown(msg)))
                    _rows.Add(new Row { Text = "查看下家", Kind = "action", Act = "see_down" });
            }
            if (Str(msg, "bottom_cards").Length > 0)
                _rows.Add(new Row { Text = "查看底牌", Kind = "action", Act = "bottom" });
        }
        if (Bool(msg, "ended") || phase == "ended")
        {
            if (!UiKit.HasRows(msg))
                _rows.Add(new Row { Text = "再来一局", Kind = "action", Act = "next" });
        }
        // The trust toggle shows when the server allows trust or the player is already trusted,
        // but never in the ended phase.
        if ((Bool(msg, "can_trust") || trusted) && phase != "ended")
            _rows.Add(new Row
            {
                Text = trusted ? "退出托管" : "托管",
                Kind = "action", Act = "trust"
            });
        foreach (var r in UiKit.Rows(msg))
            _rows.Add(new Row { Text = r.Text, Kind = "action", Act = r.Act, Payload = r.Payload });
        Apply();
    }

    /// <summary>
    /// Merges _rows into the bound _shown collection in place. Existing items take the new values
    /// by position, surplus items are removed from the end and new ones are appended, so the
    /// ListBox keeps its items rather than getting a new source. Selection then goes, in order of
    /// priority, to the first row for event-only states, to the hint row when requested, to the
    /// current row when it is still present and the phase has not changed, or else to the first
    /// actionable row.
    /// </summary>
    private void Apply()
    {
        if (!ReferenceEquals(RowList.ItemsSource, _shown))
            RowList.ItemsSource = _shown;
        // If the selection points past the new row count while the list has focus, focus moves to
        // the list itself before items are removed.
        if (!_eventOnly && RowList.IsKeyboardFocusWithin
            && RowList.SelectedIndex >= _rows.Count)
        {
            try { RowList.Focus(); } catch { }
        }
        int n = Math.Min(_shown.Count, _rows.Count);
        for (int i = 0; i < n; i++)
        {
            _shown[i].Text = _rows[i].Text;
            _shown[i].Kind = _rows[i].Kind;
            _shown[i].Index = _rows[i].Index;
            _shown[i].Count = _rows[i].Count;
            _shown[i].Act = _rows[i].Act;
            _shown[i].Payload = _rows[i].Payload;
        }
        for (int i = _shown.Count - 1; i >= _rows.Count; i--)
            _shown.RemoveAt(i);
        for (int i = _shown.Count; i < _rows.Count; i++)
            _shown.Add(_rows[i]);
        if (_eventOnly && _shown.Count > 0 && !MainWindow.TopMenuInteractionActive)
        {
            RowList.SelectedIndex = 0;
            FocusRows();
            return;
        }
        if (_focusHintRow)
        {
            _focusHintRow = false;
            SelectRow(x => x.Kind == "action" && x.Text == _hintText);
            return;
        }
        if (RowList.SelectedItem is Row sel && !_phaseChanged && _shown.Contains(sel))
            return;
        SelectRow(_ => true);
    }

    /// <summary>
    /// Selects the first non-info row that matches. Without a match it uses the first non-info row,
    /// and with none at all it sets -1; FocusRows then focuses the list itself.
    /// </summary>
    private void SelectRow(Func<Row, bool> match)
    {
        int idx = -1;
        for (int i = 0; i < _shown.Count; i++)
            if (_shown[i].Kind != "info" && match(_shown[i]))
            {
                idx = i;
                break;
            }
        if (idx < 0)
            idx = FirstActionable();
        RowList.SelectedIndex = idx;
        FocusRows();
    }

    private int FirstActionable()
    {
        for (int i = 0; i < _shown.Count; i++)
            if (_shown[i].Kind != "info")
                return i;
        return -1;
    }

    /// <summary>
    /// Tab and Space are swallowed so focus stays on the rows. Up and Down bring focus back to the
    /// list when it is elsewhere and are swallowed at the first and last row, so focus cannot leave
    /// the list. Backspace and Escape always start quitting, even during dealing, while every other
    /// key is blocked during dealing.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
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
        if (e.Key is Key.Up or Key.Down)
        {
            if (!RowList.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                FocusRows();
                return;
            }
            int selected = RowList.SelectedIndex;
            if ((e.Key == Key.Up && selected <= 0)
                || (e.Key == Key.Down && selected >= RowList.Items.Count - 1))
            {
                e.Handled = true;
                return;
            }
        }
        if (e.Key == Key.Back || e.Key == Key.Escape)
        {
            e.Handled = true;
            TryQuit();
            return;
        }
        if (_dealing)
        {
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        // Enter presses closer than 400 ms apart are dropped, so a key repeat cannot send a move
        // twice. A row's payload takes priority over its kind, and info rows only produce a spoken
        // reminder.
        DateTime now = DateTime.Now;
        if ((now - _lastActAt).TotalMilliseconds < 400)
            return;
        _lastActAt = now;
        if (RowList.SelectedItem is not Row row)
            return;
        if (row.Payload.Length > 0)
        {
            SendPayload(row.Payload);
            return;
        }
        if (row.Kind == "card")
        {
            DoCard(row);
            return;
        }
        if (row.Kind == "action" && row.Act.Length > 0)
        {
            DoAction(row.Act, row.Index);
            return;
        }
        Say("这是提示信息，选下面的操作");
    }

    /// <summary>
    /// Prefers the last snapshot's bid_can_call when it is a JSON boolean and falls back to the
    /// tracked _canCall, so the bid sent matches the latest state even if the row text was built
    /// earlier.
    /// </summary>
    private bool BidCanCall() =>
        _hasLast && _last.TryGetProperty("bid_can_call", out var bc)
        && bc.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? bc.ValueKind == JsonValueKind.True
            : _canCall;

    /// <summary>
    /// True only when a snapshot marked can_act exists and no deal animation is running.
    /// </summary>
    private bool CanAct() => _hasLast && Bool(_last, "can_act") && !_dealing;

    /// <summary>
    /// Remembers the pressed group's text and size for the coming combos reply, then asks the
    /// server for the playable combos that start at the group's 1-based index.
    /// </summary>
    private void DoCard(Row r)
    {
        if (!CanAct())
        {
            Say("还没轮到你出牌");
            return;
        }
        _comboCard = r.Text;
        _comboGroupCount = r.Count > 0 ? r.Count : 1;
        Send(new { type = "combo", index = r.Index });
    }

    /// <summary>
    /// Ignored while a runaway quit is already waiting. During bidding, doubling or playing of an
    /// unfinished game, it shows a confirmation menu whose texts can be overridden by the state's
    /// quit_confirm object. Choosing quit leaves as a runaway, and any other choice returns focus
    /// to the rows. In every other situation the page leaves at once.
    /// </summary>
    private void TryQuit()
    {
        if (_quitPending) return;
        string phase = _hasLast ? Str(_last, "phase") : "";
        if (_hasLast && !Bool(_last, "ended")
            && (phase == "bidding" || phase == "doubling" || phase == "playing"))
        {
            string text = QcText("title", "这局还没打完：中途退出算逃跑，要扣冲浪豆");
            Say(text);
            BottomMenuControl.Show(text,
                new[]
                {
                    ("stay", QcText("stay", "继续打")),
                    ("quit", QcText("quit", "逃跑（会扣分，请确认）")),
                },
                key =>
                {
                    if (key == "quit")
                        QuitTableAsync(runaway: true);
                    else
                        FocusRows();
                },
                () => FocusRows());
            return;
        }
        QuitTableAsync(false);
    }

    /// <summary>
    /// Sends quit and, for a runaway, waits up to 12 × 100 ms for an error or info text to
    /// acknowledge it, speaking a plain notice if none came. The socket is closed and the sound
    /// queue cleared before navigating back. Callers start this async void method without awaiting
    /// it.
    /// </summary>
    private async void QuitTableAsync(bool runaway)
    {
        _quitPending = runaway;
        try { _ws?.Send(new { type = "quit" }); } catch { }
        if (runaway)
            for (int i = 0; i < 12 && !_quitAcked; i++)
                await Task.Delay(100);
        if (runaway && !_quitAcked)
            Say("已退出牌桌");
        try { _ws?.Close(); } catch { }
        Sound.QueueClear();
        Nav.GoBack();
    }

    /// <summary>
    /// Maps a row's act code to a server message and, for most acts, a spoken echo. Pass, hint and
    /// hint_play check CanAct first. The bottom, counts and mult acts prefer server text from the
    /// state's info object and fall back to locally built text. Replay shares the upstream-seat
    /// view.
    /// </summary>
    private void DoAction(string act, int index = -1)
    {
        JsonElement msg = _hasLast ? _last : default;
        switch (act)
        {
            case "bid_call" or "bid_rob":
                bool canCall = BidCanCall();
                Send(new { type = "bid", act = canCall ? "call" : "rob" });
                Say(canCall ? "叫地主" : "抢地主");
                break;
            case "bid_pass":
                Send(new { type = "bid", act = "pass" });
                break;
            case "double_yes":
                Send(new { type = "double", yes = true });
                Say("加倍");
                break;
            case "double_no":
                Send(new { type = "double", yes = false });
                Say("不加倍");
                break;
            case "pass":
                if (!CanAct()) { Say("还没轮到你出牌"); break; }
                Send(new { type = "pass" });
                break;
            case "hint":
                if (!CanAct()) { Say("还没轮到你出牌"); break; }
                Send(new { type = "hint" });
                break;
            case "hint_play":
                if (!CanAct() || _hintIdx.Count <= 0)
                    break;
                Send(new { type = "play", indices = _hintIdx.ToArray() });
                break;
            case "trust":
                Send(new { type = TrustedNow() ? "untrust" : "trust" });
                break;
            case "next":
                Send(new { type = "next" });
                Say("再来一局");
                break;
            case "next_layer":
                Send(new { type = "next_layer" });
                Say("接着打下一层");
                break;
            case "quit":
                TryQuit();
                break;
            case "replay":
            case "see_up":
                SeeSeat(msg, SeatUp(msg));
                break;
            case "see_down":
                SeeSeat(msg, SeatDown(msg));
                break;
            case "seat_pick":
                PickSeat(index);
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
            case "bottom":
                Say(InfoText("bottom", msg, () =>
                {
                    var bottom = StrList(msg, "bottom_cards");
                    return bottom.Count > 0
                        ? "底牌：" + string.Join("、", bottom)
                        : "还没有底牌";
                }));
                break;
            case "counts":
                Say(InfoText("counts", msg, () => CountsText(msg)));
                break;
            case "mult":
                Say(InfoText("mult", msg, () =>
                    "当前倍数 " + Int(msg, "mult") + " 倍"));
                break;
        }
    }

    // 退出确认文案：quit_confirm 优先，缺省用默认文案。
    private string QcText(string key, string dft)
    {
        if (_hasLast && _last.TryGetProperty("quit_confirm", out var qc)
            && qc.ValueKind == JsonValueKind.Object)
        {
            string v = Str(qc, key);
            if (v.Length > 0)
                return v;
        }
        return dft;
    }

    /// <summary>
    /// Returns info[key] from the message when it is a non-empty string; otherwise it runs the
    /// fallback, so local text is built only when the server sent none.
    /// </summary>
    private static string InfoText(string key, JsonElement msg, Func<string> fallback)
    {
        if (msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("info", out var info)
            && info.ValueKind == JsonValueKind.Object)
        {
            string v = Str(info, key);
            if (v.Length > 0)
                return v;
        }
        return fallback();
    }

    /// <summary>
    /// Builds one "role, gender, N 张" entry per player, with the role relative to your_seat: the
    /// next index (modulo the player count) is downstream and all others are upstream. Example with
    /// three players and seat 1: index 1 is you, index 2 is downstream and index 0 is upstream. A
    /// missing your_seat reads as 0.
    /// </summary>
    private string CountsText(JsonElement msg)
    {
        if (!msg.TryGetProperty("players", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return "还没有牌局信息";
        int me = MySeat(msg);
        var list = arr.EnumerateArray().ToList();
        var parts = new List<string>();
        for (int i = 0; i < list.Count; i++)
        {
            string role = i == me ? "你" : (i == (me + 1) % list.Count ? "下家" : "上家");
            string g = Str(list[i], "gender_cn");
            parts.Add(role + " " + (g.Length > 0 ? g + " " : "") + Int(list[i], "hand_count") + " 张");
        }
        return string.Join("，", parts);
    }

    /// <summary>
    /// Shows up to three board lines; an empty or all-blank list hides the board box.
    /// </summary>
    private void ShowBoard(JsonElement msg)
    {
        var lines = StrList(msg, "board");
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
    /// Updates the host seat when given as a number and sets seating mode from started. It replaces
    /// the seat list with cloned elements so they remain usable after the message is released, then
    /// re-renders.
    /// </summary>
    private void HandleRoom(JsonElement msg)
    {
        if (msg.TryGetProperty("host_seat", out var hs) && hs.ValueKind == JsonValueKind.Number)
            _hostSeat = (int)hs.GetDouble();
        _seating = !Bool(msg, "started");
        _seats = new List<JsonElement>();
        if (msg.TryGetProperty("seats", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
                _seats.Add(e.Clone());
        Render();
    }

    /// <summary>
    /// Adds a summary line, one selectable row per seat, then invite, ready and start rows. A seat
    /// counts as occupied when its name is non-empty. Example: three seats with two named give a
    /// "still missing 1" summary, and with all seats filled and every one ready it says everyone is
    /// ready. Invite appears whenever a seat is empty, ready or unready only once seated, and start
    /// only for the host.
    /// </summary>
    private void RenderSeating()
    {
        if (_seats.Count == 0)
        {
            _rows.Add(new Row { Text = "正在进入房间…", Kind = "info" });
            return;
        }
        int occupied = _seats.Count(e => Str(e, "name").Length > 0);
        var sb = new System.Text.StringBuilder();
        if (_mySeat < 0)
            sb.Append("选一个座位坐下");
        else
        {
            sb.Append("你在 ").Append(CnText.Zh(_mySeat + 1)).Append(" 号座位，");
            // The index check covers a remembered seat that lies beyond a shorter seat list.
            bool ready = _mySeat < _seats.Count && Bool(_seats[_mySeat], "ready");
            sb.Append(ready ? "已准备" : "未准备");
        }
        if (occupied < _seats.Count)
            sb.Append("，还差 ").Append(CnText.Num(_seats.Count - occupied)).Append(" 人（可邀请机器人）");
        else if (_seats.All(e => Str(e, "name").Length == 0 || Bool(e, "ready")))
            sb.Append("，都准备好了，可以开始游戏");
        _rows.Add(new Row { Text = sb.ToString(), Kind = "info" });

        int firstEmpty = -1;
        for (int i = 0; i < _seats.Count; i++)
        {
            var e = _seats[i];
            string name = Str(e, "name");
            bool occ = name.Length > 0;
            bool bot = Bool(e, "bot");
            bool ready = Bool(e, "ready");
            if (!occ && firstEmpty < 0)
                firstEmpty = i;
            string t = CnText.Zh(i + 1) + "号座位：";
            if (!occ)
                t += "空着";
            else
            {
                t += name;
                if (i == _mySeat) t += "·你";
                if (i == _hostSeat) t += "·房主";
                if (bot) t += "·机器人";
                string gen = Str(e, "gender_cn");
                if (gen.Length > 0) t += "·" + gen;
                if (i != _mySeat) t += ready ? "·已准备" : "·未准备";
            }
            _rows.Add(new Row { Text = t, Kind = "action", Act = "seat_pick", Index = i });
        }
        if (firstEmpty >= 0)
            _rows.Add(new Row { Text = "邀请机器人", Kind = "action", Act = "seat_bot" });
        if (_mySeat >= 0)
        {
            var my = _mySeat < _seats.Count ? _seats[_mySeat] : default;
            bool ready = my.ValueKind == JsonValueKind.Object && Bool(my, "ready");
            _rows.Add(new Row { Text = ready ? "取消准备" : "准备", Kind = "action", Act = ready ? "seat_unready" : "seat_ready" });
            if (_mySeat == _hostSeat)
                _rows.Add(new Row { Text = "开始游戏", Kind = "action", Act = "seat_start" });
        }
    }

    /// <summary>
    /// Out-of-range seats are ignored. For an empty seat it records the seat locally, before any
    /// server reply, and sends sit; for a taken seat it only speaks who sits there.
    /// </summary>
    private void PickSeat(int seat)
    {
        if (seat < 0 || seat >= _seats.Count)
            return;
        if (Str(_seats[seat], "name").Length == 0)
        {
            _mySeat = seat;
            Send(new { type = "sit", seat });
            Say("已坐下");
            return;
        }
        string name = Str(_seats[seat], "name");
        Say(seat == _mySeat ? "这是你的座位" : "这个座位有人了：" + name);
    }

    /// <summary>
    /// Reached from the result sound's callback, from the fallback timer or directly. The _settling
    /// check makes every call after the first do nothing except stop the timer. The first call
    /// re-renders, speaks the status and refocuses the rows.
    /// </summary>
    private void SettleDone()
    {
        try { _settleFallback?.Stop(); } catch { }
        _settleFallback = null;
        if (!_settling)
            return;
        _settling = false;
        Render();
        if (_statusText.Length > 0)
            Say(_statusText);
        FocusRows();
    }

    private bool TrustedNow()
        => _hasLast && Bool(_last, "trusted");

    /// <summary>
    /// Always stops the previous countdown first, so a state without a turn object or with zero
    /// seconds leaves no timer running. The turn's text, voice, sound and thresholds are copied so
    /// that later ticks do not reread the snapshot.
    /// </summary>
    private void StartTurnTimer(JsonElement msg)
    {
        StopTurnTimer();
        if (!msg.TryGetProperty("turn", out var t) || t.ValueKind != JsonValueKind.Object)
            return;
        _turnLeft = Int(t, "seconds");
        if (_turnLeft <= 0)
            return;
        _turnRemindAt = Int(t, "remind_at");
        _turnTickLast = Int(t, "tick_last");
        _turnText = Str(t, "text");
        _turnVoice = StrList(t, "voice");
        _turnSfx = Str(t, "sfx");
        _turnPack = Str(t, "pack");
        _turnTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _turnTimer.Tick += (_, __) => OnTurnSecond();
        _turnTimer.Start();
    }

    /// <summary>
    /// Counts down once per second and stops at zero. Example with seconds 15, remind_at 10 and
    /// tick_last 5: the tick reaching 10 plays the reminder voice or text plus the sound, the ticks
    /// reaching 5 through 1 play only the sound, and the tick reaching 0 stops the timer. A zero
    /// threshold disables its branch.
    /// </summary>
    private void OnTurnSecond()
    {
        _turnLeft--;
        if (_turnLeft <= 0)
        {
            StopTurnTimer();
            return;
        }
        if (_turnRemindAt > 0 && _turnLeft == _turnRemindAt)
        {
            if (_turnVoice.Count > 0)
                Sound.QueueVoice(_turnVoice, _turnPack.Length > 0 ? _turnPack : Pack(_last));
            else if (_turnText.Length > 0)
                Say(_turnText);
            if (_turnSfx.Length > 0)
                Sound.QueueSfx(_turnSfx);
        }
        else if (_turnTickLast > 0 && _turnLeft <= _turnTickLast && _turnSfx.Length > 0)
        {
            Sound.QueueSfx(_turnSfx);
        }
    }

    private void StopTurnTimer()
    {
        try { _turnTimer?.Stop(); } catch { }
        _turnTimer = null;
        _turnLeft = 0;
    }

    private static int MySeat(JsonElement msg) => Int(msg, "your_seat");

    /// <summary>
    /// Defaults to 3 seats when the players array is missing.
    /// </summary>
    private static int SeatCount(JsonElement msg)
    {
        if (!msg.TryGetProperty("players", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return 3;
        return arr.GetArrayLength();
    }

    /// <summary>
    /// Example: three seats and your_seat 0 give (0+3-1)%3 = 2, while SeatDown gives 1. Adding n
    /// before subtracting keeps the result non-negative.
    /// </summary>
    private static int SeatUp(JsonElement msg)
    {
        int n = SeatCount(msg);
        return (MySeat(msg) + n - 1) % n;
    }

    private static int SeatDown(JsonElement msg)
    {
        int n = SeatCount(msg);
        return (MySeat(msg) + 1) % n;
    }

    /// <summary>
    /// True only when seats_last holds an object under the seat number written as a string key.
    /// </summary>
    private static bool HasSeatLast(JsonElement msg, int seat)
        => msg.TryGetProperty("seats_last", out var sl)
           && sl.ValueKind == JsonValueKind.Object
           && sl.TryGetProperty(seat.ToString(), out var s)
           && s.ValueKind == JsonValueKind.Object;

    /// <summary>
    /// Replays the seat's last play: its voice keys when present (using the seat's own pack or the
    /// Pack chain), else its text, else a "has not played yet" line.
    /// </summary>
    private void SeeSeat(JsonElement msg, int seat)
    {
        if (!msg.TryGetProperty("seats_last", out var sl)
            || sl.ValueKind != JsonValueKind.Object
            || !sl.TryGetProperty(seat.ToString(), out var s)
            || s.ValueKind != JsonValueKind.Object)
        {
            Say("这家还没出过牌");
            return;
        }
        var keys = StrList(s, "keys");
        string pack = Str(s, "pack");
        if (keys.Count > 0)
        {
            Sound.QueueVoice(keys, pack.Length > 0 ? pack : Pack(msg));
            return;
        }
        string text = Str(s, "text");
        Say(text.Length > 0 ? text : "这家还没出过牌");
    }

    /// <summary>
    /// Sends a row's raw JSON payload, but not while dealing or without an open socket. A parse or
    /// send failure is spoken rather than thrown. The root element is cloned so it outlives the
    /// disposed document.
    /// </summary>
    private void SendPayload(string json)
    {
        if (_dealing)
            return;
        if (_ws is not { IsOpen: true })
        {
            Say("还没连上牌桌，稍等");
            return;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            _ws.Send(doc.RootElement.Clone());
        }
        catch
        {
            Say("这一行没发出去，再试一次");
        }
    }

    /// <summary>
    /// Sends only through an open socket; otherwise it speaks a wait notice.
    /// </summary>
    private void Send(object payload)
    {
        if (_ws is not { IsOpen: true })
        {
            Say("还没连上牌桌，稍等");
            return;
        }
        _ws.Send(payload);
    }

    /// <summary>
    /// Skipped while the top menu is in use or the list is empty. The focus change is deferred to
    /// ApplicationIdle and runs after UpdateLayout, so the selected item's container exists; with
    /// no selection or no container, the list itself gets focus.
    /// </summary>
    private void FocusRows()
    {
        if (MainWindow.TopMenuInteractionActive)
            return;
        if (RowList.Items.Count == 0)
            return;
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                RowList.UpdateLayout();
                if (RowList.SelectedIndex < 0)
                {
                    RowList.Focus();
                    return;
                }
                if (RowList.ItemContainerGenerator.ContainerFromIndex(RowList.SelectedIndex)
                    is ListBoxItem item)
                    item.Focus();
                else
                    RowList.Focus();
            }
            catch { }
        }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Entry point used through IFocusablePage; when there are no rows yet, the list itself
    /// receives focus.
    /// </summary>
    public void FocusInitial()
    {
        if (RowList.Items.Count > 0)
            FocusRows();
        else
        {
            try { RowList.Focus(); } catch { }
        }
    }

    /// <summary>
    /// These readers return 0, -1, false, "" or an empty list for a missing or wrong-kind field.
    /// Numbers are read as double and truncated, so 2.9 becomes 2.
    /// </summary>
    private static int Int(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : 0;

    private static long Long(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? (long)v.GetDouble() : -1;

    private static bool Bool(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.True;

    private static string Str(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Entries that are not strings are skipped rather than turned into empty strings.
    /// </summary>
    private static List<string> StrList(JsonElement el, string p)
    {
        var list = new List<string>();
        if (el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Array)
            foreach (var e in v.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String)
                    list.Add(e.GetString() ?? "");
        return list;
    }

    private static List<int> IntList(JsonElement el, string p)
    {
        var list = new List<int>();
        if (el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Array)
            foreach (var e in v.EnumerateArray())
                if (e.ValueKind == JsonValueKind.Number)
                    list.Add((int)e.GetDouble());
        return list;
    }

    /// <summary>
    /// Example: "红桃10" loses its suit prefix, and "10" maps to 十. A card with no suit prefix is
    /// passed to RankName whole and comes back unchanged when it matches no rank.
    /// </summary>
    private static string PointOf(string card)
    {
        foreach (string s in Suits)
            if (card.StartsWith(s, StringComparison.Ordinal))
                return RankName(card.Substring(s.Length));
        return RankName(card);
    }

    /// <summary>
    /// Matching is case-insensitive through ToUpperInvariant, so "j" maps like "J"; unmatched ranks
    /// come back exactly as given, not uppercased.
    /// </summary>
    private static string RankName(string rank) => rank.ToUpperInvariant() switch
    {
        "3" => "三",
        "4" => "四",
        "5" => "五",
        "6" => "六",
        "7" => "七",
        "8" => "八",
        "9" => "九",
        "10" => "十",
        "J" => "勾",
        "Q" => "圈",
        "K" => "凯",
        "A" => "尖",
        "2" => "二",
        _ => rank,
    };

    /// <summary>
    /// Example: GroupText(2,"三") gives "对三", GroupText(4,"三") adds the bomb mark, and a count of
    /// five or more reads as "5个三".
    /// </summary>
    private static string GroupText(int n, string point) => n switch
    {
        1 => point,
        2 => "对" + point,
        3 => "三个" + point,
        4 => "四个" + point + "（炸弹）",
        _ => n + "个" + point,
    };

    /// <summary>
    /// Announces text by setting LiveMsg and raising a LiveRegionChanged automation event, which
    /// screen readers speak. Empty text is ignored, and any failure while raising the event is
    /// swallowed.
    /// </summary>
    private void Say(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Debounce: skip if same text repeated within 2s
        if (text == _lastSaid && (DateTime.Now - _lastSaidAt).TotalSeconds < 2.0)
            return;
        _lastSaid = text;
        _lastSaidAt = DateTime.Now;
        try
        {
            if (LiveMsg.Text != text)
                LiveMsg.Text = text;
            // Uses the element's existing automation peer when there is one and creates one
            // otherwise.
            AutomationPeer? peer = UIElementAutomationPeer.FromElement(LiveMsg)
                                   ?? UIElementAutomationPeer.CreatePeerForElement(LiveMsg);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch { }
    }

    /// <summary>
    /// One list entry. Kind is info, action or card. Index is the 1-based card position for card
    /// rows or the seat index for seat rows, and Count is the card group size. Act names a DoAction
    /// code, and Payload holds raw JSON that is sent as is. Only Text raises PropertyChanged, so
    /// new Text on a row that Apply reuses reaches its bindings.
    /// </summary>
    public sealed class Row : INotifyPropertyChanged
    {
        private string _text = "";

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Text
        {
            get => _text;
            set
            {
                if (_text == value)
                    return;
                _text = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
            }
        }

        public string Kind { get; set; } = "";
        public int Index { get; set; } = -1;
        public int Count { get; set; } = 1;
        public string Act { get; set; } = "";
        public string Payload { get; set; } = "";

        public override string ToString() => Text;
    }
}
