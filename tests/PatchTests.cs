using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelnoNex.Win;
using Xunit;
using static Program.Tests.UpdaterTests;
namespace Program.Tests;
// 客户端的补丁一半（PatchInstaller / PatchCompletion，源文件链接进来），本地数据目录指向临时文件夹。
public sealed class PatchTests : IDisposable
{
  private readonly string _root = Directory.CreateTempSubdirectory("patchclient-").FullName;
  private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
  private string Local => Path.Combine(_root, "local");
  private string Patch => Path.Combine(Local, "VelnoNex", "updates", "patch");
  /// <summary>
  /// XDG_DATA_HOME is process-wide, so the constructor points it at the temp folder and Dispose
  /// restores the old value.
  /// </summary>
  public PatchTests() { Directory.CreateDirectory(Local); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Local); }
  public void Dispose() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg); try { Directory.Delete(_root, true); } catch { } }

  [Fact]
  public void PreparedJobIsAppliedByTheUpdater()
  {
    var app = Path.Combine(_root, "app");
    Put(app, "a.txt", "old"); Put(app, "old.txt", "old"); Put(app, "keep.txt", "keep");
    var src = Path.Combine(_root, "pkgsrc");
    Put(src, "a.txt", "new"); Put(src, "sub/b.txt", "added"); Put(src, "patch.delete", "old.txt\r\n\r\n");
    var pkg = PatchInstaller.PackagePath("v1.2.0 beta");
    Directory.CreateDirectory(Path.GetDirectoryName(pkg)!);
    ZipFile.CreateFromDirectory(src, pkg);

    var jobPath = PatchInstaller.Prepare(pkg, "v1.2.0 beta", "1.2.0");
    var job = JsonNode.Parse(File.ReadAllText(jobPath))!.AsObject();
    // The package id "v1.2.0 beta" becomes the stage folder "v1.2.0_beta".
    var stage = Path.Combine(Patch, "stage", "v1.2.0_beta");
    Assert.Equal(stage, (string?)job["stageDir"]);
    // Blank lines in patch.delete are dropped, and the file itself is not copied into the stage.
    Assert.Equal(["old.txt"], job["delete"]!.AsArray().Select(x => (string?)x));
    Assert.False(File.Exists(Path.Combine(stage, "patch.delete")));
    Assert.Equal(Environment.ProcessId, (int)job["parentPid"]!);
    Assert.True((bool)job["restart"]!);

    // 真正的更新程序从 PatchInstaller 拷出的 runner 里跑；这里不退出也不重启，换成临时安装目录
    job["appDir"] = app; job["parentPid"] = 0; job["restart"] = false;
    File.WriteAllText(jobPath, job.ToJsonString());
    // The updater is started from the job file's own folder, where the runner copied by
    // PatchInstaller sits.
    Assert.Equal(0, RunUpdater(Path.GetDirectoryName(jobPath)!, jobPath, Local));
    Assert.Equal("new", Read(app, "a.txt")); Assert.Equal("added", Read(app, "sub/b.txt")); Assert.Equal("keep", Read(app, "keep.txt"));
    Assert.False(File.Exists(Path.Combine(app, "old.txt"))); Assert.False(File.Exists(Path.Combine(app, "patch.done")));
    Assert.False(Directory.Exists(stage)); Assert.False(File.Exists(pkg));
  }

  [Fact]
  public void StartMarkerAndAppliedId()
  {
    // Without last.txt there is no applied id, and MarkStartedOnce creates nothing.
    Assert.Equal("", PatchCompletion.LatestAppliedId());
    PatchCompletion.MarkStartedOnce();
    Assert.False(Directory.Exists(Path.Combine(Patch, "started")));

    Put(Patch, "last.txt", "b");
    PatchCompletion.MarkStartedOnce();
    Assert.True(File.Exists(Path.Combine(Patch, "started", "b.txt")));
    Assert.Equal("b", PatchCompletion.LatestAppliedId());
    // A trailing line break in last.txt is trimmed from the id.
    Put(Patch, "last.txt", "a\r\n");
    PatchCompletion.MarkStartedOnce();
    Assert.Equal("a", PatchCompletion.LatestAppliedId());
  }

  private static string Read(string dir, string rel) => File.ReadAllText(Path.Combine(dir, rel));
}
