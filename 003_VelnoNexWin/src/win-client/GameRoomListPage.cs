// 房间列表：进入游戏前的选桌页。

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class GameRoomListPage : Page
{
    /// <summary>
    /// One row of RoomList; Id 0 is the quick-start or create row kept at index 0, positive Ids are
    /// server tables, and ToString returns Text so the list shows it.
    /// </summary>
    public sealed class Item
    {
        public int Id { get; set; }
        public string Text { get; set; } = "";
        public string Status { get; set; } = "";
        public string Act { get; set; } = "";
        public int Players { get; set; }
        public override string ToString() => Text;
    }

    private readonly string _game;
    /// <summary>
    /// Rows in display order; _byId points at the same Item objects, so updates made through it
    /// change these rows in place.
    /// </summary>
    private readonly List<Item> _items = new();
    private readonly Dictionary<int, Item> _byId = new();
    private GameWs? _ws;
    /// <summary>
    /// Route template from the server's "open" field, with {id} replaced by the table id in Enter;
    /// when empty, Enter builds a board route itself.
    /// </summary>
    private string _openTpl = "";
    /// <summary>
    /// Text and action of the tables entry whose status is "create"; they decide what row 0 shows
    /// and whether Enter creates a room.
    /// </summary>
    private string _createText = "";
    private string _createAct = "";
    private bool _busy;
    /// <summary>
    /// Makes the hint, focus and spoken welcome happen only for the first tables message.
    /// </summary>
    private bool _welcomed;
    /// <summary>
    /// Default texts by key; PickTexts can replace them from the server, and "table" holds {} for
    /// the table number.
    /// </summary>
    private readonly Dictionary<string, string> _t = new()
    {
        ["quick"] = "快速开局", ["table"] = "第 {} 桌", ["idle"] = "空闲", ["waiting"] = "等待中",
        ["full"] = "已满", ["playing"] = "对局中", ["connecting"] = "正在连房间列表…",
        ["connect_fail"] = "连不上房间列表，按回车重试", ["full_tip"] = "这桌满了，换一桌", ["playing_tip"] = "这桌正在对局，换一桌", ["no_room"] = "现在没有空桌，稍后再来",
        ["hint"] = "↑↓ 选桌，回车进桌，退格返回", ["entered"] = "房间列表。",
    };
    /// <summary>
    /// A missing or empty entry yields the key itself, e.g. T("abc") returns "abc".
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) && v.Length > 0 ? v : key;
    private void PickTexts(JsonElement data)
    {
        if (!data.TryGetProperty("texts", out var te) || te.ValueKind != JsonValueKind.Object) return;
        // Only non-empty string values overwrite a default, so the server cannot blank or retype a
        // text.
        foreach (var pr in te.EnumerateObject()) if (pr.Value.ValueKind == JsonValueKind.String) { var v = pr.Value.GetString() ?? ""; if (v.Length > 0) _t[pr.Name] = v; }
    }
    private string _lastSaid = "";
    /// <summary>
    /// MinValue means the first Say is never held back by the two-second repeat check.
    /// </summary>
    private System.DateTime _lastSaidAt = System.DateTime.MinValue;

    public GameRoomListPage(string game, string title = "")
    {
        InitializeComponent();
        // A blank game name falls back to "gobang".
        _game = string.IsNullOrWhiteSpace(game) ? "gobang" : game.Trim();
        Title = title.Length > 0 ? title : "房间列表";
        KeepAlive = true; // 返回时不销毁，选择保持
        // Loaded runs each time the kept-alive page is shown again, so every return reconnects;
        // Unloaded closes the socket.
        Loaded += async (_, _) => { await ConnectAsync(); FocusList(); };
        Unloaded += (_, _) => CloseWs();
    }

    private async Task ConnectAsync()
    {
        // Dropping any earlier socket first leaves at most one live connection per page.
        CloseWs();
        MsgText.Text = T("connecting");
        _ws = await GameWs.ConnectAsync("/ws/lobby?mode=" + Uri.EscapeDataString(_game), Dispatcher, OnMessage, why =>
        {
            // Called when the socket gives up; Enter then retries because IsOpen is false.
            MsgText.Text = why + "，按回车重试";
            Say(MsgText.Text);
        });
        if (_ws is null)
        {
            MsgText.Text = T("connect_fail");
            Say(MsgText.Text);
            // Existing rows stay on failure; only an empty list gets a single quick row so Enter
            // has a selection to retry with.
            if (_items.Count == 0)
            {
                _items.Add(new Item { Id = 0, Text = T("quick") });
                RoomList.ApplyRows(_items, "default");
                RoomList.SelectedIndex = 0;
            }
        }
    }

    private void CloseWs()
    {
        try { _ws?.Close(); } catch { }
        _ws = null;
    }

    private void OnMessage(JsonElement msg)
    {
        // A missing or non-string type becomes "" and matches no case, so the message is ignored.
        string type = msg.TryGetProperty("type", out var ty) && ty.ValueKind == JsonValueKind.String ? ty.GetString()! : "";
        switch (type)
        {
            case "tables":
                HandleTables(msg);
                break;
            case "error":
                string err = msg.TryGetProperty("text", out var et) && et.ValueKind == JsonValueKind.String ? et.GetString()! : "";
                if (err.Length > 0) Say(err);
                break;
        }
    }

    private void HandleTables(JsonElement msg)
    {
        // Handles a tables snapshot in three passes over the array: find the create entry, collect
        // positive ids, then rewrite the text of known rows.
        PickTexts(msg);
        if (msg.TryGetProperty("open", out var oj) && oj.ValueKind == JsonValueKind.String) _openTpl = oj.GetString()!;
        var serverIds = new List<int>();
        bool hasTablesArr = msg.TryGetProperty("tables", out var tablesEl) && tablesEl.ValueKind == JsonValueKind.Array;
        string cText = "", cAct = "";
        if (hasTablesArr) foreach (var t in tablesEl.EnumerateArray())
        {
            string st = t.TryGetProperty("status", out var s0) ? s0.GetString() ?? "" : "";
            if (st != "create") continue;
            cText = t.TryGetProperty("text", out var ct0) ? ct0.GetString() ?? "" : "";
            cAct = t.TryGetProperty("act", out var ca0) ? ca0.GetString() ?? "" : "";
            break;
        }
        _createText = cText; _createAct = cAct;

        if (hasTablesArr) foreach (var t in tablesEl.EnumerateArray())
        {
            // Ids are read as double and truncated; missing or non-number ids become 0 and are not
            // collected.
            int id = t.TryGetProperty("id", out var i0) && i0.ValueKind == JsonValueKind.Number ? (int)i0.GetDouble() : 0;
            if (id > 0) serverIds.Add(id);
        }

        // The rows are rebuilt only when the id set changes: known {1,2} with server [2,1] keeps
        // the rows, server [1,3] rebuilds them.
        bool same = serverIds.Count == _byId.Count;
        if (same) foreach (int id in serverIds) if (!_byId.ContainsKey(id)) { same = false; break; }
        if (!same || _items.Count == 0)
        {
            _items.Clear();
            _byId.Clear();
            _items.Add(new Item { Id = 0, Text = _createText.Length > 0 ? _createText : T("quick"), Status = _createAct.Length > 0 ? "create" : "", Act = _createAct });
            foreach (int id in serverIds)
            {
                var it = new Item { Id = id };
                _items.Add(it);
                _byId[id] = it;
            }
            RoomList.ApplyRows(_items, "default");
        }
        if (_items.Count > 0)
        {
            // Row 0 is refreshed on every message, even without a rebuild, because the create text
            // or action may change.
            _items[0].Text = _createText.Length > 0 ? _createText : T("quick");
            _items[0].Status = _createAct.Length > 0 ? "create" : "";
            _items[0].Act = _createAct;
        }
        // 选中项不重排；只改 _items 行的文字。
        if (hasTablesArr) foreach (var t in tablesEl.EnumerateArray())
        {
            int id = t.TryGetProperty("id", out var i0) && i0.ValueKind == JsonValueKind.Number ? (int)i0.GetDouble() : 0;
            // Ids with no row, including 0, are skipped.
            if (!_byId.TryGetValue(id, out var it)) continue;
            string status = t.TryGetProperty("status", out var s0) && s0.ValueKind == JsonValueKind.String ? s0.GetString()! : "idle";
            int players = t.TryGetProperty("players", out var pl) && pl.ValueKind == JsonValueKind.Number ? (int)pl.GetDouble() : 0;
            it.Status = status;
            it.Players = players;
            // Unknown statuses show the idle text while Status keeps the raw value.
            string st = status switch { "waiting" => T("waiting"), "full" => T("full"), "playing" => T("playing"), _ => T("idle") };
            string text = t.TryGetProperty("text", out var tx) ? tx.GetString() ?? "" : "";
            it.Text = (text.Length > 0 ? text : T("table").Replace("{}", id.ToString())) + "　" + st;
        }
        int keep = RoomList.SelectedIndex;
        RoomList.ApplyRows(_items, "default");
        // The index is restored by position after ApplyRows; -1 becomes 0.
        RoomList.SelectedIndex = keep >= 0 ? keep : 0;
        if (_welcomed) return;
        _welcomed = true;
        MsgText.Text = T("hint");
        FocusList();
        Say(T("entered") + T("hint"));
    }

    private void FocusList()
    {
        // ApplicationIdle lets the row containers exist before focusing; focusing the ListBoxItem
        // puts keyboard focus on the selected row itself.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            try
            {
                RoomList.UpdateLayout();
                int i = RoomList.SelectedIndex < 0 ? 0 : RoomList.SelectedIndex;
                if (RoomList.ItemContainerGenerator.ContainerFromIndex(i) is ListBoxItem li) li.Focus();
                else RoomList.Focus();
            }
            catch { }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// 通过 LiveMsg 的 AutomationPeer 派发 LiveRegionChanged，让读屏播报；2 秒内相同文字不重复。
    private void Say(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // The same text within two seconds is dropped; different text is always spoken.
        if (text == _lastSaid && (System.DateTime.Now - _lastSaidAt).TotalSeconds < 2.0) return;
        _lastSaid = text;
        _lastSaidAt = System.DateTime.Now;
        try
        {
            if (LiveMsg.Text != text) LiveMsg.Text = text;
            var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(LiveMsg)
                       ?? System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(LiveMsg);
            peer?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
        }
        catch { }
    }

    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab is swallowed so focus stays in the list.
        if (e.Key == Key.Tab) { e.Handled = true; return; }
        if (e.Key == Key.Back || e.Key == Key.Escape) { e.Handled = true; Nav.GoBack(); return; }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        if (RoomList.SelectedItem is not Item item) return;
        // Enter while disconnected acts as the retry the connect-fail text asks for.
        if (_ws is null || !_ws.IsOpen) { await ConnectAsync(); return; }
        if (item.Id == 0)
        {
            // Row 0 creates a room when the server supplied an action, otherwise joins the first
            // open table.
            if (item.Status == "create" && item.Act.Length > 0) await CreateRoomAsync(item.Act);
            else QuickJoin();
            return;
        }
        if (item.Status == "full") { Say(T("full_tip")); return; }
        if (item.Status == "playing") { Say(T("playing_tip")); return; }
        Enter(item.Id);
    }

    private void QuickJoin()
    {
        // A waiting table is preferred over an idle one, each picked by list order.
        var pick = _items.FirstOrDefault(x => x.Id > 0 && x.Status == "waiting")
                   ?? _items.FirstOrDefault(x => x.Id > 0 && x.Status == "idle");
        if (pick is null) { Say(T("no_room")); return; }
        Enter(pick.Id);
    }

    private async System.Threading.Tasks.Task CreateRoomAsync(string action)
    {
        try
        {
            var data = await ApiClient.Call(action, new { }, 15, true);
            string route = data.TryGetProperty("route", out var r) ? r.GetString() ?? "" : "";
            // A route from the server means the room exists, so navigation goes there; otherwise
            // the server text or a default failure message is spoken.
            if (route.Length > 0) { Nav.GoForce(route); return; }
            string text = data.TryGetProperty("text", out var t) ? t.GetString() ?? "创建房间失败" : "创建房间失败";
            Say(text);
        }
        catch (System.Exception e)
        {
            // Any exception is spoken rather than thrown out of the key handler.
            Say("创建房间失败：" + e.Message);
        }
    }

    private void Enter(int tableId)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // Without a template, game gobang and table 5 gives "board?game=gobang&table=5".
            Nav.GoForce(_openTpl.Length > 0
                ? _openTpl.Replace("{id}", tableId.ToString())
                : "board?game=" + Uri.EscapeDataString(_game) + "&table=" + tableId);
        }
        finally { _busy = false; }
    }
}
