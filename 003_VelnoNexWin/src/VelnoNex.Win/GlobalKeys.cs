/*
 * Installs a system-wide low-level keyboard hook while global shortcuts are enabled, the mode is
 * "hook", and at least one system-level combo exists. RefreshSystemKeys rebuilds the combo set
 * from UiKit.SysRows and then runs Apply on the UI thread, which installs or removes the hook to
 * match. For each key-down, OnHook builds a combo string from the current modifier state and the
 * key. If the set contains that string and UiKit.HandleGlobalCombo accepts it, the key is
 * swallowed; otherwise it goes on to the next hook.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>Windows 全局快捷键：低级键盘钩子，程序不在前台（收进托盘）也收得到。
/// 只认快捷键表里的系统级条目（sys），查表和执行都交给 UiKit.HandleGlobalCombo，命中的键吃掉，不再往下传。
/// 服务端 sys_on 是总开关，sys_mode 选方式：现在只有 "hook"，别的写法不挂钩子。</summary>
public static class GlobalKeys
{
    const int WH_KEYBOARD_LL = 13;
    const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
    const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    const byte VK_MASK = 0xE8;   // 没分配用途的键：垫在 Alt/Win 松开之前，系统就不当它是单按
    const uint KEYEVENTF_KEYUP = 2;

    delegate nint HookProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint SetWindowsHookEx(int idHook, HookProc fn, nint hMod, uint threadId);

    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll")]
    static extern void keybd_event(byte vk, byte scan, uint flags, nint extra);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string? name);

    static readonly HookProc Proc = OnHook;   // 委托要一直攥着：被回收了，系统回调时整个程序就崩
    /// <summary>
    /// Zero means no hook is installed; Apply checks it so the hook is never installed twice.
    /// </summary>
    static nint _hook;
    /// <summary>
    /// Replaced as a whole rather than edited in place, so the hook callback sees either the old
    /// set or the new one.
    /// </summary>
    static HashSet<string> _combos = new();

    /// <summary>
    /// Read only in Apply, so changing either property takes effect at the next RefreshSystemKeys.
    /// </summary>
    public static bool Enabled { get; set; } = true;
    public static string Want { get; set; } = "hook";

    /// <summary>主窗口一建就调：按现在的表和开关挂上（或不挂）钩子。表到了以后由 RefreshSystemKeys 再跟一次。</summary>
    public static void Start() => RefreshSystemKeys();

    /// <summary>快捷键表换了：重取系统级组合，再按 Enabled/Want 决定挂钩子还是摘掉。</summary>
    public static void RefreshSystemKeys()
    {
        var set = new HashSet<string>();
        foreach (var r in UiKit.SysRows()) set.Add(r.Combo);
        _combos = set;
        var app = Application.Current;
        if (app != null && !app.Dispatcher.CheckAccess()) app.Dispatcher.BeginInvoke(new Action(Apply));   // 钩子要挂在有消息循环的界面线程上
        else Apply();
    }

    static void Apply()
    {
        // An empty combo set counts as not wanted, so the hook is removed when the table has no
        // system-level rows.
        bool want = Enabled && Want == "hook" && _combos.Count > 0;
        if (want && _hook == 0)
        {
            // Thread id 0 makes the hook cover every thread on the desktop rather than one thread.
            _hook = SetWindowsHookEx(WH_KEYBOARD_LL, Proc, GetModuleHandle(null), 0);
            // A failure is only logged; _hook stays 0, so the next Apply tries again. Errors
            // thrown by logging are ignored.
            try { Logs.W("hk", _hook != 0 ? "全局钩子已挂上（系统级 " + _combos.Count + " 条）" : "全局钩子挂不上：" + Marshal.GetLastWin32Error()); } catch { }
        }
        else if (!want && _hook != 0)
        {
            UnhookWindowsHookEx(_hook);
            _hook = 0;
            try { Logs.W("hk", "全局钩子已摘掉"); } catch { }
        }
    }

    static nint OnHook(int code, nint wParam, nint lParam)
    {
        try
        {
            // Negative codes and key-up messages go straight to the next hook; only key-down
            // messages are examined.
            if (code >= 0 && !UiKit.HotkeyCaptureActive && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN))   // 正在录快捷键：键全留给录入框
            {
                string combo = ComboOf(Marshal.ReadInt32(lParam));   // KBDLLHOOKSTRUCT 头一个字段就是 vkCode
                // The set lookup filters out most keys cheaply, and HandleGlobalCombo can still
                // decline, in which case the key continues down the chain.
                if (combo.Length > 0 && _combos.Contains(combo) && UiKit.HandleGlobalCombo(combo))
                {
                    // 主键吃掉了，系统只看到 Alt/Win 单按单放：会开菜单栏或开始菜单，先垫一个空键
                    if (Down(VK_MENU) || Down(VK_LWIN) || Down(VK_RWIN)) { keybd_event(VK_MASK, 0, 0, 0); keybd_event(VK_MASK, 0, KEYEVENTF_KEYUP, 0); }
                    // A nonzero return stops the key from reaching later hooks and the focused
                    // application.
                    return 1;
                }
            }
        }
        catch { }
        // Exceptions inside the callback are swallowed so they never escape into the native
        // caller; the key is then passed on.
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    /// <summary>跟 UiKit.ComboOf 一样的写法：CTRL+ALT+SHIFT+WIN+主键。单按修饰键不算组合。</summary>
    static string ComboOf(int vk)
    {
        var k = KeyInterop.KeyFromVirtualKey(vk);
        // A modifier pressed on its own yields "", which OnHook treats as no combo.
        if (k is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return "";
        var mods = new List<string>();
        // Modifiers are read at hook time in a fixed order, so Shift+Ctrl+F8 always becomes
        // "CTRL+SHIFT+" followed by the F8 token.
        if (Down(VK_CONTROL)) mods.Add("CTRL");
        if (Down(VK_MENU)) mods.Add("ALT");
        if (Down(VK_SHIFT)) mods.Add("SHIFT");
        // Either Windows key produces the same WIN token.
        if (Down(VK_LWIN) || Down(VK_RWIN)) mods.Add("WIN");
        mods.Add(UiKit.KeyToken(k));
        return string.Join("+", mods);
    }

    /// <summary>
    /// The high bit of the returned state means the key is down right now.
    /// </summary>
    static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
}
