/*
 * Shows one page of stations for a category or a search query, and plays, favorites and pages
 * through them from the keyboard. LoadAsync calls "radio_list" with the category, page and query.
 * It rebuilds _rows as an optional "prev" row, the station rows, an optional "next" row and a
 * "hint" row when no stations came back. SyncView then copies _rows into the bound _view. A row's
 * Name is its display line built by LineOf. It is rebuilt whenever the player reports a state
 * change or a favorite is toggled, and Row's PropertyChanged lets only that text refresh. _loading
 * keeps page loads from overlapping.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class RadioListPage : Page
{
    private readonly string _cat;
    private readonly List<Row> _rows = new();
    private readonly ObservableCollection<Row> _view = new(); // UI 绑定它，避免 Clear 把 Deck 选区搞掉
    /// <summary>
    /// The active search text, where empty means plain category browsing. It is sent with every
    /// load, so paging stays inside the search results.
    /// </summary>
    private string _q = "";
    private string _title = "电台";
    /// <summary>
    /// The page, page count and total are taken from the server reply on each load. They default to
    /// 1, 1 and 0 when absent.
    /// </summary>
    private int _page = 1;
    private int _pages = 1;
    private int _total;
    private bool _loading;

    public RadioListPage() : this("") { }

    /// <summary>
    /// Kind decides what Enter does: "station" plays the station, "prev" and "next" change page,
    /// and anything else toggles playback.
    /// </summary>
    public sealed class Row : INotifyPropertyChanged
    {
        private string _name = "";
        public string Kind { get; set; } = "station"; // station | prev | next | hint
        public string Name
        {
            get => _name;
            // Raises PropertyChanged only when the text really changes, so MarkCurrentRow can
            // touch every row without redrawing unchanged ones.
            set { if (_name != value) { _name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); } }
        }
        public int Id { get; set; }
        public string StationName { get; set; } = "";
        public string Url { get; set; } = "";
        public string Codec { get; set; } = "";
        public string Region { get; set; } = "";
        public bool Fav { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        public override string ToString() => Name;
    }

    public RadioListPage(string cat)
    {
        InitializeComponent();
        _cat = cat ?? "";
        // 绑视图层而非业务列表，避免 Clear 把 Deck 选区搞掉。
        RadioList.ItemsSource = _view;
        Loaded += async (_, _) => await LoadAsync(_page);

        // 实时跟踪播放状态：播完、出错、切台都会通知到这里，列表里"正在播放"的标记
        // 和 Deck 的状态文字不会停在旧状态上。
        RadioPlayer.StateChanged += OnPlayerState;
        // The handler is removed when the page unloads, so the player stops calling into this
        // page.
        Unloaded += (_, _) => RadioPlayer.StateChanged -= OnPlayerState;
    }

    private void OnPlayerState(string msg)
    {
        // Moves onto this page's dispatcher before touching LiveMsg and the rows.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            LiveMsg.Text = msg;
            MarkCurrentRow();
        }));
    }

    // 给正在播放的行加/去"（正在播放）"标记；只动确实变了的行，避免无谓触发列表重绘。
    private void MarkCurrentRow()
    {
        // Uses 0 as the current id when nothing is loaded. Each station row is compared with it
        // and its line rebuilt.
        int cur = RadioPlayer.HasStation ? RadioPlayer.CurrentId : 0;
        foreach (var r in _rows)
        {
            if (r.Kind != "station") continue;
            string want = LineOf(r, r.Id == cur);
            if (r.Name != want) r.Name = want;
        }
    }

    /// <summary>
    /// Example: StationName "A", Region "B", Fav true and not current gives "A · B（已收藏）". The
    /// playing suffix is always appended last.
    /// </summary>
    private static string LineOf(Row r, bool current)
    {
        string line = r.StationName;
        if (r.Region.Length > 0) line += " · " + r.Region;
        if (r.Fav) line += "（已收藏）";
        if (current) line += "（正在播放）";
        return line;
    }

    private async Task LoadAsync(int page, int focusIdx = -1)
    {
        // A second load while one is running only shows a message. The requested page is not
        // queued.
        if (_loading) { LiveMsg.Text = "正在翻页，请稍等"; return; }
        _loading = true;
        try
        {
            // The requested page is sent, but _page is then set from the reply. If the reply has
            // no page, _page becomes 1.
            var root = await ApiClient.Call("radio_list", new { game_name = SessionState.GameName, cat = _cat, page, q = _q }, quiet: true);
            _page = IntOr(root, "page", 1);
            _pages = IntOr(root, "pages", 1);
            _total = IntOr(root, "total", 0);
            _title = Str(root, "title");
            if (_title.Length == 0) _title = "电台";
            Title = _title + " · 广播电台";

            _rows.Clear();
            // On pages after the first, the "prev" row sits at index 0 and the first station at
            // index 1.
            if (_page > 1) _rows.Add(new Row { Kind = "prev", Name = "上一页（第 " + (_page - 1) + " 页）" });

            int currentIdx = -1;
            int shown = 0;
            if (root.TryGetProperty("rows", out var rowsEl) && rowsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in rowsEl.EnumerateArray())
                {
                    var r = BuildRow(it);
                    _rows.Add(r);
                    shown++;
                    // Remembers the playing station's row so focus can land on it when no explicit
                    // row is given.
                    if (r.Id == RadioPlayer.CurrentId && RadioPlayer.HasStation) currentIdx = _rows.Count - 1;
                }
            }

            if (_page < _pages) _rows.Add(new Row { Kind = "next", Name = "下一页（第 " + (_page + 1) + " 页）" });
            // The hint is added only when no station rows arrived. A "next" row may still come
            // before it.
            if (shown == 0)
            {
                _rows.Add(new Row
                {
                    Kind = "hint",
                    Name = _q.Length > 0 ? "没有搜到电台：" + _q : "这个分类下还没有电台"
                });
            }

            SyncView();
            // 优先抢焦点顺序：明确给出的行 → 正在播放的那一行 → 第一项。
            int idx = focusIdx >= 0 ? focusIdx : (currentIdx >= 0 ? currentIdx : 0);
            // An explicit focus index past the end, such as 1 on a list with a single row, falls
            // back to 0.
            if (idx >= _rows.Count) idx = 0;
            RadioList.SelectedIndex = idx;
            FocusIndex(idx);
            LiveMsg.Text = _q.Length > 0 ? $"搜索 {_q}，共 {_total} 个电台，第 {_page} 页" : $"{_title}，共 {_total} 个电台，第 {_page} 页";
        }
        catch (ApiException ex)
        {
            _rows.Clear();
            _rows.Add(new Row { Kind = "hint", Name = "加载失败：" + ex.Message });
            SyncView();
            FocusIndex(0);
            LiveMsg.Text = "加载失败：" + ex.Message;
        }
        catch (Exception ex)
        {
            _rows.Clear();
            _rows.Add(new Row { Kind = "hint", Name = "加载失败：" + ex.Message });
            SyncView();
            FocusIndex(0);
            LiveMsg.Text = "加载失败：" + ex.Message;
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// A station counts as a favorite only when "fav" is the number 1. Its line is built right away
    /// with the current playing state.
    /// </summary>
    private static Row BuildRow(JsonElement it)
    {
        var row = new Row
        {
            Kind = "station",
            Id = IntOr(it, "id", 0),
            StationName = Str(it, "name"),
            Url = Str(it, "url"),
            Codec = Str(it, "codec"),
            Region = Str(it, "region"),
            Fav = IntOr(it, "fav", 0) == 1
        };
        row.Name = LineOf(row, RadioPlayer.HasStation && RadioPlayer.CurrentId == row.Id);
        return row;
    }

    private void SyncView()
    {
        // 只改对应下标的值，不用 Clear，避免闪烁。
        while (_view.Count > _rows.Count) _view.RemoveAt(_view.Count - 1);
        for (int i = 0; i < _rows.Count; i++)
        {
            if (i < _view.Count) { if (!ReferenceEquals(_view[i], _rows[i])) _view[i] = _rows[i]; }
            else _view.Add(_rows[i]);
        }
    }

    /// <summary>
    /// Retries up to 20 times, 30 ms apart (about 600 ms in all), because the container for the row
    /// may not exist yet. Task.Delay yields to the dispatcher between attempts.
    /// </summary>
    private async void FocusIndex(int index)
    {
        if (index < 0 || index >= _rows.Count) return;
        try { RadioList.UpdateLayout(); } catch { }
        for (int attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                if (RadioList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem lbi)
                {
                    lbi.Focus();
                    break;
                }
            }
            catch { }
            await Task.Delay(30);
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // 搜索框聚焦时的按键归它管，优先级最高。
        if (SearchBox.IsKeyboardFocusWithin)
        {
            // Enter commits the trimmed text and loads page 1. An empty query returns to category
            // browsing.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                _q = SearchBox.Text.Trim();
                SearchBox.Visibility = Visibility.Collapsed;
                RadioList.Focus();
                _ = LoadAsync(1);
                return;
            }
            // No reload happens here, so rows from the earlier search stay visible until the next
            // load.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                SearchBox.Text = "";
                _q = "";
                SearchBox.Visibility = Visibility.Collapsed;
                RadioList.Focus();
                LiveMsg.Text = "已取消搜索";
                return;
            }
            return; // 其余按键让 TextBox 自己处理
        }

        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            return;
        }

        // Ctrl+F：展开搜索框直接输入。
        if (ctrl && e.Key == Key.F)
        {
            e.Handled = true;
            SearchBox.Visibility = Visibility.Visible;
            SearchBox.Text = _q;
            SearchBox.Focus();
            SearchBox.SelectAll();
            return;
        }

        // Ctrl+↑ / Ctrl+↓：调音量。
        if (ctrl && e.Key == Key.Up) { e.Handled = true; RadioPlayer.VolumeStep(0.1); return; }
        if (ctrl && e.Key == Key.Down) { e.Handled = true; RadioPlayer.VolumeStep(-0.1); return; }

        if (e.Key == Key.Space)
        {
            e.Handled = true;
            PlayerFocus.TogglePlay();
            return;
        }
        // F：收藏 / 取消收藏当前选中的电台。
        if (e.Key == Key.F) { e.Handled = true; _ = ToggleFavAsync(); return; }
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            RadioPlayer.Stop();
            return;
        }
        if (e.Key == Key.F5)
        {
            e.Handled = true;
            _ = LoadAsync(_page); // 重新拉取当前页，不改页码
            return;
        }
        if (e.Key == Key.Back)
        {
            e.Handled = true;
            Nav.GoBack();
            return;
        }
        // Every key not handled above, apart from Enter, is left for the list's default handling.
        if (e.Key != Key.Enter) return;
        if (RadioList.SelectedItem is not Row r) return;
        e.Handled = true;
        switch (r.Kind)
        {
            case "prev":
                // Asks for row index 1, which is the first station when the target page has a
                // "prev" row.
                _ = LoadAsync(_page - 1, 1);
                break;
            case "next":
                _ = LoadAsync(_page + 1, 1);
                break;
            case "station":
                PlayStation(r);
                break;
            default:
                // 占位行（没数据 / 加载失败）：Enter 切换播放状态。
                RadioPlayer.TogglePlay();
                break;
        }
    }

    /// <summary>
    /// Failures of the "radio_play" report are swallowed, so playback continues whatever the server
    /// answers.
    /// </summary>
    private async void PlayStation(Row r)
    {
        // 先起音，再上报服务器记"最后播放"——上报成不成、慢不慢都不该挡住起音。
        RadioPlayer.Play(r.Id, r.StationName, r.Url, r.Codec);
        try
        {
            await ApiClient.Call("radio_play", new { game_name = SessionState.GameName, radio_id = r.Id }, quiet: true);
        }
        catch (ApiException) { }
        catch { }
    }

    // F：服务器先行，成功后再改本地。
    // 服务器失败就提示，不去动收藏本地数据。
    private async Task ToggleFavAsync()
    {
        // The new favorite state comes from the server reply, not from flipping r.Fav locally.
        // Only ApiException is caught here.
        var r = RadioList.SelectedItem as Row;
        if (r is null || r.Kind != "station") { LiveMsg.Text = "请先选中一个电台"; return; }
        try
        {
            var root = await ApiClient.Call("radio_fav", new { game_name = SessionState.GameName, radio_id = r.Id }, quiet: true);
            // Anything other than the number 1, including a missing "fav" field, is read as not
            // favorited.
            bool fav = root.TryGetProperty("fav", out var fe) && fe.ValueKind == JsonValueKind.Number && fe.GetInt32() == 1;
            r.Fav = fav;
            // Rebuilding the line raises PropertyChanged, so the mark appears without reloading
            // the page.
            r.Name = LineOf(r, RadioPlayer.HasStation && RadioPlayer.CurrentId == r.Id);
            LiveMsg.Text = (fav ? "已收藏：" : "已取消收藏：") + r.StationName;
        }
        catch (ApiException ex)
        {
            LiveMsg.Text = ex.Message;
        }
    }

    private static string Str(JsonElement it, string key)
        => it.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Falls back to dflt for a missing key, a non-number, or a number that TryGetInt32 rejects,
    /// such as 2.5.
    /// </summary>
    private static int IntOr(JsonElement it, string key, int dflt)
        => it.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : dflt;
}
