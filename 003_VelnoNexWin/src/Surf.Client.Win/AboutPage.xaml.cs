/*
 * Shows the About menu as a keyboard-driven list. On load it asks the server for the "about" menu
 * of the current game name, turns each returned row into an entry, and always leaves at least one
 * entry so there is something to focus. Enter or a mouse click activates an entry that has a
 * route: "update" runs a local update check whose messages are spoken through Say, and any other
 * route is navigated to. Backspace goes back and Tab is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelnoNex.Win;

public partial class AboutPage : Page
{
    public sealed class MenuEntry
    {
        public string Name { get; set; } = "";
        public string Route { get; set; } = "";
        public override string ToString() => Name;
    }

    private readonly List<MenuEntry> _items = new();
    private string _lastSaid = "";
    private DateTime _lastSaidAt = DateTime.MinValue;
    // Recently spoken texts, used to suppress repeats.
    private readonly Dictionary<string, DateTime> _saidRecent = new();

    public AboutPage()
    {
        InitializeComponent();
        Loaded += async (_, __) => await LoadMenuAsync();
    }

    private async Task LoadMenuAsync()
    {
        var target = new List<MenuEntry>();
        try
        {
            var resp = await ApiClient.Call("menu",
                new { kind = "about", arg = SessionState.GameName }, 15, true);
            // Each row's Text becomes the visible name and its Act becomes the route used by
            // Activate.
            foreach (var r in UiKit.RowsLoose(resp))
                target.Add(new MenuEntry { Name = r.Text, Route = r.Act });
        }
        catch (Exception ex)
        {
            // Never leave the list empty: a focus target must exist.
            target.Add(new MenuEntry { Name = "连接服务器失败：" + ex.Message });
        }
        // Covers a successful reply with no rows; this placeholder and the error entry have empty
        // routes, so Enter and clicks ignore them.
        if (target.Count == 0) target.Add(new MenuEntry { Name = "暂无内容" });

        _items.Clear();
        _items.AddRange(target);
        AboutList.ApplyRows(target);
        if (_items.Count > 0)
        {
            AboutList.SelectedIndex = 0;
            FocusFirstItem();
        }
    }

    // Focus the first ListBoxItem once it has been rendered.
    private void FocusFirstItem()
    {
        if (_items.Count == 0) return;
        try { AboutList.UpdateLayout(); } catch { }

        // Queued at ApplicationIdle, then checks for the first item's container up to 20 times, 30
        // ms apart (about 600 ms at most), focusing it once found; if none appears, focus is left
        // where it was.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            for (var i = 0; i < 20; i++)
            {
                if (AboutList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem item)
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
        if (e.Key == Key.Tab)
        {
            // Swallow: Tab must not move focus out of the list.
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Return)
        {
            if (AboutList.SelectedItem is MenuEntry it && it.Route.Length > 0)
            {
                e.Handled = true;
                Activate(it);
            }
        }
        else if (e.Key == Key.Back)
        {
            e.Handled = true;
            Nav.GoBack();
        }
    }

    private void OnListClick(object sender, MouseButtonEventArgs e)
    {
        var dep = e.OriginalSource as DependencyObject;
        // Walks up the visual tree from the clicked element to its ListBoxItem; clicks outside any
        // item end at null and are ignored.
        while (dep != null && dep is not ListBoxItem)
            dep = VisualTreeHelper.GetParent(dep);
        if (dep is ListBoxItem item && item.DataContext is MenuEntry it && it.Route.Length > 0)
        {
            e.Handled = true;
            Activate(it);
        }
    }

    private void Activate(MenuEntry? it)
    {
        if (it == null || it.Route.Length == 0) return;
        // The update check is started without awaiting it, and each message it reports goes
        // through Say, so repeats are filtered.
        if (it.Route == "update")
        {
            // Manual update check is handled locally.
            UiKit.CheckUpdateManualAsync(msg => Say(msg));
            return;
        }
        Nav.Go(it.Route);
    }

    private void Say(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Skip the same text if it was spoken within the last 3s.
        if (_saidRecent.TryGetValue(text, out var prev) && (DateTime.Now - prev).TotalSeconds < 3) return;
        // A skipped repeat does not refresh its timestamp, so with speech at 0 s, a repeat at 2 s
        // is dropped and one at 4 s is spoken again.
        _saidRecent[text] = DateTime.Now;
        // Once more than eight texts are stored the whole cache is dropped, which lets any recent
        // text be spoken again at once.
        if (_saidRecent.Count > 8) _saidRecent.Clear();
        _lastSaid = text;
        _lastSaidAt = DateTime.Now;
        MainWindow.Announce(text);
    }

    /// <summary>
    /// Returns the named property when it is a JSON string, otherwise an empty string.
    /// </summary>
    private static string Str(JsonElement el, string p) =>
        el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
