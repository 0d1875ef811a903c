/*
 * Routes JSON audio commands to per-channel NAudio playback, and applies server-supplied audio
 * tuning values. Handle reads an op and dispatches to Play, Stop, Pause, Resume or SetVolume, or
 * hands tts text to LocalTts. Play resolves a file through the asset pack and then local folders,
 * stops whatever the channel held, and plays through a WaveOutEvent over a volume provider,
 * falling back to MediaFoundationReader if the first decoder throws. The Channels dictionary,
 * guarded by Gate, is shared by every operation and holds at most one Playback per channel name.
 * AudioCfg reads tuning from pushed data or from a startup POST, and feeds Ducking, MusicPlayer
 * and NotificationVolume.
 */
using System.IO;
using System.Text.Json;
using NAudio.Wave;

namespace VelnoNex.Win;

// 房间音频（MP3/OGG/WAV，内嵌 NAudio），按通道播放。
// op：play | stop | pause | resume | volume | tts。
// tts（口播公告）：text=口播文案，交给 LocalTts 在指定通道（缺省 room_announcement）说出来。
// 出错（送进来的不是可用格式等）——不崩，只记一行 Logs。
public static class AudioBus
{
    /// <summary>
    /// Set only by Play: it gets a reason on each failure and is cleared on each success; the other
    /// ops never touch it.
    /// </summary>
    public static string LastError { get; private set; } = "";
    static readonly object Gate = new();
    /// <summary>
    /// Keys compare case-insensitively, so "BGM" and "bgm" share one slot; Play stores keys already
    /// trimmed by ChannelKey.
    /// </summary>
    static readonly Dictionary<string, Playback> Channels = new(StringComparer.OrdinalIgnoreCase);

    static AudioBus()
    {
        // 老播放器版本可能把输出音量留在低位；一次性恢复到 100%，之后尊重用户自己的系统音量。
        RestoreLegacyDeviceVolumeOnce();
    }

    /// <summary>
    /// The marker file makes this run once per data folder; if creating the device or writing the
    /// marker throws, nothing is recorded and it is tried again on the next launch.
    /// </summary>
    static void RestoreLegacyDeviceVolumeOnce()
    {
        try
        {
            var marker = Path.Combine(AppPaths.DataDir(), "audio_stream_volume_v2.ok");
            if (File.Exists(marker)) return;
            using (var initDevice = new WaveOutEvent()) initDevice.Volume = 1f;
            File.WriteAllText(marker, DateTime.UtcNow.ToString("O"));
        }
        catch { }
    }

    public static string Current
    {
        // Returns the path of the first channel with a non-empty Current, in dictionary
        // enumeration order, or "" when nothing is playing.
        get { lock (Gate) { foreach (var playback in Channels.Values) if (playback.Current.Length > 0) return playback.Current; return ""; } }
    }

    /// <summary>
    /// Missing keys and non-string values such as numbers or null both read as "".
    /// </summary>
    static string Js(JsonElement e, string k)
    { if (!e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.String) return ""; return v.GetString() ?? ""; }
    static double Jd(JsonElement e, string k, double dflt)
    { if (!e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Number) return dflt; return v.GetDouble(); }
    /// <summary>
    /// True only for JSON true or the string "1"; the number 1 or the string "true" give false.
    /// </summary>
    static bool Jb(JsonElement e, string k)
    { if (!e.TryGetProperty(k, out var v)) return false; return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString() == "1"); }

    public static void Handle(JsonElement a)
    {
        try
        {
            string op = Js(a, "op").ToLower();
            // A missing op means play, and any unknown op also falls through to the default branch
            // below.
            if (op.Length == 0) op = "play";
            string channel = Js(a, "channel");
            switch (op)
            {
                case "stop":
                    Stop(channel);
                    break;
                case "tts":
                    // Unlike the other ops, an empty channel here becomes room_announcement
                    // instead of meaning all channels or "default".
                    LocalTts.SpeakOnChannel(channel.Length > 0 ? channel : "room_announcement", Js(a, "text"));
                    break;
                case "pause":
                    Pause(channel);
                    break;
                case "resume":
                    Resume(channel);
                    break;
                case "volume":
                    // A missing volume becomes 0.8; an empty channel changes every live channel.
                    SetVolume((float)Jd(a, "volume", 0.8), channel);
                    break;
                default:
                    Play(Js(a, "file"), Js(a, "dir"), (float)Jd(a, "volume", 0.8), Jb(a, "loop"), channel);
                    break;
            }
        }
        catch { }
    }

    public static bool Play(string? file, string dir = "voice/sfx", float volume = 0.8f, bool loop = false, string channel = "", Action? onStopped = null)
    {
        // Loop requests are refused before the file is resolved, and this refusal is not logged,
        // unlike the failures below.
        if (loop && !SoundSettings.BackgroundEnabled)
        { LastError = "背景音乐已在声音设置中关闭"; return false; }
        if (string.IsNullOrWhiteSpace(file))
        {
            LastError = "音频指令里没有文件名（忽略）"; try { Logs.W("audio", LastError); } catch { }
            return false;
        }
        string? path = Resolve(dir, file);
        if (path is null)
        {
            LastError = "没找到音频：" + (dir.Length > 0 ? dir + "/" : "") + file;
            try { Logs.W("audio", LastError); } catch { }
            return false;
        }

        string key = ChannelKey(channel);
        // Take removes the channel's old playback and stops it with ByStop set, so its onStopped
        // never fires; with no old entry it returns an empty Playback whose Stop does nothing
        // harmful.
        Take(key).Stop();
        // 媒体播放使用 NAudio 输出。
        var playback = new Playback();
        // 播完：循环就回到开头接着放（主解码器或兜底的 MediaFoundationReader，谁在用回谁），否则通知结束。
        EventHandler<StoppedEventArgs> stopped = (_, _) =>
        {
            // Whichever decoder succeeded is non-null; after Dispose both are null, so a disposed
            // playback always takes the else branch.
            var media = playback.Reader ?? playback.Media;
            if (playback.Loop && !playback.ByStop && media is not null)
            {
                try { media.Position = 0; playback.Out?.Play(); }
                catch { }
            }
            else
            {
                playback.Current = "";
                var ended = playback.OnStopped;
                playback.OnStopped = null;
                // 强制 Stop（ByStop=true）不是自然播完——不通知，否则会把刚换上来的下一首抢停。
                if (!playback.ByStop) { try { ended?.Invoke(); } catch { } }
            }
        };
        // Volume is clamped to 0..1, e.g. 1.5 plays at 1 and -0.2 at 0. The entry is registered
        // before Out.Play so Stop or Pause from another thread can find it.
        try
        {
            playback.Reader = Sound.OpenAudioStream(path);
            playback.Loop = loop;
            playback.OnStopped = onStopped;
            playback.Out = new WaveOutEvent();
            playback.VolumeProvider = new NAudio.Wave.SampleProviders.VolumeSampleProvider(playback.Reader.ToSampleProvider()) { Volume = Math.Max(0f, Math.Min(1f, volume)) };
            playback.Out.Init(playback.VolumeProvider.ToWaveProvider16());
            playback.Out.PlaybackStopped += stopped;
            playback.Current = path;
            lock (Gate)
            {
                Channels[key] = playback;
            }
            playback.Out.Play();
            LastError = "";
            return true;
        }
        catch
        {
            // 解不了的格式——退到 MediaFoundationReader
            Remove(key, playback); playback.Dispose();
        }
        try
        {
            playback.Media = new MediaFoundationReader(path);
            playback.Out = new WaveOutEvent();
            playback.OnStopped = onStopped;
            playback.Loop = loop;
            playback.Out.PlaybackStopped += stopped;
            playback.VolumeProvider = new NAudio.Wave.SampleProviders.VolumeSampleProvider(playback.Media.ToSampleProvider()) { Volume = Math.Max(0f, Math.Min(1f, volume)) };
            playback.Out.Init(playback.VolumeProvider.ToWaveProvider16());
            playback.Current = path;
            lock (Gate)
            {
                Channels[key] = playback;
            }
            playback.Out.Play();
            LastError = "";
            return true;
        }
        catch
        {
            // Both decoders failed; only the file name, not the full path, goes into LastError.
            Remove(key, playback);
            playback.Dispose();
            LastError = "这个音频播不了：" + Path.GetFileName(path);
            try { Logs.W("audio", LastError); } catch { }
            return false;
        }
    }

    public static void SetVolume(float v)
    {
        SetVolume(v, "");
    }

    /// <summary>
    /// Only changes live volume providers; a later Play uses its own volume argument.
    /// </summary>
    public static void SetVolume(float v, string channel)
    {
        foreach (var playback in Snapshot(channel))
        {
            try
            {
                if (playback.VolumeProvider is not null)
                    playback.VolumeProvider.Volume = Math.Max(0f, Math.Min(1f, v));
            }
            catch { }
        }
    }
    public static void Stop() => Stop("");

    /// <summary>
    /// A blank channel stops every channel, not just "default"; entries are taken out under the
    /// lock and stopped after it is released, so device stop and disposal run without holding Gate.
    /// </summary>
    public static void Stop(string channel)
    {
        var stopped = new List<Playback>();
        lock (Gate)
        {
            if (string.IsNullOrWhiteSpace(channel))
            {
                stopped.AddRange(Channels.Values);
                Channels.Clear();
            }
            else
            {
                var key = ChannelKey(channel);
                if (Channels.TryGetValue(key, out var playback))
                {
                    stopped.Add(playback);
                    Channels.Remove(key);
                }
            }
        }
        foreach (var playback in stopped) playback.Stop();
    }

    /// <summary>
    /// Paused entries stay in Channels, so Resume can restart the same output.
    /// </summary>
    static void Pause(string channel)
    {
        foreach (var playback in Snapshot(channel))
        {
            try { playback.Out?.Pause(); } catch { }
        }
    }

    static void Resume(string channel)
    {
        foreach (var playback in Snapshot(channel))
        {
            try { playback.Out?.Play(); } catch { }
        }
    }

    /// <summary>
    /// Returns a copy made under the lock so callers can iterate while other threads add or remove
    /// channels; a blank channel means all.
    /// </summary>
    static List<Playback> Snapshot(string channel)
    {
        lock (Gate)
        {
            if (!string.IsNullOrWhiteSpace(channel))
                return Channels.TryGetValue(ChannelKey(channel), out var playback)
                    ? new List<Playback> { playback }
                    : new List<Playback>();
            return new List<Playback>(Channels.Values);
        }
    }

    static Playback Take(string key)
    {
        lock (Gate)
        {
            if (!Channels.TryGetValue(key, out var playback))
                return new Playback();
            Channels.Remove(key);
            return playback;
        }
    }

    /// <summary>
    /// Compares by reference so an entry replaced by a concurrent Play survives.
    /// </summary>
    static void Remove(string key, Playback playback)
    {
        lock (Gate)
            if (Channels.TryGetValue(key, out var current) && ReferenceEquals(current, playback))
                Channels.Remove(key);
    }

    /// <summary>
    /// E.g. "  bgm " becomes "bgm" and "" becomes "default".
    /// </summary>
    static string ChannelKey(string channel)
    {
        return string.IsNullOrWhiteSpace(channel) ? "default" : channel.Trim();
    }

    /// <summary>
    /// One channel's output device, decoder, volume stage and end callback; after Dispose every
    /// field is cleared and it no longer plays.
    /// </summary>
    sealed class Playback : IDisposable
    {
        public string Current = "";
        public WaveOutEvent? Out;
        public WaveStream? Reader;
        public MediaFoundationReader? Media;
        public NAudio.Wave.SampleProviders.VolumeSampleProvider? VolumeProvider;
        public bool Loop;
        /// <summary>
        /// Marks a forced stop so the PlaybackStopped handler neither loops nor calls OnStopped.
        /// </summary>
        public bool ByStop;
        public Action? OnStopped;

        public void Stop()
        {
            // Both flags are set before Out.Stop so the stop event raised by it sees them.
            ByStop = true;
            Loop = false;
            try { Out?.Stop(); } catch { }
            Dispose();
        }

        public void Dispose()
        {
            try { Out?.Dispose(); } catch { }
            try { Reader?.Dispose(); } catch { }
            try { Media?.Dispose(); } catch { }
            Out = null; Reader = null; Media = null; VolumeProvider = null; Current = ""; OnStopped = null;
        }
    }

    // 先找安装包资产（AssetPack.FindAudio），再依次在 数据/、程序目录、AssetPack.Dir 下找文件；候选文件名见 AudioCandidates。
    static string? Resolve(string dir, string file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        var candidates = AudioCandidates(file);
        // Absolute paths ignore dir and the asset pack and are checked only in candidate order.
        if (Path.IsPathRooted(file))
        {
            foreach (var candidate in candidates)
                if (File.Exists(candidate)) return candidate;
            return null;
        }
        // A blank dir means voice/sfx, with '/' converted to the platform separator.
        var sub = (string.IsNullOrWhiteSpace(dir) ? "voice/sfx" : dir).Replace('/', Path.DirectorySeparatorChar);
        // 安装包资产优先，之后才找本地文件。
        foreach (var candidate in candidates)
        {
            // The asset pack is asked with forward slashes whatever the separator used above.
            var assetPath = AssetPack.FindAudio(Path.Combine(sub, candidate).Replace('\\', '/'));
            if (assetPath != null) return assetPath;
        }
        // 程序目录下的 数据/、程序目录、资产包目录依次兜底。
        var roots = new[] { Path.Combine(AppContext.BaseDirectory, "数据"), AppContext.BaseDirectory, AssetPack.Dir };
        // Roots are the outer loop, so an .mp3 in 数据 wins over an .ogg in the program folder.
        foreach (var r in roots)
            foreach (var candidate in candidates)
            {
                var p = Path.Combine(r, sub, candidate);
                if (File.Exists(p)) return p;
            }
        return null;
    }
    static IEnumerable<string> AudioCandidates(string file)
    {
        // 优先找 OGG 资产；缺少 OGG 时再回退到原扩展名/MP3。
        var ext = Path.GetExtension(file);
        // Traced: "hit.mp3" yields hit.ogg, hit.mp3; "hit.wav" yields hit.ogg, hit.wav, hit.mp3;
        // "hit.ogg" yields hit.ogg, hit.mp3.
        var isAudio = ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".ogg", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".wav", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".m4a", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".aac", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".flac", StringComparison.OrdinalIgnoreCase);
        var stem = isAudio ? file[..^ext.Length] : file;
        yield return stem + ".ogg";
        if (!string.Equals(ext, ".ogg", StringComparison.OrdinalIgnoreCase)) yield return stem + ext;
        if (!string.Equals(ext, ".mp3", StringComparison.OrdinalIgnoreCase)) yield return stem + ".mp3";
    }
}

// 房间音频参数（闪避、淡入淡出 180ms、跳转抹音 60/120ms、通知提示音音量）。
// 服务端可在 data 里下发 audio_cfg 覆盖——
// 字段 duck_on / duck_to / duck_fade_ms / duck_poll_ms / fade_ms / seek_fade_ms / seek_back_ms / notification_volume。
// 收不到（没登录 / 老 server）就用上面的内置默认值，功能照常。
public static class AudioCfg
{
    /// <summary>
    /// Accepts numbers or numeric strings; a non-integer such as 1.5 makes GetInt32 throw, which
    /// returns the default.
    /// </summary>
    static int I(JsonElement d, string k, int dflt)
    { try { if (d.TryGetProperty(k, out var v)) { if (v.ValueKind == JsonValueKind.Number) return v.GetInt32(); if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var n)) return n; } } catch { } return dflt; }
    static double D(JsonElement d, string k, double dflt)
    { try { if (d.TryGetProperty(k, out var v)) { if (v.ValueKind == JsonValueKind.Number) return v.GetDouble(); if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), out var n)) return n; } } catch { } return dflt; }

    /// <summary>
    /// Without an object-valued audio_cfg the current settings are left untouched.
    /// </summary>
    public static void Apply(JsonElement data)
    {
        try
        {
            if (data.ValueKind != JsonValueKind.Object) return;
            if (!data.TryGetProperty("audio_cfg", out var a) || a.ValueKind != JsonValueKind.Object) return;
            ApplyRaw(a);
        }
        catch { }
    }

    /// <summary>
    /// Each missing field takes its built-in default, so a partial object resets unlisted fields
    /// rather than keeping earlier values.
    /// </summary>
    static void ApplyRaw(JsonElement a)
    {
        // Any non-zero value turns ducking on.
        var duckOn = I(a, "duck_on", 1) != 0;
        var duckTo = D(a, "duck_to", 0.30);
        int duckMs = I(a, "duck_fade_ms", 140);
        int duckPoll = I(a, "duck_poll_ms", 120);
        int fadeMs = I(a, "fade_ms", 180);
        int seekFade = I(a, "seek_fade_ms", 60);
        int seekBack = I(a, "seek_back_ms", 120);
        var noteVol = D(a, "notification_volume", 50);

        Ducking.Configure(duckOn, duckTo, duckMs, duckPoll);
        MusicPlayer.ConfigureFades(fadeMs, seekFade, seekBack);
        // Sent as a percent: 50 gives 0.5, 150 clamps to 1, -10 to 0.
        NotificationVolume = (float)Math.Clamp(noteVol / 100.0, 0d, 1d);

        Summary = $"闪避={(duckOn ? "开" : "关")}（压到 {duckTo * 100:0}%、过渡 {duckMs}ms、每 {duckPoll}ms 查一次）；淡入淡出 {fadeMs}ms；" +
                  $"跳转抹音 {seekFade}/{seekBack}ms；通知提示音 {NotificationVolume * 100:0}%";
    }

    // 启动自检：向服务端取 audio 参数，取到就应用，返回一行说明。
    public static string SelfTest(string baseUrl)
    {
        try
        {
            var url = (baseUrl ?? "").TrimEnd('/') + "/api/call";
            // 没配服务器地址（相对路径）就别去自检
            if (url.StartsWith("/")) return "音频细节：没配服务器地址，跳过（用内置默认值）";
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            using var req = new System.Net.Http.StringContent(JsonSerializer.Serialize(new { action = "app_title", args = new { source = "selftest" } }), System.Text.Encoding.UTF8, "application/json");
            // Blocks the caller for up to the 12-second timeout; network, HTTP-body and JSON
            // errors all land in the catch below.
            using var resp = http.PostAsync(url, req).GetAwaiter().GetResult();
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(body);
            // Uses the data property when present, otherwise the root object.
            var data = doc.RootElement.TryGetProperty("data", out var d) ? d : doc.RootElement;
            // 没下发 audio → 明说（用内置默认值）
            if (!data.TryGetProperty("audio", out var a) || a.ValueKind != JsonValueKind.Object)
                return "音频细节：服务端没下发 audio 参数（服务端该升级了）";
            ApplyRaw(a);
            return "音频细节（服务端下发）：" + Summary;
        }
        catch (Exception ex) { return "音频细节：拉取失败（用内置默认值）——" + ex.Message; }
    }

    /// <summary>
    /// Rewritten by each ApplyRaw call and returned by SelfTest on success.
    /// </summary>
    public static string Summary { get; private set; } = "还没收到服务端参数（用内置默认值）";

    /// <summary>通知提示音音量（0..1，来自服务端下发的 notification_volume/100；缺省 0.5）。</summary>
    public static float NotificationVolume { get; private set; } = 0.50f;
}
