/*
 * Reuses the dynamic page with the form action and supplies four nested input controls for form
 * fields. Each control exposes a string Value and a Changed event for the parent to submit. The
 * sort box raises Changed after every move. The spin box and time box raise it only when the
 * clamped or normalised value differs from the previous one. The date-time box raises it whenever
 * the date picker or its inner time box reports a change. Results are spoken through
 * MainWindow.Announce.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>表单页：按 key 向服务端 form 取表单规格，像 DynamicPagePage 一样画成整页。
/// 嵌套的排序框 / 数值框 / 时间框 / 日期时间框是 UiPage 表单控件（sort / spin / time / datetime）用的，
/// 和 HotkeyBox 一样：Value 是当前值，Changed 时父级把值提交给服务端。</summary>
public sealed class FormPage : DynamicPagePage
{
    /// <summary>
    /// Same page machinery, but the key is sent to the form action.
    /// </summary>
    public FormPage(string key) : base(key, "form") { }

    /// <summary>排序框：选中一项，Ctrl 加上下键把它上移 / 下移一位。Value 是按行拼起来的当前顺序。</summary>
    public sealed class SortBox : StackPanel
    {
        private readonly ListBox _list = new();

        /// <summary>
        /// Items joined by newlines: a list of a, b, c gives "a\nb\nc", and an empty list gives "".
        /// </summary>
        public string Value => string.Join("\n", _list.Items.Cast<string>());

        public event Action? Changed;

        public SortBox(List<string> values, string label)
        {
            foreach (var v in values) _list.Items.Add(v);
            UiKit.Sk(_list, "form_list");
            AutomationProperties.SetName(_list, (label.Length > 0 ? label : "排序") + "，Ctrl 加上下键调整顺序");
            _list.PreviewKeyDown += (_, e) =>
            {
                // Anything other than Ctrl+Up or Ctrl+Down passes through, so plain arrows keep
                // normal list navigation.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || (e.Key != Key.Up && e.Key != Key.Down)) return;
                e.Handled = true;
                // With three items and index 1 selected, Ctrl+Down gives to = 2; from index 2 it
                // would give 3, which the bounds check below rejects.
                int from = _list.SelectedIndex, to = from + (e.Key == Key.Down ? 1 : -1);
                // The key is already marked handled, so a blocked move at either end, or with
                // nothing selected, is swallowed rather than moving the selection.
                if (from < 0 || to < 0 || to >= _list.Items.Count) return;
                var item = _list.Items[from];
                _list.Items.RemoveAt(from);
                _list.Items.Insert(to, item);
                // Selection and focus follow the moved item, so repeated Ctrl+arrow presses keep
                // moving the same item.
                ListFocus.Item(_list, to);
                // The announced position is one-based.
                MainWindow.Announce(item + "，移到第 " + (to + 1) + " 位");
                Changed?.Invoke();
            };
            Children.Add(_list);
        }
    }

    /// <summary>数值框：上下键按 step 增减，也可直接输入再回车；超出 min 到 max 时取边界。</summary>
    public sealed class SpinBox : StackPanel
    {
        /// <summary>
        /// Starts as the constructor's string exactly as given; only set() replaces it, always with
        /// a clamped number.
        /// </summary>
        public string Value { get; private set; }

        public event Action? Changed;

        public SpinBox(string value, int min, int max, int step)
        {
            Value = value;
            var box = new TextBox { Text = value };
            UiKit.Sk(box, "form_input");
            AutomationProperties.SetName(box, "数值，" + min + " 到 " + max + "，上下键调整");
            // Current number is the typed text if it parses, else the last Value if that parses,
            // else min; for example, text "abc" with Value "7" yields 7.
            int now() => int.TryParse(box.Text.Trim(), out var n) ? n : int.TryParse(Value, out var old) ? old : min;
            void set(int n)
            {
                // Clamps into [min, max]: with min 0 and max 10, 12 becomes "10".
                var v = Math.Max(min, Math.Min(max, n)).ToString();
                box.Text = v;
                box.CaretIndex = v.Length;
                // The text is rewritten even when the value is unchanged, so stray input is
                // replaced by the clamped number without raising Changed.
                if (v == Value) return;
                Value = v;
                MainWindow.Announce(v);
                Changed?.Invoke();
            }
            box.PreviewKeyDown += (_, e) =>
            {
                // Up adds step and Down subtracts it, starting from whatever number is currently
                // typed.
                if (e.Key == Key.Up || e.Key == Key.Down) { e.Handled = true; set(now() + (e.Key == Key.Up ? step : -step)); }
                else if (e.Key == Key.Enter) { e.Handled = true; set(now()); }
            };
            // Leaving the box commits the typed value, the same as pressing Enter.
            box.LostKeyboardFocus += (_, _) => set(now());
            Children.Add(box);
        }
    }

    /// <summary>时间框（HH:mm）：时、分两个输入框；回车或焦点离开整个框时补零、取范围内的值。</summary>
    public sealed class TimeBox : StackPanel
    {
        /// <summary>
        /// Always in HH:mm form after construction, because it is assigned only from norm().
        /// </summary>
        public string Value { get; private set; }

        public event Action? Changed;

        public TimeBox(string value)
        {
            Orientation = Orientation.Horizontal;
            // A value without a colon puts the whole string in the hour box and "00" in the minute
            // box.
            var parts = value.Split(':');
            var hh = new TextBox { Text = parts[0], TextAlignment = TextAlignment.Center };
            var mm = new TextBox { Text = parts.Length > 1 ? parts[1] : "00", TextAlignment = TextAlignment.Center };
            UiKit.Sk(hh, "time_box"); UiKit.Sk(mm, "time_box");
            AutomationProperties.SetName(hh, "时");
            AutomationProperties.SetName(mm, "分");
            string norm()
            {
                // Text that does not parse leaves h or m at 0, so "ab" becomes "00".
                int.TryParse(hh.Text, out var h); int.TryParse(mm.Text, out var m);
                // Clamped and zero-padded: "7" becomes "07", 30 hours becomes "23", and 75 minutes
                // becomes "59".
                hh.Text = Math.Max(0, Math.Min(23, h)).ToString("00");
                mm.Text = Math.Max(0, Math.Min(59, m)).ToString("00");
                return hh.Text + ":" + mm.Text;
            }
            void commit()
            {
                var v = norm();
                if (v == Value) return;
                Value = v;
                Changed?.Invoke();
            }
            // The first normalisation also rewrites both boxes; nothing is subscribed to Changed
            // yet.
            Value = norm();
            foreach (var b in new[] { hh, mm })
                b.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; commit(); } };
            // Fires only when focus leaves the whole panel, so moving between the hour and minute
            // boxes does not commit.
            IsKeyboardFocusWithinChanged += (_, _) => { if (!IsKeyboardFocusWithin) commit(); };
            var l1 = new TextBlock { Text = UiKit.UiT("hour", "时") }; UiKit.Sk(l1, "time_label");
            var l2 = new TextBlock { Text = UiKit.UiT("minute", "分") }; UiKit.Sk(l2, "time_label");
            Children.Add(hh); Children.Add(l1); Children.Add(mm); Children.Add(l2);
        }
    }

    /// <summary>日期时间框（yyyy-MM-dd HH:mm）：日期选择器加一个时间框，任一部分改了就算改了。</summary>
    public sealed class DateTimeBox : StackPanel
    {
        private readonly DatePicker _date = new();
        private readonly TimeBox _time;

        /// <summary>
        /// With no date selected, the leading space is trimmed and only the HH:mm part remains.
        /// </summary>
        public string Value => ((_date.SelectedDate?.ToString("yyyy-MM-dd") ?? "") + " " + _time.Value).Trim();

        public event Action? Changed;

        public DateTimeBox(string value)
        {
            Orientation = Orientation.Horizontal;
            // Only the first ten characters are parsed as the date, using the current culture;
            // shorter input leaves no date selected.
            if (DateTime.TryParse(value.Length >= 10 ? value[..10] : "", out var d)) _date.SelectedDate = d;
            // The time part starts at index 11, skipping the separator at index 10; a value of 11
            // characters or fewer starts at "00:00".
            _time = new TimeBox(value.Length > 11 ? value[11..] : "00:00");
            AutomationProperties.SetName(_date, "日期");
            // Raised on any change of the date selection, with no comparison to the previous
            // Value.
            _date.SelectedDateChanged += (_, _) => Changed?.Invoke();
            _time.Changed += () => Changed?.Invoke();
            Children.Add(_date);
            Children.Add(_time);
        }
    }
}
