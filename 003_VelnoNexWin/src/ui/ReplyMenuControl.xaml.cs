/*
 * Shows a keyboard-driven list of reply actions inside the main window's overlay and reports the
 * chosen action through the Selected event. The constructor turns (name, kind) pairs into list
 * rows. When there is at least one row, it selects the first and focuses it once the control has
 * loaded. Enter reports the selected row's Kind, and Escape or Back reports "cancel". Both keys
 * then call Close, which hides the overlay and detaches the control from its parent panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelnoNex.Win;

namespace VelnoNex.Win
{
/// <summary>回复操作菜单：回复 / 引用 / 取消。以 UserControl 嵌入主窗口的覆盖层。</summary>
public partial class ReplyMenuControl : UserControl
{
    /// <summary>
    /// One menu row: the list displays Name through ToString, and Kind is the value passed to
    /// Selected.
    /// </summary>
    public sealed class MenuItem
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public override string ToString() => Name;
    }

    /// <summary>
    /// Raised with the chosen Kind or "cancel" before Close runs, so handlers see the control still
    /// attached.
    /// </summary>
    public event Action<string>? Selected;
    private readonly List<MenuItem> _items;

    public ReplyMenuControl(IEnumerable<(string name, string kind)> items)
    {
        InitializeComponent();
        UiKit.SkinTree(this, "ReplyMenuControl");
        _items = items.Select(i => new MenuItem { Name = i.name, Kind = i.kind }).ToList();
        MenuList.ItemsSource = _items;
        if (_items.Count > 0)
        {
            MenuList.SelectedIndex = 0;
            Loaded += (s, e) => FocusIndex(0);
        }
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // With no selected row, Enter is swallowed and the menu stays open.
            if (MenuList.SelectedItem is MenuItem mi)
            {
                Selected?.Invoke(mi.Kind);
                Close();
            }
        }
        else if (e.Key == Key.Escape || e.Key == Key.Back)
        {
            e.Handled = true;
            Selected?.Invoke("cancel"); // 取消
            Close();
        }
    }

    public void Close()
    {
        MainWindow.HideOverlay();
        // Only a Panel parent can drop the control; under any other parent it stays in the tree
        // after the overlay is hidden.
        if (Parent is Panel p)
        {
            p.Children.Remove(this);
        }
    }

    private void FocusIndex(int index)
    {
        if (index < 0 || index >= _items.Count)
        {
            return;
        }

        // 延后到容器生成完成后再 Focus，键盘用户才能直接操作菜单
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Looks for the row's container up to 20 times, 30 ms apart, and gives up silently if
            // none appears.
            for (int i = 0; i < 20; i++)
            {
                if (MenuList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem item)
                {
                    item.Focus();
                    return;
                }

                System.Threading.Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
}
