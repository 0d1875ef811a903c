/*
 * Finds the ZDSR speech DLL and the NVDA controller client at run time, binds their exports to
 * delegates, and speaks through whichever one works, preferring ZDSR. Load searches once, and
 * EnsureChannel registers a ZDSR channel once, trying mode 1, then mode 0, then NVDA. Speak and
 * IsSpeaking both go through these steps. _why keeps a readable reason for the latest outcome,
 * which SelfTest reports.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace VelnoNex.Win;

/// 最小读屏语音输出通道：动态加载争渡，优先独立读屏通道，失败退读屏通道，再退直连 NVDA；
/// 提供读屏状态查询用于语音让位。
public static class ScreenReader
{
    /// <summary>
    /// Set before the work runs, so Load and EnsureChannel each act once and a failure is never
    /// retried.
    /// </summary>
    private static bool _loaded, _chanReady;
    private static InitTtsFn? _zdsrInit;
    private static SpeakFn? _zdsrSpeak;
    private static IntFn? _zdsrState;
    private static NvdaSpeakFn? _nvdaSpeak;
    private static string _chan = "", _why = "还没试过";

    // 旧的读屏语音默认关闭，只有把该环境变量设为 1 时才启用。
    private static readonly bool _legacySpeechEnabled =
        string.Equals(Environment.GetEnvironmentVariable("SURF_LEGACY_SCREEN_READER_SPEECH"), "1", StringComparison.OrdinalIgnoreCase);

    /// 实际使用的通道，供界面显示。
    public static string Channel => _chan.Length > 0 ? _chan : "(未注册通道)";
    public static string Why => _why;
    public static bool LegacySpeechEnabled => _legacySpeechEnabled;
    /// <summary>
    /// Reflects bound functions rather than a registered channel; EnsureChannel clears _zdsrSpeak
    /// when registration fails.
    /// </summary>
    public static bool Ready => _zdsrSpeak is not null || _nvdaSpeak is not null;

    /// <summary>
    /// Native signatures are Cdecl with UTF-16 strings and one-byte bools; the code treats an int
    /// result of 0 as success from InitTTS and as running from nvdaController_testIfRunning.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SpeakFn([MarshalAs(UnmanagedType.LPWStr)] string text,
                                 [MarshalAs(UnmanagedType.I1)] bool interrupt);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitTtsFn(int mode,
                                   [MarshalAs(UnmanagedType.LPWStr)] string channel,
                                   [MarshalAs(UnmanagedType.I1)] bool keyDownInterrupt);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvdaSpeakFn([MarshalAs(UnmanagedType.LPWStr)] string text);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int IntFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvdaTestFn();

    private static string? FirstExisting(params string[] paths)
    {
        // An error on one path is swallowed so the next path is still tried.
        foreach (var p in paths) { try { if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p; } catch { } }
        return null;
    }

    private static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var baseDir = AppContext.BaseDirectory;
            // The copy next to the executable wins over installed copies.
            var zdsr = FirstExisting(
                Path.Combine(baseDir, "ZDSRAPI_x64.dll"),
                Path.Combine(pf86, "zdsr", "zdsr", "ZDSRAPI_x64.dll"),
                Path.Combine(pf, "ZW无障碍工具箱", "ZDSRAPI_x64.dll"),
                Path.Combine(pf, "ZW无障碍工具箱", "_internal", "ZDSRAPI_x64.dll"));
            if (zdsr is not null)
            {
                var h = NativeLibrary.Load(zdsr);
                _zdsrInit = Marshal.GetDelegateForFunctionPointer<InitTtsFn>(NativeLibrary.GetExport(h, "InitTTS"));
                _zdsrSpeak = Marshal.GetDelegateForFunctionPointer<SpeakFn>(NativeLibrary.GetExport(h, "Speak"));
                // GetSpeakState is optional; without it IsSpeaking always returns false.
                try { _zdsrState = Marshal.GetDelegateForFunctionPointer<IntFn>(NativeLibrary.GetExport(h, "GetSpeakState")); }
                catch { }
                _why = "找到争渡：" + zdsr;
            }
            var nvda = FirstExisting(
                Path.Combine(baseDir, "nvdaControllerClient64.dll"),
                Path.Combine(pf86, "NVDA", "nvdaControllerClient64.dll"),
                Path.Combine(pf, "NVDA", "nvdaControllerClient64.dll"));
            if (nvda is not null)
            {
                var h = NativeLibrary.Load(nvda);
                var test = Marshal.GetDelegateForFunctionPointer<NvdaTestFn>(NativeLibrary.GetExport(h, "nvdaController_testIfRunning"));
                // NVDA speech is bound only if NVDA is running at load time; when ZDSR was also
                // found, its channel and reason text take priority.
                if (test() == 0)
                {
                    _nvdaSpeak = Marshal.GetDelegateForFunctionPointer<NvdaSpeakFn>(NativeLibrary.GetExport(h, "nvdaController_speakText"));
                    if (zdsr is null)
                    {
                        _chan = "NVDA";
                        _why = "找到 NVDA：" + nvda;
                    }
                }
                else if (zdsr is null) _why = "有 NVDA 的 dll 但它没在跑";
            }
            else if (zdsr is null) _why = "没找到 ZDSRAPI_x64.dll / nvdaControllerClient64.dll";
        }
        catch (Exception ex) { _why = "读屏接口加载异常：" + ex.Message; }
    }

    /// 注册争渡朗读通道：先试独立通道，不行再用读屏通道；争渡不可用时退回 NVDA。
    private static bool EnsureChannel()
    {
        Load();
        // Later calls report whether any speaker is still bound, without trying registration
        // again.
        if (_chanReady) return _zdsrSpeak is not null || _nvdaSpeak is not null;
        _chanReady = true;
        try
        {
            if (_zdsrInit is not null && _zdsrSpeak is not null)
            {
                // The label records whichever mode succeeded; if both modes fail, ZDSR speech is
                // dropped so Speak falls back to NVDA when it is bound.
                var mode = 1;
                var rc = _zdsrInit(mode, "冲浪娱乐中心", true);
                if (rc != 0)
                {
                    mode = 0;
                    rc = _zdsrInit(mode, "冲浪娱乐中心", true);
                }
                if (rc == 0)
                {
                    _chan = "争渡读屏" + (mode == 1 ? "（独立通道）" : "（读屏通道）");
                    return true;
                }
                _why = "ZDSRAPI InitTTS rc=" + rc;
                _zdsrSpeak = null;
                if (_nvdaSpeak is not null) _chan = "NVDA";
            }
            return _nvdaSpeak is not null;
        }
        catch (Exception ex) { _why = "注册读屏通道异常：" + ex.Message; return false; }
    }

    /// 当前是否有语音在播——读屏在忙时提示音让一下。四是空闲，九是正在朗读；
    /// 二是通道还没注册，零也算没在说。没有这个接口时一律当没在说。
    public static bool IsSpeaking()
    {
        try
        {
            Load();
            if (_zdsrState is null) return false;
            // The channel is registered first so the state comes from this app's channel.
            if (!_chanReady) EnsureChannel();
            var st = _zdsrState();
            NoteState(st);
            // Any code outside the three idle ones counts as speaking, including values not
            // listed.
            return st != 4 && st != 2 && st != 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Starts at -1 so the first state reported is always logged.
    /// </summary>
    private static int _lastState = -1;

    /// 状态只在变的时候登记，不然这条轮询几秒一行就把日志冲没了。
    private static void NoteState(int st)
    {
        try
        {
            if (st == _lastState) return;
            _lastState = st;
            Logs.W("duck", "读屏状态：" + st + "（4=空闲 / 9=正在朗读 / 2=通道还没注册）");
        }
        catch { }
    }

    public static bool Speak(string text)
    {
        // Empty text counts as success without speaking; with legacy speech off, nothing is sent
        // and the result is false.
        if (string.IsNullOrEmpty(text)) return true;
        if (!_legacySpeechEnabled) return false;
        try
        {
            if (!EnsureChannel()) return false;
            // ZDSR gets interrupt=true, so each call cuts off any speech already in progress.
            if (_zdsrSpeak is not null) { _zdsrSpeak(text, true); return true; }
            if (_nvdaSpeak is not null) { _nvdaSpeak(text); return true; }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Quiet mode reports status only; otherwise it speaks a test line through Speak, so when
    /// legacy speech is off the line is reported as not sent.
    /// </summary>
    public static string SelfTest(bool quiet = false)
    {
        Load();
        var policy = _legacySpeechEnabled ? "旧读屏语音：已启用" : "旧读屏语音：默认关闭";
        var state = policy + "；" +
            (Ready ? "读屏通道：" + _chan : "读屏通道：未找到");
        if (quiet)
            return state + "；自检静音模式：没有真的发声（" + _why + "）";
        var ok = Speak("读屏通道自检：冲浪娱乐中心");
        return state + "；试诵一句：" + (ok ? "已发出" : "没发出") + "（" + _why + "）";
    }
}
