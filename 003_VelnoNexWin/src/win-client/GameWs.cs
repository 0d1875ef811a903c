// 游戏 WebSocket 连接：接收循环投递到控件的 Dispatcher。
// 服务端要求重新登录（relogin）时不重连。
// 非预期断线按 800ms / 1.5s / 3s / 5s 重连，成功后回调 onReconnect。

using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace VelnoNex.Win;

/// <summary>
/// Owns one client WebSocket at a time, hands each JSON message to the UI thread, and after an
/// unexpected drop swaps in a fresh socket through the same reconnect path.
/// </summary>
public sealed class GameWs : IDisposable
{
    private readonly Dispatcher _disp;
    private readonly Action<JsonElement> _onMsg;
    private readonly Action<string> _onClosed;
    private readonly Action? _onReconnect;
    private readonly string _path;
    /// <summary>
    /// These int flags are set to 1 once: _closed makes onClosed fire once, _bye marks Close,
    /// _noRetry marks a relogin demand.
    /// </summary>
    private int _closed;
    private int _bye;
    private int _noRetry;
    private string _rejectText = "";
    private int _disposed;
    private const int ReconnectTries = 4;
    /// <summary>
    /// One delay per attempt, indexed by attempt number; ReconnectTries matches the four entries.
    /// </summary>
    private static readonly int[] Waits = { 800, 1500, 3000, 5000 };
    private ClientWebSocket _ws = new();
    private CancellationTokenSource _cts = new();

    public bool IsOpen => _ws.State == WebSocketState.Open;
    // 连接以“游戏 WS 地址”拼。
    public static string WsBase() => ApiClient.GameBase.Replace("https://", "wss://").Replace("http://", "ws://");

    private GameWs(string path, Dispatcher disp, Action<JsonElement> onMsg, Action<string> onClosed, Action? onReconnect)
    {
        _path = path;
        _disp = disp;
        _onMsg = onMsg;
        _onClosed = onClosed;
        _onReconnect = onReconnect;
    }

    /// 连上返回连接；失败返回 null（调用方按“连不上”处理）。
    public static async Task<GameWs?> ConnectAsync(string pathAndQuery, Dispatcher disp,
        Action<JsonElement> onMsg, Action<string> onClosed, Action? onReconnect = null)
    {
        var ws = new GameWs(pathAndQuery, disp, onMsg, onClosed, onReconnect);
        // Each attempt gets an 8000 ms limit; on failure the half-built object is disposed and the
        // caller sees null.
        if (await ws.TryConnectFreshAsync(8000))
        {
            _ = Task.Run(ws.ReceiveLoop);
            return ws;
        }
        ws.Dispose();
        return null;
    }

    private async Task<bool> TryConnectFreshAsync(int ms)
    {
        // A new socket is tried separately, so a failed attempt leaves _ws and _cts untouched.
        var ws = new ClientWebSocket();
        try
        {
            using var cts = new CancellationTokenSource(ms);
            string url = WsBase() + _path;
            // URL 里还没有 token 时，用 URL 参数带版本号和 token。
            if (url.IndexOf("token=", StringComparison.Ordinal) < 0)
                url += (url.Contains("?") ? "&" : "?") + "ver=" + Uri.EscapeDataString(AppInfo.Version)
                         + "&token=" + Uri.EscapeDataString(SessionState.ForumToken ?? "");
            // The timeout token cancels a hanging connect, which lands in the catch as failure.
            await ws.ConnectAsync(new Uri(url), cts.Token);
        }
        catch
        {
            try { ws.Dispose(); } catch { }
            return false;
        }
        var old = _ws;
        _ws = ws;
        // A new token source goes with the new socket; the old socket is disposed only after the
        // swap.
        _cts = new CancellationTokenSource();
        try { old.Dispose(); } catch { }
        return true;
    }

    public void Send(object payload)
    {
        // Fire-and-forget: payloads are dropped while not open and send errors are not reported.
        if (!IsOpen) return;
        try
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
            _ = _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token);
        }
        catch { }
    }

    private async Task ReceiveLoop()
    {
        var buf = new byte[64 * 1024];
        // Local copies keep this loop on its own socket even after a reconnect replaces _ws and
        // _cts.
        var ws = _ws;
        var cts = _cts;
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                using var ms = new System.IO.MemoryStream();
                WebSocketReceiveResult r;
                // Frames are appended until EndOfMessage; a Close frame stops early, leaving the
                // stream empty so the message is skipped.
                do
                {
                    r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                if (ms.Length == 0) continue;
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(ms.ToArray()));
                // Cloned so the element stays valid after doc is disposed, since the handler runs
                // later on the dispatcher.
                var el = doc.RootElement.Clone();
                // 登录已拒：不再重连，让页面自己回登录页。
                try
                {
                    if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("relogin", out var ro) &&
                        (ro.ValueKind == JsonValueKind.Number ? ro.GetInt32() != 0 : ro.ValueKind == JsonValueKind.True))
                    {
                        _noRetry = 1;
                        _rejectText = el.TryGetProperty("text", out var rt) ? rt.GetString() ?? "" : "";
                        Logs.W("ws", "服务端要求重新登录：" + _rejectText);
                    }
                }
                catch { }
                _disp.BeginInvoke(new Action(() =>
                {
                    try { _onMsg(el); } catch { }
                }));
            }
        }
        catch { }

        // A closed or disposed socket and a relogin demand end here; any other exit from the loop
        // starts reconnecting.
        if (_bye == 1 || _disposed == 1) return;  // 主动断开，不报
        if (_noRetry == 1) return;  // 服务端要求重新登录，不重连
        _ = Task.Run(ReconnectLoop);
    }

    private async Task ReconnectLoop()
    {
        for (int i = 0; i < ReconnectTries; i++)
        {
            if (_bye == 1 || _disposed == 1) return;
            // With all four waits the delays add up to 10.3 seconds, plus up to 8 seconds per
            // connect attempt.
            try { await Task.Delay(Waits[i]); } catch { return; }
            if (_bye == 1 || _disposed == 1) return;
            if (await TryConnectFreshAsync(8000))
            {
                // onReconnect runs on the UI thread, then a new receive loop reads the swapped-in
                // socket.
                try { _disp.BeginInvoke(new Action(() => { try { _onReconnect?.Invoke(); } catch { } })); } catch { }
                _ = Task.Run(ReceiveLoop);
                return;
            }
        }
        Finish("和服务器的连接断了（自动重连 " + ReconnectTries + " 次都没连上）");
    }

    private void Finish(string why)
    {
        // Exchange returns the old value, so only the first caller reports the close.
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        try { _disp.BeginInvoke(new Action(() => { try { _onClosed(why); } catch { } })); } catch { }
    }

    public void Close()
    {
        // Set before closing so the ending receive loop does not reconnect.
        _bye = 1;
        try
        {
            if (_ws.State == WebSocketState.Open)
                _ = _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", _cts.Token);
        }
        catch { }
        Dispose();
    }

    public void Dispose()
    {
        // Marks disposal first so pending reconnect checks stop, then cancels pending I/O.
        _disposed = 1;
        try { _cts.Cancel(); } catch { }
        try { _ws.Dispose(); } catch { }
    }
}
