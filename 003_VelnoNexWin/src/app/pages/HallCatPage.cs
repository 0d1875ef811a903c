/*
 * Shows one section of the game hall as a list. On load it asks the server's games call for rows
 * of its category, turns each row into an Entry and hands the list to ApplyRows. Enter on a row
 * with an action stores its index in _returnIndex and runs the action. KeepAlive keeps this page
 * instance, so the reload on the next Loaded focuses that row again. Backspace goes back, and Tab
 * is swallowed.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>游戏大厅的一个分区：按 category 向服务端 games 取这一区的游戏行，Enter 进入，退格回大厅。</summary>
public sealed class HallCatPage : Page, IFocusablePage
{
    public sealed class Entry
    {
        public string Name { get; set; } = "";
        public string Act { get; set; } = "";
        public string Params { get; set; } = "";
        public override string ToString() => Name;
    }

    private readonly string _category;
    private readonly ListBox _list = new();
    /// <summary>
    /// -1 means there is no row to return to; Enter sets it and the next load uses it once.
    /// </summary>
    private int _returnIndex = -1;

    public HallCatPage(string category, string name)
    {
        _category = category;
        Title = name.Length > 0 ? name : "游戏大厅";
        AutomationProperties.SetName(_list, Title);
        Content = _list;
        KeepAlive = true;
        PreviewKeyDown += OnPreviewKeyDown;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var newItems = new List<Entry>();
        try
        {
            var resp = await ApiClient.Call("games", new { category = _category });
            foreach (var r in UiKit.RowsLoose(resp))
                newItems.Add(new Entry { Name = r.Text, Act = r.Act, Params = r.Params });
        }
        catch (Exception ex) { newItems.Add(new Entry { Name = "连接服务器失败：" + ex.Message }); }

        // Error and placeholder rows have an empty Act, so Enter ignores them.
        if (newItems.Count == 0) newItems.Add(new Entry { Name = "暂无内容" });
        _list.ApplyRows(newItems);
        int target = _returnIndex >= 0 && _returnIndex < newItems.Count ? _returnIndex : 0;
        _returnIndex = -1;
        ListFocus.Item(_list, target);
    }

    public void FocusInitial() => ListFocus.Item(_list, Math.Max(0, _list.SelectedIndex));

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab) { e.Handled = true; return; }
        if (e.Key == Key.Enter)
        {
            if (_list.SelectedItem is not Entry item || item.Act.Length == 0)
                return;                                  // 占位行：不处理
            e.Handled = true;
            _returnIndex = _list.SelectedIndex;          // 返回时焦点回到刚才的游戏
            UiKit.GoOrRun(item.Act, item.Params, MainWindow.Announce);
        }
        else if (e.Key == Key.Back) { e.Handled = true; Nav.GoBack(); }
    }
}
