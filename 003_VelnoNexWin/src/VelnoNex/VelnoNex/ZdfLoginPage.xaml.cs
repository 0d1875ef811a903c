/*
 * Logs in to one of two sites, chosen by mode. "community" goes through ForumClient; anything else
 * is treated as "zdf" and goes through the "zd_login" API call. The page manages keyboard flow
 * itself: Tab cycles user, password, button; Enter in the user box moves to the password box and
 * in the password box submits; Backspace outside the text fields goes back. ZdfMem remembers a
 * page and row position per thread id, both in memory and through FocusStore.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace VelnoNex.Win;

public partial class ZdfLoginPage : Page
{
    /// <summary>
    /// Navigation depth captured at construction. It is passed to Nav.ApplyNav after a successful
    /// zdf login.
    /// </summary>
    private readonly int _depthOnEnter = Nav.BackDepth();
    private readonly string _mode;

    public ZdfLoginPage(string mode = "zdf")
    {
        InitializeComponent();
        // Any value other than "community", null included, becomes "zdf".
        _mode = mode == "community" ? "community" : "zdf";
        if (_mode == "community")
        {
            try
            {
                TitleText.Text = UiKit.UiT("login_title", "冲浪社区登录");
                AutomationProperties.SetName(UserEntry, "冲浪社区用户名或邮箱");
                AutomationProperties.SetName(PassEntry, "冲浪社区密码");
            }
            catch { }
        }
        Loaded += (_, _) =>
        {
            UserEntry.Focus();
            UserEntry.KeyDown += OnInputKeyDown;
            PassEntry.KeyDown += OnInputKeyDown;
            PassEntry.KeyDown += (_, e) =>
            {
                // Submits only while LoginBtn is enabled, so Enter cannot start a second login
                // while one is running.
                if (e.Key == Key.Enter) { e.Handled = true; if (LoginBtn.IsEnabled) _ = DoLoginAsync(); }
            };
        };
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            // Shift+Tab walks backwards. From any other focused element, both directions return to
            // the user box.
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            if (shift)
            {
                if (PassEntry.IsKeyboardFocused) UserEntry.Focus();
                else if (LoginBtn.IsKeyboardFocused) PassEntry.Focus();
                else UserEntry.Focus();
            }
            else
            {
                if (UserEntry.IsKeyboardFocused) PassEntry.Focus();
                else if (PassEntry.IsKeyboardFocused) LoginBtn.Focus();
                else UserEntry.Focus();
            }
        }
        else if (e.Key == Key.Up || e.Key == Key.Down)
        {
            // Arrow keys are swallowed unless a text field has focus.
            if (!UserEntry.IsKeyboardFocused && !PassEntry.IsKeyboardFocused)
                e.Handled = true;
        }
        else if (e.Key == Key.Back && !UserEntry.IsKeyboardFocused && !PassEntry.IsKeyboardFocused)
        {
            // Only reached when neither field has focus, so Backspace still deletes text while
            // typing.
            e.Handled = true;
            Nav.GoBack();
        }
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && sender == UserEntry)
        {
            e.Handled = true;
            PassEntry.Focus();
        }
    }

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await DoLoginAsync();
    }

    private async System.Threading.Tasks.Task DoLoginAsync()
    {
        string u = UserEntry.Text?.Trim() ?? "";
        string p = PassEntry.Password ?? "";
        string site = _mode == "community" ? "冲浪社区" : "争渡论坛";
        // Empty input shows only the inline message, without the overlay that ShowLoginError adds.
        if (u.Length == 0 || p.Length == 0) { ShowMsg("请输入" + site + "用户名或邮箱和密码"); return; }
        MsgText.Visibility = Visibility.Collapsed;
        // Disabled for the request to block repeat submits; the finally block re-enables it.
        LoginBtn.IsEnabled = false;
        try
        {
            bool ok;
            if (_mode == "community")
            {
                var (cok, cmsg) = await ForumClient.LoginAsync(u, p);
                ok = cok;
                // An empty message from ForumClient is replaced by the generic failure text.
                if (!cok) ShowLoginError(cmsg.Length > 0 ? cmsg : "登录失败，请检查账号密码");
            }
            else
            {
                var root = await ApiClient.Call("zd_login", new { game_name = SessionState.GameName, username = u, password = p }, timeoutSeconds: 15, retry: true);
                // Only a JSON true counts. A missing property, false, or a string all mean
                // failure.
                ok = root.TryGetProperty("logged_in", out var li) && li.ValueKind == System.Text.Json.JsonValueKind.True;
                // On zdf success the server response drives navigation, and the method returns
                // before the generic GoReplace below.
                if (ok) { Nav.ApplyNav(root, "zdf", _depthOnEnter); return; }
            }
            // Only a community success reaches here with ok set; it replaces the current page with
            // the "forum" route.
            if (ok) { Nav.GoReplace(_mode == "community" ? "forum" : "zdf", 2); return; }
            // Reached by a zdf response without logged_in true, and by a community failure, which
            // has already shown its own message.
            ShowLoginError("登录失败，请检查账号密码");
        }
        catch (ApiException ex) { ShowLoginError(ex.Message.Length > 0 ? ex.Message : "登录失败，请检查账号密码"); }
        catch (Exception) { }
        finally
        {
            // Runs after success, failure and silently ignored errors alike, restoring the button
            // and focus.
            LoginBtn.IsEnabled = true;
            try { UserEntry.Focus(); }
            catch { }
        }
    }

    private void ShowMsg(string m) { MsgText.Text = m; MsgText.Visibility = Visibility.Visible; }

    private void ShowLoginError(string msg)
    {
        ShowMsg(msg);
        // Shows the error both inline and as an overlay.
        MainWindow.ShowOverlay(new MsgControl(msg), false);
    }
}

/// <summary>
/// Remembers a reading position, page and row index, per thread id. A static dictionary caches the
/// values stored in FocusStore under "zdf:" plus the id.
/// </summary>
public static class ZdfMem
{
    private static string Key(int tid) => "zdf:" + tid;
    private static readonly Dictionary<int, (int Page, int Index)> _posByTid = new();

    public static void RememberPos(int tid, int page, int index)
    {
        // Ids of zero or below are ignored. Page is clamped to at least 1 and index to at least 0,
        // so (5, 0, -3) stores page 1, index 0.
        if (tid <= 0) return;
        int p = page < 1 ? 1 : page;
        int i = index < 0 ? 0 : index;
        _posByTid[tid] = (p, i);
        FocusStore.Set(Key(tid), p, i);
    }

    public static (int Page, int Index) GetPos(int tid)
    {
        if (tid <= 0) return (1, 0);
        // Memory is checked first. On a miss, FocusStore is read and the result cached, without
        // the clamping RememberPos applies.
        if (_posByTid.TryGetValue(tid, out var pos)) return pos;
        if (FocusStore.TryGet(Key(tid), out int page, out int idx))
        {
            _posByTid[tid] = (page, idx);
            return (page, idx);
        }
        return (1, 0);
    }
    public static int ListSelectedTid = 0;
}
