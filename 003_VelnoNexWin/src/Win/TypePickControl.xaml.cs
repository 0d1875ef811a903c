/*
 * Shows a list of strings as an overlay and reports the choice through Picked. It reports the
 * selected index on OK or Enter, and -1 on Cancel, Escape or Backspace. Each outcome then calls
 * Close, which hides the main window's overlay and removes the control from its parent panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

// 类型选择弹层：整块覆盖在主界面上，关掉时从父容器里摘下来。
public partial class TypePickControl : UserControl
{
    /// <summary>
    /// With no handler attached, the choice is dropped but the control still closes.
    /// </summary>
    public event Action<int>? Picked; // index; -1 若取消
    private readonly List<string> _items = new();

    public TypePickControl(List<string> items)
    {
        InitializeComponent();
        UiKit.SkinTree(this, "TypePickControl");
        OkBtn.Content = UiKit.UiT("ok", "确定");
        CancelBtn.Content = UiKit.UiT("cancel", "取消");
        // Replaces the empty initial list with the caller's own list, so FocusIndex bounds-checks
        // against what TypeList shows.
        _items = items;
        TypeList.ItemsSource = items;
        if (items.Count > 0)
        {
            TypeList.SelectedIndex = 0;
            // Focus waits for Loaded because item containers are generated only after the control
            // is in the visual tree.
            Loaded += (_, _) => FocusIndex(0);
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // With nothing selected, OK reports -1, the same value as Cancel.
        Picked?.Invoke(TypeList.SelectedIndex >= 0 ? TypeList.SelectedIndex : -1);
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Picked?.Invoke(-1);
        Close();
    }

    public void Close()
    {
        MainWindow.HideOverlay();
        // Removal happens only when the control is hosted directly in a Panel; otherwise it stays
        // in the tree after the overlay is hidden.
        if (Parent is Panel panel)
            panel.Children.Remove(this);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // The click handlers ignore their arguments, so the key paths pass null to reuse them.
            OnOk(null!, null!);
            return;
        }
        if (e.Key == Key.Escape || e.Key == Key.Back)
        {
            e.Handled = true;
            OnCancel(null!, null!);
            return;
        }
    }

    private void FocusIndex(int index)
    {
        if (index < 0 || index >= _items.Count) return;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Polls up to 20 times, 30 ms apart, for the row's container before giving up.
            for (var i = 0; i < 20; i++)
            {
                if (TypeList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem item)
                {
                    item.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
