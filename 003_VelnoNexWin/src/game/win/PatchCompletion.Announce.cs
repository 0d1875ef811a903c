/*
 * Reports a failed patch install once at startup. It reads the newest failure record by write time
 * and tries to delete every record so the message is not repeated. It then queues the announcement
 * on the UI dispatcher at idle priority, so it runs after higher-priority UI work.
 */
using System.IO;
using System.Windows.Threading;

namespace VelnoNex.Win;

internal static partial class PatchCompletion
{
    /// <summary>上次补丁没装成（更新程序留下了 failed\&lt;id&gt;.txt）就告诉玩家一次，说完把记录删掉。</summary>
    public static void AnnounceIfPending()
    {
        try
        {
            var dir = new DirectoryInfo(Path.Combine(PatchInstaller.Root, "failed"));
            if (!dir.Exists) return;
            var files = dir.GetFiles("*.txt").OrderBy(f => f.LastWriteTimeUtc).ToArray();
            if (files.Length == 0) return;
            var lines = File.ReadAllLines(files[^1].FullName);
            // The first line of the record is the timestamp, so only the lines after it form the
            // reason.
            var reason = string.Join(" ", lines.Skip(1)).Trim();
            foreach (var f in files) { try { f.Delete(); } catch { } }
            var text = "上次的更新补丁没有装成功，已经恢复原版本" + (reason.Length > 0 ? "。原因：" + reason : "");
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                () => MainWindow.Announce(text), DispatcherPriority.ApplicationIdle);
        }
        catch { }
    }
}
