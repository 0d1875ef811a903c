/*
 * Takes the server's ui_style and hotkey payloads and applies them to the running WPF interface.
 * ApplyUiStyle splits ui_style into named groups (_style), per-page element tables (_pageGroups)
 * and application resources. On the UI thread it writes the resources and skins the main window
 * and its current page through SkinTree, which walks the logical tree and passes each matched
 * element to SkEl and Sk. Style, StyleStr and StyleBool read those groups and fall back to the
 * caller's default, so sizing, shadows and animation timing follow whatever ApplyUiStyle last
 * stored. ApplyHotkeys rebuilds or merges the _keys table, indexes it by bucket in _keyPages and
 * by system flag in _sysIdx, then has GlobalKeys refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace VelnoNex.Win;

/// <summary>服务端 ui_style · UI 工具箱：把服务端下发的样式（尺寸/颜色/边距/文字/投影/动效）套到本地窗口和页面的控件上，
/// 并收服务端下发的快捷键表。</summary>
public static partial class UiKit
{
    /// <summary>内容校验码：ApplyUiStyle 据此报告这次样式和上次比有没有变。</summary>
    private static int _styleHash;
    /// <summary>本轮套上样式的元素个数（排查用）。</summary>
    private static int _skinHit;
    private static int _updateChecked;
    private static int _manualChecking;
    private static DispatcherTimer? _bubbleTimer;
    private static Action? _overlayCleanup;
    public static Action<string>? ViewJump;
    private static DispatcherTimer? _srvTimer;
    private static int _srvTicks;
    private static object? _srvOwner;
    private static DispatcherTimer? _pollTimer;
    private static bool _iconsPulled;

    /// <summary>
    /// Returns "" for a non-object, a missing key or any non-string value, so a number such as 5
    /// also yields "".
    /// </summary>
    public static string Str(JsonElement e, string key)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    /// <summary>
    /// Unlike Str, non-string values come back as their raw JSON text: 5 gives "5", null gives
    /// "null", and an object gives its JSON.
    /// </summary>
    public static string JsonText(JsonElement e, string key)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(key, out var v)) return "";
        if (v.ValueKind != JsonValueKind.String) return v.GetRawText();
        return v.GetString() ?? "";
    }

    /// <summary>
    /// Strings are matched exactly, so "1", "true", "True" and "yes" count but "YES" and "on" do
    /// not; numbers count when nonzero, so 0.0 is false and -2 is true; null, arrays and objects
    /// are false.
    /// </summary>
    public static bool Truthy(JsonElement v)
    {
        switch (v.ValueKind)
        {
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.Number: return v.GetDouble() != 0;
            case JsonValueKind.String:
                var s = v.GetString();
                return s == "1" || s == "true" || s == "True" || s == "yes";
            default: return false;
        }
    }

    public static int Num(JsonElement e, string key, int dft)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number) return dft;
        // The cast truncates toward zero: 2.9 becomes 2 and -1.5 becomes -1.
        return (int)v.GetDouble();
    }

    /// <summary>收一份 ui_style：样式组、按页的元素表、命名资源。返回内容和上次比有没有变。</summary>
    public static bool ApplyUiStyle(JsonElement data)
    {
        bool changed = false;
        try
        {
            if (data.ValueKind != JsonValueKind.Object) return false;
            if (!data.TryGetProperty("ui_style", out var us) || us.ValueKind != JsonValueKind.Object) return false;
            var raw = us.GetRawText();
            // string.GetHashCode is randomized per process in .NET, so this hash is only compared
            // within one run; the first call reports a change unless the hash happens to equal the
            // initial 0.
            int hash = raw.GetHashCode() ^ raw.Length;
            changed = hash != _styleHash;
            _styleHash = hash;

            // Clearing drops groups missing from the new payload, along with any per-element
            // entries SkEl stored earlier.
            _style.Clear();
            foreach (var g in us.EnumerateObject())
            {
                // Group names are lowercased so lookups through Style ignore case; pages and
                // resources are held back because they are handled separately below.
                if (g.Value.ValueKind == JsonValueKind.Object
                    && !g.Name.Equals("pages", StringComparison.OrdinalIgnoreCase)
                    && !g.Name.Equals("resources", StringComparison.OrdinalIgnoreCase))
                    _style[g.Name.ToLowerInvariant()] = g.Value.Clone();
            }

            // Page and element names are both lowercased, which SkinTree and Walk rely on when
            // they match element names.
            _pageGroups.Clear();
            if (us.TryGetProperty("pages", out var pages) && pages.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in pages.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.Object) continue;
                    var els = new Dictionary<string, JsonElement>();
                    foreach (var el in p.Value.EnumerateObject())
                        els[el.Name.ToLowerInvariant()] = el.Value.Clone();
                    _pageGroups[p.Name.ToLowerInvariant()] = els;
                }
            }

            // These side effects fire whenever the group is present, even when the content is
            // unchanged.
            if (_style.ContainsKey("icons")) UiIcons.Bump();
            if (_style.ContainsKey("window")) MainWindow.ApplyServerWindowOnce();

            bool hasRes = us.TryGetProperty("resources", out var resEl) && resEl.ValueKind == JsonValueKind.Object;
            // Cloning lets the resources outlive the caller's JSON document, since the apply
            // delegate may run later through BeginInvoke.
            JsonElement res = hasRes ? resEl.Clone() : default;
            UpdateCheckLog("ui_style 已收：组=" + _style.Count + " 页面=" + _pageGroups.Count + " 命名资源=" + (hasRes ? res.EnumerateObject().Count() : 0));

            var disp = Application.Current?.Dispatcher;
            // Without an application dispatcher the style tables are still refreshed, but no
            // resources or visuals are touched.
            if (disp == null) return changed;
            Action apply = () =>
            {
                try
                {
                    var app = Application.Current;
                    if (app == null) return;
                    if (hasRes)
                    {
                        foreach (var r in res.EnumerateObject())
                        {
                            // A value that StyleValue cannot convert leaves any existing resource
                            // under that name untouched.
                            var val = StyleValue(r.Value);
                            if (val != null) app.Resources[r.Name] = val;
                        }
                    }
                    // Only the main window and the page currently shown in RootFrame are reskinned
                    // here; other pages are skinned only when SkinTree is called for them.
                    if (app.MainWindow is MainWindow mw)
                    {
                        SkinTree(mw, "MainWindow");
                        if (mw.RootFrame?.Content is Page page) SkinTree(page, page.GetType().Name);
                    }
                }
                catch { }
            };
            // Runs inline on the UI thread; otherwise it is queued, so a background caller gets
            // the changed flag before the visuals update.
            if (disp.CheckAccess()) apply(); else disp.BeginInvoke(apply);
        }
        catch { }
        return changed;
    }

    /// <summary>命名资源的值：数字/布尔原样，#色值转画刷，bold 转粗体，带逗号的转 Thickness，其余按字符串。</summary>
    private static object? StyleValue(JsonElement v)
    {
        try
        {
            // The order matters: "#ff0000" is taken as a color before the comma test, "Bold"
            // matches in any case, "4,8" becomes a Thickness, and "8" stays a string. Null, arrays
            // and objects give null.
            if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
            if (v.ValueKind != JsonValueKind.String) return null;
            var s = v.GetString() ?? "";
            if (s.StartsWith("#")) return UiAnim.Color(s, null);
            if (s.Trim().Equals("bold", StringComparison.OrdinalIgnoreCase)) return FontWeights.Bold;
            if (s.Contains(",")) return Thick(s);
            return s;
        }
        catch { return null; }
    }

    public static int Style(string group, string key, int dft = 0)
    {
        try
        {
            // The group name is lowercased but the key is matched case-sensitively; non-numeric
            // values fall back to dft, and fractions are truncated.
            if (_style.TryGetValue((group ?? "").ToLowerInvariant(), out var g) && g.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number)
                return (int)v.GetDouble();
        }
        catch { }
        return dft;
    }

    public static string StyleStr(string group, string key, string dft = "")
    {
        try
        {
            if (_style.TryGetValue((group ?? "").ToLowerInvariant(), out var g) && g.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString() ?? dft;
        }
        catch { }
        return dft;
    }

    public static bool StyleBool(string group, string key, bool dft)
    {
        try
        {
            // Any present value goes through Truthy, so the string "no" reads as false rather than
            // as the default.
            if (_style.TryGetValue((group ?? "").ToLowerInvariant(), out var g) && g.TryGetProperty(key, out var v))
                return Truthy(v);
        }
        catch { }
        return dft;
    }

    /// <summary>把样式组 group 套到一个元素上：尺寸、外边距、对齐、字号、内边距、粗体、颜色、圆角。</summary>
    public static T Sk<T>(T el, string group) where T : FrameworkElement
    {
        // Returns el in every case, so a call can wrap construction inline.
        if (el == null || string.IsNullOrEmpty(group)) return el;

        // A missing or non-numeric key reads as 0, and only positive values are applied below, so
        // a server value of 0 can never shrink an element.
        double N(string key) => Style(group, key, 0);
        void B(string key, Action<Brush> set)
        {
            var s = StyleStr(group, key, "");
            if (s.Length == 0) return;
            if (UiAnim.Color(s, null) is Brush br) set(br);
        }

        try
        {
            double width = N("width");
            double height = N("height");
            double minW = N("min_width");
            double minH = N("min_height");
            double maxW = N("max_width");
            double maxH = N("max_height");
            double font = N("font");
            double pad = N("pad");
            double padX = N("pad_x");
            double padY = N("pad_y");
            double radius = N("radius");
            if (width > 0) el.Width = width;
            if (height > 0) el.Height = height;
            if (minW > 0) el.MinWidth = minW;
            if (minH > 0) el.MinHeight = minH;
            if (maxW > 0) el.MaxWidth = maxW;
            if (maxH > 0) el.MaxHeight = maxH;

            // An empty margin string gives null and keeps the current margin.
            var margin = Thick(StyleStr(group, "margin", ""));
            if (margin.HasValue) el.Margin = margin.Value;

            // An alignment word that is not recognised leaves the element's alignment unchanged.
            var ha = StyleStr(group, "halign", "").Trim().ToLowerInvariant();
            if (ha == "left") el.HorizontalAlignment = HorizontalAlignment.Left;
            else if (ha == "center") el.HorizontalAlignment = HorizontalAlignment.Center;
            else if (ha == "right") el.HorizontalAlignment = HorizontalAlignment.Right;
            else if (ha == "stretch") el.HorizontalAlignment = HorizontalAlignment.Stretch;

            var va = StyleStr(group, "valign", "").Trim().ToLowerInvariant();
            if (va == "top") el.VerticalAlignment = VerticalAlignment.Top;
            else if (va == "center") el.VerticalAlignment = VerticalAlignment.Center;
            else if (va == "bottom") el.VerticalAlignment = VerticalAlignment.Bottom;
            else if (va == "stretch") el.VerticalAlignment = VerticalAlignment.Stretch;

            // Window derives from Control, so a window gets this branch and the Window branch
            // below; both set the same font size and brushes.
            if (el is Control c)
            {
                if (font > 0) c.FontSize = font;
                // A pad string wins over pad_x and pad_y; those two are used only when pad is
                // absent or not positive, and a zero axis then gives 0 on that side.
                var p = PadOf(group, pad);
                if (p.HasValue) c.Padding = p.Value;
                else if (padX > 0 || padY > 0) c.Padding = new Thickness(padX, padY, padX, padY);
                if (StyleBool(group, "bold", false)) c.FontWeight = FontWeights.Bold;
                B("fg", b => c.Foreground = b);
                B("bg", b => c.Background = b);
                B("border_color", b => c.BorderBrush = b);
            }
            if (el is TextBlock tb)
            {
                if (font > 0) tb.FontSize = font;
                if (StyleBool(group, "bold", false)) tb.FontWeight = FontWeights.Bold;
                B("fg", b => tb.Foreground = b);
            }
            if (el is Border bd)
            {
                var p = PadOf(group, pad);
                if (p.HasValue) bd.Padding = p.Value;
                else if (padX > 0 || padY > 0) bd.Padding = new Thickness(padX, padY, padX, padY);
                if (radius > 0) bd.CornerRadius = new CornerRadius(radius);
                B("bg", b => bd.Background = b);
                B("border_color", b => bd.BorderBrush = b);
            }
            if (el is Page pg)
            {
                if (font > 0) pg.FontSize = font;
                B("fg", b => pg.Foreground = b);
            }
            if (el is Window wd)
            {
                if (font > 0) wd.FontSize = font;
                B("fg", b => wd.Foreground = b);
                B("bg", b => wd.Background = b);
            }
            if (el is Panel pn)
            {
                B("bg", b => pn.Background = b);
            }
            if (el is System.Windows.Shapes.Shape shp)
            {
                B("fill", b => shp.Fill = b);
                B("stroke", b => shp.Stroke = b);
            }
        }
        catch { }
        return el;
    }

    /// <summary>"a" / "a,b" / "a,b,c" / "a,b,c,d" → Thickness（缺的边按 CSS 习惯补）。</summary>
    public static Thickness? Thick(string s)
    {
        // Parts are in WPF order (left, top, right, bottom). "8" gives 8 on all sides, "4,8" gives
        // (4,8,4,8), "1,2,3" gives (1,2,3,2), and an unparseable part counts as 0.
        if (string.IsNullOrWhiteSpace(s)) return null;
        var parts = s.Split(',');
        double D(int i) => i < parts.Length && double.TryParse(parts[i].Trim(), out var v) ? v : 0;
        double left = D(0);
        double top = parts.Length > 1 ? D(1) : left;
        double right = parts.Length > 2 ? D(2) : left;
        double bottom = parts.Length > 3 ? D(3) : top;
        return new Thickness(left, top, right, bottom);
    }

    /// <summary>
    /// A numeric pad is not a string, so StyleStr returns "" and the numeric pad argument is used
    /// instead; the comma forms expand the same way Thick does.
    /// </summary>
    private static Thickness? PadOf(string group, double pad)
    {
        var s = StyleStr(group, "pad", "");
        if (s.Length > 0)
        {
            var parts = s.Split(',');
            double D(int i) => i < parts.Length && double.TryParse(parts[i].Trim(), out var v) ? v : 0;
            if (parts.Length == 1) return new Thickness(D(0));
            if (parts.Length == 2) return new Thickness(D(0), D(1), D(0), D(1));
            if (parts.Length == 3) return new Thickness(D(0), D(1), D(2), D(1));
            return new Thickness(D(0), D(1), D(2), D(3));
        }
        if (!(pad > 0)) return null;
        return new Thickness(pad);
    }

    /// <summary>按服务端这一页的元素表，沿逻辑树给有名字的元素套样式。</summary>
    public static void SkinTree(DependencyObject root, string pageKey)
    {
        // Element names are lowercased here and in ApplyUiStyle, so matching ignores case.
        if (root == null || string.IsNullOrEmpty(pageKey)) return;
        try
        {
            if (!_pageGroups.TryGetValue(pageKey.ToLowerInvariant(), out var els) || els.Count == 0)
            {
                UpdateCheckLog("SkinTree " + pageKey + "：服务端没给这一页");
                return;
            }
            // The counter is reset for each call and counts matches, including repeated matches
            // for elements that share a name.
            _skinHit = 0;
            // Walk visits only children, so the root is checked on its own first.
            if (root is FrameworkElement fe && fe.Name.Length > 0 && els.TryGetValue(fe.Name.ToLowerInvariant(), out var spec))
            {
                SkEl(fe, spec);
                _skinHit++;
            }
            Walk(root, els);
            UpdateCheckLog("SkinTree " + pageKey + "：应用 " + _skinHit + " 个元素（表里 " + els.Count + " 个）");
        }
        catch { }
    }

    private static void Walk(DependencyObject node, Dictionary<string, JsonElement> els)
    {
        foreach (object child in LogicalTreeHelper.GetChildren(node))
        {
            // Logical children may be plain content such as strings; those are skipped.
            if (child is not DependencyObject d) continue;
            if (d is FrameworkElement fe && fe.Name.Length > 0 && els.TryGetValue(fe.Name.ToLowerInvariant(), out var spec))
            {
                SkEl(fe, spec);
                _skinHit++;
            }
            Walk(d, els);
        }
    }

    private static void SkEl(FrameworkElement el, JsonElement spec)
    {
        // Each element spec is stored as a temporary group so Sk can read it through the same
        // Style lookups; the control-character prefix keeps these keys apart from ordinary group
        // names.
        var group = "\u0001el." + el.Name.ToLowerInvariant();
        _style[group] = spec;
        Sk(el, group);
        var text = Str(spec, "text");
        // Without a text entry the element keeps its current text or content.
        if (text.Length == 0) return;
        if (el is TextBlock tb) { tb.Text = text; return; }
        // A ContentControl such as a button has its whole content replaced with the string; other
        // element types ignore text.
        if (el is ContentControl cc) cc.Content = text;
    }

    /// <summary>
    /// Returns null when the resource is missing or is not a Brush.
    /// </summary>
    public static Brush? Tb(string key) => Application.Current?.TryFindResource(key) as Brush;

    // ─── 动效 ─────────

    /// <summary>动效时长（毫秒）：取服务端 anim 组里的值；皮肤没开或系统关了动画时为 0。</summary>
    public static double AnimMs(string key)
    {
        try
        {
            if (!DecorOn()) return 0;                               // 皮肤没套上：动效停掉
            if (!SystemParameters.ClientAreaAnimation) return 0;   // 系统关了动画：按无障碍规定不动
            // Values are whole milliseconds, because Style reads an integer.
            return Style("anim", key, 0);
        }
        catch { return 0; }
    }

    /// <summary>按钮按下回弹：按下（鼠标左键、回车、空格）缩到 0.96、松手回弹。</summary>
    public static void PressFeedback(Control ctl)
    {
        try
        {
            // The duration is read once, when the handlers are attached; if it is 0 then, no
            // handlers are attached and later style changes cannot add them.
            var ms = AnimMs("press_ms");
            if (ctl == null || ms <= 0) return;

            ctl.PreviewMouseLeftButtonDown += (_, _) => Press(ctl, ms, true);
            ctl.PreviewMouseLeftButtonUp += (_, _) => Press(ctl, ms, false);
            ctl.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Space) Press(ctl, ms, true); };
            ctl.PreviewKeyUp += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Space) Press(ctl, ms, false); };
            // 焦点走了就弹回去
            ctl.LostKeyboardFocus += (_, _) => Press(ctl, ms, false);
        }
        catch { }
    }

    private static void Press(FrameworkElement el, double ms, bool down)
    {
        try
        {
            // An existing ScaleTransform is reused; any other render transform is replaced, and
            // the origin is centred so the control shrinks toward its middle.
            if (el.RenderTransform is not ScaleTransform t)
            {
                t = new ScaleTransform(1, 1);
                el.RenderTransform = t;
                el.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            // No From value is given, so a release mid-press animates from the current scale back
            // to 1.0 instead of jumping.
            var a = new DoubleAnimation(down ? 0.96 : 1.0, TimeSpan.FromMilliseconds(ms));
            t.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            t.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }
        catch { }
    }

    /// <summary>卡片投影：card 组开了 shadow_on 才投，各项没配时退回 shadow 组的值。</summary>
    public static void CardShadow(FrameworkElement el)
    {
        try
        {
            if (el == null || !DecorOn()) return;
            // A zero or missing shadow_on stops here before any shadow values are read.
            if (Style("card", "shadow_on", 0) == 0) return;
            // Each card value falls back to the matching shadow group value, then to 0.
            var blur = Style("card", "shadow_blur", Style("shadow", "blur", 0));
            var depth = Style("card", "shadow_depth", Style("shadow", "depth", 0));
            var opacity = Style("card", "shadow_opacity_pct", Style("shadow", "opacity_pct", 0));
            var color = StyleStr("card", "shadow_color", StyleStr("shadow", "color", ""));
            // Blur and color are required; depth and opacity may be 0, and opacity 0 gives an
            // invisible shadow.
            if (blur <= 0 || color.Length == 0) return;
            if (UiAnim.Color(color, null) is not SolidColorBrush col) return;
            // opacity_pct is a percentage, so 35 becomes 0.35.
            el.Effect = new DropShadowEffect { ShadowDepth = depth, BlurRadius = blur, Opacity = opacity / 100.0, Color = col.Color };
            return;
        }
        catch { }
    }

    /// <summary>元素投影：按指定组（缺省 shadow 组）的 blur/depth/opacity_pct/color 投影。</summary>
    public static void Shadow(FrameworkElement el, string group = "shadow")
    {
        // Unlike CardShadow, this does not check DecorOn or an on flag; only blur and color
        // decide.
        if (el == null) return;
        var blur = Style(group, "blur", 0);
        var color = StyleStr(group, "color", "");
        if (blur <= 0 || color.Length == 0) return;
        try
        {
            if (UiAnim.Color(color, null) is not SolidColorBrush col) return;
            el.Effect = new DropShadowEffect { ShadowDepth = Style(group, "depth", 0), BlurRadius = blur, Opacity = Style(group, "opacity_pct", 0) / 100.0, Color = col.Color };
        }
        catch { }
    }

    // ─── 快捷键 ─────────

    /// <summary>快捷键表收到过没有。</summary>
    public static bool HotkeysLoaded { get; private set; }

    public static bool HotkeyCaptureActive { get; set; }

    /// <summary>收服务端下发的快捷键表：{sys_on, sys_mode, global:[…], pages:{页名:[{combo,act,params,view,route,say,scope,allow_nav,sys}]}}。
    /// 带 pages 时整表重建；只带 global 时按组合并入现有的全局表。</summary>
    public static void ApplyHotkeys(JsonElement data)
    {
        try
        {
            if (data.ValueKind != JsonValueKind.Object) return;
            if (!data.TryGetProperty("hotkeys", out var hk) || hk.ValueKind != JsonValueKind.Object) return;
            try
            {
                // The system-key switches apply even when the payload holds no key lists.
                if (hk.TryGetProperty("sys_on", out var on)) GlobalKeys.Enabled = Truthy(on);
                if (hk.TryGetProperty("sys_mode", out var mode) && mode.ValueKind == JsonValueKind.String)
                    GlobalKeys.Want = (mode.GetString() ?? "hook").Trim().ToLowerInvariant();
            }
            catch { }

            // Maps an uppercased combo to its existing index in _keys, filled only for the
            // global-merge case.
            var mergeGlobal = new Dictionary<string, int>();

            void Take(string page, JsonElement arr, bool merge)
            {
                if (arr.ValueKind != JsonValueKind.Array) return;
                foreach (var it in arr.EnumerateArray())
                {
                    // An entry whose normalised combo is empty is dropped.
                    var combo = NormCombo(Str(it, "combo"));
                    if (combo.Length == 0) continue;
                    var scope = Str(it, "scope").Trim().ToLowerInvariant();
                    // An empty scope defaults by source: entries from the global list become
                    // global, and entries from a page list become page.
                    if (scope.Length == 0) scope = page == "*" ? "global" : "page";
                    bool allowNav = false;
                    try { if (it.TryGetProperty("allow_nav", out var an)) allowNav = Truthy(an); } catch { }
                    // Combos that IsNavOnly flags are dropped unless allow_nav is truthy on the
                    // entry.
                    if (IsNavOnly(combo) && !allowNav) continue;
                    bool sys = false;
                    try { if (it.TryGetProperty("sys", out var sv)) sys = Truthy(sv); } catch { }

                    // The tuple holds the uppercased combo, act, the params object as raw JSON (""
                    // if not an object), view, route, say, scope and allowNav.
                    var entry = (combo.ToUpperInvariant(), Str(it, "act"),
                        it.TryGetProperty("params", out var prm) && prm.ValueKind == JsonValueKind.Object ? prm.GetRawText() : "",
                        Str(it, "view"), Str(it, "route"), Str(it, "say"), scope, allowNav);
                    // A ctrl: scope is its own bucket, page becomes "page:" plus the page name
                    // (for example "page:orders"), and anything else is global.
                    var bucket = scope.StartsWith("ctrl:") ? scope : scope == "page" ? "page:" + page : "global";

                    // A merge overwrites in place, so indices already stored in _keyPages stay
                    // valid; only the system flag is updated.
                    if (merge && bucket == "global" && mergeGlobal.TryGetValue(entry.Item1, out var at))
                    {
                        _keys[at] = entry;
                        if (sys) _sysIdx.Add(at); else _sysIdx.Remove(at);
                    }
                    else
                    {
                        // New entries are appended, so an index in _keys stays fixed until the
                        // next full rebuild. mergeGlobal is not updated here, so a combo repeated
                        // within one incoming list is appended twice.
                        int idx = _keys.Count;
                        _keys.Add(entry);
                        if (sys) _sysIdx.Add(idx);
                        if (!_keyPages.TryGetValue(bucket, out var list))
                        {
                            list = new List<int>();
                            _keyPages[bucket] = list;
                        }
                        list.Add(idx);
                    }
                }
            }

            // A payload with pages replaces the whole table; one with only global merges into it;
            // one with neither leaves the table as it is.
            bool hasPages = hk.TryGetProperty("pages", out var pages) && pages.ValueKind == JsonValueKind.Object;
            bool hasGlobal = hk.TryGetProperty("global", out var global) && global.ValueKind == JsonValueKind.Array;
            if (hasPages)
            {
                // All three structures are cleared together because _keyPages and _sysIdx hold
                // indices into _keys.
                _keys.Clear();
                _keyPages.Clear();
                _sysIdx.Clear();
                // Global entries are taken first, so they get the lowest indices.
                if (hasGlobal) Take("*", global, false);
                foreach (var p in pages.EnumerateObject())
                    Take(p.Name.ToLowerInvariant(), p.Value, false);
            }
            else if (hasGlobal)
            {
                if (_keyPages.TryGetValue("global", out var gids))
                {
                    foreach (int i in gids)
                        if (i >= 0 && i < _keys.Count) mergeGlobal[_keys[i].Item1] = i;
                }
                Take("*", global, true);
            }

            // The flag is set even when the payload changed nothing.
            HotkeysLoaded = true;
            try
            {
                var parts = new List<string>();
                foreach (var k in _keys)
                    parts.Add(k.Item1 + "→" + (k.Item2.Length > 0 ? k.Item2 : k.Item5.Length > 0 ? k.Item5 : k.Item4));
                Logs.W("hk", "快捷键表：" + _keys.Count + " 条（系统级 " + _sysIdx.Count + " 条）· " + string.Join(" | ", parts));
                // System keys are refreshed only after the table is complete, so they see the new
                // indices and flags.
                try { GlobalKeys.RefreshSystemKeys(); } catch { }
            }
            catch { }
        }
        catch { }
    }
}
