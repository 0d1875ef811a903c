/*
 * Shows a list of choices that the server supplies for a given key, and runs the one the user
 * picks. LoadAsync calls "activity_choice" with the game name and key. It fills _items with an
 * optional title row, then one Item per returned row, or a single error row if the call throws,
 * and then selects and focuses the first row. Enter on a row that can act either goes back or
 * hands the Item to RunAsync. RunAsync may speak a start phrase and wait out a sound, then sends
 * the row's action with its parameters, speaks the reply and returns to the previous page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json;

namespace VelnoNex.Win;

public partial class ChoicePage : Page
{
    /// <summary>
    /// One list row; a row acts on Enter only if Kind is non-empty and not "none". ToString returns
    /// Label, which is the text the list shows.
    /// </summary>
    public sealed class Item
    {
        public string Label { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Act { get; set; } = "";   // 选中后要运行的动作
        public string Params { get; set; } = ""; // 选中后要发给服务器的参数（JSON）
        public override string ToString() => Label;
    }

    private readonly List<Item> _items = new();
    private readonly string _key;

    public ChoicePage(string key)
    {
        InitializeComponent();
        _key = key;
        // LoadAsync clears _items first, so each Loaded event rebuilds the rows instead of
        // appending to them.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _items.Clear();
        try
        {
            // 标题与选项都由服务器的 activity_choice 下发。
            var call = await ApiClient.Call("activity_choice", new { game = SessionState.GameName, key = _key });
            string title = UiKit.Str(call, "title");
            // The title becomes a "none" row, so it is listed and spoken first but does nothing on
            // Enter.
            if (title.Length > 0) _items.Add(new Item { Label = title, Kind = "none" });
            if (call.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                foreach (var r in rows.EnumerateArray())
                {
                    _items.Add(new Item
                    {
                        Label = UiKit.Str(r, "text"),
                        Kind = UiKit.Str(r, "kind"),
                        Act = UiKit.Str(r, "act"),
                        Params = r.TryGetProperty("params", out var pr) && pr.ValueKind == JsonValueKind.Object ? pr.GetRawText() : ""
                    });
                }
        }
        catch (Exception ex)
        {
            // Any exception, not just an API error, leaves one "none" row holding the message.
            _items.Add(new Item { Label = "连接服务器失败：" + ex.Message, Kind = "none" });
        }
        ChoiceList.ApplyRows(_items);        // 单选选项，焦点跟光标
        // When a title exists, the first row, and so the first one focused, is the title.
        if (_items.Count > 0) { ChoiceList.SelectedIndex = 0; FocusIndex(0); }
    }

    // 强制把焦点落到指定选项，读屏随即朗读。
    private void FocusIndex(int index)
    {
        if (index < 0 || index >= _items.Count) return;
        try { ChoiceList.UpdateLayout(); } catch { }
        // Runs at ApplicationIdle so the list containers can be generated first. It then tries up
        // to 20 times, 30 ms apart, which is about 600 ms at most, and gives up silently if no
        // container appears.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                if (ChoiceList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem lbi)
                {
                    lbi.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab) { e.Handled = true; return; }   // 吞掉 Tab，焦点留在列表里
        // Rows whose Kind is empty or "none" fall through, so Enter on them is not marked handled.
        if (e.Key == Key.Enter && ChoiceList.SelectedItem is Item c && c.Kind.Length > 0 && c.Kind != "none")
        {
            e.Handled = true;
            if (c.Kind == "back") Nav.GoBack();        // back 类选项直接回上一页
            else RunAsync(c);
        }
        else if (e.Key == Key.Back) { e.Handled = true; Nav.GoBack(); }
    }

    private async Task RunAsync(Item c)
    {
        try
        {
            // 猜数字、猜大小、猜拳先报开始，再播思考音。
            string announce = c.Kind switch { "num" => "猜数字开始", "double" => "猜大小开始", "rps" => "猜拳开始", _ => "" };
            if (announce.Length > 0)
            {
                await MainWindow.AnnounceAsync(announce);
                // Waits for the duration the sound call returns. A value of zero or less means no
                // wait.
                int thinkMs = Sound.PlaySfxMs("eff_think");       // 播完了再请求，不压住这句话
                if (thinkMs > 0) await Task.Delay(thinkMs);
            }
            // 按服务器下发的动作与参数发出请求。
            var call = await ApiClient.Call(c.Act, UiKit.ArgsOf(c.Params) ?? new { game = SessionState.GameName });
            string tts = ApiClient.PageTtsText(c.Act, call, ApiClient.LastMsg);
            if (tts.Length > 0) await MainWindow.AnnounceAsync(tts);
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught here; its message is spoken in place of a result.
            await MainWindow.AnnounceAsync(ex.Message);
        }
        // Goes back after a spoken result and after a caught ApiException alike.
        Nav.GoBack();
    }
}
