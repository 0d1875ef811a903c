/*
 * Registers a forum account and then logs in with the same credentials. On load it focuses the
 * username field and asks ForumClient for a captcha question. On submit it checks the fields
 * locally, sends the username, password, captcha id and answer, and on success logs in and goes
 * home. Status text goes to MsgText and, through Say, to a live region for screen readers. The
 * _busy flag stops overlapping submissions from the button and the Enter key. A PreviewKeyDown
 * handler sets the Tab order, moves through the fields on Enter, and goes back on Escape, or on
 * Backspace when no text field has focus.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class RegisterPage : Page
{
    /// <summary>
    /// True while DoRegisterAsync has a request in flight, so a click and an Enter press cannot
    /// start a second registration.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Id of the captcha currently shown. It is cleared when fetching a captcha fails, and
    /// DoRegisterAsync refuses to submit while it is empty.
    /// </summary>
    private string _capId = "";
    private string _capQuestion = "";
    /// <summary>
    /// Together with _lastSaidAt, lets Say drop an identical announcement repeated within two
    /// seconds.
    /// </summary>
    private string _lastSaid = "";
    private DateTime _lastSaidAt = DateTime.MinValue;

    public RegisterPage()
    {
        InitializeComponent();

        TitleText.Text = UiKit.UiT("reg_title", "注册冲浪社区账号");
        HintText.Text = UiKit.UiT("reg_hint", "用户名 2-20 个字符，密码至少 6 位。");
        LblUser.Text = UiKit.UiT("reg_user", "用户名");
        LblPass.Text = UiKit.UiT("reg_pass", "密码（至少 6 位）");
        LblPass2.Text = UiKit.UiT("reg_pass2", "确认密码");
        AgreeBox.Content = UiKit.UiT("reg_agree", "我已阅读并同意《服务协议》");
        RegBtn.Content = UiKit.UiT("reg_submit", "注册");
        NewCapBtn.Content = UiKit.UiT("reg_new_captcha", "换一题");
        BackBtn.Content = UiKit.UiT("reg_back", "返回登录");

        // Runs on each Loaded event, so every load of the page requests a new captcha after focus
        // is put on the username field.
        Loaded += async (_, _) =>
        {
            UserEntry.Focus();
            await NewCaptchaAsync();
        };
    }

    /// <summary>
    /// Announces text by writing it into LiveMsg and raising LiveRegionChanged on its automation
    /// peer. For example, the same text at 0 s and at 1.5 s is announced once, but at 2.5 s it is
    /// announced again. Empty text is ignored, and any exception is swallowed.
    /// </summary>
    private void Say(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (text == _lastSaid && (DateTime.Now - _lastSaidAt).TotalSeconds < 2) return;
        _lastSaid = text;
        _lastSaidAt = DateTime.Now;
        try
        {
            // The event below is raised even when the text is unchanged, so a repeat after two
            // seconds is still spoken.
            if (LiveMsg.Text != text)
                LiveMsg.Text = text;
            // FromElement returns the existing peer if there is one; otherwise a peer is created,
            // so the event always has a source when creation succeeds.
            var peer = UIElementAutomationPeer.FromElement(LiveMsg)
                       ?? UIElementAutomationPeer.CreatePeerForElement(LiveMsg);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch { }
    }

    /// <summary>
    /// Empty text hides MsgText. With announce false, the message is shown but not spoken.
    /// </summary>
    private void ShowMsg(string m, bool announce = true)
    {
        MsgText.Text = m;
        MsgText.Visibility = string.IsNullOrEmpty(m) ? Visibility.Collapsed : Visibility.Visible;
        if (announce && !string.IsNullOrEmpty(m)) Say(m);
    }

    /// <summary>
    /// Builds the accessible names of CapText and CapEntry from the current question, so the answer
    /// field reads out the question. A blank or whitespace-only question resets them to generic
    /// names.
    /// </summary>
    private void SetCaptchaAccessibility()
    {
        var q = (_capQuestion ?? "").Trim();
        if (q.Length == 0)
        {
            AutomationProperties.SetName(CapEntry, "验证码答案");
            AutomationProperties.SetHelpText(CapEntry, "");
            AutomationProperties.SetName(CapText, "验证码题目");
        }
        else
        {
            var name = "验证码题目：" + q;
            try
            {
                AutomationProperties.SetName(CapText, name);
                AutomationProperties.SetName(CapEntry, name + "。答案");
                AutomationProperties.SetHelpText(CapEntry, name);
            }
            catch { }
        }
    }

    /// <summary>
    /// The names are set again each time the answer field gets focus, so they match _capQuestion at
    /// that moment.
    /// </summary>
    private void OnCapEntryGotFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        SetCaptchaAccessibility();
    }

    /// <summary>
    /// Disables the new-question button during the request. On success it stores the id and
    /// question, clears the old answer, and shows and speaks the question. On failure it clears the
    /// id and question and shows the error. The finally block re-enables the button even if the
    /// call throws.
    /// </summary>
    private async Task NewCaptchaAsync()
    {
        NewCapBtn.IsEnabled = false;
        try
        {
            var (ok, capId, question, err) = await ForumClient.NewCaptchaAsync();
            if (ok)
            {
                _capId = capId;
                _capQuestion = question;
                CapEntry.Text = "";
                CapText.Text = "验证码：" + question;
                SetCaptchaAccessibility();
                Say("验证码：" + question);
            }
            else
            {
                _capId = "";
                _capQuestion = "";
                CapText.Text = "";
                SetCaptchaAccessibility();
                ShowMsg(err, true);
            }
        }
        finally { NewCapBtn.IsEnabled = true; }
    }

    /// <summary>
    /// Not awaited, so the click returns at once; the button stays disabled until the fetch ends.
    /// </summary>
    private void OnNewCapClick(object sender, RoutedEventArgs e) { e.Handled = true; _ = NewCaptchaAsync(); }
    private void OnBackClick(object sender, RoutedEventArgs e) { e.Handled = true; Nav.GoBack(); }

    private async void OnRegClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await DoRegisterAsync();
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure shows its message, focuses the offending
    /// control and stops. For example, the username " a " trims to "a", has length 1, and fails the
    /// first check. Passwords are not trimmed.
    /// </summary>
    private async Task DoRegisterAsync()
    {
        if (_busy) return;

        var u = (UserEntry.Text ?? "").Trim();
        var p = PassEntry.Password ?? "";
        var p2 = Pass2Entry.Password ?? "";
        var cap = (CapEntry.Text ?? "").Trim();

        if (u.Length < 2 || u.Length > 20) { ShowMsg("用户名需 2-20 个字符"); UserEntry.Focus(); return; }
        if (p.Length < 6) { ShowMsg("密码至少 6 位"); PassEntry.Focus(); return; }
        if (p2 != p) { ShowMsg("两次密码不一致"); Pass2Entry.Focus(); return; }
        if (cap.Length == 0) { ShowMsg("请填验证码"); CapEntry.Focus(); return; }
        if (!(AgreeBox.IsChecked ?? false)) { ShowMsg("请先阅读并同意《服务协议》"); AgreeBox.Focus(); return; }
        // An empty id means the last captcha fetch failed; no field gets focus, only the message
        // is shown.
        if (_capId.Length == 0) { ShowMsg("验证码取不到，请点“换一题”重试"); return; }

        // Set before the first await so the guard above applies during the whole request.
        _busy = true;
        RegBtn.IsEnabled = false;
        ShowMsg("正在注册…", false);
        try
        {
            var (ok, err) = await ForumClient.RegisterAsync(u, p, _capId, cap);
            if (!ok)
            {
                ShowMsg(err, true);
                // A rejected registration fetches a fresh question, which also clears the answer
                // field.
                await NewCaptchaAsync();
                return;
            }

            ShowMsg("注册成功，正在登录…", false);
            Say("注册成功，正在登录");
            // Login uses the same trimmed username and password that were just registered.
            var (lok, lerr) = await ForumClient.LoginAsync(u, p);
            if (lok)
            {
                try { Sound.PlaySystem("get_ok"); } catch { }
                Nav.GoHome();
            }
            else ShowMsg("注册成功，但自动登录失败：" + lerr + "  请返回登录页手动登录", true);
        }
        catch (Exception) { }
        finally
        {
            // Runs on every path, including the early return after a failed registration.
            _busy = false;
            RegBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Tab cycles UserEntry, PassEntry, Pass2Entry, CapEntry, NewCapBtn, AgreeBox, RegBtn, BackBtn
    /// and then UserEntry again; Shift+Tab walks the same list in reverse. Shift+Tab from
    /// UserEntry, or Tab from any unlisted element, lands on UserEntry.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            if (!shift)
            {
                if (UserEntry.IsKeyboardFocused) PassEntry.Focus();
                else if (PassEntry.IsKeyboardFocused) Pass2Entry.Focus();
                else if (Pass2Entry.IsKeyboardFocused) CapEntry.Focus();
                else if (CapEntry.IsKeyboardFocused) NewCapBtn.Focus();
                else if (NewCapBtn.IsKeyboardFocused) AgreeBox.Focus();
                else if (AgreeBox.IsKeyboardFocused) RegBtn.Focus();
                else if (RegBtn.IsKeyboardFocused) BackBtn.Focus();
                else UserEntry.Focus();
            }
            else
            {
                if (BackBtn.IsKeyboardFocused) RegBtn.Focus();
                else if (RegBtn.IsKeyboardFocused) AgreeBox.Focus();
                else if (AgreeBox.IsKeyboardFocused) NewCapBtn.Focus();
                else if (NewCapBtn.IsKeyboardFocused) CapEntry.Focus();
                else if (CapEntry.IsKeyboardFocused) Pass2Entry.Focus();
                else if (Pass2Entry.IsKeyboardFocused) PassEntry.Focus();
                else if (PassEntry.IsKeyboardFocused) UserEntry.Focus();
                else UserEntry.Focus();
            }
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Nav.GoBack();
        }
        else if (e.Key == Key.Up || e.Key == Key.Down)
        {
            // Up and Down are swallowed everywhere except the username and captcha fields.
            if (!UserEntry.IsKeyboardFocused && !CapEntry.IsKeyboardFocused)
                e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter moves to the next field, and in CapEntry it submits. On buttons and the
            // checkbox, Enter is left unhandled.
            if (UserEntry.IsKeyboardFocused) { e.Handled = true; PassEntry.Focus(); }
            else if (PassEntry.IsKeyboardFocused) { e.Handled = true; Pass2Entry.Focus(); }
            else if (Pass2Entry.IsKeyboardFocused) { e.Handled = true; CapEntry.Focus(); }
            else if (CapEntry.IsKeyboardFocused) { e.Handled = true; _ = DoRegisterAsync(); }
        }
        else if (e.Key == Key.Back && !UserEntry.IsKeyboardFocused && !CapEntry.IsKeyboardFocused
                 && !PassEntry.IsKeyboardFocused && !Pass2Entry.IsKeyboardFocused)
        {
            e.Handled = true;
            Nav.GoBack();
        }
    }
}
