/*
 * Keeps one notification-area icon for the process: Ensure creates it lazily, HintOnce and Notice
 * reuse it, and Dispose hides and drops it so a later Ensure can build a new one. The menu's first
 * item, a left click and a double click all go to ShowMain. ShowMain restores, raises and focuses
 * the application's MainWindow through both WPF and Win32 calls. The exit item hands off to
 * MainWindow.RequestExit. Most icon and window steps sit in try blocks, so a failure there is
 * dropped rather than thrown to the caller.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace VelnoNex.Win;

// 系统托盘：通知区域里常驻一个图标，关窗不退出，靠它召回主界面。
//
// 关窗把窗体 Hide 而不是 Close，是因为 Close 了事件处理、播放器、计时器全都拆了，
// 再叫出来就是全新的一份。
public static class Tray
{
    /// <summary>
    /// Null until Ensure succeeds and again after Dispose; members that use it either check it or
    /// call Ensure first.
    /// </summary>
    private static NotifyIcon? _icon;
    /// <summary>
    /// Set before the icon null check in HintOnce, so the hint counts as spent even if no icon
    /// existed at that moment.
    /// </summary>
    private static bool _hintShown;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint h);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint h, int cmd);

    private const int SW_RESTORE = 9;

    // 图标没图文件，就用程序自己的图标。
    public static void Ensure()
    {
        // Repeated calls, such as one per Notice, return at once after the first icon exists.
        if (_icon != null) return;
        try
        {
            var menu = new ContextMenuStrip();
            var open = new ToolStripMenuItem("显示主界面");
            open.Click += (_, _) => ShowMain();
            var exit = new ToolStripMenuItem("退出冲浪娱乐中心");
            exit.Click += (_, _) => MainWindow.RequestExit();
            menu.Items.Add(open);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exit);

            // If construction throws, _icon stays null and the next Ensure call tries again.
            _icon = new NotifyIcon
            {
                Icon = LoadIcon(),
                Text = "冲浪娱乐中心",
                Visible = true,
                ContextMenuStrip = menu,
            };
            // 左键单击也打开。
            _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowMain(); };
            _icon.DoubleClick += (_, _) => ShowMain();
        }
        catch { }
    }

    // 把主界面叫回来并拿到焦点。
    //
    // 光 Show + Activate 在很多情形下不够：Windows 的焦点窃取保护会让它只把任务栏按钮闪一下，
    // 窗口本身不动，所以再走一遍 Win32 ShowWindow(SW_RESTORE) + SetForegroundWindow。
    public static void ShowMain()
    {
        try
        {
            // 只认 MainWindow；拿不到主窗口会留一行日志。
            var app = System.Windows.Application.Current;
            // The pattern match both null-checks the current MainWindow and requires the concrete
            // MainWindow type, which FocusCurrentPage needs.
            if (app?.MainWindow is not MainWindow win)
            {
                try { Logs.W("Tray", "ShowMain：拿不到主窗口（MainWindow=" + (app?.MainWindow == null ? "null" : app.MainWindow.GetType().Name) + "）"); } catch { }
                return;
            }

            // Leaves the minimized state first so the window comes back at its normal size.
            if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
            win.Show();
            win.Activate();

            // Activate 在「前台程序不是自己」时经常失灵，Topmost 翻转一下是经典兜底：
            // 借一次置顶把窗口抬到最前，马上放掉，不让它一直压着别的窗口。
            try { win.Topmost = true; win.Topmost = false; } catch { }

            // Win32 这一路不能省：某些窗口状态下 WPF 的 Activate 什么都不做（只闪任务栏）。
            try
            {
                var h = new System.Windows.Interop.WindowInteropHelper(win).Handle;
                // A zero handle means no native window exists yet, and the Win32 calls are
                // skipped.
                if (h != IntPtr.Zero)
                {
                    ShowWindow(h, SW_RESTORE);
                    SetForegroundWindow(h);
                }
            }
            catch { }
            // Runs last, after the window is in front, so keyboard focus lands on the active page
            // inside it.
            win.FocusCurrentPage();
        }
        catch (Exception ex)
        {
            try { Logs.Err("Tray.ShowMain", ex, false); } catch { }
        }
    }

    // 第一次关窗只提示一次，之后安静收起来。
    public static void HintOnce()
    {
        if (_hintShown) return;
        _hintShown = true;
        try
        {
            if (_icon == null) return;
            _icon.BalloonTipTitle = "冲浪娱乐中心还在运行";
            _icon.BalloonTipText = "已经收到托盘里了。双击托盘图标可以打开；"
                + "按 Windows 键加 B 也能找到它，右键菜单里也有退出。";
            _icon.ShowBalloonTip(4000);
        }
        catch { }
    }

    // 后台收到新消息时用：挂一个气泡，再念出来。
    public static void Notice(string title, string text, string speech)
    {
        // Creates the icon on demand, so a notice that arrives before any window close still gets
        // a balloon.
        Ensure();
        try
        {
            if (_icon != null)
            {
                // A blank title falls back to the application name, and null text becomes empty.
                _icon.BalloonTipTitle = string.IsNullOrWhiteSpace(title) ? "冲浪娱乐中心" : title;
                _icon.BalloonTipText = text ?? "";
                _icon.ShowBalloonTip(7000);
            }
        }
        catch { }
        // Speech runs even if the balloon failed. Blank speech reuses the balloon text, so speech
        // "" with text "2 new" announces "2 new".
        MainWindow.Announce(string.IsNullOrWhiteSpace(speech) ? (text ?? "") : speech);
    }

    public static void Dispose()
    {
        try
        {
            if (_icon == null) return;
            _icon.Visible = false;
            _icon.Dispose();
        }
        catch { }
        // Cleared outside the try, so even a failing Dispose lets a later Ensure create a fresh
        // icon.
        _icon = null;
    }

    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            // Uses the running executable's own icon. If the path is empty, or extraction throws
            // or returns null, it falls back to the stock application icon.
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                var ic = System.Drawing.Icon.ExtractAssociatedIcon(exe);
                if (ic != null) return ic;
            }
        }
        catch { }
        return System.Drawing.SystemIcons.Application;
    }
}
