/*
 * Runs a keyboard-and-screen-reader board game page in one of two modes: solo, through HTTP
 * actions named after the game (status, new, move, targets), or at a numbered table over a
 * WebSocket. Each server reply goes through PickTexts for texts, style and legend, then ReadBoard
 * for board, overlays, last move and cursor clamping, then DrawBoard, and ends in spoken feedback
 * via Say and sound keys via PlaySounds. Room play moves from a seat list (HandleRoom) to the
 * board (HandleState) to a result list (ShowRoomResult). Keys enter through HandleKeyAsync, and
 * moves go through EnterAsync and PlaceOrSendAsync, with _busy serializing solo calls and
 * RepeatGuard dropping repeated Enters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Ellipse = System.Windows.Shapes.Ellipse;
using Rectangle = System.Windows.Shapes.Rectangle;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using System.IO;
using System.Windows.Threading;

namespace VelnoNex.Win;

/// <summary>
/// 棋盘类游戏通用页（默认 gobang）：
///   单机  —— 状态和落子走 HTTP（X_new/X_status/X_move）；
///   房间  —— 落子/状态走 WebSocket 广播，对方下子实时刷新。
///   「挑哪个子下」两段式：方向键把框移到自己的子上按回车，再移到落点按回车。
///   盘面画在 Canvas 里。
/// </summary>
public partial class BoardPage : Page, IFocusablePage
{
    /// <summary>
    /// Prefix for every HTTP action and sound key, e.g. gobang gives gobang_status, gobang_move and
    /// eff_gobang_place.
    /// </summary>
    private readonly string _game;
    /// <summary>
    /// A table number above zero switches the page into room mode (IsRoom); zero means solo play
    /// over HTTP.
    /// </summary>
    private readonly int _table;
    private readonly string _name = SessionState.GameName;
    private DispatcherTimer _fxTimer;
    /// <summary>
    /// Winner code from the latest state: 0 means undecided and 3 a draw; in solo, 1 reads as a win
    /// and any other nonzero value as a loss.
    /// </summary>
    private int _winner;
    /// <summary>
    /// Set around each solo HTTP round trip; RefreshAsync, NewGameAsync, PlaceOrSendAsync and
    /// TryBoardShortcutAsync return early while it is set, so those requests do not start while
    /// another is in flight.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Makes the long greeting (help text in solo, table and seat hint in a room) play only once
    /// per page instance.
    /// </summary>
    private bool _welcomed;
    private bool _hideStatus;
    private GameWs? _ws;
    /// <summary>
    /// True once a game state arrives or a room message says started; while false, focus and keys
    /// go to the seat list instead of the board.
    /// </summary>
    private bool _roomStarted;
    /// <summary>
    /// Together with _resultWinner, keeps the result screen from being rebuilt and re-announced for
    /// every repeated state that carries the same winner.
    /// </summary>
    private bool _roomResult;
    private int _resultWinner;
    /// <summary>
    /// Set by your_turn messages and by the your_turn flag in state messages; a room move is
    /// refused while it is false.
    /// </summary>
    private bool _myTurn;
    private bool IsRoom => _table > 0;
    /// <summary>
    /// Board and overlay grids as strings, row by row; rows may differ in length, so reads go
    /// through CellAt and OverlayAt, which return an empty string out of range.
    /// </summary>
    private string[][] _board = Array.Empty<string[]>();
    private string[][] _overlays = Array.Empty<string[]>();
    /// <summary>
    /// Maps a cell value to how it is drawn and spoken; filled from the legend object of server
    /// replies and not cleared in this class, so later replies add or overwrite entries.
    /// </summary>
    private readonly Dictionary<string, BoardDraw.Legend> _legend = new();
    private string _style = "go"; // go / square，由 X_status 的 style 字段给
    /// <summary>
    /// place puts a piece on the cursor cell with one Enter; select takes one Enter on a piece and
    /// a second on the target cell.
    /// </summary>
    private string _moveStyle = "place";
    private string _selectSfx = "";
    private string _invalidSfx = "";
    /// <summary>
    /// Delay between consecutive sound keys when a reply carries several; a positive sfx_gap_ms in
    /// a reply replaces it.
    /// </summary>
    private int _sfxGapMs = 380;
    /// <summary>
    /// Server-defined solo key bindings: key combo, HTTP action name, params as raw JSON object
    /// text, and a label spoken when the reply has no text of its own.
    /// </summary>
    private readonly List<(string Key, string Action, string Params, string Label)> _shortcuts = new();
    /// <summary>
    /// Zero-based cursor cell; ReadBoard clamps it into each new board shape.
    /// </summary>
    private int _row = 4, _col = 4; // 玩家移动的框（要选中的子，或落点）
    /// <summary>
    /// Last move to highlight; -1 means no marker.
    /// </summary>
    private int _lastR = -1, _lastC = -1;
    /// <summary>
    /// Picked source cell in select style; -1 means nothing is picked.
    /// </summary>
    private int _selR = -1, _selC = -1; // 两段式选中的那个子
    /// <summary>
    /// _actVoice chooses the voice for room action lines; when empty, PlayActorVoice falls back to
    /// the player's own gender.
    /// </summary>
    private string _peerName = "", _peerGcn = "", _actVoice = "";
    /// <summary>
    /// Display texts sent by the server, keyed by name; T falls back to the key itself when a text
    /// is absent.
    /// </summary>
    private readonly Dictionary<string, string> _t = new();
    /// <summary>
    /// Zero-based seat of this player, or -1 while standing; set from state messages and when
    /// sitting or standing from the list.
    /// </summary>
    private int _mySeat = -1;
    private int _hostSeat = -1;
    private string _myColor = "";
    /// <summary>
    /// Fingerprint of the last seat summary, so a room update re-reads the seats aloud only when
    /// something in it changed.
    /// </summary>
    private string _seatSig = "";
    private readonly List<Row> _rows = new();
    private string _winnerColor = "";
    /// <summary>
    /// Target of the move this client just sent in a room, so the state echoing it back is not
    /// announced as the opponent's move.
    /// </summary>
    private int _pendR = -1, _pendC = -1;
    /// <summary>
    /// Time of the last accepted move send, used by RepeatGuard.
    /// </summary>
    private DateTime _lastSendAt = DateTime.MinValue;

    /// <summary>
    /// A blank game name falls back to gobang, and a non-empty title is stored as the title text
    /// before any server texts arrive, so ApplyTexts can show it at once.
    /// </summary>
    public BoardPage(string game, string title = "", int table = 0)
    {
        InitializeComponent();
        _game = string.IsNullOrWhiteSpace(game) ? "gobang" : game.Trim();
        _table = table;
        if (title.Length > 0) _t["title"] = title;
        ApplyTexts();
        // KeepAlive keeps this page instance in WPF navigation history, so its fields survive
        // leaving and returning; the socket is still closed by the Unloaded handler.
        KeepAlive = true;
        Loaded += async (_, _) =>
        {
            // Room mode connects first and then focuses the seat list; FocusList does nothing
            // while no rows exist, and HandleRoom focuses the list again after filling it.
            if (IsRoom)
            {
                await ConnectRoomAsync();
                FocusList();
            }
            else
            {
                // Solo focuses the board before the await so keys work while the first status
                // request runs; autoNew replaces a saved game that is empty or already finished.
                FocusBoard();
                await RefreshAsync(autoNew: true);
            }
        };
        IsVisibleChanged += (_, e) =>
        {
            // Only becoming visible matters here; hiding the page leaves focus alone.
            if (!(bool)e.NewValue)
            {
                return;
            }
            if (IsRoom && !_roomStarted)
            {
                FocusList();
            }
            else
            {
                FocusBoard();
            }
        };
        // Leaving the page only closes the socket; LeaveRoom is the path that also sends quit
        // first.
        Unloaded += (_, _) => CloseWs();
        BoardHost.MouseLeftButtonDown += (_, _) => FocusBoard();
    }

    /// <summary>
    /// Missing or empty texts read as the key name itself, e.g. T("edge") gives edge until the
    /// server sends a text for that key.
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) && v.Length > 0 ? v : key;
    /// <summary>
    /// Fills {} placeholders left to right, and the last argument replaces every remaining {}.
    /// Example: template "{}到{}" with (A, B) gives A到B; with a single argument X, every {} becomes
    /// X. Arguments beyond the available placeholders change nothing.
    /// </summary>
    private string TF(string key, params object[] args)
    {
        var s = T(key);
        for (var i = 0; i < args.Length; i++)
        {
            var v = args[i]?.ToString() ?? "";
            if (i == args.Length - 1)
            {
                s = s.Replace("{}", v);
                break;
            }
            var at = s.IndexOf("{}", StringComparison.Ordinal);
            if (at >= 0)
            {
                s = s.Remove(at, 2).Insert(at, v);
            }
        }
        return s;
    }
    /// <summary>带 {0}、{1} 两个占位符的模板，按顺序填。</summary>
    private string TF2(string key, object a, object b)
    {
        // Numbered placeholders let the two values appear in either order in the template, unlike
        // TF; null values become empty strings.
        var s = T(key);
        s = s.Replace("{0}", a?.ToString() ?? "");
        s = s.Replace("{1}", b?.ToString() ?? "");
        return s;
    }

    /// <summary>按行动者的音色播一次动作语音（仅房间）。</summary>
    private void PlayActorVoice(string kind)
    {
        // Action voice lines are room-only; solo moves are reported by speech and sound effects
        // alone.
        if (!IsRoom)
        {
            return;
        }
        // The actor's voice from the latest state is used first; otherwise the player's own
        // gender, with anything other than female mapped to male.
        var act = !string.IsNullOrEmpty(_actVoice) ? _actVoice
                  : (SessionState.Gender == "female" ? "female" : "male");
        // Voice key is the game plus the action kind, e.g. gobang_place; playback errors are
        // swallowed so a voice problem cannot interrupt a move.
        try { Sound.QueueVoice([_game + "_" + kind], act); } catch { }
    }

    /// <summary>结果语音：赢/输用自己的音色。</summary>
    private void PlayResultVoice(bool won)
    {
        // The result voice uses the local player's gender, not the actor's, and the key ends in
        // _win or _lose.
        var me = SessionState.Gender == "female" ? "female" : "male";
        try { Sound.QueueVoice([_game + (won ? "_win" : "_lose")], me); } catch { }
    }

    /// <summary>标题和棋盘的无障碍名跟着当前文案走。</summary>
    private void ApplyTexts()
    {
        // Room mode appends the table number to the title, e.g. table 3 adds " · 第 3 桌"; the
        // board's accessible name follows the board_name text.
        Title = T("title") + (IsRoom ? " · 第 " + _table + " 桌" : "");
        try { AutomationProperties.SetName(BoardHost, T("board_name")); } catch { }
    }

    /// <summary>
    /// Merges presentation settings from any server reply: non-empty texts overwrite by key, while
    /// style, move_style and the sound keys change only when present and non-empty, and the gap
    /// only when positive, so a reply that omits a field keeps the earlier value.
    /// </summary>
    private void PickTexts(JsonElement data)
    {
        if (data.TryGetProperty("texts", out var texts) && texts.ValueKind == JsonValueKind.Object)
        {
            foreach (var kv in texts.EnumerateObject())
            {
                if (kv.Value.ValueKind == JsonValueKind.String)
                {
                    var val = kv.Value.GetString() ?? "";
                    if (val.Length > 0)
                    {
                        _t[kv.Name] = val;
                    }
                }
            }
        }
        if (data.TryGetProperty("style", out var style) && style.ValueKind == JsonValueKind.String)
        {
            var v = style.GetString() ?? "";
            if (v.Length > 0)
            {
                _style = v;
            }
        }
        if (data.TryGetProperty("move_style", out var ms) && ms.ValueKind == JsonValueKind.String)
        {
            var v = ms.GetString() ?? "";
            if (v.Length > 0)
            {
                _moveStyle = v;
            }
        }
        var sel = S(data, "select_sfx");
        if (sel.Length > 0)
        {
            _selectSfx = sel;
        }
        var inv = S(data, "invalid_sfx");
        if (inv.Length > 0)
        {
            _invalidSfx = inv;
        }
        // A missing, zero or negative sfx_gap_ms keeps the current gap.
        var gap = I(data, "sfx_gap_ms");
        if (gap > 0)
        {
            _sfxGapMs = gap;
        }
        if (data.TryGetProperty("legend", out var leg) && leg.ValueKind == JsonValueKind.Object)
        {
            foreach (var kv in leg.EnumerateObject())
            {
                if (kv.Value.ValueKind == JsonValueKind.Object)
                {
                    var glyph = kv.Value.TryGetProperty("glyph", out var g) && g.ValueKind == JsonValueKind.String ? g.GetString() ?? "" : "";
                    var color = kv.Value.TryGetProperty("color", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "";
                    var shape = kv.Value.TryGetProperty("shape", out var sh) && sh.ValueKind == JsonValueKind.String ? sh.GetString() ?? "" : "";
                    // An entry with only a color is not stored; such values are then spoken
                    // through CellText's fallback for values outside the legend.
                    if (glyph.Length > 0 || shape.Length > 0)
                    {
                        _legend[kv.Name] = new BoardDraw.Legend(glyph, color, shape);
                    }
                }
            }
        }
        // Runs last so the title and board name reflect any texts just merged.
        ApplyTexts();
    }

    /// <summary>
    /// Entry point used through IFocusablePage; it makes the same choice as the visibility handler:
    /// the seat list before a room game starts, the board otherwise.
    /// </summary>
    public void FocusInitial()
    {
        if (IsRoom && !_roomStarted)
        {
            FocusList();
        }
        else
        {
            FocusBoard();
        }
    }

    private void FocusBoard()
    {
        // 焦点没拿到就排到后面再试两次。
        try { BoardHost.Focus(); } catch { }
        // If the first attempt took focus, no retries are queued.
        if (BoardHost.IsKeyboardFocused)
        {
            return;
        }
        // Two retries at later dispatcher priorities, Input and then ApplicationIdle, cover cases
        // where the board cannot take focus yet, such as right after it becomes visible.
        Dispatcher.BeginInvoke(new Action(() => { try { BoardHost.Focus(); } catch { } }),
            System.Windows.Threading.DispatcherPriority.Input);
        Dispatcher.BeginInvoke(new Action(() => { try { BoardHost.Focus(); } catch { } }),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>把焦点放到座位列表的选中项上。</summary>
    private void FocusList()
    {
        // With no rows there is nothing to focus; HandleRoom and ShowRoomResult call this again
        // after filling rows.
        if (_rows.Count == 0)
        {
            return;
        }
        // Deferred to idle so the list has had a chance to create containers for new rows;
        // UpdateLayout forces that before ContainerFromIndex is asked.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                SeatList.UpdateLayout();
                if (SeatList.SelectedIndex < 0)
                {
                    SeatList.SelectedIndex = 0;
                }
                // Focusing the item container puts keyboard focus on the selected row itself; the
                // list is the fallback when no container exists yet.
                if (SeatList.ItemContainerGenerator.ContainerFromIndex(SeatList.SelectedIndex) is ListBoxItem c)
                {
                    c.Focus();
                }
                else
                {
                    SeatList.Focus();
                }
            }
            catch { }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Returns the string property, or an empty string when the property is missing or not a JSON
    /// string.
    /// </summary>
    private static string S(JsonElement el, string p) =>
        el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Accepts a number, truncating any fraction (2.9 gives 2), or text that parses as an integer;
    /// anything else, or a missing property, gives 0.
    /// </summary>
    private static int I(JsonElement el, string p) =>
        el.TryGetProperty(p, out var v)
            ? v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : int.TryParse(v.ToString(), out var n) ? n : 0
            : 0;

    /// <summary>
    /// True only for a JSON true; a missing property, false, or the string "true" all give false.
    /// </summary>
    private static bool B(JsonElement el, string p) =>
        el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.True;

    // ---------------------------------------------------------------
    // 落子特效
    // ---------------------------------------------------------------

    /// <summary>落子特效：碎片迸射、冲击波和横幅。</summary>
    private void ShowBoardFx(JsonElement data)
    {
        // Effects need an fx object with a non-empty label; without one nothing plays, not even
        // particles. When present: particles and rings, a board pulse, then the label badge.
        if (!data.TryGetProperty("fx", out var fx) || fx.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        var label = S(fx, "label");
        if (label.Length == 0)
        {
            return;
        }
        SpawnFxParticles(fx);
        AnimateBoardPulse();

        FxText.Text = label;
        FxBadge.Visibility = Visibility.Visible;
        // Badge opacity fades in over 160 ms, holds until 760 ms and is gone by 1000 ms of the
        // 1100 ms run.
        var show = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(1100) };
        show.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        show.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(160))));
        show.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(760))));
        show.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1000))));
        FxBadge.BeginAnimation(UIElement.OpacityProperty, show);

        // The badge pops from 72% to full size in 260 ms, easing out.
        var pop = new DoubleAnimation(0.72, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        FxScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        FxScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);

        // Stopping the earlier timer means a new effect restarts the 1120 ms clean-up instead of
        // being cleared early by the previous effect's timer.
        try { _fxTimer?.Stop(); } catch { }
        _fxTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1120) };
        // After the animations finish, the badge is collapsed and every particle and ring is
        // removed from FxCanvas.
        _fxTimer.Tick += (_, _) =>
        {
            try { _fxTimer?.Stop(); } catch { }
            FxBadge.Visibility = Visibility.Collapsed;
            FxCanvas.Children.Clear();
        };
        _fxTimer.Start();
    }

    /// <summary>
    /// Collects effect cells from fx.cells as [row, col] pairs, drops any outside the board, stops
    /// once 28 are gathered, and falls back to the board center when none remain, e.g. (7,7) on a
    /// 15 by 15 board.
    /// </summary>
    private void SpawnFxParticles(JsonElement fx)
    {
        FxCanvas.Children.Clear();
        var (rows, cols) = BoardDraw.Shape(_board);
        var cells = new List<(int R, int C)>();
        if (fx.TryGetProperty("cells", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
            {
                if (el.ValueKind == JsonValueKind.Array)
                {
                    var pair = el.EnumerateArray().ToList();
                    if (pair.Count >= 2)
                    {
                        var row = (int)pair[0].GetDouble();
                        var col = (int)pair[1].GetDouble();
                        if (row >= 0 && row < rows && col >= 0 && col < cols)
                        {
                            cells.Add((row, col));
                        }
                        if (cells.Count >= 28)
                        {
                            break;
                        }
                    }
                }
            }
        }
        if (cells.Count == 0)
        {
            cells.Add((rows / 2, cols / 2));
        }

        var effect = S(fx, "effect");
        AddShockwaves(effect, cells);

        Brush[] colors =
        {
            BoardDraw.BrushOf("red"), BoardDraw.BrushOf("yellow"), BoardDraw.BrushOf("purple"),
            BoardDraw.BrushOf("blue"), BoardDraw.BrushOf("orange"), BoardDraw.BrushOf("green"),
        };
        // Varies particle sizes and distances between effects; it is the current millisecond, 0 to
        // 999.
        var seed = DateTime.Now.Millisecond;
        // bomb and rainbow spray 7 particles per cell, every other effect 4.
        var each = effect == "bomb" || effect == "rainbow" ? 7 : 4;
        foreach (var (row, col) in cells)
        {
            var center = BoardDraw.CellCenter(_board, row, col);
            for (var j = 0; j < each; j++)
            {
                // Sizes range from 5 to 11 pixels. Example: seed 0, cell (1,2), j 0 gives 5 + (0 +
                // 11 + 14 + 0) % 7 = 5 + 4 = 9.
                var size = 5 + (seed + row * 11 + col * 7 + j * 3) % 7;
                var shape = new Ellipse { Width = size, Height = size, Fill = colors[(row + col + j) % colors.Length], Opacity = 0.95, IsHitTestVisible = false };
                Canvas.SetLeft(shape, center.X - size / 2d);
                Canvas.SetTop(shape, center.Y - size / 2d);
                // Particles are spread evenly around the circle, then the whole set is rotated by
                // a per-cell offset of (row + col) % 7 times 0.18 radians.
                var angle = 2 * Math.PI * j / each + ((row + col) % 7) * 0.18;
                // Flight distance is 32 to 55 pixels for bomb and rainbow and 18 to 41 otherwise,
                // since the added term runs 0 to 23.
                var dist = ((effect == "bomb" || effect == "rainbow") ? 32 : 18) + (seed + j * 13) % 24;
                var move = new TranslateTransform();
                shape.RenderTransform = move;
                FxCanvas.Children.Add(shape);
                move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, Math.Cos(angle) * dist, TimeSpan.FromMilliseconds(620)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
                move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, Math.Sin(angle) * dist, TimeSpan.FromMilliseconds(620)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
                // The fade starts 60 ms in and lasts 700 ms, so particles keep fading a little
                // after their 620 ms flight ends.
                shape.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(700)) { BeginTime = TimeSpan.FromMilliseconds(60) });
            }
        }
    }

    /// <summary>
    /// Only bomb, rainbow and stripe get rings or bars, centered on the first effect cell;
    /// SpawnFxParticles passes at least one cell.
    /// </summary>
    private void AddShockwaves(string effect, List<(int R, int C)> cells)
    {
        if (effect != "bomb" && effect != "rainbow" && effect != "stripe")
        {
            return;
        }
        var first = cells.Count > 0 ? cells[0] : (R: 3, C: 3);
        var center = BoardDraw.CellCenter(_board, first.R, first.C);
        var colors = effect == "rainbow"
            ? new[] { Color.FromRgb(229, 62, 62), Color.FromRgb(241, 196, 15), Color.FromRgb(88, 179, 104), Color.FromRgb(76, 139, 245), Color.FromRgb(142, 92, 199) }
            : new[] { Color.FromRgb(255, 138, 46), Color.FromRgb(255, 61, 91) };

        if (effect == "stripe")
        {
            // stripe draws a horizontal yellow bar and a vertical blue bar crossing at the cell,
            // each 544 pixels long from the canvas edge and fading over 520 ms.
            var bar = new Rectangle { Width = 544, Height = 8, Fill = BoardDraw.BrushOf("yellow"), Opacity = 0.9, IsHitTestVisible = false };
            Canvas.SetLeft(bar, 0);
            Canvas.SetTop(bar, center.Y - 4);
            FxCanvas.Children.Add(bar);
            bar.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(520)));
            var vbar = new Rectangle { Width = 8, Height = 544, Fill = BoardDraw.BrushOf("blue"), Opacity = 0.9, IsHitTestVisible = false };
            Canvas.SetLeft(vbar, center.X - 4);
            Canvas.SetTop(vbar, 0);
            FxCanvas.Children.Add(vbar);
            vbar.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(520)));
            return;
        }

        // rainbow draws one ring per color (5), and bomb draws 3 rings alternating the two warm
        // colors. Ring i grows from 0.35 to 8 + 1.5i scale over 480 + 70i ms, e.g. ring 2 reaches
        // 11 times in 620 ms.
        for (var i = 0; i < (effect == "rainbow" ? colors.Length : 3); i++)
        {
            var wave = new Ellipse { Width = 16, Height = 16, Fill = Brushes.Transparent, Stroke = new SolidColorBrush(colors[i % colors.Length]), StrokeThickness = effect == "bomb" ? 7 : 5, Opacity = 0.95, IsHitTestVisible = false, RenderTransformOrigin = new Point(.5, .5) };
            // The 16-pixel ring is offset by 8 so its center sits on the cell center, and the 0.5
            // origin keeps the scaling centered there.
            Canvas.SetLeft(wave, center.X - 8);
            Canvas.SetTop(wave, center.Y - 8);
            var scale = new ScaleTransform(0.35, 0.35);
            wave.RenderTransform = scale;
            FxCanvas.Children.Add(wave);
            var length = TimeSpan.FromMilliseconds(480 + i * 70);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.35, 8 + i * 1.5, length) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.35, 8 + i * 1.5, length) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            wave.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.95, 0, length));
        }
    }

    private void AnimateBoardPulse()
    {
        // Reuses the board's ScaleTransform when one is there, so repeated pulses restart the same
        // transform; the board swells to 103.5% by 120 ms and is back to normal at 360 ms.
        if (BoardBox.RenderTransform is not ScaleTransform transform)
        {
            transform = new ScaleTransform(1, 1);
            BoardBox.RenderTransform = transform;
            BoardBox.RenderTransformOrigin = new Point(.5, .5);
        }
        var anim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(360) };
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.035, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120)), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
        anim.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(360)), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    /// <summary>
    /// A reply asks for navigation when its nav object has a non-blank route or mode; callers then
    /// pass the reply to Nav.ApplyNav after a short delay.
    /// </summary>
    private static bool HasNav(JsonElement data) =>
        data.ValueKind == JsonValueKind.Object && data.TryGetProperty("nav", out var n)
        && n.ValueKind == JsonValueKind.Object
        && ((n.TryGetProperty("route", out var r) && r.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(r.GetString()))
            || (n.TryGetProperty("mode", out var mo) && mo.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(mo.GetString())));

    /// <summary>
    /// The board is replaced only when the reply has a non-empty board array, so a reply without
    /// cells keeps the old grid; overlays are replaced whenever the array is present, even an empty
    /// one. Non-string items are stored as their JSON text, so the number 1 becomes "1".
    /// </summary>
    private void ReadBoard(JsonElement data)
    {
        if (data.TryGetProperty("board", out var b) && b.ValueKind == JsonValueKind.Array)
        {
            var rows = new List<string[]>();
            foreach (var row in b.EnumerateArray())
            {
                var cols = new List<string>();
                if (row.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in row.EnumerateArray())
                    {
                        cols.Add(item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : item.ToString());
                    }
                }
                rows.Add(cols.ToArray());
            }
            if (rows.Count > 0)
            {
                _board = rows.ToArray();
            }
        }
        if (data.TryGetProperty("overlays", out var ov) && ov.ValueKind == JsonValueKind.Array)
        {
            var rows = new List<string[]>();
            foreach (var row in ov.EnumerateArray())
            {
                var cols = new List<string>();
                if (row.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in row.EnumerateArray())
                    {
                        cols.Add(item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : item.ToString());
                    }
                }
                rows.Add(cols.ToArray());
            }
            _overlays = rows.ToArray();
        }
        // Clamp the cursor into the new shape, upper bound first and zero second, e.g. cursor
        // (4,4) on a 3 by 3 board becomes (2,2).
        var (rows2, cols2) = BoardDraw.Shape(_board);
        if (_row >= rows2)
        {
            _row = rows2 - 1;
        }
        if (_col >= cols2)
        {
            _col = cols2 - 1;
        }
        if (_row < 0)
        {
            _row = 0;
        }
        if (_col < 0)
        {
            _col = 0;
        }
        // The last-move marker resets on every read, so a reply without last shows no marker.
        _lastR = _lastC = -1;
        if (data.TryGetProperty("last", out var last) && last.ValueKind == JsonValueKind.Array)
        {
            var nums = last.EnumerateArray().ToList();
            if (nums.Count >= 2)
            {
                // last may be a flat [row, col] or a list of pairs; for a list of pairs the second
                // pair is used, e.g. [[0,1],[5,6]] marks (5,6).
                if (nums[0].ValueKind == JsonValueKind.Array)
                {
                    var pair = nums[1].EnumerateArray().ToList();
                    if (pair.Count >= 2)
                    {
                        _lastR = (int)pair[0].GetDouble();
                        _lastC = (int)pair[1].GetDouble();
                    }
                }
                else if (nums.Count >= 2)
                {
                    _lastR = (int)nums[0].GetDouble();
                    _lastC = (int)nums[1].GetDouble();
                }
            }
        }
        // Every read ends with a redraw using the current cursor and pick.
        DrawBoard();
    }

    private void DrawBoard()
    {
        // The cursor and the pick are passed separately, so a two-step move shows both the picked
        // piece and the current target.
        BoardDraw.Render(Board, _style, _board, _overlays, _legend, _row, _col, _lastR, _lastC, _selR, _selC);
    }

    private string OverlayAt(int r, int c)
    {
        // Out-of-range rows or columns read as an empty overlay.
        return r < _overlays.Length && _overlays[r] != null && c < _overlays[r].Length ? _overlays[r][c] : "";
    }

    private string CellAt(int r, int c)
    {
        // Out-of-range rows or columns read as an empty cell.
        return r < _board.Length && _board[r] != null && c < _board[r].Length ? _board[r][c] : "";
    }

    /// <summary>
    /// Both an empty string and "0" count as empty cells.
    /// </summary>
    private static bool IsEmptyCell(string v) => string.IsNullOrEmpty(v) || v == "0";

    private static string OverlayText(string overlay)
    {
        // Turns an overlay string such as "ice:2+jelly" into "，冰块2层，果冻": parts split on +, an
        // optional :layer count, unknown names skipped, and an empty result when nothing matched.
        if (string.IsNullOrWhiteSpace(overlay))
        {
            return "";
        }
        var names = new Dictionary<string, string>
        {
            ["ice"] = "冰块", ["jelly"] = "果冻", ["snow"] = "雪块", ["vine"] = "魔法藤蔓", ["poison"] = "毒液", ["fur"] = "灰色毛球", ["brown_fur"] = "褐色毛球", ["cage"] = "牢笼",
        };
        var parts = new List<string>();
        foreach (var item in overlay.Split('+'))
        {
            var p = item.Split(':', 2);
            if (!names.TryGetValue(p[0], out var name))
            {
                continue;
            }
            var layer = p.Length > 1 ? p[1] : "";
            parts.Add(layer.Length == 0 ? name : name + layer + "层");
        }
        return parts.Count == 0 ? "" : "，" + string.Join("，", parts);
    }

    private string CellText(int r, int c)
    {
        // Empty cells read the empty text; legend values with a glyph read a color word plus the
        // glyph, and without a glyph the side_<color> text; values outside the legend read "1" and
        // "2" as black and white stones and anything else as the raw value. Overlay text is
        // appended in every case.
        var v = CellAt(r, c);
        var text = T("empty");
        if (IsEmptyCell(v))
        {
            text += OverlayText(OverlayAt(r, c));
            return text;
        }
        if (_legend.TryGetValue(v, out var leg))
        {
            if (leg.Glyph.Length == 0)
            {
                text = T("side_" + leg.Color);
            }
            // Unknown colors give an empty word, so only the glyph is spoken.
            var color = leg.Color switch
            {
                "red" => "红", "yellow" => "黄", "purple" => "紫", "blue" => "蓝", "orange" => "橙",
                "green" => "绿", "rainbow" => "彩", "black" => "黑", "white" => "白", _ => ""
            };
            if (leg.Glyph.Length > 0)
            {
                text = color + leg.Glyph;
            }
        }
        else
        {
            text = v == "1" ? "黑子" : v == "2" ? "白子" : v;
        }
        text += OverlayText(OverlayAt(r, c));

        return text;
    }

    /// <summary>
    /// Zero-based cell to a spoken one-based coordinate, e.g. (0,2) is read as row 1, column 3
    /// through CnText.Zh.
    /// </summary>
    private static string Coord(int r, int c) => CnText.Zh(r + 1) + "行" + CnText.Zh(c + 1) + "列";

    /// <summary>光标落在哪个点、那格是什么、选子状态。</summary>
    private string CursorSay()
    {
        // Adds the pick state: on the picked cell itself it says picked, and elsewhere that a
        // piece is picked and a target is awaited.
        var s = Coord(_row, _col) + "，" + CellText(_row, _col);
        if (_selR >= 0)
        {
            s += _selR == _row && _selC == _col ? "，已选中" : "，已选子，待选落点";
        }
        return s;
    }

    /// <summary>盘面摘要：每种子各几个、都在哪。</summary>
    private string BoardSay()
    {
        // Groups occupied cells by their spoken name, overlays included, so pieces that read the
        // same are counted together with their coordinates; a board with no occupied cells says
        // the board is empty.
        var (rows, cols) = BoardDraw.Shape(_board);
        var one = new List<string>();
        var group = new Dictionary<string, List<string>>();
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                if (IsEmptyCell(CellAt(r, c)))
                {
                    continue;
                }
                var name = CellText(r, c);
                if (!group.TryGetValue(name, out var list))
                {
                    group[name] = list = new List<string>();
                }
                list.Add(Coord(r, c));
            }
        }
        foreach (var kv in group)
        {
            one.Add(kv.Key + " " + CnText.Zh(kv.Value.Count) + " 个：" + string.Join("、", kv.Value));
        }
        return one.Count == 0 ? "盘面是空的" : string.Join("；", one);
    }

    // ---------------------------------------------------------------
    // HTTP 与单机刷新
    // ---------------------------------------------------------------

    private async Task<JsonElement?> CallAsync(string act, object prms)
    {
        // Only ApiException is caught: it plays the invalid sound if one is set, speaks the
        // message and returns null, which every caller treats as stop. Other exceptions reach the
        // caller.
        try
        {
            return await ApiClient.Call(act, prms);
        }
        catch (ApiException ex)
        {
            if (!string.IsNullOrEmpty(_invalidSfx))
            {
                PlaySounds([_invalidSfx], 380);
            }
            Say("出错了：" + ex.Message);
            return null;
        }
    }

    private async Task RefreshAsync(bool autoNew)
    {
        // Loads the saved solo game; with autoNew, a game with no moves or one already decided is
        // replaced by a new one.
        if (_busy)
        {
            return;
        }
        _busy = true;
        try
        {
            var data = await CallAsync(_game + "_status", new { name = _name });
            if (data == null)
            {
                return;
            }
            var d = data.Value;
            PickTexts(d);
            if (autoNew && (I(d, "moves") == 0 || I(d, "winner") != 0))
            {
                // If the new-game call fails, d still holds the status reply, so the old board is
                // drawn.
                var nw = await CallAsync(_game + "_new", new { name = _name });
                if (nw != null)
                {
                    d = nw.Value;
                    PickTexts(d);
                }
                RenderSolo(d, announce: false);
                // The start line replaces the usual turn announcement, and marking the welcome
                // done keeps the help text from being appended later.
                Say(T("start"));
                _welcomed = true;
                return;
            }
            RenderSolo(d);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task NewGameAsync()
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        try
        {
            var data = await CallAsync(_game + "_new", new { name = _name });
            if (data == null)
            {
                return;
            }
            PickTexts(data.Value);
            // Any half-made pick is dropped before drawing, so the new board shows no selection.
            _selR = _selC = -1;
            RenderSolo(data.Value, announce: false);
            Say(T("start"));
        }
        finally
        {
            _busy = false;
        }
    }

    private void RenderSolo(JsonElement data, bool announce = true)
    {
        // 解析或画盘出错时不往外抛，在状态栏说明并读出来。
        try
        {
            PickTexts(data);
            // HUD and shortcuts are rebuilt from every reply, so a reply without them removes
            // them.
            ApplyBoardHud(data);
            ApplyBoardShortcuts(data);
            ReadBoard(data);
            _winner = I(data, "winner");
            if (_winner != 0)
            {
                // A finished game drops any half-made pick.
                _selR = _selC = -1;
            }
            // hide_status hides the status line and also skips updating its text.
            _hideStatus = B(data, "hide_status");
            StatusText.Visibility = _hideStatus ? Visibility.Collapsed : Visibility.Visible;
            // Status line: title, result or turn text, the move count when above zero, then replay
            // or tips text; blank parts are filtered out before joining with full-width spaces.
            var parts = new List<string?> { T("title"), _winner != 0 ? ResultWord(_winner) : T("turn_you") };
            var n = I(data, "moves");
            if (n > 0)
            {
                parts.Add("第 " + n + " 步");
            }
            parts.Add(_winner != 0 ? T("again") : T("tips"));
            if (!_hideStatus)
            {
                StatusText.Text = string.Join("　", parts.Where(x => x.Trim().Length > 0));
            }
            if (!announce)
            {
                return;
            }
            if (_winner != 0)
            {
                Say(ResultWord(_winner) + "。" + T("again"));
            }
            else
            {
                var turn = T("turn_you");
                if (n > 0)
                {
                    turn += "，第 " + n + " 步";
                }
                // The help text rides along only on the first spoken turn.
                if (!_welcomed)
                {
                    turn += "。" + T("help");
                    _welcomed = true;
                }
                Say(turn);
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "棋盘画不出来：" + ex.Message;
            Say(StatusText.Text);
        }
    }

    private void ApplyBoardHud(JsonElement data)
    {
        // Rebuilds the HUD strip from hud items, one card per item with a small muted label over a
        // bold value; items with neither are skipped, and the strip collapses when hud is missing
        // or nothing remains.
        HudPanel.Children.Clear();
        if (!data.TryGetProperty("hud", out var hud) || hud.ValueKind != JsonValueKind.Array)
        {
            HudPanel.Visibility = Visibility.Collapsed;
            return;
        }
        foreach (var item in hud.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var label = S(item, "label");
            var value = S(item, "value");
            if (label.Length == 0 && value.Length == 0)
            {
                continue;
            }
            var cell = new StackPanel();
            if (label.Length > 0)
            {
                var tb = new TextBlock { Text = label, FontSize = 11, Opacity = .72 };
                tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
                cell.Children.Add(tb);
            }
            var v = new TextBlock { Text = value, FontSize = 15, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, MaxWidth = 260 };
            v.SetResourceReference(TextBlock.ForegroundProperty, "TextFg");
            cell.Children.Add(v);
            var box = new Border
            {
                Child = cell,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 8, 6),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1)
            };
            box.SetResourceReference(Border.BackgroundProperty, "CardBg");
            box.SetResourceReference(Border.BorderBrushProperty, "CardBorder");
            HudPanel.Children.Add(box);
        }
        HudPanel.Visibility = HudPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyBoardShortcuts(JsonElement data)
    {
        // Entries lacking a key or an action are skipped; params are kept only when they form a
        // JSON object.
        _shortcuts.Clear();
        if (!data.TryGetProperty("shortcuts", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var key = S(item, "key");
            var action = S(item, "action");
            if (key.Length == 0 || action.Length == 0)
            {
                continue;
            }
            var p = item.TryGetProperty("params", out var pEl) && pEl.ValueKind == JsonValueKind.Object ? pEl.GetRawText() : "";
            _shortcuts.Add((key, action, p, S(item, "text")));
        }
    }

    private async Task<bool> TryBoardShortcutAsync(KeyEventArgs e)
    {
        // Applies only in solo mode, while idle and when shortcuts exist.
        if (IsRoom || _busy || _shortcuts.Count == 0)
        {
            return false;
        }
        // UiKit.ComboOf turns the key event into a combo string that is matched
        // case-insensitively; with no match the default tuple has a null Action and the key is
        // left for the board keys.
        var key = UiKit.ComboOf(e);
        var hit = _shortcuts.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        if (hit.Action == null)
        {
            return false;
        }
        // Handled is set before the await so the key is consumed even while the call runs.
        e.Handled = true;
        await RunBoardShortcutAsync(hit.Action, hit.Params, hit.Label);
        return true;
    }

    private async Task RunBoardShortcutAsync(string action, string paramsJson, string label)
    {
        _busy = true;
        try
        {
            // Sends the shortcut action with the player name plus its params, replacing
            // $cursor_row, $cursor_col, $sel_row and $sel_col with current positions. Example:
            // {"r":"$cursor_row","n":2} with cursor row 3 sends r = "3" and n = "2"; every value
            // goes as a string, non-string JSON as its raw text, and an unpicked selection sends
            // "-1".
            var prms = new Dictionary<string, object?> { ["name"] = _name };
            if (paramsJson.Length > 0)
            {
                using var doc = JsonDocument.Parse(paramsJson);
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    var v = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
                    if (v == "$cursor_row")
                    {
                        v = _row.ToString();
                    }
                    else if (v == "$cursor_col")
                    {
                        v = _col.ToString();
                    }
                    else if (v == "$sel_row")
                    {
                        v = _selR.ToString();
                    }
                    else if (v == "$sel_col")
                    {
                        v = _selC.ToString();
                    }
                    prms[p.Name] = v;
                }
            }
            var data = await CallAsync(action, prms);
            if (data == null)
            {
                return;
            }
            var d = data.Value;
            // Redraws from the reply, then plays the effect, speaks the server text or else the
            // shortcut label, plays sounds, and navigates last after 650 ms so effect and speech
            // start first.
            PickTexts(d);
            ApplyBoardHud(d);
            ApplyBoardShortcuts(d);
            ReadBoard(d);
            RenderSolo(d, announce: false);
            ShowBoardFx(d);
            var msg = S(d, "text");
            if (msg.Length == 0)
            {
                msg = label;
            }
            if (msg.Length > 0)
            {
                Say(msg);
            }
            var sounds = ReadSounds(d);
            if (sounds.Count > 0)
            {
                PlaySounds(sounds, _sfxGapMs);
            }
            if (HasNav(d))
            {
                await Task.Delay(650);
                Nav.ApplyNav(d);
            }
        }
        finally
        {
            _busy = false;
        }
    }

    private string ResultWord(int win)
    {
        // 0 gives an empty string and 3 the draw text.
        if (win == 0)
        {
            return "";
        }
        if (win == 3)
        {
            return T("draw");
        }
        // Room games are judged by color, since the winner number is not tied to this player; an
        // empty winner color reads as a loss.
        if (IsRoom)
        {
            // 房间里：胜负看自己是什么颜色
            return !string.IsNullOrEmpty(_winnerColor) && _winnerColor == _myColor ? T("win") : T("lose");
        }
        return win == 1 ? T("win") : T("lose");
    }

    // ---------------------------------------------------------------
    // 房间 WebSocket
    // ---------------------------------------------------------------

    private async Task ConnectRoomAsync()
    {
        // Replaces any earlier socket, then connects to the table endpoint with the game, name and
        // gender escaped into the query.
        CloseWs();
        StatusText.Text = T("connecting");
        _ws = await GameWs.ConnectAsync(
            $"/ws/table_{_table}?mode={Uri.EscapeDataString(_game)}&name={Uri.EscapeDataString(_name)}"
            + $"&gender={Uri.EscapeDataString(SessionState.Gender)}",
            Dispatcher,
            OnWsMessage,
            why =>
            {
                // The close callback shows and speaks the reason plus the backspace hint.
                StatusText.Text = why + "，按退格返回";
                Say(StatusText.Text);
            });
        // A null connection shows and speaks the connect-failure text.
        if (_ws == null)
        {
            StatusText.Text = T("connect_fail");
            Say(StatusText.Text);
        }
    }

    private void CloseWs()
    {
        // Close errors are ignored and the field is cleared either way, so SendWs sees no socket
        // afterwards.
        try { _ws?.Close(); } catch { }
        _ws = null;
    }

    private void OnWsMessage(JsonElement msg)
    {
        // Routes socket messages by type and ignores unknown types; room and state first merge
        // texts so their handlers read the latest wording.
        switch (S(msg, "type"))
        {
            case "room_tts":
                {
                    // 房间里的进出播报走单独的朗读通道
                    var room = S(msg, "tts");
                    if (room.Length > 0)
                    {
                        LocalTts.SpeakOnChannel("room_presence", room);
                    }
                    break;
                }
            case "room":
                PickTexts(msg);
                HandleRoom(msg);
                break;
            case "state":
                PickTexts(msg);
                HandleState(msg);
                break;
            case "your_turn":
                // Only sets the flag and speaks; the board is not redrawn here.
                _myTurn = true;
                Say(S(msg, "text").Length > 0 ? S(msg, "text") : T("your_turn"));
                break;
            case "targets":
                SayTargets(msg);
                break;
            case "error":
                Say(S(msg, "text"));
                break;
        }
    }

    /// <summary>房间阶段：坐下 / 准备 / 电脑 / 开始 / 离开。</summary>
    private void HandleRoom(JsonElement msg)
    {
        // host_seat and started update only when present with the right JSON kind; without a seats
        // array nothing else changes.
        if (msg.TryGetProperty("host_seat", out var hs) && hs.ValueKind == JsonValueKind.Number)
        {
            _hostSeat = (int)hs.GetDouble();
        }
        if (msg.TryGetProperty("started", out var st) && (st.ValueKind == JsonValueKind.True || st.ValueKind == JsonValueKind.False))
        {
            _roomStarted = st.ValueKind == JsonValueKind.True;
        }
        if (!msg.TryGetProperty("seats", out var seats) || seats.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        var summary = new List<string>();
        var rows = new List<Row>();
        var seat = 0;
        var firstFree = -1;
        // Each seat becomes a row with its one-based number, the seat text, then the name and tags
        // (you, host, bot, gender, ready state), or the free text. A seat counts as occupied only
        // when it is an object with a non-empty name, and firstFree records the lowest empty seat.
        foreach (var s in seats.EnumerateArray())
        {
            var occupied = s.ValueKind == JsonValueKind.Object && s.TryGetProperty("name", out var nv)
                           && nv.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(nv.GetString());
            var name = occupied ? s.GetProperty("name").GetString() ?? "" : "";
            var isBot = occupied && B(s, "bot");
            var ready = occupied && B(s, "ready");
            var isHost = seat == _hostSeat;
            var isMe = seat == _mySeat;
            if (!occupied && firstFree < 0)
            {
                firstFree = seat;
            }
            var sb = new StringBuilder();
            if (isMe)
            {
                sb.Append("·" + T("you"));
            }
            if (isHost && occupied)
            {
                sb.Append("·" + T("host"));
            }
            if (isBot)
            {
                sb.Append("·" + T("bot"));
            }
            var gcn = S(s, "gender_cn");
            if (gcn.Length > 0)
            {
                sb.Append("·" + gcn);
            }
            if (occupied)
            {
                sb.Append("·" + (ready ? T("ready") : T("unready")));
            }
            var text = CnText.Zh(seat + 1) + T("seat") + "：" + (occupied ? name + sb : T("free"));
            summary.Add(text);
            rows.Add(new Row { Text = text, Kind = "seat", Seat = seat, Occupied = occupied });
            seat++;
        }
        // Before the game starts: add-bot only while a seat is free, ready or cancel-ready only
        // when seated, start only for the seated host, and leave in every case. After the start no
        // action rows are added.
        if (!_roomStarted)
        {
            if (firstFree >= 0)
            {
                rows.Add(new Row { Text = T("add_bot"), Kind = "add_bot" });
            }
            if (_mySeat >= 0)
            {
                // 已准备就给「取消准备」，没准备就给「准备」。
                var amIReady = SeatReady(seats, _mySeat);
                rows.Add(new Row { Text = amIReady ? T("cancel_ready") : T("do_ready"), Kind = amIReady ? "unready" : "ready" });
            }
            if (_mySeat >= 0 && _mySeat == _hostSeat)
            {
                rows.Add(new Row { Text = T("room_start"), Kind = "start" });
            }
            rows.Add(new Row { Text = T("leave"), Kind = "leave" });
        }
        // Joins the seat lines, adds "me" when seated and "S" when started, so any change in
        // names, tags, own seat or start state makes it differ from the stored one.
        var sig = string.Join("|", summary) + (_mySeat >= 0 ? "me" : "") + (_roomStarted ? "S" : "");
        var changed = sig != _seatSig;
        _seatSig = sig;
        _rows.Clear();
        _rows.AddRange(rows);
        // The old selection index is kept when still in range so the list does not jump while
        // seats update; otherwise the first row is selected, or none.
        var before = SeatList.SelectedIndex;
        SeatList.ApplyRows(_rows);
        SeatList.SelectedIndex = before >= 0 && before < _rows.Count ? before : (_rows.Count > 0 ? 0 : -1);
        StatusText.Text = "第 " + _table + " 桌　" + (_mySeat >= 0 ? "你坐 " + CnText.Zh(_mySeat + 1) + T("seat") : "还没坐下")
            + "　" + string.Join("　", summary);
        // Once started, the view is left to HandleState, so the list is neither shown nor spoken
        // here.
        if (_roomStarted)
        {
            return;
        }
        SeatList.Visibility = Visibility.Visible;
        BoardBox.Visibility = Visibility.Collapsed;
        // The first room message speaks the full welcome with the table number and seat hint;
        // later ones speak the seats only when the fingerprint changed.
        if (!_welcomed)
        {
            _welcomed = true;
            Say(TF("entered_room", _table) + string.Join("；", summary) + "。" + T("seat_hint"));
        }
        else if (changed)
        {
            Say(string.Join("；", summary));
        }
        FocusList();
    }

    /// <summary>某个座位是否已准备。</summary>
    private static bool SeatReady(JsonElement seats, int seat)
    {
        // Walks the array to the zero-based seat; a seat past the end gives false.
        var i = 0;
        foreach (var s in seats.EnumerateArray())
        {
            if (i == seat)
            {
                return s.ValueKind == JsonValueKind.Object && s.TryGetProperty("ready", out var r) && r.ValueKind == JsonValueKind.True;
            }
            i++;
        }
        return false;
    }

    private void HandleState(JsonElement msg)
    {
        Dbg($"房间收 state moves={I(msg, "moves")} winner={I(msg, "winner")}"
            + $" last={I(msg, "last")},{_myTurn} your_turn={I(msg, "last")}");
        // Applies a game-state broadcast: own seat, color, turn flag, winner, peer, action voice
        // and board, then marks the room started.
        if (msg.TryGetProperty("your_seat", out var ys) && ys.ValueKind == JsonValueKind.Number)
        {
            _mySeat = (int)ys.GetDouble();
        }
        // your_stone is read when your_color is missing or empty; an empty result keeps the
        // earlier color.
        var col = S(msg, "your_color");
        if (string.IsNullOrEmpty(col))
        {
            col = S(msg, "your_stone");
        }
        if (col.Length > 0)
        {
            _myColor = col;
        }
        if (msg.TryGetProperty("your_turn", out var yt)
            && (yt.ValueKind == JsonValueKind.True || yt.ValueKind == JsonValueKind.False))
        {
            _myTurn = yt.ValueKind == JsonValueKind.True;
        }
        _winner = I(msg, "winner");
        _winnerColor = S(msg, "winner_color");
        _peerName = S(msg, "peer_name");
        _peerGcn = S(msg, "peer_gender_cn");
        // 动作语音音色：按行动者读。
        _actVoice = S(msg, "action_voice");
        if (string.IsNullOrEmpty(_actVoice))
        {
            _actVoice = S(msg, "voice");
        }
        ReadBoard(msg);
        _roomStarted = true;

        // A winner diverts to the result list once per winner value.
        if (_winner != 0)
        {
            // Repeated states with the same winner are ignored, so the result sound and speech
            // play once.
            if (!_roomResult || _resultWinner != _winner)
            {
                _roomResult = true;
                _resultWinner = _winner;
                ShowRoomResult();
            }
            return;
        }
        // Clearing the flag lets the next result show again after a rematch; the board view
        // returns and any pick is cleared.
        _roomResult = false;
        _selR = _selC = -1;
        SeatList.Visibility = Visibility.Collapsed;
        BoardBox.Visibility = Visibility.Visible;
        var turn = _myTurn ? T("your_turn") : T("wait_peer");
        var mine = string.IsNullOrEmpty(_myColor) ? "" : T("side_" + _myColor);
        var peer = string.IsNullOrEmpty(_peerName) ? "" : "对方 " + _peerName + (string.IsNullOrEmpty(_peerGcn) ? "" : "（" + _peerGcn + "）") + "　";
        StatusText.Text = "第 " + _table + " 桌　"
            + (string.IsNullOrEmpty(mine) ? "" : "你是" + mine + "　") + peer + "第 " + I(msg, "moves") + " 步　"
            + turn + "　" + T("tips");
        var what = S(msg, "last_text");
        var sounds = ReadSounds(msg);
        // Example: this client sent (7,7), so pending is 7,7; a state with last 7,7 is the echo
        // and stays silent, while last 8,8 is spoken as the peer's move and clears pending.
        if (_lastR >= 0
            && (_lastR != _pendR || _lastC != _pendC))
        {
            // 「我刚下过这一子」时不报，否则被当成「对方把子落在…」。
            var line = _peerGcn.Length > 0 ? TF2("last_move_gender", _peerGcn, Coord(_lastR, _lastC)) : TF("last_move", Coord(_lastR, _lastC));
            Say((what.Length > 0 ? what : line) + "。" + turn);
            _pendC = _pendR = -1;
            if (sounds.Count <= 0)
            {
                // Without server sounds, the place sound plays for the peer's move.
                sounds = [Fx("place")];
            }
            PlaySounds(sounds);
            PlayActorVoice("place");
        }
        else if (_pendR >= 0)
        {
            // 自己刚落的子回显回来：不再播报，清掉待确认的落点。
            _pendC = _pendR = -1;
        }
        DrawBoard();
        FocusBoard();
    }

    private void ShowRoomResult()
    {
        // Swaps the seat list for two rows, play again and leave, hides the board, and speaks and
        // sounds the result by comparing the winner color with the player's own color.
        _rows.Clear();
        _rows.Add(new Row { Text = ResultWord(_winner) + "。" + T("again"), Kind = "again" });
        _rows.Add(new Row { Text = T("leave"), Kind = "leave" });
        SeatList.ApplyRows(_rows);
        SeatList.SelectedIndex = 0;
        SeatList.Visibility = Visibility.Visible;
        BoardBox.Visibility = Visibility.Collapsed;
        StatusText.Text = "第 " + _table + " 桌　" + ResultWord(_winner) + "　回车再来一局，退格返回";
        Say(ResultWord(_winner) + "。" + T("again") + "，或退格返回");
        var won = !string.IsNullOrEmpty(_winnerColor) && _winnerColor == _myColor;
        PlaySounds([Fx(won ? "win" : "lose")]);
        PlayResultVoice(won);
        FocusList();
    }

    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Event entry point for preview key presses; TryHandleKeyAsync runs the same path for
        // callers that need the handled result.
        await HandleKeyAsync(e);
    }

    public async Task<bool> TryHandleKeyAsync(KeyEventArgs e)
    {
        return await HandleKeyAsync(e);
    }

    private async Task<bool> HandleKeyAsync(KeyEventArgs e)
    {
        // Order matters: Tab, Backspace and Escape work in every state; solo shortcuts come next,
        // so server bindings can take keys such as arrows or R before the board does; then a room
        // without a visible board only takes Enter; board keys come last.
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            if (IsRoom && !_roomStarted)
            {
                FocusList();
            }
            else
            {
                FocusBoard();
            }
            return true;
        }
        if (e.Key == Key.Back)
        {
            e.Handled = true;
            if (IsRoom)
            {
                LeaveRoom();
            }
            else
            {
                Nav.GoBack();
            }
            return true;
        }
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Escape first cancels a pending pick; only with no pick does it leave the room or go
            // back.
            if (_selR >= 0)
            {
                _selR = _selC = -1;
                DrawBoard();
                Say(T("cancel_pick"));
            }
            else if (IsRoom)
            {
                LeaveRoom();
            }
            else
            {
                Nav.GoBack();
            }
            return true;
        }
        if (!IsRoom && await TryBoardShortcutAsync(e))
        {
            return true;
        }
        // 房间还在选座位：盘面藏着，按键只交给座位列表。
        if (IsRoom && BoardBox.Visibility != Visibility.Visible)
        {
            // Returns true for every key but marks only Enter handled, so arrow keys still reach
            // the seat list's own navigation.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                if (SeatList.SelectedItem is Row row)
                {
                    ActivateRow(row);
                }
            }
            return true;
        }
        switch (e.Key)
        {
            case Key.Left:
                e.Handled = true;
                Move(0, -1);
                return true;
            case Key.Right:
                e.Handled = true;
                Move(0, 1);
                return true;
            case Key.Up:
                e.Handled = true;
                Move(-1, 0);
                return true;
            case Key.Down:
                e.Handled = true;
                Move(1, 0);
                return true;
            case Key.Enter:
                e.Handled = true;
                await EnterAsync();
                return true;
            case Key.Space:
                e.Handled = true;
                await AskTargetsAsync();
                return true;
            case Key.H:
                e.Handled = true;
                Say(T("help"));
                return true;
            case Key.R:
                e.Handled = true;
                // R restarts only in solo; in a room it is swallowed.
                if (!IsRoom)
                {
                    await NewGameAsync();
                }
                return true;
        }
        return false;
    }

    private void ActivateRow(Row r)
    {
        switch (r.Kind)
        {
            case "seat":
                // One's own occupied seat stands up and clears _mySeat, another player's seat is
                // refused with a spoken note, and a free seat sends sit.
                if (r.Occupied)
                {
                    if (r.Seat == _mySeat)
                    {
                        _mySeat = -1;
                        SendWs(new { type = "stand_up" });
                    }
                    else
                    {
                        Say(T("occupied_seat"));
                    }
                }
                else
                {
                    _mySeat = r.Seat; // 乐观占位，等广播对账
                    SendWs(new { type = "sit", seat = r.Seat });
                }
                break;
            case "add_bot":
                SendWs(new { type = "add_bot" });
                break;
            case "ready":
                SendWs(new { type = "ready", ready = true });
                break;
            case "unready":
                SendWs(new { type = "ready", ready = false });
                break;
            case "start":
                SendWs(new { type = "start" });
                break;
            case "again":
                // Sends next and speaks the wait text; the board returns when the next state
                // without a winner arrives.
                SendWs(new { type = "next" });
                Say(T("wait_peer"));
                break;
            case "leave":
                LeaveRoom();
                break;
        }
    }

    private void LeaveRoom()
    {
        // quit is sent best-effort before closing, and going back happens even if sending fails.
        try { _ws?.Send(new { type = "quit" }); } catch { }
        CloseWs();
        Nav.GoBack();
    }

    private void SendWs(object payload)
    {
        // A missing or closed socket speaks the connect-failure text and drops the payload.
        if (_ws == null || !_ws.IsOpen)
        {
            Say(T("connect_fail"));
            return;
        }
        _ws.Send(payload);
    }

    /// <summary>调试日志：追加到数据目录下的日志文件。</summary>
    private void Dbg(string s)
    {
        try
        {
            // One line per call: timestamp to the millisecond, game name, then the message; write
            // failures are ignored.
            System.IO.File.AppendAllText(Path.Combine(AppPaths.DataDir(), "棋类_dbg.log"),
                DateTime.Now.ToString("MM-dd HH:mm:ss.fff") + " " + _game + " " + s + "\n");
        }
        catch { }
    }

    /// <summary>键盘回环 / 重复 keydown 会把同一步发两次；300ms 内第二下丢掉。</summary>
    private bool RepeatGuard()
    {
        // Example: a move at 0 ms is accepted, a second at 250 ms is dropped without moving the
        // stamp, and a third at 320 ms is accepted.
        var now = DateTime.Now;
        if ((now - _lastSendAt).TotalMilliseconds < 300)
        {
            Dbg("重复回车被挡住");
            return true;
        }
        _lastSendAt = now;
        return false;
    }

    // ---------------------------------------------------------------
    // 交互
    // ---------------------------------------------------------------

    private void Move(int dr, int dc)
    {
        // Moves one cell; a step off the board stays put and speaks the edge text, otherwise
        // redraws and reads the new cell.
        var (rows, cols) = BoardDraw.Shape(_board);
        int r = _row + dr, c = _col + dc;
        if (r < 0 || r >= rows || c < 0 || c >= cols)
        {
            Say(T("edge"));
            return;
        }
        _row = r;
        _col = c;
        DrawBoard();
        Say(CursorSay());
    }

    private async Task EnterAsync()
    {
        // After a result, Enter starts a new solo game; in a room it does nothing here.
        if (_winner != 0)
        {
            if (!IsRoom)
            {
                await NewGameAsync();
            }
            return;
        }
        // place style acts on the cursor cell at once; select style is two-step: the first Enter
        // picks a non-empty cell, Enter on the same cell cancels, and Enter elsewhere moves from
        // the pick to the cursor.
        if (_moveStyle != "select")
        {
            await PlaceOrSendAsync(_row, _col, _row, _col);
            return;
        }
        if (_selR < 0)
        {
            // 两段式挑子：这步挑子
            if (IsEmptyCell(CellAt(_row, _col)))
            {
                Say(T("no_piece"));
                return;
            }
            _selR = _row;
            _selC = _col;
            DrawBoard();
            if (!string.IsNullOrEmpty(_selectSfx))
            {
                PlaySounds([_selectSfx]);
            }
            Say(TF("picked", CellText(_selR, _selC)));
            return;
        }
        if (_selR == _row && _selC == _col)
        {
            _selR = _selC = -1;
            DrawBoard();
            Say(T("cancel_pick"));
            return;
        }
        await PlaceOrSendAsync(_selR, _selC, _row, _col);
    }

    private async Task PlaceOrSendAsync(int fr, int fc, int tr, int tc)
    {
        if (_busy)
        {
            return;
        }
        // Room: checks the turn, a piece at the source for select, an empty target for place, and
        // repeats, then records the target as pending, sends the move and speaks it at once
        // without waiting for the server. The pick is not cleared here; the next state clears it.
        if (IsRoom)
        {
            if (!_myTurn)
            {
                Say(T("not_your_turn"));
                return;
            }
            if (_moveStyle == "select" && IsEmptyCell(CellAt(fr, fc)))
            {
                Say(T("no_piece"));
                return;
            }
            if (_moveStyle == "place" && !IsEmptyCell(CellAt(tr, tc)))
            {
                Say(T("occupied_cell"));
                return;
            }
            if (RepeatGuard())
            {
                return;
            }
            _pendR = tr;
            _pendC = tc;
            if (_moveStyle == "select")
            {
                // select sends both ends; place sends only the target as r and c.
                SendWs(new { type = "move", fr, fc, tr, tc });
            }
            else
            {
                SendWs(new { type = "move", r = tr, c = tc });
            }
            Dbg($"房间发送 {fr},{fc}->{tr},{tc}");
            Say(MyMoveSay(fr, fc, tr, tc) + "。" + T("wait_peer"));
            PlaySounds([Fx("place")]);
            return;
        }
        if (RepeatGuard())
        {
            return;
        }
        _busy = true;
        try
        {
            // Solo uses the same field names as the room message: both ends for select, only the
            // target for place.
            Dictionary<string, object?> prms = _moveStyle == "select"
                ? new() { ["name"] = _name, ["fr"] = fr, ["fc"] = fc, ["tr"] = tr, ["tc"] = tc }
                : new() { ["name"] = _name, ["r"] = tr, ["c"] = tc };
            Dbg($"单机发送 {fr},{fc}->{tr},{tc}");
            var data = await CallAsync(_game + "_move", prms);
            if (data != null)
            {
                Dbg($"单机返回 moves={I(data.Value, "moves")} winner={I(data.Value, "winner")}"
                    + $" last={_lastR},{_lastC}");
            }
            if (data == null)
            {
                return;
            }
            var d = data.Value;
            PickTexts(d);
            _selR = _selC = -1;
            // A reply that navigates away plays its effect and sounds, waits 750 ms and skips the
            // normal report.
            if (HasNav(d))
            {
                ShowBoardFx(d);
                var bsounds = ReadSounds(d);
                if (bsounds.Count > 0)
                {
                    PlaySounds(bsounds, _sfxGapMs);
                }
                await Task.Delay(750);
                Nav.ApplyNav(d);
                return;
            }
            // winBefore is the winner reported in this move's reply; lastText is the server msg
            // with trailing 。, . and spaces trimmed, so a 。 can be joined after it.
            var winBefore = I(d, "winner");
            var lastText = S(d, "msg").Trim().TrimEnd('。', '.', ' ');
            RenderSolo(d, announce: false);
            ShowBoardFx(d);
            var sb = new StringBuilder();
            if (_moveStyle == "select" && lastText.Length > 0)
            {
                sb.Append(lastText);
            }
            else
            {
                sb.Append(MyMoveSay(fr, fc, tr, tc));
                // A last move that differs from this target means the computer answered, so its
                // coordinate is added. Example: placing at (7,7) with last (7,8) reports the
                // placement at row 8, column 8, then the peer at row 8, column 9.
                if (winBefore == 0 && _lastR >= 0 && (_lastR != tr || _lastC != tc))
                {
                    sb.Append("；" + TF("say_peer", Coord(_lastR, _lastC)));
                }
                // 还没分胜负时，以「AI 落子」开头的服务端 msg 不再重复念，落点已经在上面报过。
                if (lastText.Length > 0
                    && (winBefore != 0 || !lastText.StartsWith("AI 落子", StringComparison.Ordinal)))
                {
                    sb.Append("。" + lastText);
                }
            }
            var said = sb.ToString();
            // A full stop is added unless the text already ends in one, then the replay or
            // your-turn text follows.
            if (said.Length > 0 && !said.EndsWith("。", StringComparison.Ordinal)
                && !said.EndsWith(".", StringComparison.Ordinal))
            {
                sb.Append("。");
            }
            sb.Append(winBefore != 0 ? T("again") : T("turn_you"));
            Say(sb.ToString());
            // 音效以服务端 sounds 为准；没有就按结果拼本地音效。
            var sounds = ReadSounds(d);
            // Local fallback: one place sound for this move, a second one if the computer replied,
            // then win for 1 or lose for 2.
            if (sounds.Count == 0)
            {
                sounds.Add(Fx("place"));
                if (winBefore == 0 && _lastR >= 0 && (_lastR != tr || _lastC != tc))
                {
                    sounds.Add(Fx("place"));
                }
                if (winBefore == 1)
                {
                    sounds.Add(Fx("win"));
                }
                else if (winBefore == 2)
                {
                    sounds.Add(Fx("lose"));
                }
            }
            PlaySounds(sounds, _sfxGapMs);
        }
        finally
        {
            _busy = false;
        }
    }

    private string MyMoveSay(int fr, int fc, int tr, int tc)
    {
        // select speaks the source and the target, place only the target.
        return _moveStyle == "select"
            ? TF("say_move", Coord(fr, fc), Coord(tr, tc))
            : TF("say_place", Coord(tr, tc));
    }

    private async Task AskTargetsAsync()
    {
        // Space in place style reads the whole-board summary; in select style it asks where the
        // piece under the cursor may go, over the socket in a room (answered by a targets message)
        // or through the game's targets call in solo.
        if (_moveStyle != "select")
        {
            Say(BoardSay());
            return;
        }
        if (IsEmptyCell(CellAt(_row, _col)))
        {
            Say(T("no_piece"));
            return;
        }
        if (IsRoom)
        {
            SendWs(new { type = "targets", r = _row, c = _col });
            return;
        }
        var data = await CallAsync(_game + "_targets", new { name = _name, r = _row, c = _col });
        if (data == null)
        {
            return;
        }
        PickTexts(data.Value);
        SayTargets(data.Value);
    }

    private void SayTargets(JsonElement data)
    {
        // A non-blank target_text is spoken as is.
        if (data.TryGetProperty("target_text", out var direct)
            && direct.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(direct.GetString()))
        {
            Say(direct.GetString());
            return;
        }
        // Otherwise the piece at row and col is named and each [row, col] entry becomes a
        // coordinate, e.g. targets [[2,3]] reads row 3, column 4 in the can-go text; an empty list
        // uses the nowhere text.
        var from = CellText(I(data, "row"), I(data, "col"));
        var targets = new List<string>();
        if (data.TryGetProperty("targets", out var t) && t.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in t.EnumerateArray())
            {
                var rc = item.EnumerateArray().ToList();
                if (rc.Count >= 2)
                {
                    targets.Add(Coord((int)rc[0].GetDouble(), (int)rc[1].GetDouble()));
                }
            }
        }
        Say(targets.Count == 0 ? TF("nowhere", from) : TF("can_go", from, string.Join("、", targets)));
    }

    /// <summary>服务端随结果回写的音效数组（没有就空着，由调用方兜底）。</summary>
    private List<string> ReadSounds(JsonElement data)
    {
        var list = new List<string>();
        // Reads sounds, or sfx when sounds is missing; keys already starting with eff_ stay as
        // they are, others get the game prefix, e.g. place becomes eff_gobang_place. Empty or
        // non-string items are skipped.
        if (!data.TryGetProperty("sounds", out var arr)
            && !data.TryGetProperty("sfx", out arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return list;
        }
        foreach (var el in arr.EnumerateArray())
        {
            if (el.ValueKind == JsonValueKind.String)
            {
                var k = el.GetString() ?? "";
                if (k.Length > 0)
                {
                    list.Add(k.StartsWith("eff_", StringComparison.Ordinal) ? k : Fx(k));
                }
            }
        }
        return list;
    }

    /// <summary>落子音效键：eff_&lt;game&gt;_&lt;kind&gt;。</summary>
    private string Fx(string kind) => "eff_" + _game + "_" + kind;

    /// <summary>
    /// Plays the first key at once and chains one DispatcherTimer per following key, e.g. three
    /// keys at 380 ms play at 0, 380 and 760 ms. Each timer stops itself before starting the next
    /// key, and a failing key does not stop the chain.
    /// </summary>
    private void PlaySounds(IReadOnlyList<string> keys, int gapMs = 380)
    {
        void NextAt(int i)
        {
            if (i >= keys.Count)
            {
                return;
            }
            try { Sound.PlaySfx(keys[i]); } catch { }
            if (i + 1 >= keys.Count)
            {
                return;
            }
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(gapMs) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                NextAt(i + 1);
            };
            t.Start();
        }
        NextAt(0);
    }

    /// <summary>
    /// Last spoken text and when it was spoken, for the duplicate filter in Say.
    /// </summary>
    private string _lastSaid = "";
    private DateTime _lastSaidAt = DateTime.MinValue;

    /// <summary>同一句话 2 秒内别重复插播。</summary>
    private void Say(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        // Only identical text within 2 seconds is dropped; different text replaces it even
        // straight away.
        if (text == _lastSaid && (DateTime.Now - _lastSaidAt).TotalSeconds < 2)
        {
            return;
        }
        _lastSaid = text;
        _lastSaidAt = DateTime.Now;
        try
        {
            // Text is set only when different, but LiveRegionChanged is raised every time, so
            // screen readers reread the live region even for a repeat allowed after 2 seconds.
            if (LiveMsg.Text != text)
            {
                LiveMsg.Text = text;
            }
            var peer = UIElementAutomationPeer.FromElement(LiveMsg)
                       ?? UIElementAutomationPeer.CreatePeerForElement(LiveMsg);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch
        {
        }
    }

    /// <summary>
    /// One entry of the seat or result list: Kind chooses the action in ActivateRow, Seat and
    /// Occupied apply to seat rows only, and ToString returns Text wherever the row is shown as a
    /// string.
    /// </summary>
    private sealed class Row
    {
        public string Text { get; set; } = "";
        public string Kind { get; set; } = "";
        public int Seat { get; set; } = -1;
        public bool Occupied { get; set; }
        public override string ToString() => Text;
    }
}
