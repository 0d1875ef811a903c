/*
 * A WPF editor for Markdown body text, made of a multi-line text box, a row of buttons that insert
 * sample markup at the caret, a read-only preview that can be toggled, and a hint line. All of
 * them are stacked in one panel. Refresh rebuilds the preview from the source each time it opens,
 * and again after each insert while it is visible. Value returns the raw Markdown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;

namespace VelnoNex.Win
{
    /// <summary>发帖/回复/论坛编辑正文：可插入 Markdown 标记并预览（标记不发给读屏，只渲染）。</summary>
    internal sealed class MdEditBox : ContentControl
    {
        /// <summary>
        /// Holds the Markdown source, which is the only text callers read back.
        /// </summary>
        private readonly TextBox _src;
        private readonly RichTextBox _view;
        private readonly TextBlock _tip;

        public MdEditBox(string dflt, string label, int h)
        {
            _src = new TextBox();
            _view = new RichTextBox { IsReadOnly = true, Visibility = Visibility.Collapsed };
            _tip = new TextBlock();
            var panel = new StackPanel();

            panel.Children.Add(new TextBlock { Text = (label.Length > 0 ? label : "正文") + "（Markdown：加粗、斜体、标题、列表、链接）", TextWrapping = TextWrapping.Wrap });
            _src.Text = dflt ?? "";
            _src.AcceptsReturn = true;
            _src.TextWrapping = TextWrapping.Wrap;
            _src.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // The height is at least 120: h = 80 gives 120, and h = 200 gives 200.
            _src.MinHeight = Math.Max(120, h);
            UiKit.Sk(_src, "form_input");
            AutomationProperties.SetName(_src, label.Length > 0 ? label : "Markdown 正文");
            panel.Children.Add(_src);

            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            void AddMarkButton(string text, string name)
            {
                var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0) };
                UiKit.Sk(b, "form_button");
                AutomationProperties.SetName(b, "插入" + name);
                b.Click += (s2, e2) =>
                {
                    int c = _src.CaretIndex;
                    // The insert position is clamped to the text length, so a stale caret cannot
                    // throw.
                    _src.Text = _src.Text.Insert(Math.Max(0, Math.Min(_src.Text.Length, c)), name);
                    // Replacing Text moves the caret, so it is put after the inserted mark; a
                    // 4-character mark inserted at caret 5 leaves it at 9.
                    _src.CaretIndex = c + name.Length;
                    _src.Focus();
                    // Keeps an open preview in step with the source.
                    if (_view.Visibility == Visibility.Visible) Refresh();
                };
                bar.Children.Add(b);
            }
            AddMarkButton("加粗", "**粗体**");
            AddMarkButton("斜体", "*斜体*");
            AddMarkButton("标题", "# 标题");
            AddMarkButton("列表", "- 一项");
            AddMarkButton("链接", "[文字](https://)");
            AddMarkButton("代码", "`代码`");
            var pr = new Button { Content = "预览" };
            UiKit.Sk(pr, "form_button");
            AutomationProperties.SetName(pr, "预览 Markdown 渲染结果");
            pr.Click += (s2, e2) =>
            {
                // Acts as a toggle. Opening renders first, then shows the preview and moves focus
                // to it.
                if (_view.Visibility == Visibility.Visible)
                    _view.Visibility = Visibility.Collapsed;
                else { Refresh(); _view.Visibility = Visibility.Visible; _view.Focus(); }
            };
            bar.Children.Add(pr);
            panel.Children.Add(bar);

            _view.MinHeight = Math.Max(120, h);
            UiKit.Sk(_view, "form_rich");
            AutomationProperties.SetName(_view, "预览");
            panel.Children.Add(_view);

            UiKit.Sk(_tip, "form_hint");
            _tip.Text = "提示：显示给读屏时会去掉星号等标记；存到服务端的是 Markdown 原文。";
            panel.Children.Add(_tip);

            Content = panel;
        }

        private void Refresh()
        {
            // If rendering throws, the previous preview document stays on screen.
            try { _view.Document = Md.ToDoc(_src.Text, 15); } catch { }
        }

        public string Value => _src.Text ?? "";
    }
}
