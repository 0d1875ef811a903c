using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace VelnoNex.Win
{
    /// <summary>
    /// Theme-driven video playback controller bar.
    ///
    /// Content ONLY: a row of buttons plus a seek slider, a small time string and a
    /// status line. Every visual property is supplied by the theme through UiKit.Sk;
    /// labels and icons resolve at runtime through UiKit.UiT with the listed defaults.
    ///
    /// Themed ids used by this bar:
    ///   video_bar                       behind the whole bar (THIS border)
    ///   video_bar_button                each control button (back / play / forward / vol
    ///                                    - / vol + / fullscreen / close)
    ///   video_bar_slider                the seek Slider
    ///   video_bar_icon                  the per-button icon Path
    ///   video_bar_time                  the small now/dur time label
    ///   video_status                    the status line
    /// </summary>
    internal sealed class VideoBarUi
    {
        /// <summary>The positioned content root the host window / overlay shows.</summary>
        public FrameworkElement Root { get; }

        /// <summary>True while the user is dragging the seek handle (host polls-back guard).</summary>
        public bool Dragging { get; private set; }

        public event Action? Toggle;
        public event Action? Back;
        public event Action? Forward;
        public event Action? VolDown;
        public event Action? VolUp;
        public event Action? Full;
        public event Action? CloseBar;
        /// <summary>Fires with the new absolute position (seconds) after a real seek.</summary>
        public event Action<double>? SeekAbs;

        private readonly Slider _line = new Slider();
        private readonly TextBlock _time = new TextBlock();
        private readonly TextBlock _status = new TextBlock();
        private Button? _pp;
        private bool _playing = true;

        public VideoBarUi()
        {
            // ONE horizontal row: the small time at the left end, then the buttons.
            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            _time.Text = "0:00 / 0:00";
            UiKit.Sk(_time, "video_bar_time");
            // The text changes on every poll, so announcing it would flood screen readers.
            AutomationProperties.SetLiveSetting(_time, AutomationLiveSetting.Off); // polled
            row.Children.Add(_time);

            Btn("video_icon_back", "fast_rewind", "video_lbl_back", "快退", () => Back?.Invoke(), row);
            _pp = Btn("video_icon_play", "play_arrow", "video_lbl_play", "播放", () => Toggle?.Invoke(), row);
            Btn("video_icon_forward", "fast_forward", "video_lbl_forward", "快进", () => Forward?.Invoke(), row);
            Btn("video_icon_vol_down", "volume_down", "video_lbl_vol_down", "音量减小", () => VolDown?.Invoke(), row);
            Btn("video_icon_vol_up", "volume_up", "video_lbl_vol_up", "音量加大", () => VolUp?.Invoke(), row);
            Btn("video_icon_full", "fullscreen", "video_lbl_full", "全屏切换", () => Full?.Invoke(), row);
            Btn("video_icon_close", "close", "video_lbl_close", "关闭返回", () => CloseBar?.Invoke(), row);

            // The seek line above the buttons.
            _line.Minimum = 0; _line.Maximum = 1; _line.Value = 0;
            _line.Focusable = false; _line.IsTabStop = false;
            _line.IsMoveToPointEnabled = true; // clicking the track jumps to it
            UiKit.Sk(_line, "video_bar_slider");
            // Preview (tunnelling) handlers still run when the slider's own parts handle the mouse
            // events. Pressing anywhere on the slider counts as a drag until release.
            _line.PreviewMouseLeftButtonDown += (s, e) => Dragging = true;
            _line.PreviewMouseLeftButtonUp += (s, e) =>
            {
                Dragging = false;
                // Dragging is cleared before the seek fires, so a throwing subscriber cannot leave
                // the bar stuck in drag mode. One seek fires per press-and-release, not one per
                // move.
                try { SeekAbs?.Invoke(_line.Value); } catch { }
            };

            // A one-line STATUS strip above the seek line, themed by video_status.
            _status.TextWrapping = TextWrapping.NoWrap;
            _status.HorizontalAlignment = HorizontalAlignment.Left;
            UiKit.Sk(_status, "video_status");

            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(_status);
            stack.Children.Add(_line);
            stack.Children.Add(row);

            var bar = new Border { Child = stack };
            UiKit.Sk(bar, "video_bar");
            Root = bar;
        }

        public void SetClock(double now, double dur)
        {
            try
            {
                // now=75, dur=3725 gives "1:15 / 1:02:05"; dur=0 gives just "1:15".
                _time.Text = Fmt(now) + (dur > 0 ? " / " + Fmt(dur) : "");
                if (Dragging) return; // never yank the handle out from under the user
                // With no known duration (dur <= 0), the range and handle stay where they were and
                // only the position is shown. Before the first real duration the range is 0..1.
                if (dur > 0)
                {
                    // Maximum is in seconds, so the released slider Value is an absolute position.
                    // The Value is capped at dur so a late poll cannot run past the end.
                    _line.Maximum = dur;
                    _line.Value = Math.Min(now, dur);
                }
            }
            catch { }
        }

        public void SetStatus(string text)
        {
            try { _status.Text = text ?? ""; } catch { }
        }

        public void SetPlaying(bool playing)
        {
            _playing = playing;
            try
            {
                if (_pp == null) return;
                // This relies on the layout Btn builds, with the icon Path as the first child. If
                // no icon geometry was found there is no Path, and the automation name is left
                // unchanged too.
                var p = _pp.Content as StackPanel;
                if (p == null || p.Children.Count == 0) return;
                if (!(p.Children[0] is Path path)) return;
                var geo = UiIcons.GeometryOf(UiKit.UiT(playing ? "video_icon_pause" : "video_icon_play", playing ? "pause" : "play_arrow"));
                // An icon id that resolves to nothing keeps the previous glyph.
                if (geo != null) path.Data = geo;
                AutomationProperties.SetName(_pp, UiKit.UiT(playing ? "video_lbl_pause" : "video_lbl_play", playing ? "暂停" : "播放"));
            }
            catch { }
        }

        public static string Fmt(double sec)
        {
            // Negative positions clamp to 0. Hours appear only from one hour up: 75 -> "1:15",
            // 3725 -> "1:02:05".
            var ts = TimeSpan.FromSeconds(Math.Max(0, sec));
            return ts.ToString(ts.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");
        }

        /// <summary>A themed button holding a skinnable icon Path (video_bar_icon), named for
        /// automation by its label only.</summary>
        private Button Btn(string iconKey, string iconDft, string lblKey, string lblDft, Action act, StackPanel parent)
        {
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            var geo = UiIcons.GeometryOf(UiKit.UiT(iconKey, iconDft));
            if (geo != null)
            {
                var p = new Path { Data = geo, Stretch = System.Windows.Media.Stretch.Uniform };
                UiKit.Sk(p, "video_bar_icon");
                inner.Children.Add(p);
            }
            // Buttons never take focus, so clicking them leaves keyboard focus where it was.
            var b = new Button { Content = inner, Focusable = false, IsTabStop = false };
            UiKit.Sk(b, "video_bar_button");
            AutomationProperties.SetName(b, UiKit.UiT(lblKey, lblDft)); // label-only, NO content name
            // Subscriber exceptions are swallowed so they never reach the WPF dispatcher.
            b.Click += (s, e) => { try { act(); } catch { } };
            parent.Children.Add(b);
            return b;
        }
    }

    /// <summary>
    /// The video controller bar as a separate window: topmost, borderless, no-activate,
    /// shown and hidden through its opacity and hit-testing.
    /// </summary>
    internal sealed class VideoBarWindow : Window
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public event Action? Toggle;
        public event Action? Back;
        public event Action? Forward;
        public event Action? VolDown;
        public event Action? VolUp;
        public event Action? Full;
        public event Action? CloseBar;
        public event Action<double>? SeekAbs;

        private readonly VideoBarUi _ui = new VideoBarUi();

        public VideoBarWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            ShowInTaskbar = false;
            ShowActivated = false;   // clicks don't steal focus from the video
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The window starts invisible and ignores input. ShowBarNow and HideBarNow toggle
            // these two values instead of calling Show or Hide.
            Opacity = 0;
            IsHitTestVisible = false;
            // Every key is swallowed, so the bar reacts only to the mouse.
            PreviewKeyDown += (s, e) => e.Handled = true;

            // Inner events are re-raised here so hosts subscribe to the window alone.
            _ui.Toggle += () => Toggle?.Invoke();
            _ui.Back += () => Back?.Invoke();
            _ui.Forward += () => Forward?.Invoke();
            _ui.VolDown += () => VolDown?.Invoke();
            _ui.VolUp += () => VolUp?.Invoke();
            _ui.Full += () => Full?.Invoke();
            _ui.CloseBar += () => CloseBar?.Invoke();
            _ui.SeekAbs += v => SeekAbs?.Invoke(v);

            Content = _ui.Root;
        }

        public void ShowBarNow() { try { Opacity = 1; IsHitTestVisible = true; } catch { } }
        public void HideBarNow() { try { Opacity = 0; IsHitTestVisible = false; } catch { } }
        public void SetClock(double now, double dur) => _ui.SetClock(now, dur);
        public void SetStatus(string text) => _ui.SetStatus(text);
        public void SetPlaying(bool playing) => _ui.SetPlaying(playing);

        /// <summary>Bottom-centre over the owner, lifted by the bottom of the themed
        /// video_bar margin.</summary>
        public void PlaceOver(Window ownerW)
        {
            try
            {
                // Before the first layout there is no actual size, so a 500x80 estimate is used.
                double w = ActualWidth > 0 ? ActualWidth : 500;
                double h = ActualHeight > 0 ? ActualHeight : 80;
                // A margin string that fails to parse means no lift.
                Thickness mar = UiKit.Thick(UiKit.StyleStr("video_bar", "margin", "0,0,0,36")) ?? new Thickness(0);
                // With the owner at 100,50 and 1280x720, a 500x80 bar and a bottom margin of 36,
                // this gives Left=490 and Top=654.
                Left = ownerW.Left + (ownerW.ActualWidth - w) / 2;
                Top = ownerW.Top + ownerW.ActualHeight - h - mar.Bottom;
            }
            catch { }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                // The window handle exists only from SourceInitialized on. The new flags are OR'd
                // into the current style so the styles WPF already set are kept.
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
                SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            }
            catch { }
        }
    }
}
