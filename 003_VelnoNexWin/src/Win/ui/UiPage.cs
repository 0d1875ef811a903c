/*
 * Keyboard, mouse and focus handlers for generated page controls. Each small context class holds
 * the controls and settings one handler needs. Form contexts send edits through a shared
 * FormCommitContext: if an action is set, the field's value is merged into its parameters and the
 * action is run; otherwise the page jumps to a view. Card and pill contexts move focus between
 * list items and their buttons, and redraw border highlights when keyboard focus enters or leaves.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelnoNex.Win;

public static partial class UiPage
{
    private sealed partial class PillNavContext
    {
        /// <summary>
        /// Moves the selection by delta and clamps it to the list bounds. Left and Right step by 1,
        /// Up and Down step by cols, so the list works as a grid. Example: with 3 items, selection
        /// 2 and cols 4, Down computes min(2, 6) = 2, so the selection stays put.
        /// </summary>
        internal void Move(int delta)
        {
            if (lb.Items.Count == 0)
            {
                return;
            }
            // When nothing is selected (SelectedIndex -1), the move starts from the first item.
            int cur = lb.SelectedIndex >= 0 ? lb.SelectedIndex : 0;
            int next = Math.Max(0, Math.Min(lb.Items.Count - 1, cur + delta));
            lb.SelectedIndex = next;
            // Focus follows the selection, so keyboard focus and the selected item stay in step.
            if (lb.Items[next] is ListBoxItem nextItem)
            {
                nextItem.Focus();
            }
            RefreshAfterNavigation();
        }

        internal void OnPreviewKeyDown(object s2, KeyEventArgs e2)
        {
            // Maps arrow keys to index deltas. Any other key gives 0 and falls through to the
            // Enter/Space handling below.
            int d = e2.Key switch
            {
                Key.Left => -1,
                Key.Right => 1,
                Key.Up => -cols,
                Key.Down => cols,
                _ => 0,
            };
            if (d != 0)
            {
                e2.Handled = true;
                Move(d);
                return;
            }
            if (e2.Key != Key.Enter && e2.Key != Key.Space)
            {
                return;
            }
            if (lb.SelectedItem is not ListBoxItem cur)
            {
                return;
            }
            // Enter or Space first flips the toggle stored in states for this item, with null
            // counting as unchecked. The item is then activated even if it has no entry in states.
            if (states.TryGetValue(cur, out var tstate))
            {
                tstate.Item1.IsChecked = !tstate.Item1.IsChecked.GetValueOrDefault();
            }
            e2.Handled = true;
            ActivateItem(cur);
        }

        /// <summary>
        /// Each time the list takes focus, the selection goes back to the first item rather than
        /// the last one used.
        /// </summary>
        internal void OnGotFocus(object s2, RoutedEventArgs e2)
        {
            if (lb.Items.Count == 0)
            {
                return;
            }
            lb.SelectedIndex = 0;
            if (lb.Items[0] is ListBoxItem item0)
            {
                item0.Focus();
            }
            RefreshAfterNavigation();
        }
    }

    private sealed class PillItemContext
    {
        public ListBoxItem item;
        public PillNavContext nav;

        /// <summary>
        /// Selects and focuses the item before activating it, so a click activates the same item
        /// the keyboard would.
        /// </summary>
        internal void OnActivate(object s2, RoutedEventArgs e2)
        {
            nav.lb.SelectedItem = item;
            item.Focus();
            nav.ActivateItem(item);
        }

        /// <summary>
        /// A mouse press only selects and focuses. Activation comes from OnActivate.
        /// </summary>
        internal void OnMouseDown(object s2, MouseButtonEventArgs e2)
        {
            nav.lb.SelectedItem = item;
            item.Focus();
        }

        internal void OnGotKeyboardFocus(object s2, KeyboardFocusChangedEventArgs e2)
        {
            if (nav.lb.SelectedItem != item)
            {
                nav.lb.SelectedItem = item;
            }
        }

        /// <summary>
        /// Runs only when focus moves into this item. It then repaints every item in nav.states:
        /// selected items, and their Item2 text, get the selected brushes, and all others get the
        /// normal ones.
        /// </summary>
        internal void OnFocusWithinChanged(object s2, DependencyPropertyChangedEventArgs e2)
        {
            if (!item.IsKeyboardFocusWithin)
            {
                return;
            }
            if (nav.lb.SelectedItem != item)
            {
                nav.lb.SelectedItem = item;
            }
            foreach (var pair in nav.states)
            {
                bool selected = pair.Key.IsSelected;
                pair.Key.Background = selected ? nav.selectedBg : nav.normalBg;
                pair.Key.Foreground = selected ? nav.selectedFg : nav.normalFg;
                pair.Value.Item2.Foreground = selected ? nav.selectedFg : nav.normalFg;
            }
        }
    }

    private sealed class DetailListContext
    {
        public TextBox editor;
        public ListBox list;

        /// <summary>
        /// Shows the selected item's Tag text in the editor. With no selection it shows a fixed
        /// prompt, and a null Tag shows an empty string. The editor scrolls to the top so each new
        /// entry is read from its start.
        /// </summary>
        internal void ShowSelected()
        {
            editor.Text = list.SelectedItem is not ListBoxItem selected ? "请选择左侧条目" : selected.Tag?.ToString() ?? "";
            editor.ScrollToHome();
        }

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowSelected();
        }

        /// <summary>
        /// Right arrow moves focus from the list into the editor, so the list and the detail form
        /// one left-to-right pair.
        /// </summary>
        internal void OnListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Right)
            {
                return;
            }
            editor.Focus();
            e.Handled = true;
        }

        /// <summary>
        /// Selects the first entry on load if there is one and nothing is selected yet, so the
        /// editor never starts out stale.
        /// </summary>
        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (list.Items.Count > 0 && list.SelectedIndex < 0)
            {
                list.SelectedIndex = 0;
            }
            ShowSelected();
        }
    }

    /// <summary>
    /// Shared commit target for one form field. key is the parameter name the field's value is
    /// stored under. act, prm and view decide what a commit does. tab, when 0 or more, becomes the
    /// control's TabIndex.
    /// </summary>
    private sealed class FormCommitContext
    {
        public string act;
        public string prm;
        public Action<string> say;
        public string view;
        public int tab;
        public string key;

        /// <summary>
        /// If act is set, merges k=value into prm and runs act, then stops. Otherwise, with a view
        /// and a ViewJump handler, it jumps to that view. With neither set, it does nothing.
        /// </summary>
        internal void Commit(string k, string value)
        {
            if (act.Length > 0)
            {
                UiKit.GoOrRun(act, Merge(prm, k, value), say);
                return;
            }
            if (view.Length > 0 && UiKit.ViewJump != null)
            {
                UiKit.ViewJump.Invoke(view);
            }
        }

        /// <summary>
        /// Same as Commit, but merges two key/value pairs in order before running the action.
        /// </summary>
        internal void Commit2(string k1, string v1, string k2, string v2)
        {
            if (act.Length > 0)
            {
                UiKit.GoOrRun(act, Merge(Merge(prm, k1, v1), k2, v2), say);
                return;
            }
            if (view.Length > 0 && UiKit.ViewJump != null)
            {
                UiKit.ViewJump.Invoke(view);
            }
        }

        internal void ApplyTab(Control c)
        {
            if (tab >= 0)
            {
                c.TabIndex = tab;
            }
        }

        /// <summary>
        /// The caption uses the opposite priority from Commit: view first, then act with the
        /// unmerged prm.
        /// </summary>
        internal void OnCaptionClick(object s, RoutedEventArgs e)
        {
            if (view.Length > 0 && UiKit.ViewJump != null)
            {
                UiKit.ViewJump.Invoke(view);
                return;
            }
            if (act.Length > 0)
            {
                UiKit.GoOrRun(act, prm, say);
            }
        }
    }

    private sealed class TextCommitContext
    {
        public TextBox box;
        public FormCommitContext form;

        /// <summary>
        /// Ctrl+Enter commits the text. A plain Enter is not handled here and stays with the
        /// TextBox.
        /// </summary>
        internal void OnPreviewKeyDown(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                form.Commit(form.key, box.Text);
            }
        }
    }

    private sealed class MdCommitContext
    {
        public MdEditBox md;
        public FormCommitContext form;

        internal void OnPreviewKeyDown(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                form.Commit(form.key, md.Value);
            }
        }
    }

    private sealed class ChecksCommitContext
    {
        public List<(CheckBox, string)> boxes;
        public FormCommitContext form;

        /// <summary>
        /// Every check or uncheck commits the full set of checked values, not just the box that
        /// changed.
        /// </summary>
        internal void OnChecked(object s, RoutedEventArgs e)
        {
            form.Commit(form.key, CheckedValues(boxes));
        }

        internal void OnUnchecked(object s, RoutedEventArgs e)
        {
            form.Commit(form.key, CheckedValues(boxes));
        }
    }

    private sealed class HotkeyCommitContext
    {
        public HotkeyBox hb;
        public FormCommitContext form;

        internal void OnChange()
        {
            form.Commit(form.key, hb.Value);
        }
    }

    private sealed class PairCommitContext
    {
        /// <summary>
        /// While loading is true, selection changes from filling the combos send nothing. Whoever
        /// fills the combos must clear it afterwards.
        /// </summary>
        public bool loading;
        public ComboBox first;
        public ComboBox second;
        public FormCommitContext form;

        internal void Commit()
        {
            if (loading)
            {
                return;
            }
            // The two combos are always sent together, under key and key + "_2".
            form.Commit2(form.key, ComboValue(first), form.key + "_2", ComboValue(second));
        }

        internal void OnFirstChanged(object s, SelectionChangedEventArgs e)
        {
            Commit();
        }

        internal void OnSecondChanged(object s, SelectionChangedEventArgs e)
        {
            Commit();
        }
    }

    private sealed class MultiCommitContext
    {
        public ListBox lb;
        public FormCommitContext form;

        /// <summary>
        /// Enter commits the current selection in the multi-select list and is marked handled.
        /// </summary>
        internal void OnPreviewKeyDown(object s, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            e.Handled = true;
            form.Commit(form.key, SelectedValues(lb));
        }
    }

    private sealed class SortCommitContext
    {
        public FormPage.SortBox sb;
        public FormCommitContext form;

        internal void OnChange()
        {
            form.Commit(form.key, sb.Value);
        }
    }

    private sealed class SpinCommitContext
    {
        public FormPage.SpinBox sp;
        public FormCommitContext form;

        internal void OnChange()
        {
            form.Commit(form.key, sp.Value);
        }
    }

    private sealed class RichTextCommitContext
    {
        public RichTextBox rtb;
        public WrapPanel bar;
        public FormCommitContext form;

        /// <summary>
        /// Adds a formatting button to the bar. The button's visible content is text, and tip is
        /// its automation name for screen readers. On click it returns focus to the rich text box
        /// and runs the command with the box as target, so the command acts on the box's selection.
        /// </summary>
        internal void FmtBtn(string text, string tip, RoutedUICommand cmd)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0) };
            UiKit.Sk(b, "form_button");
            AutomationProperties.SetName(b, tip);
            b.Click += (s, e) => { rtb.Focus(); cmd.Execute(null, rtb); };
            bar.Children.Add(b);
        }

        internal void OnPreviewKeyDown(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                form.Commit(form.key, RichText(rtb));
            }
        }
    }

    private sealed class TimeCommitContext
    {
        public FormPage.TimeBox tb;
        public FormCommitContext form;

        internal void OnChange()
        {
            form.Commit(form.key, tb.Value);
        }
    }

    private sealed class DateTimeCommitContext
    {
        public FormPage.DateTimeBox dt;
        public FormCommitContext form;

        internal void OnChange()
        {
            form.Commit(form.key, dt.Value);
        }
    }

    private sealed class ActionContext
    {
        public string view;
        public Action<string> say;
        public string act;
        public string prm;

        /// <summary>
        /// The caption routes a view through GoOrRun with empty parameters. OnMouseClick below uses
        /// ViewJump for the view instead.
        /// </summary>
        internal void OnCaptionClick(object sender, RoutedEventArgs e)
        {
            if (view.Length > 0)
            {
                UiKit.GoOrRun(view, "", say);
                return;
            }
            if (act.Length > 0)
            {
                UiKit.GoOrRun(act, prm, say);
            }
        }

        internal void OnMouseClick(object s, MouseButtonEventArgs e)
        {
            if (view.Length > 0 && UiKit.ViewJump != null)
            {
                UiKit.ViewJump.Invoke(view);
                return;
            }
            if (act.Length > 0)
            {
                UiKit.GoOrRun(act, prm, say);
            }
        }
    }

    private sealed class FocusTextContext
    {
        public A11yFocusText focusText;

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Focus is queued on the dispatcher at Input priority rather than set inside Loaded,
            // so it runs after the current Loaded processing has finished.
            focusText.Dispatcher.BeginInvoke(new Action(FocusNow), DispatcherPriority.Input);
        }

        internal void FocusNow()
        {
            Keyboard.Focus(focusText);
        }
    }

    private sealed class CardContext
    {
        public JsonElement row;
        public CardListContext list;

        /// <summary>
        /// A mouse-up on the card runs its act. The params are passed as raw JSON text only when
        /// they are a JSON object; otherwise an empty string is passed.
        /// </summary>
        internal void OnCardMouseUp(object s3, MouseButtonEventArgs e3)
        {
            string act = UiKit.Str(row, "act");
            string prm = row.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object ? p.GetRawText() : "";
            if (act.Length > 0)
            {
                UiKit.GoOrRun(act, prm, list.action.say);
            }
        }
    }

    private sealed class CardItemContext
    {
        public string buttonAct;
        public string buttonParams;
        public ListBoxItem item;
        public Border card;
        public Brush focusBrush;
        public Brush borderBrush;
        public CardContext cardContext;

        internal void OnButtonClick(object s3, RoutedEventArgs e3)
        {
            if (buttonAct.Length > 0)
            {
                UiKit.GoOrRun(buttonAct, buttonParams, cardContext.list.action.say);
            }
        }

        /// <summary>
        /// Left arrow on the card's button sends focus back to its list item.
        /// ActionButtonContext.OnItemKeyDown handles the Right arrow the other way.
        /// </summary>
        internal void OnButtonKeyDown(object s3, KeyEventArgs e3)
        {
            if (e3.Key != Key.Left)
            {
                return;
            }
            item.Focus();
            e3.Handled = true;
        }

        /// <summary>
        /// A highlighted card gets the focus brush at 2px, and an unhighlighted one its normal
        /// border at 1px.
        /// </summary>
        internal void SetHighlight(bool on)
        {
            if (on)
            {
                card.BorderBrush = focusBrush;
                card.BorderThickness = new Thickness(2);
                return;
            }
            card.BorderBrush = borderBrush;
            card.BorderThickness = new Thickness(1);
        }

        internal void OnGotFocus(object sender, RoutedEventArgs e)
        {
            SetHighlight(true);
        }

        internal void OnLostFocus(object sender, RoutedEventArgs e)
        {
            SetHighlight(false);
        }

        /// <summary>
        /// The card stays highlighted while its item is selected, even after focus has moved
        /// elsewhere.
        /// </summary>
        internal void OnFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SetHighlight(item.IsSelected || item.IsKeyboardFocusWithin);
        }
    }

    private sealed class ActionButtonContext
    {
        public Button action;

        internal void OnItemKeyDown(object s3, KeyEventArgs e3)
        {
            if (e3.Key != Key.Right)
            {
                return;
            }
            action.Focus();
            e3.Handled = true;
        }
    }

    private sealed class ButtonContext
    {
        public bool doClose;
        public (string, string, string, string) buttonSpec;
        public string nm;
        public ActionContext action;

        /// <summary>
        /// Hides the overlay first when doClose is set, ignoring any exception. Then the first
        /// available route is taken: view jump, buttonSpec.Item2 run with Item3 as parameters, or
        /// announcing nm through say.
        /// </summary>
        internal void OnClick(object s, RoutedEventArgs e)
        {
            if (doClose)
            {
                try { MainWindow.HideOverlay(); } catch { }
            }
            if (action.view.Length > 0 && UiKit.ViewJump != null)
            {
                UiKit.ViewJump.Invoke(action.view);
                return;
            }
            if (buttonSpec.Item2.Length > 0)
            {
                UiKit.GoOrRun(buttonSpec.Item2, buttonSpec.Item3, action.say);
                return;
            }
            action.say?.Invoke(nm);
        }
    }

    private sealed class TextEnterContext
    {
        public string key;
        public TextBox box;
        public ActionContext action;

        /// <summary>
        /// Enter is always consumed, even when no action is set. With an action, the box text is
        /// merged under key.
        /// </summary>
        internal void OnKeyDown(object s, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            e.Handled = true;
            if (action.act.Length > 0)
            {
                UiKit.GoOrRun(action.act, MergeParams(action.prm, key, box.Text), action.say);
            }
        }
    }

    private sealed class PillTextContext
    {
        public bool multi;
        public string key;
        public TextBox box;
        public Border pill;
        public ActionContext action;

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            // In a multi-line pill, Shift+Enter is not handled here, so the TextBox can take it. A
            // plain Enter submits.
            if (multi && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                return;
            }
            e.Handled = true;
            if (action.act.Length > 0)
            {
                UiKit.GoOrRun(action.act, MergeParams(action.prm, key, box.Text), action.say);
            }
        }

        /// <summary>
        /// Thickens the pill border with the focus-ring brush while focus is anywhere inside it.
        /// </summary>
        internal void OnFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool focused = pill.IsKeyboardFocusWithin;
            pill.BorderBrush = focused ? UiKit.Tb("FocusRing") : UiKit.Tb("CardBorder");
            pill.BorderThickness = new Thickness(focused ? 2 : 1);
        }
    }

    private sealed class MetaItemContext
    {
        public ListBoxItem metaItem;
        public Border metaCapsule;

        internal void OnFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool focused = metaItem.IsKeyboardFocusWithin;
            metaCapsule.BorderBrush = focused ? UiKit.Tb("FocusRing") : UiKit.Tb("CardBorder");
            metaCapsule.BorderThickness = new Thickness(focused ? 2 : 1);
        }
    }

    private sealed class PillComboContext
    {
        public ComboBox cb;
        public string key;
        public Border pill;
        public ActionContext action;

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (action.act.Length == 0 || cb.SelectedItem is not ComboBoxItem selected)
            {
                return;
            }
            // The submitted value prefers the item's Tag, then its Content text, then an empty
            // string.
            string value = selected.Tag?.ToString() ?? selected.Content?.ToString() ?? "";
            UiKit.GoOrRun(action.act, MergeParams(action.prm, key, value), action.say);
        }

        internal void OnFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool focused = pill.IsKeyboardFocusWithin;
            pill.BorderBrush = focused ? UiKit.Tb("FocusRing") : UiKit.Tb("CardBorder");
            pill.BorderThickness = new Thickness(focused ? 2 : 1);
        }
    }

    private sealed class BirthdayContext
    {
        public ComboBox showCombo;
        public ComboBox yearCombo;
        public ComboBox monthCombo;
        public ComboBox dayCombo;
        public int thisYear;
        public string lastBirthdayValue;
        public StackPanel datePanel;
        public Border pill;
        public ActionContext action;

        internal string CurrentValue()
        {
            // Builds a snapshot key of all four combos. Example: index 0, year text 1990, month
            // text 5 and day text 12 give "0|1990|5|12". Commit uses this key to skip repeats.
            return showCombo.SelectedIndex.ToString() + "|" + yearCombo.Text + "|" + monthCombo.Text + "|" + dayCombo.Text;
        }

        /// <summary>
        /// Succeeds only when all three texts parse as integers, the year is between 1900 and
        /// thisYear, and the day fits the month. Example: month 2 in a non-leap year has 28 days,
        /// so day 29 fails.
        /// </summary>
        internal bool TryGetDate(out int year, out int month, out int day)
        {
            year = month = day = 0;
            return int.TryParse(yearCombo.Text, out year)
                && int.TryParse(monthCombo.Text, out month)
                && int.TryParse(dayCombo.Text, out day)
                && year >= 1900 && year <= thisYear
                && month >= 1 && month <= 12
                && day >= 1 && day <= DateTime.DaysInMonth(year, month);
        }

        /// <summary>
        /// Index 0 of showCombo means the date is shown. Many events call this method (selection,
        /// lost focus, Enter), so the snapshot check keeps the same state from being sent more than
        /// once.
        /// </summary>
        internal void Commit()
        {
            bool show = showCombo.SelectedIndex == 0;
            string current = CurrentValue();
            if (current == lastBirthdayValue)
            {
                return;
            }
            // With the date hidden, the raw combo texts are sent without checks, with show set to
            // "0".
            if (!show)
            {
                lastBirthdayValue = current;
                if (action.act.Length > 0)
                {
                    UiKit.GoOrRun(action.act, JsonSerializer.Serialize(new { show = "0", year = yearCombo.Text, month = monthCombo.Text, day = dayCombo.Text }), action.say);
                }
                return;
            }
            // An invalid date leaves lastBirthdayValue unchanged, so correcting any field later
            // still sends the data.
            if (!TryGetDate(out int year, out int month, out int day))
            {
                return;
            }
            lastBirthdayValue = current;
            if (action.act.Length > 0)
            {
                UiKit.GoOrRun(action.act, JsonSerializer.Serialize(new { show = "1", year = year.ToString(), month = month.ToString(), day = day.ToString() }), action.say);
            }
        }

        internal void OnShowChanged(object sender, SelectionChangedEventArgs e)
        {
            // The date combos are visible only when showCombo is at index 0.
            datePanel.Visibility = showCombo.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            Commit();
        }

        internal void OnYearChanged(object sender, SelectionChangedEventArgs e)
        {
            Commit();
        }

        internal void OnMonthChanged(object sender, SelectionChangedEventArgs e)
        {
            Commit();
        }

        internal void OnDayChanged(object sender, SelectionChangedEventArgs e)
        {
            Commit();
        }

        internal void OnYearLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Commit();
        }

        internal void OnMonthLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Commit();
        }

        internal void OnDayLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Commit();
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            e.Handled = true;
            Commit();
        }

        internal void OnFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool focused = pill.IsKeyboardFocusWithin;
            pill.BorderBrush = focused ? UiKit.Tb("FocusRing") : UiKit.Tb("CardBorder");
            pill.BorderThickness = new Thickness(focused ? 2 : 1);
        }
    }

    private sealed class CardListContext
    {
        public ListBox lb;
        public ActionContext action;

        /// <summary>
        /// Looks up the list's ScrollViewer once the template exists. It turns off horizontal
        /// scrolling and resets any horizontal shift larger than 0.1 back to offset 0.
        /// </summary>
        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            var sv = FindVisualChild<ScrollViewer>(lb);
            if (sv == null)
            {
                return;
            }
            sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            sv.ScrollChanged += (_, args) =>
            {
                if (Math.Abs(args.HorizontalChange) > 0.1)
                {
                    sv.ScrollToHorizontalOffset(0);
                }
            };
        }

        /// <summary>
        /// Focusing the card list selects the first card if nothing is selected, so Enter has a
        /// target.
        /// </summary>
        internal void OnGotFocus(object s3, RoutedEventArgs e3)
        {
            if (lb.SelectedIndex < 0)
            {
                lb.SelectedIndex = 0;
            }
        }

        internal void OnPreviewKeyDown(object s, KeyEventArgs e)
        {
            // Shift+Tab leaves the list for its enclosing pill button, or else for the selected
            // tab header. If neither exists, normal tab order applies.
            if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                var pillButton = FindPillButtonParent(lb);
                if (pillButton != null)
                {
                    pillButton.Focus();
                    e.Handled = true;
                    return;
                }
                if (FindVisualParent<TabControl>(lb)?.SelectedItem is TabItem tabItem)
                {
                    tabItem.Focus();
                    e.Handled = true;
                    return;
                }
            }
            if (e.Key != Key.Enter)
            {
                return;
            }
            // When a button inside a card has focus, Enter is left to that button.
            if (Keyboard.FocusedElement is Button)
            {
                return;
            }
            if (lb.SelectedItem is not ListBoxItem selected)
            {
                return;
            }
            e.Handled = true;
            var tag = (JsonElement)selected.Tag;
            string view = UiKit.Str(tag, "view");
            // Ctrl+Enter uses the card's button_act, and uses button_params when those are a JSON
            // object. A view on the card still wins over either action.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            string act = ctrl ? UiKit.Str(tag, "button_act") : UiKit.Str(tag, "act");
            string prm = tag.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object ? p.GetRawText() : "";
            if (ctrl && tag.TryGetProperty("button_params", out var bp) && bp.ValueKind == JsonValueKind.Object)
            {
                prm = bp.GetRawText();
            }
            if (view.Length > 0 && UiKit.ViewJump != null)
            {
                UiKit.ViewJump.Invoke(view);
                return;
            }
            if (act.Length > 0)
            {
                UiKit.GoOrRun(act, prm, action.say);
            }
        }
    }
}
