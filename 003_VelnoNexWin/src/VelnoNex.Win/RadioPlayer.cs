/*
 * Plays an internet radio stream by starting ffmpeg to decode the URL into 48 kHz stereo 16-bit
 * PCM on stdout, scaling each sample by the user volume times a duck factor, and feeding it into a
 * NAudio buffered provider that a WaveOutEvent device plays. Play stops the previous session,
 * resets the shared static state and starts a background thread running RunPlayer, which calls
 * RunOnce repeatedly, with up to three reconnects that may force HLS input. All state is static
 * and shared between caller threads and the player thread. Each session is identified by its
 * CancellationTokenSource, and its loops exit once _cts no longer refers to it. Seek restarts the
 * stream with ffmpeg -ss at the current position plus a delta.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using NAudio.Wave;

namespace VelnoNex.Win;

/// <summary>
/// 电台播放器：「ffmpeg 解码 → 48kHz/立体声 PCM → NAudio WaveOut」。
/// ffmpeg 输出统一格式的 s16le PCM，写进环缓冲前逐采样乘音量增益，
/// 输出设备音量固定为 1.0。
/// </summary>
public static class RadioPlayer
{
    const int OutRate = 48000;
    const int OutChannels = 2;
    /// <summary>
    /// The read loop stops pulling from ffmpeg while this much audio is queued, so the 10-second
    /// ring buffer normally holds about 3 seconds.
    /// </summary>
    const double TargetBufferSeconds = 3.0;  // 环缓冲攒够这么多就暂停读取

    static Process? _proc;
    static IWavePlayer? _out;
    static BufferedWaveProvider? _buffer;
    static CancellationTokenSource? _cts;
    static int _id;                     // 正在播/将播的电台 id（0 = 未选）
    static bool _playing;
    static bool _busy;                  // 正在连接/重连（GUI 据此判断「能不能播」）
    static bool _forceHls;              // 确认需要时，后续重连强制 -f hls
    static double _seekSec = 0;         // 续播点（秒）；0 = 从头拉流，>0 = 快进/快退后的续播点
    static string _url = "";
    static string _name = "";
    static string _codec = "";
    static double _volume = 0.8;
    static double _duck = 1.0;          // 语音播报时叠加的压低系数（0～1），绝不改动用户的音量值
    static float _gainNow = -1f;        // 当前实际输出增益（平滑过渡），-1 = 重置时跟随目标

    public static string CurrentName => _name;
    public static int CurrentId => _id;
    public static bool HasStation => _url.Length > 0;
    public static bool IsPlaying => _playing;

    // 状态快照（调试：确认播没播、播多久了、攒了多少缓冲）
    public static string VolumeText => ((int)Math.Round(_volume * 100)) + "%";
    /// <summary>
    /// Reads the live buffer, so it is 0 between sessions and after teardown.
    /// </summary>
    public static double BufferedSeconds => _buffer is null ? 0 : _buffer.BufferedDuration.TotalSeconds;
    public static long DecodedBytes { get; private set; }
    public static double DecodedSeconds { get; private set; }
    // 当前已播到的电台时间（秒）——跳转后的续播点 + 本段已解码时长
    public static double PositionSeconds => _seekSec + DecodedSeconds;

    /// <summary>播放状态（已停止 / 正在连接 / 正在播放…）。后台线程 → GUI 线程。</summary>
    public static event Action<string>? StateChanged;

    /// <summary>播放器组件（decoder\ffmpeg.exe）是否存在；缺失就播不了。</summary>
    public static bool DecoderReady => FindFfmpeg() is not null;

    static void Raise(string msg)
    {
        // Subscriber exceptions are swallowed so a failing handler cannot kill the player thread
        // that raised the event.
        try { StateChanged?.Invoke(msg); } catch { }
    }

    /// <summary>本次循环是否还是「当前这次」播放（下一次 Play 会覆盖静态字段）。</summary>
    static bool IsCurrent(CancellationTokenSource cts) => ReferenceEquals(_cts, cts);

    /// <summary>ffmpeg.exe 路径：先找程序目录下的 decoder\ffmpeg.exe，没有就退回 LocalAppData。</summary>
    internal static string? FindFfmpeg()
    {
        var v = Path.Combine(AppContext.BaseDirectory, "decoder", "ffmpeg.exe");
        if (File.Exists(v)) return v;
        var l = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VelnoNex", "decoder", "ffmpeg.exe");
        return File.Exists(l) ? l : null;
    }

    // ---------- 公开控制 ----------

    public static void Play(int id, string name, string url, string codec = "", double startSec = 0)
    {
        if (string.IsNullOrWhiteSpace(url)) { Raise("这个电台没有可用地址"); return; }
        var ffmpeg = FindFfmpeg();
        if (ffmpeg is null) { Raise("播放器组件缺失，无法播放（缺少 decoder\\ffmpeg.exe）"); return; }

        // Cancels the old session and kills its ffmpeg before the new fields are written, so the
        // old thread cannot keep feeding audio for the new station.
        StopInternal(clear: false);
        var cts = new CancellationTokenSource();
        // From here on the old thread's IsCurrent check fails, so it returns at its next check.
        _cts = cts;
        _id = id;
        _name = name;
        _url = url;
        _codec = codec ?? "";
        _busy = true;
        DecodedBytes = 0;
        DecodedSeconds = 0;
        _forceHls = false;          // 重新选台/resume 从头试，不沿用上一个台的判断
        // A negative start is clamped to 0, which means no -ss and a fresh pull from the start.
        _seekSec = Math.Max(0, startSec);
        new Thread(() => RunPlayer(cts, ffmpeg)) { IsBackground = true }.Start();

        PlayerFocus.NotePlaying("radio");

        // 日志只记地址的前 80 个字符
        try { Logs.W("play", "电台(ffmpeg)：" + name + " | " + (url.Length > 80 ? url[..80] : url)); } catch { }
        Raise("正在连接：" + name);
    }

    /// <summary>按当前选中电台续播。</summary>
    public static bool Resume()
    {
        if (_url.Length == 0) return false;
        // Already connecting or playing counts as success without restarting the stream.
        if (_playing || _busy) return true;
        // No startSec is passed, so a resumed stream restarts at position 0 rather than at the
        // last seek point.
        Play(_id, _name, _url, _codec);
        return true;
    }

    public static bool TogglePlay()
    {
        if (_url.Length == 0) { Raise("还没有选择电台"); return false; }
        // Connecting also counts as active, so a toggle during connection cancels it; false means
        // "now stopped".
        if (_playing || _busy)
        {
            var n = _name;
            StopInternal(clear: false);
            Raise("已停止：" + n);
            return false;
        }
        Play(_id, _name, _url, _codec);
        return true;
    }

    /// <summary>
    /// 快进/快退（delta 秒；正=前进、负=后退）。
    /// 在当前播放位置上叠加 delta，停掉当前解码器，用新的连接 + `ffmpeg -ss`
    /// 从目标时刻读。
    /// </summary>
    public static void Seek(double deltaSec)
    {
        if (_url.Length == 0) { Raise("还没有在播放"); return; }
        // Computed before Play, which resets DecodedSeconds. It includes audio that is still
        // queued in the buffer. Example: position 40 s with delta -60 gives max(0, -20) = 0.
        var target = Math.Max(0, PositionSeconds + deltaSec);
        var n = _name; var u = _url; var c = _codec;
        Play(_id, n, u, c, target);
        Raise((deltaSec >= 0 ? "快进到 " : "快退到 ") + ((int)target) + " 秒");
    }

    /// <summary>控制命令（play/stop/pause/resume/volume/vol_up/vol_down/fwd/back/seek）。</summary>
    public static void Handle(JsonElement a)
    {
        // Missing or non-string keys give "", and missing or non-number keys give 0, so handlers
        // never see null.
        string Js(string k) => a.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String
                               ? (p.GetString() ?? "") : "";
        double Jd(string k) => a.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.Number
                               ? p.GetDouble() : 0;
        try
        {
            var op = Js("op").ToLowerInvariant();
            // A command without op is treated as play.
            if (op.Length == 0) op = "play";
            switch (op)
            {
                case "stop": Stop(); break;
                case "pause":
                    // Pause only toggles an active session, so it never starts playback. Resume
                    // likewise never stops it.
                    if (IsPlaying || _busy) TogglePlay();
                    break;
                case "resume":
                    if (!IsPlaying && !_busy) TogglePlay();
                    break;
                // A missing or non-numeric volume falls back to 0.8.
                case "volume": SetVolume(a.TryGetProperty("volume", out var pv) && pv.ValueKind == JsonValueKind.Number ? pv.GetDouble() : 0.8); break;
                case "vol_up": VolumeStep(0.1); break;
                case "vol_down": VolumeStep(-0.1); break;
                // fwd and back default to 15 s when sec is missing or not positive. seek takes sec
                // as a signed delta, so a missing sec restarts at the current position.
                case "fwd": Seek(Jd("sec") > 0 ? Jd("sec") : 15); break;
                case "back": Seek(-(Jd("sec") > 0 ? Jd("sec") : 15)); break;
                case "seek": Seek(Jd("sec")); break;
                // Command-driven play always uses id 0, so CurrentId reads 0 afterwards.
                default: Play(0, Js("name"), Js("url"), Js("codec")); break;   // play
            }
        }
        catch { }
    }

    /// <summary>语音播报期间叠加的压低系数（0.05～1.0，默认 1.0=不压低）。
    /// 绝不写回 _volume：用户设的音量值只改它自己。</summary>
    public static double DuckFactor => _duck;

    /// <summary>设置压低系数；写进 BufferedWaveProvider 前逐采样乘增益
    /// （output = source × _volume × _duck）。</summary>
    public static void SetDuck(double factor)
    {
        try
        {
            // The clamp keeps ducking from muting fully. Example: 0 becomes 0.05, and 1.7 becomes
            // 1.0.
            _duck = Math.Clamp(factor, 0.05, 1.0);
            // 写进环缓冲的样本已经乘过音量/压低增益，不受输出设备音量影响
            if (_out is not null) _out.Volume = 1f;
            // 确认语音播报期间电台真的被压低了
            try { Logs.W("duck", "电台音量：系数=" + _duck.ToString("0.00") +
                " 用户音量=" + _volume.ToString("0.00")); } catch { }
        }
        catch { }
    }

    public static void SetVolume(double v)
    {
        // Gain is applied when chunks are written, so the roughly 3 seconds already buffered still
        // play at the previous volume.
        _volume = Math.Clamp(v, 0, 1);
        try { if (_out is not null) _out.Volume = 1f; }   // 走写进环缓冲的样本增益，统一用 _volume
        catch { }
        Raise("音量 " + VolumeText);
    }

    public static void Stop()
    {
        StopInternal(clear: true);
        Raise("已停止播放");
    }

    // 音量加减一格
    public static string VolumeStep(double delta)
    {
        // Rounding to two places stops floating-point drift across repeated steps. Example: 0.95 +
        // 0.1 = 1.05, which is clamped to 1.
        _volume = Math.Clamp(Math.Round(_volume + delta, 2), 0, 1);
        try { if (_out is not null) _out.Volume = 1f; } catch { }
        var text = VolumeText;
        Raise("音量 " + text);
        return text;
    }

    // ---------- 内部 ----------

    static void StopInternal(bool clear)
    {
        // _cts is detached before cancelling so the player thread sees itself as not current as
        // soon as it checks.
        var cts = _cts;
        _cts = null;
        try { cts?.Cancel(); } catch { }
        try { cts?.Dispose(); } catch { }
        // Killing ffmpeg closes its stdout, which makes the blocking Read in RunOnce return 0 and
        // lets that loop exit.
        KillProcess();
        TearDownOutput();
        _playing = false;
        _busy = false;
        // Only a full stop forgets the station, after which HasStation is false and Resume returns
        // false.
        if (clear)
        {
            _url = "";
            _name = "";
            _codec = "";
            _id = 0;
        }
    }

    static void KillProcess()
    {
        var p = _proc;
        _proc = null;
        if (p is null) return;
        // The whole process tree is killed, not just the ffmpeg process itself.
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
        try { p.Dispose(); } catch { }
    }

    static void TearDownOutput()
    {
        try { _out?.Stop(); } catch { }
        try { _out?.Dispose(); } catch { }
        try { _buffer?.ClearBuffer(); } catch { }
        _out = null;
        _buffer = null;
        _playing = false;
    }

    /// <summary>
    /// 播放会话：ffmpeg 解码 → s16le、OutChannels 声道、OutRate。
    /// 断线或流结束时短等后重连，最多重试 3 次。
    /// </summary>
    static void RunPlayer(CancellationTokenSource cts, string ffmpeg)
    {
        const int maxAttempts = 3;
        // Attempts 0 through 3 make four runs in total: the first try plus three reconnects.
        for (int attempt = 0; attempt <= maxAttempts; attempt++)
        {
            if (cts.IsCancellationRequested || !IsCurrent(cts)) return;
            try
            {
                // 第 2 轮（attempt==1）起、以及之后经确认要强制时，都用 -f hls
                var forceHls = attempt == 1 || (attempt >= 2 && _forceHls);
                // Used to tell whether this run produced audio. Example: attempt 0 (plain) fails
                // and attempt 1 (HLS) decodes data, so _forceHls becomes true and attempts 2 and 3
                // also use HLS. If attempt 1 decodes nothing, _forceHls stays false and attempt 2
                // goes back to plain probing.
                var decodedBefore = DecodedBytes;
                RunOnce(cts, ffmpeg, forceHls);
                // 本次确实解码出了数据：记下供后续重连沿用
                if (DecodedBytes > decodedBefore) _forceHls = forceHls;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception)
            {
                // 被取消（用户手动停/翻台）就悄悄结束；其余是断线/打开失败
                if (cts.IsCancellationRequested || !IsCurrent(cts)) return;
            }
            if (cts.IsCancellationRequested || !IsCurrent(cts)) return;
            // Reached after the fourth run ends without cancellation, whether it ended by
            // exception or by end of stream.
            if (attempt >= maxAttempts)
            {
                _playing = false;
                _busy = false;
                Raise("播放失败：" + _name + "（这个台暂时播不了）");
                break;
            }
            // 重连：丢掉旧输出会话，短等后重新拉流
            TearDownOutput();
            Raise("连接中断，正在重连（第" + (attempt + 1) + "次）：" + _name);
            // The sleep cannot be interrupted, so a stop during it is noticed by the check at the
            // top of the loop.
            Thread.Sleep(1500);
        }
    }

    static void RunOnce(CancellationTokenSource cts, string ffmpeg, bool forceHls)
    {
        var psi = new ProcessStartInfo(ffmpeg)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Everything added before -i is an input option, so -f hls and -ss apply to reading the
        // source.
        var probeFlags = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin" };
        // 裸探测不出格式的流强制按 HLS 读
        if (forceHls)
        {
            probeFlags.Add("-f");
            probeFlags.Add("hls");
        }
        // 快进/快退后的续播点
        if (_seekSec > 0)
        {
            probeFlags.Add("-ss");
            // Invariant culture keeps a dot as the decimal separator. Example: 75.5 gives "75.5"
            // and 12 gives "12".
            probeFlags.Add(_seekSec.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        }
        probeFlags.Add("-i");
        probeFlags.Add(_url);
        // Output options: drop video, write raw little-endian 16-bit PCM with 2 channels at 48000
        // Hz, and send it to stdout ("-").
        foreach (var a in probeFlags.Concat(new[] { "-vn", "-f", "s16le",
                              "-acodec", "pcm_s16le", "-ac", OutChannels.ToString(), "-ar", OutRate.ToString(), "-" }))
            psi.ArgumentList.Add(a);

        var proc = Process.Start(psi)
            ?? throw new InvalidOperationException("无法启动解码器");
        // Stored so that KillProcess, called from StopInternal on another thread, can end this
        // process.
        _proc = proc;

        // stderr 只有在解码出问题时有内容；清空它防止管道写满后 ffmpeg 卡死
        new Thread(() =>
        {
            try { while (proc.StandardError.ReadLine() is not null) { } }
            catch { }
        }) { IsBackground = true }.Start();

        // A new buffer and device are built for every run, so reconnects start from an empty
        // queue.
        EnsureOutput(cts);

        // 64 KiB per read is about 0.34 s of audio at 192000 bytes per second.
        var buf = new byte[65536];
        var decodedStart = DecodedBytes;
        var stdout = proc.StandardOutput.BaseStream;
        while (!cts.IsCancellationRequested && IsCurrent(cts))
        {
            if (_buffer is not null && _buffer.BufferedDuration.TotalSeconds >= TargetBufferSeconds)
            {
                Thread.Sleep(20);
                continue;
            }
            var n = stdout.Read(buf, 0, buf.Length);
            // End of stream or a killed process ends this run, and RunPlayer then decides whether
            // to reconnect.
            if (n <= 0) break; // 流结束/断开
            if (_buffer is not null)
            {
                // Gain is applied in place to the chunk before it is queued, using the volume and
                // duck values current at this moment.
                ApplyGain(buf, n, (float)(_volume * _duck));
                _buffer.AddSamples(buf, 0, n);
            }
            DecodedBytes += n;
            // One second is 48000 × 2 channels × 2 bytes = 192000 bytes. Example: 65536 bytes adds
            // about 0.341 s.
            DecodedSeconds += n / (double)(OutRate * OutChannels * 2);
            // The first chunk written to a live device marks the session as playing and ends the
            // connecting state.
            if (!_playing && _out is not null)
            {
                _playing = true;
                _busy = false;
                Raise("正在播放：" + _name + "（48kHz/立体声）");
            }
        }
        // 进程被 kill（取消）也会让 Read 返回 0，但那种情况上层会看 cancel 不报错
        if (DecodedBytes == decodedStart && IsCurrent(cts) && !cts.IsCancellationRequested)
            throw new InvalidOperationException("没有音频数据");
    }

    /// <summary>
    /// 写进环缓冲前逐样本 s16 增益（+截断），增益每样本朝目标平滑靠近。
    /// </summary>
    static void ApplyGain(byte[] buf, int n, float target)
    {
        try
        {
            // Clamped to 0 to 1, so the gain only ever attenuates.
            if (target < 0f) target = 0f;
            else if (target > 1f) target = 1f;
            if (_gainNow < 0f) _gainNow = target;   // 首次/重置：直接到位，避免起播爆音
            // Steps two bytes at a time. An odd trailing byte is left unscaled. Left and right
            // samples are interleaved, and each one moves the gain by 0.02. Example: going from
            // 1.0 to 0.2 takes 40 samples, which is 20 frames or about 0.4 ms.
            for (int k = 0; k + 1 < n; k += 2)
            {
                // 增益平滑过渡：每样本朝目标追一步，把进出播报时音量的阶跃抹平
                if (_gainNow < target) { var s = _gainNow + 0.02f; _gainNow = s < target ? s : target; }
                else if (_gainNow > target) { var s = _gainNow - 0.02f; _gainNow = s > target ? s : target; }
                // Little-endian low byte then high byte. The short cast sign-extends, so bytes
                // 0x00, 0x80 give -32768.
                int v = (short)(buf[k] | (buf[k + 1] << 8));
                v = (int)(v * _gainNow);
                if (v > 32767) v = 32767;
                else if (v < -32768) v = -32768;
                // Writes the scaled sample back in the same little-endian order.
                buf[k] = (byte)(v & 0xFF);
                buf[k + 1] = (byte)((v >> 8) & 0xFF);
            }
        }
        catch { }
    }

    /// <summary>建一组新的输出会话（环缓冲 + 设备）。</summary>
    static void EnsureOutput(CancellationTokenSource cts)
    {
        // A superseded session must not replace the output belonging to the newer session.
        if (!IsCurrent(cts)) return;
        TearDownOutput();

        // The capacity is 10 s against the 3 s read target. Overflow drops data instead of
        // throwing.
        _buffer = new BufferedWaveProvider(new WaveFormat(OutRate, 16, OutChannels), TimeSpan.FromSeconds(10))
        {
            DiscardOnBufferOverflow = true,
        };
        // Volume 置 1.0（增益已经在 ApplyGain 里乘过）
        _out = new WaveOutEvent { Volume = 1f };
        _out.Init(_buffer);
        _out.Play();
    }
}
