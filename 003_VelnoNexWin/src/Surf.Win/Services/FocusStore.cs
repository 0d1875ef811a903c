/*
 * Keeps focus positions (page and index) per key in a static dictionary, loaded lazily from
 * focus.json on first use and then cached. Both public methods take the same lock before loading,
 * and Set rewrites the whole file after every change. Page and index are clamped on write and
 * again on read, so a hand-edited file cannot yield a page below 1 or a negative index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VelnoNex.Win;

/// <summary>
/// 记录用户离开某个游戏/菜单页时焦点落在哪（页码 + 索引），回来时恢复；
/// 最多 200 条，超出按最近写入淘汰。
///
/// key 不含日期，保留直到被 200 上限淘汰；状态落数据目录下的 focus.json，
/// 写盘走 .tmp + Move。
/// </summary>
public class FocusEntry
{
    public int Page { get; set; } = 1;
    public int Index { get; set; }
    /// <summary>
    /// Unix seconds of the last Set; the only ordering used for eviction.
    /// </summary>
    public long At { get; set; }
}

public static class FocusStore
{
    private static readonly object _lock = new();
    private const int MaxEntries = 200;
    /// <summary>
    /// Null until the first Load; afterwards the file is never re-read in this process.
    /// </summary>
    private static Dictionary<string, FocusEntry>? _data;

    private static string PathNow() => Path.Combine(AppPaths.DataDir(), "focus.json");

    /// <summary>
    /// Out values default to page 1, index 0, and stay so when the key is empty or unknown.
    /// </summary>
    public static bool TryGet(string key, out int page, out int index)
    {
        page = 1;
        index = 0;
        if (key.Length == 0) return false;
        lock (_lock)
        {
            var data = Load();
            if (!data.TryGetValue(key, out var e)) return false;
            page = e.Page < 1 ? 1 : e.Page;
            index = e.Index < 0 ? 0 : e.Index;
            return true;
        }
    }

    public static void Set(string key, int page, int index)
    {
        if (key.Length == 0) return;
        lock (_lock)
        {
            var data = Load();
            data[key] = new FocusEntry
            {
                Page = page < 1 ? 1 : page,
                Index = index < 0 ? 0 : index,
                At = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
            // Sorts newest first, skips 200 and removes the rest, so 201 entries lose the oldest
            // one; ToList avoids changing the dictionary while it is enumerated.
            if (data.Count > MaxEntries)
                foreach (var k in data.OrderByDescending(kv => kv.Value.At).Skip(MaxEntries).Select(kv => kv.Key).ToList())
                    data.Remove(k);
            Save(data);
        }
    }

    private static Dictionary<string, FocusEntry> Load()
    {
        if (_data != null) return _data;
        _data = new Dictionary<string, FocusEntry>();
        try
        {
            var p = PathNow();
            if (File.Exists(p))
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, FocusEntry>>(File.ReadAllText(p));
                if (d != null) _data = d;
            }
        }
        catch
        {
            // An unreadable or invalid file gives an empty store, which the next Save overwrites.
            _data = new Dictionary<string, FocusEntry>();
        }
        return _data;
    }

    private static void Save(Dictionary<string, FocusEntry> d)
    {
        try
        {
            var p = PathNow();
            var dir = Path.GetDirectoryName(p);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writing to .tmp and then moving it over focus.json replaces the file in one step;
            // errors are swallowed and the in-memory copy stays current.
            var tmp = p + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(d));
            File.Move(tmp, p, true);
        }
        catch
        {
        }
    }
}
