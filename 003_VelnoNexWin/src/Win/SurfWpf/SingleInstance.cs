/*
 * Call Acquire once at startup, then check IsSecond. The first process keeps a named mutex and
 * creates an auto-reset named event, both keyed by a hash of its executable path. A background
 * thread waits on that event and shows the main window through the WPF dispatcher. A later process
 * only signals the event and sets IsSecond.
 */
using System;
using System.Threading;
using System.Windows;

namespace VelnoNex.Win;

/// <summary>
/// 单实例 + 第二次启动唤醒已运行实例（Windows）。
/// - SurfCenter_win_single_&lt;hash&gt; Mutex：第一个实例获得，后续实例发现已占用；
/// - SurfCenter_win_show_&lt;hash&gt; Named Event：第二个实例 SET，已运行实例显示窗口。
/// </summary>
public static class SingleInstance
{
    private static Mutex? _mutex;
    private static EventWaitHandle? _evt;

    /// <summary>当前进程不是首个实例（应退出）。</summary>
    public static bool IsSecond { get; private set; }

    public static void Acquire()
    {
        try
        {
            // The key depends on the executable path, so copies started from different folders do
            // not block each other.
            var key = KeyOf(Environment.ProcessPath);
            bool createdNew;
            // The mutex is stored in a static field so the handle stays open for the life of the
            // process.
            _mutex = new Mutex(true, "SurfCenter_win_single_" + key, out createdNew);
            if (!createdNew)
            {
                IsSecond = true;
                // 通知已运行实例显示窗口
                try
                {
                    if (EventWaitHandle.TryOpenExisting("SurfCenter_win_show_" + key, out var sig))
                        sig.Set();
                }
                catch { /* 没拿到句柄就不唤醒，直接安静退出 */ }
                return;
            }

            // AutoReset means each Set wakes the waiting thread exactly once.
            _evt = new EventWaitHandle(false, EventResetMode.AutoReset, "SurfCenter_win_show_" + key);
            var th = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // WaitOne blocks with no timeout. An exception from a closed handle ends
                        // the loop.
                        if (!_evt!.WaitOne()) continue;
                        Application.Current?.Dispatcher.BeginInvoke(() =>
                        {
                            try { Tray.ShowMain(); } catch { }
                        });
                    }
                    catch { break; }
                }
            })
            { IsBackground = true, Name = "surf-single-instance" };
            th.Start();
        }
        catch
        {
            IsSecond = false; // 出错时不阻断第一个实例
        }
    }

    private static string KeyOf(string? exe)
    {
        try
        {
            // Lower-casing makes paths that differ only in letter case share a key. An empty or
            // null path maps to "default".
            var lower = (exe ?? "").ToLowerInvariant();
            if (lower.Length == 0) return "default";
            // The hash is 32-bit FNV-1a over UTF-16 chars, and the multiply wraps modulo 2^32. The
            // result is always 8 lowercase hex digits.
            uint h = 2166136261u;
            foreach (var c in lower)
            {
                h ^= c;
                h *= 16777619u;
            }
            return h.ToString("x8");
        }
        catch { return "default"; }
    }
}
