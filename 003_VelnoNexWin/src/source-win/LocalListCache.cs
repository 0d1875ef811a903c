/*
 * Keeps short-lived snapshots of text/action rows as JSON files, one file per key, under the data
 * directory's cache/lists folder. Save stamps the rows with the current Unix time and writes them
 * through a temp file. Load returns them only while that stamp is recent enough, and returns an
 * empty list in every other case, including errors.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelnoNex.Win;

/// <summary>短时效列表快照。</summary>
public static class LocalListCache
{
    public sealed class Row { public string Text { get; set; } = ""; public string Act { get; set; } = ""; }
    private sealed class Snapshot { public long SavedAt { get; set; } public List<Row> Rows { get; set; } = new(); }

    public static List<Row> Load(string key, int maxAgeSeconds)
    {
        try
        {
            var path = PathOf(key);
            if (!File.Exists(path)) return new();
            var snap = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(path));
            if (snap == null || snap.Rows.Count == 0) return new();
            var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - snap.SavedAt;
            // Age must fall in [0, max(1, maxAgeSeconds)]. With maxAgeSeconds 0, a 1-second-old
            // snapshot still loads, while a stamp in the future gives a negative age and is
            // rejected.
            return age >= 0 && age <= Math.Max(1, maxAgeSeconds) ? snap.Rows : new();
        }
        catch { return new(); }
    }

    public static void Save(string key, IEnumerable<Row> rows)
    {
        try
        {
            // Rows with blank text are dropped and at most 5000 are kept. If none remain, the
            // existing file is left as it was.
            var kept = rows.Where(x => !string.IsNullOrWhiteSpace(x.Text)).Take(5000).ToList();
            if (kept.Count == 0) return;
            var snap = new Snapshot { SavedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Rows = kept };
            var path = PathOf(key);
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            // Each call uses its own random temp name, so concurrent saves never share a temp
            // file. The overwriting Move then replaces the snapshot in one step.
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(snap), new UTF8Encoding(false));
            File.Move(tmp, path, true);
        }
        catch { }
    }

    private static string PathOf(string key)
    {
        // Hashing the key gives a fixed-length hex file name for any key string. A null key hashes
        // the same as an empty one.
        var safe = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""))).ToLowerInvariant();
        return System.IO.Path.Combine(AppPaths.DataDir(), "cache", "lists", safe + ".json");
    }
}
