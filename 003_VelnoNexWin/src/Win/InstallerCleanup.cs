/*
 * Deletes old installer executables from Downloads, the update folder's auto subfolder and the
 * temp folder, then removes stale patch working directories. StartOnce runs this cleanup once per
 * process on a thread-pool task and swallows all errors. CleanLegacy can also be called directly
 * and returns the number of files it deleted. IsLegacyInstaller decides from name patterns and
 * from the file's product name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelnoNex.Win;

public static class InstallerCleanup
{
    /// <summary>
    /// Files with this prefix are never treated as legacy, so manually downloaded installers
    /// survive cleanup.
    /// </summary>
    public const string ManualInstallerPrefix = "冲浪娱乐中心-手动下载-";
    private static readonly Regex LegacyAscii = new(@"^win_\d+(?:\.\d+){3}_setup\.exe$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex LegacyChinese = new(@"^冲浪娱乐中心.*安装包(?:\(测试\))?\.exe$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static int _started;

    public static void StartOnce()
    {
        // Interlocked.Exchange lets only the first caller start the task, even when several
        // threads call at once.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(() => { try { CleanLegacy(); } catch { } });
    }

    public static int CleanLegacy()
    {
        // Distinct ignores case, so a folder is not scanned twice when two entries resolve to the
        // same path.
        var directories = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            Path.Combine(AppPaths.UpdateDir(), "auto"),
            Path.GetTempPath()
        }.Distinct(StringComparer.OrdinalIgnoreCase);
        var removed = 0;
        foreach (var directory in directories)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) continue;
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(directory, "*.exe"); }
            catch { continue; }
            foreach (var file in files)
            {
                if (!IsLegacyInstaller(file)) continue;
                // A locked file gets up to five tries with 200 ms pauses between them and no pause
                // after the last. After that the file is left in place and not counted.
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    try { File.Delete(file); removed++; break; }
                    catch { if (attempt < 4) Thread.Sleep(200); }
                }
            }
        }
        CleanOldPatchRunners();
        return removed;
    }

    /// <summary>
    /// Deletes subdirectories of runner and stage that were last written more than an hour ago, so
    /// recently touched ones are kept. Each failure is skipped individually.
    /// </summary>
    private static void CleanOldPatchRunners()
    {
        foreach (var child in new[] { "runner", "stage" })
        {
            var root = Path.Combine(AppPaths.UpdateDir(), "patch", child);
            if (!Directory.Exists(root)) continue;
            try
            {
                foreach (var directory in Directory.EnumerateDirectories(root))
                {
                    try
                    {
                        if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(directory) > TimeSpan.FromHours(1))
                            Directory.Delete(directory, true);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// A plain setup.exe counts only when its product name contains the brand name. A name-pattern
    /// match counts even when the version info can't be read.
    /// </summary>
    public static bool IsLegacyInstaller(string path)
    {
        var name = Path.GetFileName(path);
        if (name.StartsWith(ManualInstallerPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        var namePattern = LegacyAscii.IsMatch(name) || LegacyChinese.IsMatch(name);
        if (!namePattern && !name.Equals("setup.exe", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            var product = FileVersionInfo.GetVersionInfo(path).ProductName ?? "";
            if (product.Contains("冲浪娱乐中心", StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return namePattern;
    }
}
