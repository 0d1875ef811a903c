/*
 * Selects a list item and moves keyboard focus to its container, retrying through the dispatcher
 * until WPF has generated that container. Item checks the list and the index, then Attempt
 * scrolls, forces layout and focuses the container. Attempt reschedules itself, with at most 12
 * attempts in total.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace VelnoNex.Win;

public static class ListFocus
{
    private const int MaxAttempts = 12;

    public static void Item(ListBox? list, int index)
    {
        if (list is null) return;
        if (index < 0 || index >= list.Items.Count) return;
        if (list.SelectedIndex != index) list.SelectedIndex = index;
        Attempt(list, index, 0);
    }

    private static void Attempt(ListBox list, int index, int attempt)
    {
        if (attempt >= MaxAttempts) return;
        // Gives up if the list is unloaded or hidden. The index is checked again because items may
        // change between attempts.
        if (!list.IsLoaded || !list.IsVisible) return;
        if (index < 0 || index >= list.Items.Count) return;

        var item = list.Items[index];
        try { list.ScrollIntoView(item); }
        catch { }
        try { list.UpdateLayout(); }
        catch { }

        if (list.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem box)
        {
            try { list.ScrollIntoView(item); } catch { }
            box.Focus();
            Keyboard.Focus(box);
            return;
        }

        // The first three retries run at Loaded priority and later ones at ApplicationIdle, so
        // pending layout work can finish first.
        var priority = attempt < 3 ? DispatcherPriority.Loaded : DispatcherPriority.ApplicationIdle;
        list.Dispatcher.BeginInvoke(new Action(() => Attempt(list, index, attempt + 1)), priority);
    }
}
