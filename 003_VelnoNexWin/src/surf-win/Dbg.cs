/*
 * Each Log call checks for the marker file again, so logging starts or stops while running, and
 * all file errors are swallowed.
 */
using System;
using System.IO;

namespace VelnoNex.Win;

/// <summary>按需排障日志：数据目录里有 debug.on 文件时，把关键事件追加到 debug.log。没有时几乎零开销。</summary>
public static class Dbg
{
    private static string Memo() => Path.Combine(AppPaths.DataDir(), "debug.log");

    public static bool On
    {
        get
        {
            try { return File.Exists(Path.Combine(AppPaths.DataDir(), "debug.on")); } catch { return false; }
        }
    }

    public static void Log(string tag, string text)
    {
        if (!On) return;
        // Each line is a local time of day to the millisecond, the tag, then the text.
        try { File.AppendAllText(Memo(), DateTime.Now.ToString("HH:mm:ss.fff") + " " + tag + " " + text + "\n"); } catch { }
    }
}
