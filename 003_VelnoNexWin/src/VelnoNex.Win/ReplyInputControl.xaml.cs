/*
 * A reply box hosted inside the main window. When readOnlyText is given, it instead shows
 * read-only text with the OK and Cancel buttons hidden. OK raises Submitted with the box text; a
 * handler can set SubmitAccepted to false to keep the control open. Otherwise Close hides the main
 * window overlay, raises Closed and removes the control from its parent Panel. Focus is pushed to
 * ReplyBox repeatedly until it holds keyboard focus, and key handling provides closing, a Tab
 * cycle, and Enter-to-submit.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace VelnoNex.Win;

/// <summary> 嵌入主窗口的回复控件，避免弹出 Dialog 导致获取不到编辑框焦点 </summary>
public partial class ReplyInputControl : UserControl
{
    public event Action<string>? Submitted;
    public event Action? Closed;
    /// <summary>
    /// Reset to true just before Submitted is raised; a subscriber sets it to false during the
    /// event to reject the text.
    /// </summary>
    public bool SubmitAccepted { get; set; } = true;

    private readonly string _prompt;
    private readonly bool _singleLine;
    private readonly bool _readOnly;

    public ReplyInputControl(string prompt, bool singleLine = false, string? readOnlyText = null)
    {
        InitializeComponent();
        _prompt = prompt;
        _singleLine = singleLine;
        // Any non-null text, including an empty string, makes the control read-only.
        _readOnly = readOnlyText != null;
        UiKit.SkinTree(this, _readOnly ? "ReplyReadOnlyControl" : "ReplyInputControl");
        
        OkBtn.Content = UiKit.UiT("ok", "确定");
        CancelBtn.Content = UiKit.UiT("cancel", "取消");

        if (_readOnly)
        {
            ReplyBox.Text = readOnlyText;
            ReplyBox.IsReadOnly = true;
            ReplyBox.IsReadOnlyCaretVisible = true;
            ReplyBox.AcceptsReturn = true;
            ReplyBox.TextWrapping = TextWrapping.Wrap;
            OkBtn.Visibility = Visibility.Collapsed;
            CancelBtn.Visibility = Visibility.Collapsed;
        }

        // Applied after the read-only setup, so a read-only single-line control ends up without
        // wrapping or Enter-for-newline.
        if (singleLine)
        {
            UiKit.Sk<TextBox>(ReplyBox, "reply_box");
            ReplyBox.AcceptsReturn = false;
            ReplyBox.TextWrapping = TextWrapping.NoWrap;
        }

        PromptText.Text = prompt;
        AutomationProperties.SetName(ReplyBox, prompt + (_readOnly ? "，只读正文" : ""));

        // Focus is requested both on Loaded and through a dispatcher call at Loaded priority.
        Loaded += (_, _) => FocusReply();
        Dispatcher.BeginInvoke(() => FocusReply(), DispatcherPriority.Loaded);
    }

    public void FocusReply()
    {
        TryFocus(0);
    }

    /// <summary>
    /// Tries attempts 0 to 10, eleven in all. Each retry is queued at ApplicationIdle priority when
    /// ReplyBox still lacks keyboard focus or a call threw. After attempt 10 fails, no further
    /// retry is queued.
    /// </summary>
    private void TryFocus(int attempt)
    {
        try
        {
            FocusManager.SetFocusedElement(this, ReplyBox);
            ReplyBox.Focus();
            Keyboard.Focus(ReplyBox);
            if (!ReplyBox.IsKeyboardFocusWithin && attempt < 10)
                Dispatcher.BeginInvoke(() => TryFocus(attempt + 1), DispatcherPriority.ApplicationIdle);
        }
        catch
        {
            if (attempt < 10)
                Dispatcher.BeginInvoke(() => TryFocus(attempt + 1), DispatcherPriority.ApplicationIdle);
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        SubmitAccepted = true;
        Submitted?.Invoke(ReplyBox.Text ?? "");
        if (SubmitAccepted)
            Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The overlay is hidden and Closed is raised before the control leaves its parent. Removal
    /// only happens when the parent is a Panel.
    /// </summary>
    public void Close()
    {
        MainWindow.HideOverlay();
        Closed?.Invoke();
        if (Parent is Panel p) p.Children.Remove(this);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // In read-only mode, Escape and Backspace close the control wherever focus is.
        if (_readOnly)
        {
            if (e.Key == Key.Escape || e.Key == Key.Back)
            {
                e.Handled = true;
                Close();
                return;
            }
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
        else if (e.Key == Key.Tab)
        {
            e.Handled = true;
            // In read-only mode, Tab keeps focus in the text instead of moving to the hidden
            // buttons.
            if (_readOnly)
            {
                ReplyBox.Focus();
                return;
            }
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            CycleFocus(shift);
        }
        else if (e.Key == Key.Back)
        {
            // Backspace inside the box edits text; outside it, the control closes.
            if (!ReplyBox.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                Close();
            }
        }
        else if (e.Key == Key.Enter && !_readOnly)
        {
            // Enter on Cancel closes the control. In a multi-line box, Enter is left unhandled so
            // the TextBox can insert a newline. Anywhere else, including a single-line box and the
            // OK button, Enter submits.
            if (CancelBtn.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                Close();
            }
            else if (ReplyBox.IsKeyboardFocusWithin && !_singleLine)
            {
                return;
            }
            else
            {
                e.Handled = true;
                OnOk(this, new RoutedEventArgs());
            }
        }
    }

    /// <summary>
    /// Cycles ReplyBox, OkBtn, CancelBtn forward or in reverse; from any other element it goes to
    /// ReplyBox.
    /// </summary>
    private void CycleFocus(bool backward)
    {
        if (ReplyBox.IsKeyboardFocusWithin)
        {
            if (backward) CancelBtn.Focus();
            else OkBtn.Focus();
        }
        else if (OkBtn.IsKeyboardFocusWithin)
        {
            if (backward) ReplyBox.Focus();
            else CancelBtn.Focus();
        }
        else if (CancelBtn.IsKeyboardFocusWithin)
        {
            if (backward) OkBtn.Focus();
            else ReplyBox.Focus();
        }
        else
        {
            ReplyBox.Focus();
        }
    }
}
