/*
 * Shows the activity hub as a list loaded from the server for the current game name and opens the
 * chosen entry. The page is kept alive across navigation, so each time Loaded fires the list is
 * reloaded and the entry opened last is reselected via _returnIndex. Enter prefers an entry's
 * route and otherwise opens the activity list filtered by its category key; Backspace goes back
 * and Tab is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class ActivityHubPage : Page
{
    public sealed class Entry
    {
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string Route { get; set; } = "";
        public override string ToString() => Name;
    }

    private readonly List<Entry> _items = new();
    /// <summary>
    /// Index of the entry last opened, or -1 for none; consumed and reset by the next load.
    /// </summary>
    private int _returnIndex = -1;

    public ActivityHubPage()
    {
        InitializeComponent();
        // Keeps this instance across navigation so _returnIndex survives the trip to a child page
        // and back.
        KeepAlive = true;
        Loaded += async (_, __) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var loaded = new List<Entry>();
        try
        {
            var resp = await ApiClient.Call("activity_hub",
                new { user = SessionState.GameName }, 15, true);
            // 单一 items 清单。
            if (resp.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in items.EnumerateArray())
                    loaded.Add(new Entry
                    {
                        Name = Str(el, "text"),
                        Category = Str(el, "key"),
                        Route = Str(el, "route")
                    });
            }
            // 旧格式：categories 清单。
            else if (resp.TryGetProperty("categories", out var cats) && cats.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in cats.EnumerateArray())
                    loaded.Add(new Entry { Name = Str(el, "name"), Category = Str(el, "key"), Route = Str(el, "route") });
            }
        }
        catch (Exception ex)
        {
            loaded.Add(new Entry { Name = "连接服务器失败：" + ex.Message });
        }
        // Placeholder and error entries have neither route nor category, so Enter ignores them.
        if (loaded.Count == 0) loaded.Add(new Entry { Name = "暂无内容" });

        _items.Clear();
        _items.AddRange(loaded);
        HubList.ApplyRows(loaded);
        if (_items.Count > 0)
        {
            // Falls back to the first entry when no index is saved or the reloaded list is
            // shorter: a saved 3 with five entries selects 3, with two entries selects 0.
            var index = _returnIndex >= 0 && _returnIndex < _items.Count ? _returnIndex : 0;
            _returnIndex = -1;
            HubList.SelectedIndex = index;
            FocusIndex(index);
        }
    }

    private void FocusIndex(int index)
    {
        ListFocus.Item(HubList, index);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab)
        {
            // Swallow: Tab must not move focus out of the list.
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Return)
        {
            // A route wins over a category when both are set; the index is saved before navigating
            // so the return trip restores it.
            if (HubList.SelectedItem is Entry it && it.Route.Length > 0)
            {
                e.Handled = true;
                _returnIndex = HubList.SelectedIndex;
                Nav.Go(it.Route);
            }
            else if (HubList.SelectedItem is Entry cat && cat.Category.Length > 0)
            {
                e.Handled = true;
                _returnIndex = HubList.SelectedIndex;
                Nav.Go("activity_list?category=" + cat.Category);
            }
        }
        else if (e.Key == Key.Back)
        {
            e.Handled = true;
            Nav.GoBack();
        }
    }

    private static string Str(JsonElement el, string p) =>
        el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Returns the named property as Int32 when it is a JSON number, otherwise 0.
    /// </summary>
    private static int IntOr(JsonElement el, string p) =>
        el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
}
