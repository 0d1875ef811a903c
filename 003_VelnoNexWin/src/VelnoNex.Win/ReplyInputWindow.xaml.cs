/*
 * A modal dialog that asks for reply text and focuses the edit box on Loaded and again on
 * ContentRendered. OK stores the text in Answer and sets DialogResult to true. Cancel, Escape, or
 * Backspace outside the box sets it to false.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>回复输入框：弹出后直接聚焦编辑区</summary>
public partial class ReplyInputWindow : Window
{
    /// <summary>
    /// Stays empty unless OK was pressed.
    /// </summary>
    public string Answer { get; private set; } = "";

    public ReplyInputWindow(string prompt)
    {
        InitializeComponent();
        UiKit.SkinTree(this, "ReplyInputWindow");
        OkBtn.Content = UiKit.UiT("ok", "确定");
        CancelBtn.Content = UiKit.UiT("cancel", "取消");
        PromptText.Text = prompt;
        AutomationProperties.SetName(ReplyBox, prompt);
        Loaded += (_, _) => FocusReply();
        ContentRendered += (_, _) => FocusReply();
    }

    public void FocusReply()
    {
        try
        {
            ReplyBox.Focus();
            Keyboard.Focus(ReplyBox);
        }
        catch { }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        Answer = ReplyBox.Text ?? "";
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            DialogResult = false;
        }
        else if (e.Key == Key.Back && !ReplyBox.IsKeyboardFocused)
        {
            e.Handled = true;
            DialogResult = false;
        }
    }
}
