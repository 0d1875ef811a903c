/*
 * Page that lists the ledger rows for the current game, fetched from the API when the page loads.
 * Tab does nothing on this page and Backspace navigates back. The loaded rows are kept in _items
 * and shown through LedgerList.ApplyRows, and then the first row is selected and focused.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using VelnoNex.Win;

namespace VelnoNex.Win;

public partial class LedgerPage : System.Windows.Controls.Page
{
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public override string ToString() => Name;
    }

    /// <summary>
    /// Holds the same rows as LedgerList, and FocusIndex checks its bounds against this list.
    /// </summary>
    private readonly List<Item> _items = new();

    public LedgerPage()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var target = new List<Item>();
        try
        {
            var payload = await ApiClient.Call("ledger_rows", new { game = SessionState.GameName }, 15, true);
            // Rows are read loosely from the payload. If none are found, a top-level "text" string
            // is shown as the only row.
            foreach (var r in UiKit.RowsLoose(payload))
                target.Add(new Item { Name = r.Text });
            if (target.Count == 0 && payload.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                target.Add(new Item { Name = text.GetString() ?? "" });
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught; its message becomes a row so the failure is visible in
            // the list.
            target.Add(new Item { Name = "查询失败：" + ex.Message });
        }
        // A placeholder row is added when nothing came back, so _items is never empty after
        // loading and row 0 always receives focus.
        if (target.Count == 0) target.Add(new Item { Name = "还没有流水" });
        _items.Clear();
        _items.AddRange(target);
        LedgerList.ApplyRows(target, "default");
        if (_items.Count > 0)
        {
            LedgerList.SelectedIndex = 0;
            FocusIndex(0);
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marking Tab handled stops WPF's default focus traversal.
        if (e.Key == Key.Tab) { e.Handled = true; return; }
        if (e.Key == Key.Back) { e.Handled = true; Nav.GoBack(); }
    }

    private void FocusIndex(int index)
    {
        if (index < 0 || index >= _items.Count) return;
        try { LedgerList.SelectedIndex = index; } catch { }
        try { LedgerList.UpdateLayout(); } catch { }
        // The row's container may not exist yet, so focusing waits for ApplicationIdle and then
        // retries up to 20 times, 30 ms apart, on the dispatcher thread.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            for (var i = 0; i < 20; i++)
            {
                if (LedgerList.ItemContainerGenerator.ContainerFromIndex(index) is System.Windows.Controls.ListBoxItem box)
                {
                    box.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private static string Str(JsonElement el, string p) => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static int IntOr(JsonElement el, string p) => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
}
