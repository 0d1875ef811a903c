/*
 * Shows the newest forum topics one page at a time as a focusable list for screen-reader users,
 * with paging rows at the end instead of scrolling. Showing the page runs ActivateAsync: the first
 * call loads page 1 through LoadPage, and later calls move focus back to the row the user left.
 * LoadPage replaces _items with one Item per topic, then adds paging rows, and the Enter handler
 * routes each row by its Kind. A 120 ms timer pulls keyboard focus back to the selected row when
 * it drifts off the list.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

// “最新主题”帖子列表。API 一次只返回一页，列表末尾用「下一页」等条目明摆地翻页，
// 不用无限滚动（无限滚动是网页交互，NVDA 里没有「滚到这儿」可说）。
// 每行 = 标题 + 副标题，副标题（发表人/时间、浏览回复、版块、最后由）由屏幕阅读器顺势念出。
// 进入帖子时记下所选帖子，回来时读口落回这一条。
namespace VelnoNex.Win;

// 帖子列表页（最新帖子）。
public partial class ZdfPage : Page
{
    /// <summary>
    /// One list row; topic rows carry a Tid, and paging rows use Kind to say what Enter should do.
    /// </summary>
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Detail { get; set; } = "";   // 副标题：屏幕阅读器会一并念出
        public int Tid { get; set; }
        public string Kind { get; set; } = "post";   // post / next / prev / last / jump / info
        /// <summary>
        /// With a Detail the row becomes two lines, e.g. "Title\nAuthor ...". With an empty Detail
        /// it is just the name.
        /// </summary>
        public string Display => Detail.Length > 0 ? Name + "\n" + Detail : Name;
        /// <summary>
        /// Returns Display, so any plain-text rendering of the row includes the subtitle.
        /// </summary>
        public override string ToString() => Display;
    }

    private bool _loading;
    private int _totalpage = 1;
    private int _page;
    private bool _hasMore = true;
    private readonly List<Item> _items = [];
    private int _topicCount;
    /// <summary>
    /// Kept apart from _loading: _loading covers only the first load, while this guards every
    /// LoadPage call, including page changes.
    /// </summary>
    private bool _loadingMore;   // 防止翻页时反复触发
    private System.Windows.Threading.DispatcherTimer? _guardTimer;
    /// <summary>
    /// Row index saved when a topic is opened; used as the fallback when the saved Tid can't be
    /// found.
    /// </summary>
    private int _returnIndex = -1;
    /// <summary>
    /// Set before the first await, so a second activation during the first load takes the
    /// focus-restore path and does not load again.
    /// </summary>
    private bool _inited;
    private string _jumpPrompt = "";
    private string _jumpErr = "";

    public ZdfPage()
    {
        InitializeComponent();
        KeepAlive = true;
        Loaded += async (_, _) => { await ActivateAsync(); StartFocusGuard(); };
        Unloaded += (_, _) => StopFocusGuard();
        // Re-activation on becoming visible is what restores focus when navigation returns to this
        // kept-alive page.
        IsVisibleChanged += (_, _) => { if (IsVisible) ActivateAsync(); };
    }

    // 首次加载数据并置焦；之后回到缓存页就复原焦点与读口，
    // 从帖子回来读口回到“刚才看的那一楼”，而不是板块顶端。
    private async Task ActivateAsync()
    {
        if (!_inited)
        {
            _inited = true;
            await LoadAsync();
            return;
        }
        int idx = _returnIndex;
        // The saved Tid is preferred over the saved index. If the list was rebuilt and that topic
        // moved from row 3 to row 5, focus goes to row 5.
        if (ZdfMem.ListSelectedTid > 0)
        {
            int hit = _items.FindIndex(i => i.Tid == ZdfMem.ListSelectedTid);
            if (hit >= 0) idx = hit;
        }
        // An empty list or a stale index falls back to row 0.
        if (idx < 0 || idx >= _items.Count) idx = 0;
        FocusIndex(idx);
    }

    // 防焦点漏到列表外；顶部菜单操作时暂停。
    private void StartFocusGuard()
    {
        StopFocusGuard();
        _guardTimer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(120) };
        _guardTimer.Tick += (_, _) => GuardTick();
        _guardTimer.Start();
    }
    private void StopFocusGuard() { if (_guardTimer != null) { _guardTimer.Stop(); _guardTimer = null; } }
    private void GuardTick()
    {
        // The timer stops itself once the page is hidden; the Loaded handler starts a new one.
        if (!IsVisible) { StopFocusGuard(); return; }
        if (MainWindow.TopMenuInteractionActive) return;
        if (Keyboard.FocusedElement is not DependencyObject f) return;
        // Rows, buttons and text boxes are allowed focus targets, so dialogs and the list itself
        // are left alone.
        if (f is ListBoxItem || f is System.Windows.Controls.Primitives.ButtonBase || f is TextBox) return;
        if (ZdfList.SelectedIndex >= 0 && ZdfList.SelectedIndex < _items.Count)
            FocusIndex(ZdfList.SelectedIndex);
    }

    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            await LoadCoreAsync();
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task LoadCoreAsync()
    {
        await LoadPage(1);
    }

    // 取第 page 页替换列表；focusIdx>=0 时读口跳到这一项。
    // 翻页由用户按「下一页」等条目发起（视障看“共几页”心里才有数，不会莫名掉多页）。
    private async Task LoadPage(int page, int focusIdx = -1)
    {
        if (_loadingMore) return;
        _loadingMore = true;
        try
        {
            var doc = await ApiClient.Call("zd_latest_replies",
                new { username = SessionState.GameName, page }, 15, true);
            // A reply without an "items" array is treated as not logged in and sends the user to
            // the login page.
            if (!doc.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                Nav.Go("zdf_login");
                return;
            }
            _page = page;
            // A missing totalpage counts as a single page.
            _totalpage = doc.TryGetProperty("totalpage", out var tp) ? tp.GetInt32() : 1;
            _hasMore = _page < _totalpage;
            var (jp, je) = UiKit.JumpText(doc);
            // Server-supplied jump texts are kept from earlier pages when a later reply omits
            // them.
            if (jp.Length > 0) _jumpPrompt = jp;
            if (je.Length > 0) _jumpErr = je;
            _items.Clear();
            foreach (var it in arr.EnumerateArray())
                _items.Add(BuildItem(it));
            // Counted before AppendPageRows runs, so the count covers topics only, not paging
            // rows.
            _topicCount = _items.Count;
            AppendPageRows(doc);
            ZdfList.ApplyRows(_items, "default");
            if (_items.Count > 0)
            {
                int fi = focusIdx >= 0 ? focusIdx : 0;
                // A requested focus index past the end of the new list falls back to the first
                // row.
                if (fi >= _items.Count) fi = 0;
                ZdfList.SelectedIndex = fi;
                FocusIndex(fi);
            }
        }
        catch (ApiException ex) when (ex.Message.Contains("登录"))
        {
            Nav.Go("zdf_login");
        }
        catch (ApiException ex)
        {
            MainWindow.ShowOverlay(new MsgControl(ex.Message.Length > 0
                            ? ex.Message
                            : "加载失败，请重试"));
        }
        catch (Exception)
        {
            MainWindow.ShowOverlay(new MsgControl("加载失败，请重试"));
        }
        finally
        {
            _loadingMore = false;
        }
    }

    // 列表末尾的分页行：服务端给了行定义就照用；
    // 否则自己补“下一页 N”“上一页 N”“到尾页 N”、页数跳转和“本页共 N 条”。
    private void AppendPageRows(JsonElement data)
    {
        var defs = UiKit.Rows(data);
        // If the server defines its own rows, they replace all locally built paging rows. A row
        // with an empty kind becomes "info".
        if (defs.Count > 0)
        {
            foreach (var r in defs)
                _items.Add(new Item { Name = r.Text, Kind = r.Kind.Length > 0 ? r.Kind : "info" });
            return;
        }
        // On page 2 of 5 this adds "下一页 3", "上一页 1", "到尾页 5", the jump row and the count row. On
        // page 1 of 1 only the count row is added.
        if (_page < _totalpage)
            _items.Add(new Item { Name = "下一页 " + (_page + 1), Kind = "next" });
        if (_page > 1)
            _items.Add(new Item { Name = "上一页 " + (_page - 1), Kind = "prev" });
        if (_page < _totalpage)
            _items.Add(new Item { Name = "到尾页 " + _totalpage, Kind = "last" });
        if (_totalpage > 1)
            _items.Add(new Item { Name = $"页数跳转 当前第{_page}页 共{_totalpage}页", Kind = "jump" });
        _items.Add(new Item { Name = $"显示本页 共({_topicCount})条。", Kind = "info" });
    }
    private async Task GoPage(int page)
    {
        // Clamps the target to 1.._totalpage, so page 0 becomes 1. Asking for the current page
        // does nothing.
        if (page < 1) page = 1;
        if (page > _totalpage) page = _totalpage;
        if (page == _page) return;
        await LoadPage(page);
    }
    private void DoJump()
    {
        // Captured before the dialog opens so focus can return to the jump row when the dialog
        // closes.
        int idx = ZdfList.SelectedIndex;
        var dlg = new ReplyInputControl(
            _jumpPrompt.Length > 0 ? _jumpPrompt : $"跳转到第几页（1-{_totalpage}）：", true, null);
        dlg.Submitted += raw =>
        {
            // Only an integer from 1 to _totalpage navigates. Anything else shows the error
            // message, and focus returns to the selected row.
            if (int.TryParse((raw ?? "").Trim(), out var n) && n >= 1 && n <= _totalpage)
            {
                _ = GoPage(n);
                return;
            }
            var dlg2 = new MsgControl(_jumpErr.Length > 0 ? _jumpErr : $"页码要填 1 到 {_totalpage} 之间的数字。");
            dlg2.Closed += () => FocusIndex(ZdfList.SelectedIndex >= 0 ? ZdfList.SelectedIndex : 0);
            MainWindow.ShowOverlay(dlg2, false);
        };
        dlg.Closed += () => FocusIndex(idx >= 0 ? idx : 0);
        MainWindow.ShowOverlay(dlg, false);
    }

    private static Item BuildItem(JsonElement it)
    {
        // 服务端给了 text + detail 就直接用；否则用各字段自己拼。
        string text = Str(it, "text"), detail = Str(it, "detail");
        // Server text is used only when both text and detail are non-empty. Otherwise the row is
        // assembled from the individual fields.
        if (text.Length > 0 && detail.Length > 0)
            return new Item { Name = text, Detail = detail, Tid = IntOr(it, "tid") };
        string subject = Str(it, "subject_substr");
        if (subject.Length == 0) subject = Str(it, "subject");
        string user = Str(it, "username");
        string time = Str(it, "dateline_fmt");
        int views = IntOr(it, "views");
        // Read as a number. If posts_fmt is a string, IntOr returns 0.
        int posts = IntOr(it, "posts_fmt");
        string fname = Str(it, "forumname");
        string lastUser = Str(it, "lastusername");
        string lastPost = Str(it, "lastpost_fmt");
        var detail2 = $"{user} 发表于 {time}。";
        detail2 += $"\n浏览 {CnText.Num(views)}，回复 {CnText.Num(posts)}。";
        if (fname.Length > 0) detail2 += "\n所属板块：" + fname + "。";
        if (lastUser.Length > 0 && lastPost.Length > 0)
            detail2 += "\n最后由：" + lastUser + "，回复于 " + lastPost;
        return new Item { Name = subject, Detail = detail2, Tid = IntOr(it, "tid") };
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (UiKit.TryHotkey("zdf", e, null)) return;
        // While Alt is held, WPF reports the letter in SystemKey with Key set to System, so both
        // are checked.
        if ((e.Key == Key.Z || e.SystemKey == Key.Z) && ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt))
        {
            e.Handled = true;
            Nav.Go("zdf_newthread");
        }
        else if (e.Key == Key.Tab) { e.Handled = true; }
        else if (e.Key == Key.Enter)
        {
            // Enter is marked handled for every item row. Info rows and topics without a Tid do
            // nothing.
            if (ZdfList.SelectedItem is Item it)
            {
                e.Handled = true;
                if (it.Kind == "next") { _ = GoPage(_page + 1); return; }
                if (it.Kind == "prev") { _ = GoPage(_page - 1); return; }
                if (it.Kind == "last") { _ = GoPage(_totalpage); return; }
                if (it.Kind == "jump") { DoJump(); return; }
                if (it.Kind == "post" && it.Tid > 0)
                {
                    // Both the index and the Tid are saved before navigating, so ActivateAsync can
                    // restore this row on return.
                    _returnIndex = ZdfList.SelectedIndex;
                    ZdfMem.ListSelectedTid = it.Tid;
                    Nav.Go("zdf_post?tid=" + it.Tid);
                }
            }
        }
        else if (e.Key == Key.Back)
        {
            e.Handled = true;
            Nav.GoBack();
        }
    }

    private void FocusIndex(int index)
    {
        ListFocus.Item(ZdfList, index);
    }

    /// <summary>
    /// A missing property or one of the wrong type yields "".
    /// </summary>
    private static string Str(JsonElement el, string p) =>
        el.TryGetProperty(p, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "";
    /// <summary>
    /// A missing or non-numeric property yields 0. GetInt32 throws if the number is not a whole
    /// number that fits in an int.
    /// </summary>
    private static int IntOr(JsonElement el, string p) =>
        el.TryGetProperty(p, out var x) && x.ValueKind == JsonValueKind.Number ? x.GetInt32() : 0;
}
