/*
 * Keeps a per-session text log and crash files under the app data folder and posts them to the
 * game server. Init moves a non-empty current.log to prev.log and writes a start line. It then
 * runs FlushPending on a background task, which retries every crash_*.txt file and sends the tail
 * of prev.log as a session report. W appends tagged lines, and Err writes a crash entry to
 * current.log and to its own file before uploading. File writes share one lock, and logged text
 * passes through Scrub first.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelnoNex.Win
{
    public static class Logs
    {
        const int MAX_BYTES = 512 * 1024;
        const int TAIL_BYTES = 8 * 1024;
        const int CAP = 20000;
        static string _dir;
        static string _user = "";
        static readonly object Lock = new();

        /// <summary>
        /// Resolved on first use; if the logs folder cannot be created, the data folder itself is
        /// used.
        /// </summary>
        public static string Dir => _dir ?? (_dir = EnsureDir());
        static string EnsureDir()
        {
            try {
                var d = Path.Combine(AppPaths.DataDir(), "logs");
                Directory.CreateDirectory(d);
                return d;
            } catch { return AppPaths.DataDir(); }
        }

        public static void Init()
        {
            try {
                var dir = EnsureDir();
                var cur = Path.Combine(dir, "current.log");
                var prev = Path.Combine(dir, "prev.log");
                if (File.Exists(cur) && new FileInfo(cur).Length > 0) {
                    try { if (File.Exists(prev)) File.Delete(prev); } catch { }
                    try { File.Move(cur, prev, true); } catch { }
                }
                // A prev.log over MAX_BYTES (512 KB) is deleted, so no session report is sent for
                // it.
                try { if (File.Exists(prev) && new FileInfo(prev).Length > MAX_BYTES) File.Delete(prev); } catch { }
                W("app", "启动 v" + AppInfo.Version + " | " + Environment.OSVersion.VersionString + " | " + Environment.MachineName);
                Task.Run(FlushPending);
            } catch { }
        }

        public static void SetUserName(string name) { _user = name ?? ""; }

        static string _lastLine = "";
        static DateTime _lastAt = DateTime.MinValue;

        public static void W(string tag, string msg)
        {
            string line = DateTime.Now.ToString("MM-dd HH:mm:ss.fff") + " [" + tag + "] " + Scrub(msg) + "\r\n";
            // The comparison covers the whole line, millisecond timestamp included, so a repeat is
            // dropped only when stamp and text both match within two seconds.
            if (line == _lastLine && (DateTime.Now - _lastAt).TotalSeconds < 2) return;
            _lastLine = line;
            _lastAt = DateTime.Now;
            lock (Lock) { try { File.AppendAllText(Path.Combine(Dir, "current.log"), line); } catch { } }
        }

        // v1.3.0.21：同时记本地崩溃文件 + 立即上报 +（可选）阻塞上报。
        // blocking=true 时在当前线程同步上报，避免进程被系统摧毁后请求还没发出去；
        // 适合 AppDomain.CurrentDomain.UnhandledException 之类的不可恢复路径调用。
        public static void Err(string kind, object ex, bool blocking = false)
        {
            string text = DateTime.Now.ToString("MM-dd HH:mm:ss.fff") + " [" + kind + "] v" + AppInfo.Version + " | " + Environment.OSVersion.VersionString + " | " + Environment.MachineName + "\r\n" + Scrub(ex?.ToString() ?? "");
            lock (Lock) {
                try { File.AppendAllText(Path.Combine(Dir, "current.log"), text + "\r\n"); } catch { }
                // Ticks give each crash file a distinct name; the file stays until FlushPending
                // uploads it on a later start.
                try { File.AppendAllText(Path.Combine(Dir, "crash_" + DateTime.Now.Ticks + ".txt"), text); } catch { }
            }
            try {
                // Blocking mode sends on the calling thread with an 8 s timeout, so the report can
                // go out before the process ends; otherwise a pool thread sends it with 12 s.
                if (blocking)
                    Upload("crash", text, 8000, deleteCrashOnOk: true);
                else
                    _ = Task.Run(() => Upload("crash", text, 12000, deleteCrashOnOk: true));
            } catch { }
        }

        public static void FlushPending()
        {
            try {
                string dir = Dir;
                foreach (string f in Directory.GetFiles(dir, "crash_*.txt")) {
                    try {
                        string t = File.ReadAllText(f);
                        if (t.Trim().Length == 0) continue;
                        // A crash file is deleted only after the server confirms storage, so
                        // failed uploads are retried on the next flush.
                        if (Upload("crash", t, 12000, deleteCrashOnOk: false)) File.Delete(f);
                    } catch { }
                }
                string prev = Path.Combine(dir, "prev.log");
                if (File.Exists(prev) && new FileInfo(prev).Length > 0) {
                    string s = TailOf(prev, TAIL_BYTES);
                    if (!string.IsNullOrWhiteSpace(s)) Upload("session", s, 15000, deleteCrashOnOk: false);
                }
            } catch { }
        }

        public static void ReportNow(string tag)
        {
            try {
                string cur = Path.Combine(Dir, "current.log");
                string body = TailOf(cur, TAIL_BYTES);
                if (body.Trim().Length == 0) return;
                Upload("manual", "【" + tag + "】\n" + body, 12000, deleteCrashOnOk: false);
            } catch { }
        }

        static string TailOf(string path, int n)
        {
            try {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long len = fs.Length;
                // With n of 8192 and a 20,000-byte file, start is 11,808 and the last 8,192 bytes
                // are read; a shorter file is read whole, while FileShare.ReadWrite allows reading
                // during appends.
                long start = len > n ? len - n : 0;
                fs.Seek(start, SeekOrigin.Begin);
                var b = new byte[len - start];
                int read = fs.Read(b, 0, b.Length);
                return System.Text.Encoding.UTF8.GetString(b, 0, read);
            } catch { return ""; }
        }

        static string Scrub(string s)
        {
            try {
                // Masks the value after keys such as password or token followed by = or :, e.g.
                // token=abc123 becomes token=***; single-character values are left unmasked.
                return Regex.Replace(s ?? "", "(?i)(password|passwd|pwd|token|authorization)([\"']?\\s*[=:]\\s*[\"']?)([^\\s\"',}]{2,})", "$1$2***");
            } catch { return s ?? ""; }
        }

        static bool Upload(string kind, string text, int timeoutMs, bool deleteCrashOnOk)
        {
            try {
                // Only the last CAP characters are sent: a 25,000-character text loses its first
                // 5,000.
                string body = text.Length > CAP ? text.Substring(text.Length - CAP) : text;
                string json = System.Text.Json.JsonSerializer.Serialize(new { action = "client_log", data = new { username = _user, kind, text = body, version = AppInfo.Version, os = Environment.OSVersion.VersionString, machine = Environment.MachineName } });
                using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
                var req = new HttpRequestMessage(HttpMethod.Post, ApiClient.GameBase + "/api/call");
                // v1.3.0.21：补上 User-Agent，让后端可以按客户端区分。
                req.Headers.TryAddWithoutValidation("User-Agent", "SurfCenterWindows/1.0");
                req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                // Send blocks until a response or the timeout; success means the reply contains a
                // stored value of 1 in either spacing.
                string res = http.Send(req).Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return res.Contains("\"stored\": 1") || res.Contains("\"stored\":1");
            } catch { return false; }
        }
    }
}
