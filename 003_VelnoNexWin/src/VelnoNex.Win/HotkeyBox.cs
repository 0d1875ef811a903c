/*
 * Builds a hotkey picker: a read-only text box that records the key combination pressed while it
 * has focus, a confirm button, and a hint line below them. Capture turns each key press into a
 * combo string through UiKit.ComboOf, stores it in Value and shows a readable form of it. Nothing
 * is applied until the button raises Confirmed, after which the parent reads Value.
 * UiKit.HotkeyCaptureActive is raised while the box holds keyboard focus, and is cleared on blur
 * or on confirm.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>只读录制框 + 确定 按钮：点击框 → 录任意组合键；点确定应用当前录到的。</summary>
internal sealed class HotkeyBox : StackPanel
{
    /// <summary>
    /// Read-only so typed characters never land in it; its text is set only from Pretty.
    /// </summary>
    private readonly TextBox _box;
    private readonly Button _ok;
    private readonly TextBlock _hint;

    /// <summary>当前录到的组合键字符串（如 "Ctrl+G" / "Alt+F1"），尚未应用，父级读取。</summary>
    public string Value { get; private set; }

    /// <summary>用户确认当前录制（点框后按下组合键，再点确定），父级应读取 Value 写入配置。</summary>
    public event Action Confirmed;

    public HotkeyBox(string value, string name)
    {
        Orientation = Orientation.Vertical;
        // A null initial value is kept as an empty string, which Pretty shows as 未设置.
        Value = value ?? "";

        _box = new TextBox
        {
            IsReadOnly = true,
            MinWidth = UiKit.Style("form_size", "hotkey"),
            Text = Pretty(Value),
        };
        UiKit.Sk(_box, "form_input");

        _ok = new Button { Content = "确定", Margin = new Thickness(UiKit.Style("form_spacing", "gap"), 0, 0, 0) };
        UiKit.Sk(_ok, "form_button");

        var c = new StackPanel { Orientation = Orientation.Horizontal };
        c.Children.Add(_box);
        c.Children.Add(_ok);
        Children.Add(c);

        _hint = new TextBlock { Text = "按一下快捷键组合，再点确定", Margin = new Thickness(0, 4, 0, 0) };
        Children.Add(_hint);
        _hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");

        // An empty name falls back to 快捷键 in the accessible label.
        AutomationProperties.SetName(_box, (name.Length > 0 ? name : "快捷键") + "，按一下要设置的组合键");
        AutomationProperties.SetName(_ok, "确定保存快捷键");

        _box.GotKeyboardFocus += (s, e) => UiKit.HotkeyCaptureActive = true;
        _box.LostKeyboardFocus += (s, e) => UiKit.HotkeyCaptureActive = false;
        _box.PreviewKeyDown += Capture;
        // Confirming leaves Value as last recorded, so the parent receives the most recent
        // accepted combo.
        _ok.Click += (s, e) => { UiKit.HotkeyCaptureActive = false; Confirmed?.Invoke(); };
    }

    private void Capture(object sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so combos
        // such as Alt+F1 are read from there.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier pressed on its own is swallowed without recording, so the box keeps waiting
        // for the non-modifier key of the combo.
        if (key == Key.LeftCtrl || key == Key.RightCtrl ||
            key == Key.LeftAlt || key == Key.RightAlt ||
            key == Key.LeftShift || key == Key.RightShift ||
            key == Key.LWin || key == Key.RWin) { e.Handled = true; return; }

        var combo = UiKit.ComboOf(e);
        // 单独按下 方向键/空格/回车/ESC/Tab 这类键作全局热键要么没效果要么冲突，这里拒绝，要求至少带一个修饰键（Ctrl/Alt/Shift/Win）
        var tail = combo.Split('+').Last();
        var bare = tail is "ESC" or "TAB" or "SPACE" or "ENTER" or "LEFT" or "RIGHT" or "UP" or "DOWN"
                           or "HOME" or "END" or "PAGEUP" or "PAGEDOWN" or "BACK";
        // The key is refused only when the combo has no '+': LEFT alone is rejected, while
        // CTRL+LEFT is recorded.
        if (bare && !combo.Contains('+'))
        {
            _hint.Text = "方向键、空格、回车这类键要配合 Ctrl、Alt、Shift 或 Win 使用";
            e.Handled = true;
            return;
        }
        // Value changes only here, and only for accepted combos; a rejected key keeps the previous
        // recording.
        Value = combo;
        _box.Text = Pretty(combo);
        _hint.Text = "已录制：" + Pretty(combo) + "，点确定保存";
        // Marked handled so the press is not passed on to other handlers.
        e.Handled = true;
    }

    /// <summary>把 "CTRL+ALT+G" 显示成 "Ctrl 加 Alt 加 G"；空串显示 未设置。</summary>
    private static string Pretty(string combo)
    {
        if (string.IsNullOrWhiteSpace(combo)) return "未设置";
        // Plain text substitution, e.g. "CTRL+ALT+G" becomes "Ctrl 加 Alt 加 G" and "ALT+UP" becomes
        // "Alt 加 上光标".
        return combo
            .Replace("CTRL", "Ctrl").Replace("ALT", "Alt").Replace("SHIFT", "Shift").Replace("WIN", "Win")
            .Replace("LEFT", "左光标").Replace("RIGHT", "右光标").Replace("UP", "上光标").Replace("DOWN", "下光标")
            .Replace("APPS", "菜单键")
            .Replace("+", " 加 ");
    }

    private void OnConfirmClick(object s, RoutedEventArgs e) { UiKit.HotkeyCaptureActive = false; Confirmed?.Invoke(); }
}
