using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelnoNex.Win;

/// <summary>
/// Focusable screen-reader text with no Windows 11's trailing marker.
/// </summary>
public sealed class A11yFocusText : Control, IA11yFocusTarget
{
    /// <summary>
    /// Text intended for speech.
    /// </summary>
    public string SpokenText { get; set; } = "";

    /// <summary>
    /// Text rendered on screen.
    /// </summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// Whether this element takes the initial focus.
    /// </summary>
    public bool InitialFocus { get; set; }

    /// <summary>
    /// Wrapping mode used by the visible display.
    /// </summary>
    public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;

    /// <summary>
    /// Horizontal display alignment.
    /// </summary>
    public TextAlignment TextAlignment { get; set; }

    /// <summary>
    /// Creates the object.
    /// </summary>
    public A11yFocusText()
    {
        // Focusable and a tab stop, so keyboard focus can land on plain text and a screen reader
        // reads it.
        Focusable = true;
        IsTabStop = true;
        SnapsToDevicePixels = true;
    }

    /// <summary>
    /// Creates the automation peer.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new A11yFocusTextPeer(this);

    /// <summary>
    /// Measures the formatted text.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width stays infinite so the measure reports the text's natural width. A
        // finite width is clamped to at least 1.
        var maxWidth = double.IsInfinity(availableSize.Width)
            ? double.PositiveInfinity : Math.Max(1, availableSize.Width);
        var formatted = Format(maxWidth);
        // With a finite width the control takes the whole offered width, which gives OnRender room
        // to align. When unbounded it reports the rounded-up text width, so 120.3 becomes 121.
        return new Size(double.IsInfinity(maxWidth) ? Math.Ceiling(formatted.WidthIncludingTrailingWhitespace) : maxWidth,
            Math.Ceiling(formatted.Height));
    }

    /// <summary>
    /// Draws the content without a selection marker.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        // Empty text draws nothing.
        if (Text.Length == 0) return;
        var formatted = Format(Math.Max(1, ActualWidth));
        // Right alignment starts at ActualWidth minus the text width, and centre uses half of
        // that. With 200 and 80 that gives 120 or 60. Max(0) keeps text wider than the box at the
        // left edge.
        drawingContext.DrawText(formatted, new Point(
            TextAlignment == TextAlignment.Right ? Math.Max(0, ActualWidth - formatted.Width)
            : TextAlignment == TextAlignment.Center ? Math.Max(0, (ActualWidth - formatted.Width) / 2) : 0,
            0));
    }

    private FormattedText Format(double maxWidth)
    {
        var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        // PixelsPerDip comes from this element's DPI, so measuring and drawing use the same scale.
        var formatted = new FormattedText(Text, CultureInfo.CurrentUICulture, FlowDirection, typeface,
            FontSize, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // MaxTextWidth is set only when wrapping is on and the width is finite. NoWrap always
        // stays on one line.
        if (TextWrapping != TextWrapping.NoWrap && !double.IsInfinity(maxWidth))
        {
            formatted.MaxTextWidth = maxWidth;
        }
        return formatted;
    }

    private sealed class A11yFocusTextPeer(A11yFocusText owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;

        // NVDA creates a separate Windows 11 text marker when localized control
        // type is nonempty. Keep one zero-width sentinel, not a visible shortcut.
        protected override string GetLocalizedControlTypeCore() => "\u200B";

        protected override string GetClassNameCore() => nameof(A11yFocusText);

        /// <summary>
        /// Keeps this element out of the UIA control and content views.
        /// </summary>
        protected override bool IsControlElementCore() => false;

        protected override bool IsContentElementCore() => false;
    }
}
