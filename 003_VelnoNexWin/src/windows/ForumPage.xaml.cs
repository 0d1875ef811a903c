/*
 * Shows the latest forum posts one page at a time. The page instance is kept alive between visits.
 * The first activation loads the list from "forum_latest"; later activations only put focus back
 * on the remembered row. Each load builds post rows and then appends either rows supplied by the
 * server or local paging rows: next, previous, jump and a count line. The key handler uses each
 * row's Kind to choose between paging and opening the post. ForumMem.ListSelectedPostId stores the
 * last opened post id so the selection can be restored by id.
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

public partial class ForumPage : Page
{
    // 列表当前项：行文本 + 真实id（帖子行可取看详情）
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Detail { get; set; } = "";
        public int Id { get; set; }
        /// <summary>
        /// "post" rows open a thread, "none" marks placeholders, and "next", "prev", "jump" and
        /// "info" are paging and status rows.
        /// </summary>
        public string Kind { get; set; } = "post";
        /// <summary>
        /// For example, Name "A" with empty Detail shows "A"; with Detail "B" it shows "A\nB".
        /// </summary>
        public string Display => Detail.Length > 0 ? Name + "\n" + Detail : Name;
        public override string ToString() => Display;
    }

    private readonly List<Item> _items = new();
    private bool _loading, _inited;
    /// <summary>
    /// Set when a post is opened and reset on every page change.
    /// </summary>
    private int _returnIndex = -1; // 帖子返回时定位的索引；-1表示首次或返回首项
    private int _page = 1;
    /// <summary>
    /// Also the threshold for _hasMore: a full page is taken to mean another page may exist.
    /// </summary>
    private const int PageSize = 15;
    /// <summary>
    /// Counted before the paging rows are appended, so placeholder rows are included in this count.
    /// </summary>
    private int _postCount;
    private bool _hasMore;
    private string _jumpPrompt = "", _jumpErr = "";

    public ForumPage()
    {
        InitializeComponent();
        // KeepAlive preserves _items, _page and _inited across navigation.
        KeepAlive = true;
        Loaded += async (s, e) => await ActivateAsync();
        // 回到论坛时 Loaded 不一定重新触发；监听页面可见性变化，回填光标。
        IsVisibleChanged += (s, e) => { if (IsVisible) _ = ActivateAsync(); };
    }

    private async System.Threading.Tasks.Task ActivateAsync()
    {
        // _inited is set before the await, so a second activation during the first load goes down
        // the focus path instead of loading again.
        if (!_inited) { _inited = true; await LoadAsync(); return; }
        int idx = _returnIndex;
        // The remembered post id takes priority over _returnIndex when that post is still in the
        // list; an out-of-range index becomes 0.
        if (ForumMem.ListSelectedPostId > 0)
        {
            int fi = _items.FindIndex(i => i.Id == ForumMem.ListSelectedPostId);
            if (fi >= 0) idx = fi;
        }
        if (idx < 0 || idx >= _items.Count) idx = 0;
        FocusIndex(idx);
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        // Prevents overlapping loads; finally clears the flag even when loading throws.
        if (_loading) return;
        _loading = true;
        try { await LoadCoreAsync(); }
        finally { _loading = false; }
    }

    private async System.Threading.Tasks.Task LoadCoreAsync()
    {
        var list = new List<Item>();
        // Stays default (Undefined) if the call throws, so AppendPageRows finds no server rows.
        System.Text.Json.JsonElement res = default;
        try
        {
            res = await ApiClient.Call("forum_latest", new { page = _page, count = PageSize }, 15, true);
            if (res.TryGetProperty("items", out var items) && items.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var it in items.EnumerateArray())
                {
                    // 服务端已预格式化 text/detail 时直接使用
                    string text = Str(it, "text"), detail = Str(it, "detail");
                    // Server-formatted text and detail are used only when both are non-empty;
                    // otherwise the detail is built from the raw fields.
                    if (text.Length > 0 && detail.Length > 0)
                    {
                        list.Add(new Item { Name = text, Detail = detail, Id = IntOr(it, "id") });
                        continue;
                    }
                    string title = Str(it, "title"), user = Str(it, "username");
                    string date = Str(it, "created");
                    int likes = IntOr(it, "likes"), views = IntOr(it, "views"), replies = IntOr(it, "reply_count");
                    string board = Str(it, "board_name"), last = Str(it, "last_replier"), lastTime = Str(it, "last_reply_time");
                    // Builds up to four lines: author and date, then view, reply and like counts,
                    // then the board, then the last replier. The last line appears only when both
                    // name and time are present.
                    string d = user + " 发表于 " + date + "。";
                    d += $"\n浏览 {CnText.Num(views)}，回复 {CnText.Num(replies)}，赞 {CnText.Num(likes)}。";
                    if (board.Length > 0) d += "\n所属板块：" + board + "。";
                    if (last.Length > 0 && lastTime.Length > 0) d += "\n最后由：" + last + "，回复于 " + lastTime;
                    list.Add(new Item { Name = title, Detail = d, Id = IntOr(it, "id") });
                }
            }
            else if (!res.TryGetProperty("items", out _)) list.Add(new Item { Name = "暂时无法连接冲浪社区", Kind = "none" });
        }
        catch { list.Add(new Item { Name = "连接冲浪社区失败", Kind = "none" }); }

        // An empty result gets a "none" placeholder row, which Enter ignores. This also covers an
        // "items" value that is present but is not an array.
        if (list.Count == 0) list.Add(new Item { Name = "社区暂无帖子", Kind = "none" });
        _items.Clear(); _items.AddRange(list);
        _postCount = _items.Count;
        // For example, 15 rows gives true and 14 gives false; a lone placeholder row gives false.
        _hasMore = list.Count >= PageSize;
        var (jumpPrompt, jumpErr) = UiKit.JumpText(res);
        // Earlier prompt texts are kept when a response lacks them.
        if (jumpPrompt.Length > 0) _jumpPrompt = jumpPrompt;
        if (jumpErr.Length > 0) _jumpErr = jumpErr;
        AppendPageRows(res);
        ForumList.ApplyRows(_items);
        if (_items.Count > 0)
        {
            int idx = 0;
            if (ForumMem.ListSelectedPostId > 0)
            {
                int fi = _items.FindIndex(i => i.Id == ForumMem.ListSelectedPostId);
                if (fi >= 0) idx = fi;
            }
            ForumList.SelectedIndex = idx;
            FocusIndex(idx);
        }
    }

    private void AppendPageRows(System.Text.Json.JsonElement data)
    {
        // Server-supplied rows replace all local paging rows; a non-object response yields none.
        var srv = data.ValueKind == System.Text.Json.JsonValueKind.Object ? UiKit.Rows(data) : new List<UiKit.RowDef>();
        if (srv.Count > 0)
        {
            foreach (var r in srv) _items.Add(new Item { Name = r.Text, Kind = r.Kind.Length > 0 ? r.Kind : "info" });
            return;
        }
        // For example, with _page 2 and _hasMore true, the rows are "下一页 3", "上一页 1", the jump row
        // and the count row.
        if (_hasMore) _items.Add(new Item { Name = "下一页 " + (_page + 1), Kind = "next" });
        if (_page > 1) _items.Add(new Item { Name = "上一页 " + (_page - 1), Kind = "prev" });
        if (_page > 1 || _hasMore) _items.Add(new Item { Name = $"页数跳转 当前第{_page}页", Kind = "jump" });
        _items.Add(new Item { Name = $"显示本页 共({_postCount})条。", Kind = "info" });
    }

    private async System.Threading.Tasks.Task GoPage(int page)
    {
        // Pages below 1 and the current page are ignored; no request is made for them.
        if (page < 1) return;
        if (page == _page) return;
        _returnIndex = -1;
        _page = page;
        await LoadAsync();
    }

    private void DoJump()
    {
        // The current selection is captured so closing the prompt returns focus to it.
        int cur = ForumList.SelectedIndex;
        ReplyInputControl rc = new ReplyInputControl(_jumpPrompt.Length > 0 ? _jumpPrompt : $"跳转到第几页（当前第{_page}页）：", true);
        rc.Submitted += raw =>
        {
            // Accepts 1 through _page + 1 except the current page; on page 3 that means 1, 2 or 4.
            if (int.TryParse((raw ?? "").Trim(), out int p) && p >= 1 && p <= _page + 1 && p != _page)
                _ = GoPage(p);
            else
            {
                var err = new MsgControl(_jumpErr.Length > 0 ? _jumpErr : "页码超出范围了，先看看还有没有下一页。");
                err.Closed += () => FocusIndex(ForumList.SelectedIndex >= 0 ? ForumList.SelectedIndex : 0);
                MainWindow.ShowOverlay(err, false);
            }
        };
        rc.Closed += () => FocusIndex(cur >= 0 ? cur : 0);
        MainWindow.ShowOverlay(rc, false);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When the shared hotkey handler takes the key, nothing below runs.
        if (UiKit.TryHotkey("forum", e)) return;
        if (e.Key == Key.Tab)
        {
            // Tab is swallowed so focus stays on the list.
            e.Handled = true;
            return;
        }
        // 翻页行：回车翻页或跳转
        if (e.Key == Key.Enter && ForumList.SelectedItem is Item sel
            && (sel.Kind == "next" || sel.Kind == "prev" || sel.Kind == "jump"))
        {
            e.Handled = true;
            if (sel.Kind == "next") _ = GoPage(_page + 1);
            else if (sel.Kind == "prev") _ = GoPage(_page - 1);
            else DoJump();
            return;
        }
        // With Alt held, F1 can arrive as SystemKey, so both properties are checked before opening
        // the new-thread page.
        if (e.Key == Key.F1 || e.SystemKey == Key.F1)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                e.Handled = true;
                Nav.Go("forum_newthread");
                return;
            }
        }
        if (e.Key == Key.Enter)
        {
            if (ForumList.SelectedItem is Item it && it.Kind == "post")
            {
                e.Handled = true;
                // Index and id are stored before navigating so ActivateAsync can restore the
                // selection on return.
                _returnIndex = ForumList.SelectedIndex;
                ForumMem.ListSelectedPostId = it.Id;
                Nav.Go("forum_post?id=" + it.Id);
            }
        }
        else if (e.Key == Key.Back)
        {
            e.Handled = true;
            Nav.GoBack();
        }
    }

    private void FocusIndex(int index) => ListFocus.Item(ForumList, index);

    // ===== JSON helpers =====
    private static string Str(System.Text.Json.JsonElement el, string p) => el.TryGetProperty(p, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Missing or wrongly typed properties give "" or 0. GetInt32 throws for non-integer or
    /// out-of-range numbers, and inside LoadCoreAsync that throw lands in its catch.
    /// </summary>
    private static int IntOr(System.Text.Json.JsonElement el, string p) => el.TryGetProperty(p, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetInt32() : 0;
}
