/*
 * Helpers for a static WPF page class. They merge one key into a JSON parameter object, search the
 * visual tree for focusable controls, typed ancestors or descendants, or an element whose Tag
 * holds a Button, turn icon sources into URIs, and swap a button spec to launch an installed local
 * app when one is found. The methods share no state, and most tree walks return null instead of
 * throwing.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelnoNex.Win;

public static partial class UiPage
{
    private static string MergeParams(string prm, string key, string value)
    {
        var copy = new Dictionary<string, object?>();
        if (prm.Length > 0)
        {
            try
            {
                using var doc = JsonDocument.Parse(prm);
                // Non-string values keep their raw JSON text and are re-serialized as strings, so
                // {"n":5} merged with "a"="b" gives {"n":"5","a":"b"}.
                foreach (var prop in doc.RootElement.EnumerateObject())
                    copy[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : prop.Value.GetRawText();
            }
            catch
            {
            }
        }
        // An empty key adds nothing, so the call only re-serializes prm; malformed input above is
        // dropped silently.
        if (key.Length > 0)
            copy[key] = value ?? "";
        return JsonSerializer.Serialize(copy);
    }
    private static void BindFg(FrameworkElement el)
    {
        // A resource reference makes the foreground follow later changes to the TextFg resource.
        try { el.SetResourceReference(TextBlock.ForegroundProperty, "TextFg"); } catch { }
    }

    private static System.Windows.Controls.Control? FindFirstFocusable(DependencyObject root)
    {
        // Depth-first pre-order search, so the root wins before any child.
        if (root is System.Windows.Controls.Control c && c.Focusable && c.IsVisible && c.IsTabStop)
            return c;
        try
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var sub = FindFirstFocusable(VisualTreeHelper.GetChild(root, i));
                if (sub != null)
                    return sub;
            }
        }
        catch
        {
        }
        return null;
    }

    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        var cur = child;
        while (cur != null)
        {
            if (cur is T t)
                return t;
            try
            {
                // GetParent throws for objects that are not visuals, and that ends the search with
                // null.
                cur = VisualTreeHelper.GetParent(cur);
            }
            catch
            {
                return null;
            }
        }
        return null;
    }

    private static T? FindVisualChild<T>(DependencyObject root) where T : DependencyObject
    {
        // Unlike the focus search, the root itself is not tested and exceptions propagate.
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is T t)
                return t;
            var sub = FindVisualChild<T>(c);
            if (sub != null)
                return sub;
        }
        return null;
    }

    private static Uri RichListIconUri(string src)
    {
        // Order matters: packed assets first, then http(s) URLs, then root-relative paths on
        // GameBase; anything else goes under /update/resources/ with each segment escaped, so
        // "icons\a b.png" becomes .../update/resources/icons/a%20b.png.
        if (AssetPack.Has(src))
            return AssetPack.Resolve(src);
        if (src.StartsWith("http://")
            || src.StartsWith("https://"))
            return AssetPack.Resolve(src);
        if (src.StartsWith("/"))
            return new Uri(ApiClient.GameBase.TrimEnd('/') + src);
        string rel = string.Join("/", src.Trim().Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
        return new Uri(ApiClient.GameBase.TrimEnd('/') + "/update/resources/" + rel);
    }

    private static (string Text, string Act, string Prm, string Name) ResolveLocalAppButton(
        JsonElement spec,
        string text,
        string act,
        string prm,
        string name,
        string localName)
    {
        // Without a local_app object or a found install, the inputs pass through, and an empty
        // name falls back to text.
        if (!spec.TryGetProperty("local_app", out var la) || la.ValueKind != JsonValueKind.Object)
            return (text, act, prm, name.Length > 0 ? name : text);
        string launch = InstalledAppLocator.Find(la);
        if (launch.Length == 0)
            return (text, act, prm, name.Length > 0 ? name : text);
        string inst = UiKit.Str(spec, "installed_button");
        if (inst.Length == 0)
            inst = "打开";
        // localName only names the app in the open parameters; the button text stays the installed
        // label.
        string openLabel = localName.Length > 0 ? localName : inst;
        string p = JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, string>
        {
            ["path"] = launch,
            ["name"] = openLabel,
        });
        return (inst, "@open_local_app", p, inst);
    }

    private static Button? FindPillButtonParent(DependencyObject? child)
    {
        DependencyObject? cur = child;
        while (cur != null)
        {
            // Matching is by Tag rather than by type, and the child itself is checked first.
            if (cur is FrameworkElement fe && fe.Tag is Button b)
                return b;
            try
            {
                cur = VisualTreeHelper.GetParent(cur);
            }
            catch
            {
                return null;
            }
        }
        return null;
    }
}
