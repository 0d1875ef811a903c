/*
 * Lists exchange rows fetched from the server for the current game and runs a row's act when Enter
 * is pressed. A load happens on Loaded and whenever the page becomes visible again, and _loading
 * drops a request that overlaps one already pending. After each load, focus goes to the first row.
 * Tab is swallowed and Backspace navigates back.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>兑换页：按服务器 exchange_rows 返回的 { text, act, params } 行渲染，
/// 上下键导航，Enter 执行行上的动作，退格返回。</summary>
public sealed class ExchangePage : Page, IFocusablePage
{
    /// <summary>
    /// Row model; ToString returns Name, so the list displays and reads out the row text.
    /// </summary>
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Act { get; set; } = "";
        public string Params { get; set; } = "";
        public override string ToString() => Name;
    }

    private readonly ListBox _list = new();
    /// <summary>
    /// True while a request is pending; when Loaded and the visibility change fire together, the
    /// second call returns at once.
    /// </summary>
    private bool _loading;

    public ExchangePage()
    {
        Title = "兑换";
        AutomationProperties.SetName(_list, Title);
        Content = _list;
        PreviewKeyDown += OnPreviewKeyDown;
        // 页面切走后不会被销毁：每次重新变可见时重新加载。
        Loaded += async (_, _) => await LoadAsync();
        // Only the change to visible triggers a load; hiding the page does nothing.
        IsVisibleChanged += (_, _) => { if (IsVisible) _ = LoadAsync(); };
    }

    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            var target = new List<Item>();
            try
            {
                var data = await ApiClient.Call("exchange_rows", new { game = SessionState.GameName });
                foreach (var r in UiKit.RowsLoose(data))
                    target.Add(new Item { Name = r.Text, Act = r.Act, Params = r.Params });
            }
            catch (ApiException ex) { target.Add(new Item { Name = "查询失败：" + ex.Message }); }
            // A placeholder row without an act, so Enter on it is ignored.
            if (target.Count == 0) target.Add(new Item { Name = "暂时没有可兑换的项目" });
            _list.ApplyRows(target);        // 稳定更新：复用已有的行
            // Focus returns to the first row on every load, dropping any earlier selection.
            ListFocus.Item(_list, 0);
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Keeps the current selection, or the first row if none is selected.
    /// </summary>
    public void FocusInitial() => ListFocus.Item(_list, Math.Max(0, _list.SelectedIndex));

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab) { e.Handled = true; return; }  // 吞掉 Tab，焦点留在列表里
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // 只读信息行的 act 为空，不做任何事。
            if (_list.SelectedItem is Item it && it.Act.Length > 0)
                UiKit.GoOrRun(it.Act, it.Params, MainWindow.Announce);
        }
        else if (e.Key == Key.Back) { e.Handled = true; Nav.GoBack(); }
    }
}
