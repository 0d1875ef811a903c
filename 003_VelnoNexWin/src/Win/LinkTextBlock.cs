/*
 * TextBlock that renders a small subset of HTML from the HtmlText property as plain runs and
 * clickable hyperlinks. Every change to HtmlText rebuilds all inlines. Block tags become newlines,
 * anchors become Hyperlinks, leftover tags are stripped from text runs, and repeated newlines are
 * collapsed. Links open through the shell only for http, https and mailto addresses.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelnoNex.Win;

public class LinkTextBlock : TextBlock
{
    public static readonly DependencyProperty HtmlTextProperty =
        DependencyProperty.Register(nameof(HtmlText), typeof(string), typeof(LinkTextBlock),
            new PropertyMetadata(string.Empty, OnHtmlTextChanged));

    public string HtmlText
    {
        get => (string)GetValue(HtmlTextProperty);
        set => SetValue(HtmlTextProperty, value);
    }

    /// <summary>
    /// If building throws, the exception is appended to linktextblock_err.log in the current
    /// directory and the raw value is shown as a single run.
    /// </summary>
    private static void OnHtmlTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is LinkTextBlock tb)
        {
            try
            {
                tb.BuildContent((e.NewValue as string) ?? "");
            }
            catch (Exception ex)
            {
                try { System.IO.File.AppendAllText("linktextblock_err.log", ex + "\n---\n"); } catch { }
                tb.Inlines.Clear();
                tb.Inlines.Add(new Run((e.NewValue)?.ToString() ?? ""));
            }
        }
    }

    public LinkTextBlock()
    {
        TextWrapping = TextWrapping.Wrap;
        FontSize = 18;
        LineHeight = 26;
        LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight;
        // HtmlText still holds its default here, so this call leaves no inlines; content appears
        // once HtmlText is set.
        BuildContent(HtmlText);
    }

    private void BuildContent(string html)
    {
        Inlines.Clear();
        if (string.IsNullOrEmpty(html)) return;

        // 先把块级标签转为换行
        var text = Regex.Replace(html, @"<blockquote[^>]*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"</blockquote>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<span[^>]*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"</span>", "", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<p[^>]*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"</p>", "\n", RegexOptions.IgnoreCase);

        // Group 1 captures the href and group 2 the lazily matched inner content, which stops at
        // the first </a>. Example: see <a href='u'>site</a>. yields the run "see ", the link
        // "site" and the run ".".
        var pattern = @"<a[^>]*href=[""']([^""']+)[""'][^>]*>(.*?)</a>";
        var idx = 0;
        foreach (Match m in Regex.Matches(text, pattern, RegexOptions.IgnoreCase))
        {
            // idx marks the end of the previous anchor, so this adds the plain text between two
            // anchors.
            AddText(text[idx..m.Index]);
            var url = WebUtility.HtmlDecode(m.Groups[1].Value);
            // Tags inside the label are removed before entities are decoded, so decoded angle
            // brackets stay as visible text.
            var label = WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, @"<[^>]+>", ""));
            AddLink(url, label);
            idx = m.Index + m.Length;
        }
        AddText(text[idx..]);
        Normalize();
    }

    private void AddText(string s)
    {
        if (string.IsNullOrEmpty(s)) return;
        Inlines.Add(new Run(s));
    }

    private void AddLink(string url, string label)
    {
        // An empty label is replaced by a generic link word so the link still has something to
        // click.
        if (string.IsNullOrEmpty(label)) label = "链接";
        var link = new Hyperlink(new Run(label))
        {
            Foreground = Brushes.DeepSkyBlue,
            TextDecorations = null,
            Focusable = true
        };
        link.RequestNavigate += (_, _) => Open(url);
        link.Click += (_, _) => Open(url);
        Inlines.Add(link);
    }

    private void Open(string url)
    {
        if (!IsWebLink(url)) return;
        try { System.Diagnostics.Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// file or javascript schemes, relative addresses and malformed strings all return false and
    /// are never started.
    /// </summary>
    private static bool IsWebLink(string url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto;
    }

    /// <summary>
    /// Acts on runs only, since link labels were already stripped. It removes leftover tags such as
    /// an unmatched &lt;a&gt; or a &lt;div&gt;, and collapses two or more newlines into one, so the
    /// two from &lt;/p&gt;&lt;p&gt; become a single newline.
    /// </summary>
    private void Normalize()
    {
        foreach (var i in Inlines)
        {
            if (i is Run run)
            {
                var t = Regex.Replace(run.Text, @"<[^>]+>", "");
                t = Regex.Replace(t, @"\n{2,}", "\n");
                run.Text = t;
            }
        }
    }
}
