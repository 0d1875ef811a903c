/*
 * Brings the main window back to the front when gamepad keys arrive while it is inactive, by
 * queueing EnsureForegroundForPageFocus on its dispatcher at Input priority. Nothing is queued if
 * the main window is already active or is not a MainWindow.
 */
using System.Windows;
using System.Windows.Threading;

namespace VelnoNex.Win;

/// <summary>手柄：手柄补发的键到了页面上，而主窗口不在前台时，排一次「主窗口回前台并拿回焦点」。</summary>
public static class UiGamepad
{
    public static void QueueAppFocus()
    {
        if (Application.Current?.MainWindow is MainWindow mw && !mw.IsActive)
            mw.Dispatcher.BeginInvoke(mw.EnsureForegroundForPageFocus, DispatcherPriority.Input);
    }
}
