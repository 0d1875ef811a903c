/*
 * Polls the server every 15 seconds on a dispatcher timer while started, sending the latest audio
 * event cursor with each notify_poll call. If a reply's notices array is not empty, one
 * notification sound plays, and each notice is handed to Tray.Notice. _busy skips a tick while the
 * previous poll is still pending. Stop clears the timer, so a reply that arrives afterwards is
 * dropped.
 */
using System.Text.Json;
using System.Windows.Threading;

namespace VelnoNex.Win;

/// <summary>后台通知：登录后每隔一会儿问一次服务端有没有新消息，有就挂托盘气泡、响提示音、念出来（Tray.Notice）。
/// 主界面收进托盘也照常跑；登出、退出时停。
/// 声音事件按游标续取：每次 /api/call 的回包带 audio_event_cursor，ApiClient 收到就记到这里，下次问时带上，只拿新的。</summary>
public static class Notifier
{
    const int PollSeconds = 15;
    static DispatcherTimer? _timer;
    static bool _busy;
    /// <summary>
    /// Updated from outside through SetAudioEventCursor; it is 0 until the first update.
    /// </summary>
    static int _cursor;

    public static void SetAudioEventCursor(int cursor) => _cursor = cursor;

    /// <summary>登录成功 / 回主页都会调；已经在跑就不再叠。</summary>
    public static void Start()
    {
        if (_timer != null) return;
        // Ticks run on the dispatcher of the thread that calls Start.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(PollSeconds) };
        _timer.Tick += async (_, _) => await PollAsync();
        _timer.Start();
        _ = PremiumPresence.MarkOnlineAsync();   // 跟退出时的 NotifyOfflineAsync 成对
    }

    public static void Stop()
    {
        _timer?.Stop();
        // Nulling the timer is what allows Start to run again, and it tells a pending poll to
        // discard its result.
        _timer = null;
    }

    static async Task PollAsync()
    {
        if (_busy) return;   // 上一次还没回来
        _busy = true;
        try
        {
            // 回包里的 audio_events / say 等由 ApiClient 照常处理；这里只管 notices。
            var r = await ApiClient.Call("notify_poll", new { audio_event_cursor = _cursor });
            if (_timer == null) return;   // 等回包的时候已经登出了
            if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("notices", out var ns) || ns.ValueKind != JsonValueKind.Array) return;
            // One sound per poll no matter how many notices arrive: three notices give one sound
            // and three tray notices.
            if (ns.GetArrayLength() > 0) SpatialCue.PlaySfx("eff_notify", 0, AudioCfg.NotificationVolume);
            foreach (var n in ns.EnumerateArray())
                Tray.Notice(UiKit.Str(n, "title"), UiKit.Str(n, "text"), UiKit.Str(n, "say"));
        }
        catch { /* 轮询失败就算了，下一轮再问 */ }
        finally { _busy = false; }
    }
}
