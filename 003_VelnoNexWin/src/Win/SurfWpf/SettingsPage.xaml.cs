/*
 * Settings page. Each time it is loaded, it asks the server for the "settings" menu, shows the
 * rows in SettingsList, and selects and focuses the first row. Enter runs the selected row's
 * route, Backspace goes back, and Tab is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class SettingsPage : Page
{
    private readonly List<MenuEntry> _items = new();

    public sealed class MenuEntry
    {
        public string Name { get; set; } = "";
        public string Route { get; set; } = "";
        public string Params { get; set; } = "";
        public override string ToString() => Name;
    }

    public SettingsPage()
    {
        InitializeComponent();
        // Runs on every Loaded event, so returning to the page fetches the menu again.
        Loaded += async (_, _) => await LoadMenuAsync();
    }

    private async Task LoadMenuAsync()
    {
        var next = new List<MenuEntry>();
        try
        {
            foreach (var r in UiKit.RowsLoose(await ApiClient.Call("menu", new { list = "settings" })))
                next.Add(new MenuEntry { Name = r.Text, Route = r.Act, Params = r.Params });
        }
        catch (Exception ex)
        {
            // The error text is shown as a single row with an empty Route, so Enter does nothing
            // on it.
            next.Add(new MenuEntry { Name = "连接服务器失败：" + ex.Message });
        }
        if (next.Count == 0)
            next.Add(new MenuEntry { Name = "暂无内容" });

        _items.Clear();
        _items.AddRange(next);
        SettingsList.ApplyRows(next);
        // next always has at least one row at this point, so this branch always runs.
        if (_items.Count > 0)
        {
            SettingsList.SelectedIndex = 0;
            FocusFirstItem();
        }
    }

    private void FocusFirstItem()
    {
        if (_items.Count == 0) return;
        // The container for row 0 may not be generated yet. In that case the layout is forced and
        // focus is retried once at ApplicationIdle priority.
        if (SettingsList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem first)
        {
            first.Focus();
            return;
        }

        try { SettingsList.UpdateLayout(); } catch { }
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (SettingsList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem item)
                item.Focus();
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab)
        {
            // Marking Tab as handled keeps keyboard focus inside the list.
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // Rows without a Route, such as placeholder or error rows, leave Enter unhandled.
            if (SettingsList.SelectedItem is MenuEntry entry && entry.Route.Length > 0)
            {
                e.Handled = true;
                UiKit.GoOrRun(entry.Route, entry.Params);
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
}
