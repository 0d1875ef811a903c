/*
 * Speaks text through a bundled worker process, starting one process per channel key and sending
 * it one JSON object per line on standard input. Settings come from a Config loaded once when the
 * class is first used: the saved file first, then the bundled template, then built-in defaults,
 * with missing channels filled in from the top-level values. Options, Runtimes and each runtime's
 * Pending map are changed while holding Gate. SpeakOnChannel sends a request and returns, while
 * SpeakAndWaitAsync parks a TaskCompletionSource under its request id. DrainAsync completes it
 * when the worker reports completion, and StopNoLock fails any that are still waiting.
 */
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace VelnoNex.Win;

/// <summary>通过客户端自带的本机语音进程播报，每个频道一个进程。</summary>
internal static class LocalTts
{
    public const string DefaultChannel = "default";               // 普通广播与兜底
    public const string AnnouncementChannel = "announcement";     // 公告
    public const string SystemChannel = "system";                 // 客户端语音与系统提示
    public const string MailChannel = "mail";                     // 站内信 / 邮件
    public const string RedPacketChannel = "redpacket";           // 红包
    public const string WelfareChannel = "welfare";               // 签到与福利
    public const string RoomPresenceChannel = "room_presence";   // 语音房成员进退

    /// <summary>频道键与显示名。</summary>
    public static readonly IReadOnlyList<(string Key, string Name)> Channels = new[]
    {
        (DefaultChannel, "通用播报"), (AnnouncementChannel, "公告提醒"), (SystemChannel, "系统通知"),
        (MailChannel, "邮件提醒"), (RedPacketChannel, "红包提醒"), (WelfareChannel, "福利提醒"),
        (RoomPresenceChannel, "房间动态")
    };

    private static readonly object Gate = new();
    /// <summary>
    /// Read once during type initialization, so later edits to the settings files on disk are not
    /// picked up while the process runs.
    /// </summary>
    private static readonly Config Options = LoadConfig();
    private static readonly Dictionary<string, Runtime> Runtimes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These default-channel shortcuts each take a fresh cloned snapshot, so two reads can differ
    /// if settings change in between.
    /// </summary>
    public static bool Enabled => GetChannel(DefaultChannel).Enabled;
    public static string Status => RuntimeOf(DefaultChannel).Status;
    public static string VoiceName => GetChannel(DefaultChannel).Voice;
    public static int Speed => GetChannel(DefaultChannel).Speed;
    public static int Volume => GetChannel(DefaultChannel).Volume;
    public static int Pitch => GetChannel(DefaultChannel).Pitch;

    public static bool Speak(string text) => SpeakOnChannel(DefaultChannel, text);
    public static bool SpeakOnChannel(string channel, string text)
    {
        // Blank text counts as success and never starts a worker. A disabled channel returns
        // false.
        if (string.IsNullOrWhiteSpace(text)) return true;
        var key = Normalize(channel);
        lock (Gate)
        {
            var settings = GetChannelNoLock(key);
            if (!settings.Enabled) return false;
            var runtime = GetRuntime(key);
            try
            {
                // Reuses a live worker or starts one. A false result leaves the reason in
                // runtime.Status.
                if (!EnsureStartedNoLock(key, runtime, settings.Voice)) return false;
                // The request id is the channel plus a per-runtime counter, such as "mail-3". The
                // values are clamped again here because settings loaded from JSON are never
                // clamped; only UpdateChannelSettings clamps.
                var request = new
                {
                    action = "speak", channel = key, text,
                    request_id = key + "-" + Interlocked.Increment(ref runtime.RequestId),
                    speed = Math.Clamp(settings.Speed, 0, 100),
                    volume = Math.Clamp(settings.Volume, 0, 100),
                    pitch = Math.Clamp(settings.Pitch, 0, 100),
                    voice = settings.Voice
                };
                // Input is non-null here because EnsureStartedNoLock returned true.
                runtime.Input!.WriteLine(JsonSerializer.Serialize(request));
                runtime.Input.Flush();
                runtime.Status = "本机语音已发送";
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while starting or writing tears the runtime down, so the next call
                // starts a new worker.
                runtime.Status = "本机语音失败：" + ex.Message;
                StopNoLock(runtime);
                return false;
            }
        }
    }

    public static async Task<bool> SpeakAndWaitAsync(string channel, string text, int timeoutMs = 30000)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        var key = Normalize(channel);
        TaskCompletionSource<bool>? done = null;
        var requestId = "";
        Runtime? runtime;
        lock (Gate)
        {
            var settings = GetChannelNoLock(key);
            if (!settings.Enabled) return false;
            runtime = GetRuntime(key);
            try
            {
                // The Pending entry is added in the same locked section that writes the request.
                // DrainAsync also takes Gate before looking up ids, so it cannot handle this
                // request's completion before the entry exists.
                if (!EnsureStartedNoLock(key, runtime, settings.Voice)) return false;
                requestId = key + "-" + Interlocked.Increment(ref runtime.RequestId);
                // DrainAsync calls TrySetResult while holding Gate, so continuations are forced
                // off that thread instead of running the awaiting caller inline under the lock.
                done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                runtime.Pending[requestId] = done;
                var request = new
                {
                    action = "speak", channel = key, text,
                    request_id = requestId,
                    speed = Math.Clamp(settings.Speed, 0, 100),
                    volume = Math.Clamp(settings.Volume, 0, 100),
                    pitch = Math.Clamp(settings.Pitch, 0, 100),
                    voice = settings.Voice
                };
                runtime.Input!.WriteLine(JsonSerializer.Serialize(request));
                runtime.Input.Flush();
                runtime.Status = "本机语音已发送";
            }
            catch (Exception ex)
            {
                runtime.Status = "本机语音失败：" + ex.Message;
                StopNoLock(runtime);
                return false;
            }
        }
        try
        {
            // The wait is at least one second: a timeoutMs of 200 still waits 1000 ms. A timeout
            // throws, and that is turned into false.
            return await done!.Task.WaitAsync(TimeSpan.FromMilliseconds(Math.Max(1000, timeoutMs)));
        }
        catch { return false; }
        finally
        {
            // Removes the entry whether the wait finished, timed out or was failed. If DrainAsync
            // already removed it, this Remove does nothing.
            lock (Gate) runtime?.Pending.Remove(requestId);
        }
    }

    /// <summary>
    /// Returns a copy, so callers cannot change shared settings without going through
    /// UpdateChannelSettings.
    /// </summary>
    public static ChannelSettings GetChannel(string channel) { lock (Gate) return GetChannelNoLock(Normalize(channel)).Clone(); }

    /// <summary>更新默认频道的语音参数。</summary>
    public static void UpdateSettings(string voice, int speed, int volume, int pitch)
        => UpdateChannelSettings(DefaultChannel, true, voice, speed, volume, pitch);

    /// <summary>
    /// enabled is always applied, a blank voice keeps the current one, and numbers are clamped to
    /// 0–100. A running worker is not restarted; the new values go out with the next request.
    /// Nothing is persisted until SaveSettings.
    /// </summary>
    public static void UpdateChannelSettings(string channel, bool enabled, string voice, int speed, int volume, int pitch)
    {
        lock (Gate)
        {
            var key = Normalize(channel);
            var settings = GetChannelNoLock(key);
            settings.Enabled = enabled;
            if (!string.IsNullOrWhiteSpace(voice)) settings.Voice = voice.Trim();
            settings.Speed = Math.Clamp(speed, 0, 100);
            settings.Volume = Math.Clamp(volume, 0, 100);
            settings.Pitch = Math.Clamp(pitch, 0, 100);
            GetRuntime(key).Status = "语音设置已更新";
        }
    }

    /// <summary>停止所有本机语音频道的当前播报。</summary>
    public static void Stop()
    {
        // Sends stop to every runtime that has an input stream. Pending waiters are not completed
        // here; they finish through a completion event or their timeout.
        lock (Gate)
            foreach (var runtime in Runtimes.Values)
            {
                try { runtime.Input?.WriteLine("{\"action\":\"stop\"}"); runtime.Input?.Flush(); } catch { }
                runtime.Status = "本机语音已停止";
            }
    }

    /// <summary>把默认频道的本机语音参数持久化（下次启动沿用）。写失败仅记 Status，不抛异常。</summary>
    public static void SaveSettings()
    {
        // Only the default channel's values are copied to the top-level fields, but the whole
        // Channels map is serialized too. The top-level values seed any channel missing on the
        // next load. The temp file plus overwriting Move replaces the saved file in one step.
        lock (Gate)
        {
            try
            {
                var settings = GetChannelNoLock(DefaultChannel);
                Options.Enabled = settings.Enabled;
                Options.Voice = settings.Voice;
                Options.Speed = settings.Speed; Options.Volume = settings.Volume; Options.Pitch = settings.Pitch;
                var path = System.IO.Path.Combine(AppPaths.DataDir(), "语音库设置.json");
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(Options, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex)
            {
                GetRuntime(DefaultChannel).Status = "语音设置保存失败：" + ex.Message;
            }
        }
    }

    public static void Shutdown()
    {
        // Each worker gets a close command and end of input, then up to 1.5 s to exit before its
        // process tree is killed. StopNoLock fails remaining waiters. Clearing Runtimes makes the
        // next Speak build a new runtime.
        lock (Gate)
        {
            foreach (var runtime in Runtimes.Values)
            {
                try
                {
                    if (runtime.Input != null)
                    {
                        runtime.Input.WriteLine("{\"action\":\"close\"}");
                        runtime.Input.Flush();
                        runtime.Input.Close();
                    }
                }
                catch { }
                try { if (runtime.Worker != null && !runtime.Worker.HasExited && !runtime.Worker.WaitForExit(1500)) runtime.Worker.Kill(true); } catch { }
                StopNoLock(runtime);
                runtime.Status = "本机语音已停止";
            }
            Runtimes.Clear();
        }
    }

    public static string SelfTest(bool quiet = false)
    {
        // A disabled default channel is reported before anything else, in both modes.
        if (GetChannel(DefaultChannel).Enabled == false) return "本机语音：已关闭（配置 enabled=false）";
        // Quiet mode only reads state and never starts a worker. The non-quiet path actually
        // speaks, and so may start one.
        if (quiet)
        {
            lock (Gate)
            {
                var runtime = GetRuntime(DefaultChannel);
                var running = runtime.Worker is { HasExited: false } && runtime.Input != null;
                return "本机语音：" + (running ? "已启动" : "待启动") + "（" + runtime.Status + "）";
            }
        }
        var played = Speak("本机语音自检，冲浪娱乐中心");
        return "本机语音：" + (played ? "已发出" : "没有发出") + "（" + Status + "）";
    }

    private static bool EnsureStartedNoLock(string channel, Runtime runtime, string voice)
    {
        // A live worker with an open input stream is reused. Otherwise leftovers from a dead
        // worker are cleared first, which also fails any waiters it had.
        if (runtime.Worker is { HasExited: false } && runtime.Input != null) return true;
        StopNoLock(runtime);
        var paths = ResolvePaths();
        if (paths == null) { runtime.Status = "没有找到客户端自带的本机语音文件"; return false; }
        var startInfo = new ProcessStartInfo
        {
            FileName = paths.Value.Exe, WorkingDirectory = Path.GetDirectoryName(paths.Value.Exe)!,
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false)
        };
        startInfo.ArgumentList.Add("--channel");
        startInfo.ArgumentList.Add(channel);
        // The channel and voice are passed as start arguments, with a fixed default voice string
        // when none is set.
        startInfo.ArgumentList.Add(string.IsNullOrWhiteSpace(voice) ? "Ting-Ting" : voice);
        startInfo.Environment["SURF_LOCAL_TTS_SPEECH_ROOT"] = paths.Value.SpeechRoot;
        runtime.Worker = Process.Start(startInfo) ?? throw new InvalidOperationException("无法启动本机语音进程");
        runtime.Input = runtime.Worker.StandardInput;
        // Standard output and standard error are read continuously so the worker cannot block on
        // full pipes. Only standard output feeds completion events.
        _ = DrainAsync(runtime.Worker.StandardOutput, runtime);
        _ = DrainErrorAsync(runtime.Worker.StandardError);
        runtime.Status = "本机语音进程已启动";
        return true;
    }

    private static (string Exe, string SpeechRoot)? ResolvePaths()
    {
        // An override root is used only when both the worker exe and the speech folder exist
        // there; otherwise the local_tts folder next to the app is tried. The result is null when
        // neither location has both.
        var overrideRoot = Environment.GetEnvironmentVariable("SURF_LOCAL_TTS_ROOT");
        if (!string.IsNullOrWhiteSpace(overrideRoot))
        {
            var exe = Path.Combine(overrideRoot, "SurfTtsWorker.exe");
            var speech = Environment.GetEnvironmentVariable("SURF_LOCAL_TTS_SPEECH_ROOT");
            if (string.IsNullOrWhiteSpace(speech)) speech = Path.Combine(overrideRoot, "Speech");
            if (File.Exists(exe) && Directory.Exists(speech)) return (exe, speech);
        }
        var root = Path.Combine(AppContext.BaseDirectory, "local_tts");
        var candidate = Path.Combine(root, "SurfTtsWorker.exe");
        var speechRoot = Path.Combine(root, "Speech");
        return File.Exists(candidate) && Directory.Exists(speechRoot) ? (candidate, speechRoot) : null;
    }

    /// <summary>
    /// Runs inside the static initializer. Any read or parse error yields defaults with every
    /// channel filled in, instead of failing the type.
    /// </summary>
    private static Config LoadConfig()
    {
        try
        {
            // 已保存的配置优先于发布包内的初始模板。
            var appPath = Path.Combine(AppPaths.DataDir(), "语音库设置.json");
            if (File.Exists(appPath))
            {
                var saved = JsonSerializer.Deserialize<Config>(File.ReadAllText(appPath, Encoding.UTF8), new JsonSerializerOptions
                { PropertyNameCaseInsensitive = true }) ?? new Config();
                EnsureChannels(saved);
                return saved;
            }
            var path = Path.Combine(AppContext.BaseDirectory, "local_tts", "config.json");
            if (!File.Exists(path)) { var fresh = new Config(); EnsureChannels(fresh); return fresh; }
            var config = JsonSerializer.Deserialize<Config>(File.ReadAllText(path, Encoding.UTF8), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new Config();
            EnsureChannels(config);
            return config;
        }
        catch { var fresh = new Config(); EnsureChannels(fresh); return fresh; }
    }

    /// <summary>
    /// Missing channels copy the top-level values, so a config with Speed 70 and no mail entry
    /// gives mail Speed 70. Existing entries are left untouched.
    /// </summary>
    private static void EnsureChannels(Config config)
    {
        config.Channels ??= new(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Channels)
            if (!config.Channels.ContainsKey(item.Key))
                config.Channels[item.Key] = new ChannelSettings
                {
                    Key = item.Key, Enabled = config.Enabled, Voice = config.Voice,
                    Speed = config.Speed, Volume = config.Volume, Pitch = config.Pitch
                };
    }

    private static ChannelSettings GetChannelNoLock(string key)
    {
        // Unknown keys are created on demand from the top-level values and stored, so they persist
        // through later SaveSettings calls.
        if (!Options.Channels.TryGetValue(key, out var settings))
        {
            settings = new ChannelSettings
            {
                Key = key, Enabled = Options.Enabled, Voice = Options.Voice,
                Speed = Options.Speed, Volume = Options.Volume, Pitch = Options.Pitch
            };
            Options.Channels[key] = settings;
        }
        // Key is reset because an entry deserialized without a key carries the class default
        // instead of its dictionary key.
        settings.Key = key;
        return settings;
    }

    private static Runtime RuntimeOf(string key) { lock (Gate) return GetRuntime(key); }
    private static Runtime GetRuntime(string key)
    {
        if (!Runtimes.TryGetValue(key, out var runtime)) { runtime = new Runtime(); Runtimes[key] = runtime; }
        return runtime;
    }
    private static string Normalize(string channel)
    {
        // For example, " Mail " becomes "mail", and null or blank input becomes the default
        // channel.
        var key = (channel ?? "").Trim().ToLowerInvariant();
        return key.Length > 0 ? key : DefaultChannel;
    }

    private static async Task DrainAsync(StreamReader reader, Runtime runtime)
    {
        try
        {
            // The loop ends when the worker closes its output or the read fails.
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                // The cheap substring test skips parsing any line that lacks this exact compact
                // marker.
                if (line.Contains("\"event\":\"completed\"", StringComparison.Ordinal))
                {
                    runtime.Status = "本机语音播报完成";
                    try
                    {
                        using var doc = JsonDocument.Parse(line);
                        var root = doc.RootElement;
                        if (root.TryGetProperty("request_id", out var idNode))
                        {
                            var id = idNode.GetString() ?? "";
                            lock (Gate)
                                if (runtime.Pending.Remove(id, out var pending))
                                    pending.TrySetResult(!root.TryGetProperty("ok", out var okNode) || okNode.ValueKind != JsonValueKind.False);
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
    }
    private static async Task DrainErrorAsync(StreamReader reader)
    {
        try
        {
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
                if (!string.IsNullOrWhiteSpace(line))
                    Logs.W("local-tts", line);
        }
        catch { }
    }

    private static void StopNoLock(Runtime runtime)
    {
        // Waiters are failed before the process is torn down, so SpeakAndWaitAsync returns false
        // instead of waiting for its timeout.
        foreach (var pending in runtime.Pending.Values) pending.TrySetResult(false);
        runtime.Pending.Clear();
        try { runtime.Input?.Dispose(); } catch { }
        try { if (runtime.Worker is { HasExited: false }) runtime.Worker.Kill(true); } catch { }
        try { runtime.Worker?.Dispose(); } catch { }
        // Nulling both fields is what makes EnsureStartedNoLock see the runtime as not started.
        runtime.Input = null; runtime.Worker = null;
    }

    /// <summary>
    /// Per-channel values as stored in the config JSON. The defaults apply to fields absent from a
    /// loaded entry.
    /// </summary>
    public sealed class ChannelSettings
    {
        public string Key { get; set; } = DefaultChannel;
        public bool Enabled { get; set; } = true;
        public string Voice { get; set; } = "Ting-Ting";
        public int Speed { get; set; } = 50;
        public int Volume { get; set; } = 90;
        public int Pitch { get; set; } = 50;

        public ChannelSettings Clone(string? key = null) => new()
        {
            Key = key ?? Key, Enabled = Enabled, Voice = Voice, Speed = Speed, Volume = Volume, Pitch = Pitch
        };
    }

    private sealed class Config
    {
        public bool Enabled { get; set; } = true;
        public string Voice { get; set; } = "Ting-Ting";
        public int Speed { get; set; } = 50;
        public int Volume { get; set; } = 90;
        public int Pitch { get; set; } = 50;
        public Dictionary<string, ChannelSettings> Channels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// RequestId is a field so Interlocked.Increment can take it by ref. Pending is keyed by
    /// request id with ordinal comparison.
    /// </summary>
    private sealed class Runtime
    {
        public long RequestId;
        public Process? Worker { get; set; }
        public StreamWriter? Input { get; set; }
        public string Status { get; set; } = "尚未启动";
        public Dictionary<string, TaskCompletionSource<bool>> Pending { get; } = new(StringComparer.Ordinal);
    }
}
