/*
 * LoadAsync builds the new rows in a local list before swapping them into _items and the list
 * control. A failed call or an empty reply therefore still leaves one readable row. Enter passes
 * the selected row's action and parameters to UiKit.GoOrRun with an empty callback. Backspace goes
 * back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json;

namespace VelnoNex.Win;

/// <summary>会员页里的「钻石统计」子列表：按服务器 diamond_rows 返回的 { text, action, params } 行渲染，
/// 上下键导航，Enter 执行行上的动作。</summary>
public partial class DiamondPage : Page
{
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Act { get; set; } = "";
        public string Params { get; set; } = "";
        public override string ToString() => Name;
    }

    private readonly List<Item> _items = new();

    public DiamondPage()
    {
        InitializeComponent();
        // 页面切走后不会被销毁：每次重新变可见时重新加载。
        Loaded += async (_, _) => await LoadAsync();
        // This handler does not await LoadAsync, so its exceptions are not observed here.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) LoadAsync();
        };
    }

    private async Task LoadAsync()
    {
        // Rows are collected first so that _items is only replaced after the server call has
        // finished.
        var target = new List<Item>();
        try
        {
            var call = await ApiClient.Call("diamond_rows", new { game = SessionState.GameName });
            foreach (var r in UiKit.RowsLoose(call))
                target.Add(new Item { Name = r.Text, Act = r.Act, Params = r.Params });
        }
        catch (ApiException ex) { target.Add(new Item { Name = "查询失败：" + ex.Message }); }
        // This placeholder guarantees at least one row, so the focus step below always runs.
        if (target.Count == 0) target.Add(new Item { Name = "暂时查不到钻石信息" });

        _items.Clear();
        _items.AddRange(target);
        DiamondList.ApplyRows(target);        // 稳定更新：复用已有的行
        if (_items.Count > 0) { DiamondList.SelectedIndex = 0; FocusIndex(0); }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab) { e.Handled = true; return; }  // 吞掉 Tab，焦点留在列表里
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // 只读信息行的 act 为空，不做任何事。
            if (DiamondList.SelectedItem is Item i && i.Act.Length > 0)
                UiKit.GoOrRun(i.Act, i.Params, t => { });
        }
        else if (e.Key == Key.Back) { e.Handled = true; Nav.GoBack(); }
    }

    private void FocusIndex(int index)
    {
        if (index < 0) return;
        // 先选中并同步版面，再等容器生成后把焦点落到该项上。
        try { DiamondList.SelectedIndex = index; } catch { }
        try { DiamondList.UpdateLayout(); } catch { }
        // Retries up to 20 times, 30 ms apart, for the container at the index, then stops without
        // focusing.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                if (DiamondList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem lbi)
                {
                    lbi.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Returns def when the property is missing or not a number. GetInt32 throws if the number does
    /// not fit in an int.
    /// </summary>
    private static int IntOr(JsonElement el, string p, int def = 0)
    {
        if (!el.TryGetProperty(p, out var v) || v.ValueKind != JsonValueKind.Number) return def;
        return v.GetInt32();
    }
}
