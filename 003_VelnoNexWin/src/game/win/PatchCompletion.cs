/*
 * Handles the main app's side of the file handshake with the updater. MarkStartedOnce turns the id
 * in last.txt into applied and started marker files. LatestAppliedId reports the name of the
 * newest applied marker. Both swallow every exception, so a missing or unreadable folder only
 * means no id or no marker.
 */
using System.IO;

namespace VelnoNex.Win;

/// <summary>
/// 补丁装完后的确认，和更新程序按文件对话（都在 updates\patch 下）：
///   last.txt          PatchInstaller 交给更新程序的补丁 id
///   started\&lt;id&gt;.txt  新版本主窗口打开了——更新程序等它 25 秒，等不到就回滚
///   applied\&lt;id&gt;.txt  这个补丁装上并启动过；回滚时更新程序会删掉它
///   failed\&lt;id&gt;.txt   更新程序记下的失败原因（第一行时间，后面是原因）
/// </summary>
internal static partial class PatchCompletion
{
    /// <summary>最近一次装上的补丁 id，没有就是空串。每个请求都带，所以只看目录、不抛异常。</summary>
    public static string LatestAppliedId()
    {
        try
        {
            var dir = new DirectoryInfo(Path.Combine(PatchInstaller.Root, "applied"));
            if (!dir.Exists) return "";
            // The newest write time wins, so ids do not need to sort by name.
            var last = dir.EnumerateFiles("*.txt").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            return last == null ? "" : Path.GetFileNameWithoutExtension(last.Name);
        }
        catch { return ""; }
    }

    /// <summary>补丁后第一次打开主窗口：记下 applied 和 started，更新程序看到 started 就算新版本启动成功。</summary>
    public static void MarkStartedOnce()
    {
        try
        {
            var last = Path.Combine(PatchInstaller.Root, "last.txt");
            if (!File.Exists(last)) return;
            // Passing the id through SafeId again makes the marker name match the sanitised pkg,
            // stage and runner names.
            var id = PatchInstaller.SafeId(File.ReadAllText(last).Trim());
            foreach (var sub in new[] { "applied", "started" })
            {
                var dir = Path.Combine(PatchInstaller.Root, sub);
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, id + ".txt"), DateTime.Now.ToString("O"));
            }
        }
        catch { }
    }
}
