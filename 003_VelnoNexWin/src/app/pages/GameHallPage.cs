/*
 * Lists game categories from the "games" call and, on Enter, navigates to the chosen category with
 * its key and escaped name. KeepAlive keeps this page instance when leaving it, so the
 * _returnIndex set before navigating is still there when Loaded fires again and LoadAsync
 * re-selects that row.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class GameHallPage : Page
{
    public sealed class Entry
    {
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public override string ToString() => Name;
    }

    private readonly List<Entry> _items = new();
    private int _returnIndex = -1;
    public GameHallPage() { InitializeComponent(); KeepAlive = true; Loaded += async (_, _) => await LoadAsync(); }

    private async Task LoadAsync()
    {
        var newItems = new List<Entry>();
        try
        {
            var catResp = await ApiClient.Call("games");
            if (catResp.TryGetProperty("categories", out var cats) && cats.ValueKind == JsonValueKind.Array)
                foreach (var c in cats.EnumerateArray())
                {
                    string key = Str(c, "key");
                    string name = Str(c, "name");
                    newItems.Add(new Entry { Name = name, Category = key });
                }
        }
        catch (Exception ex) { newItems.Add(new Entry { Name = "连接服务器失败：" + ex.Message }); }

        // An empty category list shows one placeholder row, which also has no Category.
        if (newItems.Count == 0) newItems.Add(new Entry { Name = "暂无内容" });
        _items.Clear();
        _items.AddRange(newItems);
        HallList.ApplyRows(newItems);
        if (_items.Count > 0)
        {
            // The remembered row is used once and only when it still exists after reloading;
            // otherwise the first row is selected.
            int target = _returnIndex >= 0 && _returnIndex < _items.Count ? _returnIndex : 0;
            _returnIndex = -1;
            HallList.SelectedIndex = target;
            FocusIndex(target);
        }
    }

    private void FocusIndex(int index) => ListFocus.Item(HallList, index);

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab) { e.Handled = true; return; }
        if (e.Key == Key.Enter)
        {
            if (HallList.SelectedItem is not Entry item || item.Category.Length == 0)
                return;                                  // 占位行：不处理
            e.Handled = true;
            _returnIndex = HallList.SelectedIndex;       // 返回时焦点回到刚才的分区
            // The route carries the category key for the next page and the display name,
            // URL-escaped for use as a query value.
            Nav.Go("hall_cat?category=" + item.Category + "&name=" + Uri.EscapeDataString(item.Name));
        }
        else if (e.Key == Key.Back) { e.Handled = true; Nav.GoBack(); }
    }

    private static string Str(JsonElement el, string p) => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
