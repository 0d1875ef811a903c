/*
 * Applies server-supplied JSON style specs to WPF elements, routes route or act strings, and holds
 * the shared caches and small handler objects that generated controls use. Style reads one spec
 * object and sets each key it finds, branching on the element kind (Control, TextBlock, Panel,
 * Border, Window); ParseThickness turns comma-separated strings into Thickness values. GoOrRun
 * tries a local act, then navigation, then a server act. Nested scope classes keep per-control
 * state in fields that their event handlers read, so sub-windows, pick lists, rows, text boxes and
 * time boxes can reach their owner and callbacks.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelnoNex.Win
{
    /// <summary>优点小厅 WPF 端原生控件工厂：全部由服务端 JSON 规格声明，这里只负责「照规格画」。</summary>
    public static partial class UiKit
    {
        #region ===== 通用渲染（换肤 / 排版 / 样式）=====

        /// <summary>把一条 __style__ 规格（opacity/width/height/margin/padding/min_width/…/visible/enable/tooltip/a11y 等）
        /// 应用到任意 WPF 元素。空规格不动。</summary>
        public static void Style(FrameworkElement el, JsonElement spec)
        {
            // Anything but a JSON object is ignored, including a default JsonElement whose kind is
            // Undefined, so callers can pass a missing style without checking it first.
            if (el == null || spec.ValueKind != JsonValueKind.Object) return;
            // The whole body runs in one try, so a value that throws part-way through keeps the
            // keys already applied and skips every key after it.
            try
            {
                // D reads JSON numbers directly and other values through double.TryParse on their
                // text; a missing or unparseable key gives dft, so "12.5" yields 12.5 and "abc"
                // yields dft.
                double D(string k, double dft)
                {
                    if (!spec.TryGetProperty(k, out var v)) return dft;
                    if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
                    return double.TryParse(v.ToString(), out var d) ? d : dft;
                }
                // B passes any present value to Truthy; only a missing key returns the default.
                bool B(string k, bool dft)
                {
                    if (!spec.TryGetProperty(k, out var v)) return dft;
                    return Truthy(v);
                }
                // Opacity is clamped into 0..1, so 1.7 becomes 1 and -0.2 becomes 0.
                if (spec.TryGetProperty("opacity", out _)) el.Opacity = Math.Max(0, Math.Min(1, D("opacity", 1)));
                // Each size key is touched only when present, and the current value is the
                // fallback, so an unparseable string leaves the size as it was; a negative number
                // makes WPF throw, which ends the rest of the spec.
                if (spec.TryGetProperty("width", out _)) el.Width = D("width", el.Width);
                if (spec.TryGetProperty("height", out _)) el.Height = D("height", el.Height);
                if (spec.TryGetProperty("min_width", out _)) el.MinWidth = D("min_width", el.MinWidth);
                if (spec.TryGetProperty("min_height", out _)) el.MinHeight = D("min_height", el.MinHeight);
                if (spec.TryGetProperty("max_width", out _)) el.MaxWidth = D("max_width", el.MaxWidth);
                if (spec.TryGetProperty("max_height", out _)) el.MaxHeight = D("max_height", el.MaxHeight);
                // A margin string that ParseThickness can't read keeps the current margin.
                var margin = Str(spec, "margin");
                if (margin.Length > 0) el.Margin = ParseThickness(margin, el.Margin);
                // padding：对有 Padding 属性的控件直接用；面板类用 Margin
                var pad = Str(spec, "padding");
                if (pad.Length > 0) el.Margin = el.Margin;
                // A false visible value collapses the element rather than hiding it, so it also
                // gives up its layout space.
                if (spec.TryGetProperty("visible", out _)) el.Visibility = B("visible", true) ? Visibility.Visible : Visibility.Collapsed;
                if (spec.TryGetProperty("enable", out _)) el.IsEnabled = B("enable", true);
                if (spec.TryGetProperty("tooltip", out _)) el.ToolTip = Str(spec, "tooltip");
                // a11y sets the UI Automation name that screen readers announce for the element.
                if (spec.TryGetProperty("a11y", out _)) AutomationProperties.SetName(el, Str(spec, "a11y"));

                // 文字类（Control / TextBlock）排版
                if (el is Control c)
                {
                    // TextBlock is not a Control, so the two get separate branches that set their
                    // own font, color and alignment properties.
                    if (spec.TryGetProperty("font_size", out _)) c.FontSize = D("font_size", c.FontSize);
                    if (spec.TryGetProperty("bold", out _)) c.FontWeight = B("bold", false) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
                    if (spec.TryGetProperty("italic", out _)) c.FontStyle = B("italic", false) ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
                    var fg = Str(spec, "fg");
                    // A color string that BrushOf can't turn into a Brush leaves the existing
                    // brush in place.
                    if (fg.Length > 0 && BrushOf(fg) is Brush br) c.Foreground = br;
                    var bg = Str(spec, "bg");
                    if (bg.Length > 0 && BrushOf(bg) is Brush br2) c.Background = br2;
                    // Controls take halign into HorizontalContentAlignment, while the TextBlock
                    // branch reads align into TextAlignment; any other string leaves alignment
                    // unchanged.
                    var align = Str(spec, "halign");
                    if (align == "left") c.HorizontalContentAlignment = HorizontalAlignment.Left;
                    else if (align == "right") c.HorizontalContentAlignment = HorizontalAlignment.Right;
                    else if (align == "center") c.HorizontalContentAlignment = HorizontalAlignment.Center;
                    // Unlike margin, a present but unparseable padding falls back to a new zero
                    // Thickness, so "x" clears the control's padding to 0.
                    if (spec.TryGetProperty("padding", out _)) { var th = ParseThickness(pad, new Thickness(0)); c.Padding = th; }
                }
                else if (el is TextBlock tb)
                {
                    if (spec.TryGetProperty("font_size", out _)) tb.FontSize = D("font_size", tb.FontSize);
                    if (spec.TryGetProperty("bold", out _)) tb.FontWeight = B("bold", false) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
                    { var fg = Str(spec, "fg"); if (fg.Length > 0 && BrushOf(fg) is Brush br) tb.Foreground = br; }
                    { var bg = Str(spec, "bg"); if (bg.Length > 0 && BrushOf(bg) is Brush br) tb.Background = br; }
                    { var align = Str(spec, "align"); if (align == "left") tb.TextAlignment = TextAlignment.Left; else if (align == "center") tb.TextAlignment = TextAlignment.Center; else if (align == "right") tb.TextAlignment = TextAlignment.Right; }
                    // wrap switches between Wrap and NoWrap from the truthiness of the value.
                    if (spec.TryGetProperty("wrap", out _)) tb.TextWrapping = B("wrap", true) ? TextWrapping.Wrap : TextWrapping.NoWrap;
                }
                // 面板：内容到外边缘的留白用 padding
                if (el is Panel pn && spec.TryGetProperty("padding", out _)) pn.Margin = ParseThickness(pad, pn.Margin);
                // 边框/圆角类
                if (el is Border bd)
                {
                    { var bg = Str(spec, "bg"); if (bg.Length > 0 && BrushOf(bg) is Brush br) bd.Background = br; }
                    { var borderSpec = Str(spec, "border"); if (borderSpec.Length > 0 && BrushOf(borderSpec) is Brush br) bd.BorderBrush = br; }
                    // One radius number rounds all four corners the same, e.g. 8 gives
                    // CornerRadius(8).
                    if (spec.TryGetProperty("radius", out _)) bd.CornerRadius = new CornerRadius(D("radius", 0));
                    // Border padding keeps its current value when the string doesn't parse.
                    if (spec.TryGetProperty("padding", out _)) bd.Padding = ParseThickness(pad, bd.Padding);
                }
                // 背景渐变
                { var gradSpec = Str(spec, "bg_grad"); if (gradSpec.Length > 0) { if (GradBrush(gradSpec) is Brush gbr) { if (el is Control cc2) cc2.Background = gbr; else if (el is Border bb2) bb2.Background = gbr; else if (el is TextBlock tb2) tb2.Background = gbr; else if (el is Panel pan2) pan2.Background = gbr; } } }
                // ====== 边框粗细 / 行距 / 窗口样式 ======
                if (spec.TryGetProperty("border_width", out _)) { if (el is Border bdln) bdln.BorderThickness = new Thickness(Math.Max(0, D("border_width", 0))); }
                // line_height is used only on a TextBlock and only when above zero;
                // BlockLineHeight makes each line exactly that tall instead of growing for larger
                // glyphs.
                if (spec.TryGetProperty("line_height", out _)) { { var lh = D("line_height", 0); if (lh > 0 && el is TextBlock tbln) { tbln.LineHeight = lh; tbln.LineStackingStrategy = LineStackingStrategy.BlockLineHeight; } } }
                { if (el is Window win2) { if (spec.TryGetProperty("opacity", out _)) win2.Opacity = Math.Max(0, Math.Min(1, D("opacity", 1))); if (spec.TryGetProperty("topmost", out _)) win2.Topmost = B("topmost", false); if (spec.TryGetProperty("resizable", out _)) win2.ResizeMode = B("resizable", false) ? ResizeMode.CanResize : ResizeMode.NoResize; if (spec.TryGetProperty("title", out _)) win2.Title = Str(spec, "title"); if (spec.TryGetProperty("x", out _)) { win2.WindowStartupLocation = WindowStartupLocation.Manual; win2.Left = D("x", win2.Left); } if (spec.TryGetProperty("y", out _)) { win2.WindowStartupLocation = WindowStartupLocation.Manual; win2.Top = D("y", win2.Top); } } }
            }
            catch { /* 非法值静默跳过，绝不崩 */ }
        }

        /// <summary>
        /// One value sets all four sides, two mean horizontal then vertical, four mean left, top,
        /// right, bottom; "4,8" gives Thickness(4,8,4,8). Three parts, any non-number, or a null
        /// string end at dft.
        /// </summary>
        static Thickness ParseThickness(string v, Thickness dft)
        {
            // 支持 "n" / "x,y" / "left,top,right,bottom"（逗号分隔，和 HTML 版字段含义对齐）
            try
            {
                var parts = v.Split(',');
                // double.TryParse allows surrounding whitespace, so "4, 8" parses the same as
                // "4,8".
                if (parts.Length == 1 && double.TryParse(parts[0], out var o1)) return new Thickness(o1);
                if (parts.Length == 2 && double.TryParse(parts[0], out var o2) && double.TryParse(parts[1], out var o3)) return new Thickness(o2, o3, o2, o3);
                if (parts.Length == 4 && double.TryParse(parts[0], out var o4) && double.TryParse(parts[1], out var o5) && double.TryParse(parts[2], out var o6) && double.TryParse(parts[3], out var o7)) return new Thickness(o4, o5, o6, o7);
            }
            catch { }
            return dft;
        }

        /// <summary>把一个端相对路由或 @@本机 act 交给导航层。</summary>
        public static void GoOrRun(string routeOrAct, string paramsJson = "", Action<string> say = null)
        {
            // Null or empty input does nothing.
            if (string.IsNullOrEmpty(routeOrAct)) return;
            // 先试本机 act，再按端相对路由，最后按 act 走
            if (routeOrAct.StartsWith("@") && RunLocal(routeOrAct, paramsJson)) return;
            // True from Nav.Go means navigation handled the string; an exception from it is
            // treated as a miss, so the string still reaches RunAct.
            try { if (Nav.Go(routeOrAct)) return; } catch { }
            // The task from RunAct is discarded, so this method returns before the act finishes
            // and its outcome isn't awaited here.
            _ = RunAct(routeOrAct, paramsJson, say);
        }
        #endregion

        #region ===== 样式 / 分组缓存 =====

        /// <summary>
        /// Maps a style group name to its spec element.
        /// </summary>
        static readonly Dictionary<string, JsonElement> _style = new(); // group -> style spec
        static readonly Dictionary<string, Dictionary<string, JsonElement>> _pageGroups = new();
        static string _topBarSignature = "";
        static string _pendingTopBarJson = "";

        static readonly List<(string el, string name, string role, string group, string page, string window, string parentEl, bool synthetic)> _keys = new();
        static readonly Dictionary<string, List<int>> _keyPages = new();
        static readonly HashSet<int> _sysIdx = new();
        static readonly string[] NAV_KEYS = { "UP", "DOWN", "LEFT", "RIGHT", "TAB", "ENTER", "SPACE", "BACK", "ESC", "HOME", "END", "PAGEUP", "PAGEDOWN", "APPS" };

        /// <summary>
        /// The value comes from the three-argument Style overload with 0 as the default.
        /// </summary>
        static double StyleNumber<T>(string k, string group) where T : FrameworkElement => UiKit.Style(group, k, 0);
        static void StyleBrush<T>(string k, Action<Brush> set, string group) where T : FrameworkElement
        {
            var v = StyleStr(group, k);
            if (v.Length == 0) return;
            Brush br = null;
            // A value starting with an ASCII or full-width '#' goes straight to BrushConverter;
            // anything else is first looked up as an application resource and, if that gives no
            // Brush, parsed as a color name. A failed parse leaves br null, so the setter is not
            // called.
            try { br = v[0] == '#' || v[0] == '＃' ? new BrushConverter().ConvertFromString(v) as Brush : Application.Current?.TryFindResource(v) as Brush; if (br == null) br = new BrushConverter().ConvertFromString(v) as Brush; } catch { }
            if (br != null) set(br);
        }

        /// <summary>秒 → "m:ss"（<1h）或 "h:mm:ss"（≥1h）。</summary>
        internal static string FormatTime(double sec) { var t = TimeSpan.FromSeconds(Math.Max(0, sec)); return t.ToString(sec >= 3600 ? @"h\:mm\:ss" : @"m\:ss"); }
        #endregion

        #region ===== 本机 act / 更新 / 手势 / 界面文字 =====

        static readonly Dictionary<string, Action<string>> _localActs = new();

        static DateTime _manualCheckedAt = DateTime.MinValue;

        /// <summary>
        /// One HttpClient is shared across calls with a 20-second timeout, the usual practice for
        /// HttpClient.
        /// </summary>
        static readonly HttpClient _updateHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

        static readonly Dictionary<string, (string label, string act, string prm, string group, string kind)> _ges = new();

        static readonly Dictionary<string, string> _uiText = new();
        #endregion

        #region ===== 共用事件处理 =====

        /// <summary>
        /// A single shared instance holds handlers with no per-control state, so many controls
        /// subscribe the same instance methods.
        /// </summary>
        sealed class SharedHandlers
        {
            public static readonly SharedHandlers Instance = new();

            /// <summary>
            /// Returns null when there is no current Application or the key isn't found.
            /// </summary>
            internal object FindResource(object k) => Application.Current?.TryFindResource(k);

            internal void BubbleKey(object s2, KeyEventArgs e2)
            {
                // Esc / Backspace：关闭气泡
                if (e2.Key == Key.Escape || e2.Key == Key.Back)
                {
                    CloseBubble();
                    // Marking the key handled keeps Escape or Backspace from reaching the elements
                    // above the bubble once it has closed.
                    e2.Handled = true;
                }
            }

            internal void Ignore(string a) { }

            internal void DigitsOnly(object s2, TextCompositionEventArgs e2)
            {
                // Only the first character of the input is tested, and empty text is tested as a
                // space and so rejected; char.IsDigit also accepts non-ASCII decimal digits.
                if (!char.IsDigit(e2.Text.Length > 0 ? e2.Text[0] : ' ')) e2.Handled = true;
            }
        }
        #endregion

        #region ===== 子窗口（正文 + 一排行按钮）=====

        /// <summary>
        /// Ties a sub-window to its body text, its row container and the callback used to speak
        /// messages.
        /// </summary>
        sealed class SubWindowScope
        {
            public Window win;
            public TextBlock body;
            public StackPanel rowHost;
            public Action<string> say;

            internal void OnCloseClick(object s2, RoutedEventArgs e2) => win.Close();

            internal void Render(JsonElement data)
            {
                // Body text and rows are rebuilt from scratch on every call, so a later server
                // reply fully redraws the window.
                body.Text = Str(data, "text");
                rowHost.Children.Clear();
                foreach (RowDef row in Rows(data))
                {
                    // Each row gets its own click object holding that row's act and params plus a
                    // link back to this scope.
                    var click = new SubWindowRowClick { owner = this, act = row.Act, prm = row.Params };
                    var btn = new Button
                    {
                        Content = row.Text,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left
                    };
                    // Sk applies the named style group to the button.
                    Sk(btn, "subwindow_row_button");
                    AutomationProperties.SetName(btn, row.Text);
                    btn.Click += click.OnClick;
                    rowHost.Children.Add(btn);
                }
            }

            internal void OnKey(object s2, KeyEventArgs e2)
            {
                if (e2.Key == Key.Escape)
                {
                    e2.Handled = true;
                    win.Close();
                }
            }
        }

        sealed class SubWindowRowClick
        {
            public string act;
            public string prm;
            public SubWindowScope owner;

            internal async void OnClick(object s2, RoutedEventArgs e2)
            {
                // A row with no act is inert.
                if (act.Length == 0) return;
                try
                {
                    object args = null;
                    if (prm.Length > 0)
                    {
                        var dict = new Dictionary<string, object>();
                        // The params object is flattened: strings are unwrapped and other values
                        // kept as raw JSON, so {"id":3,"n":"a"} becomes id "3" and n "a". A root
                        // that isn't an object throws and is reported through the catch.
                        using (var doc = JsonDocument.Parse(prm))
                        {
                            foreach (var p in doc.RootElement.EnumerateObject())
                                dict[p.Name] = p.Value.ValueKind == JsonValueKind.String ? (p.Value.GetString() ?? "") : p.Value.GetRawText();
                        }
                        args = dict;
                    }
                    // With no params an empty anonymous object is sent in place of null.
                    var result = await ApiClient.Call(act, args ?? new { }, 25, true);
                    // The reply is rendered into this same window, replacing its text and rows
                    // before any text is spoken.
                    owner.Render(result);
                    var text = Str(result, "text");
                    if (text.Length > 0) owner.say?.Invoke(text);
                }
                catch (Exception ex)
                {
                    // async void has no caller to catch errors, so every failure is turned into a
                    // spoken message here.
                    owner.say?.Invoke("这一步没成：" + ex.Message);
                }
            }
        }
        #endregion

        #region ===== 选项列表（按序号选一项）=====

        sealed class PickScope
        {
            public List<(string label, string act, string prm, string sfx, string sysSound, string view, string json)> spec;
            public Action<string> onPickJson;
            public Action<string> say;
            public Func<string, Task> afterPick;

            internal async void OnPick(string k)
            {
                // The key is the row index as text; anything that isn't an in-range integer is
                // ignored.
                if (!int.TryParse(k, out var idx) || idx < 0 || idx >= spec.Count) return;
                var (label, act, prm, sfx, sysSound, view, json) = spec[idx];
                // The row's JSON goes to onPickJson before anything else, even when the row then
                // only jumps or speaks.
                onPickJson?.Invoke(json);
                // A view jump takes precedence over the act and ends the pick.
                if (view.Length > 0 && ViewJump != null) { ViewJump(view); return; }
                // A row with no act just speaks its label.
                if (act.Length == 0) { say?.Invoke(label); return; }
                if (sfx.Length > 0)
                {
                    var ms = Sound.PlaySfxMs(sfx);
                    // The act waits for the sound effect's reported length, so the call starts
                    // after the effect ends.
                    if (ms > 0) await Task.Delay(ms);
                }
                try
                {
                    object args = null;
                    if (prm.Length > 0)
                    {
                        var dict = new Dictionary<string, object>();
                        using (var doc = JsonDocument.Parse(prm))
                        {
                            foreach (var p in doc.RootElement.EnumerateObject())
                                dict[p.Name] = p.Value.ValueKind == JsonValueKind.String ? (p.Value.GetString() ?? "") : p.Value.GetRawText();
                        }
                        args = dict;
                    }
                    var result = await ApiClient.Call(act, args ?? new { }, 25, true);
                    if (sysSound.Length > 0) Sound.PlaySystem(sysSound);
                    var text = Str(result, "text");
                    // For acts that use page speech, empty text falls back to ApiClient.LastMsg,
                    // and PageTtsText then gets the final say on the text.
                    if (text.Length == 0 && ApiClient.UsesPageTts(act)) text = ApiClient.LastMsg;
                    if (ApiClient.UsesPageTts(act)) text = ApiClient.PageTtsText(act, result, text);
                    // When afterPick is set it receives the text instead, so the result isn't
                    // spoken twice.
                    if (text.Length > 0 && afterPick == null) say?.Invoke(text);
                    // Extras, window and video parts of the reply are applied in that order after
                    // any text is spoken.
                    ApplyExtras(result, say, _ => { }, out DispatcherTimer _);
                    ApplyWindow(result, say);
                    ApplyVideo(result, say);
                    if (afterPick != null)
                    {
                        // afterPick errors are swallowed so they aren't reported as a failed pick.
                        try { await afterPick(text); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    say?.Invoke("这一项没成：" + ex.Message);
                }
            }
        }

        /// <summary>行点击：携带每行自己的路由、act 与参数。</summary>
        sealed class RowClick
        {
            public string route, act, prm;
            public Action<string> say;
            public async void OnClick(object s2, RoutedEventArgs e2)
            {
                // A route wins over the act: any open overlay is hidden first, and a route that
                // GoTopMenu refuses gives a spoken notice instead of falling through to the act.
                if (route.Length > 0) { if (MainWindow.OverlayOpen) MainWindow.HideOverlay(); if (!Nav.GoTopMenu(route)) say?.Invoke("这个入口暂时打不开"); return; }
                // An act starting with "@" runs locally when RunLocal accepts it; otherwise it
                // goes to the server through RunAct.
                if (act.StartsWith("@") && RunLocal(act, prm)) return;
                await RunAct(act, prm, say);
            }
        }
        #endregion

        #region ===== 小输入框 + 「清空」按钮 =====

        sealed class LabeledBox
        {
            public string label;
            public string key;
            public TextBox text;

            /// <summary>给输入框设无障碍名字（优先 label，其次 a11y）并按 edit 样式渲染。</summary>
            internal FrameworkElement Prepare(TextBox box, string a11y)
            {
                // The label wins as the accessible name; a11y is used only when there is no label.
                if (label.Length > 0) AutomationProperties.SetName(box, label); else if (a11y.Length > 0) AutomationProperties.SetName(box, a11y);
                // The field key is stored in Tag, where code holding only the TextBox can read it.
                box.Tag = key;
                Sk(box, "edit");
                return box;
            }

            /// <summary>
            /// Clearing sets the bound text box, not the one that raised the event.
            /// </summary>
            internal void OnClear(object s2, RoutedEventArgs e2) => text.Text = "";
        }
        #endregion

        #region ===== 时间输入框（HH:mm）=====

        sealed partial class TimeBox
        {
            public TextBox box;
            public TextBox hh;
            public TextBox mm;

            internal void Sync()
            {
                // Each part is left-padded to two digits, so "7" and "5" give "07:05"; nothing is
                // clamped or trimmed, so "25" or "123" pass through as typed.
                box.Text = hh.Text.PadLeft(2, '0') + ":" + mm.Text.PadLeft(2, '0');
            }

            /// <summary>
            /// Any change in either part resyncs the combined box.
            /// </summary>
            internal void OnPartChanged(object s2, TextChangedEventArgs e2) => Sync();
        }
        #endregion
    }
}
