using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>服务端页面（弹层）的宿主动作：关掉、跳视图、执行动作、存了再退、退一步。结果都念出来。</summary>
public static class UiHost
{
    public static void CloseSurface() => UiKit.CloseOverlay();

    /// <summary>跳到一个视图：当前页接视图（ViewJump）就交给它，否则按路由/动作走。</summary>
    public static void Show(string view)
    {
        // A page that handles ViewJump takes precedence. Otherwise the view is run with empty
        // params.
        if (UiKit.ViewJump != null) UiKit.ViewJump(view);
        else UiKit.GoOrRun(view, "", MainWindow.Announce);
    }

    public static void Act(string act, string prm) => UiKit.GoOrRun(act, prm, MainWindow.Announce);

    /// <summary>输入框回车：把这一格的值按它 Tag 上的 key 存到设置后端，再退一步。</summary>
    public static void SaveAndBack()
    {
        // Only a focused TextBox with a non-empty string Tag is saved, e.g. "scope:name" saves
        // under "name". Other focus just goes back.
        if (Keyboard.FocusedElement is TextBox box && box.Tag is string key && key.Length > 0)
            SettingsBackend.SetValue(key.StartsWith("scope:") ? key[6..] : key, box.Text);   // 上屏时 key 被记成了「scope:key」
        PreviousOrClose();
    }

    /// <summary>退一步：开着弹层就关弹层（弹层要求时顺带返回上一页），否则返回上一页。</summary>
    public static void PreviousOrClose()
    {
        // An open overlay is closed instead of navigating back.
        if (MainWindow.OverlayOpen) MainWindow.CloseOverlayForBack();
        else Nav.GoBack();
    }
}
