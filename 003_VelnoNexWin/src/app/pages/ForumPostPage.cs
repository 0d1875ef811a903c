/*
 * Shows one forum thread as a keyboard-driven list. LoadAsync fetches a page of floors through the
 * "forum_post" call and turns the opening post and the replies into Item rows. It then appends
 * footer rows, which come from the server or are built locally (next, previous, last, jump and a
 * count). Enter on a footer row changes the page, and Enter on a floor opens the server's menu or
 * a local reply menu. The chosen action goes through RunFloorAction to either a clipboard copy or
 * a compose box, and the compose box ends in SubmitReply, which reloads the page and puts focus
 * back. Backspace saves the page and floor via ForumMem, and Loaded reads them back through
 * _pendingIndex.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class ForumPostPage : Page
{
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Content { get; set; } = "";
        public string User { get; set; } = "";
        public int Floor { get; set; }
        public string Menu { get; set; } = "";
        /// <summary>
        /// Kind decides key handling: only "post" rows with content open the menu or body view, and
        /// next/prev/last/jump rows change page on Enter.
        /// </summary>
        public string Kind { get; set; } = "post"; // post | next | prev | last | jump | info
        public bool IsOwner { get; set; }

        // “name\ncontent”：换行符让列表朗读念出正文内容。
        public string Display => Content.Length > 0 ? Name + "\n" + Content : Name;
        public override string ToString() => Display;
    }

    private readonly int _pid;
    private const int PageSize = 20;
    private readonly List<Item> _items = new();
    private int _page = 1;
    private int _totalpage = 1;
    private int _pendingIndex = -1;   // 记忆楼层要留在下一次 LoadAsync 之后应用
    private int _floorCount;          // 固定楼层数（不含帖尾控件）
    private int _lastFloorIndex = 0;  // 最近一次落在楼层上的位置，跨页返回用
    private int _menuIdx = -1;        // 打开菜单时所在的楼层
    private string _menuPick = "";    // 菜单选中项的完整 JSON（mode/prompt/allow_empty…）
    private string _jumpPrompt = "";  // 跳页输入框说明，服务器给的文案优先
    private string _jumpErr = "";     // 跳页出错文案

    public ForumPostPage(int pid)
    {
        InitializeComponent();
        _pid = pid;
        // Both local commands act on whatever row is selected when they fire; rows without
        // content, such as the load-failure and not-found placeholders, never open the menu.
        UiKit.RegisterLocal("forum_floor_menu", _ =>
        {
            if (PostList.SelectedItem is Item sel && sel.Kind == "post" && sel.Content.Length > 0)
                OpenFloorMenu(sel);
        });
        UiKit.RegisterLocal("forum_floor_body", _ => ShowFloorBody());
        // The saved index goes into _pendingIndex before loading so that LoadAsync applies it
        // after the rows exist; a saved page below 1 loads page 1.
        Loaded += async (_, _) =>
        {
            var pos = ForumMem.GetPos(_pid);
            _pendingIndex = pos.index;
            UiKit.ViewJump = ViewJumpTo;
            await LoadAsync(pos.page >= 1 ? pos.page : 1);
        };
        // Clearing ViewJump and unregistering both commands stops menu picks and hotkeys from
        // reaching this page after it leaves the screen.
        Unloaded += (_, _) => { UiKit.ViewJump = null; UiKit.UnregisterLocal("forum_floor_menu", "forum_floor_body"); };
        // 焦点在楼层上时记下位置，返回上一页后恢复到这里
        PostList.SelectionChanged += (_, _) =>
        {
            int i = PostList.SelectedIndex;
            // Only indexes below _floorCount are recorded, so moving onto a footer row keeps the
            // last floor position.
            if (i >= 0 && i < _floorCount) _lastFloorIndex = i;
        };
    }

    // 加载指定页的楼层。
    private async Task LoadAsync(int page)
    {
        if (page < 1) page = 1;
        _page = page;
        var newItems = new List<Item>();
        // 帖尾行由返回数据决定；加载失败时这里没有数据，走本地兜底。
        JsonElement rowData = default;
        // When the call throws, rowData stays default (Undefined kind), which makes AppendPageRows
        // build the local footer.
        try
        {
            var resp = await ApiClient.Call("forum_post", new { pid = _pid, page, size = PageSize });
            var list = resp;
            rowData = list;
            int replyTotal = list.TryGetProperty("reply_total", out var rt) && rt.ValueKind == JsonValueKind.Number ? rt.GetInt32() : 0;
            // Without a numeric "totalpage", the page count is the ceiling of reply_total /
            // PageSize: 45 replies gives (45 + 19) / 20 = 3 pages, and 0 replies still gives 1.
            _totalpage = list.TryGetProperty("totalpage", out var tp) && tp.ValueKind == JsonValueKind.Number ? tp.GetInt32() : Math.Max(1, (replyTotal + PageSize - 1) / PageSize);
            var (jp, je) = UiKit.JumpText(rowData);
            if (jp.Length > 0) _jumpPrompt = jp;
            if (je.Length > 0) _jumpErr = je;

            string body = list.TryGetProperty("content", out var bc) ? bc.GetString() ?? "" : "";
            string opName = list.TryGetProperty("post", out var opn) ? Str(opn, "username") : "";
            // The opening-post row appears only on page 1 and only when the body text is
            // non-empty, so later pages list replies alone.
            if (_page == 1 && body.Length > 0)
            {
                // 楼主头行：后端给了就用后端的
                string ownerText = Str(list, "owner_text");
                if (ownerText.Length == 0) ownerText = $"楼主：{opName}说：";
                string ownerMenu = list.TryGetProperty("owner_menu", out var om) && om.ValueKind == JsonValueKind.Object ? om.GetRawText() : "";
                newItems.Add(new Item { Name = ownerText, Content = body, User = opName, Floor = 1, Menu = ownerMenu, IsOwner = true });
            }

            if (list.TryGetProperty("replies", out var replies) && replies.ValueKind == JsonValueKind.Array)
            {
                // The computed number only labels replies that lack "text". Floor 1 is the opening
                // post, so page 3 starts at (3 - 1) * 20 + 2 = 42, while Item.Floor itself comes
                // from the reply's "floor" field (0 when absent).
                int floor = (_page - 1) * PageSize + 2;
                foreach (var r in replies.EnumerateArray())
                {
                    string ru = Str(r, "username");
                    string rc = Str(r, "content");
                    string text = Str(r, "text");
                    if (text.Length == 0) text = $"{floor}楼：{ru}说：";
                    string rmenu = r.TryGetProperty("menu", out var rm) && rm.ValueKind == JsonValueKind.Object ? rm.GetRawText() : "";
                    newItems.Add(new Item { Name = text, Content = rc, User = ru, Floor = IntOr(r, "floor"), Menu = rmenu });
                    floor++;
                }
            }
        }
        catch
        {
            // Any failure, including malformed fields, replaces the whole page with one
            // placeholder row.
            newItems.Add(new Item { Name = "帖子加载失败" });
        }

        if (newItems.Count == 0) newItems.Add(new Item { Name = "帖子不存在或已被删除" });

        _items.Clear();
        _items.AddRange(newItems);
        // _floorCount is fixed before footer rows are appended, so every index below it is a floor
        // or placeholder and every index at or above it is a footer row.
        _floorCount = _items.Count;
        AppendPageRows(rowData);
        PostList.ApplyRows(_items);
        if (_items.Count > 0)
        {
            int selIdx = 0;
            if (_pendingIndex >= 0)
            {
                // 位置记忆：从其他帖子返回本帖时恢复到当时的楼层而不是回到楼主
                selIdx = _pendingIndex < _floorCount ? _pendingIndex : Math.Max(0, _floorCount - 1);
                _pendingIndex = -1;
            }
            PostList.SelectedIndex = selIdx;
            FocusIndex(selIdx);
        }
        // 当前页超出总页数（例如删帖后）落回最后一页
        if (_page > _totalpage) _ = GoPage(_totalpage);
    }

    // 本页末尾的帖尾控件：有后端给的行就逐行展示，否则本地兜底。
    private void AppendPageRows(JsonElement data)
    {
        // Non-object data, as after a failed load, yields no server rows and falls through to the
        // local footer.
        var rows = data.ValueKind == JsonValueKind.Object ? UiKit.Rows(data) : new List<UiKit.RowDef>();
        if (rows.Count > 0)
        {
            foreach (var r in rows)
                _items.Add(new Item { Name = r.Text, Kind = r.Kind.Length > 0 ? r.Kind : "info" });
            return;
        }
        // Page 2 of 3 gets "next 3", "previous 1", "last 3", the jump row and the count row; a
        // single-page thread gets only the count row.
        if (_page < _totalpage) _items.Add(new Item { Name = "下一页 " + (_page + 1), Kind = "next" });
        if (_page > 1) _items.Add(new Item { Name = "上一页 " + (_page - 1), Kind = "prev" });
        if (_page < _totalpage) _items.Add(new Item { Name = "到尾页 " + _totalpage, Kind = "last" });
        if (_totalpage > 1) _items.Add(new Item { Name = $"页数跳转 当前第{_page}页 共{_totalpage}页", Kind = "jump" });
        _items.Add(new Item { Name = $"显示本页 共({_floorCount})层。", Kind = "info" });
    }

    // 翻页（下一页/上一页/到尾页）：直接拼一页固定楼层
    private async Task GoPage(int page)
    {
        if (page < 1) page = 1;
        if (page > _totalpage) page = _totalpage;
        // Asking for the current page does nothing; a real change drops any pending position so
        // the new page opens on its first row.
        if (page == _page) return;
        _pendingIndex = -1;
        await LoadAsync(page);
    }

    // 页数跳转：输入页码跳过去。
    private void DoJump()
    {
        // The index is captured before the overlay opens so that closing the prompt returns focus
        // to the jump row.
        int idx = PostList.SelectedIndex;
        var page = new ReplyInputControl(
            _jumpPrompt.Length > 0 ? _jumpPrompt : $"跳转到第几页（1-{_totalpage}）：",
            true);
        page.Submitted += raw =>
        {
            // Only whole numbers within 1.._totalpage are accepted: with 5 pages, "0", "abc" and
            // "7" all show the error message instead.
            if (int.TryParse((raw ?? "").Trim(), out int target) && target >= 1 && target <= _totalpage)
            {
                _ = GoPage(target);
                return;
            }
            var msg = new MsgControl(_jumpErr.Length > 0 ? _jumpErr : $"页码要填 1 到 {_totalpage} 之间的数字。");
            msg.Closed += () => FocusIndex(PostList.SelectedIndex >= 0 ? PostList.SelectedIndex : 0);
            MainWindow.ShowOverlay(msg);
        };
        page.Closed += () => FocusIndex(idx >= 0 ? idx : 0);
        MainWindow.ShowOverlay(page);
    }

    // 退出本帖：记住当前页和楼层位置再返回
    private void RememberAndBack()
    {
        if (_pid > 0)
        {
            // 不在楼层上时用最近一次落到的楼层
            int i = PostList.SelectedIndex;
            // On a footer row, the last floor visited is saved instead, and anything still out of
            // range becomes floor 0.
            int floor = i >= 0 && i < _floorCount ? i : _lastFloorIndex;
            if (floor < 0 || floor >= _floorCount) floor = 0;
            ForumMem.RememberPos(_pid, _page, floor);
        }
        Nav.GoBack();
    }

    // Tab 在本页不切换焦点。
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Footer navigation is checked before hotkeys, so Enter on a paging row always pages.
        if (e.Key == Key.Tab) { e.Handled = true; return; }
        // 翻页行上按回车翻页或跳转
        if (e.Key == Key.Enter && PostList.SelectedItem is Item nav &&
            (nav.Kind == "next" || nav.Kind == "prev" || nav.Kind == "last" || nav.Kind == "jump"))
        {
            e.Handled = true;
            if (nav.Kind == "next") _ = GoPage(_page + 1);
            else if (nav.Kind == "prev") _ = GoPage(_page - 1);
            else if (nav.Kind == "last") _ = GoPage(_totalpage);
            else DoJump();
            return;
        }
        // Plain Enter opens the floor menu only when the forum_floor_menu command has no hotkey
        // combo assigned.
        if (UiKit.TryHotkey("forumpost", e)) return;
        if (e.Key == Key.Enter && UiKit.HotkeyCombo("forumpost", "forum_floor_menu").Length == 0 &&
            PostList.SelectedItem is Item sel && sel.Kind == "post" && sel.Content.Length > 0)
        { e.Handled = true; OpenFloorMenu(sel); }
        else if (e.Key == Key.Back) { e.Handled = true; RememberAndBack(); }
    }

    // 楼层操作菜单：后端给了菜单就用后端的，没给就用本地兜底菜单。
    private void OpenFloorMenu(Item it)
    {
        _menuIdx = PostList.SelectedIndex;              // 子界面结束后焦点回到这里
        _menuPick = "";
        // A true result from UiKit.RowMenuJson means the server menu took over; otherwise the
        // local reply menu opens.
        if (UiKit.RowMenuJson(it.Menu, null,
                raw => _menuPick = raw))                // 菜单项选中时记下完整 JSON（mode/prompt/allow_empty…）
            return;
        OpenReplyMenu(it);
    }

    // 只读查看本楼正文
    private void ShowFloorBody()
    {
        if (PostList.SelectedItem is not Item sel || sel.Kind != "post" || sel.Content.Length == 0)
            return;
        int idx = PostList.SelectedIndex;
        var v = new ReplyInputControl(sel.Name, false, sel.Content);
        v.Closed += () => FocusIndex(idx >= 0 ? idx : 0);
        MainWindow.ShowOverlay(v);
    }

    // view 是菜单项的动作名；选中菜单项时已记下它的 JSON，PickField 从中读取。
    private void ViewJumpTo(string v) => RunFloorAction(v, _menuIdx);

    /// <summary>
    /// The stored pick is re-parsed on each call, and an empty pick, malformed JSON or a non-string
    /// value gives "", so local-menu actions fall back to local defaults.
    /// </summary>
    private string PickField(string key)
    {
        if (_menuPick.Length == 0) return "";
        try
        {
            using var doc = JsonDocument.Parse(_menuPick);
            return Str(doc.RootElement, key);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Like PickField, but returns false for an empty pick, bad JSON or a missing key.
    /// </summary>
    private bool PickFlag(string key)
    {
        if (_menuPick.Length == 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(_menuPick);
            return doc.RootElement.TryGetProperty(key, out var v) && UiKit.Truthy(v);
        }
        catch { return false; }
    }

    private void RunFloorAction(string view, int idx)
    {
        // The index is rechecked because the list may have been reloaded since the menu opened.
        if (idx < 0 || idx >= _items.Count) return;
        var it = _items[idx];
        if (view.Length == 0 || view == "forum_cancel") { RestoreFocus(idx); return; }
        if (view == "forum_copy_floor") { CopyFloorContent(it, idx); return; }

        // 菜单项可带 mode/prompt/allow_empty；没给 prompt 就用本地文案。
        string mode = PickField("mode");
        string prompt = PickField("prompt");
        bool allowEmpty = PickFlag("allow_empty");
        // When the pick carries no prompt, allowEmpty is replaced too, so only mention actions
        // accept empty input.
        if (prompt.Length == 0)
        {
            prompt = LocalPrompt(view, it);
            allowEmpty = view == "forum_mention";      // @提到 允许空内容
        }
        DoCompose(it, idx, view, mode, prompt, allowEmpty);
    }

    // forum_copy_floor 是本地动作——复制进剪贴板。
    private void CopyFloorContent(Item it, int idx)
    {
        if (it.Content.Length == 0)
        {
            MainWindow.Announce("这一楼没有可复制的正文");
            RestoreFocus(idx);
            return;
        }
        try
        {
            // Clipboard.SetText can throw, for example when another process holds the clipboard;
            // the catch only announces the failure.
            System.Windows.Clipboard.SetText(it.Content);
            MainWindow.Announce("已复制此楼内容");
        }
        catch
        {
            MainWindow.Announce("复制失败，请重试");
        }
        RestoreFocus(idx);
    }

    // 本地兜底文案
    private static string LocalPrompt(string view, Item it) => view switch
    {
        "forum_reply_floor" => "回复 " + it.User + "：",
        "forum_quote" => "引用 " + it.User + "（请在此输入内容）：",
        "forum_mention" => "@提到 " + it.User + "（请在此输入内容）：",
        _ => "回复本帖（请在此输入内容）：",
    };

    // @提到 兜底：内容后接 "@名字"
    private static string LocalBody(string view, Item it, string content)
        => view == "forum_mention" ? (content.Length > 0 ? content + " " : "") + "@" + it.User : content;

    private void DoCompose(Item it, int restoreIdx, string view, string mode, string prompt, bool allowEmpty)
    {
        var box = new ReplyInputControl(prompt);
        box.Submitted += raw =>
        {
            string content = (raw ?? "").Trim();
            // With a server mode, the text is sent as typed. Otherwise LocalBody turns a mention
            // of user X with "hi" into "hi @X" and an empty mention into "@X".
            string body = mode.Length > 0 ? content : LocalBody(view, it, content);
            // SubmitAccepted set to false refuses the submission for empty text unless the action
            // allows empty text.
            if (body.Trim().Length == 0 && !allowEmpty) // 空内容拦在本地
            { box.SubmitAccepted = false; return; }
            _ = SubmitReply(body, it, restoreIdx, mode); // submit 内部会刷新和恢复焦点
        };
        box.Closed += () => RestoreFocus(restoreIdx);
        MainWindow.ShowOverlay(box);
    }

    private void OpenReplyMenu(Item it)
    {
        int idx = PostList.SelectedIndex;
        // The keys are the same view names that RunFloorAction handles, and idx is captured now
        // because the menu changes focus.
        BottomMenuControl.Show("帖子操作", new[]
        {
            ("forum_reply_thread", "回复本帖"),
            ("forum_reply_floor", "回复此楼"),
            ("forum_quote", "引用此楼"),
            ("forum_mention", "@提到 " + (it.User.Length > 0 ? it.User : "此楼")),
            ("forum_cancel", "取消"),
        }, key => RunFloorAction(key, idx), () => RestoreFocus(idx));
    }

    // 子界面结束后把焦点放回列表
    private void RestoreFocus(int idx)
    {
        // Runs at ApplicationIdle so it comes after pending dispatcher work; the bounds are
        // rechecked at run time because the list may have been rebuilt meanwhile.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            new Action(() => { if (idx >= 0 && idx < _items.Count) { PostList.SelectedIndex = idx; FocusIndex(idx); } }));
    }

    private async Task SubmitReply(string content, Item? it, int restoreIdx, string mode = "")
    {
        string msg;
        bool ok;
        try
        {
            var resp = await ApiClient.Call("forum_reply", new
            {
                pid = _pid,
                content = content,
                token = SessionState.ForumToken,
                mode = mode,                    // 菜单项的模式原样交给后端
                target_user = it?.User ?? "",   // 回复/引用/提到的目标用户
                floor = it?.Floor ?? 0,         // 目标楼层
            });
            string m = Str(resp, "msg");
            msg = m.Length > 0 ? m : "回复成功";
            ok = true;
        }
        catch (ApiException ex)
        {
            // Only ApiException is turned into a message here; the server's text is preferred over
            // the generic one.
            msg = ex.Message.Length > 0 ? ex.Message : "回复失败";
            ok = false;
        }

        // The result dialog is shown before the reload, and its close handler restores the
        // selection at the time it was opened.
        int idx = PostList.SelectedIndex;
        var resultDlg = new MsgControl(msg);
        resultDlg.Closed += () => RestoreFocus(idx);
        MainWindow.ShowOverlay(resultDlg);
        if (ok) Sound.PlaySystem("get_ok");
        await LoadAsync(_page); // 提交后刷新本页
        // 刷新后恢复到打开菜单时所在的楼层
        int target = restoreIdx;
        if (_floorCount > 0)
        {
            // The menu's floor is clamped to the reloaded floors: 12 becomes 9 when the page now
            // holds 10 floors.
            if (target < 0 || target >= _floorCount) target = Math.Min(Math.Max(restoreIdx, 0), _floorCount - 1);
        }
        // A page with no floors, or any remaining out-of-range index, falls back to the first row.
        if (target < 0 || target >= _items.Count) target = 0;
        PostList.SelectedIndex = target;
        FocusIndex(target);
    }

    private void FocusIndex(int index) => ListFocus.Item(PostList, index);

    /// <summary>
    /// Missing keys, non-string values and null strings all become "".
    /// </summary>
    private static string Str(JsonElement el, string p) => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Missing or non-number values become 0; a non-integer number makes GetInt32 throw.
    /// </summary>
    private static int IntOr(JsonElement el, string p) => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
}
