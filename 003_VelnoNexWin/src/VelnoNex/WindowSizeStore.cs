/*
 * Persists the main window's width and height as window.json in the app data directory. Both Load
 * and Save reject anything below 320 by 240 and swallow all exceptions, so a bad or missing file
 * just means no remembered size.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;

namespace VelnoNex.Win;

/// <summary>窗口尺寸记忆：调过的窗口尺寸，下次启动直接用。只记宽高。</summary>
public static class WindowSizeStore
{
    private static string PathNow() => Path.Combine(AppPaths.DataDir(), "window.json");

    public static (double W, double H)? Load()
    {
        try
        {
            string p = PathNow();
            if (!File.Exists(p)) return null;
            // A file that does not parse throws here and is caught below, returning null.
            var s = System.Text.Json.JsonSerializer.Deserialize<Size>(File.ReadAllText(p));
            // 异常值（0 或者小到看不清）当没记录但不删文件——下次保存会覆盖掉。
            if (s == null || s.W < 320 || s.H < 240) return null;
            return (s.W, s.H);
        }
        catch { return null; }
    }

    public static void Save(double w, double h)
    {
        try
        {
            // 最小化之类的瞬间尺寸会异常地小，不能记下去——下次开出来就成了迷你格子。
            if (w < 320 || h < 240) return;
            string dir = Path.GetDirectoryName(PathNow())!;
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writing to a .tmp file and then moving it over the target means a failed write
            // leaves the previous file intact.
            string tmp = PathNow() + ".tmp";
            // Sizes are rounded to whole units, so 1023.6 is stored as 1024.
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(new Size { W = Math.Round(w), H = Math.Round(h) }));
            File.Move(tmp, PathNow(), overwrite: true);
        }
        catch { }
    }

    private sealed class Size
    {
        public double W { get; set; }
        public double H { get; set; }
    }
}
