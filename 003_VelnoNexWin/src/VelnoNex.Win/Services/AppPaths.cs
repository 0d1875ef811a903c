using System;
using System.IO;

namespace VelnoNex.Win;

/// <summary>统一的数据目录——一个根、全放一起、可迁移</summary>
public static class AppPaths
{
    static string? _dir;

    /// <summary>数据目录（与 exe 同级的「数据」）；不可写时退到本地应用数据</summary>
    public static string DataDir()
    {
        // The result is cached, so the probe and fallbacks run only on the first call.
        if (_dir != null) return _dir;
        try
        {
            var d = Path.Combine(AppContext.BaseDirectory, "数据");
            Directory.CreateDirectory(d);
            // Writing and deleting a probe file proves the folder is writable. CreateDirectory
            // succeeding on an existing folder does not prove that.
            var probe = Path.Combine(d, ".w");
            File.WriteAllText(probe, ""); File.Delete(probe);
            _dir = d;
        }
        catch
        {
            try
            {
                var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelnoNex");
                Directory.CreateDirectory(d);
                _dir = d;
            }
            catch { _dir = AppContext.BaseDirectory; }
        }
        return _dir;
    }

    /// <summary>v1.3.0.4：自更新下载目录。必须放用户可写目录，避免装在 Program Files 时永远报「无权限下载安装包」。</summary>
    public static string UpdateDir()
    {
        var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // This is not cached: the folder is created on every call, and a failure to create it is
        // thrown to the caller.
        var d = Path.Combine(string.IsNullOrWhiteSpace(lad) ? DataDir() : Path.Combine(lad, "VelnoNex"), "updates");
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>清理遗留在 exe 旁边的 WebView2 数据目录。</summary>
    public static void CleanLegacyWebView2()
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            if (exe.Length == 0) return;
            // The folder name is the exe's file name plus ".WebView2", beside the exe.
            var folder = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(exe) + ".WebView2");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
        catch { }
    }
}
