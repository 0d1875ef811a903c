/*
 * Shows one forum thread page by page as a keyboard-driven list, built from the JSON returned by
 * the authenticated "zd_post" call: floors first, then paging and info rows. Key presses are
 * routed to paging through GoPage or DoJump, to the hotkey table, to the floor menu, or to
 * RememberAndBack, which saves the reading position in ZdfMem before going back. The floor menu
 * comes from the server through UiKit.RowMenuJson, and the chosen action returns through
 * UiKit.ViewJump; otherwise a local bottom menu calls RunFloorAction directly. Replies go through
 * DoCompose, SubmitReply, a reload and FocusAfterReply. A 50 ms timer pulls keyboard focus back to
 * the selected row whenever focus lands somewhere unexpected.
 */
namespace VelnoNex.Win;

using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

/*
 * 论坛帖子阅读页。
 *   回车 在正文楼层上打开楼层操作菜单（本层带服务端 menu 时用它，否则用本地回帖菜单）；
 *        在翻页行上执行下一页、上一页、到尾页或页数跳转
 *   退格 记住本帖阅读位置并返回
 *   Tab 直接吃掉
 * 其余热键走 UiKit.TryHotkey("zdfpost")。焦点恢复用 ListFocus.Item。
 */
public partial class ZdfPostPage : Page
{
    /// <summary>
    /// One list row. Kind separates floors ("post") from paging and info rows, and only "post" rows
    /// with non-empty Content open the floor menu or the body view.
    /// </summary>
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Content { get; set; } = "";
        /// <summary>本层发言的用户名。</summary>
        public string User { get; set; } = "";
        /// <summary>服务端返回的 menu 菜单 JSON；空串表示本层没有网站菜单，回退本地菜单。</summary>
        public string Menu { get; set; } = "";
        /// <summary>行类型：post 正文、next 下一页、prev 上一页、last 尾页、jump 页数跳转、info 信息。</summary>
        public string Kind { get; set; } = "post";
        /// <summary>楼层 ID，用于回帖后焦点回到被回复楼层。没有返回 pid 时为 0。</summary>
        public int Pid { get; set; }
        /// <summary>楼层号。没有楼层概念时为 0。</summary>
        public int Floor { get; set; }
        /// <summary>显示内容为楼层标题加上换行后的正文。</summary>
        public string Display =>
            Content.Length > 0 ? Name + "\n" + Content : Name;
        /// <summary>
        /// Returns the same text as Display, so anything that renders the row through ToString
        /// shows the title and body together.
        /// </summary>
        public override string ToString() => Display;
    }

    /// <summary>
    /// Floors fill indexes 0 to _floorCount-1 and paging or info rows follow them. List selection
    /// indexes are used directly as indexes into this collection.
    /// </summary>
    private readonly ObservableCollection<Item> _items = [];
    /// <summary>
    /// Thread id, fixed in the constructor. It is sent with every load and reply and is the key for
    /// the saved position.
    /// </summary>
    private readonly int _tid;
    /// <summary>
    /// Board id, filled from the first response whose thread object has a numeric fid and then
    /// kept. It is sent with replies.
    /// </summary>
    private int _fid;
    /// <summary>
    /// Page currently shown. It stays 0 until a load returns a valid items array.
    /// </summary>
    private int _page;
    /// <summary>
    /// Replaced on every successful load, and 1 when the response has no totalpage.
    /// </summary>
    private int _totalpage = 1;
    /// <summary>
    /// Load guard: a LoadPage call made while another is still running returns at once without
    /// loading anything.
    /// </summary>
    private bool _loadingMore;
    /// <summary>ZdfMem 里记的本帖继续阅读位置，用过一次后置 -1。</summary>
    private int _pendingIndex = -1;
    /// <summary>
    /// Focus guard timer. It exists only between StartFocusGuard and StopFocusGuard.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _guardTimer;

    /// <summary>本页楼层数量，不含翻页和其他系统行。</summary>
    private int _floorCount;
    /// <summary>上一次有效楼层号。退出保存阅读位置时用。</summary>
    private int _lastFloorIndex;

    /// <summary>打开菜单那一刻的楼层索引，操作完回到这里。</summary>
    private int _menuIdx = -1;

    /// <summary>菜单返回的 {mode,prompt,...} 或 {allow_empty,...} 主体；"" 表示未命中菜单，用本地回退。</summary>
    private string _menuPick = "";

    /// <summary>页数跳转文案，取自服务端。为空时用本地默认。</summary>
    private string _jumpPrompt = "";
    /// <summary>页数跳转非法时的错误文案，同上规则。</summary>
    private string _jumpErr = "";

    public ZdfPostPage(int tid)
    {
        InitializeComponent();
        _tid = tid;

        // Local actions for the hotkey table. The floor menu opens only for "post" rows that have
        // body text, the same check the Enter fallback uses.
        UiKit.RegisterLocal("zdf_floor_menu", _ => {
            if (PostList.SelectedItem is Item t && t.Kind == "post" && t.Content.Length > 0)
            {
                OpenFloorMenu(t);
            }
        });
        UiKit.RegisterLocal("zdf_floor_body", _ => ShowFloorBody());

        // A saved page below 1 means there is no saved position, so page 1 loads. If an overlay is
        // open when the page loads, nothing is loaded and the focus guard is not started.
        Loaded += async (_, _) =>
        {
            var (page, idx) = ZdfMem.GetPos(_tid);
            _pendingIndex = idx;
            UiKit.ViewJump = ViewJumpTo;
            if (MainWindow.OverlayOpen) return;
            await LoadPage(page >= 1 ? page : 1);
            StartFocusGuard();
        };

        // 记下最近一次有效楼层；退出时保存为阅读位置。
        PostList.SelectionChanged += (_, _) =>
        {
            int c = PostList.SelectedIndex;
            // Indexes at or past _floorCount are paging or info rows. For example, with 20 floors,
            // selecting row 22 leaves _lastFloorIndex unchanged.
            if (c >= 0 && c < _floorCount)
            {
                _lastFloorIndex = c;
            }
        };

        // Undoes everything the constructor and Loaded set up: the timer, the ViewJump hook and
        // both local actions registered above.
        Unloaded += (_, _) =>
        {
            StopFocusGuard();
            UiKit.ViewJump = null;
            UiKit.UnregisterLocal("zdf_floor_menu", "zdf_floor_body");
            PlayerFocus.StopIfLeaveStop();
        };
    }

    /// <summary>
    /// Stops any running timer first, so repeated calls never leave two timers ticking.
    /// </summary>
    private void StartFocusGuard()
    {
        StopFocusGuard();
        _guardTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(50),
        };
        _guardTimer.Tick += (_, _) => GuardTick();
        _guardTimer.Start();
    }

    private void StopFocusGuard()
    {
        if (_guardTimer is null)
        {
            return;
        }
        _guardTimer.Stop();
        _guardTimer = null;
    }

    /// <summary>
    /// Once the page is hidden, the timer stops itself. While the top menu is in use, focus is left
    /// alone.
    /// </summary>
    private void GuardTick()
    {
        if (!IsVisible)
        {
            StopFocusGuard();
            return;
        }
        if (MainWindow.TopMenuInteractionActive)
        {
            return;
        }
        if (Keyboard.FocusedElement is not DependencyObject cur)
        {
            return;
        }
        // Focus on a list item, hyperlink, button or text field is accepted. Anything else, such
        // as the ListBox itself, sends focus back to the selected row.
        bool ok = cur is ListBoxItem
            || cur is System.Windows.Documents.Hyperlink
            || cur is System.Windows.Controls.Primitives.ButtonBase
            || cur is System.Windows.Controls.TextBox
            || cur is System.Windows.Controls.PasswordBox;
        // Does nothing when no row is selected or the selection is past the current items.
        if (!ok && PostList.SelectedIndex >= 0 && PostList.SelectedIndex < _items.Count)
        {
            FocusIndex(PostList.SelectedIndex);
        }
    }

    /// <summary>
    /// The focus target is chosen in this order: an explicit focusIdx, then the one-time saved
    /// position, then row 0. Any error shows a message overlay and leaves the old rows in place.
    /// </summary>
    private async Task LoadPage(int page, int focusIdx = -1)
    {
        if (_loadingMore)
        {
            return;
        }
        _loadingMore = true;
        try
        {
            // zd_post 需要认证。
            JsonElement data = await ApiClient.Call("zd_post",
                new { game_name = SessionState.GameName, tid = _tid, page },
                timeoutSeconds: 15, requireAuth: true);
            // A response without an items array is treated as not logged in, and the code
            // navigates to the login view.
            if (!data.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array)
            {
                Nav.Go("zdf_login");
                return;
            }
            _page = page;
            // If totalpage is present but not a number, GetInt32 throws, and the general catch
            // below reports a load failure.
            _totalpage = data.TryGetProperty("totalpage", out var tp) ? tp.GetInt32() : 1;
            // 服务端给的页数跳转提示与错误文案，DoJump 时使用。
            var (jp, je) = UiKit.JumpText(data);
            if (jp.Length > 0)
            {
                _jumpPrompt = jp;
            }
            if (je.Length > 0)
            {
                _jumpErr = je;
            }

            // thread 带楼主信息与版块 fid；楼层总数以本页实际渲染的条目为准
            _items.Clear();
            string owner = "";
            if (data.TryGetProperty("thread", out var th) && th.ValueKind == JsonValueKind.Object)
            {
                owner = Str(th, "author") + "（楼主）";
                // IntOr returns 0 when fid is missing, so a later page can still supply it.
                if (_fid == 0)
                {
                    _fid = IntOr(th, "fid");
                }
            }
            foreach (var e in items.EnumerateArray())
            {
                _items.Add(BuildFloor(e, owner));
            }
            // Counted before AppendPageRows adds paging rows, so _floorCount covers floors only.
            _floorCount = _items.Count;
            // 行列表本身也可能带下一页/上一页/页数跳转
            AppendPageRows(data);

            PostList.ApplyRows(_items, "default");
            if (_items.Count > 0)
            {
                // 有保存的阅读位置时回到该楼，否则停在第一条
                int target = focusIdx >= 0
                    ? focusIdx
                    : 0;
                // The saved index is used once and clamped to the floors. For example, saved index
                // 30 on a page with 25 floors gives target 24. It is then reset, so later reloads
                // do not jump back to it.
                if (focusIdx < 0 && _pendingIndex >= 0)
                {
                    target = _pendingIndex < _floorCount ? _pendingIndex : Math.Max(0, _floorCount - 1);
                    _pendingIndex = -1;
                }
                if (target >= _items.Count)
                {
                    target = 0;
                }
                if (target < 0)
                {
                    target = 0;
                }
                PostList.SelectedIndex = target;
                FocusIndex(target);
            }
        }
        catch (ApiException e)
        {
            // An API error whose message contains 登录 (login) goes to the login view instead of
            // showing the error.
            if (e.Message.Contains("登录"))
            {
                Nav.Go("zdf_login");
                return;
            }
            MainWindow.ShowOverlay(new MsgControl(e.Message.Length > 0
                            ? e.Message
                            : "加载失败，请重试"));
        }
        catch
        {
            MainWindow.ShowOverlay(new MsgControl("加载失败，请重试"));
        }
        finally
        {
            // Cleared in finally, so a failed load does not block later ones.
            _loadingMore = false;
        }
        // Runs after a successful or failed load. For example, a saved page 9 when totalpage is
        // now 6 loads page 9 first, and then GoPage(6) reloads the last page.
        if (_page > _totalpage)
        {
            // 记录的页超出总页数时改读末页
            GoPage(_totalpage);
        }
    }

    /// <summary>
    /// 行列表解析：服务端行列表可能带下一页/上一页/页数跳转，缺失时用通用
    /// 翻页行和显示本页统计兜底。
    /// </summary>
    private void AppendPageRows(JsonElement data)
    {
        // A server row with an empty Kind becomes "info", which has no Enter action of its own.
        var rows = UiKit.Rows(data);
        if (rows.Count > 0)
        {
            foreach (var r in rows)
            {
                _items.Add(new Item { Name = r.Text, Kind = r.Kind.Length > 0 ? r.Kind : "info" });
            }
        }
        else
        {
            // 缺 rows 时按固定顺序拼出跳转行，最后加统计
            if (_page < _totalpage)
            {
                _items.Add(new Item { Name = "下一页 " + (_page + 1), Kind = "next" });
            }
            if (_page > 1)
            {
                _items.Add(new Item { Name = "上一页 " + (_page - 1), Kind = "prev" });
            }
            if (_page < _totalpage)
            {
                _items.Add(new Item { Name = "到尾页 " + _totalpage, Kind = "last" });
            }
            if (_totalpage > 1)
            {
                _items.Add(new Item { Name = $"页数跳转 当前第{_page}页 共{_totalpage}页", Kind = "jump" });
            }
            _items.Add(new Item { Name = $"显示本页 共({_floorCount})层。", Kind = "info" });
        }
    }

    /// <summary>
    /// Clamps to 1 through _totalpage. For example, "prev" on page 1 asks for page 0, which becomes
    /// 1, matches _page and returns without loading.
    /// </summary>
    private Task GoPage(int page)
    {
        if (page < 1)
        {
            page = 1;
        }
        if (page > _totalpage)
        {
            page = _totalpage;
        }
        if (page == _page)
        {
            return Task.CompletedTask;
        }   // 已在该页，什么也不做
        _pendingIndex = -1;        // 明确换页从头读，不沿用之前的位置
        return LoadPage(page);
    }

    /// <summary>页数跳转。输入非法或超范围时播报后回到列表，界面不退出。</summary>
    private void DoJump()
    {
        // Remembers the row selected when the jump box opens, so closing the box returns focus
        // there.
        int idx = PostList.SelectedIndex;
        var box = new ReplyInputControl(_jumpPrompt.Length > 0
                    ? _jumpPrompt
                    : $"跳转到第几页（1-{_totalpage}）：", true);
        box.Submitted += raw =>
        {
            // Only an integer from 1 to _totalpage after trimming is accepted. "0", "abc" or a
            // number past the last page shows the error text and then refocuses the current row.
            if (int.TryParse((raw ?? "").Trim(), out int n) && n >= 1 && n <= _totalpage)
            {
                GoPage(n);
                return;
            }
            var m = new MsgControl(_jumpErr.Length > 0
                            ? _jumpErr
                            : $"页码要填 1 到 {_totalpage} 之间的数字。");
            m.Closed += () => FocusIndex(PostList.SelectedIndex >= 0 ? PostList.SelectedIndex : 0
            );
            MainWindow.ShowOverlay(m);
        };
        box.Closed += () => FocusIndex(idx >= 0 ? idx : 0);
        MainWindow.ShowOverlay(box);
    }

    /// <summary>保存当前帖子楼层并回到原界面。</summary>
    private void RememberAndBack()
    {
        // Nothing is saved for a thread id of 0 or less, but the page still navigates back.
        if (_tid > 0)
        {
            int c = PostList.SelectedIndex;
            // Saves the selected row if it is a floor, otherwise the last floor that was selected,
            // otherwise 0. For example, with 20 floors and row 22 selected, the last floor
            // selected is saved.
            int idx = c >= 0 && c < _floorCount ? c : _lastFloorIndex;
            if (idx < 0 || idx >= _floorCount)
            {
                idx = 0;
            }
            ZdfMem.RememberPos(_tid, _page, idx);
        }
        Nav.GoBack();
    }

    /// <summary>
    /// Builds a floor row. The server's "text" wins as the title, and the message body has its HTML
    /// stripped.
    /// </summary>
    private static Item BuildFloor(JsonElement it, string owner)
    {
        int floor = IntOr(it, "floor");
        string un = Str(it, "username");
        string body = StripHtml(Str(it, "message"));
        // 优先用服务端预合成的展示文案，缺失时按楼层号与用户名拼出
        string name = Str(it, "text");   // 服务端预合成的展示文案
        if (name.Length == 0)
        {
            // Floor 0 or 1 reads as the opening post. For example, floor 5 by user abc gives
            // "5楼：abc说：", and with no username it gives "5楼：".
            name = floor <= 1 ? "楼主：" : $"{floor}楼：";
            if (un.Length > 0)
            {
                name += un + "说：";
            }
        }
        string menu = "";
        // Only a JSON object is kept as raw text. Anything else leaves Menu empty, so
        // OpenFloorMenu falls back to the local menu.
        if (it.TryGetProperty("menu", out var mv) && mv.ValueKind == JsonValueKind.Object)
        {
            menu = mv.GetRawText();
        }

        return new Item
        {
            Name = name,
            Content = body,
            User = un,
            Pid = IntOr(it, "pid"),
            Floor = floor,
            Menu = menu,
        };
    }

    /// <summary>
    /// Quote, span and paragraph tags and line breaks become newlines, other tags are removed,
    /// entities are decoded, and runs of newlines are collapsed. For example,
    /// "a&lt;br/&gt;b&lt;p&gt;c&lt;/p&gt;" becomes "a\nb\nc\n" and then "a\nb\nc".
    /// </summary>
    private static string StripHtml(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        s = Regex.Replace(s, "<blockquote[^>]*>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, "</blockquote>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, "<span[^>]*>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, "</span>", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, "<p[^>]*>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, "</p>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, "<[^>]+>", "");
        // Decoding runs after tags are removed, so an encoded "&lt;b&gt;" stays in the text as
        // "<b>" instead of being stripped.
        s = WebUtility.HtmlDecode(s);
        s = Regex.Replace(s, @"\n{2,}", "\n");
        return s.Trim();
    }

    /// <summary>
    /// The order of checks matters. Enter on a paging row is handled before the hotkey table. Then
    /// come hotkeys, then Enter as the floor menu, then Back.
    /// </summary>
    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Tab 直接吃掉。
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            return;
        }

        // 回车在翻页行上：下一页、上一页、到尾页或页数跳转
        if (e.Key == Key.Enter)
        {
            if (PostList.SelectedItem is Item pos
                && (pos.Kind == "next" || pos.Kind == "prev"
                    || pos.Kind == "last" || pos.Kind == "jump"))
            {
                e.Handled = true;
                if (pos.Kind == "next")
                {
                    GoPage(_page + 1);
                }
                else if (pos.Kind == "prev")
                {
                    GoPage(_page - 1);
                }
                else if (pos.Kind == "last")
                {
                    GoPage(_totalpage);
                }
                else
                {
                    DoJump();
                }
                return;
            }
        }
        // 其他热键走热键表
        if (UiKit.TryHotkey("zdfpost", e))
        {
            return;
        }
        // 热键表没给楼层菜单配键时，回车打开楼层菜单
        if (e.Key == Key.Enter
            && UiKit.HotkeyCombo("zdfpost", "zdf_floor_menu").Length == 0)
        {
            if (PostList.SelectedItem is Item t0 && t0.Kind == "post" && t0.Content.Length > 0)
            {
                e.Handled = true;
                OpenFloorMenu(t0);
                return;
            }
        }
        // Reached only when the hotkey table did not already handle Back.
        if (e.Key == Key.Back)
        {
            e.Handled = true;
            RememberAndBack();   // 退出时记住本帖继续阅读位置
        }
    }

    /// <summary>
    /// 打开楼层操作菜单：本层带服务端 menu 菜单时用它，否则回退本地回帖菜单。
    /// </summary>
    private void OpenFloorMenu(Item it)
    {
        // The row index is stored so that the ViewJump callback acts on the row selected when the
        // menu opened. _menuPick is cleared so a body from an earlier menu cannot apply.
        _menuIdx = PostList.SelectedIndex;
        _menuPick = "";
        // When RowMenuJson shows the server menu, the picked item's raw body is stored in
        // _menuPick, and the action arrives later through ViewJumpTo. When it does not, the local
        // menu opens.
        if (UiKit.RowMenuJson(it.Menu, null, raw => _menuPick = raw))
        {
            return;
        }
        OpenReplyMenu(it);
    }

    /// <summary>弹框查看所选楼层的正文。</summary>
    private void ShowFloorBody()
    {
        if (PostList.SelectedItem is not Item it || it.Kind != "post" || it.Content.Length == 0)
        {
            return;
        }
        int idx = PostList.SelectedIndex;
        // The floor title is the prompt and the body is passed as the box content. Closing the box
        // returns focus to the same row.
        var box = new ReplyInputControl(it.Name, false, it.Content);
        box.Closed += () => FocusIndex(idx >= 0 ? idx : 0);
        MainWindow.ShowOverlay(box);
    }

    // UiKit.ViewJump 回调：对打开菜单时的楼层执行所选动作。
    private void ViewJumpTo(string v) => RunFloorAction(v, _menuIdx);

    /// <summary>从暂存的服务端菜单主体里取一个字符串字段。主体为空或取不到返回空串。</summary>
    private string PickField(string key)
    {
        // Parses _menuPick on every call. An empty body, invalid JSON or a non-string field gives
        // "".
        if (_menuPick.Length == 0)
        {
            return "";
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(_menuPick);
            return Str(doc.RootElement, key);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>从暂存的服务端菜单主体里取一个真值字段。</summary>
    private bool PickFlag(string key)
    {
        // The field must exist and pass UiKit.Truthy. An empty or invalid body gives false.
        if (_menuPick.Length == 0)
        {
            return false;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(_menuPick);
            return doc.RootElement.TryGetProperty(key, out var v)
                   && UiKit.Truthy(v);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>执行楼层菜单项：取消时恢复焦点，复制此楼，其余打开回复输入框。</summary>
    private void RunFloorAction(string view, int idx)
    {
        // An index that no longer fits the list, for example after a reload shortened it, is
        // ignored.
        if (idx < 0 || idx >= _items.Count)
        {
            return;
        }
        Item it = _items[idx];
        // An empty action counts as cancel and only refocuses the row.
        if (view.Length == 0 || view == "zdf_cancel")
        {
            RestoreFocus(idx);
            return;
        }
        if (view == "zdf_copy_floor")   // 复制此楼本地动作，非网站菜单项
        {
            CopyFloorContent(it, idx);
            return;
        }
        // 有暂存菜单主体就用主体里的 mode 与 prompt，没有就本地回退
        string mode = PickField("mode");
        string prompt = PickField("prompt");
        bool allowEmpty = PickFlag("allow_empty");
        // Without a server prompt, the local prompt is used and allowEmpty is recalculated: only a
        // mention may be empty, whatever allow_empty said. The mode from the body is kept either
        // way.
        if (prompt.Length == 0)
        {
            prompt = LocalPrompt(view, it);
            allowEmpty = view == "zdf_mention";
        }
        DoCompose(it, idx, view, mode, prompt, allowEmpty);
    }

    /// <summary>把楼层正文复制到剪贴板。</summary>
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
            // Clipboard.SetText can throw when the clipboard is unavailable, so failures are
            // announced instead.
            System.Windows.Clipboard.SetText(it.Content);
            MainWindow.Announce("已复制此楼内容");
        }
        catch
        {
            MainWindow.Announce("复制失败，请重试");
        }
        RestoreFocus(idx);
    }

    /// <summary>
    /// zdf_reply_thread and any unknown action get the general reply prompt.
    /// </summary>
    private static string LocalPrompt(string view, Item it) => view switch
    {
        "zdf_reply_floor" => "回复 " + it.User + "（请在此输入内容）：",
        "zdf_quote" => "引用 " + it.User + "（请在此输入内容）：",
        "zdf_mention" => "@提到 " + it.User + "（请在此输入内容）：",
        _ => "回复此帖（请在此输入内容）：",
    };

    private static string LocalBody(string view, Item it, string content) => view switch
    {
        "zdf_reply_floor" => "回复 " + it.User + "：\n" + content,
        "zdf_quote" => content + "\n\n引用 " + it.User + "：\n" + it.Content,
        "zdf_mention" => (content.Length > 0 ? content + " " : "") + "@" + it.User,
        _ => content,
    };

    /// <summary>弹回帖输入框。提交时交给 SubmitReply，关闭时把焦点还原。</summary>
    private void DoCompose(Item it, int restoreIdx, string view, string mode, string prompt, bool allowEmpty)
    {
        var box = new ReplyInputControl(prompt, false);
        box.Submitted += raw =>
        {
            string content = (raw ?? "").Trim();
            // 有服务端 mode 时原样提交；没有才走本地拼文本回退。
            string body = mode.Length > 0 ? content : LocalBody(view, it, content);
            // An empty body is rejected by setting SubmitAccepted to false, and nothing is sent.
            if (body.Trim().Length == 0 && !allowEmpty)
            {
                box.SubmitAccepted = false;
                return;
            }
            // Sent without awaiting, with pid 0. SubmitReply reloads the page and sets focus
            // itself.
            _ = SubmitReply(body, it, 0, restoreIdx, mode);
        };
        box.Closed += () => RestoreFocus(restoreIdx);
        MainWindow.ShowOverlay(box);
    }

    /// <summary>
    /// The local fallback menu. The row index is captured when it opens, and dismissing the menu
    /// returns focus there. _menuPick was cleared by OpenFloorMenu, so local prompts and bodies
    /// apply.
    /// </summary>
    private void OpenReplyMenu(Item it)
    {
        int idx = PostList.SelectedIndex;
        BottomMenuControl.Show("帖子操作",
        [
            ("zdf_reply_thread", "回复此帖"),
            ("zdf_reply_floor", "回复此楼"),
            ("zdf_quote", "引用此楼"),
            ("zdf_mention", "@提到 " + (it.User.Length > 0 ? it.User : "此楼")),
            ("zdf_cancel", "取消"),
        ],
        kind => RunFloorAction(kind, idx),
        () => RestoreFocus(idx)
        );
    }

    /// <summary>
    /// The whole row is sent, including its user, body and floor, along with the thread, board and
    /// server mode.
    /// </summary>
    private async Task SubmitReply(string content, Item it, int pid, int restoreIdx, string mode = "")
    {
        // zd_reply 需要认证
        try
        {
            await ApiClient.Call("zd_reply",
            new
            {
                game_name = SessionState.GameName,
                tid = _tid,
                content,
                fid = _fid,
                pid,
                mode,
                user = it.User,
                quote = it.Content,
                floor = it.Floor,
            },
                            timeoutSeconds: 15, requireAuth: true);
        }
        catch (ApiException e)
        {
            MainWindow.ShowOverlay(new MsgControl(e.Message.Length > 0
                            ? e.Message
                            : "回帖失败"));
        }
        // reload to see the new floor
        await LoadPage(_page);
        FocusAfterReply(it, restoreIdx);
    }

    /// <summary>
    /// 回帖后把焦点还原到被回复楼层；找不到时退回
    /// 打开输入框前的楼层，并限制在本页楼层范围内。
    /// </summary>
    private void FocusAfterReply(Item? replied, int fallbackIdx)
    {
        // Finds the same floor by Pid, then by floor number, then falls back to fallbackIdx. For
        // example, Pid 0 and floor 7 found at index 6 gives 6. A fallback of 30 with 25 floors
        // gives 24.
        int target = -1;
        if (replied is not null)
        {
            if (replied.Pid > 0)
            {
                for (int i = 0; i < _items.Count; i++)
                {
                    if (_items[i].Pid == replied.Pid)
                    {
                        target = i;
                        break;
                    }
                }
            }
            if (target < 0 && replied.Floor > 0)
            {
                for (int i = 0; i < _items.Count; i++)
                {
                    if (_items[i].Floor == replied.Floor)
                    {
                        target = i;
                        break;
                    }
                }
            }
        }
        if (target < 0)
        {
            target = fallbackIdx;
        }
        // When the page has floors, a target on a paging row is pulled into the floor range.
        if (_floorCount > 0)
        {
            if (target < 0 || target >= _floorCount)
            {
                target = Math.Min(Math.Max(fallbackIdx, 0), _floorCount - 1);
            }
        }
        if (target < 0 || target >= _items.Count)
        {
            target = 0;
        }
        PostList.SelectedIndex = target;
        FocusIndex(target);
    }

    /// <summary>
    /// Deferred to ApplicationIdle so it runs after a closing overlay has finished. An index
    /// outside the current items is ignored.
    /// </summary>
    private void RestoreFocus(int idx)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (idx >= 0 && idx < _items.Count)
            {
                PostList.SelectedIndex = idx;
                FocusIndex(idx);
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void FocusIndex(int index)
    {
        // 程序内的焦点跳转统一走 ListFocus.Item。
        ListFocus.Item(PostList, index);
    }

    /// <summary>
    /// Gives "" when the property is missing or not a string.
    /// </summary>
    private static string Str(JsonElement el, string p) =>
        el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Gives 0 when the property is missing or not a number. A non-integer number, such as 3.5,
    /// makes GetInt32 throw.
    /// </summary>
    private static int IntOr(JsonElement el, string p) =>
        el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
}
