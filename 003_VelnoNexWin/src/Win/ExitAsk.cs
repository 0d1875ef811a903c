/*
 * Asks, through a system task dialog owned by the main window, whether to exit or minimise to the
 * tray, and maps the clicked button to Exit, Tray, or Cancel. The heading is announced before the
 * dialog opens. Closing the dialog any other way, including with Esc, yields Cancel.
 */
using System.Windows.Forms;
using System.Windows.Interop;

namespace VelnoNex.Win;

// 点主窗口的关闭按钮时问一句：真退出，还是收进托盘在后台接着跑。
// 跟 NativeDialog 一样用系统 TaskDialog：朗读器认得它，Esc 就是取消（什么都不做）。
public static class ExitAsk
{
    public enum Result { Exit, Tray, Cancel }

    public static Result Show()
    {
        var exit = new TaskDialogButton("退出");
        var tray = new TaskDialogButton("最小化到托盘");
        var page = new TaskDialogPage
        {
            Caption = "冲浪娱乐中心",
            Heading = "要退出冲浪娱乐中心吗？",
            Text = "最小化到托盘后程序在后台接着运行，双击托盘图标可以打开。",
            Icon = TaskDialogIcon.Information,
            AllowCancel = true,
            Buttons = { exit, tray, TaskDialogButton.Cancel },
        };
        // 盲人用户得先知道弹出来的是什么。
        try { MainWindow.Announce(page.Heading); } catch { }
        var w = System.Windows.Application.Current?.MainWindow;
        // With no main window, the owner handle passed is 0, so the dialog has no owner.
        var r = TaskDialog.ShowDialog(w != null ? new WindowInteropHelper(w).Handle : 0, page, TaskDialogStartupLocation.CenterOwner);
        // Buttons are compared by reference against the instances created above.
        return r == exit ? Result.Exit : r == tray ? Result.Tray : Result.Cancel;
    }
}
