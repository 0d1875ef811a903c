/*
 * Lists the query functions under one parent level, as returned by "query_list", and opens the
 * chosen one on Enter. LoadAsync maps each JSON entry to an Item, replaces _items and shows the
 * rows in QueryList. On Enter the page picks a form, submenu, API-result or web page by the item's
 * Kind. Enter also saves the selected index in _returnIndex. Because the page instance is kept
 * alive and reloads on every Loaded, coming back restores that selection once and then resets it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win
{
    /// <summary>
    /// 查询功能页：由 query_list 动态下发表单/接口/网页/子菜单等子项。
    /// </summary>
    public partial class QueryPage : Page
    {
        /// <summary>
        /// Kind defaults to "api" only for items built in code. A loaded entry without a string
        /// "kind" gets "" from Str and falls through to the not-yet-available message on Enter.
        /// </summary>
        public sealed class Item
        {
            public string Key { get; set; } = "";
            public string Name { get; set; } = "";
            public string Speech { get; set; } = "";
            public string Kind { get; set; } = "api";
            public string Action { get; set; } = "";
            public string Url { get; set; } = "";
            // 当前播报动作不需要再次重新搜索关键词，适合直接以结果页展示
            public bool NoSearch { get; set; }
            /// <summary>
            /// Anything that shows the item as plain text displays its name.
            /// </summary>
            public override string ToString() => Name;
        }

        private readonly List<Item> _items = new List<Item>();
        // 从详情/结果页退格返回时，恢复之前的选择位置
        private int _returnIndex = -1;

        /// <summary>
        /// An empty parent means the top level, which changes the count wording in LoadAsync.
        /// </summary>
        private readonly string _parent;
        public QueryPage() : this("", "") { }

        public QueryPage(string parent, string title)
        {
            InitializeComponent();
            _parent = parent ?? "";
            // A blank title leaves the page Title unchanged; a given one is trimmed.
            if (!string.IsNullOrWhiteSpace(title)) Title = title.Trim();
            // Keeping the instance alive across navigation is what lets _returnIndex survive a
            // trip to a detail page and back.
            KeepAlive = true;
            Loaded += async (s, e) => await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            var items = new List<Item>();
            try
            {
                // The request waits up to 15 seconds.
                var data = await ApiClient.Call("query_list", new { parent = _parent }, timeoutSec: 15);
                if (data.TryGetProperty("items", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var it in arr.EnumerateArray())
                        items.Add(new Item
                        {
                            Key = Str(it, "key"),
                            Name = Str(it, "name"),
                            Speech = Str(it, "speech"),
                            Kind = Str(it, "kind"),
                            Action = Str(it, "action"),
                            Url = Str(it, "url"),
                            NoSearch = it.TryGetProperty("nosearch", out var ns)
                                       && ns.ValueKind == System.Text.Json.JsonValueKind.Number
                                       && ns.GetInt32() == 1
                        });
                }
            }
            catch (ApiException apiEx)
            {
                // A failed call leaves items empty, so the list below is cleared rather than
                // keeping the old rows.
                LiveMsg.Text = "加载失败：" + apiEx.Message;
            }

            _items.Clear();
            _items.AddRange(items);
            QueryList.ApplyRows(items);
            if (_items.Count > 0)
            {
                // The saved index is used only while it is still in range. With 5 saved and 3
                // items loaded, selection falls back to 0. Clearing it means a later F5 starts at
                // the top.
                int target = (_returnIndex >= 0 && _returnIndex < _items.Count) ? _returnIndex : 0;
                _returnIndex = -1;
                QueryList.SelectedIndex = target;
                FocusIndex(target);
                LiveMsg.Text = _parent.Length == 0
                    ? "共 " + _items.Count + " 个查询功能"
                    : "共 " + _items.Count + " 项";
            }
            else
            {
                LiveMsg.Text = "查询功能正在接入中，稍后再来";
            }
        }

        /// <summary>
        /// Focuses the row's container once it exists. Indexes outside the list are ignored and
        /// layout errors are swallowed.
        /// </summary>
        private void FocusIndex(int index)
        {
            if (index < 0 || index >= _items.Count) return;
            try { QueryList.UpdateLayout(); } catch { }
            // At idle priority it tries up to 20 times, 30 ms apart, about 0.6 s in all. If no
            // container appears, focus is left where it was.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                for (int i = 0; i < 20; i++)
                {
                    if (QueryList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem lvi)
                    {
                        lvi.Focus();
                        return;
                    }
                    Thread.Sleep(30);
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // As on the detail page, refresh is registered before TryHotkey so a configured hotkey
            // can trigger it.
            UiKit.RegisterLocal("refresh", _x => _ = LoadAsync());

            if (UiKit.TryHotkey("query", e))
                return;

            // Tab：吞掉，焦点留在列表
            if (e.Key == Key.Tab)
            {
                e.Handled = true;
                return;
            }

            // 退格返回上一级
            if (e.Key == Key.Back)
            {
                e.Handled = true;
                Nav.GoBack();
                return;
            }

            // F5 刷新
            if (e.Key == Key.F5) { e.Handled = true; _ = LoadAsync(); return; }

            // Enter 打开选中项
            if (e.Key == Key.Enter)
            {
                if (QueryList.SelectedItem is not Item it) return;
                e.Handled = true;
                // Saved before navigating so that LoadAsync can restore this row when the user
                // comes back.
                _returnIndex = QueryList.SelectedIndex;
                if (it.Kind == "form")
                {
                    Nav.Go("form?key=" + Uri.EscapeDataString(it.Key));
                }
                else if (it.Kind == "menu")   // 0/9 嵌套菜单子分类
                {
                    // 进入子分类；退格回到上一级时恢复进入时选中的那一条
                    Nav.GoForce("query_hub?parent=" + Uri.EscapeDataString(it.Key) + "&name=" + Uri.EscapeDataString(it.Name));
                }
                else if (it.Kind == "api" && it.Action.Length > 0)
                    Nav.Go("query_result?action=" + it.Action + "&name=" + Uri.EscapeDataString(it.Name)
                        + (it.NoSearch ? "&nosearch=1" : ""));
                else if (it.Kind == "web" && it.Url.Length > 0)
                    Nav.Go("query_web?url=" + Uri.EscapeDataString(it.Url) + "&name=" + Uri.EscapeDataString(it.Name));
                else
                    LiveMsg.Text = it.Name + " 正在接入中，稍后再来";
            }
        }

        /// <summary>
        /// Returns "" for a missing property, a non-string value or a null string.
        /// </summary>
        private static string Str(System.Text.Json.JsonElement it, string key)
            => it.TryGetProperty(key, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String ? (p.GetString() ?? "") : "";
    }
}
