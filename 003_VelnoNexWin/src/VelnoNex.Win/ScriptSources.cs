/*
 * Runs JavaScript source scripts from the server inside ClearScript V8 engines to build pages,
 * search and resolve playback URLs, then hands a URL to a player. Sync posts a srcs_list request
 * and replaces the Code and Lx maps and the optional server shell only when the version, the
 * counts or the shell version differ; it also writes each source script to the sources folder.
 * PageJson, Search and Resolve each wrap one script call in a JS expression that returns JSON or
 * an {__err} object, and pass it to Run. Run evaluates that expression on a background thread,
 * under _engLock and with a timeout, against a pooled engine for that source. An engine is built
 * by loading the shell, __SOURCE_ID, the source code and then each Lx script; the pool holds at
 * most three engines and keys them by id and by the exact code text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.ClearScript.V8;

namespace VelnoNex.Win;

/// <summary>
/// 脚本音源 —— 取页、搜索、取歌曲地址都是<b>跑一段脚本</b>。
/// 脚本从服务端拿（<c>srcs_list</c>，带应用版本号），在 V8 沙箱里跑，请求走宿主的 HttpClient（<see cref="HostRaw"/>）。
/// <br/>取曲目列表 = 脚本里的 <c>page()</c>；搜索 = <c>search()</c>；取播放链 = <c>resolve()</c>。
/// 都在脚本里，都不是硬编码。
/// <br/><c>resolve()</c> 的结果写到 <c>__resolved</c>，宿主再从那取 —— 别只看 <c>Evaluate</c> 的返回值。
/// </summary>
public static class ScriptSources
{
    /// <summary>
    /// Shared by every HostRaw request that a script makes; its 12-second limit applies to each
    /// request, while Run's timeout covers the whole script call.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// Maps a source id to its script text and backs Count and Ids; Sync fills it, and PageJson can
    /// also load an entry from disk.
    /// </summary>
    private static readonly Dictionary<string, string> Code = new();
    /// <summary>洛雪脚本 —— 每个引擎在源脚本之后装进去。</summary>
    private static readonly Dictionary<string, string> Lx = new();
    private static readonly Dictionary<string, string> Health = new();

    /// <summary>服务端给的沙箱壳；空就用本地的 script_shield.js。</summary>
    private static string ServerShell = "";
    /// <summary>服务端壳的版本。</summary>
    private static string ShellVersion = "";
    /// <summary>当前沙箱壳来自哪（纯描述）。</summary>
    public static string ShellFrom { get; private set; } = "包里那份（服务端还没给）";

    /// <summary>脚本版本号（服务端给的）；和本地不同就重下。</summary>
    public static string Version { get; private set; } = "";
    /// <summary>最近一次失败的说明（给界面用）。</summary>
    public static string LastError { get; private set; } = "";
    /// <summary>自检最后取到的播放地址。</summary>
    public static string SelfTestUrl { get; private set; } = "";

    /// <summary>
    /// Sync compares Count and LxCount with the server's array lengths to decide whether anything
    /// changed.
    /// </summary>
    public static int Count => Code.Count;
    public static int LxCount => Lx.Count;
    /// <summary>
    /// This is the live key view of Code, not a snapshot.
    /// </summary>
    public static IReadOnlyCollection<string> Ids => Code.Keys;

    /// <summary>
    /// Sync writes each source as &lt;id&gt;.js here and PageJson reads it back when the id is not
    /// in memory.
    /// </summary>
    public static string Dir => Path.Combine(AppContext.BaseDirectory, "sources");

    /// <summary>
    /// 从服务端拉脚本并与本地比对；<b>有更新才落盘</b>（整段换掉，不是逐条）。
    /// </summary>
    public static bool Sync()
    {
        // Any network, JSON or parsing exception ends in the outer catch and returns false; the
        // scripts already in memory stay in place.
        try
        {
            // 请求里带上当前游戏名
            string gname = "";
            // A failure while reading the session state still lets the sync go ahead with an empty
            // name.
            try { gname = SessionState.GameName ?? ""; } catch { }
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // 带上应用版本
            var req = new StringContent(
                $$$"""{"action":"srcs_list","params":{"full":1,"ver":"{{{AppInfo.Version}}}","name":"{{{gname}}}"}}""",
                Encoding.UTF8, "application/json");
            // Blocks on .Result, so Sync finishes on the calling thread before it returns.
            var resp = http.PostAsync($"{ApiClient.GameBase}/api/call", req).Result;
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result);
            var root = doc.RootElement;
            // A missing or non-object data field returns false before any state has changed.
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            {
                LastError = "音乐脚本没取到（网络？），过会儿再试";
                return false;
            }
            // Str yields "" for a missing or non-string version, so "" is stored as the version in
            // that case.
            var ver = Str(data, "version");
            if (!data.TryGetProperty("scripts", out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                LastError = "音乐脚本没取到（网络？），过会儿再试";
                return false;
            }

            // 洛雪脚本
            var lxArr = data.TryGetProperty("lx", out var la) && la.ValueKind == JsonValueKind.Array ? la.GetArrayLength() : 0;

            // 服务端可能附带沙箱壳（shell.code / shell.version）
            string shellCode = "", shellVer = "";
            // A malformed shell field leaves both values empty and is treated as "no shell sent".
            try
            {
                if (data.TryGetProperty("shell", out var sh) && sh.ValueKind == JsonValueKind.Object)
                {
                    shellCode = Str(sh, "code");
                    shellVer = Str(sh, "version");
                }
            }
            catch { }

            var count = arr.GetArrayLength();
            // Nothing has changed only when all of these hold. Example: the server sends version
            // "5" with 4 scripts and 1 lx entry and no shell, while Version is "5", Count is 4 and
            // LxCount is 1; the result is true and nothing is replaced.
            var same = ver == Version && Count == count && LxCount == lxArr && (shellCode.Length == 0 || shellVer == ShellVersion);
            // The maps are parsed before the same check, but they are discarded if nothing
            // changed.
            var codes = new Dictionary<string, string>();
            foreach (var it in arr.EnumerateArray())
            {
                var id = Str(it, "id");
                var code = Str(it, "code");
                // Entries with an empty id or empty code are dropped; for a duplicate id the later
                // entry wins.
                if (id.Length > 0 && code.Length > 0) codes[id] = code;
            }
            var lx = new Dictionary<string, string>();
            if (lxArr > 0)
                foreach (var it in la.EnumerateArray())
                {
                    var id = Str(it, "id");
                    var code = Str(it, "code");
                    if (id.Length > 0 && code.Length > 0) lx[id] = code;
                }
            // An unchanged list also returns false and leaves LastError as it was, so a false
            // result does not by itself mean a failure.
            if (same) return false;
            // Both maps are replaced as a whole. A pooled engine whose source text now differs is
            // rebuilt by EngineFor on its next use.
            Code.Clear();
            foreach (var kv in codes) Code[kv.Key] = kv.Value;
            Lx.Clear();
            foreach (var kv in lx) Lx[kv.Key] = kv.Value;
            Version = ver;
            // ServerShell is only overwritten when the server sends shell code.
            if (shellCode.Length > 0)
            {
                ServerShell = shellCode;
                ShellVersion = shellVer;
                ShellFrom = $"服务端（版本 {shellVer}，{shellCode.Length} 字符）";
            }
            else
                ShellFrom = "包里那份（服务端这次没给）";
            try { Logs.W("src", $"脚本壳：{ShellFrom}"); } catch { }
            // 落盘（id 会进文件名）
            try
            {
                // Only source scripts go to disk; Lx scripts and the shell stay in memory. A
                // failed write is ignored and the in-memory update still counts.
                Directory.CreateDirectory(Dir);
                foreach (var kv in codes)
                    File.WriteAllText(Path.Combine(Dir, kv.Key + ".js"), kv.Value, Encoding.UTF8);
            }
            catch { }
            // A successful apply clears any earlier error.
            LastError = "";
            return true;
        }
        catch (Exception ex)
        {
            // 把异常留下来 —— 光说"没取到"没法查
            try { Logs.W("src", $"脚本同步异常：{ex.Message}"); } catch { }
            LastError = "音乐脚本没取到（网络？），过会儿再试";
            return false;
        }
    }

    /// <summary>把这次调用的结果上报服务端（出错不管）。</summary>
    public static void Report(string id, bool ok, int ms, string err = "")
    {
        try
        {
            // Sends ok as 1 or 0. Any exception is swallowed, so reporting never changes what
            // Search or Resolve return.
            ApiClient.Call("srcs_report", new { id, ok = ok ? 1 : 0, ms, err }, 8, true);
        }
        catch { }
    }

    /// <summary>
    /// 沙箱自检 —— V8 引擎能不能起，各源脚本的取页/搜索/取链跑不跑得通（90 秒兜底）。
    /// </summary>
    public static string SelfTest()
    {
        try
        {
            // Wait does not cancel SelfTestCore, so after a timeout the core keeps running in the
            // background.
            var job = Task.Run(SelfTestCore);
            return job.Wait(TimeSpan.FromSeconds(90)) ? job.Result : "自检超时（90 秒）";
        }
        catch (Exception ex)
        {
            return "自检失败：" + ex.GetType().Name + "：" + ex.Message;
        }
    }

    private static string SelfTestCore()
    {
        var sb = new StringBuilder();
        // This must run before the first V8 engine is created, so the native directory is already
        // on the DLL search path.
        EnsureNativeDir();
        try
        {
            // This first engine only proves that V8 starts and that the shell executes; if either
            // fails, the report stops here.
            using var eng = new V8ScriptEngine(V8ScriptEngineFlags.EnableTaskPromiseConversion);
            eng.AddHostObject("__host", new HostRaw());
            // Log messages from JS go into the report, indented and tagged [js].
            eng.AddHostObject("__cb", new Callbacks { Log = m => sb.AppendLine("  [js] " + m) });
            eng.Execute(Shield());
            sb.AppendLine($"V8 引擎：就绪（1+1={eng.Evaluate("1+1")}）");
        }
        catch (Exception ex)
        {
            sb.AppendLine("V8 引擎：起不来 —— " + ex.GetType().Name + "：" + ex.Message);
            return sb.ToString();
        }

        // The return value is ignored because false also means "unchanged"; real failures show up
        // through LastError on the next line.
        Sync();
        sb.AppendLine("脚本：版本 " + (Version.Length > 0 ? Version : "无") + $" · {Count} 个 " + string.Join(",", Ids));
        if (LastError.Length > 0) sb.AppendLine("拉脚本报错：" + LastError);
        // Iterates a copied list of ids rather than the live key view.
        foreach (var id in new List<string>(Ids))
        {
            try
            {
                // Each source gets a fresh engine outside the pool, set up like EngineFor but
                // without the Lx scripts, and it logs into the report.
                using var eng = new V8ScriptEngine(V8ScriptEngineFlags.EnableTaskPromiseConversion);
                eng.AddHostObject("__host", new HostRaw());
                eng.AddHostObject("__cb", new Callbacks { Log = m => sb.AppendLine("  [js] " + m) });
                eng.Execute(Shield());
                eng.Execute("var __SOURCE_ID = " + JsStr(id) + ";");
                eng.Execute(Code[id]);
                // Summarises page({}) as its title, its row count and the text of the first row; a
                // JS error comes back as an "ERR …" string instead of being thrown.
                var page = (string?)eng.Evaluate(
                    "(function(){ try { var p = page({}); return JSON.stringify({title:p.title, n:(p.rows||[]).length, first:(p.rows&&p.rows[0])?p.rows[0].text:''}); } catch(e) { return 'ERR ' + e; } })()");
                sb.AppendLine($"脚本 {id} 第一层：{page}");
                // Searches a fixed keyword on page 1, keeps the first hit, and the report
                // truncates the JSON to 180 characters.
                var sr = (string?)eng.Evaluate(
                    "(function(){ try { return JSON.stringify(search('茶花开了', 1).slice(0,1)); } catch(e) { return 'ERR ' + e; } })()");
                sb.AppendLine($"脚本 {id} 搜索：{(sr != null && sr.Length > 180 ? sr[..180] + "…" : sr)}");
                // Resolves the first hit with an empty quality and prefixes the URL with its
                // bitrate$ or format$ marker. exec returns the match plus its capture group, so a
                // URL containing bitrate$320 gives "bitrate$320&bitrate$320 | http…".
                var rs = (string?)eng.Evaluate(
                    "(function(){ try { var s = search('茶花开了',1); if(!s||!s.length) return 'ERR 没搜到'; var r = resolve(s[0], ''); var u = String((r&&r.url)||''); if(!u) return 'ERR 没地址'; var mk = (/(bitrate\\$\\d+|format\\$[a-z0-9]+)/g.exec(u)||[]).join('&'); return mk + ' | ' + u; } catch(e) { return 'ERR ' + e; } })()");
                sb.AppendLine($"脚本 {id} 取链：{(rs != null && rs.Length > 200 ? rs[..200] + "…" : rs)}");
                if (!string.IsNullOrEmpty(rs))
                {
                    // Takes everything from the first "http" onward, which is the URL after " | ".
                    var h = rs.IndexOf("http", StringComparison.Ordinal);
                    if (h >= 0) SelfTestUrl = rs[h..].Trim();
                }
            }
            catch (Exception ex) { sb.AppendLine($"脚本 {id} 失败 —— {ex.GetType().Name}：{ex.Message}"); }
        }

        // 页面路径也试一遍：清空已装的脚本，重新同步后取页
        try
        {
            // Clearing Code and Version makes Sync's comparison fail in the normal case, so the
            // list is applied again before the page call.
            Code.Clear(); Version = "";
            Sync();
            // This goes through the pooled Run and EngineFor path for a fixed source id, unlike
            // the per-source checks above.
            var pg = PageJson("kuwo", "{}");
            sb.AppendLine("页面路径(清空清单后取页)：" + (pg == null ? "失败 —— " + LastError : pg.Length > 150 ? pg[..150] + "…" : pg));
        }
        catch (Exception ex) { sb.AppendLine("页面路径：异常 —— " + ex); }
        return sb.ToString();
    }

    // ---------------------------------------------------------------------
    // 运行

    /// <summary>跑源脚本的 <c>page()</c>，返回它的 JSON；内存里没有就读落盘的那份。</summary>
    public static string? PageJson(string id, string paramsJson)
    {
        // The disk fallback lets a page load before any Sync has succeeded. Only PageJson does
        // this; Search and Resolve just give up when the id is missing.
        if (!Code.TryGetValue(id, out var code))
        {
            try
            {
                var file = Path.Combine(Dir, id + ".js");
                if (File.Exists(file)) Code[id] = File.ReadAllText(file);
            }
            catch { }
            if (!Code.TryGetValue(id, out code))
            {
                LastError = "这个音源暂时用不了，过会儿再试";
                return null;
            }
        }
        // paramsJson is inserted unquoted as a JS object literal, and an empty string becomes {}.
        var js = "(function(){ try { return JSON.stringify(page(" + (paramsJson.Length > 0 ? paramsJson : "{}") + ")); } catch(e) { return JSON.stringify({__err: String(e)}); } })()";
        // Allows 20 seconds, which includes any time spent waiting for the engine lock.
        var res = Run(id, code, js, 20000, out var err);
        if (res == null)
        {
            LastError = err;
            return null;
        }
        try
        {
            // A result that is valid JSON but not an object makes TryGetProperty throw; that lands
            // in the catch, so page() must return an object.
            using var doc = JsonDocument.Parse(res);
            if (doc.RootElement.TryGetProperty("__err", out var e))
            {
                LastError = e.ToString();
                return null;
            }
        }
        catch (Exception)
        {
            LastError = "这一条读不出来，换一条试试";
            return null;
        }
        return res;
    }

    /// <summary>跑源脚本的 <c>search()</c>；结果上报服务端。</summary>
    public static List<Song> Search(string id, string keyword, int page = 1)
    {
        var list = new List<Song>();
        // With no script in memory the result is an empty list, and nothing is reported.
        if (!Code.TryGetValue(id, out var code)) return list;
        // The tick difference is in milliseconds and stays correct across an int wrap, because the
        // subtraction is unchecked.
        var t0 = Environment.TickCount;
        // The keyword goes through JsStr, so quotes and newlines become a valid JS string literal.
        var js = "(function(){ try { return JSON.stringify(search(" + JsStr(keyword) + ", " + page.ToString() + ")); } catch(e) { return JSON.stringify({__err: String(e)}); } })()";
        var res = Run(id, code, js, 12000, out var err);
        // The measured time includes thread start, waiting for the lock and building an engine
        // when the pool has no match.
        var ms = Environment.TickCount - t0;
        if (res == null)
        {
            Report(id, false, ms, err);
            LastError = err;
            return list;
        }
        try
        {
            using var doc = JsonDocument.Parse(res);
            var root = doc.RootElement;
            // The object check comes first because a successful result is an array, and
            // TryGetProperty throws on arrays.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("__err", out var e))
            {
                Report(id, false, ms, e.ToString());
                LastError = e.ToString();
                return list;
            }
            // A non-array result throws here and is reported as a failure. This includes the empty
            // string Run returns when search() yields undefined.
            foreach (var r in root.EnumerateArray())
                list.Add(new Song
                {
                    Id = Str(r, "id"),
                    Title = Str(r, "title"),
                    Artist = Str(r, "artist"),
                    Album = Str(r, "album"),
                    Duration = Str(r, "duration"),
                    Raw = r.GetRawText()
                });
            // Zero hits still count as a success.
            Report(id, true, ms, "");
        }
        catch (Exception ex)
        {
            Report(id, false, ms, ex.Message);
            LastError = "这一条读不出来，换一条试试";
        }
        return list;
    }

    /// <summary>跑源脚本的 <c>resolve()</c>，从 <c>__resolved.url</c> 取播放地址（脚本返回 Promise 也等）。</summary>
    public static string? Resolve(string id, Song song, string quality = "320k")
    {
        if (!Code.TryGetValue(id, out var code)) return null;
        var t0 = Environment.TickCount;
        // Clears __resolved, passes Raw as an object literal and quality as a string, and then
        // reads the URL from __resolved (set by the shell's ok()) rather than from resolve()'s
        // return value. When resolve() returns a promise, the then-chain yields the JSON, and
        // EnableTaskPromiseConversion turns it into a Task for Run.
        var js = "(function(){ __resolved = null; try { var _r = resolve(" + (song.Raw.Length > 0 ? song.Raw : "{}") + ", " + JsStr(quality) + "); var _done = function(){ return JSON.stringify({__url: __resolved && __resolved.url ? __resolved.url : ''}); }; return (_r && typeof _r.then === 'function') ? _r.then(_done, function(e){ return JSON.stringify({__err: String(e)}); }) : _done(); } catch(e) { return JSON.stringify({__err: String(e)}); } })()";
        var res = Run(id, code, js, 15000, out var err);
        var ms = Environment.TickCount - t0;
        if (res == null)
        {
            Report(id, false, ms, err);
            LastError = err;
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(res);
            if (doc.RootElement.TryGetProperty("__err", out var e))
            {
                Report(id, false, ms, e.ToString());
                LastError = e.ToString();
                return null;
            }
            var url = Str(doc.RootElement, "__url");
            // A run that finishes without __resolved.url is reported as "no url".
            if (url.Length == 0)
            {
                Report(id, false, ms, "no url");
                LastError = "这一条拿不到播放地址，换一条试试";
                return null;
            }
            Report(id, true, ms, "");
            return url;
        }
        catch (Exception ex)
        {
            Report(id, false, ms, ex.Message);
            LastError = "这一条读不出来，换一条试试";
            return null;
        }
    }

    /// <summary>
    /// The overloads default the expected duration to 0 and the cache key to "".
    /// </summary>
    public static bool Play(string url, string title) => Play(url, title, 0, "");

    public static bool Play(string url, string title, int expectSec) => Play(url, title, expectSec, "");

    /// <summary>先交给音乐播放器；不行就退到电台播放器。</summary>
    public static bool Play(string url, string title, int expectSec, string cacheKey)
    {
        try
        {
            // A false result or an exception from the music player falls through to the radio
            // player.
            if (MusicPlayer.Play(url, title, expectSec, false, -1.0, cacheKey)) return true;
        }
        catch { }
        try
        {
            // Reaching this call counts as success; only an exception from RadioPlayer makes Play
            // return false.
            RadioPlayer.Play(0, title, url, "", 0.0);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Set before the attempt, so a failed attempt is not tried again.
    /// </summary>
    private static bool _dllDirDone;

    /// <summary>
    /// Adds the directory to the process's DLL search path; the return value is not checked.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetDllDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string lpPathName);

    /// <summary>有 native 目录就把它设成 DLL 搜索目录（只做一次）。</summary>
    private static void EnsureNativeDir()
    {
        if (_dllDirDone) return;
        _dllDirDone = true;
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "native");
            if (Directory.Exists(dir)) SetDllDirectory(dir);
        }
        catch { }
    }

    /// <summary>
    /// Returns the script's string result, "" for a non-string result, or null with err set. box[0]
    /// holds the result and box[1] the error text, and both are shared with the worker thread
    /// through the closure.
    /// </summary>
    private static string Run(string id, string code, string callJs, int timeoutMs, out string err)
    {
        err = "";
        EnsureNativeDir();
        // 脚本函数不一定返回 Promise（有的只 return ok(...)）—— 专用线程里跑，超时就放弃
        var box = new[] { "", "" };
        using var done = new System.Threading.ManualResetEventSlim(false);
        // Captured so that the waiting caller can interrupt the engine on a timeout; it is still
        // null if the worker has not reached EngineFor yet.
        V8ScriptEngine? engine = null;
        // A dedicated thread lets a script that never returns be abandoned. The lock serialises
        // every run across all sources, so time spent waiting for it counts against this call's
        // timeout.
        var th = new System.Threading.Thread(() =>
        {
            try
            {
                lock (_engLock)
                {
                engine = EngineFor(id, code);
                var r = engine.Evaluate(callJs);
                // The inner wait starts later than the caller's wait but has the same budget, so a
                // slow promise is normally caught by the caller's timeout first.
                if (r is Task task)
                {
                    if (!task.Wait(timeoutMs)) { box[1] = $"脚本跑太久（等 Promise 超过 {timeoutMs / 1000} 秒）"; }
                    else
                    {
                        // Result is read by reflection because the converted task's generic type
                        // is not known here; a faulted task throws, and that throw is caught.
                        try { var prop = task.GetType().GetProperty("Result"); r = prop != null ? prop.GetValue(task) : null; }
                        catch (Exception ex) { box[1] = "脚本 Promise 出错：" + ex.Message; r = null; }
                    }
                }
                // A result is only stored when no promise error was recorded; a non-string result
                // becomes "".
                if (string.IsNullOrEmpty(box[1])) box[0] = r as string ?? "";
                }
            }
            catch (Exception ex)
            {
                // Setup errors and evaluation errors both end here, and the engine is dropped so
                // the next call rebuilds it.
                box[1] = ex.GetType().Name + "：" + ex.Message;
                try { lock (_engLock) DropEngine(id); } catch { }  // 出错的引擎别再用（同源必缓存，每次搜索就是一轮执行错）
                try { Logs.W("src", $"跑脚本出错（{id}）：{box[1]}"); } catch { }
            }
            finally { done.Set(); }
        }) { IsBackground = true };
        th.Start();
        // On a timeout, DropEngine's lock waits until the worker has left its locked block.
        if (!done.Wait(timeoutMs))
        {
            // 超时：打断脚本，引擎作废
            try { engine?.Interrupt(); } catch { }
            try { lock (_engLock) DropEngine(id); } catch { }
            err = "这一条取得太慢了，换一条试试";
            return null;
        }
        if (!string.IsNullOrEmpty(box[1]))
        {
            // ClearScript 的报错只留 "Error: " 之后那段
            var msg = box[1];
            // Keeps only the text after the first "Error: ". Example:
            // "ScriptEngineException：Error: no result" becomes "no result".
            var ei = msg.IndexOf("Error: ", StringComparison.Ordinal);
            if (ei >= 0) msg = msg[(ei + 7)..];
            msg = msg.Trim();
            // An error that is empty after trimming gets a generic message.
            err = msg.Length > 0 ? msg : "这条取不到，换一条试试";
            return null;
        }
        return box[0] ?? "";
    }

    // ---------------------------------------------------------------------
    // 引擎池：按源一个常驻 V8，跨调用复用。记录源代码，源变了就换新引擎。
    // 池子封顶 3，满了先剔掉别的源的引擎。

    private static readonly object _engLock = new();
    /// <summary>
    /// Holds one engine per source id. _engCode keeps the exact script text each engine was built
    /// from, and both maps are only touched under _engLock.
    /// </summary>
    private static readonly Dictionary<string, V8ScriptEngine> _engines = new();
    private static readonly Dictionary<string, string> _engCode = new();
    /// <summary>
    /// At most three pooled engines are kept; a fourth source evicts another source's engine.
    /// </summary>
    private const int MAX_ENGINES = 3;

    /// <summary>找到（或临时建）这个源的引擎。调用方已持锁。</summary>
    private static V8ScriptEngine EngineFor(string id, string code)
    {
        // SRC_NO_REUSE=1：不进池，每次现建
        if (Environment.GetEnvironmentVariable("SRC_NO_REUSE") == "1")
        {
            // With SRC_NO_REUSE set to 1, a fresh engine is built on every call and never recorded
            // in the pool.
            var tmp = new V8ScriptEngine(V8ScriptEngineFlags.EnableTaskPromiseConversion);
            AttachHost(tmp, id); tmp.Execute(Shield());
            tmp.Execute("var __SOURCE_ID = " + JsStr(id) + ";");
            tmp.Execute(code);
            LoadLx(tmp);
            return tmp;
        }
        // An engine is reused only when the code text is identical, so changed code after a Sync
        // forces a rebuild.
        if (_engines.TryGetValue(id, out var existing) && _engCode.TryGetValue(id, out var last) && last == code)
            return existing;
        // The stale engine for this id is removed first so that it does not count toward the cap.
        DropEngine(id);
        // 池满了先腾一个格子（淘汰不是当前这个源的第一个）
        while (_engines.Count >= MAX_ENGINES)
        {
            // Evicts the first key the dictionary enumerates that is not this id. Example: with a,
            // b and c pooled and d requested, one of them is dropped, leaving two before d is
            // added.
            string evict = "";
            foreach (var k in _engines.Keys) { if (k != id) { evict = k; break; } }
            // This break only triggers if the sole pooled key is this id, which was already
            // dropped above.
            if (evict.Length == 0) break;
            DropEngine(evict);
        }
        var eng = new V8ScriptEngine(V8ScriptEngineFlags.EnableTaskPromiseConversion);
        // Host objects are attached before the shell runs, then __SOURCE_ID is set before the
        // source code and the Lx scripts come last. The engine enters the pool only after every
        // step has succeeded.
        AttachHost(eng, id);
        eng.Execute(Shield());
        eng.Execute("var __SOURCE_ID = " + JsStr(id) + ";");
        eng.Execute(code);
        LoadLx(eng);
        _engines[id] = eng; _engCode[id] = code;
        return eng;
    }

    /// <summary>把洛雪脚本逐个装进引擎；装不进的记日志跳过。</summary>
    private static void LoadLx(V8ScriptEngine e)
    {
        // Each Lx script runs on its own; a failure is logged and skipped so that the source and
        // the other Lx scripts still load.
        if (Lx.Count == 0) return;
        foreach (var kv in Lx)
        {
            try { e.Execute(kv.Value); }
            catch (Exception ex) { try { Logs.W("src:lx", $"洛雪脚本 {kv.Key} 装不进去：{ex.Message}"); } catch { } }
        }
    }

    private static void AttachHost(V8ScriptEngine e, string id)
    {
        e.AddHostObject("__host", new HostRaw());
        // Each engine gets its own HostRaw, and its JS log lines go to the log under "src:" plus
        // the source id.
        e.AddHostObject("__cb", new Callbacks { Log = m => { try { Logs.W("src:" + id, m); } catch { } } });
    }

    /// <summary>
    /// Does nothing for an unknown id; otherwise it disposes the engine and removes the id from
    /// both maps.
    /// </summary>
    private static void DropEngine(string id)
    {
        if (_engines.TryGetValue(id, out var e))
        {
            try { e.Dispose(); } catch { }
            _engines.Remove(id);
            _engCode.Remove(id);
        }
    }

    /// <summary>
    /// 沙箱壳：服务端给的壳（没有就用本地 script_shield.js）再接上本地 browser_shim.js；
    /// 都没有就用最小兜底。
    /// </summary>
    private static string Shield()
    {
        // Both files are read from disk on every engine build. The priority is server shell, then
        // the local script_shield.js, each followed by browser_shim.js.
        try
        {
            var shimPath = Path.Combine(AppContext.BaseDirectory, "browser_shim.js");
            var shim = "";
            try { if (File.Exists(shimPath)) shim = File.ReadAllText(shimPath); } catch { }
            if (ServerShell.Length > 0) return ServerShell + "\n" + shim;
            var local = Path.Combine(AppContext.BaseDirectory, "script_shield.js");
            if (File.Exists(local)) return File.ReadAllText(local) + "\n" + shim;
        }
        catch { }
        // The last-resort shell has no shim. Its ok() sets __resolved, which Resolve reads;
        // http.get always returns status 0 with an empty body, and md5 returns "".
        return "var log=function(){};function ok(o){__resolved=o||{};return __resolved;}function fail(m){throw new Error(String(m||'失败'));}var http={get:function(){return {status:0,body:''};}};var crypto={md5:function(){return '';}};";
    }

    /// <summary>
    /// JSON-encodes the value into a quoted JS string literal. Example: a"b becomes "a\"b", and
    /// null becomes "".
    /// </summary>
    private static string JsStr(string? s) => JsonSerializer.Serialize(s ?? "");

    /// <summary>
    /// Returns "" for a non-object element, a missing key or a non-string value. Example:
    /// {"duration":215} gives "".
    /// </summary>
    private static string Str(JsonElement e, string k)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.String)
            return "";
        return v.GetString() ?? "";
    }

    /// <summary>搜索结果里的一首歌；<see cref="Raw"/> 是脚本给的原始 JSON，取链时原样传回。</summary>
    public sealed class Song
    {
        public string Id = "";
        public string Title = "";
        public string Artist = "";
        public string Album = "";
        public string Duration = "";
        /// <summary>
        /// Keeps the whole JSON object from search(), so resolve() gets fields that Song does not
        /// model.
        /// </summary>
        public string Raw = "";

        /// <summary>
        /// Example: Title "Song", Artist "Band" and Duration "03:35" give "Song · Band · 03:35"; an
        /// empty artist or duration drops its separator.
        /// </summary>
        public override string ToString() =>
            (Title + (Artist.Length > 0 ? " · " + Artist : "") + (Duration.Length > 0 ? " · " + Duration : "")).Trim();
    }

    /// <summary>给脚本用的宿主对象（__host）：HTTP 请求与摘要算法。</summary>
    public sealed class HostRaw
    {
        /// <summary>
        /// Returns JSON text, not an object, so the script must parse it. It contains the status,
        /// the body and the response headers, with repeated values joined by commas; content
        /// headers are not included. On an exception it returns status 0, an empty body and an
        /// error message.
        /// </summary>
        public string Get(string url, string headersJson)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                ApplyHeaders(req, headersJson);
                using var resp = Http.Send(req, HttpCompletionOption.ResponseContentRead);
                var body = new StreamReader(resp.Content.ReadAsStream()).ReadToEnd();
                return JsonSerializer.Serialize(new
                {
                    status = (int)resp.StatusCode,
                    body,
                    headers = resp.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value))
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { status = 0, body = "", error = ex.Message });
            }
        }

        /// <summary>
        /// The body is always sent as application/json, and the returned headers are an empty
        /// object.
        /// </summary>
        public string Post(string url, string body, string headersJson)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(body ?? "", Encoding.UTF8, "application/json")
                };
                ApplyHeaders(req, headersJson);
                using var resp = Http.Send(req, HttpCompletionOption.ResponseContentRead);
                var text = new StreamReader(resp.Content.ReadAsStream()).ReadToEnd();
                return JsonSerializer.Serialize(new { status = (int)resp.StatusCode, body = text, headers = new { } });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { status = 0, body = "", error = ex.Message });
            }
        }

        /// <summary>
        /// Supports md5, sha1 and hmacsha256 (case-insensitive) and returns lowercase hex; key is
        /// only used for HMAC. Any other kind, or any exception, returns "".
        /// </summary>
        public string Crypto(string kind, string s, string key)
        {
            try
            {
                var data = Encoding.UTF8.GetBytes(s ?? "");
                if (string.Equals(kind, "md5", StringComparison.OrdinalIgnoreCase))
                    return Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
                if (string.Equals(kind, "sha1", StringComparison.OrdinalIgnoreCase))
                    return Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();
                if (string.Equals(kind, "hmacsha256", StringComparison.OrdinalIgnoreCase))
                    return Convert.ToHexString(new HMACSHA256(Encoding.UTF8.GetBytes(key ?? "")).ComputeHash(data)).ToLowerInvariant();
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Expects a JSON object of header names and values; numbers are passed as their JSON text.
        /// Content headers such as Content-Type are not accepted on request headers and are
        /// silently skipped.
        /// </summary>
        private static void ApplyHeaders(HttpRequestMessage req, string headersJson)
        {
            if (string.IsNullOrWhiteSpace(headersJson)) return;
            try
            {
                using var doc = JsonDocument.Parse(headersJson);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
                foreach (var p in doc.RootElement.EnumerateObject())
                    req.Headers.TryAddWithoutValidation(p.Name, p.Value.ToString());
            }
            catch { }
        }
    }

    /// <summary>给脚本用的回调（__cb）。</summary>
    public sealed class Callbacks
    {
        /// <summary>
        /// Set per engine, either to append to the self-test report or to write to the log under
        /// the source id.
        /// </summary>
        public Action<string>? Log;
    }
}
