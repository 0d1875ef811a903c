/*
 * Plays local video files either directly, for the listed native extensions, or through live
 * ffmpeg transcoding served from a loopback HTTP listener. Each transcoded source gets an id of
 * "v" plus a counter and is kept in _srcs with its path and start offset; the URL path is that id.
 * When the player requests the URL, Serve starts ffmpeg from the stored offset and streams
 * fragmented MP4 over the socket, ending any earlier process for the same source. Reseek replaces
 * an id with a new one at a new offset, and Stop removes an id and kills its process. The listener
 * starts on the first Port call.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelnoNex.Win;

// 本机视频（video_local）交给老播放器（MediaElement）放。
// 它认得的格式直接给文件，跳进度就是改位置（native）；认不得的用 ffmpeg 现转成 mp4 流，
// 从本机 127.0.0.1 上的小 HTTP 服务递过去。转出来的流不能原生跳：每个源有个编号（stopId），
// 跳的时候 Reseek 停掉旧的转码，从新位置另起一路，换一个新编号。窗口关了 Stop 收掉。
// 另外给 mpv 找 yt-dlp。
internal static class VideoLocal
{
    /// <summary>
    /// One transcoded source; access to Proc is guarded by locking the Src instance itself.
    /// </summary>
    sealed class Src { public string Path = ""; public double From; public Process? Proc; }

    /// <summary>
    /// Compared in lower case, so ".MP4" also plays natively.
    /// </summary>
    static readonly string[] NativeExt = { ".mp4", ".m4v", ".mov", ".wmv" };
    static readonly ConcurrentDictionary<string, Src> _srcs = new();
    static TcpListener? _http;
    /// <summary>
    /// Counter behind the ids; Interlocked keeps concurrent Add calls from producing the same id.
    /// </summary>
    static int _next;

    public static void Play(JsonElement loc, Action<string> say)
    {
        string title = UiKit.Str(loc, "title");
        string file = UiKit.Str(loc, "file");
        string path = UiKit.MediaSrc(UiKit.Str(loc, "dir"), file);
        if (path.Length == 0) { say?.Invoke("没找到文件：" + file); return; }
        // Autoplay defaults to true when the field is absent.
        bool autoplay = !loc.TryGetProperty("autoplay", out var av) || UiKit.Truthy(av);
        if (NativeExt.Contains(Path.GetExtension(path).ToLowerInvariant()))
        {
            // Native files pass an empty stop id, which Stop and Reseek ignore because it is never
            // a key in _srcs.
            VideoPlayBuiltin.ShowSrc(path, title, autoplay, 0, "", 0, true, say);
            return;
        }
        // 先开窗，后台量出片长再给源。
        var w = VideoPlayBuiltin.Prepare(title, say);
        if (w == null) return;
        var ffmpeg = RadioPlayer.FindFfmpeg();
        if (ffmpeg == null) { w.Fail("这个格式要转码才能放，但缺少播放器组件（decoder\\ffmpeg.exe）"); return; }
        // Probing runs ffmpeg and reads all of its error output, so it happens off the UI thread;
        // the result is applied back through the window's dispatcher.
        Task.Run(() =>
        {
            double dur = Duration(ffmpeg, path);
            w.Dispatcher.BeginInvoke(() =>
            {
                // If the window was cancelled while probing, no source is registered.
                if (w.Cancelled) return;
                var id = Add(path, 0);
                // dur is 0 when probing could not read a duration.
                w.SetSource(UrlOf(id), id, dur, false, autoplay, 0);
            });
        });
    }

    /// <summary>停掉这一路转码。编号不认得（native 源是空串）就什么都不做。</summary>
    public static void Stop(string stopId)
    {
        if (_srcs.TryRemove(stopId, out var s)) Kill(s);
    }

    /// <summary>从整片第 to 秒重新转一路，返回新编号；旧的停掉。编号不认得返回 null（跳不了）。</summary>
    public static string? Reseek(string stopId, double to)
    {
        // The old path is read before Stop removes the entry; with the counter at 3, Reseek("v3",
        // 90) stops v3 and returns "v4", starting at 90 s.
        if (!_srcs.TryGetValue(stopId, out var s)) return null;
        Stop(stopId);
        return Add(s.Path, to);
    }

    /// <summary>编号 → 本机服务上的地址。</summary>
    public static string UrlOf(string src) => "http://127.0.0.1:" + Port() + "/" + src;

    /// <summary>yt-dlp.exe：跟 mpv 放一起（mpv\yt-dlp.exe），再看程序目录、data\mpv。没有就空串，mpv 不开 ytdl。</summary>
    public static string FindYtDlp()
    {
        string b = AppContext.BaseDirectory;
        // Candidates are checked in order: the mpv subfolder, the program folder, then data\mpv;
        // the first that exists wins.
        var cands = new List<string> { Path.Combine(b, "mpv", "yt-dlp.exe"), Path.Combine(b, "yt-dlp.exe") };
        // If the data directory cannot be resolved, that candidate is simply skipped.
        try { cands.Add(Path.Combine(AppPaths.DataDir(), "mpv", "yt-dlp.exe")); } catch { }
        foreach (var p in cands) if (File.Exists(p)) return p;
        return "";
    }

    static string Add(string path, double from)
    {
        // The first call gives "v1" and the next "v2"; ids are never reused.
        var id = "v" + Interlocked.Increment(ref _next);
        _srcs[id] = new Src { Path = path, From = from };
        return id;
    }

    static void Kill(Src s)
    {
        lock (s)
        {
            // Kill(true) ends the whole process tree; errors are ignored because the process may
            // exit between the check and the kill.
            try { if (s.Proc != null && !s.Proc.HasExited) s.Proc.Kill(true); } catch { }
            s.Proc = null;
        }
    }

    /// <summary>片长：ffmpeg -i 在 stderr 里报 "Duration: 时:分:秒"。量不出就 0（窗口自己再看）。</summary>
    static double Duration(string ffmpeg, string path)
    {
        try
        {
            var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            foreach (var a in new[] { "-hide_banner", "-nostdin", "-i", path }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // All of stderr is read before waiting, so ffmpeg cannot block on a full pipe;
            // "Duration: 01:02:03.5" gives 1*3600 + 2*60 + 3.5 = 3723.5 s.
            var m = Regex.Match(p.StandardError.ReadToEnd(), @"Duration: (\d+):(\d+):(\d+(?:\.\d+)?)");
            // With only -i and no output, ffmpeg exits by itself; the wait is capped at 3 s.
            p.WaitForExit(3000);
            // Seconds are parsed with the invariant culture so the decimal point is read correctly
            // in any locale.
            return m.Success ? int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60 + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
        }
        catch { return 0; }
    }

    // ---------- 本机 HTTP 服务：一个请求一路 ffmpeg ----------

    static int Port()
    {
        // Locking on _srcs makes the lazy start happen once even with concurrent callers; port 0
        // lets the system pick a free port, which is read back from LocalEndpoint.
        lock (_srcs)
        {
            if (_http == null)
            {
                _http = new TcpListener(IPAddress.Loopback, 0);
                _http.Start();
                // A single accept-loop thread, which ends when AcceptTcpClient throws.
                new Thread(Accept) { IsBackground = true }.Start();
            }
            return ((IPEndPoint)_http.LocalEndpoint).Port;
        }
    }

    static void Accept()
    {
        while (true)
        {
            TcpClient c;
            try { c = _http!.AcceptTcpClient(); } catch { return; }
            // Each connection gets its own background thread, so one long stream does not block
            // other requests.
            new Thread(() => Serve(c)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient c)
    {
        Process? p = null;
        try
        {
            var ns = c.GetStream();
            var rd = new StreamReader(ns, Encoding.ASCII);
            var line = rd.ReadLine() ?? "";                       // GET /v1 HTTP/1.1
            // Header lines are read and discarded up to the blank line; Range and all other
            // headers are ignored.
            while (!string.IsNullOrEmpty(rd.ReadLine())) { }      // 头读完再答
            var parts = line.Split(' ');
            // The request target, minus its leading slash, must be a live id: "GET /v4 HTTP/1.1"
            // looks up "v4".
            if (parts.Length < 2 || !_srcs.TryGetValue(parts[1].TrimStart('/'), out var s))
            {
                ns.Write(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                return;
            }
            // Falls back to the bare name "ffmpeg" when no bundled copy is found.
            var psi = new ProcessStartInfo(RadioPlayer.FindFfmpeg() ?? "ffmpeg")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // -ss before -i starts reading the input at the stored offset; empty_moov with
            // keyframe fragments lets the MP4 be written to a pipe without seeking back.
            foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-nostdin",
                         "-ss", s.From.ToString("0.###", CultureInfo.InvariantCulture), "-i", s.Path,
                         "-c:v", "libx264", "-preset", "veryfast", "-c:a", "aac",
                         "-movflags", "frag_keyframe+empty_moov", "-f", "mp4", "pipe:1" })
                psi.ArgumentList.Add(a);
            p = Process.Start(psi)!;
            // Swapping under the source's lock means Stop and Reseek always reach the newest
            // process for this source.
            lock (s) { Kill(s); s.Proc = p; }                     // 同一个源又来要：旧的那路收掉
            var err = p.StandardError;
            // stderr is drained on a separate task so ffmpeg cannot stall on a full error pipe
            // while stdout is being copied.
            Task.Run(() => { try { err.BaseStream.CopyTo(Stream.Null); } catch { } });
            // No Content-Length is sent; the stream ends when the connection closes.
            ns.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: video/mp4\r\nConnection: close\r\n\r\n"));
            // Blocks until ffmpeg finishes or writing to the player fails.
            p.StandardOutput.BaseStream.CopyTo(ns);
        }
        catch { }
        finally
        {
            // 播放器断开了：这一路 ffmpeg 不能留着堵在管道上。
            try { if (p != null && !p.HasExited) p.Kill(true); } catch { }
            // Reached on every path, including the 404 reply.
            c.Dispose();
        }
    }
}
