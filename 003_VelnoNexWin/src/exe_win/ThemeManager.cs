/*
 * Holds the list of colour themes, the selected theme id and a light/dark switch, and turns the
 * selected theme into brushes in the application resource dictionary. Init reads the saved choice
 * from theme.json under local app data, Apply and SetLight change it and save it back, and
 * ApplyFromServer replaces the list from a server payload. Each of these goes through
 * UpdateResources, which writes the base brushes, then token-driven brushes that may overwrite
 * some of them, then sets the main window title bar to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VelnoNex.Win
{
    public static class ThemeManager
    {
        /// <summary>
        /// Colours are hex strings parsed by WPF's ColorConverter; Tokens holds flattened server
        /// tokens and is null for the built-in themes.
        /// </summary>
        public sealed record Theme(string Id, string Name,
            string PageBg, string CardBg, string CardBorder, string Accent,
            Dictionary<string, string> Tokens = null);

        // 默认 6 主题，服务端下发的列表会覆盖
        private static List<Theme> DefaultThemes() => new()
        {
            new Theme("classic", "经典橙金", "#12141C", "#1D2029", "#2A2E3A", "#FF8C00"),
            new Theme("ocean", "深海蓝", "#0E1420", "#182238", "#263552", "#4FA3FF"),
            new Theme("emerald", "翡翠绿", "#10171A", "#1A2522", "#2C3A33", "#3DDC97"),
            new Theme("violet", "暗紫罗兰", "#14121C", "#201C2E", "#332C45", "#B07CFF"),
            new Theme("crimson", "中国红", "#1A1214", "#2A1A1E", "#3E2A30", "#FF6B6B"),
            new Theme("moon", "月光金", "#12151A", "#1C2128", "#2C333D", "#E8C96A"),
        };

        public static List<Theme> Themes { get; private set; } = DefaultThemes();
        public static string Current { get; private set; } = "classic";
        private static readonly string FilePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "VelnoNex", "theme.json");

        /// <summary>
        /// Tokens of the currently applied theme, replaced on each UpdateResources; lookups ignore
        /// case.
        /// </summary>
        private static Dictionary<string, string> _tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Returns null for a null name or a missing token, which callers use to fall back to a
        /// default.
        /// </summary>
        public static string Token(string name) => name is not null && _tokens.TryGetValue(name, out var v) ? v : null;

        /// <summary>
        /// Flattens the theme's tokens object into dotted keys:
        /// {"tokens":{"bg":{"a":"#111"},"r":4}} gives bg.a = #111 and r = 4. Non-string leaves keep
        /// their JSON text, and an error returns whatever was collected so far.
        /// </summary>
        public static Dictionary<string, string> FlatTokens(JsonElement theme)
        {
            var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            void Walk(string prefix, JsonElement obj)
            {
                foreach (var p in obj.EnumerateObject())
                {
                    if (p.Value.ValueKind == JsonValueKind.Object)
                        Walk(prefix + p.Name + ".", p.Value);
                    else if (p.Value.ValueKind == JsonValueKind.String)
                        m[prefix + p.Name] = p.Value.GetString() ?? "";
                    else
                        m[prefix + p.Name] = p.Value.ToString();
                }
            }
            try
            {
                if (theme.ValueKind == JsonValueKind.Object && theme.TryGetProperty("tokens", out var tok))
                {
                    if (tok.ValueKind == JsonValueKind.Object) Walk("", tok);
                }
            }
            catch { }
            return m;
        }

        public static void ApplyFromServer(JsonElement data)
        {
            try
            {
                if (data.ValueKind != JsonValueKind.Object) return;
                if (!data.TryGetProperty("themes", out var arr) || arr.ValueKind != JsonValueKind.Array) return;
                var list = new List<Theme>();
                foreach (var t in arr.EnumerateArray())
                {
                    // Missing or non-string fields read as empty text, and entries without an id
                    // are dropped.
                    static string S(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                    var id = S(t, "id");
                    if (!string.IsNullOrEmpty(id)) list.Add(new Theme(id, S(t, "name"), S(t, "bg"), S(t, "card"), S(t, "border"), S(t, "accent"), FlatTokens(t)));
                }
                // An empty result keeps the current list. Current is not checked against the new
                // list, and Find falls back to the first theme when it no longer matches.
                if (list.Count == 0) return;
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                // Themes and brushes are changed only on the UI thread; a call from another thread
                // queues the update asynchronously.
                if (dispatcher != null && !dispatcher.CheckAccess())
                    dispatcher.BeginInvoke(new Action(() => { Themes = list; UpdateResources(); }));
                else
                { Themes = list; UpdateResources(); }
            }
            catch { }
        }

        private static bool _themeFetched;
        public static void StartOnce()
        {
            // The flag is set before the dispatcher check, so even a call with no application
            // running uses up the single fetch.
            if (_themeFetched) return;
            _themeFetched = true;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            // Queued at Background priority; failures of the themes call are swallowed.
            dispatcher.BeginInvoke(new Action(async () => { try { await ApiClient.Call("themes"); } catch { } }), System.Windows.Threading.DispatcherPriority.Background);
        }

        public static bool IsLight { get; private set; }

        public static void Init()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var txt = File.ReadAllText(FilePath).Trim();
                    // Two saved formats are read: the JSON object written by Save, with id and
                    // light, or plain text holding just an id. An unknown id leaves classic
                    // selected, and light can only turn IsLight on here.
                    if (txt.StartsWith("{"))
                    {
                        using var doc = JsonDocument.Parse(txt);
                        var root = doc.RootElement;
                        if (root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String && Themes.Any(t => t.Id == idEl.GetString()))
                            Current = idEl.GetString();
                        if (root.TryGetProperty("light", out var lightEl) && lightEl.ValueKind == JsonValueKind.True)
                            IsLight = true;
                    }
                    else
                    {
                        if (Themes.Any(t => t.Id == txt))
                            Current = txt;
                    }
                }
            }
            catch { }
            // Runs even when the file is missing or unreadable, so the resources still get the
            // current theme.
            UpdateResources();
        }

        public static void SetThemes(List<Theme> list)
        {
            // Null or empty lists are ignored so Themes never becomes empty and Find has a first
            // theme.
            if (list != null && list.Count > 0) Themes = list;
        }

        public static void Apply(string id)
        {
            // Unknown ids are ignored without saving.
            if (!Themes.Any(t => t.Id == id)) return;
            Current = id;
            UpdateResources();
            Save();
        }

        public static void SetLight(bool light)
        {
            IsLight = light;
            UpdateResources();
            Save();
        }

        private static void Save()
        {
            try { File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(new { id = Current, light = IsLight })); } catch { }
        }

        private static Theme Find() => Themes.FirstOrDefault(t => t.Id == Current) ?? Themes[0];

        private static void UpdateResources()
        {
            var t = Find();
            // A theme without tokens gets an empty map, so Token returns null and every token
            // lookup uses its default.
            _tokens = t.Tokens ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Light mode ignores the theme's dark colours and builds backgrounds by mixing the
            // accent with white, for example 78% white for PageBg.
            if (IsLight)
            {
                SetBrush("PageBg", Tint(t.Accent, 0.78));
                SetBrush("CardBg", Tint(t.Accent, 0.90));
                SetBrush("CardBorder", Tint(t.Accent, 0.70));
                SetBrush("Accent", t.Accent);
                SetBrush("OnAccent", OnAccentFor(t.Accent));
                SetBrush("TextFg", "#1B1E26");
                SetBrush("TextMuted", "#5A6070");
                SetBrush("TextError", "#C0392B");
            }
            else
            {
                SetBrush("PageBg", t.PageBg);
                SetBrush("CardBg", t.CardBg);
                SetBrush("CardBorder", t.CardBorder);
                SetBrush("Accent", t.Accent);
                SetBrush("OnAccent", OnAccentFor(t.Accent));
                SetBrush("TextFg", "#FFFFFF");
                SetBrush("TextMuted", "#B8BEC9");
                SetBrush("TextError", "#FFB3B3");
            }

            // Runs after the base brushes so a gradient can replace PageBg and a text_on_accent
            // token can replace OnAccent.
            ApplyTokenBrushes(t);

            // Invoke runs synchronously on the UI thread; the title bar is set dark whenever light
            // mode is off.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                if (System.Windows.Application.Current?.MainWindow is MainWindow mw)
                    mw.SetDarkTitleBar(!IsLight);
            });
        }

        private static void ApplyTokenBrushes(Theme t)
        {
            bool dark = !IsLight;
            // In light mode tokens are ignored and the default is used, so BadgeRed there is
            // #FF4500.
            string Tok(string n, string dft) => dark ? (Token(n) ?? dft) : dft;

            string ga = UiKit.StyleStr("bg_grad", "a");
            string gb = UiKit.StyleStr("bg_grad", "b");
            // A non-empty UiKit.StyleStr value wins over both the token and the theme colour for
            // each gradient end.
            string PageTop = ga.Length > 0 ? ga : (dark ? Tok("bg_grad_a", t.PageBg) : Tint(t.Accent, 0.78));
            string PageBot = gb.Length > 0 ? gb : (dark ? Tok("bg_grad_b", t.CardBg) : Tint(t.Accent, 0.90));

            SetBrush("BgGradA", PageTop);
            SetBrush("BgGradB", PageBot);
            try
            {
                var res = System.Windows.Application.Current?.Resources;
                if (res != null)
                {
                    var c0 = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(PageTop);
                    var c1 = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(PageBot);
                    // Angle 90 runs the gradient from PageTop at the top to PageBot at the bottom;
                    // freezing makes the brush read-only.
                    var grad = new System.Windows.Media.LinearGradientBrush(c0, c1, 90);
                    grad.Freeze();
                    res["PageBgGrad"] = grad;
                    // PageBg becomes the gradient only when UiKit.DecorOn() is true and the two
                    // ends differ; otherwise it keeps the solid brush set earlier.
                    if (UiKit.DecorOn() && c0 != c1) res["PageBg"] = grad;
                }
            }
            catch { }
            SetBrush("CardAlt", dark ? Tok("card_alt", t.CardBorder) : Tint(t.Accent, 0.86));
            SetBrush("SelectedBg", dark ? Tok("selected_bg", "#33FFFFFF") : Tint(t.Accent, 0.70));
            SetBrush("SelectedBorder", dark ? Tok("selected_border", t.Accent) : t.Accent);
            SetBrush("FocusRing", dark ? Tok("focus_ring", t.Accent) : t.Accent);
            SetBrush("IconFg", dark ? Tok("icon", "#B8BEC9") : "#5A6070");
            SetBrush("IconActive", dark ? Tok("icon_active", t.Accent) : t.Accent);
            SetBrush("DividerColor", dark ? Tok("divider", t.CardBorder) : Tint(t.Accent, 0.6));
            SetBrush("BadgeRed", Tok("badge_red", "#FF4500"));
            SetBrush("BadgeRedText", "#FFFFFF");
            var on = Token("text_on_accent");
            if (!string.IsNullOrEmpty(on)) SetBrush("OnAccent", on);
        }

        private static void SetBrush(string key, string hex)
        {
            try
            {
                // A hex string the converter rejects is skipped, leaving whatever brush the key
                // already held.
                var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                var res = System.Windows.Application.Current?.Resources;
                if (res != null) res[key] = new System.Windows.Media.SolidColorBrush(color);
            }
            catch { }
        }

        /// <summary>
        /// Moves each channel toward 255 by whiteRatio, truncating to a byte: with #FF8C00 and
        /// 0.78, green becomes 140*0.22+255*0.78 = 229.7, stored as 229. The result is an #AARRGGBB
        /// string with full alpha, or white if parsing fails.
        /// </summary>
        private static string Tint(string hex, double whiteRatio)
        {
            try
            {
                var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                var nr = (byte)(c.R * (1 - whiteRatio) + 255 * whiteRatio);
                var ng = (byte)(c.G * (1 - whiteRatio) + 255 * whiteRatio);
                var nb = (byte)(c.B * (1 - whiteRatio) + 255 * whiteRatio);
                var result = System.Windows.Media.Color.FromRgb(nr, ng, nb);
                return result.ToString();
            }
            catch { return "#FFFFFF"; }
        }

        /// <summary>
        /// Chooses dark text on bright accents by weighted luminance: #E8C96A scores about 199,
        /// above 160, so it gets #1B1E26, while #FF8C00 scores about 158 and gets white.
        /// </summary>
        private static string OnAccentFor(string hex)
        {
            try
            {
                var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                double lum = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
                return lum > 160 ? "#1B1E26" : "#FFFFFF";
            }
            catch { return "#FFFFFF"; }
        }
    }
}
