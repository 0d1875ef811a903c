/*
 * Builds the theme settings list from ThemeManager's state after asking the server for its theme
 * table. Row 0 is always the light/dark toggle, and each later row carries its theme id in Kind
 * after a "theme_" prefix. Enter applies the selected row, then rebuilds every row so the current
 * markers follow the change, and restores selection and focus. Backspace navigates back.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json;

namespace VelnoNex.Win;

// 设置里的「界面设置」。走 themes 从服务端拿内置列表，
// 列表顶上那行切换深色/浅色。
public partial class ThemePage : Page
{
    /// <summary>
    /// Mirror of the rows last handed to ThemeList, kept so Enter handling and FocusIndex can
    /// bounds-check indexes against the same list.
    /// </summary>
    private readonly List<ThemeItem> _items = new();

    public ThemePage()
    {
        InitializeComponent();
        // Runs on every Loaded, so coming back to the page fetches the table again and rebuilds
        // the list.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        // themes 的返回直接就是整张表；拿不到就用本地那份，照样能换。
        try
        {
            var resp = await ApiClient.Call("themes");
            ThemeManager.ApplyFromServer(resp);
        }
        catch { }

        // Reached whether or not the server call succeeded, so the list always reflects whatever
        // ThemeManager currently holds.
        BuildList();
        // Selection and keyboard focus both start on the toggle row.
        if (_items.Count > 0) { ThemeList.SelectedIndex = 0; FocusIndex(0); }
    }

    private void BuildList()
    {
        var rows = new List<ThemeItem>();
        // The toggle label names the mode it switches to, with the current mode in brackets.
        rows.Add(new ThemeItem
        {
            Kind = "toggle",
            Name = ThemeManager.IsLight ? "深色（当前浅色）" : "浅色（当前深色）",
        });
        // A theme with Id "ocean" becomes Kind "theme_ocean", which Enter later cuts back to
        // "ocean" by dropping the six prefix characters.
        foreach (var t in ThemeManager.Themes)
            rows.Add(new ThemeItem
            {
                Kind = "theme_" + t.Id,
                Name = t.Id == ThemeManager.Current ? t.Name + "（当前）" : t.Name,
            });

        // _items is refilled only once rows is complete, so it matches exactly what ApplyRows
        // receives.
        _items.Clear();
        _items.AddRange(rows);
        ThemeList.ApplyRows(rows, "default");
    }

    private void FocusIndex(int index)
    {
        if (index < 0 || index >= _items.Count) return;
        // Forcing a layout pass first gives the container generator a chance to have the row's
        // ListBoxItem ready.
        try { ThemeList.UpdateLayout(); } catch { }
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            // Polls up to 20 times, 30 ms apart, for the row's container, and gives up quietly
            // after about 600 ms.
            for (var i = 0; i < 20; i++)
            {
                if (ThemeList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem item) { item.Focus(); return; }
                System.Threading.Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab is swallowed so focus cannot leave the list.
        if (e.Key == Key.Tab) { e.Handled = true; return; }
        if (e.Key == Key.Enter)
        {
            if (ThemeList.SelectedItem is not ThemeItem sel) return;
            e.Handled = true;
            if (sel.Kind == "toggle") ThemeManager.SetLight(!ThemeManager.IsLight);
            else if (sel.Kind.StartsWith("theme_")) ThemeManager.Apply(sel.Kind[6..]);

            // 标题里带（当前），换一下得重新拼一遍。
            var idx = ThemeList.SelectedIndex;
            BuildList();
            // The old position is reselected only if it still exists after the rebuild; FocusIndex
            // also ignores an out-of-range index.
            if (idx >= 0 && idx < _items.Count) ThemeList.SelectedIndex = idx;
            FocusIndex(idx >= 0 ? idx : 0);
            return;
        }
        if (e.Key == Key.Back) { e.Handled = true; Nav.GoBack(); }
    }

    private static string Str(JsonElement el, string p)
    {
        return el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }

    public sealed class ThemeItem
    {
        public string Kind { get; set; } = "";
        public string Name { get; set; } = "";
        public override string ToString() => Name;
    }
}
