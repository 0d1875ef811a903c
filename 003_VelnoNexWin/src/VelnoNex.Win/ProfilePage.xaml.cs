/*
 * Loads the signed-in user's profile from the server and mirrors its focusable parts as items in
 * ProfileFocusList, so keyboard and screen-reader users move through a list while the visual
 * content sits in ProfileBody. When keyboard focus lands on a list item, that item becomes
 * selected. Selection and scroll changes queue one focus-ring redraw over the body element whose
 * AutomationId is "focus-target:" plus the item's Target. Enter either navigates to the item's
 * View or copies its Copy text and announces the result through a live region; Backspace goes
 * back. Focus is put back on the selected item on load, on window activation and through
 * FocusInitial once loading has finished.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelnoNex.Win;

public partial class ProfilePage : Page, IFocusablePage
{
    /// <summary>
    /// Set on the first Loaded event only; that load also schedules a ring, while later Loaded
    /// events just reload the data.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Becomes true after the first LoadAsync finishes, whether it succeeded or failed, and gates
    /// FocusInitial.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Keeps a second focus retry loop from starting while one is still running.
    /// </summary>
    private bool _focusing;
    /// <summary>
    /// Flips on each announcement so that repeating the same message still changes the live-region
    /// text.
    /// </summary>
    private bool _liveAlternate;
    /// <summary>
    /// Merges any burst of selection and scroll events into a single queued ring update.
    /// </summary>
    private bool _ringQueued;
    /// <summary>
    /// Kept so that Unloaded can detach the Activated handler added in Loaded.
    /// </summary>
    private System.Windows.Window? _hostWindow;

    public ProfilePage()
    {
        InitializeComponent();
        ProfileFocusList.SelectionChanged += (_, _) => ScheduleFocusRing();
        // handledEventsToo is true, so the handler still runs when the item has already marked the
        // focus event as handled.
        ProfileFocusList.AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnFocusItemGotFocus), true);
        ProfileScroll.ScrollChanged += (_, _) => ScheduleFocusRing();

        // A placeholder item gives keyboard focus somewhere to land before the server replies.
        AddFocusItem(new FocusEntry("个人信息加载中"));
        ProfileFocusList.SelectedIndex = 0;
        Loaded += async (_, _) =>
        {
            _hostWindow = System.Windows.Window.GetWindow(this);
            if (_hostWindow is not null) _hostWindow.Activated += OnHostActivated;
            FocusSelected();
            if (!_loaded) { _loaded = true; await LoadAsync(); ScheduleFocusRing(); return; }
            await LoadAsync();
        };
        Unloaded += (_, _) =>
        {
            if (_hostWindow is not null) _hostWindow.Activated -= OnHostActivated;
        };
    }

    public void FocusInitial()
    {
        if (_ready) FocusSelected();
    }

    private async Task LoadAsync()
    {
        try
        {
            // Sends the session's game name and forum token; an exception here is shown by the
            // catch block.
            var data = await ApiClient.Call("profile_rows", new { name = SessionState.GameName, token = SessionState.ForumToken }, 15, false);
            ProfileBody.Children.Clear();

            // The server declares the complete page (frame + profile rows + actions with
            // focus items).
            if (data.TryGetProperty("ui_page", out JsonElement page) && page.ValueKind == JsonValueKind.Object)
            {
                // Only this branch yields entries with targets and views; the row branch below
                // yields one plain entry, so no ring or mouse target appears there.
                ProfileBody.Children.Add(UiPage.Build(page, _ => { }));
                BuildFocusItems(page);
            }
            else
            {
                foreach (var row in UiKit.RowsLoose(data))
                {
                    var text = new TextBlock { Text = row.Text, TextWrapping = TextWrapping.Wrap };
                    text.SetResourceReference(TextBlock.ForegroundProperty, "TextFg");
                    ProfileBody.Children.Add(text);
                }
                ReplaceFocusItems([new FocusEntry("个人信息")]);
            }
        }
        catch (Exception ex)
        {
            // Replaces whatever the body holds with the error text, including any partial content.
            ShowFallback("资料加载失败：" + ex.Message);
            ReplaceFocusItems([new FocusEntry("资料加载失败")]);
        }
        // Focus is restored even after a failure, because the fallback entry is still focusable.
        _ready = true;
        FocusSelected();
    }

    private void BuildFocusItems(JsonElement spec)
    {
        var items = new List<FocusEntry>();
        int initial = 0;
        if (spec.TryGetProperty("focus_items", out var specFocus) && specFocus.ValueKind == JsonValueKind.Array)
        {
            int index = 0;
            foreach (var item in specFocus.EnumerateArray())
            {
                // Nameless items are skipped and do not advance index, so initial counts only kept
                // items; with a nameless first item and "initial" on the second, initial becomes
                // 0. If several items are marked, the last one wins.
                var name = UiKit.Str(item, "name");
                if (name.Length == 0) continue;
                items.Add(new FocusEntry(name, UiKit.Str(item, "action"), UiKit.Str(item, "copy"), UiKit.Str(item, "target"), UiKit.Str(item, "view")));
                if (item.TryGetProperty("initial", out var isInitial) && UiKit.Truthy(isInitial)) initial = index;
                index++;
            }
        }
        // Makes sure the list is never empty.
        if (items.Count == 0) items.Add(new FocusEntry("个人信息"));
        ReplaceFocusItems(items, initial);
    }

    private void ReplaceFocusItems(IEnumerable<FocusEntry> entries, int initial = 0)
    {
        // The wire strings (copy text / route / target) are declared in the spec, carried on
        // each item (set in AddFocusItem) and wired to the generic rows.
        var list = entries.ToList();
        // Clearing the items resets the selection, so it is set again below.
        ProfileFocusList.Items.Clear();
        foreach (var entry in list) AddFocusItem(entry);
        if (ProfileFocusList.Items.Count > 0)
            ProfileFocusList.SelectedIndex = Math.Max(0, Math.Min(initial, ProfileFocusList.Items.Count - 1));
        // Runs after UiPage.Build has filled ProfileBody, since FindFocusTarget searches the
        // visual tree that exists at this point.
        WireMouseTargets(list);
    }

    private void WireMouseTargets(IEnumerable<FocusEntry> entries)
    {
        foreach (var entry in entries)
        {
            // Only entries with both a view to open and a body element to click receive a mouse
            // handler.
            if (entry.View.Length == 0 || entry.Target.Length == 0) continue;
            if (FindFocusTarget(ProfileBody, entry.Target) is not { } element) continue;
            element.Cursor = System.Windows.Input.Cursors.Hand;
            var view = entry.View;
            // The view is copied into a local first so that each handler keeps its own route.
            element.MouseLeftButtonUp += (_, e) => { e.Handled = true; Nav.Go(view); };
        }
    }

    private void AddFocusItem(FocusEntry entry)
    {
        // Tag carries the entry so that Enter handling and the focus ring can read its action,
        // copy text, target and view.
        var item = new ListBoxItem { Content = entry.Name, Tag = entry, Focusable = true, IsTabStop = true };
        AutomationProperties.SetName(item, entry.Name);
        ProfileFocusList.Items.Add(item);
    }

    private void FocusSelected()
    {
        _ = FocusSelectedAsync();
    }

    private async Task FocusSelectedAsync()
    {
        // A loop that is already running reads SelectedIndex on each attempt, so it picks up the
        // newest selection anyway.
        if (_focusing) return;
        _focusing = true;
        try
        {
            // The container may not be generated yet, so the loop retries up to 40 times 50 ms
            // apart, which is about two seconds, and then gives up silently.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                var index = Math.Max(0, ProfileFocusList.SelectedIndex);
                if (ProfileFocusList.Items.Count == 0) return;
                ProfileFocusList.UpdateLayout();
                var container = ProfileFocusList.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                if (container is not null)
                {
                    FocusManager.SetFocusedElement(this, container);
                    Keyboard.Focus(container);
                    // Success is counted when the container or one of its descendants holds
                    // keyboard focus.
                    if (ReferenceEquals(Keyboard.FocusedElement, container) || container.IsKeyboardFocused || container.IsKeyboardFocusWithin)
                        return;
                }
                await Task.Delay(50);
            }
        }
        finally
        {
            _focusing = false;
        }
    }

    private async void OnHostActivated(object? sender, EventArgs e)
    {
        // Restore focus only while this page is visible, so the globally focused item is unchanged.
        await Task.Delay(120);
        // The 120 ms wait comes before the IsVisible check, so the page's visibility is tested
        // after that delay.
        if (IsVisible) { FocusSelected(); ScheduleFocusRing(); }
    }

    private void ShowFallback(string message)
    {
        ProfileBody.Children.Clear();
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextFg");
        ProfileBody.Children.Add(text);
    }

    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // The focused item is preferred, with the list selection as the fallback.
            var current = (Keyboard.FocusedElement as ListBoxItem) ?? (ProfileFocusList.SelectedItem as ListBoxItem);
            // A view takes precedence over a copy action on the same entry.
            if (current?.Tag is FocusEntry clicked && clicked.View is { Length: > 0 })
            { e.Handled = true; Nav.Go(clicked.View); return; }
            if (current?.Tag is FocusEntry currentItem && currentItem.Action == "copy" && !string.IsNullOrWhiteSpace(currentItem.Copy))
            {
                e.Handled = true;
                // A clipboard exception is caught and reported through the failure announcement.
                try { System.Windows.Clipboard.SetText(currentItem.Copy); AnnounceSystem("已复制"); }
                catch { AnnounceSystem("复制失败"); }
            }
        }
        // Backspace returns to the previous page.
        if (e.Key == System.Windows.Input.Key.Back) { e.Handled = true; Nav.GoBack(); }
    }

    /// <summary>Dedicated system-message live region, separate from page content.</summary>
    private void AnnounceSystem(string text)
    {
        try
        {
            _liveAlternate = !_liveAlternate;
            // Adding a zero-width space on every other call makes the text differ, so a repeated
            // message still raises a change.
            ProfileLive.Text = _liveAlternate ? text : text + "\u200B";
            // A peer is created if none exists yet, so the event can be raised on first use.
            var peer = UIElementAutomationPeer.FromElement(ProfileLive) ?? UIElementAutomationPeer.CreatePeerForElement(ProfileLive);
            peer?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
        }
        catch { }
    }

    private void ScheduleFocusRing()
    {
        if (_ringQueued) return;
        _ringQueued = true;
        // Loaded priority runs after layout, so the ActualWidth and ActualHeight values read in
        // UpdateFocusRing are current.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _ringQueued = false;
            // Any failure while measuring hides the ring rather than leaving it in a stale place.
            try { UpdateFocusRing(); }
            catch { ProfileFocusRing.Visibility = Visibility.Collapsed; }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnFocusItemGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is not ListBoxItem item) return;
        ProfileFocusList.SelectedItem = item;
        ScheduleFocusRing();
    }

    private void UpdateFocusRing()
    {
        // The ring is hidden first, so every early return below leaves it hidden.
        ProfileFocusRing.Visibility = Visibility.Collapsed;
        if (ProfileFocusList.SelectedItem is not ListBoxItem item || item.Tag is not FocusEntry entry || entry.Target.Length == 0) return;
        var owner = FindFocusTarget(ProfileBody, entry.Target);
        if (owner is null || owner.ActualWidth < 1 || owner.ActualHeight < 1) return;
        owner.BringIntoView();
        ProfileBody.UpdateLayout();
        ProfileScroll.UpdateLayout();
        // Both rectangles are expressed in page coordinates, so the ring is clipped to the visible
        // scroll viewport.
        var ownerTopLeft = owner.TransformToAncestor(this).Transform(new System.Windows.Point(0, 0));
        var visibleViewport = ProfileScroll.TransformToAncestor(this).TransformBounds(new Rect(0, 0, ProfileScroll.ActualWidth, ProfileScroll.ActualHeight));
        var ownerBounds = new Rect(ownerTopLeft.X, ownerTopLeft.Y, owner.ActualWidth, owner.ActualHeight);
        if (!visibleViewport.IntersectsWith(ownerBounds)) return;
        // Example: a viewport spanning y 0 to 400 and an owner at y 380 with height 50 give bounds
        // at y 380 with height 20, so the ring sits at top 376 with height 28.
        var bounds = Rect.Intersect(visibleViewport, ownerBounds);
        if (bounds.IsEmpty) return;
        // 4 px of padding on each side, with the size never below 8.
        Canvas.SetLeft(ProfileFocusRing, bounds.X - 4);
        Canvas.SetTop(ProfileFocusRing, bounds.Y - 4);
        ProfileFocusRing.Width = Math.Max(8, bounds.Width + 8);
        ProfileFocusRing.Height = Math.Max(8, bounds.Height + 8);
        ProfileFocusRing.Visibility = Visibility.Visible;
    }

    private static FrameworkElement? FindFocusTarget(System.Windows.DependencyObject root, string key)
    {
        // A depth-first, pre-order search returns the first match, checking the element itself
        // before its children.
        if (root is FrameworkElement element && AutomationProperties.GetAutomationId(element) == "focus-target:" + key) return element;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
            if (FindFocusTarget(VisualTreeHelper.GetChild(root, i), key) is { } found) return found;
        return null;
    }

    /// <summary>
    /// Empty strings mark fields that are absent, so the code checks Length instead of null.
    /// </summary>
    private sealed record FocusEntry(string Name, string Action = "", string Copy = "", string Target = "", string View = "");
}
