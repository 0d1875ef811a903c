/*
 * Plays one background-music track on a dedicated AudioBus channel in response to JSON scene
 * commands, using either a local file or a URL that is downloaded once into a hash-named cache
 * file. Handle parses a command, saves it as the snapshot for the current screen depth, and starts
 * playback. OnScreenChanged moves the depth, prunes snapshots and replays the one saved for the
 * new depth. Shared state sits behind Gate. A generation counter, bumped by Stop and by each
 * request that starts a new track, lets late downloads and dispatcher callbacks see that they are
 * stale and do nothing. Volume changes go to the live channel and into saved snapshots, so a
 * restored scene keeps them.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelnoNex.Win;

/// 场景背景音乐：按服务器下发的声音场景播放本地或下载缓存的音乐，
/// 复用 AudioBus 的通道、音量和播放。
internal static class SceneAudio
{
    /// <summary>
    /// Guards the mutable fields below; AudioBus calls are made outside it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    private const string Channel = "scene_audio";
    /// <summary>
    /// Each new track request or Stop increments this; async work captures the value and quits when
    /// it no longer matches.
    /// </summary>
    private static int _generation;
    /// <summary>
    /// Key of the requested track: dir/file or url, then "|" and the version.
    /// </summary>
    private static string _requested = "";
    private static bool _loading;
    private static bool _playing;
    /// <summary>
    /// A persistent scene is not interrupted by StopForNavigation while it is loading or playing.
    /// </summary>
    private static bool _persistent;

    /// 每个界面层级记下的场景快照，返回该层时还原。
    private static readonly Dictionary<int, JsonElement> _sceneFrames = [];
    /// <summary>
    /// Depth last passed to OnScreenChanged; Handle stores its snapshot under this key.
    /// </summary>
    private static int _currentDepth;
    /// <summary>
    /// Control name of the active scene, which ApplyVolume matches against to decide whether a
    /// change reaches the live channel.
    /// </summary>
    private static string _currentControl = "";
    private static float _requestedVolume = 0.35f;
    /// <summary>
    /// Last command flagged default, replayed by StopForNavigation when nothing else applies.
    /// </summary>
    private static JsonElement? _defaultNode;

    /// <summary>
    /// Uses the same control matching as an op "volume" command, without needing a command object.
    /// </summary>
    public static void PreviewVolume(float volume, string control = "")
        => ApplyVolume(volume, control);

    /// <summary>
    /// A non-object element, or a play command with neither file nor url, stops playback; op
    /// "volume" only adjusts volume; op "stop" is saved as a snapshot and then stops; anything else
    /// starts or updates a track.
    /// </summary>
    public static void Handle(JsonElement a)
    {
        if (a.ValueKind != JsonValueKind.Object)
        {
            Stop();
            return;
        }

        var op = Str(a, "op").Trim().ToLowerInvariant();
        var control = Str(a, "control").Trim();
        var volume = 0.35f;
        try
        {
            if (a.TryGetProperty("volume", out var vv) &&
                vv.ValueKind == JsonValueKind.Number)
            {
                // Out-of-range values are clamped, so 1.7 becomes 1.0; a missing or non-numeric
                // volume keeps 0.35.
                volume = (float)Math.Clamp(vv.GetDouble(), 0d, 1d);
            }
        }
        catch { }

        if (op == "volume")
        {
            ApplyVolume(volume, control);
            return;
        }

        if (op == "stop")
        {
            // Saving the stop means returning to this depth replays silence rather than an older
            // track.
            lock (Gate) _sceneFrames[_currentDepth] = a.Clone();
            Stop();
            return;
        }

        var file = Str(a, "file");
        var dir = Str(a, "dir");
        var url = Str(a, "url");
        if (file.Length == 0 && url.Length == 0) { Stop(); return; }

        // Looping is on unless a loop property is present and not truthy.
        var loop = !a.TryGetProperty("loop", out var lv) || UiKit.Truthy(lv);
        var version = Str(a, "version");
        var defaultNode = a.TryGetProperty("default", out var dv) && UiKit.Truthy(dv);
        var persistent = a.TryGetProperty("persistent", out var pv) && UiKit.Truthy(pv);
        // Example: dir "bgm", file "a.ogg", version "2" gives "bgm/a.ogg|2"; a url-only command
        // with no version gives the url followed by "|".
        var key = (file.Length > 0 ? dir + "/" + file : url) + "|" + version;

        int generation;
        lock (Gate)
        {
            if (defaultNode) _defaultNode = a.Clone();
            var hasBackground = false;
            // True when a snapshot exists at this depth or any shallower one, checked before this
            // command is stored.
            foreach (var level in _sceneFrames.Keys)
            {
                if (level <= _currentDepth)
                {
                    hasBackground = true;
                    break;
                }
            }

            // 默认场景不记作层级快照；已有层级快照时也不接管当前播放。
            var chargeOnly = defaultNode && hasBackground;
            if (!chargeOnly && !defaultNode)
                _sceneFrames[_currentDepth] = a.Clone();
            // A default command that arrives while a snapshot exists only updates _defaultNode and
            // leaves playback alone.
            if (chargeOnly) return;
            // The same track is already on its way, so its settings are updated in place instead
            // of restarting it; while loading, start() reads _requestedVolume later.
            if (key == _requested && (_playing || _loading))
            {
                _persistent = persistent;
                _currentControl = control;
                _requestedVolume = volume;
                if (_playing) AudioBus.SetVolume(_requestedVolume, Channel);
                return;
            }
            _requested = key;
            _persistent = persistent;
            _currentControl = control;
            _requestedVolume = volume;
            _playing = false;
            _loading = true;
            // The new generation makes any download or start still pending for an older request
            // drop out.
            generation = ++_generation;
        }

        if (file.Length > 0)
        {
            PlayLocal(file, dir, loop, generation);
            return;
        }

        if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            url = ApiClient.GameBase.TrimEnd('/') + "/" + url.TrimStart('/');
        _ = Task.Run(async () =>
        {
            try
            {
                var local = await CacheAsync(url, version);
                // Volatile read because this runs on a pool thread; a newer request or a Stop
                // since the download began makes this file stale.
                if (generation != Volatile.Read(ref _generation)) return;
                PlayLocal(local, "", loop, generation);
            }
            catch (Exception ex)
            {
                // _loading is cleared only if no newer request has taken over.
                lock (Gate) { if (generation == _generation) _loading = false; }
                try { Logs.W("scene-audio", "下载失败：" + ex.Message); }
                catch { }
            }
        });
    }

    /// <summary>
    /// Resets all request state to idle and invalidates pending work, then stops the channel
    /// outside the lock; snapshots and the default scene are kept.
    /// </summary>
    public static void Stop()
    {
        lock (Gate)
        {
            ++_generation;
            _requested = "";
            _loading = false;
            _playing = false;
            _persistent = false;
            _currentControl = "";
            _requestedVolume = 0.35f;
        }
        try { AudioBus.Stop(Channel); } catch { }
    }

    /// <summary>
    /// Example: with snapshots at depths 0 and 2, going from 2 to 1 removes depth 2, finds nothing
    /// at 1, sees depth 0 below, and leaves the current music playing.
    /// </summary>
    public static void OnScreenChanged(bool gameplay, int depth)
    {
        JsonElement? target;
        var hasBackground = false;
        int previousDepth;
        lock (Gate)
        {
            previousDepth = _currentDepth;
            _currentDepth = depth;
            // 前进到新层时清掉该层的旧快照；返回时丢弃更深层的快照，
            // 避免下层继续播放上层的音乐。
            if (depth > previousDepth) _sceneFrames.Remove(depth);
            else if (depth < previousDepth)
            {
                // The keys are copied because removing entries while enumerating the dictionary
                // would throw.
                foreach (var level in new List<int>(_sceneFrames.Keys))
                    if (level > depth) _sceneFrames.Remove(level);
            }
            target = _sceneFrames.TryGetValue(depth, out var found)
                ? found : null;
            foreach (var level in _sceneFrames.Keys)
            {
                if (level < depth)
                {
                    hasBackground = true;
                    break;
                }
            }
        }

        // 进入游戏同时丢弃目标层快照，防止返回时重播。
        if (gameplay)
        {
            lock (Gate) _sceneFrames.Remove(depth);
            Stop();
            return;
        }

        if (target is { } node)
        {
            // Handle stores the snapshot again at this depth; if it names the track already
            // playing, only its settings change.
            Handle(node);
            return;
        }
        if (hasBackground) return;

        StopForNavigation();
    }

    public static void StopForNavigation()
    {
        // 常驻场景正在播放或加载时不打断；否则恢复默认场景，
        // 没有默认场景就停止。
        JsonElement? restore;
        lock (Gate)
        {
            if (_persistent && (_playing || _loading)) return;
            restore = _defaultNode;
        }
        if (restore is { } node) Handle(node);
        else Stop();
    }

    /// <summary>
    /// Does the same as StopForNavigation but without the persistent check.
    /// </summary>
    private static void ResumeDefault()
    {
        JsonElement? restore;
        lock (Gate) restore = _defaultNode;
        if (restore is { } node) Handle(node);
        else Stop();
    }

    /// <summary>
    /// start() checks the generation before Play so a superseded request never starts, and after
    /// Play so a request superseded during the call does not mark itself playing; it is posted to
    /// the WPF dispatcher when called off the UI thread, otherwise it runs inline.
    /// </summary>
    private static void PlayLocal(string file, string dir, bool loop, int generation)
    {
        void start()
        {
            float volume;
            lock (Gate)
            {
                if (generation != _generation) return;
                volume = _requestedVolume;
            }
            var ok = AudioBus.Play(file, dir, volume, loop, Channel);
            lock (Gate)
            {
                if (generation != _generation) return;
                _loading = false;
                _playing = ok;
            }
        }
        try
        {
            var app = System.Windows.Application.Current;
            if (app != null && !app.Dispatcher.CheckAccess()) app.Dispatcher.BeginInvoke((Action)start);
            else start();
        }
        catch { start(); }
    }

    private static async Task<string> CacheAsync(string url, string version)
    {
        var dir = Path.Combine(AppPaths.DataDir(), Channel);
        Directory.CreateDirectory(dir);
        var ext = Path.GetExtension(new Uri(url).AbsolutePath);
        if (ext.Length == 0 || ext.Length > 8) ext = ".ogg";
        // The name is the first 24 hex characters of SHA-256 over url|version, so a new version
        // downloads a new file; the extension comes from the URL path and falls back to .ogg when
        // it is missing or longer than 8 characters.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url + "|" + version))).ToLowerInvariant()[..24];
        var path = Path.Combine(dir, key + ext);
        if (File.Exists(path) && new FileInfo(path).Length > 0) return path;

        var data = await Http.GetByteArrayAsync(url);
        if (data.Length == 0) throw new InvalidDataException("场景音乐为空");
        var tmp = path + ".tmp";
        // Writing to .tmp and then moving it keeps an interrupted write from leaving a truncated
        // file under the final name, which the non-empty check would accept.
        await File.WriteAllBytesAsync(tmp, data);
        File.Move(tmp, path, true);
        return path;
    }

    /// <summary>
    /// Returns "" for a non-object element, a missing property, or a non-string value.
    /// </summary>
    private static string Str(JsonElement e, string key)
        => e.ValueKind == JsonValueKind.Object &&
           e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";


    /// <summary>
    /// An empty control targets the active one. The live channel changes when either name is empty
    /// or the names match case-insensitively, while saved scenes with a matching or empty control
    /// always get the new volume. Example: active "music", call with "sfx" updates only snapshots
    /// tagged "sfx" or untagged.
    /// </summary>
    private static void ApplyVolume(float volume, string control)
    {
        volume = Math.Clamp(volume, 0, 1);
        var apply = false;
        lock (Gate)
        {
            var target = control.Trim();
            if (target.Length == 0) target = _currentControl;
            apply = target.Length == 0 || _currentControl.Length == 0 ||
                string.Equals(target, _currentControl, StringComparison.OrdinalIgnoreCase);

            if (_defaultNode is { } defaultNode && SameControl(defaultNode, target))
                _defaultNode = WithVolume(defaultNode, volume);
            foreach (var level in new List<int>(_sceneFrames.Keys))
                if (SameControl(_sceneFrames[level], target))
                    _sceneFrames[level] = WithVolume(_sceneFrames[level], volume);
            if (apply) _requestedVolume = volume;
        }

        if (!apply) return;
        try { AudioBus.SetVolume(volume, Channel); }
        catch { }
    }

    private static bool SameControl(JsonElement node, string target)
    {
        // An empty target matches every node, and an untagged node matches every target.
        if (target.Length == 0) return true;
        var actual = Str(node, "control");
        return actual.Length == 0 || string.Equals(actual, target, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Edits the volume through a JsonNode copy; the clone outlives the disposed document, and a
    /// non-object or a parse failure returns an unchanged clone.
    /// </summary>
    private static JsonElement WithVolume(JsonElement node, float volume)
    {
        try
        {
            var json = JsonNode.Parse(node.GetRawText()) as JsonObject;
            if (json is not null)
            {
                json["volume"] = Math.Clamp(volume, 0, 1);
                using var doc = JsonDocument.Parse(json.ToJsonString());
                return doc.RootElement.Clone();
            }
        }
        catch
        {
        }
        return node.Clone();
    }
}
