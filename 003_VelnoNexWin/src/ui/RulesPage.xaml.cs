/*
 * Two pages for browsing rules: a list for one category and a single-rule detail view. Each page
 * loads on its Loaded event through ApiClient.Call and builds rows in a local list, falling back
 * to an error or placeholder row. It then copies the rows into _items and the on-screen list, and
 * selects and focuses the first row. On the list page Enter navigates to "rule?id=" plus the row's
 * Id; on both pages Backspace goes back and Tab is swallowed. The detail page also sends a read
 * mark for its id alongside the load.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>
/// 规则列表页 —— 按分类列出条目（含未读标记），回车打开单条详情。
/// </summary>
public partial class RulesPage : Page
{
    private readonly string _category;

    /// <summary>
    /// Id is empty for error and placeholder rows, which keeps Enter from navigating on them.
    /// </summary>
    public sealed class Entry
    {
        public string Name { get; set; } = "";
        public string Id { get; set; } = "";
        public bool Unread { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// Mirrors the rows last handed to RulesList; the focus code checks its count.
    /// </summary>
    private readonly List<Entry> _items = new();

    public RulesPage(string category)
    {
        InitializeComponent();
        _category = category;
        Loaded += async (s, e) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var rows = new List<Entry>();
        try
        {
            var json = await ApiClient.Call("rules_list", new { category = _category });
            // Accepts two response shapes. One is an "items" array with string ids, text and a
            // numeric or boolean unread flag. The other is a "rules" array with integer ids,
            // titles and a boolean unread flag. If neither array is present, no rows are added
            // here.
            if (json.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in items.EnumerateArray())
                {
                    bool unread = it.TryGetProperty("unread", out var u) && TruthyNum(u);
                    // A missing or non-string id leaves Id empty, so the row cannot be opened.
                    string id = it.TryGetProperty("id", out var ip) && ip.ValueKind == JsonValueKind.String ? ip.GetString() ?? "" : "";
                    rows.Add(new Entry { Name = UiKit.Str(it, "text"), Id = id, Unread = unread });
                }
            }
            else if (json.TryGetProperty("rules", out var rules) && rules.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in rules.EnumerateArray())
                {
                    // A numeric id is stored as its decimal text, e.g. 42 becomes "42", matching
                    // the string Ids of the other shape.
                    int id = it.TryGetProperty("id", out var ip) ? ip.GetInt32() : 0;
                    string txt = it.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                    bool unread = it.TryGetProperty("unread", out var up) && up.ValueKind == JsonValueKind.True;
                    rows.Add(new Entry { Id = id.ToString(), Name = txt, Unread = unread });
                }
            }
        }
        catch (Exception ex)
        {
            // Rows parsed before the failure are kept, and the error row is appended after them.
            rows.Add(new Entry { Name = "加载失败：" + ex.Message });
        }

        // From here on, rows always has at least one entry.
        if (rows.Count == 0)
        {
            rows.Add(new Entry { Name = "暂无内容" });
        }

        _items.Clear();
        _items.AddRange(rows);
        RulesList.ApplyRows(rows);
        if (_items.Count > 0)
        {
            RulesList.SelectedIndex = 0;
            FocusFirstItem();
        }
    }

    private void FocusFirstItem()
    {
        if (_items.Count == 0)
        {
            return;
        }

        // 容器可能还没生成：先强制布局，再在 Loaded 优先级重试一次。
        if (RulesList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem first)
        {
            first.Focus();
            return;
        }

        // The immediate lookup failed, so force a layout pass, ignoring any exception it throws.
        // Then try once more at Loaded priority; if that also finds nothing, focus stays where it
        // was.
        try
        {
            RulesList.UpdateLayout();
        }
        catch
        {
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (RulesList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem f)
            {
                f.Focus();
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // 吞掉 Tab，焦点留在列表里
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // Enter on a row with no Id is left unhandled.
            if (RulesList.SelectedItem is Entry r && r.Id.Length > 0)
            {
                e.Handled = true;
                Nav.Go("rule?id=" + r.Id);
            }
        }
        else if (e.Key == Key.Back)
        {
            e.Handled = true;
            Nav.GoBack();
        }
    }

    /// <summary>
    /// A number counts as true when non-zero (1 → true, 0 → false), and JSON true is true. Strings,
    /// null and other kinds are false.
    /// </summary>
    private static bool TruthyNum(JsonElement v)
        => v.ValueKind == JsonValueKind.Number ? v.GetInt32() != 0 : v.ValueKind == JsonValueKind.True;
}

/// <summary>规则单条详情页 —— 标题 + 正文，打开时标记已读。</summary>
public partial class RuleDetailPage : Page
{
    private readonly List<string> _items = new();

    public RuleDetailPage(int id)
    {
        InitializeComponent();
        _id = id;
        Loaded += async (s, e) =>
        {
            // Started without awaiting, so the read mark and the detail load run side by side, and
            // a read-mark failure cannot delay or break the load.
            _ = MarkReadAsync();
            await LoadAsync();
        };
    }

    private readonly int _id;

    private async Task MarkReadAsync()
    {
        // Ids of zero or below are not sent.
        if (_id <= 0)
        {
            return;
        }

        try
        {
            await ApiClient.Call("rules_read", new { id = _id });
        }
        catch
        {
            // 已读失败不影响阅读
        }
    }

    private async Task LoadAsync()
    {
        var rows = new List<string>();
        try
        {
            var json = await ApiClient.Call("rules_detail", new { id = _id });
            // With a rule object, the rows are the title and then the body, with a fixed
            // placeholder for an empty body. Without one, a single not-found row is shown.
            if (json.TryGetProperty("rule", out var r))
            {
                rows.Add(r.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "");
                string content = r.TryGetProperty("content", out var c) ? c.GetString() ?? "" : "";
                rows.Add(content.Length > 0 ? content : "（无正文）");
            }
            else
            {
                rows.Add("内容不存在");
            }
        }
        catch (Exception ex)
        {
            rows.Add("加载失败：" + ex.Message);
        }

        if (rows.Count == 0)
        {
            rows.Add("暂无内容");
        }

        _items.Clear();
        _items.AddRange(rows);
        DetailList.ApplyRows(rows);
        if (_items.Count > 0)
        {
            DetailList.SelectedIndex = 0;
            FocusFirstItem();
        }
    }

    private void FocusFirstItem()
    {
        if (_items.Count == 0)
        {
            return;
        }

        // 先强制布局，再在 Loaded 优先级等待容器生成后聚焦第一项。
        try
        {
            DetailList.UpdateLayout();
        }
        catch
        {
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Unlike the list page, this retries up to 20 times, 30 ms apart, and gives up
            // silently.
            for (int i = 0; i < 20; i++)
            {
                if (DetailList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem f)
                {
                    f.Focus();
                    return;
                }

                System.Threading.Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // 吞掉 Tab（与列表页一致），Back 返回上一页
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Back)
        {
            e.Handled = true;
            Nav.GoBack();
        }
    }
}
