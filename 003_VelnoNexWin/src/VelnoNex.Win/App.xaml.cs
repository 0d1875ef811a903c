using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace VelnoNex.Win;

public partial class App : Application
{
    static DateTime _lastErrWrite = DateTime.MinValue;
    protected override void OnExit(ExitEventArgs e) { try { LocalTts.Shutdown(); } catch { } try { Tray.Dispose(); } catch { } base.OnExit(e); }   // v1.3.0.22：关客户端时把 espeak/sapisvr 收掉

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        }
        catch { }
        // This is checked before SingleInstance.Acquire, so a self-test can run beside a running
        // client and exits without ever opening the main window.
        if (e.Args.Length > 0 && e.Args[0] == "--test-play")   // 隔离自检：只试 BASS 放一条（可给地址），结果弹出来念，不占单实例、不开主窗口
        {
            MessageBox.Show(MusicPlayer.SelfTest(e.Args.Length > 1 ? e.Args[1] : ""), "--test-play");
            Shutdown();
            return;
        }
        SingleInstance.Acquire();
        // A second instance shuts down before base.OnStartup, so logging, cleanup, theme and the
        // error handlers are never set up in it.
        if (SingleInstance.IsSecond) { Shutdown(); return; }
        base.OnStartup(e);
        try { Logs.Init(); } catch { }               // v1.3.0.22：启动日志
        try { InstallerCleanup.StartOnce(); } catch { }   // v1.3.0.26：启动时清理安装残留
        ThemeManager.Init();
        DispatcherUnhandledException += (_, ev) =>
        {
            // 必须可见：之前空 catch 会吞掉「声音设置失败」,导致全部声音不播又不报错
            WriteErr("UI", ev.Exception);
            try { Logs.Err("UI", ev.Exception, false); } catch { }   // v1.3.0.22：记进日志库
            ev.Handled = true;                        // 不要让一条音效异常拖垮整个游戏界面
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
        {
            WriteErr("UNHANDLED", ev.ExceptionObject);
            try { Logs.Err("UNHANDLED", ev.ExceptionObject, true); } catch { }
        };
        TaskScheduler.UnobservedTaskException += (_, ev) =>
        {
            WriteErr("TASK", ev.Exception);
            try { Logs.Err("TASK", ev.Exception, false); } catch { }
            // Marking the exception observed stops it from being escalated as an unhandled task
            // exception.
            ev.SetObserved();
        };
    }

    private static void WriteErr(string kind, object? ex)
    {
        // 3 秒内只记一次
        var now = DateTime.Now;
        // Errors closer than 3 seconds to the last written one are dropped from err.log, so a
        // burst leaves only its first entry there. Logs.Err is still called for every error.
        if (now - _lastErrWrite < TimeSpan.FromSeconds(3)) return;
        _lastErrWrite = now;
        try { File.AppendAllText("err.log", now.ToString("yyyy-MM-dd HH:mm:ss") + " " + kind + ": " + ex + "\r\n\r\n"); } catch { }
    }
}
