/*
 * Turns a named animation kind, with a duration, delay, direction, loop flag and optional JSON
 * spec, into WPF animations on a single element. Play clamps the timings and dispatches on the
 * kind string to a private helper. Most helpers give the element a fresh RenderTransform and start
 * DoubleAnimations on it or on Opacity, so a later call replaces the transform left by an earlier
 * one. Typewriter, count_up and Animate step on DispatcherTimers instead of the animation clock,
 * and the public Color overloads resolve designer color strings and blend two brushes. Exceptions
 * from Play, from each script keyframe and from several helpers are swallowed, so bad input leaves
 * the element unanimated.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Text.Json;

namespace VelnoNex.Win;

/// <summary>
/// Animation engine for designer-assigned element animations, built on WPF
/// animations. Built-in kinds run here; kinds with no WPF primitive
/// (count_up, confetti, glow, shine) read their values from the shared style
/// table (UiKit.Style/StyleStr).
/// </summary>
public static class UiAnim
{
    /// <summary>
    /// Entry point for every kind. A kind string that matches no case does nothing. Only some kinds
    /// use delay, dir, loop or spec; the others ignore those arguments.
    /// </summary>
    public static void Play(FrameworkElement? el, string kind, int durMs = 400,
        int delayMs = 0, string dir = "", bool loop = false, JsonElement spec = default)
    {
        if (el == null || string.IsNullOrEmpty(kind)) return;
        // Duration has a floor of 30 ms, so durMs 0 or a negative value becomes 30 ms. Delay has a
        // floor of 0.
        var dur = TimeSpan.FromMilliseconds(Math.Max(30, durMs));
        var delay = TimeSpan.FromMilliseconds(Math.Max(0, delayMs));
        // Any exception from a helper, such as an unexpected spec shape, is swallowed here and the
        // element is left as it is.
        try
        {
            switch (kind)
            {
                case "fade_in": Fade(el, 0, 1, dur, delay, loop); break;
                // The fade starts from the current opacity, but an element already at 0 or below
                // starts from 1 so that the fade-out is visible.
                case "fade_out": Fade(el, el.Opacity <= 0 ? 1 : el.Opacity, 0, dur, delay, loop); break;
                case "slide_in": Slide(el, dir, dur, delay, loop); break;
                case "zoom_in": Zoom(el, 0.6, 1, dur, delay, loop); break;
                case "pulse": Pulse(el, dur, delay); break;
                case "blink": Blink(el, dur, delay); break;
                case "shake": Shake(el, dur); break;
                case "bounce": Bounce(el, dur, loop); break;
                case "spin": Spin(el, dur, delay); break;
                case "highlight": Highlight(el, dur); break;
                // Only a TextBlock can be typed out. Other elements are skipped silently.
                case "typewriter": if (el is TextBlock tw) Typewriter(tw, dur, delay); break;
                case "marquee": Marquee(el, dur); break;
                case "spin_to": SpinTo(el, spec, dur); break;
                case "glow_pulse": GlowPulse(el, dur, spec); break;
                case "shine": Shine(el, dur); break;
                case "heartbeat": Heartbeat(el, dur); break;
                case "swing": Swing(el, dur); break;
                case "float_up": FloatUp(el, dur, loop); break;
                case "ripple": Ripple(el, dur); break;
                case "zoom_out": ZoomOut(el, dur); break;
                case "slide_out": SlideOut(el, dir, dur); break;
                case "flash": Flash(el, dur); break;
                case "count_up": CountUp(el, spec, dur); break;
                case "confetti": Confetti(el, dur, spec); break;
                // Wave receives the raw millisecond value rather than the clamped delay TimeSpan.
                case "wave": Wave(el, dur, delayMs); break;
                case "anim_script": RunScript(el, spec); break;
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// BeginAnimation replaces any opacity animation already running on the element. When the
    /// animation ends, the value holds at `to`.
    /// </summary>
    private static void Fade(UIElement el, double from, double to, TimeSpan dur, TimeSpan delay, bool loop)
    {
        var a = new DoubleAnimation(from, to, dur) { BeginTime = delay };
        if (loop) a.RepeatBehavior = RepeatBehavior.Forever;
        el.BeginAnimation(UIElement.OpacityProperty, a);
    }

    private static void Slide(FrameworkElement el, string dir, TimeSpan dur, TimeSpan delay, bool loop)
    {
        // A null dir is treated as empty, and matching ignores case.
        var d = (dir ?? "").ToLowerInvariant();
        // The start offset is 60 px on the side opposite the named direction. For example, "right"
        // starts at X = -60 and moves right into place, and "top" starts at Y = +60. Any other
        // direction starts at 0,0, so only the opacity visibly changes.
        var tt = new TranslateTransform(d == "right" ? -60 : d == "left" ? 60 : 0,
                                  d == "bottom" ? -60 : d == "top" ? 60 : 0);
        el.RenderTransform = tt;
        // Only a To value is given, so the animation runs from the offset set above to 0.
        var anim = new DoubleAnimation(0, dur) { BeginTime = delay, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        if (loop) anim.RepeatBehavior = RepeatBehavior.Forever;
        // The opacity fade-in runs once even when loop is set. Only the movement repeats.
        el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, dur) { BeginTime = delay });
        if (d == "left" || d == "right") tt.BeginAnimation(TranslateTransform.XProperty, anim);
        else tt.BeginAnimation(TranslateTransform.YProperty, anim);
    }

    private static void Zoom(FrameworkElement el, double from, double to, TimeSpan dur, TimeSpan delay, bool loop)
    {
        // A centred origin makes the scale grow from the middle. BackEase with amplitude 0.3
        // slightly overshoots 1 before it settles.
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        var st = new ScaleTransform(from, from);
        el.RenderTransform = st;
        var anim = new DoubleAnimation(from, to, dur) { BeginTime = delay,
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 } };
        if (loop) anim.RepeatBehavior = RepeatBehavior.Forever;
        el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, dur) { BeginTime = delay });
        st.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    private static void Pulse(FrameworkElement el, TimeSpan dur, TimeSpan delay)
    {
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        var st = new ScaleTransform(1, 1);
        el.RenderTransform = st;
        // Loops forever whatever the loop flag says. Each direction, 1 to 1.06 and back, takes one
        // full dur.
        var c = new DoubleAnimation(1, 1.06, dur) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = delay };
        st.BeginAnimation(ScaleTransform.ScaleXProperty, c);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, c);
    }

    private static void Blink(FrameworkElement el, TimeSpan dur, TimeSpan delay)
    {
        // Opacity goes 1 to 0.25 and back, forever, one dur each way.
        var c = new DoubleAnimation(1, 0.25, dur) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = delay };
        el.BeginAnimation(UIElement.OpacityProperty, c);
    }

    private static void Shake(FrameworkElement el, TimeSpan dur)
    {
        var tt = new TranslateTransform();
        el.RenderTransform = tt;
        // Duration has a floor of 200 ms, so very short shakes stay visible.
        var anim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(Math.Max(200, dur.TotalMilliseconds)) };
        // Eight offsets sit at multiples of total/8. The last keyframe is therefore at 7/8 of the
        // duration. For 400 ms, the keyframes fall at 0, 50, and so on up to 350 ms, and the final
        // 50 ms hold at 0.
        double total = anim.Duration.TimeSpan.TotalMilliseconds, step = total / 8;
        double[] offs = { 0, -8, 8, -6, 6, -3, 3, 0 };
        for (int i = 0; i < offs.Length; i++) anim.KeyFrames.Add(new LinearDoubleKeyFrame(offs[i], KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(step * i))));
        tt.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    private static void Bounce(FrameworkElement el, TimeSpan dur, bool loop)
    {
        var tt = new TranslateTransform();
        el.RenderTransform = tt;
        // Negative Y moves up, so the element rises 12 px and AutoReverse brings it back. The
        // start is a fixed 60 ms rather than the delay argument.
        var anim = new DoubleAnimation(0, -12, dur) { AutoReverse = true, BeginTime = TimeSpan.FromMilliseconds(60) };
        if (loop) anim.RepeatBehavior = RepeatBehavior.Forever;
        tt.BeginAnimation(TranslateTransform.YProperty, anim);
    }

    private static void Spin(FrameworkElement el, TimeSpan dur, TimeSpan delay)
    {
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        var rt = new RotateTransform(0);
        el.RenderTransform = rt;
        // Always rotates forever, one full turn per dur.
        var anim = new DoubleAnimation(0, 360, dur) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = delay };
        rt.BeginAnimation(RotateTransform.AngleProperty, anim);
    }

    private static void Highlight(FrameworkElement el, TimeSpan dur)
    {
        // Two round trips from 1 to 0.35 and back, which take 4 × dur in total. The opacity ends
        // at 1.
        var anim = new DoubleAnimation(1, 0.35, dur) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(2) };
        el.BeginAnimation(UIElement.OpacityProperty, anim);
    }

    private static void Typewriter(TextBlock tb, TimeSpan dur, TimeSpan delay)
    {
        string full = tb.Text ?? "";
        if (full.Length == 0) return;
        // The per-character tick is dur divided by the text length, with a floor of 12 ms. 400 ms
        // over 10 characters gives 40 ms. Over 100 characters it would be 4 ms, so it becomes 12
        // ms and the whole reveal runs longer than dur.
        int tick = Math.Max(12, (int)(dur.TotalMilliseconds / Math.Max(1, full.Length)));
        int i = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(tick) };
        // The text is cleared at once and then restored one character per tick. The timer stops
        // when the full string has been shown.
        tb.Text = "";
        timer.Tick += (s, e) => { tb.Text = full.Substring(0, Math.Min(++i, full.Length)); if (i >= full.Length) timer.Stop(); };
        timer.Start();
    }

    private static void Marquee(FrameworkElement el, TimeSpan dur)
    {
        // Clipping to its own bounds hides the content while it is shifted outside the element.
        el.ClipToBounds = true;
        // Width is read in Loaded, because ActualWidth is still 0 before layout. A zero width
        // skips the animation.
        el.Loaded += (s, e) =>
        {
            try
            {
                double w = el.ActualWidth;
                if (w <= 0) return;
                var tt = new TranslateTransform(w, 0);
                el.RenderTransform = tt;
                // The content scrolls from one full width to the right to one full width to the
                // left, repeating forever at one pass per dur.
                var anim = new DoubleAnimation(w, -w, dur) { RepeatBehavior = RepeatBehavior.Forever };
                tt.BeginAnimation(TranslateTransform.XProperty, anim);
            }
            catch { }
        };
    }

    // ---------- native-style helpers ----------
    private static double NumD(JsonElement k, string key, double dft) =>
        k.ValueKind == JsonValueKind.Object && k.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : dft;
    /// <summary>
    /// Uses NumD and truncates toward zero, so 12.9 becomes 12. A non-numeric value, such as the
    /// string "5", yields the default.
    /// </summary>
    private static int NumI(JsonElement k, string key, double dft) => (int)NumD(k, key, dft);

    // ---- Timeline / keyframe script ----
    private static void RunScript(FrameworkElement el, JsonElement spec)
    {
        // The spec must hold a "script" array. Each entry is one keyframe, and all entries are
        // started in this loop at once, so ordering comes only from each entry's own delay. Two
        // entries that target the same property replace each other in order.
        if (spec.ValueKind != JsonValueKind.Object || !spec.TryGetProperty("script", out var list) || list.ValueKind != JsonValueKind.Array) return;
        foreach (var k in list.EnumerateArray())
        {
            try
            {
                var kind = (UiKit.Str(k, "kind") ?? "").ToLowerInvariant();
                // Per-entry duration and delay follow the same floors as in Play: at least 30 ms
                // and at least 0.
                TimeSpan dur = TimeSpan.FromMilliseconds(Math.Max(30, NumI(k, "dur", 400)));
                TimeSpan delay = TimeSpan.FromMilliseconds(Math.Max(0, NumI(k, "delay", 0)));
                bool loop = k.TryGetProperty("loop", out var lp) && UiKit.Truthy(lp);
                string ease = UiKit.Str(k, "ease");
                // "out" and "in" select cubic easing. Any other value leaves the easing null,
                // which gives linear motion.
                IEasingFunction? ef = ease == "out" ? new CubicEase { EasingMode = EasingMode.EaseOut } : ease == "in" ? new CubicEase { EasingMode = EasingMode.EaseIn } : null;
                switch (kind)
                {
                    case "opacity":
                    {
                        // From defaults to the current opacity and to defaults to 1. "back" makes
                        // it return to from.
                        var a = new DoubleAnimation(NumD(k, "from", el.Opacity), NumD(k, "to", 1), dur) { BeginTime = delay, EasingFunction = ef };
                        a.AutoReverse = k.TryGetProperty("back", out var bk) && UiKit.Truthy(bk);
                        if (loop) a.RepeatBehavior = RepeatBehavior.Forever;
                        el.BeginAnimation(UIElement.OpacityProperty, a);
                        break;
                    }
                    case "move":
                    {
                        // An existing TranslateTransform is reused. Otherwise a new one replaces
                        // whatever transform an earlier scale or rotate entry set, which stops
                        // that effect.
                        if (el.RenderTransform is not TranslateTransform tt) { tt = new TranslateTransform(); el.RenderTransform = tt; }
                        // The offsets run from 0 to dx and dy rather than from the current
                        // position, so a second move entry restarts at the origin.
                        var ax = new DoubleAnimation(0, NumI(k, "dx", 0), dur) { BeginTime = delay, EasingFunction = ef };
                        var ay = new DoubleAnimation(0, NumI(k, "dy", 0), dur) { BeginTime = delay, EasingFunction = ef };
                        if (loop) { ax.RepeatBehavior = RepeatBehavior.Forever; ay.RepeatBehavior = RepeatBehavior.Forever; }
                        tt.BeginAnimation(TranslateTransform.XProperty, ax);
                        tt.BeginAnimation(TranslateTransform.YProperty, ay);
                        break;
                    }
                    case "scale":
                    {
                        el.RenderTransformOrigin = new Point(0.5, 0.5);
                        // Same reuse rule as move. Scale defaults to going from 1 to 1.1.
                        if (el.RenderTransform is not ScaleTransform st) { st = new ScaleTransform(1, 1); el.RenderTransform = st; }
                        var a = new DoubleAnimation(NumD(k, "from", 1), NumD(k, "to", 1.1), dur) { BeginTime = delay, EasingFunction = ef,
                            AutoReverse = k.TryGetProperty("back", out var bk) && UiKit.Truthy(bk) };
                        if (loop) a.RepeatBehavior = RepeatBehavior.Forever;
                        st.BeginAnimation(ScaleTransform.ScaleXProperty, a);
                        st.BeginAnimation(ScaleTransform.ScaleYProperty, a);
                        break;
                    }
                    case "rotate":
                    {
                        el.RenderTransformOrigin = new Point(0.5, 0.5);
                        if (el.RenderTransform is not RotateTransform rt) { rt = new RotateTransform(0); el.RenderTransform = rt; }
                        // Rotation angles go through NumI, so fractional degrees are truncated.
                        // The defaults give one full turn.
                        var a = new DoubleAnimation(NumI(k, "from", 0), NumI(k, "to", 360), dur) { BeginTime = delay, EasingFunction = ef };
                        if (loop) a.RepeatBehavior = RepeatBehavior.Forever;
                        rt.BeginAnimation(RotateTransform.AngleProperty, a);
                        break;
                    }
                    case "color":
                    {
                        // The target color string goes through Color, with the OnAccent theme
                        // brush as the fallback. The animation has only a To value, so it starts
                        // from the brush's current color.
                        var to = (SolidColorBrush)Color(UiKit.Str(k, "to"), UiKit.Tb("OnAccent"))!;
                        var a = new ColorAnimation(to.Color, dur) { BeginTime = delay, EasingFunction = ef };
                        if (loop) a.RepeatBehavior = RepeatBehavior.Forever;
                        if (el is Control c)
                        {
                            // Cloning gives the element its own modifiable brush. Animating it
                            // then neither fails on a frozen shared resource nor recolors other
                            // elements that use the same brush. If there is no solid foreground,
                            // the TextMuted theme brush is the starting point.
                            var br = (c.Foreground as SolidColorBrush ?? UiKit.Tb("TextMuted") as SolidColorBrush)?.Clone();
                            if (br != null) { c.Foreground = br; br.BeginAnimation(SolidColorBrush.ColorProperty, a); }
                        }
                        else if (el is TextBlock tb)
                        {
                            var br = (tb.Foreground as SolidColorBrush ?? UiKit.Tb("TextMuted") as SolidColorBrush)?.Clone();
                            if (br != null) { tb.Foreground = br; br.BeginAnimation(SolidColorBrush.ColorProperty, a); }
                        }
                        break;
                    }
                    case "size":
                    {
                        // Font size defaults to going from 14 to 18, in whole units. Elements that
                        // are neither TextBlock nor Control are left unchanged.
                        var a = new DoubleAnimation(NumI(k, "from", 14), NumI(k, "to", 18), dur) { BeginTime = delay, EasingFunction = ef };
                        if (loop) a.RepeatBehavior = RepeatBehavior.Forever;
                        if (el is TextBlock tb2) tb2.BeginAnimation(TextBlock.FontSizeProperty, a);
                        else if (el is Control c2) c2.BeginAnimation(Control.FontSizeProperty, a);
                        break;
                    }
                }
            }
            catch { /* skip a malformed keyframe, keep the timeline */ }
        }
    }

    private static void CountUp(FrameworkElement el, JsonElement spec, TimeSpan dur)
    {
        if (el is not TextBlock tb) return;
        // Counts from 0 to "to", so a negative target counts down. Without an object spec, the
        // target is 0 and the prefix and suffix are empty.
        int to = spec.ValueKind == JsonValueKind.Object ? UiKit.Num(spec, "to", 0) : 0;
        string pre = spec.ValueKind == JsonValueKind.Object ? UiKit.Str(spec, "prefix") : "";
        string suf = spec.ValueKind == JsonValueKind.Object ? UiKit.Str(spec, "suffix") : "";
        // Steps are dur/30, clamped to between 6 and 60. For example, 900 ms gives 30 steps of 30
        // ms, 100 ms gives 6 steps of about 16.7 ms, and 5000 ms gives 60 steps of about 83 ms.
        int steps = Math.Max(6, Math.Min(60, (int)(dur.TotalMilliseconds / 30)));
        int i = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(dur.TotalMilliseconds / steps) };
        // Intermediate values are truncated to int. The last tick writes the exact target and
        // stops the timer.
        timer.Tick += (s2, e2) => { i++; int v = (int)((double)to * i / steps); tb.Text = pre + v + suf; if (i >= steps) { timer.Stop(); tb.Text = pre + to + suf; } };
        timer.Start();
    }

    private static void Confetti(FrameworkElement el, TimeSpan dur, JsonElement spec)
    {
        // Only a Panel can host the pieces. Other elements are skipped.
        if (el is not Panel panel) return;
        string colors = UiKit.Str(spec, "colors");
        // Colors from the spec win. Otherwise the comma-separated list comes from the fx_confetti
        // style. An empty list at either stage ends the effect.
        if (colors.Length == 0) colors = UiKit.StyleStr("fx_confetti", "colors", "");
        if (colors.Length == 0) return;
        var brushes = new List<Brush>();
        foreach (string s in colors.Split(','))
        {
            // Entries that fail to resolve are dropped. If none resolve, no pieces are made.
            var b = Color(s.Trim(), null);
            if (b != null) brushes.Add(b);
        }
        if (brushes.Count == 0) return;
        // All size, count, opacity and drift settings default to 0. A missing count therefore
        // spawns nothing, and a zero size leaves that dimension unset.
        int w = UiKit.Style("fx_confetti", "size_x", 0), h = UiKit.Style("fx_confetti", "size_y", 0),
            count = UiKit.Style("fx_confetti", "count", 0), op = UiKit.Style("fx_confetti", "opacity_pct", 0),
            dx = UiKit.Style("fx_confetti", "dx", 0), dyA = UiKit.Style("fx_confetti", "dy_min", 0),
            dyB = UiKit.Style("fx_confetti", "dy_max", 0);
        var rnd = new Random();
        for (int i = 0; i < count; i++)
        {
            // Colors are handed out round-robin: piece i takes brush i mod the number of brushes.
            var rect = new System.Windows.Shapes.Rectangle { Fill = brushes[i % brushes.Count], HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            if (w > 0) rect.Width = w;
            if (h > 0) rect.Height = h;
            if (op > 0) rect.Opacity = op / 100.0;
            panel.Children.Add(rect);
            // Random.Next excludes its upper bound, so the X drift lies in [-dx, dx). Y lies in
            // [dy_min, dy_max) when the range is non-empty; otherwise it is exactly dy_min.
            int ox = dx > 0 ? rnd.Next(-dx, dx) : 0;
            int oy = dyB > dyA ? rnd.Next(dyA, dyB) : dyA;
            var tt = new TranslateTransform(0, 0);
            rect.RenderTransform = tt;
            var ax = new DoubleAnimation(0, ox, dur);
            var ay = new DoubleAnimation(0, oy, dur);
            tt.BeginAnimation(TranslateTransform.XProperty, ax);
            tt.BeginAnimation(TranslateTransform.YProperty, ay);
            // The fade lasts 1.2 × dur, so 400 ms of motion gets 480 ms of fade. It starts from 1
            // whatever the configured opacity was. Each piece removes itself from the panel when
            // its own fade completes.
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(dur.TotalMilliseconds * 1.2));
            fade.Completed += (_, _) => panel.Children.Remove(rect);
            rect.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }

    private static void Wave(FrameworkElement el, TimeSpan dur, int delayMs)
    {
        var tt = new TranslateTransform(0, 0);
        el.RenderTransform = tt;
        // Rises 6 px and returns, forever. The delay shifts the start of this element's cycle.
        var a = new DoubleAnimation(0, -6, dur) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = TimeSpan.FromMilliseconds(delayMs) };
        tt.BeginAnimation(TranslateTransform.YProperty, a);
    }

    private static void SpinTo(FrameworkElement el, JsonElement spec, TimeSpan dur)
    {
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        var rt = new RotateTransform(0);
        el.RenderTransform = rt;
        // Without an object spec, the element spins 5 turns and stops at 0 degrees.
        int to = spec.ValueKind == JsonValueKind.Object ? UiKit.Num(spec, "to", 0) : 0;
        int turns = spec.ValueKind == JsonValueKind.Object ? UiKit.Num(spec, "turns", 5) : 5;
        // The end angle is turns × 360 + to. For example, turns 5 and to 90 give 1890 degrees:
        // five full turns that end at 90. The spin decelerates with ease-out, and a fresh
        // transform means every call starts from 0.
        var a = new DoubleAnimation(0, turns * 360 + to, dur) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        rt.BeginAnimation(RotateTransform.AngleProperty, a);
    }

    private static void GlowPulse(FrameworkElement el, TimeSpan dur, JsonElement spec)
    {
        // The glow color from the spec wins over the fx_glow style color. Blur radii and opacity
        // percentages come only from the style.
        string color = UiKit.Str(spec, "color"); if (color.Length == 0) color = UiKit.StyleStr("fx_glow", "color", "");
        int f = UiKit.Style("fx_glow", "blur_from", 0), t = UiKit.Style("fx_glow", "blur_to", 0),
            f0 = UiKit.Style("fx_glow", "opacity_from_pct", 0), t0 = UiKit.Style("fx_glow", "opacity_to_pct", 0);
        try
        {
            var brush = Color(color, null) as SolidColorBrush;
            // Nothing happens when the color fails to resolve or either blur radius is 0 or less.
            if (brush == null || f <= 0 || t <= 0) return;
            // The effect replaces any existing Effect on the element. Opacity percentages are
            // divided by 100, so 80 becomes 0.8.
            var eff = new DropShadowEffect { ShadowDepth = UiKit.Style("fx_glow", "depth", 0), BlurRadius = f, Opacity = f0 / 100.0, Color = brush.Color };
            el.Effect = eff;
            // Blur and opacity both swing between their from and to values and back, forever, with
            // one dur per direction.
            var blur = new DoubleAnimation(f, t, dur) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            var op = new DoubleAnimation(f0 / 100.0, t0 / 100.0, dur) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            eff.BeginAnimation(DropShadowEffect.BlurRadiusProperty, blur);
            eff.BeginAnimation(DropShadowEffect.OpacityProperty, op);
        }
        catch { }
    }

    private static void Shine(FrameworkElement el, TimeSpan dur)
    {
        try
        {
            string color = UiKit.StyleStr("fx_shine", "color", ""), alphas = UiKit.StyleStr("fx_shine", "alphas", "");
            // Both the shine color and its alpha list must be present in the fx_shine style, or
            // the element is left untouched.
            if (color.Length == 0 || alphas.Length == 0) return;
            var brush = Color(color, null) as SolidColorBrush;
            if (brush == null) return;
            var c = brush.Color;
            string[] al = alphas.Split(',');
            // Reads alpha i as a byte. A missing entry or one that does not parse, such as "300",
            // yields 0.
            byte A(int i) => i < al.Length && byte.TryParse(al[i].Trim(), out var b) ? b : (byte)0;
            // A horizontal gradient in one RGB with three alphas becomes the element's
            // OpacityMask, so the alphas set how visible each part of the width is.
            var grad = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            grad.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(A(0), c.R, c.G, c.B), 0.0));
            grad.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(A(1), c.R, c.G, c.B), 0.5));
            grad.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(A(2), c.R, c.G, c.B), 1.0));
            el.OpacityMask = grad;
            foreach (var stop in grad.GradientStops)
            {
                double o = stop.Offset;
                // Each stop slides from half a width left of its offset to half a width right of
                // it, forever. Stops at 0, 0.5 and 1 therefore sweep -0.5 to 0.5, 0 to 1 and 0.5
                // to 1.5, so the band passes across the element.
                var a = new DoubleAnimation(o - 0.5, o + 0.5, dur) { RepeatBehavior = RepeatBehavior.Forever };
                stop.BeginAnimation(GradientStop.OffsetProperty, a);
            }
        }
        catch { }
    }

    private static void Heartbeat(FrameworkElement el, TimeSpan dur)
    {
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        var st = new ScaleTransform(1, 1);
        el.RenderTransform = st;
        var anim = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = dur };
        // Six scale values are spread over five equal intervals. For dur 500 ms, the keyframes are
        // at 0, 100, 200, 300, 400 and 500 ms: two beats at 1.15 and 1.12, then a rest at 1.
        double[] steps = { 1, 1.15, 1, 1.12, 1, 1 };
        for (int i = 0; i < steps.Length; i++)
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(steps[i], KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(dur.TotalMilliseconds * i / (steps.Length - 1)))));
        st.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    private static void Swing(FrameworkElement el, TimeSpan dur)
    {
        // Top-centre origin makes the rotation pivot from the upper edge. It swings from -8 to 8
        // degrees and back, forever.
        el.RenderTransformOrigin = new Point(0.5, 0.0);
        var rt = new RotateTransform(0);
        el.RenderTransform = rt;
        var anim = new DoubleAnimation(-8, 8, dur) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        rt.BeginAnimation(RotateTransform.AngleProperty, anim);
    }

    private static void FloatUp(FrameworkElement el, TimeSpan dur, bool loop)
    {
        var tt = new TranslateTransform(0, 0);
        el.RenderTransform = tt;
        // Rises 60 px while fading out. Both animations start after a fixed 60 ms rather than the
        // delay argument.
        var rise = new DoubleAnimation(0, -60, dur) { BeginTime = TimeSpan.FromMilliseconds(60) };
        var fade = new DoubleAnimation(1, 0, dur) { BeginTime = TimeSpan.FromMilliseconds(60) };
        if (loop) { rise.RepeatBehavior = RepeatBehavior.Forever; fade.RepeatBehavior = RepeatBehavior.Forever; }
        tt.BeginAnimation(TranslateTransform.YProperty, rise);
        el.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private static void Ripple(FrameworkElement el, TimeSpan dur)
    {
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        var st = new ScaleTransform(1, 1);
        el.RenderTransform = st;
        // Grows to 1.6× while fading from 0.7 to 0, and both restart every dur.
        var grow = new DoubleAnimation(1, 1.6, dur) { RepeatBehavior = RepeatBehavior.Forever };
        var fade = new DoubleAnimation(0.7, 0, dur) { RepeatBehavior = RepeatBehavior.Forever };
        st.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        el.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private static void ZoomOut(FrameworkElement el, TimeSpan dur)
    {
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        var st = new ScaleTransform(1, 1);
        el.RenderTransform = st;
        // Shrinks to 0.2 and fades to 0. Both values hold after the end, so the element stays
        // invisible while still taking its layout space.
        var a = new DoubleAnimation(1, 0.2, dur);
        st.BeginAnimation(ScaleTransform.ScaleXProperty, a);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, dur));
    }

    private static void SlideOut(FrameworkElement el, string dir, TimeSpan dur)
    {
        string d = (dir ?? "").ToLowerInvariant();
        var tt = new TranslateTransform(0, 0);
        el.RenderTransform = tt;
        // Moves 120 px toward the named side. An unknown or empty direction only fades.
        double tx = d == "right" ? 120 : d == "left" ? -120 : 0;
        double ty = d == "bottom" ? 120 : d == "top" ? -120 : 0;
        if (tx != 0) tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, tx, dur));
        if (ty != 0) tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, ty, dur));
        el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, dur));
    }

    private static void Flash(FrameworkElement el, TimeSpan dur)
    {
        // Two round trips from 1 to 0.15 and back, ending at opacity 1.
        var a = new DoubleAnimation(1, 0.15, dur) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(2) };
        el.BeginAnimation(UIElement.OpacityProperty, a);
    }

    /// <summary>Single resolver for every designer color: theme brush keys,
    /// brush strings and color strings (#AARRGGBB/#RRGGBB, WPF color names)
    /// resolve; anything else -> <paramref name="dft"/> (the caller decides
    /// whether that means transparent or the native default).</summary>
    public static Brush? Color(string? v, Brush? dft = null)
    {
        // Lookup order is: theme resource key, then brush string, then color string. A string that
        // is a resource key resolves to the resource rather than being parsed. Each stage's
        // exceptions are swallowed so that the next stage can try.
        if (string.IsNullOrWhiteSpace(v)) return dft;
        try { var br = Application.Current?.TryFindResource(v) as Brush; if (br != null) return br; } catch { }
        try { var br = new BrushConverter().ConvertFromString(v) as Brush; if (br != null) return br; } catch { }
        try { return new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(v!)); } catch { }
        return dft;
    }

    /// <summary>两把画刷之间的过渡色：t=0 是 a，t=1 是 b；不是纯色刷时过半就换成 b。</summary>
    public static Brush? Color(Brush? a, Brush? b, double t)
    {
        // Returns early when t is at or outside 0..1, or when either brush is not solid. For
        // example, t = -1 returns a and t = 2 returns b.
        if (t <= 0 || t >= 1 || a is not SolidColorBrush ca || b is not SolidColorBrush cb) return t < 0.5 ? a : b;
        // Each channel is interpolated and rounded. Going from 0 to 255 at t = 0.5 gives 127.5,
        // which Math.Round's default to-even rule makes 128.
        byte mix(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
        return new SolidColorBrush(System.Windows.Media.Color.FromArgb(mix(ca.Color.A, cb.Color.A), mix(ca.Color.R, cb.Color.R), mix(ca.Color.G, cb.Color.G), mix(ca.Color.B, cb.Color.B)));
    }

    /// <summary>from→to 逐帧调用 step（时长取 anim 组 focus_ms；动效关了直接给终值）；owner 卸载时停下。</summary>
    public static void Animate(double from, double to, Action<double> step, FrameworkElement? owner = null)
    {
        var ms = UiKit.AnimMs("focus_ms");
        if (ms <= 0) { step(to); return; }
        // Steps are ms/16, clamped to between 2 and 30. 200 ms gives 12 steps of about 16.7 ms,
        // 1000 ms gives 30 steps of about 33 ms, and 20 ms gives 2 steps of 10 ms.
        int steps = Math.Max(2, Math.Min(30, (int)(ms / 16))), i = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms / steps) };
        // The last tick has i equal to steps, which passes to itself, and then stops the timer.
        timer.Tick += (_, _) => { i++; step(from + (to - from) * i / steps); if (i >= steps) timer.Stop(); };
        if (owner != null) owner.Unloaded += (_, _) => timer.Stop();
        // The first frame is delivered synchronously, before the timer starts, so the caller sees
        // `from` immediately.
        step(from);
        timer.Start();
    }
}
