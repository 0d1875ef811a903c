/*
 * Builds a pick list shown through MainWindow's overlay: the constructor copies (key, label) pairs
 * into MenuItem objects, and the Loaded handler binds them to MenuList and selects the first.
 * Because the list may have no item containers yet, focus is pushed repeatedly, by a queued
 * dispatcher call, by the Loaded handler and by timers from ScheduleRefocus. The key handler
 * treats Escape or Back as cancel, swallows Tab, and on Enter picks the selected item. Close hides
 * the overlay, raises Closed only on cancel, and removes the control from a Panel parent, guarded
 * by _closing; Show wires the callbacks and opens the overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace VelnoNex.Win
{
    // Bottom drawer shown as an overlay along the bottom edge of the frame to
    // provide a set of navigation / menu options the user picks from.
    public partial class BottomMenuControl : UserControl
    {
        /// <summary>
        /// ToString returns Label, so the list shows the label text, while Picked reports Key.
        /// </summary>
        public sealed class MenuItem
        {
            public string Key { get; set; } = "";
            public string Label { get; set; } = "";
            public override string ToString() => Label;
        }

        /// <summary>
        /// Raised after Close has run, with the chosen item's Key.
        /// </summary>
        public event Action<string>? Picked;       // key of chosen item
        public event Action? Closed;

        private readonly List<MenuItem> _items = new();
        /// <summary>
        /// Makes the Closed event and the removal from the parent happen at most once.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Counts RetryFocus attempts; FocusItem resets it and RetryFocus stops at 40.
        /// </summary>
        private int _focusTry;

        public BottomMenuControl(string title, IEnumerable<(string key, string label)> items)
        {
            InitializeComponent();
            UiKit.SkinTree(this, "BottomMenuControl");
            TitleText.Text = title ?? "";
            if (string.IsNullOrWhiteSpace(title))
                TitleText.Visibility = Visibility.Collapsed;

            foreach (var (key, label) in items)
                _items.Add(new MenuItem { Key = key, Label = label });

            Loaded += (_, _) =>
            {
                // Binds a copy of _items, not the field itself.
                MenuList.ItemsSource = new List<MenuItem>(_items);
                if (_items.Count > 0)
                {
                    MenuList.SelectedIndex = 0;
                    GrabFocus();
                    ScheduleRefocus();
                }
            };
            // Queued at Loaded priority as an extra focus attempt alongside the Loaded handler.
            Dispatcher.BeginInvoke(new Action(() => { if (_items.Count > 0) GrabFocus(); }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // Hard focus grab: gives focus to BOTH the ListBox and its first ListBoxItem.
        private void GrabFocus()
        {
            try
            {
                FocusManager.SetFocusedElement(this, MenuList);
                MenuList.Focus();
                Keyboard.Focus(MenuList);
                // ContainerFromIndex gives null until containers exist, so the item focus is
                // skipped then and left to the later retries.
                var container = MenuList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
                if (container != null)
                {
                    container.Focus();
                    if (!container.IsKeyboardFocused) Keyboard.Focus(container);
                }
            }
            catch { }
        }

        // Retries the focus grab several times over the first second, unless
        // keyboard focus already lies within the control.
        private void ScheduleRefocus()
        {
            // Six one-shot timers, with a delay of 0 run as 1 ms; each tick checks focus on its
            // own, so if focus is already inside at the 300 ms tick, that tick does nothing.
            int[] delays = { 0, 60, 150, 300, 600, 1000 };
            foreach (int d in delays)
            {
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(d == 0 ? 1 : d)
                };
                timer.Tick += (_, _) =>
                {
                    // Stopping first makes each timer fire only once.
                    timer.Stop();
                    if (IsKeyboardFocusWithin) return;
                    GrabFocus();
                };
                timer.Start();
            }
        }

        private void FocusItem(int index)
        {
            // Out-of-range indexes are ignored; with 3 items, index 3 returns at once.
            if (index < 0 || index >= _items.Count) return;
            _focusTry = 0;
            RetryFocus(index);
        }

        private void RetryFocus(int index)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Forces layout so that containers are generated before the lookup.
                    MenuList.UpdateLayout();
                    var c = MenuList.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                    if (c != null)
                    {
                        FocusManager.SetFocusedElement(this, c);
                        c.Focus();
                        Keyboard.Focus(c);
                        if (c.IsKeyboardFocused) return;
                    }
                }
                catch { }
                // Re-queues at ApplicationIdle until keyboard focus lands, up to 40 attempts; an
                // exception in the try also leads here.
                if (++_focusTry < 40) RetryFocus(index);
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        // Raw keyboard hooking: UserControl previews Escape/Back, Tab and Enter.
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape || e.Key == Key.Back)
            {
                e.Handled = true;
                Close(picked:false);
                return;
            }
            if (e.Key == Key.Tab)
            {
                // Tab is swallowed, so it cannot move focus out of the list.
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                if (MenuList.SelectedItem is MenuItem itm)
                {
                    // The key is read before Close; Close with picked true skips Closed, so only
                    // Picked fires.
                    string k = itm.Key;
                    Close(picked:true);
                    Picked?.Invoke(k);
                }
                return;
            }
        }

        public void Close(bool picked = false)
        {
            // Runs on every call; only the steps after the guard happen once.
            MainWindow.HideOverlay();
            if (_closing) return;
            _closing = true;
            if (!picked) Closed?.Invoke();
            // Removal happens only when the parent is a Panel.
            if (Parent is Panel p) p.Children.Remove(this);
        }

        // --- Convenience launchers ---
        public static void Show(string title, IEnumerable<(string key, string label)> items,
            Action<string> onPick, Action? onClosed = null)
        {
            var m = new BottomMenuControl(title, items);
            // onClosed is subscribed only when a callback is given.
            m.Picked += k => onPick(k);
            if (onClosed != null) m.Closed += onClosed;
            // Passes allowEsc false; Escape is handled by this control's own key handler as a
            // cancel.
            MainWindow.ShowOverlay(m, allowEsc: false);
        }
    }
}
