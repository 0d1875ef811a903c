/*
 * Modal dialog offering reply, quote and cancel; the caller reads SelectedKind after it closes.
 * Enter stores the selected row's Kind, and Escape or Back stores "cancel". Both paths then set
 * DialogResult, which closes the dialog.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>回复操作弹窗：回复 / 引用 / 取消。</summary>
public partial class ReplyMenuWindow : Window
{
    /// <summary>弹窗关闭后选中的操作："reply" / "quote" / "cancel"。</summary>
    public string SelectedKind { get; private set; } = "cancel";

    private readonly List<MenuItem> _items = new()
    {
        new MenuItem { Name = "回复此楼", Kind = "reply" },
        new MenuItem { Name = "引用此楼", Kind = "quote" },
        new MenuItem { Name = "取消", Kind = "cancel" },
    };

    public ReplyMenuWindow()
    {
        InitializeComponent();
        UiKit.SkinTree(this, "ReplyMenuWindow");
        MenuList.ItemsSource = _items;
        MenuList.SelectedIndex = 0;
        Loaded += (s, e) => FocusIndex(0);
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // With no selected row, Enter is swallowed and the dialog stays open.
            if (MenuList.SelectedItem is MenuItem mi)
            {
                SelectedKind = mi.Kind;
                // DialogResult is true for cancel as well, so a true result from ShowDialog does
                // not mean an action was picked; only SelectedKind tells them apart.
                DialogResult = true;
            }
        }
        else if (e.Key == Key.Escape || e.Key == Key.Back)
        {
            e.Handled = true;
            SelectedKind = "cancel";
            DialogResult = true;
        }
    }

    private void FocusIndex(int index)
    {
        if (index < 0 || index >= _items.Count)
        {
            return;
        }

        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            // Same bounded retry as the overlay menu: up to 20 checks 30 ms apart, then it gives
            // up silently.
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

    public sealed class MenuItem
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public override string ToString() => Name;
    }
}
