/*
 * Lowers the volume of music, radio and registered page media while the screen reader speaks.
 * Start launches one background thread that polls every _pollMs. It ducks when the feature is on,
 * some media is active and the reader is speaking, and it sets every output only when that
 * condition changes. Attach adds page media as Sink callbacks, and each poll drops any Sink whose
 * Alive returns false or throws. Configure and Toggle restore full volume at once when they turn
 * the feature off.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace VelnoNex.Win;

/// <summary>读屏闪避（默认开）：读屏在说话且有媒体在播时，把音乐、电台和已注册的页面媒体压到 DuckTo（默认 30%），
/// 读屏停了拉回 100%。</summary>
public static class Ducking
{
    public static bool Enabled { get; private set; } = true;
    private static double DuckTo = 0.30;   // 压到的系数，默认 30%
    /// <summary>
    /// Configure accepts 0 to 2000 for this; within this class it is only reported by SelfTest.
    /// </summary>
    private static int _fadeMs = 140;      // 渐变时长：默认 140ms
    /// <summary>
    /// Configure accepts 50 to 1000 ms.
    /// </summary>
    private static int _pollMs = 120;

    /// <summary>各页面注册的「页面主动媒体」（视频、直播等），每一路给出是否在播、如何设系数、持有者是否还在。</summary>
    private static readonly List<Sink> _sinks = new();

    private sealed class Sink
    {
        /// <summary>
        /// These defaults make an unset callback harmless: never busy, ignores volume, always
        /// alive.
        /// </summary>
        public Func<bool> Busy = () => false;
        public Action<double> Set = _ => { };
        public Func<bool> Alive = () => true;   // 持有者消失时由轮询顺手剔除
    }

    /// <summary>给设置与诊断显示的当前状态文案。</summary>
    public static string StateText
    {
        get
        {
            if (!Enabled) return "闪避已关";
            if (!Ducked) return "闪避已开";
            return "闪避中（读屏在说话，已压低音量）";
        }
    }

    /// <summary>当前是否处于压低状态。</summary>
    public static bool Ducked => _ducked;

    private static bool _ducked;

    /// <summary>当前压制系数：压低时为 DuckTo，否则为 1。</summary>
    public static double Factor => _ducked ? DuckTo : 1.0;

    /// <summary>注册一路「页面主动媒体」。持有者消失后由 alive 返回 false 让轮询剔除。</summary>
    public static void Attach(Func<bool> busy, Action<double> set, Func<bool> alive)
    {
        var sink = new Sink { Busy = busy, Set = set, Alive = alive };
        lock (_sinks) _sinks.Add(sink);
        // A sink that registers while ducking is active gets the lowered factor immediately
        // instead of waiting for the next change.
        try { if (_ducked) set(DuckTo); } catch { }     // 页面进来时若正在压制，立即带上它
    }

    /// <summary>诊断用：当前挂着几路页面媒体。</summary>
    public static int SinkCount()
    {
        lock (_sinks) return _sinks.Count;
    }

    private static bool AnySinkBusy()
    {
        lock (_sinks)
        {
            // Dead sinks, and sinks whose Alive throws, are removed under the lock before the busy
            // check. A sink whose Busy throws counts as not busy.
            _sinks.RemoveAll(s => { try { return !s.Alive(); } catch { return true; } });
            foreach (var s in _sinks)
                try { if (s.Busy()) return true; } catch { }
        }
        return false;
    }

    private static void ApplySinks(double factor)
    {
        lock (_sinks)
            foreach (var s in _sinks)
                try { s.Set(factor); } catch { }
    }

    public static void Configure(bool on, double to, int fadeMs, int pollMs)
    {
        Enabled = on;
        // Values out of range are ignored and the previous setting stays. For example, to = 0.02
        // leaves DuckTo at 0.30.
        if (to is >= 0.05 and <= 1.0) DuckTo = to;
        if (fadeMs is >= 0 and <= 2000) _fadeMs = fadeMs;
        if (pollMs is >= 50 and <= 1000) _pollMs = pollMs;
        if (!Enabled && _ducked)            // 关掉就立刻拉回，不等下一轮轮询
        {
            _ducked = false;
            MusicPlayer.SetDuck(1f);
            RadioPlayer.SetDuck(1.0);
            ApplySinks(1.0);
        }
    }

    private static int _started;                   // Interlocked：至多启动 1 个轮询线程

    public static void Start()
    {
        // 保证同一进程里至多 1 个 loop
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        new Thread(Loop) { IsBackground = true, Name = "ducking" }.Start();
    }

    private static void Loop()
    {
        while (true)
        {
            try
            {
                // Because of short-circuit evaluation, AnySinkBusy, and the pruning inside it,
                // runs only when neither music nor radio is active.
                bool media = MusicPlayer.HasTrack || RadioPlayer.HasStation || AnySinkBusy();
                bool shouldDuck = Enabled && media && ScreenReader.IsSpeaking();
                // Outputs are set only on a change of state. While the reader keeps talking over
                // music, later polls leave the 0.30 factor alone.
                if (shouldDuck && !_ducked)
                {
                    _ducked = true;
                    MusicPlayer.SetDuck((float)DuckTo);
                    RadioPlayer.SetDuck(DuckTo);
                    ApplySinks(DuckTo);
                    try
                    {
                        Logs.W("duck", "压低 → BASS=" + (MusicPlayer.HasTrack ? "在放" : "空闲") + "(系数" + MusicPlayer.DuckFactor.ToString("0.00") + ") | 电台=" + (RadioPlayer.HasStation ? "有台" : "空闲") + "(系数" + RadioPlayer.DuckFactor.ToString("0.00") + ") | 页面媒体=" + SinkCount());
                    }
                    catch { }
                }
                else if (!shouldDuck && _ducked)
                {
                    _ducked = false;
                    MusicPlayer.SetDuck(1f);
                    RadioPlayer.SetDuck(1.0);         // 恢复 100%（读屏念完了）
                    ApplySinks(1.0);
                    try
                    {
                        Logs.W("duck", "恢复 → 音量拉回 " + (DuckTo * 100).ToString("0") + "% → 100%");
                    }
                    catch { }
                }
            }
            catch { }
            // _pollMs is read again on each pass, so a new interval from Configure applies after
            // the current sleep.
            Thread.Sleep(_pollMs);
        }
    }


    /// <summary>快捷键切换开关。切成关时立刻拉回 100%。</summary>
    public static void Toggle()
    {
        // Turning the feature off while ducked restores all outputs at once, just as Configure
        // does.
        Enabled = !Enabled; if (!Enabled && _ducked) { _ducked = false; MusicPlayer.SetDuck(1f); RadioPlayer.SetDuck(1.0); ApplySinks(1.0); }
        try { Logs.W("duck", "ALT+D → " + (Enabled ? "开" : "关") + "（当前系数 " + Factor.ToString("0.00") + "；BASS=" + (MusicPlayer.HasTrack ? "在放" : "空闲") + "；电台=" + (RadioPlayer.HasStation ? "有台" : "空闲") + "）"); } catch { }
        MainWindow.Announce("读屏说话时压低音乐：" + (Enabled ? "已打开" : "已关闭"));
    }

    public static string SelfTest()
    {
        // Calling SelfTest also starts the polling thread if it is not already running.
        Start();
        bool speaking = ScreenReader.IsSpeaking();
        return "闪避：开关=" + (Enabled ? "开" : "关")
             + "；压到 " + (DuckTo * 100).ToString("0") + "%"
             + "、过渡 " + _fadeMs + "ms"
             + "、每 " + _pollMs + "ms 查一次"
             + "；读屏此刻" + (speaking ? "正在说话" : "没在说话")
             + "；音乐闪避系数=" + MusicPlayer.DuckFactor.ToString("0.00");
    }
}
