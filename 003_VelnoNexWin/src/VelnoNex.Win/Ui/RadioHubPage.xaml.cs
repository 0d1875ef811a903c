/*
 * Shows one level of the radio category tree and lets the user drill down with the keyboard.
 * LoadAsync fetches the whole tree from "radio_cats" and keeps either the top level or the
 * children of the parent key given to the constructor. It fills _items, copies them into the bound
 * _view through SyncView, then selects and focuses a row. Enter on a category that has children
 * opens a new hub page for it. Enter on a leaf navigates to the station list and records
 * _returnIndex, so the next load reselects that row.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class RadioHubPage : Page
{
    private readonly string _parentKey;
    private readonly string _parentName;
    /// <summary>
    /// Each load rebuilds this working list. The ListBox only ever sees it through _view.
    /// </summary>
    private readonly List<Cat> _items = new();
    private readonly ObservableCollection<Cat> _view = new(); // UI 绑定它，避免 Clear 把 Deck 选区搞掉

    // 从电台列表返回原分类时恢复选中并抢焦点。
    private int _returnIndex = -1;
    /// <summary>
    /// Set and cleared inside LoadAsync's try/finally, so an F5 pressed while a fetch is running is
    /// ignored rather than starting a second fetch.
    /// </summary>
    private bool _loading;

    public RadioHubPage() : this("", "") { }

    /// <summary>
    /// Only one level of children is parsed, so a child Cat always has an empty Children list and
    /// HasChild false.
    /// </summary>
    public sealed class Cat
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public bool HasChild { get; set; }
        public List<Cat> Children { get; set; } = new();
        public override string ToString() => Name;
    }

    public RadioHubPage(string parentKey, string parentName)
    {
        InitializeComponent();
        _parentKey = parentKey ?? "";
        _parentName = parentName ?? "";
        Title = _parentName.Length > 0 ? "广播电台 · " + _parentName : "广播电台";
        CatList.ItemsSource = _view;
        // Keeping the page alive means going back returns this same instance, so _returnIndex
        // survives. Loaded then runs LoadAsync again.
        KeepAlive = true;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            var root = await ApiClient.Call("radio_cats");
            var all = new List<Cat>();
            if (root.TryGetProperty("cats", out var e) && e.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in e.EnumerateArray())
                {
                    // Missing or non-string fields become "". A category without a key therefore
                    // gets an empty Key, which Enter refuses to open.
                    var c = new Cat { Key = Str(it, "key"), Name = Str(it, "name") };
                    if (it.TryGetProperty("children", out var ch) && ch.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var ce in ch.EnumerateArray())
                            c.Children.Add(new Cat { Key = Str(ce, "key"), Name = Str(ce, "name") });
                        // HasChild stays false for an empty "children" array, so such a category
                        // is treated as a leaf and opens the station list.
                        c.HasChild = c.Children.Count > 0;
                    }
                    all.Add(c);
                }
            }

            _items.Clear();
            if (_parentKey.Length > 0)
            {
                // If the parent key is not found, or it has no children, a single placeholder with
                // an empty Key is shown instead.
                var p = all.Find(x => x.Key == _parentKey);
                if (p != null) _items.AddRange(p.Children);
                if (_items.Count == 0) _items.Add(new Cat { Name = "这个分类下还没有内容" });
            }
            else
            {
                _items.AddRange(all);
            }

            SyncView();
            if (_items.Count > 0)
            {
                // Example: returning from row 3 when 5 categories load selects 3. If only 2 load,
                // it falls back to 0. The index is reset so a later F5 starts at the top.
                int idx = (_returnIndex >= 0 && _returnIndex < _items.Count) ? _returnIndex : 0;
                _returnIndex = -1;
                CatList.SelectedIndex = idx;
                FocusIndex(idx);
            }
            // The count includes a placeholder row, so an empty category reports 1.
            LiveMsg.Text = $"{_items.Count} 个分类";
        }
        catch (ApiException ex)
        {
            _items.Clear();
            _items.Add(new Cat { Name = "加载失败：" + ex.Message });
            SyncView();
            FocusIndex(0);
            LiveMsg.Text = "加载失败：" + ex.Message;
        }
        finally { _loading = false; }
    }

    // 让 UI(=_view)与业务数据(=_items)一致：同一下标若对象已变则替换，而不是 Clear：
    // Clear 会让 WPF 的 Selector.SelectedItem 失效，Deck 把 CurrentFocus 清空。
    private void SyncView()
    {
        while (_view.Count > _items.Count) _view.RemoveAt(_view.Count - 1);
        // Rows whose object is unchanged are left alone, so an unchanged selection stays put.
        for (int i = 0; i < _items.Count; i++)
        {
            if (i < _view.Count) { if (!ReferenceEquals(_view[i], _items[i])) _view[i] = _items[i]; }
            else _view.Add(_items[i]);
        }
    }

    private void FocusIndex(int index)
    {
        if (index < 0 || index >= _items.Count) return;
        try { CatList.UpdateLayout(); } catch { }
        // Runs at ApplicationIdle so layout has had a chance to create item containers. It makes
        // up to 20 attempts with a 30 ms pause between them, because the container can still be
        // null.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            for (int i = 0; i < 20; i++)
            {
                if (CatList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem lbi)
                {
                    lbi.Focus();
                    break;
                }
                System.Threading.Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Returns "" for a missing key, a non-string value or a null string.
    /// </summary>
    private static string Str(JsonElement it, string key)
        => it.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F5)
        {
            e.Handled = true;
            _ = LoadAsync(); // 在当前层级里重载分类
            return;
        }
        if (e.Key == Key.Space)
        {
            e.Handled = true;
            PlayerFocus.TogglePlay();
            return;
        }
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            RadioPlayer.Stop();
            return;
        }
        if (e.Key == Key.Back)
        {
            e.Handled = true;
            Nav.GoBack();
            return;
        }
        // Tab is swallowed so focus cannot leave the list.
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter)
        {
            if (CatList.SelectedItem is Cat c && c.Key.Length > 0) // 占位：Key 为空，不能进
            {
                e.Handled = true;
                if (c.HasChild)
                    Nav.RootFrame?.Navigate(new RadioHubPage(c.Key, c.Name)); // 压栈，可返回
                else
                {
                    // Saved before leaving so that the reload on return selects the same category.
                    _returnIndex = CatList.SelectedIndex;
                    Nav.Go("radio_list?cat=" + c.Key);
                }
            }
        }
    }
}
