/*
 * Shows wallet information from the "wallet_info" API as a selectable list. Enter runs the
 * selected row's action and Backspace goes back. LoadAsync runs on Loaded and again whenever the
 * page becomes visible, and the _loading flag drops overlapping calls. Results, or a failure row,
 * are collected into a new list, copied into _items, handed to WalletList.ApplyRows, and focus
 * moves to the first row.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class WalletPage : Page
{
    private bool _loading;

    public WalletPage()
    {
        InitializeComponent();
        Loaded += async (s, e) => await LoadAsync();
        // 刷新靠可见性触发。
        IsVisibleChanged += (s, e) => { if (IsVisible) _ = LoadAsync(); };
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        // Loaded and IsVisibleChanged can both fire on first display. The first call sets the flag
        // before awaiting, so the second call returns without sending another request.
        if (_loading) return;
        _loading = true;
        try
        {
            var newItems = new List<Item>();
            try
            {
                var rootE = await ApiClient.Call("wallet_info", new
                {
                    game_name = SessionState.GameName,
                    forum_token = SessionState.ForumToken
                }, timeoutSeconds: 15, retry: true);
                foreach (var r in UiKit.RowsLoose(rootE))
                {
                    newItems.Add(new Item { Name = r.Text, Act = r.Act, Params = r.Params });
                }
            }
            catch (ApiException ex)
            {
                // An API error becomes a single row with an empty Act, so Enter on it does
                // nothing.
                newItems.Add(new Item { Name = "查询失败：" + ex.Message });
            }

            // The placeholder guarantees at least one row, so the selection step below always has
            // an item to select.
            if (newItems.Count == 0)
            {
                newItems.Add(new Item { Name = "暂时查不到钱包信息" });
            }

            _items.Clear();
            _items.AddRange(newItems);
            WalletList.ApplyRows(newItems, "default");
            if (_items.Count > 0)
            {
                WalletList.SelectedIndex = 0;
                FocusIndex(0);
            }
        }
        finally
        {
            // Also runs when a non-API exception escapes, so later loads are not blocked.
            _loading = false;
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab)
        {
            // Tab is swallowed, which keeps focus inside the list.
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Rows with an empty Act, such as the placeholder or error rows, ignore Enter.
            if (WalletList.SelectedItem is Item it2 && it2.Act.Length > 0)
            {
                UiKit.GoOrRun(it2.Act, it2.Params, _ => { });
            }
        }
        else if (e.Key == Key.Back)
        {
            e.Handled = true;
            Nav.GoBack();
        }
    }

    private readonly List<Item> _items = new();

    private void FocusIndex(int index)
    {
        if (index < 0 || index >= _items.Count) return;
        try { WalletList.SelectedIndex = index; } catch { }
        try { WalletList.UpdateLayout(); } catch { }
        // Runs at ApplicationIdle, after layout. It retries up to 20 times, 30 ms apart, for
        // roughly 600 ms in total, waiting for the row container to exist, then silently gives up.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            for (int i = 0; i < 20; i++)
            {
                var container = WalletList.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                if (container != null)
                {
                    container.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Act { get; set; } = "";
        public string Params { get; set; } = "";
        /// <summary>
        /// The list shows Name whenever no item template overrides this.
        /// </summary>
        public override string ToString() => Name;
    }
}
