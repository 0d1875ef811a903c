using System;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace VelnoNex.Win;

// Icon glyphs: the server's icon.* path when it holds one for the name,
// else the glyph the client ships.
public static class UiIcons
{
    // Counts icon changes; Bump() advances it.
    public static int Generation { get; private set; }
    public static void Bump() => Generation++;

    // The SERVER's icon.* for the name when it holds one, else the glyph we
    // ship for it.
    public static string PathOf(string name)
    {
        var served = FromServer(name);
        // An empty served value counts as none, so an icon entry with a blank path still gets the
        // client's glyph.
        return served.Length > 0 ? served : UiPage.IconPathLocal(name);
    }

    // The size the server wants this icon at — its `view` value. 0 when the
    // server makes no statement about the icon.
    public static double ViewOf(string name)
    {
        try
        {
            var sg = UiKit.StyleGroup("icons");
            if (sg is { ValueKind: JsonValueKind.Object } pal
                && pal.TryGetProperty(name ?? "", out var v)
                && v.ValueKind == JsonValueKind.Object && v.TryGetProperty("view", out var dim))
            {
                if (dim.ValueKind == JsonValueKind.Number) return dim.GetDouble();
                // A `view` given as text, e.g. "24", is parsed with the current culture; anything
                // that does not parse ends at 0.
                if (double.TryParse(dim.ToString(), out var view)) return view;
            }
        }
        catch { }
        return 0;
    }

    // Binds an icon name to its geometry.
    public static readonly IValueConverter Converter = new NameToGeometry();

    private sealed class NameToGeometry : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => GeometryOf(value as string);
        public object? ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => null;
    }

    // The resolved path parsed into a geometry; null when there is none or
    // it does not parse.
    public static Geometry? GeometryOf(string? name)
    {
        var d = PathOf(name!);
        if (string.IsNullOrEmpty(d)) return null;
        // Malformed path data makes Parse throw; returning null leaves the bound element without a
        // geometry rather than failing the binding.
        try { return Geometry.Parse(d); }
        catch { return null; }
    }

    // The server's own glyph for [name]: icon.<name> from the "icons" style
    // group — its `path` text, or a bare path text. "" when there is no such
    // icon (or the value is not text a path can take).
    private static string FromServer(string name)
    {
        try
        {
            // Null and empty names never match a server icon.
            if (string.IsNullOrEmpty(name)) return "";
            if (UiKit.StyleGroup("icons") is { ValueKind: JsonValueKind.Object } g
                && g.TryGetProperty(name, out var v))
            {
                if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("path", out var path))
                    return path.GetString() ?? "";
                if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
            }
        }
        catch { }
        return "";
    }
}
