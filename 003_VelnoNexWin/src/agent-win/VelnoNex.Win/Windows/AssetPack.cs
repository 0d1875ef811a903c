/*
 * Keeps a local asset folder matched to a server manifest and maps resource paths to local files.
 * StartOnce runs SyncAsync once in the background, which downloads changed non-voice files checked
 * by SHA-1 and only indexes voice/ entries. FindAudio later resolves a voice file on demand,
 * reusing a local copy whose .sha marker or hash matches, and otherwise calling DownloadAudioNow.
 * The AudioGate lock guards AudioIndex, AudioLoading and _audioIndexLoaded, which the sync thread
 * and audio callers share. Every path goes through LocalPathOf, which refuses anything resolving
 * outside Dir.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO;

namespace VelnoNex.Win;

/// <summary>XP 素材包：登录后静默拉 resource_manifest，下载进 素材包 目录（便携也可写）。</summary>
public static class AssetPack
{
    /// <summary>优先 EXE 旁 素材包；拒绝写保护安装目录（C:\Program Files）则退到 data\素材包。</summary>
    private static string ResolveDir()
    {
        // Writes and deletes a probe file to prove the folder next to the EXE is writable before
        // choosing it.
        try
        {
            var primary = Path.Combine(AppContext.BaseDirectory, "素材包");
            Directory.CreateDirectory(primary);
            var probe = Path.Combine(primary, ".w");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return primary;
        }
        catch
        {
            try { return Path.Combine(AppPaths.DataDir(), "素材包"); }
            catch { return Path.Combine(AppContext.BaseDirectory, "素材包"); }
        }
    }

    /// <summary>
    /// Resolved once, when the class is first used.
    /// </summary>
    public static string Dir { get; } = ResolveDir();
    /// <summary>
    /// Shared by all downloads; the single-sound path adds its own 8-second token on top of this
    /// timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Set to 1 with Interlocked.Exchange, so only the first StartOnce caller starts a sync.
    /// </summary>
    private static int _started;
    private static int _done; // 0=未完成 1=已完成
    /// <summary>
    /// Until this is true, FindAudio may return an existing local voice file that has no index
    /// entry.
    /// </summary>
    private static bool _audioIndexLoaded;

    /// <summary>上次同步统计：updated=下载或更新的文件数；total=云端下发的文件数（0 表示素材包本来就是空的）。</summary>
    public static int LastSynced { get; private set; }
    public static int LastTotal { get; private set; }

    /// <summary>登录后异步同步一次（不阻塞 UI）。</summary>
    public static void StartOnce()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try { await SyncAsync(); } catch { }
            Interlocked.Exchange(ref _done, 1);
        });
    }

    /// <summary>返回已更新/补下载的文件数。</summary>
    public static async Task<int> SyncAsync()
    {
        var data = await ApiClient.Call("resource_manifest", new { }, timeoutSec: 30, playSound: true);
        // Without a files array this returns 0 and leaves LastSynced/LastTotal unchanged.
        if (!data.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array) return 0;
        Directory.CreateDirectory(Dir);
        int updated = 0, total = 0;
        foreach (var f in files.EnumerateArray())
        {
            // Counts every manifest entry, including skipped and voice ones.
            total++;
            var rel = Str(f, "path");
            var want = Str(f, "sha1");
            var url = Str(f, "url");
            if (rel.Length == 0 || want.Length == 0 || url.Length == 0) continue;
            // 语音太多：登录同步只建索引，不下载文件。点击时再按
            // path+sha+url 单条下载并校验。
            if (rel.StartsWith("voice/", StringComparison.OrdinalIgnoreCase))
            {
                lock (AudioGate) AudioIndex[rel.Replace('\\', '/')] = new AudioEntry(want, url);
                continue;
            }
            var local = LocalPathOf(rel);
            if (local is null) continue;
            // Sha1Of yields lowercase hex and this compare is ordinal, so a manifest hash only
            // matches in lowercase.
            if (File.Exists(local) && Sha1Of(local) == want) continue; // 已最新
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(local) ?? Dir);
                var bytes = await Http.GetByteArrayAsync(url);
                if (bytes == null || bytes.Length == 0) continue;
                if (Sha1Of(bytes) != want) continue; // 校验不符则丢弃
                // Writing to .tmp and then moving keeps a partial write from sitting under the
                // final name.
                var tmp = local + ".tmp";
                File.WriteAllBytes(tmp, bytes);
                if (File.Exists(local)) File.Delete(local);
                File.Move(tmp, local);
                updated++;
            }
            catch { }
        }
        // 索引就绪：此后清单中不存在的声音不再回落到本地旧文件。
        lock (AudioGate) _audioIndexLoaded = true;
        LastSynced = updated;
        LastTotal = total;
        return updated;
    }

    private sealed record AudioEntry(string Sha1, string Url);

    /// <summary>同桌音效资源的对象标识索引。第一次播到某个声音时只下载已知 sha+url；
    /// 后续命中先核对该 sha 的标记文件，不再整棵目录递归扫描。</summary>
    private static readonly object AudioGate = new();
    private static readonly Dictionary<string, AudioEntry> AudioIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Voice paths with a download in progress, so concurrent requests for one sound download only
    /// once.
    /// </summary>
    private static readonly HashSet<string> AudioLoading = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>解析声音包中的相对资源路径（voice/ 开头）。
    /// 按 path+sha+url 单条下载并校验；不再递归扫描 voice 目录。</summary>
    public static string? FindAudio(string relative)
    {
        try
        {
            // Example: "\voice\a.wav" becomes "voice/a.wav", matching the index key format.
            var rel = (relative ?? "").Trim().Replace('\\', '/').TrimStart('/');
            if (!rel.StartsWith("voice/", StringComparison.OrdinalIgnoreCase)) return null;
            var local = LocalPathOf(rel);
            if (local is null) return null;
            AudioEntry? entry;
            bool indexReady;
            lock (AudioGate)
            {
                AudioIndex.TryGetValue(rel, out entry);
                indexReady = _audioIndexLoaded;
            }
            // For a sound missing from the manifest, a local file is used only before the index is
            // ready; after that the result is null.
            if (entry is null)
                return !indexReady && File.Exists(local) ? local : null;
            if (File.Exists(local))
            {
                if (Sha1MarkerMatches(local, entry.Sha1)) return local;
                // 旧版本登录同步无条件下载过语音而没有标记文件。第一次播放时用一次哈希
                // 校验它是否就是清单中的有效文件，避免覆盖下载。
                try
                {
                    if (Sha1Of(local).Equals(entry.Sha1, StringComparison.OrdinalIgnoreCase))
                    {
                        // Writing the marker lets later calls skip rehashing the file.
                        File.WriteAllText(local + ".sha", entry.Sha1.ToLowerInvariant());
                        return local;
                    }
                }
                catch { }
            }
            return DownloadAudioNow(rel, entry);
        }
        catch { return null; }
    }

    private static string? DownloadAudioNow(string rel, AudioEntry entry)
    {
        var local = LocalPathOf(rel);
        if (local is null) return null;
        bool waiting;
        // HashSet.Add returns false when another caller already owns this download.
        lock (AudioGate) waiting = !AudioLoading.Add(rel);
        if (waiting)
        {
            // 同一声音被同时请求时，后来的那个利用前一个下载结果；最多短暂等待。
            for (int attempt = 0; attempt < 50; attempt++)
            {
                if (File.Exists(local) && Sha1MarkerMatches(local, entry.Sha1)) return local;
                Thread.Sleep(100);
            }
            return null;
        }
        try
        {
            // 点击时的单条下载只等 8 秒，不套用 60 秒的整体超时。
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            // Blocks the calling thread for at most 8 seconds.
            var bytes = Http.GetByteArrayAsync(entry.Url, cts.Token).GetAwaiter().GetResult();
            if (bytes == null || bytes.Length == 0 || Sha1Of(bytes) != entry.Sha1) return null;
            Directory.CreateDirectory(Path.GetDirectoryName(local) ?? Dir);
            var tmp = local + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, local, true);
            File.WriteAllText(local + ".sha", entry.Sha1.ToLowerInvariant());
            return local;
        }
        catch (Exception ex)
        {
            try { Logs.W("assetpack", "audio-first-use-failed " + rel + " " + ex.Message); } catch { }
            return null;
        }
        finally
        {
            // Always released, so a failed download can be retried on a later request.
            lock (AudioGate) AudioLoading.Remove(rel);
        }
    }

    /// <summary>
    /// Returns null for paths escaping Dir, such as "../x". Adding the trailing separator to the
    /// prefix stops a sibling folder whose name starts with Dir's name from matching.
    /// </summary>
    private static string? LocalPathOf(string rel)
    {
        var root = Path.GetFullPath(Dir);
        var full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// The marker text is trimmed and compared case-insensitively, and any read error counts as no
    /// match.
    /// </summary>
    private static bool Sha1MarkerMatches(string local, string want)
    {
        try
        {
            var marker = local + ".sha";
            return File.Exists(marker) && File.ReadAllText(marker).Trim()
                .Equals(want, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>把相对资源路径改写到本机素材包绝对路径；本地没有时原样返回。</summary>
    public static Uri Resolve(string src)
    {
        // A forum-avatar: source becomes an absolute forum URL with an escaped file name. A
        // relative path to an existing local file becomes a file Uri; anything else is returned as
        // a relative-or-absolute Uri of the input.
        try
        {
            if (!string.IsNullOrWhiteSpace(src))
            {
                var norm = src.Trim().Replace('\\', '/');
                if (norm.StartsWith("forum-avatar:", StringComparison.OrdinalIgnoreCase))
                {
                    // 论坛头像直接指向论坛站点，不进素材包。
                    var file = norm["forum-avatar:".Length..].TrimStart('/');
                    return new Uri("https://forum.example/static/avatars/" + Uri.EscapeDataString(file), UriKind.Absolute);
                }
                if (!norm.StartsWith("http://") && !norm.StartsWith("https://"))
                {
                    var local = LocalPathOf(norm);
                    if (local is not null && File.Exists(local)) return new Uri(local, UriKind.Absolute);
                }
            }
        }
        catch { }
        return new Uri(src, UriKind.RelativeOrAbsolute);
    }

    public static bool Has(string src)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(src)) return false;
            var norm = src.Trim().Replace('\\', '/');
            var local = LocalPathOf(norm);
            return local is not null && File.Exists(local);
        }
        catch { return false; }
    }

    private static string Sha1Of(string path)
    {
        // Hashes from a stream so large files are not loaded whole into memory.
        using var fs = File.OpenRead(path); // 流式哈希，免整文件进内存(满包时 OOM)
        using var sha = SHA1.Create();
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    private static string Sha1Of(byte[] bytes)
    {
        using var sha = SHA1.Create();
        return Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
    }

    private static string Str(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
}
