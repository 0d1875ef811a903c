/*
 * Shows premium cards from the "premium_status" call in a list box and lets the user buy the
 * selected card with Enter after a confirmation dialog. LoadAsync builds the rows and replaces
 * both _items and the list's source, then selects and focuses the first row. RunBuy calls
 * "premium_buy", plays a sound chosen from the result or the error message, then reloads. Tab is
 * swallowed and Back navigates back.
 */
using VelnoNex.Win;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Text.Json;
using System.Windows.Threading;

namespace VelnoNex.Win;

public partial class PremiumPage : Page
{
    /// <summary>
    /// One list row: Kind "card" marks a buyable row, "info" a text-only row, and ToString returns
    /// Name so the list shows it.
    /// </summary>
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Key { get; set; } = "";
        public string Kind { get; set; } = "card";
        public int Price { get; set; }
        public int Days { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// Mirrors the rows shown; FocusIndex checks its bounds against this list.
    /// </summary>
    private readonly List<Item> _items = new();
    /// <summary>
    /// Set while a purchase dialog or request is pending so a second Enter is ignored.
    /// </summary>
    private bool _busy;

    public PremiumPage()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
        // Reloading whenever the page becomes visible again refreshes level, diamonds and cards on
        // return.
        IsVisibleChanged += (_, _) => { if (IsVisible) LoadAsync(); };
    }

    private async Task LoadAsync()
    {
        var items = new List<Item>();
        try
        {
            var j = await ApiClient.Call("premium_status",
                new { game_name = SessionState.GameName }, 15, allowBusyRetry: true);
            // A missing or non-numeric "level" reads as 0, so the status row appears only for a
            // level above zero.
            if (j.TryGetProperty("premium", out var prem) && IntOr(prem, "level") > 0)
            {
                // For level 2 and diamond 150 this shows "当前等级 2，钻石 150".
                items.Add(new Item { Name = $"当前等级 {IntOr(prem,"level")}，钻石 {IntOr(prem,"diamond")}", Kind = "info" });
            }
            if (j.TryGetProperty("cards", out var cards) && cards.ValueKind == JsonValueKind.Array)
            {
                foreach (var c in cards.EnumerateArray())
                {
                    // Missing fields become "" or 0, so a partial entry still yields a row.
                    var key = Str(c, "key");
                    var name = Str(c, "name");
                    var price = IntOr(c, "price");
                    var days = IntOr(c, "days");
                    var dbl = IntOr(c, "double_bonus");
                    // For name 月卡, price 30, days 30, double_bonus 50 the row reads "月卡 30钻
                    // 30天（双倍50%）".
                    items.Add(new Item
                    {
                        Name = $"{name} {price}钻 {days}天（双倍{dbl}%）",
                        Key = key,
                        Price = price,
                        Days = days,
                        Kind = "card"
                    });
                }
            }
        }
        catch
        {
            // Rows added before the exception stay, with the failure row after them.
            items.Add(new Item { Name = "加载失败", Kind = "info" });
        }
        // The placeholder appears only when neither status nor cards produced a row.
        if (items.Count == 0) items.Add(new Item { Name = "暂无尊享卡", Kind = "info" });
        _items.Clear();
        _items.AddRange(items);
        // A separate list instance is assigned on each load rather than _items itself.
        PremiumList.ItemsSource = new List<Item>(items);
        if (_items.Count > 0)
        {
            PremiumList.SelectedIndex = 0;
            FocusIndex(0);
        }
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            return;
        }
        switch (e.Key)
        {
            case Key.Enter:
                // Info rows leave Enter unhandled, so only card rows start a purchase.
                if (PremiumList.SelectedItem is Item it && it.Kind == "card")
                {
                    e.Handled = true;
                    _ = RunBuy(it);
                }
                break;
            case Key.Back:
                e.Handled = true;
                Nav.GoBack();
                break;
        }
    }

    private async Task RunBuy(Item it)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // The dialog names the card by the row text up to its first space.
            var r = MessageBox.Show(
                $"确认用 {it.Price} 钻石购买 {it.Name.Split(' ')[0]}？",
                "购买确认", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            // Returning here still runs finally, but skips the reload below.
            if (r != MessageBoxResult.OK) return;
            var res = await ApiClient.Call("premium_buy",
                new { game_name = SessionState.GameName, key = it.Key }, 15, allowBusyRetry: true);
            // A positive level plays the system sound; otherwise PlayGot receives the card price.
            int lvl = IntOr(res, "level");
            if (lvl > 0)
            {
                Sound.PlaySystem("buy_ok");
            }
            else
            {
                Sound.PlayGot("buy_ok", it.Price);
            }
        }
        catch (ApiException ex)
        {
            // The error message is matched by substring in this order, so a message containing
            // "开放" wins over the diamond checks.
            if (ex.Message.Contains("开放")) Sound.PlaySystem("ex_closed");
            else if (ex.Message.Contains("不足") || ex.Message.Contains("钻石"))
                Sound.PlaySystem("ex_nodiamond");
            else Sound.PlaySystem("ex_fail");
        }
        finally
        {
            _busy = false;
        }
        // Reloads after any completed attempt so the status row shows the new level and diamonds.
        await LoadAsync();
    }

    private void FocusIndex(int index)
    {
        // Out-of-range indexes, including any index on an empty list, are ignored.
        if (index < 0 || index >= _items.Count) return;
        // 强制刷新 UI，确保容器就绪
        try { PremiumList.SelectedIndex = index; } catch { }
        try { PremiumList.UpdateLayout(); } catch { }
        // Runs at ApplicationIdle so layout has finished; it polls for the container up to 20
        // times, 30 ms apart, then gives up without focusing.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            for (int k = 0; k < 20; k++)
            {
                if (PremiumList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem c)
                {
                    c.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }), DispatcherPriority.ApplicationIdle);
    }

    private static string Str(JsonElement el, string p)
    {
        // Missing or non-string values give "".
        if (el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
        return "";
    }
    private static int IntOr(JsonElement el, string p)
    {
        // Missing or non-numeric values give 0; GetInt32 throws for numbers outside Int32, such as
        // 1.5.
        if (el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number) return v.GetInt32();
        return 0;
    }
}
