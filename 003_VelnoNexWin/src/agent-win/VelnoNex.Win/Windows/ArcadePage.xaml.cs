/*
 * A WPF page that runs a server-scripted arcade game: on first load it asks the server for a menu,
 * and each Enter on an action row sends that row's action and params back. Every reply goes
 * through CallAsync, which first plays any "steps" in order with spoken text, sounds and pauses,
 * then has Apply rebuild the row list from "text" and "rows". CallAsync and the key handler share
 * the _busy and _playing flags, which drop new requests and swallow keys while a reply is playing.
 * Announcements go through Say, which updates a live-region text element for screen readers.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>XP 老虎机 / 经典终端弹子机：菜单 + 结果 + 共用同一套声效与按键。</summary>
public partial class ArcadePage : Page
{
    /// <summary>
    /// One list entry. An empty Action marks the leading result-text row; Params keeps the row's
    /// params object as raw JSON text for DoAsync to parse. ToString returns Text so the list shows
    /// the label.
    /// </summary>
    public sealed class Row
    {
        public override string ToString() => Text;
        public string Text { get; set; } = "";
        public string Action { get; set; } = "";
        public string Params { get; set; } = "";
    }

    private readonly string _name = SessionState.GameName;
    private readonly string _game;
    private readonly string _title;
    /// <summary>
    /// _busy drops overlapping calls, _playing makes the key handler swallow input, and _inited
    /// keeps the menu request to the first Loaded, since a kept-alive page raises Loaded again each
    /// time it is shown.
    /// </summary>
    private bool _busy, _playing, _inited;
    /// <summary>
    /// Index among action rows only, not counting the result-text row, so the selection keeps its
    /// place when a reply adds or removes that row.
    /// </summary>
    private int _selServer;
    private bool _hasTextRow;

    public ArcadePage(string game, string title = "")
    {
        InitializeComponent();
        _game = string.IsNullOrWhiteSpace(game) ? "slot" : game.Trim();
        _title = title.Length > 0 ? title : _game;
        Title = _title;
        // C# 级常驻：切走/切回不重建，回来接着摇（同 XpPage）。
        KeepAlive = true;
        Loaded += async (_, _) =>
        {
            if (!_inited) { _inited = true; await MenuAsync(); }
            FocusRows();
        };
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue && !_playing) FocusRows(); };
    }

    private async Task MenuAsync()
        => await CallAsync("arcade_menu", new { game = _game, name = _name, title = _title });

    /// <summary>
    /// Time of the last accepted Enter, used for the 400 ms debounce in OnPreviewKeyDown.
    /// </summary>
    private DateTime _lastActAt = DateTime.MinValue;

    private async Task CallAsync(string action, object prms)
    {
        // Both flags are set before the first await, so a second Enter during a request returns
        // here without calling.
        if (_busy) return; _busy = true; _playing = true;
        try
        {
            var d = await ApiClient.Call(action, prms, 15, playSound: true);
            // A failing step is ignored so the final state is still applied.
            try { await PlayStepsAsync(d); } catch { }
            Apply(d);
        }
        catch (ApiException ex) { Say("出错了：" + ex.Message); }
        finally { _busy = false; _playing = false; }
    }

    private async Task PlayStepsAsync(JsonElement d)
    {
        if (!d.TryGetProperty("steps", out var steps) || steps.ValueKind != JsonValueKind.Array) return;
        foreach (var s in steps.EnumerateArray())
        {
            var t = Str(s, "text");
            // A missing or non-numeric wait means 600 ms, and the delay is clamped to 200–3000 ms:
            // a wait of 5000 gives 3000, and a wait of 50 gives 200.
            var w = s.TryGetProperty("wait", out var wv) && wv.ValueKind == JsonValueKind.Number
                ? (int)wv.GetDouble() : 600;
            if (t.Length > 0) Say(t);
            var keys = ReadSounds(s);
            if (keys.Count > 0) Sound.PlayKeys(keys, 380);
            await Task.Delay(Math.Max(200, Math.Min(w, 3000)));
        }
    }

    /// <summary>
    /// Collects the non-empty string entries of the "sounds" array; other kinds and empty strings
    /// are skipped.
    /// </summary>
    private static List<string> ReadSounds(JsonElement el)
    {
        var keys = new List<string>();
        if (el.TryGetProperty("sounds", out var sv) && sv.ValueKind == JsonValueKind.Array)
            foreach (var s in sv.EnumerateArray())
                if (s.ValueKind == JsonValueKind.String)
                {
                    var k = s.GetString() ?? "";
                    if (k.Length > 0) keys.Add(k);
                }
        return keys;
    }

    private void Apply(JsonElement d)
    {
        var text = Str(d, "text");
        var title = Str(d, "title");
        if (title.Length > 0) Title = title;

        // The optional result text comes first, then the action rows; rows with no text are
        // dropped, and non-object params become "{}".
        var items = new List<Row>();
        if (text.Length > 0) items.Add(new Row { Text = text });
        if (d.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            foreach (var r in rows.EnumerateArray())
            {
                var lbl = Str(r, "text");
                if (lbl.Length == 0) continue;
                items.Add(new Row
                {
                    Text = lbl,
                    Action = Str(r, "action"),
                    Params = r.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object ? p.GetRawText() : "{}",
                });
            }

        // 就地按行校正：与上一帧同位置的操作行保留不参与，焦点不被打回菜单首项（同力量秤）。
        RowList.ApplyRows(items, "default");
        _hasTextRow = text.Length > 0;
        var offset = _hasTextRow ? 1 : 0;
        // Example: result text plus 3 action rows, and a remembered _selServer of 5, which clamps
        // to 2, so selIdx = 1 + 2 = 3.
        int actionCount = items.Count - offset;
        int selIdx = 0;
        if (actionCount > 0)
        {
            _selServer = Math.Max(0, Math.Min(_selServer, actionCount - 1));
            selIdx = offset + _selServer;
        }
        RowList.SelectedIndex = items.Count == 0 ? -1 : Math.Min(selIdx, items.Count - 1);
        if (items.Count == 0) Say("这里还没有内容");

        // Runs after the list is rebuilt. If the last step just said the same text, Say's 2-second
        // repeat check suppresses it.
        if (text.Length > 0) Say(text);
        var keys = ReadSounds(d);
        if (keys.Count > 0) Sound.PlayKeys(keys, 380);
        FocusRows();
    }

    private static string Str(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";

    /// <summary>
    /// Posted at ApplicationIdle so item containers exist after layout. The selected ListBoxItem
    /// itself gets focus, falling back to the list when no container is generated.
    /// </summary>
    private void FocusRows()
    {
        if (RowList.Items.Count == 0) return;
        // 须 RowList 本身拿到键盘焦点，OnPreviewKeyDown 的按键约才收得到（同 XpPage）。
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                RowList.UpdateLayout();
                if (RowList.SelectedIndex < 0) RowList.SelectedIndex = 0;
                var c = RowList.ItemContainerGenerator.ContainerFromIndex(RowList.SelectedIndex) as ListBoxItem;
                if (c != null) c.Focus(); else RowList.Focus();
            }
            catch { }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private string _lastSaid = "";
    private DateTime _lastSaidAt = DateTime.MinValue;
    private void Say(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // The same text within 2 seconds is not announced twice.
        if (text == _lastSaid && (DateTime.Now - _lastSaidAt).TotalSeconds < 2.0) return;
        _lastSaid = text; _lastSaidAt = DateTime.Now;
        try
        {
            if (LiveMsg.Text != text) LiveMsg.Text = text;
            var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(LiveMsg)
                       ?? System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(LiveMsg);
            peer?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
        }
        catch { }
    }

    /// <summary>
    /// The checks run in a fixed order: hotkeys first, then Tab is swallowed, then every key is
    /// swallowed while a reply plays. After that, Esc/Backspace go back, F5 reloads the menu, and
    /// only Enter triggers a row.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        UiKit.RegisterLocal("menu", x => { _ = MenuAsync(); });
        if (UiKit.TryHotkey("arcade", e)) return;

        if (e.Key == Key.Tab) { e.Handled = true; return; } // 焦点锁在列表内

        if (_playing) { e.Handled = true; return; }
        if (e.Key == Key.Escape || e.Key == Key.Back)
        { e.Handled = true; Nav.GoBack(); return; }
        if (e.Key == Key.F5)
        { e.Handled = true; _ = MenuAsync(); return; }
        if (e.Key != Key.Enter) return;

        e.Handled = true;
        var now = DateTime.Now;
        if ((now - _lastActAt).TotalMilliseconds < 400) return;
        _lastActAt = now;
        if (RowList.SelectedItem is not Row r) return;
        if (r.Action.Length == 0) { Say("这是刚才的结果，选下面的操作"); return; }
        // Remembers the action-row position so the reply's Apply can restore the selection.
        _selServer = Math.Max(0, RowList.SelectedIndex - (_hasTextRow ? 1 : 0));
        _ = DoAsync(r);
    }

    private async Task DoAsync(Row r)
    {
        // String params are passed as their string value and any other kind as raw JSON text, so 3
        // arrives as "3". Unparsable Params leave the dictionary empty. The name, game and title
        // keys set afterwards always override same-named params.
        var prms = new Dictionary<string, object?>();
        try
        {
            using var doc = JsonDocument.Parse(r.Params);
            foreach (var p in doc.RootElement.EnumerateObject())
                prms[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
        }
        catch { }
        prms["name"] = _name; prms["game"] = _game; prms["title"] = _title;
        await CallAsync(r.Action, prms);
    }
}
