using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;
namespace Program.Tests;
// 以进程方式运行真正的更新程序（--headless），本地数据目录指向临时文件夹。
public sealed class UpdaterTests : IDisposable
{
  private readonly string _root = Directory.CreateTempSubdirectory("surfupdater-").FullName;
  private string App => Path.Combine(_root, "app");
  private string Stage => Path.Combine(_root, "stage");
  /// <summary>
  /// Local is the patch folder under the local data root that Run passes to the updater.
  /// </summary>
  private string Local => Path.Combine(_root, "local", "VelnoNex", "updates", "patch");
  public UpdaterTests() { Directory.CreateDirectory(App); Directory.CreateDirectory(Stage); Directory.CreateDirectory(Path.Combine(_root, "local")); }
  public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

  [Fact]
  public void ReplacesAddsAndDeletes()
  {
    Put(App, "a.txt", "old"); Put(App, "keep.txt", "keep"); Put(App, "old.txt", "old");
    Put(Stage, "a.txt", "new"); Put(Stage, "sub/b.txt", "added");
    // Deleting "missing.txt", which does not exist, must not fail the run.
    var job = Job("v1.0.1", 0, "old.txt", "missing.txt");
    Assert.Equal(0, Run(job));
    Assert.Equal("new", Read("a.txt")); Assert.Equal("added", Read("sub/b.txt")); Assert.Equal("keep", Read("keep.txt"));
    Assert.False(File.Exists(Path.Combine(App, "old.txt")));
    Assert.False(Directory.Exists(Stage)); Assert.False(File.Exists(job));
    // On success the stage, the job file and the backup for this id are all removed.
    Assert.False(Directory.Exists(Path.Combine(Local, "backup", "v1.0.1")));
    Assert.Contains("文件替换完成", File.ReadAllText(Path.Combine(Local, "updater.log")));
  }

  [Fact]
  public void FailurePartWayRollsBackEveryFile()
  {
    Put(App, "a.txt", "old"); Put(App, "old.txt", "old");
    Put(Stage, "a.txt", "new"); Put(Stage, "sub/b.txt", "added");
    var before = Snapshot(App);
    // testFailAfter 2 makes the run fail partway. Exit code 3 comes with every file restored and
    // the reason written to failed/<id>.txt.
    Assert.Equal(3, Run(Job("v1.0.2", 2, "old.txt")));
    Assert.Equal(before, Snapshot(App));
    Assert.Contains("selftest failure", File.ReadAllText(Path.Combine(Local, "failed", "v1.0.2.txt")));
  }

  [Fact]
  public void DeltaRebuildsTargetFile()
  {
    var (baseData, target) = Versions();
    File.WriteAllBytes(Path.Combine(App, "data.bin"), baseData);
    Delta("data.bin", baseData, target);
    Assert.Equal(0, Run(Job("v1.0.3")));
    Assert.Equal(target, File.ReadAllBytes(Path.Combine(App, "data.bin")));
    Assert.False(File.Exists(Path.Combine(App, "data.bin.zst"))); Assert.False(File.Exists(Path.Combine(App, "patch.delta")));
  }

  [Fact]
  public void DeltaStepsNameTheFile()
  {
    var (baseData, target) = Versions();
    File.WriteAllBytes(Path.Combine(App, "data.bin"), baseData);
    Delta("data.bin", baseData, target, steps: true);
    Assert.Equal(0, Run(Job("v1.0.6")));
    Assert.Equal(target, File.ReadAllBytes(Path.Combine(App, "data.bin")));
  }

  [Fact]
  public void DeltaOnWrongBaseChangesNothing()
  {
    var (baseData, target) = Versions();
    // Flipping one byte breaks the base hash check. The run exits with 3 and a.txt stays "old",
    // even though its replacement is staged.
    var other = (byte[])baseData.Clone(); other[10] ^= 0xFF;
    File.WriteAllBytes(Path.Combine(App, "data.bin"), other); Put(App, "a.txt", "old");
    Delta("data.bin", baseData, target); Put(Stage, "a.txt", "new");
    var before = Snapshot(App);
    Assert.Equal(3, Run(Job("v1.0.4")));
    Assert.Equal(before, Snapshot(App));
    Assert.Contains("差分合并失败", File.ReadAllText(Path.Combine(Local, "failed", "v1.0.4.txt")));
  }

  [Fact]
  public void BadJobReturns4()
  {
    // A missing job file and a missing appDir both exit with 4 and leave the stage in place.
    Assert.Equal(4, Run(Path.Combine(_root, "nope.json")));
    var job = Job("v1.0.5"); Directory.Delete(App);
    Assert.Equal(4, Run(job));
    Assert.True(Directory.Exists(Stage));
  }

  internal static void Put(string dir, string rel, string text) { var p = Path.Combine(dir, rel); Directory.CreateDirectory(Path.GetDirectoryName(p)!); File.WriteAllText(p, text); }
  private string Read(string rel) => File.ReadAllText(Path.Combine(App, rel));
  private static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
  /// <summary>
  /// The snapshot is sorted "path=sha256" lines, so the comparison does not depend on enumeration
  /// order.
  /// </summary>
  private static string Snapshot(string dir) => string.Join("\n", Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f) + "=" + Sha(File.ReadAllBytes(f))).Order());
  private static (byte[], byte[]) Versions()
  {
    // Seed 7 makes the 300 KiB base the same on every run. The target appends 4096 zero bytes and
    // overwrites bytes 1000 to 1004, so the delta covers both a change and growth.
    var b = new byte[300 * 1024]; new Random(7).NextBytes(b);
    var t = b.Concat(new byte[4096]).ToArray(); Array.Copy(new byte[] { 1, 2, 3, 4, 5 }, 0, t, 1000, 5);
    return (b, t);
  }
  // 用 zstd 以旧文件为字典做出增量，并写好 patch.delta。
  private void Delta(string rel, byte[] baseData, byte[] target, bool steps = false)
  {
    var work = Directory.CreateDirectory(Path.Combine(_root, "work")).FullName;
    File.WriteAllBytes(Path.Combine(work, "base"), baseData); File.WriteAllBytes(Path.Combine(work, "target"), target);
    // This needs the zstd command on PATH. --patch-from uses the base file as the dictionary.
    var psi = new ProcessStartInfo("zstd") { ArgumentList = { "-q", "-f", "--patch-from=" + Path.Combine(work, "base"), Path.Combine(work, "target"), "-o", Path.Combine(Stage, rel + ".zst") } };
    using (var p = Process.Start(psi)!) { Assert.True(p.WaitForExit(60000)); Assert.Equal(0, p.ExitCode); }
    var step = new { file = rel, delta = rel + ".zst", base_sha256 = Sha(baseData), target_sha256 = Sha(target), target_size = target.Length };
    // patch.delta is written either as one step object or as {"steps":[...]}. The two delta tests
    // cover both forms.
    File.WriteAllText(Path.Combine(Stage, "patch.delta"), steps ? JsonSerializer.Serialize(new { steps = new[] { step } }) : JsonSerializer.Serialize(step));
  }
  private string Job(string id, int failAfter = 0, params string[] delete)
  {
    var path = Path.Combine(_root, "job.json");
    // targetVersion drops the leading v, so "v1.0.1" becomes "1.0.1".
    File.WriteAllText(path, JsonSerializer.Serialize(new { appDir = App, appExe = Path.Combine(App, "VelnoNex.Win.exe"), stageDir = Stage, patchId = id, targetVersion = id.TrimStart('v'), parentPid = 0, restart = false, testFailAfter = failAfter, delete }));
    return path;
  }
  // 在更新程序自己的输出目录里运行它，libzstd.dll 就在旁边。
  private int Run(string job) => RunUpdater(UpdaterDir(), job, Path.Combine(_root, "local"));
  // 在 dir 里以 --headless 运行 SurfUpdater.dll，本地数据目录是 localData；返回退出码。
  internal static int RunUpdater(string dir, string job, string localData)
  {
    // DOTNET_HOST_PATH, when set, names the host running the tests. Otherwise dotnet is taken from
    // PATH.
    var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { WorkingDirectory = dir, UseShellExecute = false, ArgumentList = { Path.Combine(dir, "SurfUpdater.dll"), "--job", job, "--headless" } };
    psi.Environment["XDG_DATA_HOME"] = localData;
    using var p = Process.Start(psi)!;
    // A run over 60 seconds fails the test instead of hanging it.
    Assert.True(p.WaitForExit(60000), "更新程序没有结束");
    return p.ExitCode;
  }
  private static string UpdaterDir()
  {
    // Trimming the separator makes Name the last folder. For bin/Debug/<tfm>/, config is Debug and
    // own.Name is <tfm>.
    var own = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
    var config = own.Parent!.Name;
    // This walks up the ancestors until one holds
    // 001_SurfUpdater/src/bin/<config>/<tfm>/SurfUpdater.dll. If none does, the test's own folder
    // is used.
    for (var d = own; d != null; d = d.Parent)
    {
      var dir = Path.Combine(d.FullName, "001_SurfUpdater", "src", "bin", config, own.Name);
      if (File.Exists(Path.Combine(dir, "SurfUpdater.dll"))) return dir;
    }
    return own.FullName;
  }
}
