/*
 * Shows a chat conversation as a list of server-supplied rows above a text box. LoadAsync fetches
 * chat_rows for the spec string, rebuilds the list, and selects the last row. SendAsync posts the
 * trimmed text with chat_send, clears the box on success, and reloads. Keys are handled in preview
 * at page level: Tab swaps focus between box and list, F5 reloads, and Enter either sends or runs
 * the selected row's act depending on where focus is.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>聊天页：上面是消息列表，下面是输入框。消息行由服务端 chat_rows 按 spec 下发，
/// 输入框里回车走 chat_send 发出去再刷新；Tab 在输入框和列表之间切换，F5 刷新，列表里退格返回。
/// 这一页显示时主窗口收起顶部菜单。</summary>
public sealed class ChatPage : Page, IFocusablePage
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

    private readonly string _spec;
    private readonly ListBox _list = new();
    private readonly TextBox _box = new();

    public ChatPage(string spec)
    {
        _spec = spec;
        Title = "聊天";
        AutomationProperties.SetName(_list, "聊天消息");
        AutomationProperties.SetName(_box, "输入消息，回车发送");
        var root = new DockPanel();
        // The box is added first and docked at the bottom, so the list, as the last child, fills
        // the remaining space.
        DockPanel.SetDock(_box, Dock.Bottom);
        root.Children.Add(_box);
        root.Children.Add(_list);
        Content = root;
        PreviewKeyDown += OnPreviewKeyDown;
        // Focus moves only after the first load has finished.
        Loaded += async (_, _) => { await LoadAsync(); FocusInitial(); };
    }

    private async Task LoadAsync()
    {
        var rows = new List<Item>();
        try
        {
            var data = await ApiClient.Call("chat_rows", new { spec = _spec });
            var title = UiKit.Str(data, "title");
            if (title.Length > 0) Title = title;
            foreach (var r in UiKit.RowsLoose(data))
                rows.Add(new Item { Name = r.Text, Act = r.Act, Params = r.Params });
        }
        catch (ApiException ex) { rows.Add(new Item { Name = "加载失败：" + ex.Message }); }
        // A placeholder row keeps the list non-empty; it has no act, so Enter on it does nothing.
        if (rows.Count == 0) rows.Add(new Item { Name = "还没有消息" });
        // Rows always holds at least one item here, so the last index selected below is always
        // valid.
        _list.ApplyRows(rows);
        // 最新的消息在最下面
        _list.SelectedIndex = rows.Count - 1;
        _list.ScrollIntoView(_list.SelectedItem);
    }

    private async Task SendAsync()
    {
        var text = _box.Text.Trim();
        if (text.Length == 0) return;
        try
        {
            await ApiClient.Call("chat_send", new { spec = _spec, text });
            // The box is cleared only after a successful send, so a failed send keeps the text for
            // another try.
            _box.Clear();
        }
        catch (ApiException ex) { MainWindow.Announce("发送失败：" + ex.Message); return; }
        // Reached only after a successful send.
        await LoadAsync();
    }

    public void FocusInitial() => _box.Focus();

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            // From the box, Tab goes to the selected row, or to the first row when nothing is
            // selected.
            if (_box.IsKeyboardFocusWithin) ListFocus.Item(_list, Math.Max(0, _list.SelectedIndex));
            else _box.Focus();
            return;
        }
        if (e.Key == Key.F5) { e.Handled = true; _ = LoadAsync(); return; }
        // 输入框聚焦时：回车发送，其余按键让 TextBox 自己处理。
        if (_box.IsKeyboardFocusWithin)
        {
            // All other keys, including Backspace, stay with the text box.
            if (e.Key == Key.Enter) { e.Handled = true; _ = SendAsync(); }
            return;
        }
        // Backspace navigates back only when focus is outside the text box.
        if (e.Key == Key.Back) { e.Handled = true; Nav.GoBack(); }
        else if (e.Key == Key.Enter && _list.SelectedItem is Item it && it.Act.Length > 0)
        {
            e.Handled = true;
            UiKit.GoOrRun(it.Act, it.Params, MainWindow.Announce);
        }
    }
}
