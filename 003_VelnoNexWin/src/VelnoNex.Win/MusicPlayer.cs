/*
 * Wraps the native BASS library in a single static player that holds at most one live stream
 * handle at a time. Play first calls Stop, then opens a cached local copy or the network address,
 * registers an end callback and fades the volume in. Pause, resume, seek, volume and duck changes
 * all act on that shared handle, usually by sliding the volume attribute. EnsureInit must succeed
 * before any stream is made, and it makes only one attempt per process. When a track ends, a
 * callback on a BASS thread sets _ended, so the next play request restarts the track from the
 * beginning.
 */
using System.IO;
using System.Text.Json;

namespace VelnoNex.Win;

/// <summary>
/// 音乐播放靠 BASS（附带 bass.dll 一起发）：本地文件和网络地址都能放，支持快进/暂停/渐入渐出。
/// </summary>
public static class MusicPlayer
{
    /// <summary>哪几个解码插件真挂上了（别的环境"跑得通"全靠它们）。</summary>
    public static IList<string> LoadedPlugins { get; private set; } = new List<string>();
    /// <summary>没挂上的（bass*.dll 在目录里却加载失败 = 没解码器，链接会直接开不了）。</summary>
    public static IList<string> FailedPlugins { get; private set; } = new List<string>();
    /// <summary>
    /// True only after a successful init and while a stream handle is held; Stop clears the handle
    /// at once, so this turns false even while the fade-out is still running.
    /// </summary>
    public static bool Ready => _inited && _handle != 0;
    /// <summary>
    /// The _ended check matters because the end callback only sets that flag and does not clear
    /// _handle.
    /// </summary>
    public static bool IsPlaying => _handle != 0 && !_ended && BASS_ChannelIsActive(_handle) == ACTIVE_PLAYING;
    /// <summary>
    /// Calls EnsureInit as a side effect. A finished track still counts, but after Stop with no end
    /// callback both _handle and _ended are unset, so this returns false.
    /// </summary>
    public static bool HasTrack => EnsureInit() && _url.Length > 0 && (_handle != 0 || _ended);
    public static string CurrentName { get; private set; } = "";
    public static string LastError { get; private set; } = "";
    public static double Volume => _vol;
    /// <summary>
    /// 闹钟叠在音乐上时降底（0－1 倍率叠在 _vol 上）。
    /// </summary>
    public static double DuckFactor => _duck;

    /// <summary>自检/测试用：一切照常跑，只是实际不出声（回归别每次把电脑炸一遍）。</summary>
    public static bool SilentForTest { get; set; }
    /// <summary>
    /// An override replaces the user volume rather than scaling it, and the duck factor always
    /// applies on top. For example, _vol 0.8 with _duck 0.5 gives 0.4, and an override of 0.3 with
    /// the same duck gives 0.15.
    /// </summary>
    private static float EffVol => SilentForTest ? 0f : (_volOverride >= 0f ? _volOverride : _vol) * _duck;

    // ------------------------------------------------------------------ BASS
    private const int BASS_ATTRIB_VOL = 2;
    private const int BASS_POS_BYTE = 0;
    private const int BASS_STREAM_AUTOFREE = 0x40000;
    private const int BASS_SAMPLE_LOOP = 4;         // 循环（收藏的喜欢音乐）
    private const int BASS_SYNC_END = 2;            // BASS_SYNC.END
    private const int ACTIVE_PLAYING = 1;
    /// <summary>一首放完 → 交给播放模式（回调在 BASS 的后台线程）。</summary>
    private static SyncProc? _endProc;
    private static volatile bool _ended;      // 这条放完了（下一次空格重头再放）
    private static int _startedAt;            // 当前曲目起播的 Environment.TickCount（1.2 秒内结束 = 链接是假的/提示音）

    /// <summary>
    /// The native side keeps a pointer to this callback, so the delegate instance is held in the
    /// static _endProc to stop the garbage collector from collecting it.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
    private delegate void SyncProc(int handle, int channel, int data, nint user);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern bool BASS_Init(int device, int freq, int flags, nint win, nint clsid);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern bool BASS_Free();
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern int BASS_PluginLoad(string file, int flags); // 解码插件：flac/ogg/opus/ape/wv/mpc/aac… 全靠它们
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern int BASS_StreamCreateURL(string url, int offset, int flags, nint proc, nint user);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern bool BASS_StreamFree(int handle);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern bool BASS_ChannelPlay(int handle, bool restart);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern bool BASS_ChannelPause(int handle);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern bool BASS_ChannelStop(int handle);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern int BASS_ChannelIsActive(int handle);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern bool BASS_ChannelSetPosition(int handle, long pos, int mode);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern long BASS_ChannelGetPosition(int handle, int mode);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern long BASS_ChannelGetLength(int handle, int mode);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern double BASS_ChannelBytes2Seconds(int handle, long pos);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern long BASS_ChannelSeconds2Bytes(int handle, double pos);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern bool BASS_ChannelSetAttribute(int handle, int attrib, float value);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern bool BASS_ChannelSlideAttribute(int handle, int attrib, float value, int time);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern bool BASS_ChannelGetAttribute(int handle, int attrib, ref float value);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern int BASS_ErrorGetCode();
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern bool BASS_SetConfig(int option, int value);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern bool BASS_SetConfigPtr(int option, string value);

    /// <summary>从本地文件起一条流（BASS 直接读文件）。</summary>
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern int BASS_StreamCreateFile(string file, long offset, long length, int flags);
    [System.Runtime.InteropServices.DllImport("bass.dll")]
    private static extern int BASS_ChannelSetSync(int handle, int type, long param, SyncProc proc, nint user);

    /// <summary>
    /// _tried is set before the first attempt, so a failed init is never retried and later calls
    /// return the cached result.
    /// </summary>
    private static bool _inited, _tried;
    private static int _handle;
    /// <summary>
    /// Stays set after Stop, which lets Resume and the space-bar path reopen the last track.
    /// </summary>
    private static string _url = "";
    private static string _title = "";
    private static float _vol = 0.8f;
    private static float _volOverride = -1f;  // 单次压低（听千首的口播压底）
    private static float _duck = 1f;          // 闹钟叠加时的倍率（1=不降）
    private static int _fadeMs = 180;         // 整条播放/暂停/换源的渐入渐出
    private static int _seekFadeMs = 60;      // 快进/跳转：先把音压下去再跳
    private static int _seekBackMs = 120;
    private static int _duckFadeMs = 140;     // 降底/恢复的渐变时长
    /// <summary>设置渐入渐出和跳转的时长（毫秒）；超出范围的值不采用。</summary>
    public static void ConfigureFades(int fadeMs, int seekFadeMs, int seekBackMs)
    {
        // Out-of-range arguments leave the previous value in place instead of being clamped.
        if (fadeMs is >= 0 and <= 3000) _fadeMs = fadeMs;
        if (seekFadeMs is >= 0 and <= 1000) _seekFadeMs = seekFadeMs;
        if (seekBackMs is >= 0 and <= 2000) _seekBackMs = seekBackMs;
        // Clamped to 0–600 from the raw argument, so 250 gives 250 and 900 gives 600.
        _duckFadeMs = Math.Min(600, Math.Max(0, fadeMs));  // 跟着整条的快慢走
    }
    /// <summary>
    /// 叠在音量上的降底倍率（0.05－1），正在放的会渐变过去。
    /// </summary>
    public static void SetDuck(float factor)
    {
        try
        {
            // Clamped to 0.05–1, so passing 0 still leaves 5% of the volume. The stored factor
            // also feeds later EffVol reads.
            _duck = Math.Max(0.05f, Math.Min(1f, factor));
            if (_handle != 0)
                BASS_ChannelSlideAttribute(_handle, BASS_ATTRIB_VOL, EffVol, _duckFadeMs);
        }
        catch { }
    }

    // ---------------------------------------------------------------- 初始化
    /// <summary>初始化 BASS 并挂上本目录的 bass*.dll 解码器插件。</summary>
    private static bool EnsureInit()
    {
        // Every later call returns this cached result, including calls from the HasTrack getter.
        if (_tried) return _inited;
        _tried = true;
        try
        {
            string dir = AppContext.BaseDirectory;
            if (!File.Exists(Path.Combine(dir, "bass.dll"))) { LastError = "没有 bass.dll"; return false; }
            try
            {
                // These options are set before BASS_Init. A missing entry point is caught and
                // ignored so that playback can still go ahead.
                BASS_SetConfig(0 /*BASS_CONFIG_BUFFER*/, 1500);
                BASS_SetConfigPtr(16 /*BASS_CONFIG_NET_AGENT*/, "Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
            }
            catch { /* 没这条也能放 */ }
            // Device -1 selects the system default output at 44100 Hz.
            if (!BASS_Init(-1, 44100, 0, nint.Zero, nint.Zero))
            {
                LastError = "BASS 初始化失败（错误码 " + BASS_ErrorGetCode() + "）";
                return false;
            }
            // 挂解码器插件（没它们有些格式解不了 → 点了没声）
            var loaded = new List<string>();
            var bad = new List<string>();
            // The main bass.dll also matches the pattern, so it is skipped. Names are stored
            // without the ".dll" suffix by trimming the last four characters.
            foreach (string f in Directory.GetFiles(dir, "bass*.dll"))
            {
                string nm = Path.GetFileName(f);
                if (nm.Equals("bass.dll", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // BASS_PluginLoad returns 0 on failure, and the BASS error code is recorded in
                    // the failed list at that point.
                    if (BASS_PluginLoad(f, 0) != 0) loaded.Add(nm[..^4]);
                    else bad.Add(nm[..^4] + "(错误码 " + BASS_ErrorGetCode() + ")");
                }
                catch (Exception ex) { bad.Add(nm + "(" + ex.Message + ")"); }
            }
            LoadedPlugins = loaded;
            FailedPlugins = bad;
            if (bad.Count > 0) { try { Logs.W("bass", "没挂上的解码器：" + string.Join("、", bad)); } catch { } }
            try
            {
                // The network prebuffer, timeout and seek options are set after init. Failures
                // here are ignored.
                BASS_SetConfig(5 /* PREBUF */, 15000);
                BASS_SetConfig(6 /* PREBUF_WAIT */, 1500);
                BASS_SetConfig(8 /* TIMEOUT */, 10000);
                BASS_SetConfig(13 /* NET_SEEK */, 1);
            }
            catch { }
            _inited = true;
            return true;
        }
        catch (Exception ex) { LastError = "BASS 起不来：" + ex.Message; return false; }
    }

    // ---------------------------------------------------------------- 控制
    /// <summary>开这条。loop=收藏的喜欢音乐，整条循环；volume 单次压低（听千首的口播压底）。
    /// cacheKey 填着就「边听边落盘」，下回直接放本地副本。</summary>
    public static bool Play(string url, string name, int expectSec = 0, bool loop = false, double volume = -1, string cacheKey = "")
    {
        try
        {
            if (!EnsureInit()) return false;
            // Stop resets _loop and _volOverride, so both must be assigned after it and not
            // before.
            Stop();
            _loop = loop;
            // A negative volume means no override. Any other value is clamped to 0–1; for example,
            // 1.5 becomes 1.
            _volOverride = volume >= 0 ? (float)Math.Clamp(volume, 0, 1) : -1f;
            // 已经落盘的（下载过 / 听过）直接本地放 —— 没网照样听得到
            string localPath = MusicCache.PathOf(url, cacheKey);
            int h;
            if (localPath.Length > 0)
            {
                h = BASS_StreamCreateFile(localPath, 0, 0, BASS_STREAM_AUTOFREE | (_loop ? BASS_SAMPLE_LOOP : 0));
                // A zero handle from the file means the copy is unusable. It is deleted, and the
                // network address is tried instead.
                if (h == 0)
                {
                    // 文件坏了（半截）：删掉走网上
                    try { File.Delete(localPath); } catch { }
                    h = BASS_StreamCreateURL(url, 0, BASS_STREAM_AUTOFREE | (_loop ? BASS_SAMPLE_LOOP : 0), nint.Zero, nint.Zero);
                }
            }
            else
            {
                h = BASS_StreamCreateURL(url, 0, BASS_STREAM_AUTOFREE | (_loop ? BASS_SAMPLE_LOOP : 0), nint.Zero, nint.Zero);
                // Prefetch to the cache runs only when the network stream opened, so a dead
                // address is never downloaded.
                if (h != 0) MusicCache.Prefetch(url, name, expectSec, cacheKey);
            }
            // Note runs whether or not a handle was obtained.
            MusicCache.Note(url, cacheKey);
            if (h == 0)
            {
                LastError = "BASS 打不开这个地址（错误码 " + BASS_ErrorGetCode() + "）";
                return false;
            }
            // From here on the new handle is shared state. _lastPos is reset so that Stop's
            // earlier save does not carry over to the new track.
            _handle = h;
            _ended = false;
            _startedAt = Environment.TickCount;
            _url = url ?? ""; _title = name ?? "";
            _lastPos = 0d;
            try
            {
                // The sync is registered only for non-looping streams, because a looping stream
                // never reaches its end.
                _endProc ??= OnChannelEnd;
                if (!_loop) BASS_ChannelSetSync(h, BASS_SYNC_END, 0, _endProc, nint.Zero);
            }
            catch { }
            CurrentName = name ?? "";
            // Starting at volume 0 and then sliding up to EffVol gives the fade-in. With _fadeMs 0
            // the slide is immediate.
            BASS_ChannelSetAttribute(h, BASS_ATTRIB_VOL, 0f);
            BASS_ChannelPlay(h, false);
            BASS_ChannelSlideAttribute(h, BASS_ATTRIB_VOL, EffVol, _fadeMs);  // 渐入（_fadeMs=0 → 硬切起音）
            LastError = "";
            try { Logs.W("play", "BASS：" + name + (_loop ? "（循环）" : "") + " | handle=" + h + " 音量=" + EffVol.ToString("0.00")); }
            catch { }
            PlayerFocus.NotePlaying("music");
            return true;
        }
        catch (Exception ex) { LastError = "播放出错：" + ex.Message; return false; }
    }

    public static void Stop()
    {
        try
        {
            // These are reset even when no handle is held, so a leftover override never reaches
            // the next track.
            _volOverride = -1f;
            _loop = false;
            if (_handle != 0)
            {
                _lastPos = PositionSeconds;     // 记住停在哪儿（回前台要回原处）
                int oldH = _handle;
                BASS_ChannelSlideAttribute(oldH, BASS_ATTRIB_VOL, 0f, _fadeMs);  // 渐出再停
                // The handle is cleared before the delayed stop, so calls made during the fade
                // already see no track.
                _handle = 0;
                // The real stop happens on a background task once the fade-out time has passed,
                // using the saved old handle rather than _handle.
                _ = Task.Run(() => { try { Thread.Sleep(_fadeMs); BASS_ChannelStop(oldH); } catch { } });
            }
        }
        catch { }
    }

    /// <summary>放完了（回调在 BASS 线程）：交给播放模式；1.2 秒内结束 = 链接是假的/提示音，不续。</summary>
    private static void OnChannelEnd(int handle, int channel, int data, nint user)
    {
        // This runs on a BASS thread, which is why _ended is volatile.
        _ended = true;
        _lastPos = 0d;   // 下次放重头
        try
        {
            // int subtraction on TickCount still works across wraparound in unchecked arithmetic.
            // A track ending within 1200 ms is logged and PlayMode is not told.
            if (Environment.TickCount - _startedAt < 1200)
            {
                try { Logs.W("play", "这条没放起来（不到 1.2 秒就结束，可能是坏链/提示音）：" + _title); } catch { }
                return;
            }
        }
        catch { }
        // Only a real end reaches PlayMode.OnEnded.
        try { PlayMode.OnEnded(); } catch { }
    }

    /// <summary>停下时的位置（回前台要回原处）；放完了就是 0。</summary>
    public static double LastPos => _lastPos;
    /// <summary>上一条的名字。</summary>
    public static string LastTitle => _title;
    private static double _lastPos;
    private static bool _loop;          // 收藏的喜欢音乐：整条循环（BASS 自己循）

    /// <summary>
    /// 回到前台：重开上一条，再跳回停下的位置（起播要一会儿，所以隔 0.4 秒多试几次）。
    /// </summary>
    public static bool Resume()
    {
        try
        {
            if (_url.Length == 0) return false;
            // Captured before Play, because Play calls Stop, which overwrites _lastPos, and then
            // resets it to 0.
            double restoreAt = _lastPos;
            if (!Play(_url, _title)) return false;
            // Positions of 2 seconds or less just play from the start.
            if (restoreAt > 2)
            {
                double target = restoreAt;
                _ = Task.Run(() =>
                {
                    // Up to 10 tries, 400 ms apart, about 4 seconds in total. The loop ends early
                    // if playback stopped or the position lands within 5 seconds of the target.
                    for (int i = 0; i < 10; i++)            // 解码首块要一会儿，多跳一下垫着
                    {
                        Thread.Sleep(400);
                        try
                        {
                            if (!IsPlaying) break;
                            SeekTo(target);
                            if (Math.Abs(PositionSeconds - target) < 5) break;  // 跳到了就不再跳
                        }
                        catch { }
                    }
                });
            }
            return true;
        }
        catch { return false; }
    }

    public static double LengthSeconds
    {
        get
        {
            try
            {
                // Math.Max turns a negative conversion result into 0.
                return _handle == 0 ? 0d
                    : Math.Max(0d, BASS_ChannelBytes2Seconds(_handle, BASS_ChannelGetLength(_handle, BASS_POS_BYTE)));
            }
            catch { return 0d; }
        }
    }

    public static void SeekTo(double sec)
    {
        // The target is clamped to 0..duration−1 when the duration is over 1 second. For example,
        // 250 on a 200-second track becomes 199; with no usable duration only the lower bound
        // applies.
        try { if (_handle == 0) return; double dur = BASS_ChannelBytes2Seconds(_handle, BASS_ChannelGetLength(_handle, BASS_POS_BYTE)); double v = sec; if (v < 0) v = 0; if (dur > 1 && v > dur - 1) v = dur - 1;
            BASS_ChannelSlideAttribute(_handle, BASS_ATTRIB_VOL, 0f, _seekFadeMs);           // 先压下去再跳
            // The fade-down slide is started but not awaited, so the jump happens while the volume
            // is still sliding, and the slide back then restores EffVol.
            BASS_ChannelSetPosition(_handle, BASS_ChannelSeconds2Bytes(_handle, v), BASS_POS_BYTE);
            BASS_ChannelSlideAttribute(_handle, BASS_ATTRIB_VOL, EffVol, _seekBackMs);       // 跳完再起回来
        }
        catch { }
    }

    /// <summary>空格：在放就暂停，暂停了就继续（歌最常见的操作）。</summary>
    public static bool TogglePlay() => PlayPause(null);

    private static bool PlayPause(bool? wantPlay)
    {
        try
        {
            if (!EnsureInit()) return false;
            // After the track ends, or with no handle, a play or toggle request reopens the same
            // track from the start. An explicit pause request returns false and does nothing.
            if (_ended || _handle == 0)                    // 放完了按空格：重头再放
            {
                if (_url.Length == 0) return false;
                return wantPlay != false && Play(_url, _title);
            }
            bool isPlaying = BASS_ChannelIsActive(_handle) == ACTIVE_PLAYING;
            // A null request toggles; true or false forces play or pause.
            bool want = wantPlay ?? !isPlaying;            // 没指令就是切换
            if (want && !isPlaying)
            {
                // Bumping the sequence cancels any delayed pause that is still pending from an
                // earlier call.
                _pauseSeq++;   // 让还在路上的暂停失效
                BASS_ChannelPlay(_handle, false);
                BASS_ChannelSlideAttribute(_handle, BASS_ATTRIB_VOL, EffVol, _fadeMs);   // 渐入（_fadeMs=0 → 硬切起音）
                return true;
            }
            if (!want && isPlaying)
            {
                _lastPos = PositionSeconds;             // 停下就记住位置（回前台要回原处）
                int hh = _handle;
                // The pause takes effect only after the fade. The task checks both the handle and
                // the sequence, so a newer track or a newer play is not paused by it.
                int seq = ++_pauseSeq;
                BASS_ChannelSlideAttribute(hh, BASS_ATTRIB_VOL, 0f, _fadeMs); // 渐出再停
                _ = Task.Run(() => { try { Thread.Sleep(_fadeMs); if (_handle == hh && _pauseSeq == seq) BASS_ChannelPause(hh); } catch { } });
                return false;
            }
            // When the request already matches the current state, nothing changes and the current
            // playing state is returned.
            return isPlaying;
        }
        catch { return false; }
    }

    public static void Seek(double deltaSec)
    {
        try
        {
            if (_handle == 0) return;
            // A relative jump from the current position, using the same clamp as SeekTo but
            // without the volume fade.
            double pos = BASS_ChannelBytes2Seconds(_handle, BASS_ChannelGetPosition(_handle, BASS_POS_BYTE));
            double dur = BASS_ChannelBytes2Seconds(_handle, BASS_ChannelGetLength(_handle, BASS_POS_BYTE));
            double target = pos + deltaSec;
            if (target < 0) target = 0;
            if (dur > 1 && target > dur - 1) target = dur - 1;        // 别跳到末尾外头
            BASS_ChannelSetPosition(_handle, BASS_ChannelSeconds2Bytes(_handle, target), BASS_POS_BYTE);
        }
        catch { }
    }

    private static int _pauseSeq;   // 每次真要停才递增：上一条没跑完的暂停别把这次播放捏灭
    public static void SetVolume(double v)
    {
        try
        {
            // Clamped to 0–1 and then slid in over a fixed 120 ms, not _fadeMs.
            _vol = (float)Math.Max(0.0, Math.Min(1.0, v));
            if (_handle != 0) BASS_ChannelSlideAttribute(_handle, BASS_ATTRIB_VOL, EffVol, 120);
        }
        catch { }
    }

    public static string VolumeStep(double delta)
    {
        SetVolume(_vol + delta);
        // Returns the stored volume as a percentage string; for example, 0.8 plus 0.05 gives
        // "85%".
        return (int)Math.Round(_vol * 100) + "%";
    }

    public static double PositionSeconds
    {
        get
        {
            try
            {
                // Returns 0 when there is no handle, and also when BASS reports a negative value.
                return _handle == 0 ? 0d
                    : Math.Max(0d, BASS_ChannelBytes2Seconds(_handle, BASS_ChannelGetPosition(_handle, BASS_POS_BYTE)));
            }
            catch { return 0d; }
        }
    }

    /// <summary>控制指令入口：op = pause / play / stop / fwd / back / vol_up / vol_down（fwd/back 可带 sec，默认 15 秒）。</summary>
    public static void Handle(JsonElement a)
    {
        try
        {
            if (a.ValueKind != JsonValueKind.Object) return;
            // A missing or non-string op becomes empty and falls through the switch without doing
            // anything.
            string op = a.TryGetProperty("op", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() ?? "" : "";
            switch (op)
            {
                case "pause": PlayPause(false); break;
                case "play": PlayPause(true); break;
                case "stop": Stop(); break;
                // A missing or non-numeric sec falls back to 15 seconds; "back" negates it, so the
                // default is −15.
                case "fwd": Seek(a.TryGetProperty("sec", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetDouble() : 15d); break;
                case "back": Seek(-(a.TryGetProperty("sec", out var s2) && s2.ValueKind == JsonValueKind.Number ? s2.GetDouble() : 15d)); break;
                case "vol_up": VolumeStep(0.05); break;
                case "vol_down": VolumeStep(-0.05); break;
            }
        }
        catch { }
    }

    // ---------------------------------------------------------- 隔离自检
    /// <summary>自检：放一条、快进 30 秒、读位置时长、跳到末尾等它放完再按空格看能否重头放、停（--test-play）。</summary>
    public static string SelfTest(string url = "")
    {
        if (!EnsureInit()) return "BASS：起不来 —— " + LastError;
        if (string.IsNullOrEmpty(url))
            // 一条内地直连的 mp3（kuwo.cn）
            url = "https://kw-er.kuwo.cn/13feddf00d91f8ba3b140af96a6d038d/6acaf620/resource/30106/trackmedia/long/M500000qnP3Z3ImKcx.mp3";
        int t0 = Environment.TickCount;
        // Play calls Stop internally, so any earlier track is stopped before the test starts.
        if (!Play(url, "自检"))
        {
            Stop();  // 不管那次 Play 有没有起 _handle，一律清干净后再报
            return "BASS：就绪，但打不开测试地址 —— " + LastError;
        }
        int openMs = Environment.TickCount - t0;
        int t1 = Environment.TickCount;
        Seek(30);
        int seekMs = Environment.TickCount - t1;
        double posNow = PositionSeconds, lenNow = LengthSeconds;
        string tail = "";
        try
        {
            // 等首块到手再跳到末尾
            bool jumped = false;
            // Seek(1e9) is clamped to one second before the end. Up to 8 tries about 850 ms apart
            // allow for the stream not being buffered yet.
            for (int i = 0; i < 8 && !jumped; i++)
            {
                Thread.Sleep(600);
                Seek(1e9);
                Thread.Sleep(250);
                if (PositionSeconds > lenNow - 5) jumped = true;
            }
            if (!jumped) tail = "；跳不到末尾（流没缓冲完），跳过这条回归";
            int tStart = Environment.TickCount;
            while (jumped && Environment.TickCount - tStart < 4000 && !_ended) Thread.Sleep(100);
            if (jumped && _ended)
            {
                // 放完了按空格 → 应该重头放
                bool still = TogglePlay();
                Thread.Sleep(400);
                tail = "；放完后按空格：" + (still && PositionSeconds < 5 ? "已重头播放（好）" : "没重头（★有问题）");
            }
            else if (jumped) tail = "；4 秒内没等到自然结束（跳过这条回归）";
        }
        catch (Exception ex) { tail = "；空格回归测试异常：" + ex.Message; }
        Stop();
        // The length and position in the report were read right after the 30-second seek, before
        // the jump to the end.
        return $"BASS：就绪 · 打开 {openMs}ms · 跳转 +30s {seekMs}ms · 时长 {lenNow:N0}s · 位置 {posNow:N1}s；解码器（{LoadedPlugins.Count} 个）：{string.Join("、", LoadedPlugins)}{(FailedPlugins.Count > 0 ? "；★没挂上：" + string.Join("、", FailedPlugins) : "")}{tail}";
    }
}
