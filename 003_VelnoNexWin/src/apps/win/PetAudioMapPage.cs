/*
 * Runs a keyboard-driven audio map of the pet's room, where the user steps across a grid and hears
 * sound cues and spoken announcements. When the page loads it focuses the map and reads the grid
 * size, start cell, pet name and anchors from the pet_audio_scene call. Arrow or WASD keys move,
 * Space speaks the current cell, and Enter or Tab sends the anchor's Kind to pet_act and shows the
 * reply in BottomMenuControl. Picking a menu entry can navigate away, run another action that
 * pushes a deeper menu onto _overlayStack, or close the menu. _busy and _overlayOpen block input
 * while a call or menu is active, and focus returns to the map through retry timers tied to
 * _restoreToken.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace VelnoNex.Win;

/// <summary>Desktop prototype for the pet audio map. Separate from the original pet page.</summary>
public sealed class PetAudioMapPage : Page, IFocusablePage
{
    /// <summary>
    /// A grid cell with a description to announce, an optional Kind that OpenContextAsync sends to
    /// pet_act, and a Sound played when the user steps onto it.
    /// </summary>
    private sealed class Anchor
    {
        public string Key = "";
        public int X, Y;
        public string Text = "";
        public string Kind = "";
        public string Sound = "";
    }

    /// <summary>
    /// One menu choice: a non-empty Route navigates away, otherwise a non-empty Act is called with
    /// Params, and with neither the Text is only announced.
    /// </summary>
    private sealed class OverlayEntry
    {
        public string Text = "";
        public string Act = "";
        public object? Params;
        public string Route = "";
    }

    /// <summary>
    /// One menu level; ShowOverlay always displays the last state on _overlayStack.
    /// </summary>
    private sealed class OverlayState
    {
        public string Title = "";
        public readonly List<OverlayEntry> Entries = new();
    }

    /// <summary>
    /// Focus target for all restore attempts, so keys reach the page's PreviewKeyDown handler while
    /// the map is active.
    /// </summary>
    private readonly Border _focusHost;
    private readonly TextBlock _titleText = new();
    private readonly TextBlock _statusText = new();
    private readonly TextBlock _hintText = new();
    /// <summary>
    /// Lookups take the first anchor at a position, so with duplicate coordinates the earlier entry
    /// wins.
    /// </summary>
    private readonly List<Anchor> _anchors = new();
    /// <summary>
    /// Successful picks push levels, but BackOverlay and terminal results clear the whole stack
    /// instead of popping one level.
    /// </summary>
    private readonly List<OverlayState> _overlayStack = new();

    private string _petName = "";
    /// <summary>
    /// These values stay in effect if the reply has no scene object; a scene object that lacks a
    /// field uses Int's fallback of 5 or 2 instead.
    /// </summary>
    private int _width = 15;
    private int _height = 10;
    private int _x = 7;
    private int _y = 5;
    /// <summary>
    /// Set while the scene load or OpenContextAsync is waiting on the server; MoveAsync and
    /// OpenContextAsync ignore input until it clears.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// While true the key handler ignores every key and no focus restore runs, so the bottom menu
    /// keeps input.
    /// </summary>
    private bool _overlayOpen;
    private int _focusTry;
    /// <summary>
    /// Each RestoreMapFocusSoon call increments this, so timers left over from an earlier call see
    /// a different token and do nothing.
    /// </summary>
    private int _restoreToken;

    public PetAudioMapPage()
    {
        Title = "开心宠物音频实验版";
        Focusable = true;
        AutomationProperties.SetName(this, "开心宠物音频实验版");

        _titleText.Text = "开心宠物音频实验版";
        _titleText.FontSize = 25;
        _titleText.FontWeight = FontWeights.Bold;
        _titleText.Foreground = Brushes.White;
        _titleText.Margin = new Thickness(24, 24, 24, 8);

        _statusText.FontSize = 21;
        _statusText.TextWrapping = TextWrapping.Wrap;
        _statusText.Margin = new Thickness(24, 4, 24, 12);
        _statusText.Foreground = Brushes.White;
        AutomationProperties.SetName(_statusText, "当前位置");
        // Polite live setting lets screen readers read status changes without interrupting;
        // SetStatus also raises the live-region event explicitly.
        AutomationProperties.SetLiveSetting(_statusText, AutomationLiveSetting.Polite);

        _hintText.Text = "方向键走路 · 回车或 Tab 打开列表 · 退格返回";
        _hintText.FontSize = 17;
        _hintText.TextWrapping = TextWrapping.Wrap;
        _hintText.Margin = new Thickness(24, 4, 24, 24);
        _hintText.Foreground = Brushes.LightGray;

        var body = new StackPanel();
        body.Children.Add(_titleText);
        body.Children.Add(_statusText);
        body.Children.Add(_hintText);

        _focusHost = new Border { Focusable = true, Child = body };
        // A resource reference keeps the background in step with whatever PageBg resolves to at
        // runtime.
        _focusHost.SetResourceReference(Border.BackgroundProperty, "PageBg");
        AutomationProperties.SetName(_focusHost, "宠物小屋音频地图");
        Content = _focusHost;

        // PreviewKeyDown tunnels from the page down, so movement keys are caught before any
        // focused child can handle them.
        PreviewKeyDown += OnPreviewKeyDown;
        // Focus is requested before the load so keys work as soon as the scene arrives;
        // LoadSceneAsync catches its own exceptions.
        Loaded += async (_, _) =>
        {
            FocusMap();
            await LoadSceneAsync();
        };
        Unloaded += (_, _) =>
        {
            SpatialCue.Stop();
            _overlayStack.Clear();
            _overlayOpen = false;
        };
    }

    /// <summary>
    /// Resets the counter so each call gets a fresh run of up to 30 attempts.
    /// </summary>
    private void FocusMap()
    {
        _focusTry = 0;
        FocusMapAttempt();
    }

    public void FocusInitial()
    {
        if (!_overlayOpen) RestoreMapFocusSoon();
    }

    /// <summary>
    /// Schedules six one-shot timers at 1, 60, 150, 300, 600 and 1000 ms, each trying to focus the
    /// host again.
    /// </summary>
    private void RestoreMapFocusSoon()
    {
        int token = ++_restoreToken;
        foreach (int delay in new[] { 0, 60, 150, 300, 600, 1000 })
        {
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(delay == 0 ? 1 : delay)
            };
            timer.Tick += (_, _) =>
            {
                // Stopping on the first tick makes each timer fire only once.
                timer.Stop();
                if (token != _restoreToken || _overlayOpen || !IsVisible) return;
                try
                {
                    FocusManager.SetFocusedElement(this, _focusHost);
                    _focusHost.Focus();
                    Keyboard.Focus(_focusHost);
                }
                catch { }
            };
            timer.Start();
        }
    }

    /// <summary>
    /// Queued at ApplicationIdle and retried until focus lands inside the host; for example, on the
    /// 30th failure _focusTry reaches 30 and retrying stops.
    /// </summary>
    private void FocusMapAttempt()
    {
        if (_overlayOpen) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                FocusManager.SetFocusedElement(this, _focusHost);
                _focusHost.Focus();
                Keyboard.Focus(_focusHost);
                if (_focusHost.IsKeyboardFocusWithin) return;
            }
            catch { }
            if (++_focusTry < 30) FocusMapAttempt();
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Width and height are clamped to at least 2, but the start cell is not checked against them;
    /// for example, a width of 1 becomes 2 and a missing width becomes 5.
    /// </summary>
    private async Task LoadSceneAsync()
    {
        _busy = true;
        try
        {
            var data = await ApiClient.Call("pet_audio_scene");
            // A default JsonElement has ValueKind Undefined, so a reply without scene skips the
            // size block.
            var scene = data.TryGetProperty("scene", out var sceneEl) ? sceneEl : default;
            if (scene.ValueKind == JsonValueKind.Object)
            {
                _width = Math.Max(2, Int(scene, "width", 5));
                _height = Math.Max(2, Int(scene, "height", 5));
                _x = Int(scene, "start_x", 2);
                _y = Int(scene, "start_y", 2);
            }
            _petName = data.TryGetProperty("pet", out var pet) && pet.ValueKind == JsonValueKind.Object ? Str(pet, "name") : "";
            _anchors.Clear();
            if (data.TryGetProperty("anchors", out var anchors) && anchors.ValueKind == JsonValueKind.Array)
            {
                foreach (var a in anchors.EnumerateArray())
                {
                    var anchor = new Anchor
                    {
                        Key = Str(a, "key"),
                        Text = Str(a, "text"),
                        Kind = Str(a, "kind"),
                        Sound = Str(a, "sound"),
                        X = Int(a, "x"),
                        Y = Int(a, "y")
                    };
                    // Anchors with empty text are dropped, so they can never be found by AnchorAt.
                    if (anchor.Text.Length > 0) _anchors.Add(anchor);
                }
            }
            // Returns before the welcome sound and announcement, but the anchors just loaded stay
            // and the map can still be walked.
            if (Int(data, "no_pet") == 1)
            {
                SetStatus("还没有宠物。请先回原版开心宠物领养一只。");
                MainWindow.Announce("开心宠物音频实验版。还没有宠物，请先回原版领养。");
                return;
            }
            _statusText.Text = _petName + "的小屋";
            SpatialCue.PlaySfx("eff_enter", 0, .45);
            // The short pause lets the entry sound start before the spoken announcement.
            await Task.Delay(120);
            MainWindow.Announce(_petName + "的小屋");
        }
        catch (Exception e)
        {
            SetStatus("读取宠物小屋失败：" + e.Message);
            MainWindow.Announce("读取宠物小屋失败");
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Handled is set before each await because the routed event finishes as soon as this async
    /// void method yields.
    /// </summary>
    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_overlayOpen) return;
        // While Alt is held WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        int dx = 0, dy = 0;
        if (key is Key.Left or Key.A) dx = -1;
        else if (key is Key.Right or Key.D) dx = 1;
        else if (key is Key.Up or Key.W) dy = -1;
        else if (key is Key.Down or Key.S) dy = 1;
        if (dx != 0 || dy != 0)
        {
            e.Handled = true;
            await MoveAsync(dx, dy);
        }
        else if (key is Key.Enter or Key.Tab)
        {
            e.Handled = true;
            await OpenContextAsync();
        }
        else if (key == Key.Space)
        {
            e.Handled = true;
            SpatialCue.PlaySfx("eff_notify", 0, .45);
            string text = AnchorAt(_x, _y)?.Text ?? "空地";
            _statusText.Text = text;
            MainWindow.Announce(text);
        }
        else if (key == Key.Back)
        {
            e.Handled = true;
            Nav.GoBack();
        }
    }

    /// <summary>
    /// Bounds example: with width 5 and x = 4, pressing right gives nx = 5, which is &gt;= 5, so
    /// the wall sound pans right by 0.7 and the position is unchanged.
    /// </summary>
    private async Task MoveAsync(int dx, int dy)
    {
        if (_busy || _overlayOpen) return;
        int nx = _x + dx, ny = _y + dy;
        if (nx < 0 || ny < 0 || nx >= _width || ny >= _height)
        {
            SpatialCue.PlaySfx("eff_farm_err", dx * .7, .3);
            _statusText.Text = "墙边";
            MainWindow.Announce("墙边");
            return;
        }
        _x = nx;
        _y = ny;
        SpatialCue.PlaySfx("eff_browse", 0, .22);
        var here = AnchorAt(_x, _y);
        if (here != null)
        {
            // A horizontal step pans the anchor's sound 0.65 toward the direction of travel; a
            // vertical step uses a small fixed pan of 0.18.
            double pan = dx == 0 ? .18 : dx * .65;
            SpatialCue.PlaySfx(here.Sound, pan, .35);
            _statusText.Text = here.Text;
            // The short pause lets the anchor sound begin before speech.
            await Task.Delay(90);
            MainWindow.Announce(here.Text);
        }
        else _statusText.Text = "空地";
    }

    private void SetStatus(string text)
    {
        _statusText.Text = text;
        try { UIElementAutomationPeer.CreatePeerForElement(_statusText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged); }
        catch { }
    }

    private Anchor? AnchorAt(int x, int y) => _anchors.FirstOrDefault(a => a.X == x && a.Y == y);

    /// <summary>
    /// Empty cells and anchors without a Kind are only announced and make no server call.
    /// </summary>
    private async Task OpenContextAsync()
    {
        if (_busy || _overlayOpen) return;
        var hit = AnchorAt(_x, _y);
        if (hit == null) { MainWindow.Announce("空地"); return; }
        if (hit.Kind.Length == 0) { MainWindow.Announce(hit.Text); return; }
        _busy = true;
        // Both flags are set before the await, so keys and repeated opens are ignored while
        // pet_act is pending.
        _overlayOpen = true;
        try
        {
            var data = await ApiClient.Call("pet_act", new { kind = hit.Kind }, long_: true);
            var overlay = BuildOverlay(data, hit.Text);
            // An empty menu announces the reply text, or the anchor text if there is none, and
            // hands focus back to the map.
            if (overlay.Entries.Count == 0)
            {
                _overlayOpen = false;
                MainWindow.Announce(Str(data, "text", hit.Text));
                RestoreMapFocusSoon();
                return;
            }
            _overlayStack.Clear();
            _overlayStack.Add(overlay);
            ShowOverlay();
        }
        catch (Exception e)
        {
            _overlayOpen = false;
            MainWindow.Announce("打开" + hit.Text + "失败：" + e.Message);
            RestoreMapFocusSoon();
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Uses menu.items and menu.title when menu is an object with an items array, otherwise
    /// top-level items; the title falls back to the reply's text and then to fallbackTitle.
    /// </summary>
    private OverlayState BuildOverlay(JsonElement data, string fallbackTitle)
    {
        var overlay = new OverlayState { Title = Str(data, "text", fallbackTitle) };
        JsonElement items = default;
        if (data.TryGetProperty("menu", out var menu) && menu.ValueKind == JsonValueKind.Object &&
            menu.TryGetProperty("items", out var menuItems) && menuItems.ValueKind == JsonValueKind.Array)
        {
            overlay.Title = Str(menu, "title", overlay.Title);
            items = menuItems;
        }
        else if (data.TryGetProperty("items", out var rawItems) && rawItems.ValueKind == JsonValueKind.Array)
        {
            items = rawItems;
        }
        // With no usable items array the overlay comes back empty, which callers treat as a
        // finished action.
        if (items.ValueKind != JsonValueKind.Array) return overlay;
        foreach (var item in items.EnumerateArray())
        {
            string text = Str(item, "text", "");
            if (text.Length == 0) text = Str(item, "title", "");
            // Entries need text or a title; items with neither are skipped, so indices refer to
            // the filtered list.
            if (text.Length == 0) continue;
            var entry = new OverlayEntry
            {
                Text = text,
                Act = Str(item, "act"),
                Route = Str(item, "route")
            };
            // next_action and next_params are used only when act is empty or params is not an
            // object.
            if (entry.Act.Length == 0) entry.Act = Str(item, "next_action");
            JsonElement pe = default;
            if (item.TryGetProperty("params", out var par) && par.ValueKind == JsonValueKind.Object) pe = par;
            else if (item.TryGetProperty("next_params", out var nextPar) && nextPar.ValueKind == JsonValueKind.Object) pe = nextPar;
            if (pe.ValueKind == JsonValueKind.Object) entry.Params = UiKit.ArgsOf(pe.GetRawText());
            overlay.Entries.Add(entry);
        }
        return overlay;
    }

    private void ShowOverlay()
    {
        if (_overlayStack.Count == 0) return;
        var state = _overlayStack[^1];
        // Menu keys are entry indices as strings, such as "2" for the third entry, and
        // PickOverlayAsync parses them back.
        var entries = state.Entries.Select((e, i) => (i.ToString(), e.Text)).ToList();
        // The pick task is discarded, and PickOverlayAsync catches failures from its own server
        // call.
        BottomMenuControl.Show(state.Title, entries, key => _ = PickOverlayAsync(state, key), BackOverlay);
    }

    /// <summary>
    /// Posted at Background priority; it resets the whole menu, replays the current cell's sound
    /// and status, then restores map focus.
    /// </summary>
    private void BackOverlay()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _overlayStack.Clear();
            _overlayOpen = false;
            var here = AnchorAt(_x, _y);
            if (here != null)
            {
                _statusText.Text = here.Text;
                SpatialCue.PlaySfx(here.Sound, 0, .3);
            }
            else
            {
                _statusText.Text = "空地";
                SpatialCue.PlaySfx("eff_browse", 0, .22);
            }
            RestoreMapFocusSoon();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private async Task PickOverlayAsync(OverlayState state, string key)
    {
        // A key that is not a valid index closes the menu as if Back were pressed.
        if (!int.TryParse(key, out int index) || index < 0 || index >= state.Entries.Count)
        {
            BackOverlay();
            return;
        }
        var entry = state.Entries[index];
        if (entry.Route.Length > 0)
        {
            // Clears the open flag before navigating, leaving _overlayStack as it is.
            _overlayOpen = false;
            Nav.Go(entry.Route);
            return;
        }
        if (entry.Act.Length == 0)
        {
            MainWindow.Announce(entry.Text);
            // Entries with neither route nor act only speak their text and show the same level
            // again.
            ShowOverlay();
            return;
        }
        try
        {
            var data = await ApiClient.Call(entry.Act, entry.Params, long_: true);
            var next = BuildOverlay(data, entry.Text);
            if (next.Entries.Count > 0)
            {
                _overlayStack.Add(next);
                ShowOverlay();
            }
            else
            {
                // An action that returns no items ends the menu, announcing the reply text only
                // when it is non-empty.
                _overlayStack.Clear();
                _overlayOpen = false;
                string msg = Str(data, "text");
                if (msg.Length > 0) MainWindow.Announce(msg);
                RestoreMapFocusSoon();
            }
        }
        catch (Exception e)
        {
            MainWindow.Announce("操作失败：" + e.Message);
            // On failure the current level is shown again, so the user can retry or back out.
            ShowOverlay();
        }
    }

    /// <summary>
    /// Returns dflt for a non-object, a missing key or a non-string value; numbers are not
    /// converted to text.
    /// </summary>
    private static string Str(JsonElement e, string key, string dflt = "")
    {
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? dflt)
            : dflt;
    }

    /// <summary>
    /// Returns dflt for non-numbers and values outside int range; for example, "x": "3" as a string
    /// yields 0.
    /// </summary>
    private static int Int(JsonElement e, string key, int dflt = 0)
    {
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)
            ? n
            : dflt;
    }
}
