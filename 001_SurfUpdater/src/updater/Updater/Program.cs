/*
 * Installs a staged patch into an application folder from outside it. It reads a JSON job named by
 * --job, waits for the parent process to exit, merges deltas, then copies every staged file over
 * the app. Overwritten and deleted files are backed up under a per-user folder, and new files are
 * listed, so a failure can remove them and restore the backups. When a restart is requested,
 * success needs the new app to write a started marker within 25 seconds. The exit code is 0 on
 * success, 3 on failure or rollback, and 4 on an unusable job.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace SurfUpdater;
internal static class Program
{
  private static readonly string LocalRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelnoNex","updates","patch");
  [STAThread] private static int Main(string[] args)
  {
    var sw = Stopwatch.StartNew();
    var headless = args.Any(x => x.Equals("--headless", StringComparison.OrdinalIgnoreCase));
    UpdateWindow? ui = null;
    try {
      // ArgValue returns an empty string when the key or its value is absent, so this one length
      // check covers both cases.
      var jobPath = ArgValue(args, "--job"); if (jobPath.Length == 0 || !File.Exists(jobPath)) return 4;
      var job = JsonSerializer.Deserialize(File.ReadAllText(jobPath), UpdaterJsonContext.Default.UpdaterJob); if (job == null) return 4;
      // Paths are made absolute so that later SafeTarget prefix checks compare like with like.
      job.AppDir = Path.GetFullPath(job.AppDir); job.StageDir = Path.GetFullPath(job.StageDir);
      if (!Directory.Exists(job.AppDir) || !Directory.Exists(job.StageDir)) return 4;
      Log(job.PatchId, "开始，等待主程序退出"); if (job.ParentPid > 0) WaitParent(job.ParentPid); Log(job.PatchId, "主程序已退出，开始安装");
      if (!headless) { ui = new UpdateWindow(); ui.Start(); ui.SetStatus("正在安装补丁，请不要操作", 1); }
      // The sanitized id names the backup folder and the marker files, while the log lines still
      // use the raw PatchId.
      var id = SafeId(job.PatchId);
      ui?.SetStatus("正在合并增量更新，请不要操作", 5);
      // This failure comes before any backup or copy here, so there is nothing to roll back and
      // only the old executable is relaunched.
      if (!DeltaPatch.TryStaging(job.StageDir, job.AppDir, out var prepareErr)) { Log(id, "差分合并失败：" + prepareErr); MarkFailed(id, "差分合并失败：" + prepareErr); ClearStartIntent(id); if (job.Restart) TryStart(job.AppExe); ui?.CloseAfterDone("更新包校验失败，已重新启动原版本"); return 3; }
      ui?.SetStatus("正在备份并更新文件，请不要操作", 20);
      // Any backup left by an earlier attempt with the same id is wiped, so stale copies can't be
      // restored over the app.
      var backup = Path.Combine(LocalRoot, "backup", id); if (Directory.Exists(backup)) Directory.Delete(backup, true); Directory.CreateDirectory(backup);
      var added = new List<string>();
      // Cleanup runs only after the restart is confirmed. A confirmation timeout throws, so it
      // ends in the same rollback as a copy error.
      try { Apply(job, backup, added, ui); Log(job.PatchId, "文件替换完成"); ui?.SetStatus("正在启动新版本，请不要操作", 90); if (job.Restart && !RestartAndConfirm(job, id)) throw new InvalidOperationException("新版本未成功启动"); Log(job.PatchId, "新程序启动确认，耗时 " + sw.ElapsedMilliseconds + "ms"); Cleanup(id, job.StageDir, jobPath); ui?.CloseAfterDone("更新完成，程序已启动"); return 0; }
      catch (Exception ex) { Log(job.PatchId, "失败，开始回滚，耗时 " + sw.ElapsedMilliseconds + "ms：" + ex.GetType().Name + ": " + ex.Message); MarkFailed(id, ex.GetType().Name + ": " + ex.Message); ui?.SetStatus("更新没有完成，正在恢复原版本…", 60); Rollback(job, backup, added); ClearStartIntent(id); if (job.Restart) TryStart(job.AppExe); ui?.CloseAfterDone("已经恢复原版本"); return 3; }
    } catch { return 3; } finally { ui?.Dispose(); }
  }
  private static void Apply(UpdaterJob job, string backup, List<string> added, UpdateWindow? ui)
  {
    // The patch.done marker at the stage root is a flag, not a payload file, so it is never
    // copied.
    var files=Directory.EnumerateFiles(job.StageDir,"*",SearchOption.AllDirectories).Where(x=>!Path.GetRelativePath(job.StageDir,x).Equals("patch.done",StringComparison.OrdinalIgnoreCase)).ToArray();
    // The total counts the size of each staged file, plus the size of the target it overwrites
    // (the backup copy), plus 64 KiB per delete entry. Example: one 1 MB file replacing a 1 MB
    // file, with no deletes, gives 1 + 2 MB.
    long total=Math.Max(1,job.Delete.Length*64L*1024);foreach(var src in files){var rel=Path.GetRelativePath(job.StageDir,src);var dst=SafeTarget(job.AppDir,rel);total+=new FileInfo(src).Length;if(File.Exists(dst))total+=new FileInfo(dst).Length;}
          long done=0;int applied=0;int lastPct=19;
          // Maps bytes done onto 20–85%. At half the total, pct is 20 + 32 = 52. The UI is updated
          // only when the percentage changes, and lastPct starting at 19 makes the first call
          // report.
          void Done(long n){done+=n;int pct=20+(int)Math.Min(65,done*65/total);if(pct!=lastPct){lastPct=pct;ui?.SetStatus("正在更新文件…",pct);}}
    // The destination is listed in added before copying, so a half-written new file is still
    // removed on rollback. TestFailAfter > 0 forces a throw after that many files.
    foreach(var src in files){var rel=Path.GetRelativePath(job.StageDir,src);var dst=SafeTarget(job.AppDir,rel);if(File.Exists(dst))Backup(dst,backup,rel,Done);else added.Add(dst);Directory.CreateDirectory(Path.GetDirectoryName(dst)??job.AppDir);CopyFileWithProgress(src,dst,Done);applied++;if(job.TestFailAfter>0&&applied>=job.TestFailAfter)throw new InvalidOperationException("selftest failure");}
    // Entries that are missing or blank are skipped. Each deletion adds its fixed 64 KiB to done,
    // and Done(0) refreshes the bar.
    foreach(var rel in job.Delete)if(!string.IsNullOrWhiteSpace(rel)){var dst=SafeTarget(job.AppDir,rel);if(!File.Exists(dst))continue;Backup(dst,backup,rel,Done);File.Delete(dst);done+=64L*1024;Done(0);}
  }
  private static void Rollback(UpdaterJob job, string backup, List<string> added)
  {
    // Errors are ignored so that one stuck file doesn't stop the backups from being restored.
    foreach(var p in added)try{if(File.Exists(p))File.Delete(p);}catch{}
    if(!Directory.Exists(backup))return;
    // The backup tree mirrors app-relative paths, so each file maps straight back and overwrites
    // the patched one.
    foreach(var file in Directory.EnumerateFiles(backup,"*",SearchOption.AllDirectories)){var rel=Path.GetRelativePath(backup,file);var dst=SafeTarget(job.AppDir,rel);Directory.CreateDirectory(Path.GetDirectoryName(dst)??job.AppDir);File.Copy(file,dst,true);}
  }
  private static void Backup(string file,string backup,string rel,Action<long>? progressed)
  {
    var target=SafeTarget(backup,rel);Directory.CreateDirectory(Path.GetDirectoryName(target)??backup);
    CopyFileWithProgress(file,target,progressed);
  }
  private static void CopyFileWithProgress(string source,string target,Action<long>? progressed)
  {
    using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,64*1024,FileOptions.SequentialScan);
    using var output=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None,64*1024,FileOptions.SequentialScan);
    var buffer=new byte[64*1024];int read;while((read=input.Read(buffer,0,buffer.Length))>0){output.Write(buffer,0,read);progressed?.Invoke(read);}
  }
  private static bool RestartAndConfirm(UpdaterJob job, string id)
  {
    var startedDir=Path.Combine(LocalRoot,"started");Directory.CreateDirectory(startedDir);
    var startedFile=Path.Combine(startedDir,id+".txt");
    // An old marker is removed first so it can't falsely confirm this launch.
    try{if(File.Exists(startedFile))File.Delete(startedFile);}catch{}
    var sw=Stopwatch.StartNew();
    if(!TryStart(job.AppExe))return false;
    Log(id,"已发出启动请求，耗时 "+sw.ElapsedMilliseconds+"ms");
    var deadline=DateTime.UtcNow.AddSeconds(25);
    // Polls every 100 ms until the started marker appears or the deadline passes.
    while(DateTime.UtcNow<deadline){if(File.Exists(startedFile)){Log(id,"收到主窗口启动标记，耗时 "+sw.ElapsedMilliseconds+"ms");return true;}Thread.Sleep(100);}
    StopStarted(job.AppExe);
    return false;
  }
  private static void StopStarted(string exe)
  {
    var full=Path.GetFullPath(exe);
    // Only processes whose main module path equals the exe are killed, along with their child
    // trees. Failures to read or kill a process are ignored.
    foreach(var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(full))){using(p){try{if(string.Equals(p.MainModule?.FileName,full,StringComparison.OrdinalIgnoreCase)){p.Kill(true);p.WaitForExit(10000);}}catch{}}}
  }
  private static bool TryStart(string exe)
  {
    return ProcessLauncher.Start(exe);
  }
  /// <summary>
  /// An ArgumentException means no such process, so the update goes ahead. Waiting more than 60 s
  /// throws, and Main's outer catch returns 3 before anything is changed.
  /// </summary>
  private static void WaitParent(int pid){try{using var p=Process.GetProcessById(pid);if(!p.WaitForExit(60000))throw new TimeoutException();}catch(ArgumentException){}}
  private static void Cleanup(string id,string stage,string jobPath)
  {
    // Each removal is independent, so one failure doesn't block the rest. The job file goes last.
    try{Directory.Delete(stage,true);}catch{}
    try{File.Delete(Path.Combine(LocalRoot,"pkg",id+".zip"));}catch{}
    try{Directory.Delete(Path.Combine(LocalRoot,"backup",id),true);}catch{}
    try{File.Delete(Path.Combine(LocalRoot,"last.txt"));}catch{}
    try{File.Delete(Path.Combine(LocalRoot,"started",id+".txt"));}catch{}
    ClearFailed(id);
    try{File.Delete(jobPath);}catch{}
  }
  private static void MarkFailed(string id,string reason)
  {
    try{
      var dir=Path.Combine(LocalRoot,"failed");Directory.CreateDirectory(dir);
      // The failed marker holds a round-trip timestamp on its first line and the reason after it.
      File.WriteAllText(Path.Combine(dir,id+".txt"),DateTime.Now.ToString("O")+"\r\n"+reason);
    }catch{}
  }
  private static void ClearFailed(string id)
  {
    try{File.Delete(Path.Combine(LocalRoot,"failed",id+".txt"));}catch{}
  }
  private static void ClearStartIntent(string id)
  {
    // Removes the launch markers so a restarted old version sees no pending start for this patch.
    try{File.Delete(Path.Combine(LocalRoot,"last.txt"));}catch{}
    try{File.Delete(Path.Combine(LocalRoot,"started",id+".txt"));}catch{}
    try{File.Delete(Path.Combine(LocalRoot,"applied",id+".txt"));}catch{}
  }
  private static string SafeTarget(string root,string rel)
  {
    // The trailing separator stops sibling folders from matching: with a root of C:\app, a
    // resolved C:\app2\x fails the check.
    var full=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
    var dst=Path.GetFullPath(Path.Combine(full,rel));if(!dst.StartsWith(full,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("路径越界");return dst;
  }
  private static string SafeId(string id)
  {
    // Runs of other characters become "_" and dots and underscores are trimmed from the ends:
    // "v1/2 beta" becomes "v1_2_beta", and ".." falls back to "patch".
    var s=Regex.Replace(id??"","[^A-Za-z0-9._-]+","_").Trim('.','_');return s.Length>0?s:"patch";
  }
  /// <summary>
  /// A key in the last position has no value after it, so it yields "".
  /// </summary>
  private static string ArgValue(string[] args,string key){for(int i=0;i+1<args.Length;i++)if(args[i].Equals(key,StringComparison.OrdinalIgnoreCase))return args[i+1];return "";}
  private static void Log(string id,string text)
  {
    // The log is deleted once it passes 512 KiB, then appended. Every error is ignored so logging
    // can never abort an update.
    try{Directory.CreateDirectory(LocalRoot);var p=Path.Combine(LocalRoot,"updater.log");try{if(File.Exists(p)&&new FileInfo(p).Length>512*1024)File.Delete(p);}catch{}File.AppendAllText(p,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")+" ["+id+"] "+text+"\r\n");}catch{}
  }
}
