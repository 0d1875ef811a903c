/*
 * Builds WPF pages, modal panels, speech bubbles, toasts and row lists from JSON specs sent by the
 * host, and wires mouse gestures and keyboard focus for them. ShowPage assembles a page with
 * optional title and hint, wraps it in a ScrollViewer, then hands either the scroller or a
 * bordered panel to MainWindow's overlay. After load it moves focus to the first available target
 * in a fixed order. Bubble and CloseBubble share the static _bubbleTimer and
 * MainWindow.BubbleHost, so each new bubble replaces the previous one and cancels its timer.
 * SetOverlayCleanup stores one action that RunOverlayCleanup runs once and then clears.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using VelnoNex.Win;

namespace VelnoNex.Win
{
    /// <summary>
    /// Standard UI vocabulary (WPF widgets from actions). Clean, minimal; Buttons → keyboard + a11y for free.
    /// </summary>
    public static partial class UiKit
    {
        public static void HookGestures(FrameworkElement? el, Action<string>? say = null)
        {
            // With no gestures registered nothing is attached, so the element keeps its default
            // mouse behaviour.
            if (el == null || _ges.Count == 0) return;
            try
            {
                // Each handler marks the event handled only when TryGesture reports success, so
                // gestures TryGesture does not act on still reach the element's normal handling.
                el.MouseRightButtonUp += (_, e2) => { if (TryGesture("right_click", say)) e2.Handled = true; };
                el.MouseUp += (_, e2) => { if (e2.ChangedButton == MouseButton.Middle && TryGesture("middle_click", say)) e2.Handled = true; };
                el.MouseWheel += (_, e2) => { if (TryGesture(e2.Delta > 0 ? "wheel_up" : "wheel_down", say)) e2.Handled = true; };
                // Double click and long press are hooked only when registered, so ordinary left
                // presses are left alone otherwise.
                if (_ges.ContainsKey("dbl_click")) el.MouseLeftButtonDown += (_, e2) =>
                {
                    // ClickCount is 2 on the second press of a double click, so a single press
                    // falls through untouched.
                    if (e2.ClickCount == 2 && TryGesture("dbl_click", say)) e2.Handled = true;
                };
                if (_ges.ContainsKey("long_press"))
                {
                    // The timer variable is shared by the press and release handlers so a release
                    // can stop the timer started by the press.
                    System.Windows.Threading.DispatcherTimer? t = null;
                    el.PreviewMouseLeftButtonDown += (_, e2) =>
                    {
                        // A press fires long_press after 600 ms unless the button is released
                        // first; releasing at 400 ms stops the timer before it ticks.
                        t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
                        t.Tick += (_, _) => { t.Stop(); TryGesture("long_press", say); };
                        t.Start();
                    };
                    // Stopping on release cancels a pending long press; if it already fired, Stop
                    // does nothing further.
                    el.PreviewMouseLeftButtonUp += (_, e2) => { try { t?.Stop(); } catch { } };
                }
            }
            catch { }
        }

        /// <summary>Bootstrap ui_texts (host→Win), configurable by PC items/feature/init.</summary>
        public static void ApplyUiTexts(JsonElement data)
        {
            // Anything other than an object with a "ui_texts" object is ignored, leaving earlier
            // texts in place.
            if (data.ValueKind != JsonValueKind.Object) return;
            if (!data.TryGetProperty("ui_texts", out var t) || t.ValueKind != JsonValueKind.Object) return;
            // Only string values are stored; numbers or nested objects are skipped, and a key sent
            // again overwrites its earlier text.
            foreach (var p in t.EnumerateObject()) if (p.Value.ValueKind == JsonValueKind.String) _uiText[p.Name] = p.Value.GetString() ?? "";
        }
        /// <summary>
        /// The default is returned when the key is missing and also when it maps to an empty
        /// string, so a host cannot blank out a label this way.
        /// </summary>
        public static string UiT(string key, string dft) => _uiText.TryGetValue(key, out var v) && v.Length > 0 ? v : dft;

        public static void ShowPage(JsonElement spec, Action<string>? say = null)
        {
            // A non-object spec shows nothing and leaves the current overlay as it is.
            if (spec.ValueKind != JsonValueKind.Object) return;
            string title = Str(spec, "title");
            var root = new StackPanel { Orientation = Orientation.Vertical };
            string pageStyle = Str(spec, "page_style");
            // A "page_style" from the spec replaces the default "page" key; the same fallback
            // pattern is used for the scroll style below.
            Sk(root, pageStyle.Length > 0 ? pageStyle : "page");
            if (title.Length > 0)
            {
                var tb = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap };
                Sk(tb, "page_title");
                // SetResourceReference keeps the title tracking the TextFg resource, so a theme
                // change later recolours it.
                try { tb.SetResourceReference(TextBlock.ForegroundProperty, "TextFg"); } catch { }
                root.Children.Add(tb);
            }
            // The title goes first, then the body from UiPage.Build, then the hidden focus list,
            // and the hint is appended last, giving that vertical order.
            root.Children.Add(UiPage.Build(spec, say));
            var hiddenFocus = BuildHiddenFocusList(root, spec);
            // Cycle keeps Tab inside the page instead of leaving it for the window's other
            // controls.
            try { KeyboardNavigation.SetTabNavigation(root, KeyboardNavigationMode.Cycle); } catch { }
            string hint = Str(spec, "hint");
            if (hint.Length > 0)
            {
                var hb = new TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap };
                Sk(hb, "page_hint");
                try { hb.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted"); } catch { }
                root.Children.Add(hb);
            }

            // Scrolling is on when "page_scroll" is absent and only turned off by a falsy value.
            bool pageScroll = !spec.TryGetProperty("page_scroll", out var scv) || Truthy(scv);
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = pageScroll ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = true,
                Content = root,
            };
            string scrollStyle = Str(spec, "scroll_style");
            Sk(scroll, scrollStyle.Length > 0 ? scrollStyle : "page_scroll");
            bool modal = spec.TryGetProperty("modal", out var mv) && Truthy(mv);
            // Page extension (feasture: owner-specified custom content) overlays on top of the latest
            // page (e.g. query-result) instead of replacing it — Esc then restores the underlying page.
            bool haveBase = !modal && Nav.RootFrame?.Content is QueryResultPage;
            scroll.PreviewKeyDown += (_, e) =>
            {
                // Esc and Backspace both close the overlay, but Backspace inside a text box is
                // left for editing.
                if (e.Key != Key.Escape && e.Key != Key.Back) return;
                if (e.Key == Key.Back && InTextBox()) return;
                e.Handled = true;
                MainWindow.CloseOverlayForBack();
            };
            // The title becomes the scroller's automation name, so screen readers announce the
            // page by it.
            try { AutomationProperties.SetName(scroll, title); } catch { }
            root.Loaded += (_, _) =>
            {
                // Focus is set 220 ms after Loaded, once the visual tree and item containers
                // exist; the tries run in order and stop at the first that lands.
                var focusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
                focusTimer.Tick += (_, _) =>
                {
                    focusTimer.Stop();
                    if (FocusHiddenList(hiddenFocus)) return;
                    if (FocusReadonlyBox(root)) return;
                    if (FocusFirst(root)) return;
                    // The scroller itself is the last resort, which is why it is made Focusable.
                    try { scroll.Focus(); } catch { }
                };
                focusTimer.Start();

            };

            if (modal)
            {
                // Submenu style: only small panel over current page (not full screen).
                try { MakeTextsFocusable(root); } catch { }
                // root is detached from the scroller first, because a WPF element can have only
                // one parent and it is placed inside the Border next.
                scroll.Content = null;
                int maxW = Num(spec, "width", 0);
                int pad = Num(spec, "pad", 0);
                int radius = Num(spec, "radius", 0);
                var host = new Border { Child = root, BorderThickness = new Thickness(Num(spec, "border", 1)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                if (maxW > 0)
                    host.MaxWidth = Math.Min(maxW, 1200);
                else
                    try { host.SetResourceReference(Border.BackgroundProperty, "CardBg"); } catch { }
                if (pad > 0) host.Padding = new Thickness(pad);
                if (radius > 0) host.CornerRadius = new CornerRadius(radius);
                string bg = Str(spec, "bg");
                // An explicit "bg" colour wins; otherwise the CardBg resource is used, even when
                // the width branch already set it.
                if (bg.Length > 0) host.Background = UiAnim.Color(bg);
                else
                    try { host.SetResourceReference(Border.BackgroundProperty, "CardBg"); } catch { }
                string bd = Str(spec, "border_color");
                if (bd.Length > 0) host.BorderBrush = UiAnim.Color(bd);
                else try { host.SetResourceReference(Border.BorderBrushProperty, "CardBorder"); } catch { }
                // The shadow is on by default and only a falsy "shadow" value removes it.
                if (!spec.TryGetProperty("shadow", out var sv) || Truthy(sv)) Shadow(host, "shadow");
                string scrim = Str(spec, "scrim");
                // OverlayScrim is set before ShowOverlay so the overlay uses this page's scrim, or
                // none when "scrim" is empty.
                MainWindow.OverlayScrim = scrim.Length > 0 ? UiAnim.Color(scrim) : null;
                // A modal panel never restores the base page on close.
                MainWindow.ShowOverlay(host, restoreBase: false);
            }
            else
            {
                // FullList: fully cover current page (same behavior as now).
                MainWindow.OverlayScrim = null;
                // The full page clears any scrim left from an earlier modal before showing.
                MainWindow.ShowOverlay(scroll, restoreBase: haveBase);
            }
        }

        /// <summary>
        /// Builds an invisible, non-clickable 1-pixel list whose items can still take keyboard
        /// focus, giving screen readers a list of named focus targets. Returns null when there are
        /// no targets.
        /// </summary>
        internal static ListBox? BuildHiddenFocusList(Panel root, JsonElement spec)
        {
            var specified = new List<(string Name, string Target)>();
            // An explicit "focus_items" array wins; entries without a name are dropped and a
            // missing target becomes an empty string.
            if (spec.TryGetProperty("focus_items", out var fv) && fv.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in fv.EnumerateArray())
                {
                    string name = Str(it, "name");
                    if (name.Length > 0) specified.Add((name, Str(it, "target")));
                }
            }
            else
            {
                // Without a "focus_items" array the targets come from UiPage.AutoFocusItems
                // instead.
                specified = UiPage.AutoFocusItems(spec);
            }
            var items = specified;
            if (items.Count == 0) return null;
            var list = new ListBox
            {
                Height = 1,
                Opacity = 0,
                Focusable = false,
                IsHitTestVisible = false,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
            };
            foreach (var item in items)
            {
                var li = new ListBoxItem
                {
                    Content = item.Name,
                    Tag = item,
                    Focusable = true,
                    IsTabStop = true,
                };
                AutomationProperties.SetName(li, item.Name);
                list.Items.Add(li);
            }
            // Selecting the first item makes it the current entry when focus first arrives.
            list.SelectedIndex = 0;
            root.Children.Add(list);
            return list;
        }

        private static bool FocusHiddenList(ListBox? list)
        {
            if (list == null || list.Items.Count == 0) return false;
            try
            {
                // UpdateLayout forces the item containers to be generated; without it
                // ContainerFromIndex can return null right after load.
                list.UpdateLayout();
                if (list.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem li)
                {
                    li.Focus();
                    // Success is judged by where keyboard focus actually ended up, so a Focus call
                    // that did not take lets the caller try the next target.
                    return li.IsKeyboardFocused || li.IsKeyboardFocusWithin;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Walks the visual tree depth first, making every TextBlock a tab stop named by its own
        /// text; any failure stops the walk silently.
        /// </summary>
        private static void MakeTextsFocusable(DependencyObject root)
        {
            try
            {
                int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < n; i++)
                {
                    var ch = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                    if (ch is TextBlock tb)
                    {
                        tb.Focusable = true;
                        try { KeyboardNavigation.SetIsTabStop(tb, true); } catch { }
                        try { AutomationProperties.SetName(tb, tb.Text ?? ""); } catch { }
                    }
                    MakeTextsFocusable(ch);
                }
            }
            catch { }
        }

        /// <summary>
        /// Depth-first search for the first read-only multi-line TextBox. It focuses that box, puts
        /// the caret at the start and scrolls it to the top so reading starts from the beginning.
        /// </summary>
        private static bool FocusReadonlyBox(DependencyObject root)
        {
            try
            {
                int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < n; i++)
                {
                    var ch = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                    if (ch is TextBox tb && tb.IsReadOnly && tb.AcceptsReturn)
                    {
                        tb.Focus();
                        try { tb.CaretIndex = 0; tb.ScrollToHome(); } catch { }
                        return true;
                    }
                    if (FocusReadonlyBox(ch)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Depth-first, pre-order search for the first focusable Control; ScrollViewers are skipped
        /// so focus lands inside the page rather than on its scroller.
        /// </summary>
        private static bool FocusFirst(DependencyObject root)
        {
            try
            {
                int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < n; i++)
                {
                    var ch = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                    if (ch is Control c && c.Focusable && c is not ScrollViewer)
                    {
                        c.Focus();
                        return true;
                    }
                    if (FocusFirst(ch)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Turns the "rows" array into RowDef entries in order. Missing or invalid input yields an
        /// empty list, and a row with empty text is dropped.
        /// </summary>
        public static List<RowDef> Rows(JsonElement msg)
        {
            var list = new List<RowDef>();
            if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("rows", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return list;
            foreach (var r in arr.EnumerateArray())
            {
                string t = Str(r, "text");
                if (t.Length == 0) continue;
                list.Add(new RowDef
                {
                    Text = t,
                    Act = Str(r, "act"),
                    Params = r.TryGetProperty("params", out var pm) && pm.ValueKind == JsonValueKind.Object ? pm.GetRawText() : "",
                    Kind = Str(r, "kind"),
                    Index = Num(r, "index", -1),
                    Count = Num(r, "count", 1),
                    Payload = r.TryGetProperty("msg", out var pp) && pp.ValueKind == JsonValueKind.Object ? pp.GetRawText() : "",
                    View = Str(r, "view"),
                    Route = Str(r, "route"),
                    CallAct = r.TryGetProperty("call", out var cc) && cc.ValueKind == JsonValueKind.Object ? Str(cc, "action") : "",
                    CallParams = r.TryGetProperty("call", out var cp) && cp.ValueKind == JsonValueKind.Object && cp.TryGetProperty("params", out var c2) && c2.ValueKind == JsonValueKind.Object ? c2.GetRawText() : "",
                    Badge = Str(r, "badge"),
                    BadgeName = Str(r, "badge_name").Length > 0 ? Str(r, "badge_name") : t,
                    BadgeRest = Str(r, "badge_rest"),
                    BadgeBg = Str(r, "badge_bg"),
                    BadgeFg = Str(r, "badge_fg"),
                    BadgeFontPct = Num(r, "badge_font_pct", 85)
                });
            }
            return list;
        }

        /// <summary>
        /// True for any "rows" array, including an empty one, which Rows would turn into an empty
        /// list.
        /// </summary>
        public static bool HasRows(JsonElement msg) =>
            msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("rows", out var arr) && arr.ValueKind == JsonValueKind.Array;

        /// <summary>Host-typed jump bar contract: {"jump":{"prompt":"1-N줄","err":"1-N 범위"}}.</summary>
        public static (string Prompt, string Err) JumpText(JsonElement msg)
        {
            // Without a "jump" object both texts come back empty.
            if (msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("jump", out var j) && j.ValueKind == JsonValueKind.Object)
                return (Str(j, "prompt"), Str(j, "err"));
            return ("", "");
        }

        /// <summary>Host-typed row action menu contract ({"rows": [...]}; optional {"bubble": spec}).</summary>
        public static bool RowMenuJson(string menuJson, Action<string>? say = null, Action<string>? onPickJson = null)
        {
            // Returns false for an empty string and for any parse or menu error.
            if (string.IsNullOrEmpty(menuJson)) return false;
            // The JsonDocument is disposed when this statement ends, so Menu must not keep its
            // JsonElement after returning.
            try { using var doc = JsonDocument.Parse(menuJson); Menu(doc.RootElement, say, onPickJson); return true; }
            catch { return false; }
        }

        /// <summary>Apply multi-modal extras: alert region + bubble (with action buttons).</summary>
        public static void ApplyExtras(JsonElement data, Action<string> say, Action<string> show, out System.Windows.Threading.DispatcherTimer? timer)
        {
            // timer stays null unless a toast is shown; the caller gets the toast timer so it can
            // stop it early.
            timer = null;
            string alert = Str(data, "alert");
            // "alert" may be a plain string or an object with a "text" field; the string form is
            // checked first.
            if (alert.Length == 0 && data.ValueKind == JsonValueKind.Object && data.TryGetProperty("alert", out var av) && av.ValueKind == JsonValueKind.Object)
                alert = Str(av, "text");
            if (alert.Length > 0) show?.Invoke(alert);
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("bubble", out var bb))
                Bubble(bb, say);
            // NativeDialog.Apply sees the same data after the alert and bubble, and its errors are
            // swallowed so the toast still runs.
            try { NativeDialog.Apply(data, say); } catch { }

            if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("toast", out var t)) return;
            // A toast may be a plain string or an object with "text".
            string msg = t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : Str(t, "text");
            if (msg.Length == 0) return;
            // Display time has a 600 ms floor: an "ms" of 300 becomes 600, and a string toast
            // always uses 2500 ms.
            int ms = Math.Max(600, t.ValueKind == JsonValueKind.Object ? Num(t, "ms", 2500) : 2500);
            show?.Invoke(msg);
            if (say != null) say(msg);
            timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            var tm = timer;
            // The tick clears the shown text by passing an empty string to show.
            tm.Tick += (_, _) => { tm.Stop(); show?.Invoke(""); };
            tm.Start();
        }

        /// <summary>Bubble: one unit in host↔Win dialog protocol — both slots: info = text+rows; notice = + ms + pos. close/open/etc also via show_native.</summary>
        public static void Bubble(JsonElement spec, Action<string>? say = null)
        {
            // A non-object spec is ignored, and so is a bubble with neither text nor rows.
            if (spec.ValueKind != JsonValueKind.Object) return;
            string btext = Str(spec, "text");
            var bbrows = Rows(spec);
            int badge = Num(spec, "badge", 0);
            if (btext.Length == 0 && bbrows.Count == 0) return;
            var main = Application.Current?.MainWindow as MainWindow;
            // The bubble needs the main window to be a MainWindow, since it draws into its
            // BubbleHost.
            if (main == null) return;

            string kind = Str(spec, "kind");
            string pos = Str(spec, "pos");
            // The linger time defaults to 3000 ms; zero or a negative value means no auto-close.
            int lingerMs = Num(spec, "ms", 3000);
            // The border and tip colour come from the kind: "ok" uses Accent, "warn" uses WarnFg
            // and anything else CardBorder.
            string tipKey = kind == "ok" ? "Accent" : kind == "warn" ? "WarnFg" : "CardBorder";

            // Looks up an application resource by key, returning null when there is no application
            // or no match.
            object? R(object key) => Application.Current?.TryFindResource(key);

            var body = new StackPanel();
            Sk(body, "bubble_body");
            if (badge > 0)
            {
                var blab = new TextBlock
                {
                    Text = badge > 99 ? "99+" : badge.ToString(),
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Sk(blab, "bubble_badge_text");
                var bdg = new Border { HorizontalAlignment = HorizontalAlignment.Right, Child = blab };
                Sk(bdg, "bubble_badge");
                body.Children.Add(bdg);
            }
            var txt = new TextBlock { Text = btext, TextWrapping = TextWrapping.Wrap, Foreground = (Brush?)R("TextFg") ?? System.Windows.Media.Brushes.White };
            body.Children.Add(txt);
            foreach (var r in bbrows)
            {
                string act = r.Act; string prm = r.Params;
                var b = new Button
                {
                    Content = r.Text,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                Sk(b, "bubble_button");
                // The bubble closes before the action runs, so an action that opens a new bubble
                // is not cleared by this close.
                b.Click += async (_, _) => { CloseBubble(); await RunAct(act, prm, say); };
                body.Children.Add(b);
            }

            var box = new Border
            {
                Background = (Brush?)R("CardBg"),
                BorderBrush = (Brush?)R(tipKey),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = body,
            };
            Sk(box, "bubble");

            var tip = new Polygon
            {
                Fill = (Brush?)R(tipKey),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = pos == "top" ? VerticalAlignment.Top : VerticalAlignment.Bottom,
            };
            Sk(tip, "bubble_tip");
            // For "top" the triangle's base is at y 10 and its apex at (9, 0), pointing up;
            // otherwise the apex is at (9, 10), pointing down.
            tip.Points = pos == "top"
                ? new PointCollection { new Point(0, 10), new Point(18, 10), new Point(9, 0) }
                : new PointCollection { new Point(0, 0), new Point(18, 0), new Point(9, 10) };
            var row = new StackPanel();
            // The tip is placed on the side facing the bubble's anchor: above the box for "top",
            // below it otherwise.
            if (pos == "top") { row.Children.Add(tip); row.Children.Add(box); }
            else { row.Children.Add(box); row.Children.Add(tip); }

            main.BubbleHost.VerticalAlignment = pos == "top" ? VerticalAlignment.Top
                : pos == "center" ? VerticalAlignment.Center : VerticalAlignment.Bottom;
            Sk(main.BubbleHost, pos == "top" ? "bubble_host_top" : "bubble_host_bottom");
            // Clearing first makes each bubble replace the previous one rather than stack.
            main.BubbleHost.Children.Clear();
            main.BubbleHost.Children.Add(row);
            main.BubbleHost.Visibility = Visibility.Visible;
            // Dialog protocol: bubble is a no-keyboard-diversion announcement. IsHitTestVisible=false
            // (announcement/not stealing focus) was too strong — rows' click buttons, Enter-to-close and
            // auto-close timer must work. Hit test ON only when rows exist; no rows = showing can't steal focus,
            // and ms timer auto-closes; no ms = repeats until host show_native replaces/close.
            main.BubbleHost.IsHitTestVisible = bbrows.Count > 0;
            try
            {
                // An assertive live region makes screen readers announce the text as soon as it
                // changes.
                AutomationProperties.SetLiveSetting(txt, AutomationLiveSetting.Assertive);
                var peer = UIElementAutomationPeer.FromElement(txt) ?? UIElementAutomationPeer.CreatePeerForElement(txt);
                peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
            catch { }
            say?.Invoke(btext);
            if (bbrows.Count > 0)
            {
                box.PreviewKeyDown += (_, e2) =>
                {
                    // With row buttons, Enter or Esc inside the bubble closes it.
                    if (e2.Key == Key.Enter || e2.Key == Key.Escape) { CloseBubble(); e2.Handled = true; }
                };
                // Any earlier bubble's timer is stopped so it cannot close this new bubble.
                _bubbleTimer?.Stop(); _bubbleTimer = null;
                // Row buttons are the last children of body, so Count minus the number of rows is
                // the first button; with a badge, text and two buttons that is 4 - 2 = 2.
                row.Dispatcher.BeginInvoke(new Action(() => { try { System.Windows.Input.Keyboard.Focus(body.Children[body.Children.Count - bbrows.Count]); } catch { } }), System.Windows.Threading.DispatcherPriority.Input);
                if (lingerMs > 0)
                {
                    _bubbleTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(lingerMs) };
                    var tb = _bubbleTimer;
                    tb.Tick += (_, _) => { tb.Stop(); CloseBubble(); };
                    tb.Start();
                }
            }
            else
            {
                _bubbleTimer?.Stop();
                // Without rows a non-positive ms leaves no timer, so the bubble stays until
                // CloseBubble or a later bubble replaces it.
                _bubbleTimer = lingerMs <= 0 ? null : new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(lingerMs) };
                if (_bubbleTimer != null)
                {
                    var tb = _bubbleTimer;
                    tb.Tick += (_, _) => { tb.Stop(); CloseBubble(); };
                    tb.Start();
                }
            }
        }

        public static void CloseBubble()
        {
            // Stopping the timer first means a pending tick cannot close a bubble shown later.
            _bubbleTimer?.Stop();
            _bubbleTimer = null;
            var main = Application.Current?.MainWindow as MainWindow;
            // Without a MainWindow only the timer is cleared.
            if (main == null) return;
            main.BubbleHost.Children.Clear();
            main.BubbleHost.Visibility = Visibility.Collapsed;
        }

        public static void CloseOverlay()
        {
            MainWindow.HideOverlay();
        }

        /// <summary>
        /// Only one cleanup action is held; setting another replaces the previous one unrun.
        /// </summary>
        public static void SetOverlayCleanup(Action a) { _overlayCleanup = a; }
        public static void RunOverlayCleanup()
        {
            // The field is cleared before invoking, so each action runs at most once even if it
            // fails or calls back into this method.
            var c = _overlayCleanup; _overlayCleanup = null;
            try { c?.Invoke(); } catch { }
        }
    }
}
