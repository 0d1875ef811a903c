using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace VelnoNex.Win
{
    // 独立的 mpv 播放会话。
    // 我们的 mpv 实例：自己的窗口 + 自己的 **mpv 原生控件条**（鼠标一动就有）+ 完整按键表。
    // 通过 --input-ipc-server 命名管道远程控制、监听属性变化。
    internal sealed class MpvSession : IDisposable
    {
        readonly Process _proc;
        readonly NamedPipeClientStream _pipe;
        readonly string _pipeName;
        readonly Dispatcher _disp;
        bool _connected, _disposed;

        public double Duration;
        public bool Loaded, EofReached;
        public int PlaylistCount, PlaylistPos;
        volatile bool _ending;
        public bool HasNext { get { return PlaylistCount > 1 && PlaylistPos >= 0 && PlaylistPos < PlaylistCount - 1; } }
        public event Action<string> ItemChanged; // 切到下一首时报出标题（界面显示用）

        public event Action Opened;
        public event Action<bool> PauseChanged;
        public event Action<int> VolumeChanged;
        public event Action Ended;
        public event Action<string> Failed;
        public event Action Exited;
        public bool ClosedByEof { get; private set; }

        public static string FindMpv()
        {
            string b = AppContext.BaseDirectory;
            // 程序目录下的 mpv\mpv.exe、mpv.exe，再看 data\mpv\mpv.exe。
            var cands = new List<string> { Path.Combine(b, "mpv", "mpv.exe"), Path.Combine(b, "mpv.exe") };
            try { cands.Add(Path.Combine(AppPaths.DataDir(), "mpv", "mpv.exe")); } catch { }
            foreach (var p in cands) if (File.Exists(p)) return p;
            return null;
        }

        readonly object _wlock = new object();
        readonly List<string> _pending = new List<string>();
        int _observe = 100;
        public string Title = "";
        public bool Paused = true;
        public int Volume = 80;
        readonly List<string> _names = new List<string>();
        int _lastSaidPos = -999;

        // withCookies：只有 YouTube 系链接加（mpv --ytdl-raw-options=cookies-from-browser=edge）——
        //   年龄限制/会员视频要登录态才放。
        // list/start：一份串起来的播放列表（分类连放）——mpv 一口气全列好、ALT+←→ 翻；
        //   分段文件（B站 durl 一段一份不相关的直链）也走这条。
        // autoplay=false：打开后停在开头，按空格才放。
        public MpvSession(string url, string title, bool withCookies = false, List<Item> list = null, int start = 0, bool autoplay = true)
        {
            bool pl = list != null && list.Count > 1;
            if (pl) { foreach (var it in list) _names.Add(it.Title ?? ""); PlaylistCount = list.Count;
                PlaylistPos = Math.Clamp(start, 0, list.Count - 1); if (PlaylistPos < _names.Count && _names[PlaylistPos].Length > 0) Title = _names[PlaylistPos]; }
            string file = FindMpv() ?? throw new FileNotFoundException("没找到 mpv\\mpv.exe");
            Title = title ?? "";
            _disp = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            _pipeName = "surf_mpv_" + Environment.ProcessId + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);

            string ytdl = VideoLocal.FindYtDlp();
            string log = Path.Combine(AppPaths.DataDir(), "mpv.log");

            // 键表单独写一份文件：mpv 在命令行里解引号/换行出过错，转义不过心——
            // -input-conf 让我们 100% 控制每一行。
            var inputConf = WriteInputConf();
            var a = new List<string>
            {
                "--no-config",
                "--input-conf=" + inputConf,
                "--input-ipc-server=\\\\.\\pipe\\" + _pipeName,
                // 硬解（默认 auto-safe，可 data\\style.json 调/关）。
                "--hwdec=" + UiKit.StyleStr("video_window", "hwdec", "auto-safe"),
                // 缓存加大（默认 300MB，可配），播网络链接最受益。
                "--cache=yes", "--demuxer-max-bytes=" + Math.Max(32, UiKit.Style("video_window", "cache_mb", 300)) + "MiB", "--cache-on-disk=no",
                // 单个文件播完停住：窗口不关，用户还能调音量/拖进度再看一遍；串起来的列表播完就退出。
                "--keep-open=" + (pl ? "no" : "yes"),
                // 禁止 mpv 响应鼠标拖动窗口（视频本来就铺满屏幕不需要拖）。
                "--no-window-dragging",
                // mpv 原生控件条（鼠标一动就有 —— 跳进度/调音量/暂停全有）。
                "--osc=" + (UiKit.StyleBool("video_window", "osc", true) ? "yes" : "no"),
                "--title=" + (Title.Length > 0 ? Title : "视频播放"),
                "--volume=" + Math.Clamp(UiKit.Style("video_window", "volume", 80), 0, 100),
                "--force-window=immediate",
                "--fullscreen",
                "--no-terminal", "--log-file=" + log, "--msg-level=all=warn"
            };
            if (!string.IsNullOrEmpty(ytdl))
            {
                a.Add("--ytdl=yes");
                a.Add("--script-opts=ytdl_hook-ytdl_path=" + ytdl);
                if (withCookies) a.Add("--ytdl-raw-options=cookies-from-browser=edge");
            }
            string ytdlFmt = UiKit.StyleStr("video_window", "ytdl_format", "");
            if (ytdlFmt.Length > 0) a.Add("--ytdl-format=" + ytdlFmt);
            if (!autoplay) a.Add("--pause");

            if (pl)
            {
                foreach (var it in list) if (!string.IsNullOrEmpty(it.Url)) a.Add(it.Url);
                a.Add("--playlist-start=" + Math.Clamp(start, 0, list.Count - 1));
            }
            else a.Add(url);
            _pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

            // 参数逐个走 ArgumentList，由运行时负责转义，不手工拼命令行。
            var psi = new ProcessStartInfo
            {
                FileName = file, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(file)
            };
            foreach (var x in a) psi.ArgumentList.Add(x);

            _proc = new Process { StartInfo = psi };
            _proc.Start();
            Logs.W("mpv", "起 mpv（自带窗口/控件条）：" + file + " 标题=" + Title + " 参数 " + psi.ArgumentList.Count + " 个");

            // mpv 自己也往 stdout/stderr 吐提示/状态——
            // 不排掉的话输出一满管道缓冲就堵死了，而我们明明不用这些数据。
            Task.Run(() => { try { _proc.StandardError.BaseStream.CopyTo(Stream.Null); } catch { } });
            Task.Run(() => { try { _proc.StandardOutput.BaseStream.CopyTo(Stream.Null); } catch { } });

            Task.Run(ConnectLoop);
        }

        // 写进配置文件再让 mpv 启动时读——启动就生效，不依赖任何 IPC 时序
        static string WriteInputConf()
        {
            string p = Path.Combine(AppPaths.DataDir(), "mpv_input.conf");
            const string lines =
                "# 冲浪娱乐中心 —— 完整按键表（其余一律用 mpv 原样）\n" +
                "SPACE   cycle pause\n" +
                "ENTER   cycle pause\n" +
                "LEFT    seek -5\n" +
                "RIGHT   seek 5\n" +
                "UP      add volume 5\n" +
                "DOWN    add volume -5\n" +
                "f       cycle fullscreen\n" +
                "ESC     quit\n" +
                "q       quit\n" +
                // 退格也退出；ALT+←→ 翻播放列表
                "BS      quit\n" +
                "ALT+RIGHT playlist-next\n" +
                "ALT+LEFT  playlist-prev\n";
            try { File.WriteAllText(p, lines, new System.Text.UTF8Encoding(false)); Logs.W("mpv", "按键表已写：" + p + "（" + new FileInfo(p).Length + " 字节）"); }
            catch (Exception ex) { Logs.W("mpv", "按键表写失败：" + ex.Message); }
            return p;
        }

        void ConnectLoop()
        {
            for (int i = 0; i < 100 && !_disposed; i++)
            {
                try { _pipe.Connect(200); _connected = true; } catch { Thread.Sleep(200); continue; }
                break;
            }
            if (!_connected) { Fail("播放器启动失败（连不上 mpv）"); return; }
            Logs.W("mpv", "IPC 连上了");

            // 连上之前攒的命令统一补发；再装一遍兜底（config 文件可能没被读到）
            FlushPending();
            Command("keybind", "UP", "add volume 5");
            Command("keybind", "DOWN", "add volume -5");
            Command("keybind", "BS", "quit");
            Command("keybind", "ENTER", "cycle pause");
            Command("keybind", "ALT+RIGHT", "playlist-next");
            Command("keybind", "ALT+LEFT", "playlist-prev");

            Observe("pause"); Observe("eof-reached"); Observe("volume"); Observe("duration"); Observe("media-title"); Observe("playlist-pos"); Observe("playlist-count");

            var buf = new byte[65536];
            var sb = new StringBuilder();
            while (!_disposed)
            {
                int n;
                try { n = _pipe.Read(buf, 0, buf.Length); } catch { break; }
                if (n <= 0) break;
                sb.Append(Encoding.UTF8.GetString(buf, 0, n));
                string s = sb.ToString(); int nl;
                while ((nl = s.IndexOf('\n')) >= 0)
                {
                    string line = s.Substring(0, nl).Trim(); s = s.Substring(nl + 1);
                    if (line.Length > 0) Handle(line);
                }
                sb.Clear(); sb.Append(s);
            }
            try { _proc.WaitForExit(3000); } catch { }
            if (!_disposed) { ClosedByEof = _ending; _ending = false; _disp.BeginInvoke((Action)(() => { try { Exited?.Invoke(); } catch { } })); }
        }

        void Handle(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (!root.TryGetProperty("event", out var evProp)) return;
                var evt = evProp.GetString();
                if (evt == "property-change")
                {
                    if (!root.TryGetProperty("name", out var np) || !root.TryGetProperty("data", out var dp)) return;
                    switch (np.GetString())
                    {
                        case "playlist-count":
                            PlaylistCount = dp.ValueKind == JsonValueKind.Number ? dp.GetInt32() : PlaylistCount; break;
                        case "playlist-pos":
                            int pos = dp.ValueKind == JsonValueKind.Number ? dp.GetInt32() : -1;
                            PlaylistPos = pos;
                            if (PlaylistCount > 1 && pos >= 0 && pos != _lastSaidPos) // 真切歌（排除初始装载那一下）
                            {
                                _lastSaidPos = pos;
                                string nt = (pos < _names.Count) ? _names[pos] : "";
                                if (nt.Length > 0)
                                {
                                    try { Command("set_property", "title", nt); } catch { } // 窗口标题也换
                                    Fire(() => ItemChanged?.Invoke(nt));
                                }
                            } break;
                        case "pause":
                            bool p = dp.ValueKind == JsonValueKind.True;
                            bool tog = p != Paused; // IPC 会先发一下初始值，不算"状态确实变了"
                            Paused = p;
                            // 放完了再按播放——是用户想再看一遍：seek 0 归位 + 接着放。
                            if (tog && !p && EofReached) { EofReached = false; Command("seek", 0, "absolute"); Command("set_property", "pause", false); }
                            if (tog) Fire(() => PauseChanged?.Invoke(p)); break;
                        case "eof-reached":
                            if (dp.ValueKind == JsonValueKind.True) EofReached = true; break;
                        case "volume":
                            if (dp.ValueKind != JsonValueKind.Number) break;
                            int vv = (int)Math.Round(dp.GetDouble());
                            bool big = Math.Abs(vv - Volume) >= 1; Volume = vv;
                            if (big) Fire(() => VolumeChanged?.Invoke(vv)); break; // 抖动过滤
                        case "duration":
                            if (dp.ValueKind == JsonValueKind.Number) Duration = dp.GetDouble(); break;
                        case "media-title":
                            Title = dp.ValueKind == JsonValueKind.String ? (dp.GetString() ?? "") : ""; break;
                    }
                }
                else if (evt == "file-loaded")
                {
                    Loaded = true;
                    Fire(() => Opened?.Invoke());
                }
                else if (evt == "end-file")
                {
                    // end-file 带 reason：只认 eof 为"放完了"，error 报失败。
                    var reason = root.TryGetProperty("reason", out var rp) ? rp.GetString() : "";
                    if (reason == "eof") { Paused = true; EofReached = true; Fire(() => Ended?.Invoke()); }
                    else if (reason == "error") Fail("这个视频放不了（源断了或者格式不支持）");
                }
            }
            catch { }
        }

        void Fire(Action a)
        {
            try { _disp.BeginInvoke((Action)(() => { try { a(); } catch { } })); } catch { }
        }
        void Fail(string msg)
        {
            try { Logs.W("mpv", msg); } catch { }
            try { Logs.ReportNow("mpv 出错"); } catch { }
            Fire(() => Failed?.Invoke(msg));
        }

        void Command(params object[] parts)
        {
            if (_disposed) return;
            try
            {
                string j = "{\"command\":" + JsonSerializer.Serialize(parts) + "}\n";
                // 还没连上 mpv 的命令（keybind/observe_property 这些）先攒着，
                // 连上立刻补发，否则会静默丢掉。
                if (!_connected) { lock (_wlock) _pending.Add(j); return; }
                var b = Encoding.UTF8.GetBytes(j);
                lock (_wlock) { _pipe.Write(b, 0, b.Length); _pipe.Flush(); }
            }
            catch { }
        }
        void FlushPending()
        {
            try
            {
                List<string> ps;
                lock (_wlock) { ps = new List<string>(_pending); _pending.Clear(); }
                foreach (var s in ps)
                {
                    var b = Encoding.UTF8.GetBytes(s);
                    lock (_wlock) { _pipe.Write(b, 0, b.Length); _pipe.Flush(); }
                }
            }
            catch { }
        }
        void Observe(string prop) { Command("observe_property", ++_observe, prop); }

        // 一首媒体（有串起来的列表时用）
        internal sealed class Item { public string Url = "", Title = ""; }

        public void Dispose()
        {
            if (_disposed) return; _disposed = true;
            try { Command("quit"); } catch { }
            try { if (!_proc.WaitForExit(1500)) _proc.Kill(true); } catch { }
            try { _pipe.Dispose(); } catch { }
            try { _proc.Dispose(); } catch { }
        }
    }

    // 提示框：显示一句话 + 确定按钮。
    // Enter / Esc / 退格 = 关闭；Tab = 焦点拉回确定按钮。
    public partial class MsgControl : UserControl
    {
        public event Action Closed;
        public MsgControl(string message)
        {
            InitializeComponent();
            UiKit.SkinTree(this, "MsgControl");
            OkBtn.Content = UiKit.UiT("ok", "确定");
            MsgText.Text = message;
            Loaded += (s, e) => { OkBtn.Focus(); System.Windows.Input.Keyboard.Focus(OkBtn); };
        }
        void OnOk(object sender, RoutedEventArgs e) { Close(); }
        public void Close() { MainWindow.HideOverlay(); Closed?.Invoke(); if (Parent is System.Windows.Controls.Panel p) p.Children.Remove(this); }
        void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Tab) { e.Handled = true; OkBtn.Focus(); }
            else if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Escape ||
                     e.Key == System.Windows.Input.Key.Back) { e.Handled = true; Close(); }
        }
    }

    // ====================================================================
    //  音乐磁盘缓存（data/cache/music/）
    //  key = "surf-music|" + 源URL（或 "surf-music-k|" + 调用方给的歌曲 KEY）的 MD5，文件名 <key>.bin。
    //  · 后台预取：下载到 .part，完成后改名落盘
    //  · 上限默认 1GB（Configure 可调），按最后访问时间先砍最久没用的；最近点名的前 5 首不砍
    // ====================================================================
    public static class MusicCache
    {
        public static string Dir
        {
            get { try { return Path.Combine(AppPaths.DataDir(), "cache", "music"); } catch { return Path.Combine(Path.GetTempPath(), "surf-music-cache"); } }
        }
        static readonly object _gate = new object();
        static readonly HashSet<string> _busy = new HashSet<string>();
        static readonly List<string> _recent = new List<string>(); // 最近点名的 KEY（一个 KEY 对应一首歌；上限清理时优先保这些）
        static long _maxBytes = 1024L * 1024L * 1024L;
        static DateTime _lastSweep = DateTime.MinValue;
        static void _log(string m) { try { Logs.W("cache", m); } catch { } }
        static readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        public static void Configure(int mb) { if (mb >= 50 && mb <= 20000) _maxBytes = mb * 1024L * 1024L; }
        // key：调用方给一个"歌的身份证"（歌名|歌手）。
        //   没给（空）就退回用源头 URL。
        static string KeyOf(string url, string key = "")
        {
            try { using (var md = System.Security.Cryptography.MD5.Create()) { var h = md.ComputeHash(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(key) ? "surf-music|" + url : "surf-music-k|" + key)); var sb = new StringBuilder(32); for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2")); return sb.ToString(); } } catch { return ""; }
        }
        // 本地有没有这首（有就返回文件路径，没有返回空）
        public static string PathOf(string url, string key = "") { try { var k = KeyOf(url, key); if (k.Length == 0) return ""; var p = Path.Combine(Dir, k + ".bin"); return File.Exists(p) ? p : ""; } catch { return ""; } }
        // 调用方（音乐页）点名要这首：稍后 Sweep 保它不被上限清理砍掉。
        public static void Note(string url, string key = "") { try { var k = KeyOf(url, key); if (k.Length == 0) return; lock (_gate) { _recent.Remove(k); _recent.Insert(0, k); while (_recent.Count > 20) _recent.RemoveAt(_recent.Count - 1); } } catch { } }
        // 后台预取：第二次秒播。已经在本地 / 正在拉 → 直接跳过
        public static void Prefetch(string url, string title, int expectSec = 0, string key = "")
        {
            try
            {
                if (string.IsNullOrEmpty(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
                var k = KeyOf(url, key); if (k.Length == 0) return;
                var dst = Path.Combine(Dir, k + ".bin");
                if (File.Exists(dst)) { _log("已在本地，不重复下：" + title); Note(url, key); return; }
                _log("开始预取：" + title);
                lock (_gate) { if (_busy.Contains(k)) return; _busy.Add(k); }
                _ = Task.Run(async () =>
                {
                    string part = dst + ".part";
                    try
                    {
                        Directory.CreateDirectory(Dir);
                        // 明明知道这首是好长的一段——服务器/CDN 给的小 content-length（常见于失败歌的提示音）
                        //   挡在外面，落盘前就验
                        // expectSec>60：按比特率 32kbps（≈4000B/s）算预期大小的 60%；>60s 才验
                        long floor = expectSec > 60 ? expectSec * 4000L * 6 / 10 : 0;
                        if (floor > 0) { long s2 = await ProbeSizeAsync(url).ConfigureAwait(false); if (s2 > 0 && s2 < floor) { _log("验货判成提示音，不落盘：" + title + " size=" + s2); return; } }
                        using (var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url))
                        {
                            req.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0");
                            using (var resp = await _http.SendAsync(req, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                            {
                                resp.EnsureSuccessStatusCode();
                                long len = resp.Content.Headers.ContentLength.GetValueOrDefault(-1);
                                if (floor > 0 && len > 0 && len < floor) { _log("头部大小偏小，不落盘：" + title + " len=" + len); return; }
                                if (len > _maxBytes) { return; } // 单首比上限都大不缓存
                                try { if (File.Exists(part)) File.Delete(part); } catch { }
                                using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                                    await src.CopyToAsync(fs).ConfigureAwait(false);
                            }
                        }
                        if (File.Exists(part) && new FileInfo(part).Length > 0)
                        {
                            if (File.Exists(dst)) { try { File.Delete(part); } catch { } }
                            else
                            {
                                File.Move(part, dst);
                                _log("落盘完成：" + title + " (" + (new FileInfo(dst).Length / 1048576) + " MB)");
                            }
                            Note(url, key);
                        }
                    }
                    catch { try { if (File.Exists(part)) File.Delete(part); } catch { } }
                    finally { lock (_gate) { _busy.Remove(k); } Sweep(force: false); }
                });
            }
            catch { }
        }
        // 用 Range: bytes=0-0 探文件总长度（Content-Range 优先，其次 Content-Length）；探不出返回 -1。
        public static async Task<long> ProbeSizeAsync(string url)
        {
            try { using (var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url)) { req.Headers.TryAddWithoutValidation("Range", "bytes=0-0"); req.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0"); using (var resp = await _http.SendAsync(req, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)) { var cr = resp.Content.Headers.ContentRange; if (cr != null && cr.Length.HasValue) return cr.Length.Value; var cl = resp.Content.Headers.ContentLength; return (cl.HasValue && cl.Value > 2000) ? cl.Value : -1; } } } catch { return -1; }
        }
        // 上限清理：超过上限时按最后访问时间先砍最久没用的（force 时不受 10 分钟间隔限制）
        public static void Sweep(bool force = false)
        {
            try
            {
                if (!force && (DateTime.Now - _lastSweep).TotalMinutes < 10) return; // 反复触发只做一遍
                _lastSweep = DateTime.Now;
                var d = Dir; if (!Directory.Exists(d)) return;
                var keep = new List<string>(); // 前 5 个最近点名的 KEY = 不砍
                lock (_gate) { keep = _recent.GetRange(0, Math.Min(5, _recent.Count)); }
                var files = new List<FileInfo>(); long total = 0;
                foreach (var f in new DirectoryInfo(d).GetFiles("*.bin")) { total += f.Length; if (!keep.Contains(Path.GetFileNameWithoutExtension(f.Name))) files.Add(f); }
                if (total <= _maxBytes) return;
                files.Sort((a, b) => a.LastAccessTimeUtc.CompareTo(b.LastAccessTimeUtc)); // 先砍最久没用的
                foreach (var f in files) { if (total <= _maxBytes) break; long len = f.Length; try { f.Delete(); total -= len; } catch { } }
            }
            catch { }
        }
        public static string Stats()
        {
            try { var d = Dir; if (!Directory.Exists(d)) return "缓存还没东西：" + d; long n = 0, sum = 0; foreach (var f in new DirectoryInfo(d).GetFiles("*.bin")) { n++; sum += f.Length; } return string.Format("缓存 {0} 首 / {1:0.0}MB / 上限 {2:0}MB", n, sum / 1048576.0, _maxBytes / 1048576.0); } catch (Exception ex) { return "缓存自检失败：" + ex.Message; }
        }
    }
}
