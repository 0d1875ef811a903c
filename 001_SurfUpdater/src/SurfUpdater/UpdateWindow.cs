/*
 * Shows a small topmost Win32 window with a status label and a progress bar, running on its own
 * background thread with its own message loop. Start creates that thread and waits up to five
 * seconds for Run to signal that the window exists. After that, SetStatus and CloseAfterDone push
 * text and a bar position through the stored handles, and they do nothing while the window handle
 * is zero. Closing posts WM_CLOSE; the window procedure turns WM_DESTROY into a quit message, the
 * loop ends and the handle is cleared. Dispose closes the window if it is still open, waits up to
 * two seconds for the thread, then frees the ready event.
 */
#nullable disable
using System;
using System.Threading;
namespace SurfUpdater;
// 安装补丁时的进度窗口：一行状态文字加一条进度条，在自己的线程上跑消息循环。
internal sealed class UpdateWindow : IDisposable
{
    /// <summary>
    /// Signature of the window procedure that the system calls back through the class registered in
    /// Run.
    /// </summary>
    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);
    /// <summary>
    /// Fields must stay in this order with Unicode strings, because cbSize is taken from this
    /// struct's marshalled size.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int cbSize;
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string lpszMenuName, lpszClassName;
        public nint hIconSm;
    }
    /// <summary>
    /// Filled by GetMessageW and only handed back to TranslateMessage and DispatchMessageW.
    /// </summary>
    private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassExW(ref WNDCLASSEX wc);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string title, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetMessageW(out MSG msg, nint hwnd, uint min, uint max);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG msg);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint DispatchMessageW(ref MSG msg);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint SendMessageW(nint hwnd, uint msg, nint wParam, nint lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool SetWindowTextW(nint hwnd, string text);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern void PostQuitMessage(int code);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint LoadCursorW(nint instance, nint name);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string name);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern nint GetStockObject(int index);
    [System.Runtime.InteropServices.DllImport("comctl32.dll")]
    private static extern void InitCommonControls();
    /// <summary>
    /// PBM_SETPOS is sent to the progress bar with the clamped percent as wParam.
    /// </summary>
    private const uint WM_DESTROY = 0x0002, WM_CLOSE = 0x0010, WM_SETFONT = 0x0030, PBM_SETPOS = 0x0402;
    private const uint WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CAPTION = 0x00C00000, WS_EX_TOPMOST = 0x00000008;
    /// <summary>
    /// Outer window size in pixels; both child controls are laid out Width - 50 wide inside it.
    /// </summary>
    private const int Width = 440, Height = 150;
    /// <summary>
    /// Set by Run once the window and its controls exist, or in its finally block on any early
    /// exit, so Start is always released.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);
    /// <summary>
    /// Held in a field so the callback target placed in the class struct stays reachable while the
    /// window can call it.
    /// </summary>
    private WndProc _proc;
    private Thread _thread;
    /// <summary>
    /// Written on the window thread; zero means there is no usable window (not yet created,
    /// creation failed, or destroyed), and the public methods check it first.
    /// </summary>
    private nint _hwnd, _text, _bar;
    public void Start()
    {
        // A background thread, so an open progress window never keeps the process alive.
        _thread = new Thread(Run) { IsBackground = true, Name = "UpdateWindow" };
        // Setting the apartment state is only supported on Windows, hence the guard.
        if (OperatingSystem.IsWindows()) _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Waits at most 5000 ms; if the window is still not ready, Start returns anyway and
        // SetStatus stays a no-op until the handle is set.
        _ready.Wait(5000);
    }
    public void SetStatus(string text, int percent)
    {
        // Both calls below send messages to controls owned by the window thread, so they wait
        // until that thread's loop handles them.
        if (_hwnd == IntPtr.Zero) return;
        SetWindowTextW(_text, text ?? "");
        // Out-of-range input is clamped: 130 becomes 100, and -5 becomes 0.
        SendMessageW(_bar, PBM_SETPOS, Math.Clamp(percent, 0, 100), IntPtr.Zero);
    }
    // 最后一句话停留片刻再关窗口。
    public void CloseAfterDone(string text)
    {
        if (_hwnd == IntPtr.Zero) return;
        SetStatus(text, 100);
        // Blocks the calling thread for 1.5 s so the final text stays readable before the close is
        // posted.
        Thread.Sleep(1500);
        // Posted rather than sent, so this returns without waiting for the window to be destroyed.
        PostMessageW(_hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
    }
    public void Dispose()
    {
        if (_hwnd != IntPtr.Zero) PostMessageW(_hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        // The join is capped at 2 s; if the thread is still running, Dispose carries on
        // regardless.
        _thread?.Join(2000);
        _ready.Dispose();
    }
    private void Run()
    {
        try
        {
            // Makes the common control classes available, which the progress bar created below
            // needs.
            InitCommonControls();
            nint instance = GetModuleHandleW(null);
            _proc = Proc;
            // The class name registered here must match the name passed to CreateWindowExW below.
            var wc = new WNDCLASSEX { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<WNDCLASSEX>(), lpfnWndProc = _proc, hInstance = instance, hCursor = LoadCursorW(IntPtr.Zero, 32512), hbrBackground = 16, lpszClassName = "SurfUpdateWindow" };
            // The result is not checked; if no class is available, CreateWindowExW returns zero
            // and Run leaves through the finally block.
            RegisterClassExW(ref wc);
            // Centres the window from two system metrics: with values 1920 and 1080, x = (1920 -
            // 440) / 2 = 740 and y = (1080 - 150) / 2 = 465.
            int x = (GetSystemMetrics(0) - Width) / 2, y = (GetSystemMetrics(1) - Height) / 2;
            nint hwnd = CreateWindowExW(WS_EX_TOPMOST, "SurfUpdateWindow", "VelnoNex 更新", WS_CAPTION | WS_VISIBLE, x, y, Width, Height, IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);
            // Creation failed, so _hwnd is never set; the finally block still releases Start.
            if (hwnd == IntPtr.Zero) return;
            _text = CreateWindowExW(0, "STATIC", "正在准备更新…", WS_CHILD | WS_VISIBLE, 20, 20, Width - 50, 40, hwnd, IntPtr.Zero, instance, IntPtr.Zero);
            _bar = CreateWindowExW(0, "msctls_progress32", "", WS_CHILD | WS_VISIBLE, 20, 66, Width - 50, 22, hwnd, IntPtr.Zero, instance, IntPtr.Zero);
            // Applies a stock font to the label; the last argument asks the control to redraw.
            SendMessageW(_text, WM_SETFONT, GetStockObject(17), 1);
            // The handle is published only after both child handles exist, so SetStatus never
            // reaches a window whose controls are still zero.
            _hwnd = hwnd;
            _ready.Set();
            // GetMessageW returns 0 for the quit message and -1 on error; the > 0 test ends the
            // loop in both cases.
            while (GetMessageW(out var msg, IntPtr.Zero, 0, 0) > 0) { TranslateMessage(ref msg); DispatchMessageW(ref msg); }
        }
        catch { }
        finally { _hwnd = IntPtr.Zero; try { _ready.Set(); } catch { } }
    }
    /// <summary>
    /// Only WM_DESTROY is handled here; everything else, including WM_CLOSE (which destroys the
    /// window by default), goes to DefWindowProcW.
    /// </summary>
    private nint Proc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        // Clearing the handle makes later SetStatus, CloseAfterDone and Dispose calls skip the
        // window; PostQuitMessage ends the loop in Run.
        if (msg == WM_DESTROY) { _hwnd = IntPtr.Zero; PostQuitMessage(0); return IntPtr.Zero; }
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }
}
