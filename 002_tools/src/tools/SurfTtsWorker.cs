/*
 * Runs a local text-to-speech worker over a native engine library, either speaking a single
 * command-line text once or serving JSON commands read line by line from standard input and
 * answering with JSON lines on standard output. Speak asks the engine to synthesize, collects the
 * PCM it pushes through the OnPcm callback into a shared buffer, wraps it in a WAV header and
 * plays it with SoundPlayer. A generation counter guarded by PlaybackLock lets a newer Speak or a
 * stop cancel older playback and its pending completion event. Main owns the engine lifetime: it
 * initializes the engine, creates a voice instance and frees both in its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

static class SurfTtsWorker {
    /// <summary>
    /// Used both in the WAV header and to estimate playback length from the PCM byte count.
    /// </summary>
    private const int SampleRate = 22500;
    private const int Channels = 1;
    private const int BitsPerSample = 16;
    private static readonly object OutputLock = new object();
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Held in a static field so the delegate passed to native code stays reachable for the whole
    /// run and the garbage collector cannot reclaim it while the engine still calls it.
    /// </summary>
    private static readonly PcmNotify PcmCallback = OnPcm;
    private static readonly object PlaybackLock = new object();
    /// <summary>
    /// Replaced by each Speak under PlaybackLock; OnPcm appends to whichever buffer is current at
    /// the time.
    /// </summary>
    private static MemoryStream _pcm = new MemoryStream();
    private static System.Media.SoundPlayer _player = null;
    private static MemoryStream _wave = null;
    private static IntPtr _instance = IntPtr.Zero;
    private static string _voice = "Ting-Ting";
    /// <summary>
    /// Incremented by every Speak and StopAll; work that captured an older value sees the mismatch
    /// and drops its playback or completion event.
    /// </summary>
    private static int _generation = 0;
    private static int _speed = 50;
    private static int _volume = 90;
    private static int _pitch = 50;
    private static int _lastDurationMs = 0;
    private static bool _initialized = false;
    /// <summary>
    /// Set once audio has started, so the engine is only told to stop when something has actually
    /// been played.
    /// </summary>
    private static bool _hasPlayed = false;
    private static readonly bool Debug = string.Equals(Environment.GetEnvironmentVariable("SURF_TTS_DEBUG"), "1", StringComparison.OrdinalIgnoreCase);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void PcmNotify(IntPtr instance, IntPtr pcm, UIntPtr length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string path);
    [DllImport("VTTS.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern bool VTTSInit();
    [DllImport("VTTS.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern void VTTSFree();
    [DllImport("VTTS.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern uint VTTSGetVoiceCount();
    [DllImport("VTTS.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr VTTSGetVoiceName(uint index);
    [DllImport("VTTS.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr VTTSCreateInstance([MarshalAs(UnmanagedType.LPStr)] string voiceName);
    [DllImport("VTTS.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern void VTTSDestroyInstance(IntPtr instance);
    [DllImport("VTTS.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern bool VTTSTextToSpeech(IntPtr instance, [MarshalAs(UnmanagedType.LPWStr)] string text, int format);
    [DllImport("VTTS.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern bool VTTSStop(IntPtr instance);
    [DllImport("VTTS.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern ushort VTTSSetParam(IntPtr instance, uint id, ushort value);
    [DllImport("VTTS.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern void VTTSSetPcmNotify(PcmNotify callback);

    /// <summary>
    /// Copies each native PCM chunk into managed memory before appending, because the native
    /// pointer is only read during the callback.
    /// </summary>
    private static void OnPcm(IntPtr instance, IntPtr pcm, UIntPtr length) {
        int size = checked((int)length.ToUInt32());
        if (size <= 0) return;
        byte[] data = new byte[size];
        Marshal.Copy(pcm, data, 0, size);
        lock (PlaybackLock) _pcm.Write(data, 0, size);
    }

    private static int Main(string[] args) {
        try {
            Console.OutputEncoding = new UTF8Encoding(false);
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false), false);
            string root = Environment.GetEnvironmentVariable("SURF_LOCAL_TTS_SPEECH_ROOT");
            if (string.IsNullOrWhiteSpace(root)) root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Speech");
            root = Path.GetFullPath(root);
            // Exit codes: 2 means the engine library is missing, 3 means init failed, 4 means no
            // voice could be loaded, 1 means an exception, 0 means normal exit.
            if (!File.Exists(Path.Combine(root, "VTTS.dll"))) {
                Write(new Dictionary<string, object> { { "ok", false }, { "error", "未找到本机语音引擎" } });
                return 2;
            }
            // Native imports are resolved on first call, so the search directory must point at the
            // engine folder before VTTSInit runs.
            Environment.CurrentDirectory = root;
            SetDllDirectory(root);
            if (!VTTSInit()) return 3;
            _initialized = true;
            VTTSSetPcmNotify(PcmCallback);
            _speed = EnvPercent("SURF_TTS_SPEED", _speed);
            _volume = EnvPercent("SURF_TTS_VOLUME", _volume);
            _pitch = EnvPercent("SURF_TTS_PITCH", _pitch);
            // In channel mode the voice comes from args[2]; otherwise args[0] is the text and
            // args[1] the voice, falling back to Ting-Ting.
            bool channel = args.Length > 0 && string.Equals(args[0], "--channel", StringComparison.OrdinalIgnoreCase);
            string voice = args.Length > (channel ? 2 : 1) && !string.IsNullOrWhiteSpace(args[channel ? 2 : 1]) ? args[channel ? 2 : 1] : "Ting-Ting";
            // Falls back to Ting-Ting if the requested voice fails; _voice then holds whichever
            // one succeeded.
            if (!CreateVoice(voice) && !CreateVoice("Ting-Ting")) {
                Write(new Dictionary<string, object> { { "ok", false }, { "error", "本机语音音色加载失败" } });
                return 4;
            }
            voice = _voice;
            if (!channel && args.Length > 0 && !string.IsNullOrWhiteSpace(args[0])) {
                Speak(new Dictionary<string, object> { { "text", args[0] }, { "voice", voice }, { "request_id", "one-shot" } });
                // Playback runs asynchronously, so the process sleeps roughly the audio length
                // plus a margin before returning and letting finally stop everything.
                if (_lastDurationMs > 0) Thread.Sleep(_lastDurationMs + 350);
                return 0;
            }
            Write(new Dictionary<string, object> { { "ok", true }, { "event", "ready" } });
            string line;
            while ((line = input.ReadLine()) != null) {
                if (string.IsNullOrWhiteSpace(line)) continue;
                Dictionary<string, object> command;
                // Lines that are not valid JSON objects are skipped silently, as are unknown
                // actions.
                try { command = Json.DeserializeObject(line) as Dictionary<string, object>; }
                catch { continue; }
                if (command == null) continue;
                string action = Text(command, "action").ToLowerInvariant();
                // Leaving the loop runs the finally block, which stops playback and releases the
                // engine.
                if (action == "close") break;
                if (action == "speak") Speak(command);
                else if (action == "stop") StopAll();
                else if (action == "speed") _speed = ClampPercent(command, "speed", _speed);
                else if (action == "volume") _volume = ClampPercent(command, "volume", _volume);
                else if (action == "pitch") _pitch = ClampPercent(command, "pitch", _pitch);
                else if (action == "voice" || action == "speaker") {
                    string requested = Text(command, "voice");
                    if (requested.Length == 0) requested = Text(command, "speaker");
                    // If CreateVoice fails the previous instance and voice stay in use.
                    if (requested.Length > 0) CreateVoice(requested);
                }
                else if (action == "get_voices") WriteVoiceList();
                else if (action == "get_state") Write(new Dictionary<string, object> {
                    { "ok", true }, { "voice", _voice }, { "speed", _speed }, { "volume", _volume }, { "pitch", _pitch }
                });
            }
            return 0;
        } catch (Exception error) {
            Write(new Dictionary<string, object> { { "ok", false }, { "error", error.Message } });
            return 1;
        } finally {
            StopAll();
            if (_instance != IntPtr.Zero) VTTSDestroyInstance(_instance);
            if (_initialized) VTTSFree();
        }
    }

    /// <summary>
    /// Any speed, volume or pitch in the command is clamped and kept as the new default for later
    /// requests.
    /// </summary>
    private static void Speak(Dictionary<string, object> command) {
        string text = Text(command, "text");
        if (text.Length == 0) return;
        string requestedVoice = Text(command, "voice");
        if (requestedVoice.Length == 0) requestedVoice = Text(command, "speaker");
        if (requestedVoice.Length > 0 && requestedVoice != _voice) CreateVoice(requestedVoice);
        _speed = ClampPercent(command, "speed", _speed);
        _volume = ClampPercent(command, "volume", _volume);
        _pitch = ClampPercent(command, "pitch", _pitch);
        string requestId = Text(command, "request_id");
        int generation;
        // Taking a new generation and a fresh buffer under the lock keeps late callbacks or
        // completion tasks from an older request from mixing with this one.
        lock (PlaybackLock) {
            generation = ++_generation;
            StopPlaybackNoLock();
            _pcm = new MemoryStream();
        }
        if (_hasPlayed) VTTSStop(_instance);
        Trace("synthesizing");
        ApplyParameters();
        // The buffer is read right after this call returns, so all samples are expected to have
        // arrived through OnPcm by then.
        bool ok = VTTSTextToSpeech(_instance, text, 0);
        Trace("synthesized");
        byte[] pcm;
        lock (PlaybackLock) pcm = _pcm.ToArray();
        if (!ok || pcm.Length == 0) {
            WriteCompleted(requestId, false);
            return;
        }
        byte[] wave = BuildWave(pcm);
        lock (PlaybackLock) {
            // A newer Speak or stop happened during synthesis, so this result is dropped without
            // any event.
            if (generation != _generation) return;
            _wave = new MemoryStream(wave, false);
            _player = new System.Media.SoundPlayer(_wave);
            Trace("playing");
            _player.Load();
            _player.Play();
            _hasPlayed = true;
            Trace("play-started");
        }
        Write(new Dictionary<string, object> { { "ok", true }, { "event", "started" }, { "request_id", requestId } });
        // Bytes per second are 22500 × 1 × 2 = 45000, so 90000 bytes give 2000 ms; short clips are
        // raised to at least 250 ms.
        int durationMs = Math.Max(250, (int)((long)pcm.Length * 1000 / (SampleRate * Channels * (BitsPerSample / 8))));
        _lastDurationMs = durationMs;
        Task.Run(delegate {
            Thread.Sleep(durationMs + 120);
            // Writes completed only if no later Speak or stop has changed the generation during
            // the wait.
            lock (PlaybackLock) if (generation == _generation) WriteCompleted(requestId, true);
        });
    }

    private static void ApplyParameters() {
        // Speed 0..100 maps to 50..400 (50 gives 225); volume uses a cube-root curve (90 gives
        // about 97, 0 gives 0, 100 gives 100); pitch 0..100 maps to 50..150.
        VTTSSetParam(_instance, 9, (ushort)Math.Round(_speed * 3.5 + 50));
        VTTSSetParam(_instance, 8, (ushort)Math.Round(Math.Pow(_volume / 100.0, 0.3333333333333333) * 100.0));
        VTTSSetParam(_instance, 10, (ushort)Math.Max(50, Math.Min(150, _pitch + 50)));
    }

    /// <summary>
    /// The new instance is created before the old one is destroyed, so a failed creation leaves the
    /// current voice working.
    /// </summary>
    private static bool CreateVoice(string voice) {
        IntPtr created = VTTSCreateInstance(voice);
        if (created == IntPtr.Zero) return false;
        if (_instance != IntPtr.Zero) VTTSDestroyInstance(_instance);
        _instance = created;
        _voice = voice;
        ApplyParameters();
        return true;
    }

    /// <summary>
    /// Bumping the generation cancels any pending completion event as well as the current player.
    /// </summary>
    private static void StopAll() {
        bool hadPlayer;
        lock (PlaybackLock) {
            ++_generation;
            hadPlayer = _player != null;
            StopPlaybackNoLock();
        }
        if (_instance != IntPtr.Zero && (hadPlayer || _hasPlayed)) VTTSStop(_instance);
        _hasPlayed = false;
    }

    /// <summary>
    /// Caller must hold PlaybackLock; errors from stopping or disposing are ignored so cleanup
    /// always clears both fields.
    /// </summary>
    private static void StopPlaybackNoLock() {
        try { if (_player != null) _player.Stop(); } catch { }
        try { if (_player != null) _player.Dispose(); } catch { }
        try { if (_wave != null) _wave.Dispose(); } catch { }
        _player = null;
        _wave = null;
    }

    private static void WriteVoiceList() {
        var voices = new List<string>();
        uint count = VTTSGetVoiceCount();
        for (uint i = 0; i < count; i++) {
            IntPtr ptr = VTTSGetVoiceName(i);
            // Names are read as ANSI strings; null pointers and blank names are left out of the
            // list.
            string name = ptr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(ptr);
            if (!string.IsNullOrWhiteSpace(name)) voices.Add(name);
        }
        Write(new Dictionary<string, object> { { "ok", true }, { "voices", voices.ToArray() } });
    }

    private static void WriteCompleted(string requestId, bool ok) {
        // Requests without an id get no completion event; the one-shot path uses its own fixed id.
        if (string.IsNullOrWhiteSpace(requestId)) return;
        Write(new Dictionary<string, object> { { "event", "completed" }, { "request_id", requestId }, { "ok", ok } });
    }

    /// <summary>
    /// Missing, null or unconvertible values return the fallback; others are clamped, so 150
    /// becomes 100 and -5 becomes 0.
    /// </summary>
    private static int ClampPercent(Dictionary<string, object> command, string key, int fallback) {
        object value; if (!command.TryGetValue(key, out value) || value == null) return fallback;
        try { return Math.Max(0, Math.Min(100, Convert.ToInt32(value))); } catch { return fallback; }
    }
    private static string Text(Dictionary<string, object> command, string key) {
        object value; if (!command.TryGetValue(key, out value) || value == null) return "";
        return Convert.ToString(value) ?? "";
    }
    /// <summary>
    /// An unset or non-integer variable keeps the fallback; numbers are clamped to 0..100.
    /// </summary>
    private static int EnvPercent(string name, int fallback) {
        int value;
        if (!int.TryParse(Environment.GetEnvironmentVariable(name), out value)) return fallback;
        return Math.Max(0, Math.Min(100, value));
    }
    /// <summary>
    /// Builds a 44-byte header for the fixed format: RIFF size is 36 plus the data length, fmt
    /// chunk size 16, format tag 1, byte rate 45000 and block align 2, then the raw data.
    /// </summary>
    private static byte[] BuildWave(byte[] pcm) {
        using (var stream = new MemoryStream(44 + pcm.Length))
        using (var writer = new BinaryWriter(stream)) {
            int blockAlign = Channels * (BitsPerSample / 8);
            writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + pcm.Length);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16); writer.Write((short)1);
            writer.Write((short)Channels); writer.Write(SampleRate); writer.Write(SampleRate * blockAlign);
            writer.Write((short)blockAlign); writer.Write((short)BitsPerSample);
            writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(pcm.Length); writer.Write(pcm);
            writer.Flush(); return stream.ToArray();
        }
    }
    private static void Write(Dictionary<string, object> payload) {
        // The lock keeps lines from the main loop and background completion tasks from
        // interleaving; flushing lets the reader see each line at once.
        lock (OutputLock) { Console.WriteLine(Json.Serialize(payload)); Console.Out.Flush(); }
    }
    private static void Trace(string step) {
        // Debug events are only emitted when SURF_TTS_DEBUG is set to 1.
        if (!Debug) return;
        Write(new Dictionary<string, object> { { "ok", true }, { "event", "debug" }, { "step", step } });
    }
}
