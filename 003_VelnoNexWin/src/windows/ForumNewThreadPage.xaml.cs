/*
 * Composes and publishes a new forum thread. When the page loads, it fetches the board list from
 * "forum_boards" and lists only top-level boards. If a prefilled board name matches one of them,
 * that board is preselected. The page then fills in any prefilled title and content and focuses
 * the title box. Changing the board fetches the list again and shows that board's direct children
 * in a second picker. Publishing sends the token, subject, content and chosen category id to
 * "forum_new_post", then navigates back.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class ForumNewThreadPage : Page
{
    public ForumNewThreadPage()
    {
        InitializeComponent();
        // Each label is set through UiKit.UiT with a key and a default string.
        TitleText.Text = UiKit.UiT("post_title", "发新帖");
        LblSubject.Text = UiKit.UiT("post_subject", "标题（必填）");
        PublishBtn.Content = UiKit.UiT("post_publish", "发布");
        CancelBtn.Content = UiKit.UiT("post_cancel", "取消");
        // The prefill fields are read only when Loaded fires, so the chained constructor has
        // already assigned them by then. LoadBoardsAsync uses _preBoard before ApplyPrefill fills
        // the text boxes.
        Loaded += async (s, e) => { await LoadBoardsAsync(); ApplyPrefill(); TitleBox.Focus(); };
    }

    /// <summary>
    /// Runs the default constructor first, then stores the arguments; null becomes "" so the later
    /// Length checks never see null.
    /// </summary>
    public ForumNewThreadPage(string title, string content, string board) : this()
    {
        _preTitle = title ?? ""; _preContent = content ?? ""; _preBoard = board ?? "";
    }

    private void ApplyPrefill()
    {
        // An empty prefill leaves the box with whatever it already holds.
        if (_preTitle.Length > 0) TitleBox.Text = _preTitle;
        if (_preContent.Length > 0) ContentBox.Text = _preContent;
    }

    // 预填文本
    private string _preTitle = ""; private string _preContent = ""; private string _preBoard = "";

    // ===== 板块 =====
    private readonly List<BoardItem> _boards = new();
    /// <summary>
    /// Any exception is swallowed, leaving BoardBox empty; PickCategoryId then falls back to 1.
    /// </summary>
    private async System.Threading.Tasks.Task LoadBoardsAsync()
    {
        try
        {
            var resp = await ApiClient.Call("forum_boards");
            _boards.Clear();
            if (resp.TryGetProperty("items", out var items) && items.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var it in items.EnumerateArray())
                {
                    // A missing parent_id yields a default JsonElement whose ValueKind is
                    // Undefined. Missing, non-numeric and zero parent_id all count as top level.
                    var pid = it.TryGetProperty("parent_id", out var pv) ? pv : default;
                    if (pid.ValueKind != System.Text.Json.JsonValueKind.Number || pid.GetInt32() == 0)
                        _boards.Add(new BoardItem { Id = it.TryGetProperty("id", out var iv) ? iv.GetInt32() : 0, Name = it.TryGetProperty("name", out var nv) ? nv.GetString() ?? "" : "" });
                }
            // A copy is bound, so later Clear calls on _boards do not change the list the combo
            // box shows.
            BoardBox.ItemsSource = new System.Collections.Generic.List<BoardItem>(_boards);
            int sel = 0;
            if (_preBoard.Length > 0)
                for (int i = 0; i < _boards.Count; i++) if (_boards[i].Name == _preBoard) { sel = i; break; }
            if (_boards.Count > 0) BoardBox.SelectedIndex = sel;
        }
        catch { /* 顶层板块默认 */ }
    }

    /// <summary>
    /// Hides the sub-board picker first so a previous board's children are never shown. A failed
    /// request leaves it hidden.
    /// </summary>
    private async void OnBoardChanged(object sender, SelectionChangedEventArgs e)
    {
        SubBoardBox.Visibility = Visibility.Collapsed;
        var sel = BoardBox.SelectedItem as BoardItem;
        // Items whose id was missing were stored as 0, so they are skipped here.
        if (sel == null || sel.Id <= 0) return;
        try
        {
            var resp = await ApiClient.Call("forum_boards");
            var subs = new System.Collections.Generic.List<BoardItem>();
            if (resp.TryGetProperty("items", out var items) && items.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var it in items.EnumerateArray())
                {
                    // Only direct children are kept, meaning parent_id equals the selected board's
                    // Id.
                    if (it.TryGetProperty("parent_id", out var pv) && pv.ValueKind == System.Text.Json.JsonValueKind.Number && pv.GetInt32() == sel.Id)
                        subs.Add(new BoardItem { Id = it.TryGetProperty("id", out var iv) ? iv.GetInt32() : 0, Name = it.TryGetProperty("name", out var nv) ? nv.GetString() ?? "" : "" });
                }
            // A board with no children keeps the picker collapsed, so PickCategoryId uses the
            // top-level board.
            if (subs.Count > 0)
            {
                SubBoardBox.ItemsSource = subs;
                SubBoardBox.SelectedIndex = 0;
                SubBoardBox.Visibility = Visibility.Visible;
            }
        }
        catch { /* 保持一级板块 */ }
    }

    // ===== 按键 =====
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab cycles title → content → board → sub-board (only when visible) → publish → cancel →
        // title. Marking it handled replaces the default focus order.
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            if (TitleBox.IsKeyboardFocusWithin) ContentBox.Focus();
            else if (ContentBox.IsKeyboardFocusWithin) BoardBox.Focus();
            else if (BoardBox.IsKeyboardFocusWithin)
            {
                if (SubBoardBox.Visibility == Visibility.Visible) SubBoardBox.Focus();
                else PublishBtn.Focus();
            }
            else if (SubBoardBox.IsKeyboardFocusWithin) PublishBtn.Focus();
            else if (PublishBtn.IsKeyboardFocusWithin) CancelBtn.Focus();
            else TitleBox.Focus();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Nav.GoBack();
        }
        else if (e.Key == Key.Back && !TitleBox.IsKeyboardFocusWithin && !ContentBox.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            Nav.GoBack();
        }
    }

    /// <summary>
    /// For example, a visible sub-board with Id 7 selected gives 7. Otherwise the selected board's
    /// Id is used, or 1 when no board is selected.
    /// </summary>
    private int PickCategoryId()
    {
        if (SubBoardBox.Visibility == Visibility.Visible && SubBoardBox.SelectedItem is BoardItem sub)
            return sub.Id;
        var b = BoardBox.SelectedItem as BoardItem;
        return b != null ? b.Id : 1;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Nav.GoBack();

    private async void OnPublish(object sender, RoutedEventArgs e)
    {
        // Both fields are trimmed, so whitespace-only input counts as empty.
        var title = (TitleBox.Text ?? "").Trim();
        var content = (ContentBox.Text ?? "").Trim();
        if (title.Length == 0 || content.Length == 0)
        {
            MsgText.Text = "标题和内容都要填";
            return;
        }
        // The button stays disabled while the request runs; finally re-enables it on every
        // outcome.
        PublishBtn.IsEnabled = false;
        MsgText.Text = "";
        try
        {
            await ApiClient.Call("forum_new_post", new { token = SessionState.ForumToken, subject = title, content, category_id = PickCategoryId() }, 15, true);
            Sound.PlaySystem("get_ok");
            Nav.GoBack();
        }
        catch (ApiException ex)
        {
            // An empty error message is replaced by a generic one, and the same text is also shown
            // in an overlay.
            MsgText.Text = ex.Message.Length > 0 ? ex.Message : "发布失败";
            MainWindow.ShowOverlay(new MsgControl(MsgText.Text), false);
        }
        finally
        {
            PublishBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// ToString returns Name, so the combo boxes display board names.
    /// </summary>
    public sealed class BoardItem { public int Id { get; set; } public string Name { get; set; } = ""; public override string ToString() => Name; }
}
