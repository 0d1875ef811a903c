/*
 * Fetches update rows from the API using the running version, shows them in a list and runs a
 * row's action when Enter is pressed. Each time the page raises Loaded, LoadAsync builds a fresh
 * row list. It falls back to a single message row when the call fails or returns nothing, then
 * replaces _items, hands the rows to UpdateList and focuses the first row. OnPreviewKeyDown
 * handles keys: it blocks Tab, goes back on Backspace and forwards action rows to UiKit.RunAct.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>
/// 版本更新。行来自 API 的 rows，带 act 的行按 Enter 交给 UiKit.RunAct 执行。
/// </summary>
public partial class UpdatePage : Page
{
    /// <summary>
    /// Row model; ToString returns Name, so a list that shows items by their text displays the row
    /// text.
    /// </summary>
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Act { get; set; } = "";
        public string Params { get; set; } = "";
        public override string ToString() => Name;
    }

    private readonly List<Item> _items = new();

    public UpdatePage()
    {
        InitializeComponent();
        // Runs on every Loaded, so coming back to the page refetches and rebuilds the rows.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        // Rows are collected here first, so _items is replaced only after the call has finished or
        // failed; exception types other than ApiException are not caught.
        var built = new List<Item>();
        try
        {
            var data = await ApiClient.Call(
                "update_info", new { current = AppInfo.Version }, timeoutSeconds: 15);
            foreach (var r in UiKit.RowsLoose(data))
                built.Add(new Item { Name = r.Text, Act = r.Act, Params = r.Params });
        }
        catch (ApiException ex)
        {
            // The error row has an empty Act, so pressing Enter on it does nothing.
            built.Add(new Item { Name = "查询失败：" + ex.Message });
        }
        // Ensures at least one row, so the list is never left empty.
        if (built.Count == 0)
            built.Add(new Item { Name = "暂时查不到版本信息" });
        _items.Clear();
        _items.AddRange(built);
        UpdateList.ApplyRows(built);
        FocusFirst();
    }

    private void FocusFirst()
    {
        if (_items.Count == 0) return;
        // Selecting row 0 does not move keyboard focus, and its container may not exist yet;
        // failures here are ignored.
        try
        {
            UpdateList.SelectedIndex = 0;
            UpdateList.UpdateLayout();
        }
        catch { }
        // At ApplicationIdle it polls up to 20 times, 30 ms apart (about 600 ms at most), for the
        // container of row 0 and focuses it, giving up silently if none appears.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            for (var i = 0; i < 20; i++)
            {
                if (UpdateList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem item)
                {
                    item.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab is swallowed so focus stays in the list; Backspace navigates back.
        if (e.Key == Key.Tab) { e.Handled = true; return; }
        if (e.Key == Key.Back) { e.Handled = true; Nav.GoBack(); return; }
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Only rows with a non-empty Act run; the task from RunAct is discarded, not awaited.
            if (UpdateList.SelectedItem is Item it && it.Act.Length > 0)
                _ = UiKit.RunAct(it.Act, it.Params, MainWindow.Announce);
            // 普通行：不响应 Enter。
        }
    }

    private static string GetStr(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
}
