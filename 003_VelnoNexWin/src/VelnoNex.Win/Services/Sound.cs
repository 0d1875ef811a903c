/*
 * Finds sound files by key, decodes them with NAudio, joins one or more clips into a single PCM
 * buffer and plays it on one shared WaveOutEvent. Files come from AssetPack first, then from the
 * voice folders under the install directory. There are two ways to play. Immediate plays go
 * through PlayPaths, which first flushes the settlement queue and runs its waiting callbacks.
 * Queued plays go through QueuePaths, which plays one segment at a time and moves to the next from
 * the device's PlaybackStopped event. The queue, the in-flight id and the callback map are shared
 * between the UI thread and NAudio's callback thread. Completion callbacks are routed to the WPF
 * dispatcher through RunDone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using NAudio.Vorbis;
using NAudio.Wave;

namespace VelnoNex.Win
{
    /// <summary>
    /// 播放音效/语音。文件优先从数据包 voice/{sub}/{key}.ogg|.mp3 解析，其次安装目录 voice\{sub}\{key}.ogg|.mp3。
    /// 播放用 NAudio WaveOutEvent（支持 WAV、MP3 与 Ogg Vorbis）。
    /// </summary>
    public static class Sound
    {
        /// <summary>
        /// The one output device shared by immediate and queued playback. StopDevice disposes it
        /// and sets it to null before each new segment, so only one clip sounds at a time.
        /// </summary>
        private static WaveOutEvent? _out;
        /// <summary>
        /// Gives each started queued segment an id, starting at 1. A stop event only moves the
        /// queue forward if the id it captured still equals _qPlayingSeq.
        /// </summary>
        private static int _qSeq;
        /// <summary>
        /// Id of the queued segment now playing, or 0 when none is. PlayNextQueued will not start
        /// another segment while this is nonzero.
        /// </summary>
        private static int _qPlayingSeq;
        /// <summary>
        /// At most 8 segments wait in _q. On overflow, QueuePaths drops the oldest from the front
        /// without calling their done callbacks.
        /// </summary>
        private const int QMax = 8;
        private static readonly object _qLock = new();
        /// <summary>
        /// Each item is a list of file paths played as one joined segment, plus an optional
        /// completion callback.
        /// </summary>
        private static readonly Queue<(List<string> Paths, Action? Done)> _q = new();
        /// <summary>
        /// Callbacks of segments that have already started, keyed by seq. Whichever of
        /// QueueSegmentStopped or InterruptQueue reaches an entry first runs it and removes it.
        /// </summary>
        private static readonly Dictionary<int, Action?> _qDone = new();

        /// <summary>可能存放语音的目录：先 exe 旁边，其次数据包。</summary>
        public static IEnumerable<string> VoiceRoots()
        {
            // The install-directory root is yielded every time, whether or not the folder exists.
            // The pack root follows only if it exists.
            yield return System.IO.Path.Combine(AppContext.BaseDirectory, "voice");
            string? pack = null;
            // If reading AssetPack.Dir throws, the pack root is left out instead of ending the
            // enumeration.
            try { pack = System.IO.Path.Combine(AssetPack.Dir, "voice"); } catch { }
            if (pack != null && System.IO.Directory.Exists(pack)) yield return pack;
        }

        /// <param name="sub">相对于 voice/ 的子目录（如 "system" 或玩家 assetRoot）。</param>
        /// <param name="name">音效键或去后缀后的文件名。</param>
        public static string? Find(string sub, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            // Drops both the extension and any directory part, so "win.ogg" and "win" resolve
            // alike. If nothing is left, for example for ".ogg", the raw name is used.
            string nameNoExt = System.IO.Path.GetFileNameWithoutExtension(name);
            if (string.IsNullOrEmpty(nameNoExt)) nameNoExt = name;

            // 优先数据包 voice/{sub}/{key}.ogg。
            string packSub = (sub ?? "").Trim().Trim('/').Replace('\\', '/');
            // Normalises sub to a pack-relative folder. For example " sfx/ " becomes "voice/sfx",
            // while "voice/system" is kept, so the lookup becomes "voice/sfx/win.ogg". An empty or
            // null sub skips the pack lookup entirely.
            if (packSub.Length > 0 && !packSub.StartsWith("voice/", StringComparison.OrdinalIgnoreCase))
                packSub = "voice/" + packSub;

            // In the pack, .ogg is tried before .mp3. An exception from AssetPack.FindAudio is
            // swallowed and the next extension is tried.
            foreach (string ext in new[] { ".ogg", ".mp3" })
            {
                try
                {
                    string? packPath = packSub.Length == 0
                        ? null
                        : AssetPack.FindAudio(packSub + "/" + nameNoExt + ext);
                    if (packPath != null) return packPath;
                }
                catch { }
            }

            // 缺口回退：安装目录旧路径。
            foreach (string root in VoiceRoots())
            {
                // Fallback: for each root in order, .ogg and then .mp3 are tried, and the first
                // existing file wins. A null sub makes Path.Combine throw, which is caught, so
                // nothing is found here.
                foreach (string ext in new[] { ".ogg", ".mp3" })
                {
                    try
                    {
                        string candidate = System.IO.Path.Combine(root, sub, nameNoExt + ext);
                        if (File.Exists(candidate)) return candidate;
                    }
                    catch { }
                }
            }
            // Null means no file was found. Callers test this with p != null or File.Exists, and
            // File.Exists returns false for null.
            return null;
        }

        /// <summary>ogg/mp3 → 线性 PCM；wav → 原样。</summary>
        internal static WaveStream OpenAudioStream(string path)
        {
            // The reader is chosen by extension, ignoring case. Any other extension goes to
            // AudioFileReader.
            string ext = System.IO.Path.GetExtension(path);
            if (ext.Equals(".ogg", StringComparison.OrdinalIgnoreCase))
                return new VorbisWaveReader(path);
            if (ext.Equals(".wav", StringComparison.OrdinalIgnoreCase))
                return new WaveFileReader(path);
            if (ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                return new Mp3FileReader(path);
            return new AudioFileReader(path);
        }

        /// <summary>
        /// Captured when the class's static fields are initialised. LogStartup measures elapsed
        /// time from this moment.
        /// </summary>
        private static readonly DateTime _born = DateTime.Now;

        private static void LogStartup(string kind, string key)
        {
            try
            {
                // For example, a sound at 12.3 s logs "12.3s", while anything at 30 s or later is
                // not logged. Logging failures are swallowed.
                double dt = (DateTime.Now - _born).TotalSeconds;
                if (dt >= 30) return;
                Logs.W("snd", $"启动后 {dt:0.0}s 放音效：{kind} {key}");
            }
            catch { }
        }

        public static void PlaySystem(string key)
        {
            // Logged before the settings check, so disabled system voice is still logged during
            // the first 30 seconds.
            LogStartup("system", key);
            PlaySequence(new[] { key }, "system");
        }

        public static void PlayPlayer(string key)
        {
            // A Gender of exactly "female" picks the female folder. Any other value, including
            // null, picks male. The folder name is also the pack name passed to VoiceEnabled.
            PlaySequence(new[] { key },
                SessionState.Gender == "female" ? "female" : "male");
        }

        public static void PlaySequence(IEnumerable<string> keys, string pack = "system")
        {
            // If voice is off for this pack, the whole sequence is dropped without touching the
            // queue.
            if (!SoundSettings.VoiceEnabled(pack)) return;
            var list = new List<string>();
            if (keys != null)
                foreach (string k in keys)
                {
                    if (string.IsNullOrEmpty(k)) continue;
                    // One blocked key ends the whole sequence, not just that key. So sequences
                    // starting with farm_sell (PlaySellReward), qd_ok (PlayReward), rp_got
                    // (PlayGrabReward) or gift_open (PlayGiftReward) return here silently.
                    if (k.StartsWith("farm_", StringComparison.Ordinal)
                        || k.StartsWith("ranch_", StringComparison.Ordinal)
                        || k.StartsWith("pond_", StringComparison.Ordinal)
                        || IsLegacyActivityVoice(k))
                        return; // Activity/lobby sounds stay disabled even if an old caller passes them.
                    list.Add(k);
                }
            if (list.Count == 0) return;
            try { LogStartup("seq/" + pack, string.Join(",", list)); } catch { }
            var paths = new List<string>();
            foreach (string k in list)
            {
                // Keys with no file are skipped. File.Exists(null) is false.
                string p = Find(pack, k);
                if (File.Exists(p)) paths.Add(p);
            }
            // Runs even when no file was found, so PlayPaths still flushes the queue and fires its
            // callbacks in that case.
            PlayPaths(paths);
        }

        private static bool IsLegacyActivityVoice(string key)
        {
            // Plain ordinal prefix match. "no_redpacket" and "get_done" therefore also block any
            // longer key that starts with them.
            foreach (string prefix in new[] { "act_", "qd_", "gift_", "rp_", "egg_", "smash_", "flip_", "slot_", "dice_", "scratch_", "wheel_", "color_", "num_", "double_", "rps_", "task_", "no_redpacket", "get_done" })
                if (key.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>拼接键对应音效并播放；返回拼接总时长 ms。</summary>
        public static int PlaySfxKeys(IReadOnlyList<string> keys)
        {
            // Each key is gated by its own SfxEnabled. Returns the joined duration, or 0 without
            // touching the queue when no file is found.
            if (keys == null || keys.Count == 0) return 0;
            var paths = new List<string>();
            foreach (string k in keys)
            {
                if (string.IsNullOrEmpty(k) || !SoundSettings.SfxEnabled(k)) continue;
                string p = Find("sfx", k);
                if (File.Exists(p)) paths.Add(p);
            }
            return paths.Count > 0 ? PlayPaths(paths) : 0;
        }

        /// <summary>依次播放若干音效，间隔 gapMs；不走结算排队。</summary>
        public static void PlayKeys(IReadOnlyList<string> keys, int gapMs = 380)
        {
            if (keys == null || keys.Count == 0) return;
            // i is shared with the local function, so each timer tick plays the next key and arms
            // the next timer. For example, 3 keys with gapMs 380 start at about 0, 380 and 760 ms.
            // A clip longer than the gap is cut off, because each PlaySfx stops the device.
            int i = 0;
            void Next()
            {
                if (i >= keys.Count) return;
                string k = keys[i++];
                try { PlaySfx(k); } catch { }
                if (i < keys.Count)
                {
                    // The timer uses the calling thread's Dispatcher, so later keys play only if
                    // that thread runs a dispatcher loop, as the WPF UI thread does.
                    var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(gapMs) };
                    // Each timer stops itself before recursing, so it fires exactly once.
                    t.Tick += (_, _) => { t.Stop(); Next(); };
                    t.Start();
                }
            }
            Next();
        }

        /// <summary>
        /// 结算音效排队播放：入队后由完成事件推进，保证按顺序一个个播。
        /// <paramref name="done"/> 在该段播完（或无音效/无语音）时回调，用于推进一局多条结算。
        /// </summary>
        public static void QueueSfx(string key, Action? done = null)
        {
            // An empty key returns without calling done, whereas a disabled or missing key does
            // call it.
            if (string.IsNullOrEmpty(key)) return;
            if (!SoundSettings.SfxEnabled(key)) { done?.Invoke(); return; }
            string p = Find("sfx", key);
            // Here done runs synchronously on the caller's thread, while QueuePaths routes it
            // through RunDone.
            if (p != null) QueuePaths(new List<string> { p }, done);
            else done?.Invoke();
        }

        public static void QueueSfxKeys(IReadOnlyList<string> keys, Action? done = null)
        {
            // A null or empty list returns without calling done. Otherwise all found keys are
            // queued as one segment.
            if (keys == null || keys.Count == 0) return;
            var paths = new List<string>();
            foreach (string k in keys)
            {
                if (string.IsNullOrEmpty(k) || !SoundSettings.SfxEnabled(k)) continue;
                string p = Find("sfx", k);
                if (p != null) paths.Add(p);
            }
            if (paths.Count > 0) QueuePaths(paths, done); else done?.Invoke();
        }

        public static void QueueVoice(IReadOnlyList<string> keys, string pack, Action? done = null)
        {
            if (keys == null || keys.Count == 0) return;
            // A null or empty pack falls back to "system" for both the settings check and the
            // folder.
            if (string.IsNullOrEmpty(pack)) pack = "system";
            if (!SoundSettings.VoiceEnabled(pack)) { done?.Invoke(); return; }
            var paths = new List<string>();
            foreach (string k in keys)
            {
                if (string.IsNullOrEmpty(k)) continue;
                string p = Find(pack, k);
                if (p != null) paths.Add(p);
            }
            if (paths.Count > 0) QueuePaths(paths, done); else done?.Invoke();
        }

        /// <summary>清空结算排队（关窗/离开时调用，避免跨局积压）；当前这一段不打断。</summary>
        public static void QueueClear()
        {
            // Drops only the pending items, and their callbacks are not called. The playing
            // segment keeps its _qDone entry, so its done still runs when it ends. InterruptQueue,
            // by contrast, runs every callback.
            lock (_qLock) _q.Clear();
        }

        public static void PlaySfx(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            if (!SoundSettings.SfxEnabled(key)) return;
            string path = Find("sfx", key);
            if (File.Exists(path)) PlayPaths(new[] { path });
        }

        /// <summary>播放 sfx 并返回时长 ms。</summary>
        public static int PlaySfxMs(string key)
        {
            if (string.IsNullOrEmpty(key)) return 0;
            if (!SoundSettings.SfxEnabled(key)) return 0;
            string path = Find("sfx", key);
            // The duration is computed from the decoded byte length and returned as soon as
            // playback starts, not when it ends.
            return File.Exists(path) ? PlayPaths(new[] { path }) : 0;
        }

        /// <summary>播放种植音效 eff_farm_plant 并返回时长 ms。</summary>
        public static int PlayFarmPlantStart()
        {
            // Goes through the same SfxEnabled gate and queue interrupt as PlaySfx.
            return PlaySfxMs("eff_farm_plant");
        }

        /// <summary>sfx + 语音片段拼接为一条播放，sfx 在前。</summary>
        public static void PlaySfxThenVoices(string sfxKey, IEnumerable<string> voiceKeys)
        {
            var paths = new List<string>();
            string sfx = Find("sfx", sfxKey);
            // The sfx clip comes first if it is enabled and found, whatever the voice keys are.
            if (SoundSettings.SfxEnabled(sfxKey) && File.Exists(sfx)) paths.Add(sfx);
            if (voiceKeys != null)
                foreach (string k in voiceKeys)
                {
                    // VoiceEnabled("system") is checked for each key, so when voice is off every
                    // key is skipped.
                    if (string.IsNullOrEmpty(k) || !SoundSettings.VoiceEnabled("system")) continue;
                    string v = Find("system", k);
                    if (File.Exists(v)) paths.Add(v);
                }
            // The queue is interrupted only when at least one clip was found.
            if (paths.Count > 0) PlayPaths(paths);
        }

        public static void PlaySfxThenVoice(string sfxKey, string voiceKey)
        {
            var paths = new List<string>();
            string sfx = Find("sfx", sfxKey);
            if (SoundSettings.SfxEnabled(sfxKey) && File.Exists(sfx)) paths.Add(sfx);
            string v = Find("system", voiceKey);
            if (SoundSettings.VoiceEnabled("system") && File.Exists(v)) paths.Add(v);
            // Unlike the plural version, PlayPaths is called even with no paths, so the queue is
            // always flushed here.
            PlayPaths(paths);
        }

        /// <summary>卖出收益播报：farm_sell + 豆子数 + chonglangdou，有经验时再加 farm_exp_add + 经验数。</summary>
        public static void PlaySellReward(long beans, long exp)
        {
            // Builds farm_sell, the amount's numeral keys and chonglangdou, then farm_exp_add and
            // the experience keys if exp > 0. Because the first key has the farm_ prefix,
            // PlaySequence drops the whole list.
            var keys = new List<string> { "farm_sell" };
            keys.AddRange(NumberKeys(beans));
            keys.Add("chonglangdou");
            if (exp > 0)
            {
                keys.Add("farm_exp_add");
                keys.AddRange(NumberKeys(exp));
            }
            PlaySequence(keys, "system");
        }

        /// <summary>把若干音效/语音文件拼成一条播放，返回拼接总时长 ms。</summary>
        private static int PlayPaths(IEnumerable<string> paths)
        {
            // Flushing first runs the callbacks of queued segments before this clip starts.
            // Returns 0 when nothing could be played.
            InterruptQueue();
            return PlayPathsPcm(paths, null, out int ms) ? ms : 0;
        }

        /// <summary>用 WaveOutEvent 播放拼接后的 PCM；可选 onStopped 在本段播完时回调（用于结算排队推进）。</summary>
        private static bool PlayPathsPcm(IEnumerable<string> paths, Action? onStopped, out int totalMs)
        {
            // Set before the try, so every failure path reports 0 ms.
            totalMs = 0;
            try
            {
                var streams = new List<WaveStream>();
                foreach (string p in paths)
                {
                    // A missing file is skipped. An exception while opening any file ends the
                    // whole call with false.
                    if (!File.Exists(p)) continue;
                    streams.Add(OpenAudioStream(p));
                }
                // Returning before StopDevice means that when nothing opened, the current sound
                // keeps playing.
                if (streams.Count == 0) return false;
                StopDevice();

                // Later clips' bytes are read in the first clip's format, so only clips with
                // matching sample rate, channels and encoding join correctly.
                var fmt = streams[0].WaveFormat; // 假定同规格
                var ms = new MemoryStream();
                foreach (var r in streams)
                {
                    r.CopyTo(ms);
                    r.Dispose();
                }
                // Length over byte rate. For example, 176,400 bytes at 176,400 bytes/s (44.1 kHz,
                // 16-bit stereo) gives 1000 ms, truncated to an int.
                totalMs = (int)(ms.Length / (double)fmt.AverageBytesPerSecond * 1000);
                // Rewind so playback reads from the start of the joined buffer.
                ms.Position = 0;

                _out = new WaveOutEvent();
                // Queued segments pass onStopped, which calls QueueSegmentStopped(seq). Immediate
                // plays call QueueSegmentStopped(0). When no queued segment is marked playing,
                // that lets items that queued behind the immediate clip start. The handler also
                // fires when StopDevice stops this device early.
                _out.PlaybackStopped += (_, _) => { try { if (onStopped != null) onStopped(); else QueueSegmentStopped(0); } catch { } };
                _out.Init(new RawSourceWaveStream(ms, fmt));
                _out.Play();
                return true;
            }
            catch
            {
                // 解码/设备异常：安静失败。
                return false;
            }
        }

        /// <summary>入结算队（FIFO）；<paramref name="done"/> 在该段播完时回调。</summary>
        private static void QueuePaths(List<string> paths, Action? done = null)
        {
            try
            {
                bool doKick = false;
                lock (_qLock)
                {
                    var valid = new List<string>();
                    // Only existing files are kept. A segment whose files are all missing is never
                    // enqueued.
                    foreach (string p in paths) if (File.Exists(p)) valid.Add(p);
                    if (valid.Count > 0)
                    {
                        while (_q.Count >= QMax) _q.Dequeue();
                        _q.Enqueue((valid, done));
                        doKick = true;
                    }
                    else if (done != null)
                        doKick = false; // 无可播：由下方 RunDone 调一次，不在这里叠加
                }
                // If something is still playing, PlayNextQueued returns at once and the segment
                // waits for the next stop event.
                if (doKick) PlayNextQueued();
                else if (done != null)
                    RunDone(done);
            }
            catch { }
        }

        private static void PlayNextQueued()
        {
            try
            {
                // The loop repeats only when a dequeued segment fails to play, so one bad segment
                // does not stall the ones behind it.
                while (true)
                {
                    List<string> valid;
                    Action? done;
                    int seq;
                    lock (_qLock)
                    {
                        // Three reasons to wait: a queued segment is in flight, nothing is queued,
                        // or the device is busy (including an immediate clip). In each case the
                        // next stop event calls back in here.
                        if (_qPlayingSeq != 0) return;
                        if (_q.Count == 0) return;
                        if (IsDevicePlaying()) return;
                        // Pre-increment starts ids at 1, which keeps 0 meaning "none".
                        seq = ++_qSeq;
                        _qPlayingSeq = seq;
                        var item = _q.Dequeue();
                        valid = item.Paths;
                        done = item.Done;
                    }
                    // Recorded before starting, so the stop handler or InterruptQueue can find the
                    // callback.
                    _qDone[seq] = done;
                    // PCM 入口
                    if (PlayPathsPcm(valid, () => QueueSegmentStopped(seq), out _))
                        return;
                    // On failure the in-flight marker is cleared only if it still belongs to this
                    // seq. Then done runs so waiting callers don't hang, and the loop tries the
                    // next item.
                    lock (_qLock)
                    {
                        if (_qPlayingSeq == seq)
                            _qPlayingSeq = 0;
                        _qDone.Remove(seq);
                    }
                    if (done != null) RunDone(done);
                }
            }
            catch
            {
                lock (_qLock)
                {
                    // Any exception clears the marker, so later QueuePaths calls can start
                    // playback again.
                    _qPlayingSeq = 0;
                }
            }
        }

        private static void RunDone(Action done)
        {
            try
            {
                // Runs inline on the UI thread or when there is no WPF Application. Otherwise it
                // is posted asynchronously. Exceptions from an inline run are swallowed.
                var d = System.Windows.Application.Current?.Dispatcher;
                if (d == null || d.CheckAccess()) done();
                else d.BeginInvoke(done);
            }
            catch { }
        }

        /// <summary>当前段播完（NAudio 回调的是工作线程）：调 done，再切 UI 线程取下一段。</summary>
        private static void QueueSegmentStopped(int seq)
        {
            try
            {
                Action? done = null;
                lock (_qLock)
                {
                    // Ignores stale events: a segment already flushed by InterruptQueue, or a stop
                    // for a different id.
                    if (_qPlayingSeq != seq) return;
                    _qPlayingSeq = 0;
                    if (_qDone.TryGetValue(seq, out Action? d))
                    {
                        done = d;
                        _qDone.Remove(seq);
                    }
                }
                // The finished segment's callback is handed to RunDone before the next segment is
                // requested. The next segment is then started on the UI thread.
                if (done != null) RunDone(done);
                var disp = System.Windows.Application.Current?.Dispatcher;
                if (disp == null || disp.CheckAccess())
                    PlayNextQueued();
                else
                    disp.BeginInvoke(new Action(PlayNextQueued));
            }
            catch { }
        }

        private static bool IsDevicePlaying()
        {
            // Paused and Stopped both count as not playing, as does a disposed or null device.
            try { return _out != null && _out.PlaybackState == PlaybackState.Playing; }
            catch { return false; }
        }

        /// <summary>新音效 / 停止 / 关窗：清空队列，避免旧结算排队继续发声；被清掉的段照样回调 done，等着的结算接着走。</summary>
        private static void InterruptQueue()
        {
            // Callbacks are gathered under the lock and run after it is released, so they can
            // queue new sound. Started segments' callbacks come before the pending ones, which
            // follow in queue order. The device itself is not stopped here.
            var dones = new List<Action>();
            lock (_qLock)
            {
                foreach (var d in _qDone.Values) if (d != null) dones.Add(d);
                foreach (var item in _q) if (item.Done != null) dones.Add(item.Done);
                _qDone.Clear();
                _q.Clear();
                _qPlayingSeq = 0;
            }
            foreach (var d in dones) RunDone(d);
        }

        /// <summary>刮刮卡开局 = 语音 scratch_start + sfx eff_scratch。</summary>
        public static int PlayScratchStart()
        {
            // Voice comes first and then sfx, the reverse of PlaySfxThenVoice.
            string sv = Find("system", "scratch_start");
            string se = Find("sfx", "eff_scratch");
            var paths = new List<string>();
            if (SoundSettings.VoiceEnabled("system") && File.Exists(sv)) paths.Add(sv);
            if (SoundSettings.SfxEnabled("eff_scratch") && se != null) paths.Add(se);
            // When nothing is playable, returns a nominal 800 ms if the sfx is enabled, so callers
            // still get a wait time. The queue is not interrupted in that case.
            if (paths.Count == 0) return SoundSettings.SfxEnabled("eff_scratch") ? 800 : 0;
            return PlayPaths(paths);
        }

        /// <summary>幸运转盘起跑 = 语音 wheel_start + sfx eff_wheel_spin。</summary>
        public static int PlayWheelSpin()
        {
            string sv = Find("system", "wheel_start");
            string se = Find("sfx", "eff_wheel_spin");
            var paths = new List<string>();
            if (SoundSettings.VoiceEnabled("system") && File.Exists(sv)) paths.Add(sv);
            if (SoundSettings.SfxEnabled("eff_wheel_spin") && se != null) paths.Add(se);
            // Same fallback as PlayScratchStart, but with a nominal 4000 ms.
            if (paths.Count == 0) return SoundSettings.SfxEnabled("eff_wheel_spin") ? 4000 : 0;
            return PlayPaths(paths);
        }

        // 开局语音 + 若干 sfx 拼接播放，有文件才播；返回拼接总时长 ms。
        private static int PlayStartVoice(string voiceKey, params string[] sfxKeys)
        {
            // Always calls PlayPaths, so the queue is flushed even when no file is found, and 0 is
            // returned. The legacy-prefix filter lives only in PlaySequence, so start keys like
            // rp_start still play here.
            var paths = new List<string>();
            string voice = Find("system", voiceKey);
            if (SoundSettings.VoiceEnabled("system") && File.Exists(voice)) paths.Add(voice);
            foreach (string k in sfxKeys)
            {
                if (!SoundSettings.SfxEnabled(k)) continue;
                string p = Find("sfx", k);
                if (File.Exists(p)) paths.Add(p);
            }
            return PlayPaths(paths);
        }

        /// <summary>红包开局：speak(rp_start) + eff_redpacket。</summary>
        public static int PlayRedpacketStart()
        {
            return PlayStartVoice("rp_start", "eff_redpacket");
        }

        /// <summary>开启礼盒：speak(gift_start) + eff_gift_open。</summary>
        public static int PlayGiftStart()
        {
            return PlayStartVoice("gift_start", "eff_gift_open");
        }

        /// <summary>摇点数：speak(dice_start) + eff_sicbo_shake。</summary>
        public static int PlayDiceStart()
        {
            return PlayStartVoice("dice_start", "eff_sicbo_shake");
        }

        /// <summary>揭开骰点：eff_sicbo_open。</summary>
        public static void PlayDiceOpen()
        {
            // A single sfx with no voice. Returns nothing, unlike the start helpers.
            PlaySfx("eff_sicbo_open");
        }

        /// <summary>神秘卡片开局：speak(flip_start) + eff_card_flip。</summary>
        public static int PlayFlipStart()
        {
            return PlayStartVoice("flip_start", "eff_card_flip");
        }

        /// <summary>砸罐开局：speak(smash_start) + eff_egg_smash。</summary>
        public static int PlaySmashStart()
        {
            return PlayStartVoice("smash_start", "eff_egg_smash");
        }

        /// <summary>爆裂蛋：speak(egg_start) + eff_redpacket。</summary>
        public static int PlayEggStart()
        {
            return PlayStartVoice("egg_start", "eff_redpacket");
        }

        /// <summary>老虎机：speak(slot_start) + eff_slot_spin。</summary>
        public static int PlaySlotStart()
        {
            return PlayStartVoice("slot_start", "eff_slot_spin");
        }

        /// <summary>猜颜色：speak(color_start) + eff_think。</summary>
        public static int PlayColorStart()
        {
            return PlayStartVoice("color_start", "eff_think");
        }

        /// <summary>猜数字：speak(num_start) + eff_think。</summary>
        public static int PlayNumStart()
        {
            return PlayStartVoice("num_start", "eff_think");
        }

        /// <summary>翻倍游戏：speak(double_start) + eff_think。</summary>
        public static int PlayDoubleStart()
        {
            return PlayStartVoice("double_start", "eff_think");
        }

        /// <summary>猜拳：speak(rps_start) + eff_think。</summary>
        public static int PlayRpsStart()
        {
            return PlayStartVoice("rps_start", "eff_think");
        }

        /// <summary>签到/活动结算：xxx&lt;金额&gt;虫浪豆。</summary>
        public static void PlayReward(long amount) =>
            PlaySequence(RewardKeys("qd_ok", "huode", amount), "system");

        /// <summary>红包结算：《获得》+ 数字 + 《虫浪豆》。</summary>
        public static void PlayGrabReward(long amount) => PlayGot("rp_got", amount);

        /// <summary>
        /// Yields lazily. Empty prefixes are skipped, then the numeral keys, then chonglangdou.
        /// </summary>
        private static IEnumerable<string> RewardKeys(string prefix1, string prefix2, long amount)
        {
            if (!string.IsNullOrEmpty(prefix1)) yield return prefix1;
            if (!string.IsNullOrEmpty(prefix2)) yield return prefix2;
            foreach (string k in NumberKeys(amount)) yield return k;
            yield return "chonglangdou";
        }

        /// <summary>
        /// gift_open has the gift_ prefix, so PlaySequence drops the resulting sequence.
        /// </summary>
        public static void PlayGiftReward(long amount) => PlayGot("gift_open", amount);

        /// <summary>通用结算：gotKey + 数字 + 虫浪豆。</summary>
        public static void PlayGot(string gotKey, long amount)
        {
            // The sequence is gotKey, the numeral keys and chonglangdou. Whether it plays depends
            // on the prefix filter in PlaySequence.
            var keys = new List<string> { gotKey };
            keys.AddRange(NumberKeys(amount));
            keys.Add("chonglangdou");
            PlaySequence(keys, "system");
        }

        /// <summary>
        /// 把 n 的中文读法拆成 n0..n9/nshi/nbai/nqian/nwan 等键序列。
        /// </summary>
        public static IEnumerable<string> NumberKeys(long n)
        {
            // Works on the text returned by CnText.Zh. For example, if Zh returned "三百零五", the
            // keys would be n3, nbai, n0, n5.
            string s = CnText.Zh(n);
            foreach (char ch in s)
            {
                string k = ch switch
                {
                    '零' => "n0",
                    '一' => "n1",
                    '二' => "n2",
                    '三' => "n3",
                    '四' => "n4",
                    '五' => "n5",
                    '六' => "n6",
                    '七' => "n7",
                    '八' => "n8",
                    '九' => "n9",
                    '十' => "nshi",
                    '百' => "nbai",
                    '千' => "nqian",
                    '万' => "nwan",
                    '亿' => "nyi",
                    '兆' => "nzhao",
                    '京' => "njing",
                    '垓' => "ngai",
                    '秭' => "nzi",
                    '穰' => "nrang",
                    '沟' => "ngou",
                    '涧' => "njian",
                    '正' => "nzheng",
                    '载' => "nzai",
                    _ => ""
                };
                // Characters outside the table produce no key and are skipped.
                if (k.Length > 0) yield return k;
            }
        }

        public static void Stop()
        {
            // Flushing first clears _qPlayingSeq, so the stop event raised by StopDevice matches
            // no queued id and starts nothing.
            InterruptQueue();
            StopDevice();
        }

        private static void StopDevice()
        {
            // Each step is guarded separately. Setting _out to null makes IsDevicePlaying report
            // false afterwards.
            try { _out?.Stop(); } catch { }
            try { _out?.Dispose(); } catch { }
            _out = null;
        }
    }
}
