/*
 * Provides a page for writing and publishing a new forum thread. When the page has loaded, it
 * fetches the board list from the API and applies any prefilled title and content, then focuses
 * the title box. The three-argument constructor runs the plain constructor first, which only
 * registers the Loaded handler. Its prefill fields are therefore set before LoadBoards reads
 * _preBoard. Choosing a board fills the category combos, and Publish checks the inputs, works out
 * the category ids and sends a zd_new_thread request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>争渡论坛 - 发新帖。</summary>
public partial class ZdfNewThreadPage : Page
{
    /// <summary>
    /// One board entry from the zd_boards reply. Fid is the id sent when publishing, and Types and
    /// Types2 feed the first and second category combos as (Id, Name) pairs. ToString supplies the
    /// text the combo shows.
    /// </summary>
    public sealed class Board
    {
        public string Name { get; set; } = "";
        public int Fid { get; set; }
        public List<(int Id, string Name)> Types { get; set; } = new();
        public List<(int Id, string Name)> Types2 { get; set; } = new();
        public override string ToString() => Name;
    }

    /// <summary>
    /// Reads a string property and gives "" when the property is missing or is not a JSON string,
    /// so callers can test Length instead of checking for null.
    /// </summary>
    static string Str(JsonElement el, string p) =>
        el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Reads a number property and gives 0 when the property is missing or not a number; category
    /// entries with 0 are dropped later.
    /// </summary>
    static int IntOr(JsonElement el, string p) =>
        el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    readonly List<Board> _boards = new();
    string _preTitle = "", _preContent = "", _preBoard = "";

    public ZdfNewThreadPage()
    {
        InitializeComponent();
        TitleText.Text = UiKit.UiT("zdf_post_title", "争渡论坛·发新帖");
        LblSubject.Text = UiKit.UiT("post_subject", "标题");
        LblBody.Text = UiKit.UiT("post_body", "内容");
        LblBoards.Text = UiKit.UiT("post_boards", "板块与分类");
        PublishBtn.Content = UiKit.UiT("post_publish", "发布");
        CancelBtn.Content = UiKit.UiT("post_cancel", "取消");
        // Loading must finish before prefill and focus, because the board preselection inside
        // LoadBoards depends on data arriving first.
        Loaded += async (_, _) =>
        {
            await LoadBoards();
            ApplyPrefill();
            TitleEntry.Focus();
        };
    }

    public ZdfNewThreadPage(string title, string content, string board) : this()
    {
        _preTitle = title ?? "";
        _preContent = content ?? "";
        _preBoard = board ?? "";
    }

    void ApplyPrefill()
    {
        if (_preTitle.Length > 0)
        {
            TitleEntry.Text = _preTitle;
        }

        if (_preContent.Length > 0)
        {
            ContentEntry.Text = _preContent;
        }
    }


    async Task LoadBoards()
    {
        try
        {
            var r = await ApiClient.Call("zd_boards", new { game = SessionState.GameName }, timeoutSec: 15, statusUpdates: true);
            // An optional "pick" object from the server overrides the default title and "none"
            // label used by the category picker; empty strings keep the defaults.
            if (r.TryGetProperty("pick", out var pick) && pick.ValueKind == JsonValueKind.Object)
            {
                var pt = Str(pick, "title");
                if (pt.Length > 0) _pickTitle = pt;
                var pn = Str(pick, "none");
                if (pn.Length > 0) _pickNone = pn;
            }
            // Without a boards array, the method returns here, leaving the combo and the earlier
            // list unchanged.
            if (!(r.TryGetProperty("boards", out var boardsEl) && boardsEl.ValueKind == JsonValueKind.Array)) return;
            _boards.Clear();
            foreach (var b in boardsEl.EnumerateArray())
            {
                var board = new Board { Fid = IntOr(b, "fid"), Name = Str(b, "name") };
                if (b.TryGetProperty("types", out var types) && types.ValueKind == JsonValueKind.Object)
                {
                    // The tuples hold references to the board's own lists, so one loop fills
                    // typeid1 into Types and typeid2 into Types2.
                    foreach (var (key, target) in new[] { ("typeid1", board.Types), ("typeid2", board.Types2) })
                    {
                        if (types.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var t in arr.EnumerateArray())
                            {
                                int id = IntOr(t, "id");
                                string name = Str(t, "name");
                                // Entries with a non-positive id or an empty name are skipped.
                                if (id > 0 && name.Length > 0) target.Add((id, name));
                            }
                        }
                    }
                }
                _boards.Add(board);
            }
            BoardCombo.ItemsSource = _boards;
            // Falls back to the first board when no prefill name is given or none matches exactly;
            // for example, _preBoard "B" with boards [A, B] selects index 1.
            int pickIdx = 0;
            if (_preBoard.Length > 0)
            {
                for (int i = 0; i < _boards.Count; i++)
                {
                    if (_boards[i].Name == _preBoard) { pickIdx = i; break; }
                }
            }
            if (_boards.Count > 0) BoardCombo.SelectedIndex = pickIdx;
        }
        catch
        {
            // 板块加载失败忽略，下方发布时报错
        }
    }

    /// <summary>
    /// Resets both category combos on every board change, then shows the first combo only when the
    /// new board has categories, with its first entry selected.
    /// </summary>
    void OnBoardChanged(object sender, SelectionChangedEventArgs e)
    {
        Type1Combo.ItemsSource = null;
        Type2Combo.ItemsSource = null;
        Type2Combo.Visibility = Visibility.Collapsed;
        if (BoardCombo.SelectedItem is not Board board)
        {
            Type1Combo.Visibility = Visibility.Collapsed;
            return;
        }
        if (board.Types.Count > 0)
        {
            Type1Combo.ItemsSource = board.Types.Select(t => new TypeItem { Id = t.Id, Name = t.Name }).ToList();
            Type1Combo.SelectedIndex = 0;
            Type1Combo.Visibility = Visibility.Visible;
        }
        else Type1Combo.Visibility = Visibility.Collapsed;
    }

    void OnType1Changed(object sender, SelectionChangedEventArgs e)
    {
        Type2Combo.ItemsSource = null;
        // The second combo depends only on the board having Types2 entries, not on which first
        // category was chosen.
        if (BoardCombo.SelectedItem is Board board && board.Types2.Count > 0)
        {
            Type2Combo.ItemsSource = board.Types2.Select(t => new TypeItem { Id = t.Id, Name = t.Name }).ToList();
            Type2Combo.SelectedIndex = 0;
            Type2Combo.Visibility = Visibility.Visible;
        }
        else Type2Combo.Visibility = Visibility.Collapsed;
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Replaces default Tab handling with a fixed cycle: title, content, board, visible
        // category combos, publish, cancel, and back to the title.
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            if (TitleEntry.IsKeyboardFocusWithin) ContentEntry.Focus();
            else if (ContentEntry.IsKeyboardFocusWithin) BoardCombo.Focus();
            else if (BoardCombo.IsKeyboardFocusWithin)
            {
                if (Type1Combo.Visibility == Visibility.Visible) Type1Combo.Focus();
                else PublishBtn.Focus();
            }
            else if (Type1Combo.IsKeyboardFocusWithin)
            {
                if (Type2Combo.Visibility == Visibility.Visible) Type2Combo.Focus();
                else PublishBtn.Focus();
            }
            else if (Type2Combo.IsKeyboardFocusWithin) PublishBtn.Focus();
            else if (PublishBtn.IsKeyboardFocusWithin) CancelBtn.Focus();
            else TitleEntry.Focus();
        }
        else if (e.Key == Key.Enter && !TitleEntry.IsKeyboardFocused && !ContentEntry.IsKeyboardFocused &&
                 !BoardCombo.IsKeyboardFocusWithin && !Type1Combo.IsKeyboardFocusWithin && !Type2Combo.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            if (PublishBtn.IsKeyboardFocused) _ = Publish();
            else if (CancelBtn.IsKeyboardFocused) Nav.GoBack();
        }
        else if (e.Key == Key.Escape && !TitleEntry.IsKeyboardFocused && !ContentEntry.IsKeyboardFocused &&
                 !BoardCombo.IsKeyboardFocusWithin && !Type1Combo.IsKeyboardFocusWithin && !Type2Combo.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            Nav.GoBack();
        }
    }

    async void OnPublish(object sender, RoutedEventArgs e) { e.Handled = true; await Publish(); }
    void OnCancel(object sender, RoutedEventArgs e) => Nav.GoBack();

    async Task Publish()
    {
        var board = BoardCombo.SelectedItem as Board;
        var title = TitleEntry.Text?.Trim() ?? "";
        var content = ContentEntry.Text?.Trim() ?? "";
        // Validation runs in this order and stops at the first failure, moving focus to the box
        // that needs input.
        if (board is null) { ShowMsg("请选择板块"); return; }
        if (title.Length == 0) { ShowMsg("请输入标题"); TitleEntry.Focus(); return; }
        if (content.Length == 0) { ShowMsg("请输入内容"); ContentEntry.Focus(); return; }

        int typeid1 = 0;
        int typeid2 = 0;
        // A board with categories but no selected first category opens the picker. A result below
        // zero, from "none" or from dismissing, ends Publish before any request is sent.
        if (Type1Combo.SelectedItem is TypeItem t1) typeid1 = t1.Id;
        else if (board.Types.Count > 0)
        {
            // 有分类却没选 → 给分类阵列让用户选（或不选）
            int idx = await PickType(board.Types);
            if (idx < 0) return;   // 取消
            typeid1 = board.Types[idx].Id;
        }
        if (Type2Combo.Visibility == Visibility.Visible && Type2Combo.SelectedItem is TypeItem t2) typeid2 = t2.Id;

        // Disabling the button blocks a second submit while the call is pending. The finally block
        // turns it back on after success as well as after an API error.
        PublishBtn.IsEnabled = false;
        try
        {
            var r = await ApiClient.Call("zd_new_thread", new
            {
                game = SessionState.GameName, fid = board.Fid, title, content,
                typeid1, typeid2
            }, timeoutSec: 15, statusUpdates: true);
            if (r.TryGetProperty("tid", out var tid)) tid.GetInt32();
            ShowMsg("发布成功");
            Nav.GoBack();
        }
        catch (ApiException ex) { ShowMsg(ex.Message.Length > 0 ? ex.Message : "发布失败"); }
        finally { PublishBtn.IsEnabled = true; }
    }

    // ── 分类选择（返回的是「分类阵列」的索引，0..Count-1；-1=取消 / 不选）──
    string _pickTitle = "选择分类";
    string _pickNone = "不选分类";

    /// <summary>
    /// Each menu key is the category's list index as a string, plus "-1" for the none entry. For
    /// types [(5,"A"),(9,"B")], choosing "1" returns 1, and Publish then sends typeid1 9.
    /// Dismissing the menu returns -1, and TrySetResult ensures only the first of the two callbacks
    /// sets the result.
    /// </summary>
    Task<int> PickType(List<(int Id, string Name)> types)
    {
        var tcs = new TaskCompletionSource<int>();
        var items = types.Select((t, i) => (i.ToString(), t.Name)).ToList();
        items.Add(("-1", _pickNone));
        BottomMenuControl.Show(_pickTitle, items,
            key => tcs.TrySetResult(int.TryParse(key, out var n) ? n : -1),
            () => tcs.TrySetResult(-1));
        return tcs.Task;
    }

    void ShowMsg(string m) { MsgText.Text = m; MsgText.Visibility = Visibility.Visible; }

    public sealed class TypeItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public override string ToString() => Name;
    }
}
