/*
 * Runs one query call and lists its items, with an optional keyword box above the list. The
 * nosearch value decides whether the box exists. On Loaded, the page either focuses the empty box
 * or loads results. Enter in the box stores the trimmed text in _q and reloads. LoadAsync merges
 * the route's extra arguments with q, renders the reply in place and focuses the row remembered in
 * _returnIndex.
 */
using System.Text.Json;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>查询结果页：调用查询功能的接口（action，带上路由给的 extra 参数），把返回的 items 列出来。
/// 要关键词的查询先在搜索框输入再回车（nosearch=1 时直接出结果），Ctrl+F 回到搜索框。
/// Enter 打开选中项：有动作执行动作，只有网址的进详情页；退格返回。</summary>
public sealed class QueryResultPage : Page, IFocusablePage
{
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Act { get; set; } = "";
        public string Params { get; set; } = "";
        public string Url { get; set; } = "";
        public override string ToString() => Name;
    }

    private readonly string _action;
    private readonly string _extra;
    private readonly bool _search;
    private readonly TextBox _box = new();
    private readonly ListBox _list = new();
    /// <summary>
    /// Empty until the first search; while it is empty, Loaded only focuses the box and does not
    /// call the server.
    /// </summary>
    private string _q = "";
    // 从详情页退格返回时，恢复之前的选择位置
    private int _returnIndex = -1;

    public QueryResultPage(string action, string name, string extra, string nosearch)
    {
        _action = action;
        _extra = extra;
        _search = nosearch != "1";
        Title = name.Length > 0 ? name : "查询结果";
        AutomationProperties.SetName(_box, Title + "，输入关键词后按回车");
        AutomationProperties.SetName(_list, Title);
        var root = new DockPanel();
        DockPanel.SetDock(_box, Dock.Top);
        if (_search) root.Children.Add(_box);
        root.Children.Add(_list);
        Content = root;
        KeepAlive = true;
        PreviewKeyDown += OnPreviewKeyDown;
        Loaded += async (_, _) =>
        {
            if (_search && _q.Length == 0) FocusInitial();
            else await LoadAsync();
        };
    }

    private async Task LoadAsync()
    {
        try
        {
            // If ArgsOf gives no Dictionary<string, object>, an empty one is used, so the call
            // still carries q.
            var prms = UiKit.ArgsOf(_extra) as Dictionary<string, object> ?? new();
            if (_search) prms["q"] = _q;
            RenderItemsInPlace(await ApiClient.Call(_action, prms));
        }
        catch (Exception ex) { _list.ApplyRows(new List<Item> { new() { Name = "查询失败：" + ex.Message } }); }
        // The index is clamped against the rendered rows: returning to index 5 when the new result
        // has 3 rows focuses row 0.
        int target = _returnIndex >= 0 && _returnIndex < _list.Items.Count ? _returnIndex : 0;
        _returnIndex = -1;
        ListFocus.Item(_list, target);
    }

    /// <summary>按返回数据里的 items 原地刷新列表：稳定更新复用已有的行，不翻页、不抢焦点。</summary>
    public void RenderItemsInPlace(JsonElement data)
    {
        var rows = new List<Item>();
        foreach (var r in UiKit.RowsLoose(data))
            rows.Add(new Item { Name = r.Text, Act = r.Act, Params = r.Params, Url = r.Url });
        // The placeholder has no Act or Url, so Enter on it does nothing.
        if (rows.Count == 0) rows.Add(new Item { Name = _q.Length > 0 ? "没有查到：" + _q : "暂无结果" });
        _list.ApplyRows(rows);
    }

    public void FocusInitial()
    {
        if (_search && _q.Length == 0) _box.Focus();
        else ListFocus.Item(_list, Math.Max(0, _list.SelectedIndex));
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // 搜索框聚焦时：回车搜索，其余按键让 TextBox 自己处理。
        if (_box.IsKeyboardFocusWithin)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            _q = _box.Text.Trim();
            // Not awaited: LoadAsync catches call failures itself and shows them as a row.
            _ = LoadAsync();
            return;
        }
        if (e.Key == Key.Tab) { e.Handled = true; return; }
        if (_search && e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            e.Handled = true;
            _box.Focus();
            _box.SelectAll();
            return;
        }
        if (e.Key == Key.Back) { e.Handled = true; Nav.GoBack(); return; }
        // Any other key, or Enter with no selected Item, is left unhandled.
        if (e.Key != Key.Enter || _list.SelectedItem is not Item it) return;
        // Checked in order: a nested query_result opens with GoForce and any other action runs. A
        // row with only a URL opens the detail page, with its URL and name escaped so & or ?
        // cannot split the route's query string.
        e.Handled = true;
        _returnIndex = _list.SelectedIndex;
        if (it.Act.StartsWith("query_result?")) Nav.GoForce(it.Act);   // 结果里再开一层结果：同类页也要压进去（同 QueryPage 的嵌套分类）
        else if (it.Act.Length > 0) UiKit.GoOrRun(it.Act, it.Params, MainWindow.Announce);
        else if (it.Url.Length > 0)
            Nav.Go("query_detail?url=" + Uri.EscapeDataString(it.Url) + "&title=" + Uri.EscapeDataString(it.Name));
    }
}
