/*
 * Stages a downloaded patch for the external updater and starts the updater elevated. Prepare
 * extracts the package into stage\<id> and pulls the delete list out of it. It then marks the
 * stage with patch.done, copies the updater files into runner\<id> and writes job.json there.
 * PrepareAndLaunch starts the updater on that job and records the id in last.txt for
 * PatchCompletion. Every folder name goes through SafeId, so the package, stage, runner and marker
 * names line up.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelnoNex.Win;

/// <summary>
/// 补丁安装的客户端一半：把下载好的补丁包解到 stage，写好更新程序的任务文件，
/// 把更新程序从安装目录拷到 runner 里再拉起（它要覆盖安装目录里的文件，包括它自己），
/// 然后由调用方退出主程序。目录和更新程序约定一致：%LOCALAPPDATA%\VelnoNex\updates\patch 下的
/// pkg（补丁包）、stage（解包）、runner（更新程序副本）、last.txt（刚交给更新程序的补丁 id）。
/// 补丁包里的 patch.delete 是要删掉的旧文件清单（一行一个相对路径），读完从 stage 里拿掉，不拷进安装目录。
/// </summary>
internal static class PatchInstaller
{
    /// <summary>
    /// Root of all patch folders; this class and PatchCompletion both build their paths from it.
    /// </summary>
    internal static string Root => Path.Combine(AppPaths.UpdateDir(), "patch");

    /// <summary>补丁包下载到哪里：pkg\&lt;id&gt;.zip（更新程序装完按同一个名字删掉）。</summary>
    public static string PackagePath(string patchId) => Path.Combine(Root, "pkg", SafeId(patchId) + ".zip");

    /// <summary>解包、写任务文件、拉起更新程序。更新程序等本进程退出后才动手。</summary>
    public static void PrepareAndLaunch(string packagePath, string patchId, string targetVersion)
    {
        var job = Prepare(packagePath, patchId, targetVersion);
        var runner = Path.GetDirectoryName(job)!;
        Process.Start(new ProcessStartInfo(Path.Combine(runner, "SurfUpdater.exe"), "--job \"" + job + "\"")
        {
            UseShellExecute = true,
            Verb = "runas",   // 要覆盖 Program Files 里的安装目录；它重启主程序时再降回普通权限
            WorkingDirectory = runner
        });
        // 更新程序已经接手：新版本第一次打开主窗口时凭它报「已启动」（runner 目录名就是补丁 id）
        File.WriteAllText(Path.Combine(Root, "last.txt"), Path.GetFileName(runner));
    }

    /// <summary>解包到 stage\&lt;id&gt;，拷更新程序到 runner\&lt;id&gt;，写 runner\&lt;id&gt;\job.json，返回任务文件路径。</summary>
    internal static string Prepare(string packagePath, string patchId, string targetVersion)
    {
        // 下载器在服务端没给 id 时按时间起了包名，沿用它，pkg/stage/started 才对得上
        if (patchId.Length == 0) patchId = Path.GetFileNameWithoutExtension(packagePath);
        var id = SafeId(patchId);

        var stage = Path.Combine(Root, "stage", id);
        // The stage is emptied first so files from an earlier attempt with the same id are not
        // carried into the install.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        Directory.CreateDirectory(stage);
        ZipFile.ExtractToDirectory(packagePath, stage, true);
        var delete = Array.Empty<string>();
        var list = Path.Combine(stage, "patch.delete");
        if (File.Exists(list))
        {
            // Lines are trimmed and blank lines dropped, so a trailing newline adds no empty path.
            delete = File.ReadAllLines(list).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            File.Delete(list);
        }
        File.WriteAllText(Path.Combine(stage, "patch.done"), targetVersion);

        var appDir = AppContext.BaseDirectory;
        var runner = Path.Combine(Root, "runner", id);
        Directory.CreateDirectory(runner);
        // Only top-level files are scanned, and every updater file plus libzstd.dll is matched
        // case-insensitively.
        foreach (var file in Directory.EnumerateFiles(appDir))
        {
            var name = Path.GetFileName(file);
            if (name.StartsWith("SurfUpdater.", StringComparison.OrdinalIgnoreCase) || name.Equals("libzstd.dll", StringComparison.OrdinalIgnoreCase))
                File.Copy(file, Path.Combine(runner, name), true);
        }

        var job = Path.Combine(runner, "job.json");
        // patchId keeps the id as given, while the folder paths use the sanitised one; parentPid
        // is this process's own id.
        File.WriteAllText(job, JsonSerializer.Serialize(new
        {
            parentPid = Environment.ProcessId,
            appDir,
            appExe = Environment.ProcessPath ?? "",
            stageDir = stage,
            patchId,
            targetVersion,
            restart = true,
            delete
        }));
        return job;
    }

    /// <summary>和更新程序同一条规则：补丁 id 只留字母数字和 ._-，空了就叫 patch。</summary>
    internal static string SafeId(string id)
    {
        // Example: "v1.2 beta/1" becomes "v1.2_beta_1", while "..//" becomes ".._", trims to empty
        // and falls back to patch.
        var s = Regex.Replace(id ?? "", "[^A-Za-z0-9._-]+", "_").Trim('.', '_');
        return s.Length > 0 ? s : "patch";
    }
}
