/*
 * Builds an update card from an API JSON object and shows it through MainWindow.ShowOverlay. Show
 * reads the latest version and release notes, then stacks a header, a pair of current and latest
 * version cards, a scrollable notes list and three buttons, and wires their handlers. Helper
 * methods build the version cards and buttons, split the notes into lines and resolve theme
 * brushes. Both download buttons call UiKit.RunAct with "update_download", differing only in a
 * manual flag in the serialized params. Back, Escape and the later button hide the overlay. After
 * the card loads, focus goes to the notes list with its first line selected.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace VelnoNex.Win;

internal static class UpdatePromptDialog
{
    public static void Show(JsonElement data)
    {
        // A missing, non-string or empty "latest" becomes a placeholder label, and that label is
        // also the version sent in both download params.
        var latest = Str(data, "latest");
        if (latest.Length == 0) latest = "未知版本";
        // The current version comes from AppInfo.Version, not from the payload.
        var current = AppInfo.Version;
        var notes = NoteLines(Str(data, "notes"));
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "软件更新",
            Foreground = Brush("Accent"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "发现新版本",
            Foreground = Brush("TextFg"),
            FontSize = 24,
            FontWeight = FontWeights.Bold
        });
        panel.Children.Add(new TextBlock
        {
            Text = "准备好后可直接下载并安装更新。",
            Foreground = Brush("TextMuted"),
            FontSize = 13,
            Margin = new Thickness(0, 7, 0, 18)
        });
        // Three columns: the two version cards split the leftover width equally, and a fixed
        // 44-unit middle column holds the arrow.
        var versions = new Grid();
        versions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        versions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        versions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var currentCard = VersionCard("当前版本", current, false);
        Grid.SetColumn(currentCard, 0);
        versions.Children.Add(currentCard);
        var arrow = new TextBlock
        {
            Text = "→",
            Foreground = Brush("TextMuted"),
            FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(arrow, 1);
        versions.Children.Add(arrow);
        var latestCard = VersionCard("最新版本", latest, true);
        Grid.SetColumn(latestCard, 2);
        versions.Children.Add(latestCard);
        panel.Children.Add(versions);
        panel.Children.Add(new Border
        {
            Height = 1,
            Background = Brush("CardBorder"),
            Margin = new Thickness(0, 20, 0, 18)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "更新内容",
            Foreground = Brush("TextFg"),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        });
        // Empty notes are replaced by one placeholder line, so the list always has an item to
        // select and focus on load.
        var noteItems = notes.Count == 0 ? new List<string> { "本次更新没有新增说明。" } : notes;
        // Height stays between 96 and 220; longer notes scroll vertically inside the list instead
        // of growing the card.
        var notesList = new ListBox
        {
            ItemsSource = noteItems,
            MinHeight = 96,
            MaxHeight = 220,
            Focusable = true,
            IsTabStop = true,
            TabIndex = 0,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = Brush("TextFg"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0, 0, 6, 0)
        };
        System.Windows.Controls.ScrollViewer.SetVerticalScrollBarVisibility(
            notesList, ScrollBarVisibility.Auto);
        // Horizontal scrolling is disabled so each wrapping TextBlock gets the list's width and
        // wraps instead of widening sideways.
        System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(
            notesList, ScrollBarVisibility.Disabled);
        // The template is built in code: a Binding with no path binds each TextBlock to the string
        // item itself, and BlockLineHeight with a 22 line height keeps line spacing uniform across
        // wrapped lines.
        var template = new DataTemplate(typeof(string));
        var textFactory = new FrameworkElementFactory(typeof(TextBlock));
        textFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
        textFactory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        textFactory.SetValue(TextBlock.FontSizeProperty, 14.0);
        textFactory.SetValue(TextBlock.LineHeightProperty, 22.0);
        textFactory.SetValue(TextBlock.LineStackingStrategyProperty, LineStackingStrategy.BlockLineHeight);
        template.VisualTree = textFactory;
        notesList.ItemTemplate = template;
        // Item containers get padding and a 1-unit bottom border as a separator between notes; the
        // trigger swaps in the PageBg background while an item is selected.
        var noteStyle = new Style(typeof(ListBoxItem));
        noteStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 9, 8, 9)));
        noteStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        noteStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
        noteStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("CardBorder")));
        noteStyle.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, Brush("PageBg")));
        selected.Setters.Add(new Setter(Control.ForegroundProperty, Brush("TextFg")));
        noteStyle.Triggers.Add(selected);
        notesList.ItemContainerStyle = noteStyle;
        // The name and help text let screen readers announce the list and explain moving through
        // notes with the arrow keys.
        AutomationProperties.SetName(notesList, "更新内容");
        AutomationProperties.SetHelpText(notesList, "使用上下光标逐条浏览");
        panel.Children.Add(notesList);
        // Tab order runs notes (0), full installer (1), later (2), update (3), which matches the
        // left-to-right order in which the buttons are added below.
        var close = SecondaryButton("以后再说");
        close.TabIndex = 2;
        var manual = SecondaryButton("下载完整安装包");
        manual.TabIndex = 1;
        var download = PrimaryButton("立即更新");
        download.TabIndex = 3;
        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0)
        };
        actions.Children.Add(manual);
        actions.Children.Add(close);
        actions.Children.Add(download);
        panel.Children.Add(actions);
        // The card is fixed at 560 wide and centered within the overlay, with a 24-unit margin and
        // a drop shadow.
        var card = new Border
        {
            Child = panel,
            Width = 560,
            MaxWidth = 560,
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(18),
            Background = Brush("CardBg"),
            BorderBrush = Brush("CardBorder"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24),
            Effect = new DropShadowEffect
            {
                BlurRadius = 28,
                ShadowDepth = 8,
                Opacity = .28,
                Color = Colors.Black
            }
        };
        AutomationProperties.SetName(card, "发现新版本");
        // PreviewKeyDown on the card sees Back and Escape from any focused child before that child
        // handles them, so either key closes the overlay from anywhere in the card.
        card.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Back or Key.Escape)
            {
                e.Handled = true;
                MainWindow.HideOverlay();
            }
        };
        close.Click += (_, _) => MainWindow.HideOverlay();
        // The button is disabled and relabelled before awaiting, so repeated clicks cannot start a
        // second request while the first runs; nothing here re-enables it.
        manual.Click += async (_, _) =>
        {
            manual.IsEnabled = false;
            manual.Content = "正在准备下载…";
            // This serializes to {"version":<latest>,"manual":1}; the primary button sends
            // {"version":<latest>} without the flag.
            var manualParams = JsonSerializer.Serialize(new { version = latest, manual = 1 });
            await UiKit.RunAct("update_download", manualParams, MainWindow.Announce);
        };
        download.Click += async (_, _) =>
        {
            download.IsEnabled = false;
            download.Content = "正在准备…";
            var downloadParams = JsonSerializer.Serialize(new { version = latest });
            await UiKit.RunAct("update_download", downloadParams, MainWindow.Announce);
        };
        // Deferred to Input priority after Loaded so selection and focus apply once the card is in
        // the tree; because of the placeholder line, index 0 always exists, and any exception is
        // ignored.
        card.Loaded += (_, _) => card.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                notesList.SelectedIndex = notesList.Items.Count > 0 ? 0 : -1;
                notesList.Focus();
            }
            catch { }
        }), System.Windows.Threading.DispatcherPriority.Input);
        MainWindow.ShowOverlay(card);
    }

    /// <summary>
    /// Label above version text. When latest is true, the version text and border use Accent, and
    /// the automation name joins label and version with a space.
    /// </summary>
    private static Border VersionCard(string label, string version, bool latest)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Brush("TextMuted"),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 5)
        });
        content.Children.Add(new TextBlock
        {
            Text = version,
            Foreground = latest ? Brush("Accent") : Brush("TextFg"),
            FontSize = 18,
            FontWeight = FontWeights.SemiBold
        });
        var border = new Border
        {
            Child = content,
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(12),
            Background = Brush("PageBg"),
            BorderBrush = latest ? Brush("Accent") : Brush("CardBorder"),
            BorderThickness = new Thickness(1)
        };
        AutomationProperties.SetName(border, label + " " + version);
        return border;
    }

    /// <summary>
    /// Accent-filled button; only this style adds a 10-unit left margin, so download is spaced from
    /// the close button, while the two secondary buttons sit flush against each other.
    /// </summary>
    private static Button PrimaryButton(string text)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 112,
            Height = 42,
            Padding = new Thickness(18, 0, 18, 0),
            Background = Brush("Accent"),
            Foreground = Brush("OnAccent"),
            BorderBrush = Brush("Accent"),
            BorderThickness = new Thickness(1),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(10, 0, 0, 0)
        };
        AutomationProperties.SetName(button, text);
        return button;
    }

    /// <summary>
    /// Transparent button with the card border colour and no margin.
    /// </summary>
    private static Button SecondaryButton(string text)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 96,
            Height = 42,
            Padding = new Thickness(16, 0, 16, 0),
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = Brush("TextFg"),
            BorderBrush = Brush("CardBorder"),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0)
        };
        AutomationProperties.SetName(button, text);
        return button;
    }

    /// <summary>
    /// Strips carriage returns, splits on newlines, trims each line, drops blanks and removes a
    /// leading number marker. For example, "3、Faster startup" becomes "Faster startup" and
    /// "1.2.Fix" becomes "Fix"; a line that is only "4." ends up empty and is dropped.
    /// </summary>
    private static List<string> NoteLines(string notes)
    {
        var lines = new List<string>();
        foreach (var raw in (notes ?? "").Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            line = System.Text.RegularExpressions.Regex.Replace(
                line, @"^\d+(?:\.\d+)?[，.、]\s*", "");
            if (line.Length > 0) lines.Add(line);
        }
        return lines;
    }

    /// <summary>
    /// Prefers a brush from application resources by key; if none is found or the lookup throws, it
    /// returns a fixed fallback per key, and Transparent for any unknown key. Each fallback call
    /// creates a new SolidColorBrush.
    /// </summary>
    private static Brush Brush(string key)
    {
        try { if (Application.Current?.TryFindResource(key) is Brush b) return b; } catch { }
        return key switch
        {
            "Accent" => new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x00)),
            "OnAccent" => System.Windows.Media.Brushes.White,
            "TextFg" => System.Windows.Media.Brushes.White,
            "TextMuted" => new SolidColorBrush(Color.FromRgb(0xB8, 0xBE, 0xC9)),
            "PageBg" => new SolidColorBrush(Color.FromRgb(0x12, 0x14, 0x1C)),
            "CardBg" => new SolidColorBrush(Color.FromRgb(0x1D, 0x20, 0x29)),
            "CardBorder" => new SolidColorBrush(Color.FromRgb(0x3A, 0x41, 0x50)),
            _ => System.Windows.Media.Brushes.Transparent
        };
    }

    /// <summary>
    /// Returns "" unless data is a JSON object that has the key with a string value, so a null or
    /// array payload yields "" for every key.
    /// </summary>
    private static string Str(JsonElement data, string key)
        => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(key, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? "" : "";
}
