/*
 * Runs the login screen: it fills the labels through UiKit, wires keyboard handling once the page
 * is loaded, and sends the trimmed username and password to ForumClient.LoginAsync. Pressing Enter
 * in the password box and clicking the login button both go through DoLoginAsync. That method
 * disables the button while the request is pending and shows the returned message on failure. On
 * success it navigates home and calls StartupGate.MarkLoggedIn. A preview key handler keeps a
 * fixed Tab order and turns Backspace outside the inputs into back navigation.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class LoginPage : Page
{
    public LoginPage()
    {
        InitializeComponent();
        TitleText.Text = UiKit.UiT("login_title", "登录");
        LoginBtn.Content = UiKit.UiT("login_btn", "登录");
        RegBtn.Content = UiKit.UiT("reg_btn", "注册（冲浪社区）");

        // v1.3.0.22:启动自动聚焦 + 全键盘导航（方向键 / Enter / Esc，按 macOS 同款）。
        Loaded += (_, _) =>
        {
            // Focus and key handlers are set in Loaded because focusing only takes effect once the
            // page is in the visual tree.
            UserEntry.Focus();
            UserEntry.KeyDown += OnInputKeyDown;
            PassEntry.KeyDown += OnInputKeyDown;
            PassEntry.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    // Checking IsEnabled keeps Enter from starting a second login while one is
                    // pending; the task is discarded since DoLoginAsync catches its own
                    // exceptions.
                    if (LoginBtn.IsEnabled) _ = DoLoginAsync();
                }
            };
        };
    }

    /// <summary>键盘导航。
    ///
    /// Tab / Shift+Tab 在「用户名 → 密码 → 登录 → 注册」之间按固定次序循环；
    /// ↑↓ 在输入框外被吞掉；退格键在输入框外返回上一页。
    ///
    /// **不 Handle ← / → 键**：密码框里插入符左右移动要靠方向键。
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab is always marked handled, so default tab navigation never runs; focus outside the
        // chain, including Shift+Tab from UserEntry, lands on UserEntry.
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
            {
                if (UserEntry.IsKeyboardFocused) { PassEntry.Focus(); return; }
                if (PassEntry.IsKeyboardFocused) { LoginBtn.Focus(); return; }
                if (LoginBtn.IsKeyboardFocused) { RegBtn.Focus(); return; }
                UserEntry.Focus();
                return;
            }
            if (PassEntry.IsKeyboardFocused) { UserEntry.Focus(); return; }
            if (LoginBtn.IsKeyboardFocused) { PassEntry.Focus(); return; }
            if (RegBtn.IsKeyboardFocused) { LoginBtn.Focus(); return; }
            UserEntry.Focus();
            return;
        }

        if (e.Key == Key.Down || e.Key == Key.Up)
        {
            if (!UserEntry.IsKeyboardFocused && !PassEntry.IsKeyboardFocused)
            {
                e.Handled = true;
                return;
            }
        }
        else if (e.Key == Key.Back)
        {
            // Inside the two inputs Backspace still edits text; anywhere else it navigates back.
            if (!UserEntry.IsKeyboardFocused && !PassEntry.IsKeyboardFocused)
            {
                e.Handled = true;
                Nav.GoBack();
            }
        }
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        // 用户名框按 Enter → 跳到密码框。
        if (e.Key == Key.Return && sender == UserEntry)
        {
            e.Handled = true;
            PassEntry.Focus();
            return;
        }
        // 退格键（来源不是文本框）→ 返回上一页。
        if (e.Key == Key.Back && e.OriginalSource is not TextBox)
        {
            e.Handled = true;
            Nav.GoBack();
        }
    }

    private void OnRegClick(object sender, RoutedEventArgs e)
    {
        Nav.Go("register");
    }

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await DoLoginAsync();
    }

    private async Task DoLoginAsync()
    {
        // The username is trimmed but the password is taken as typed, so a password of only spaces
        // still counts as non-empty.
        string name = UserEntry.Text?.Trim() ?? "";
        string pass = PassEntry.Password ?? "";
        if (name.Length == 0 || pass.Length == 0)
        {
            ShowMsg("请输入用户名和密码");
            return;
        }
        MsgText.Visibility = Visibility.Collapsed;
        LoginBtn.IsEnabled = false;

        try
        {
            (bool ok, string message) = await ForumClient.LoginAsync(name, pass);
            if (!ok)
            {
                ShowMsg(message);
                return;
            }
            // GoHome runs before MarkLoggedIn, and the finally block still runs afterwards,
            // re-enabling the button and trying to focus UserEntry.
            Nav.GoHome();
            StartupGate.MarkLoggedIn();
        }
        catch (Exception)
        {
            // 出错时不提示，finally 里解除禁用态。
        }
        finally
        {
            LoginBtn.IsEnabled = true;
            // 重新聚焦用户名框，便于快速重输入。
            try { UserEntry.Focus(); } catch { /* ignore */ }
        }
    }

    private void ShowMsg(string m)
    {
        MsgText.Text = m;
        MsgText.Visibility = Visibility.Visible;
    }
}
