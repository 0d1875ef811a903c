/*
 * Lets the user tune each speech channel's enabled flag, speed, volume and pitch, and hear the
 * result. OnLoaded fills the channel list from LocalTts.Channels and loads the first channel into
 * the controls. Every later change goes through ApplySettings, which pushes the values to
 * LocalTts, refreshes the labels and accessible names, and restarts a 350 ms save timer, so a
 * burst of changes writes settings once. Spoken previews wait 90 ms and keep only the newest text.
 * The _ready flag mutes the handlers while code sets the controls, and leaving the page flushes
 * any pending save.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace VelnoNex.Win;

public partial class VoiceLibraryPage : Page
{
    /// <summary>
    /// Restarted on every change, so SaveSettings runs once, 350 ms after the last change.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _saveTimer;
    /// <summary>
    /// Dragging a slider replaces _previewText at each step, so only the final value is spoken. It
    /// is spoken on whichever channel is selected when the timer fires.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _previewTimer;
    /// <summary>
    /// False until OnLoaded finishes and again inside LoadSelectedChannel. While it is false, the
    /// change handlers return early, so values set in code are not written back and do not trigger
    /// previews.
    /// </summary>
    private bool _ready;
    private string _previewText = "";

    public VoiceLibraryPage()
    {
        InitializeComponent();
        _saveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); LocalTts.SaveSettings(); };

        _previewTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
        _previewTimer.Tick += (_, _) =>
        {
            _previewTimer.Stop();
            LocalTts.SpeakOnChannel(SelectedChannelKey(), _previewText);
        };

        Loaded += OnLoaded;
        Unloaded += (_, _) => SaveNow();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        foreach (var (key, label) in LocalTts.Channels)
        {
            ChannelCombo.Items.Add(new ComboBoxItem { Content = label, Tag = key });
        }
        // These assignments raise selection-changed while _ready is still false, so the handlers
        // ignore them. LoadSelectedChannel then fills the controls once, explicitly.
        ChannelCombo.SelectedIndex = 0;
        VoiceCombo.SelectedIndex = 0;
        _ready = true;
        LoadSelectedChannel();
        // 进来就把焦点落到通道下拉上，直接选要调的通道（不用再按 Tab）。
        Dispatcher.BeginInvoke(() => ChannelCombo.Focus(), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Returns the selected item's Tag. It falls back to "default" when nothing is selected or the
    /// tag is null or empty.
    /// </summary>
    private string SelectedChannelKey()
    {
        if (ChannelCombo.SelectedItem is ComboBoxItem item)
        {
            var tag = item.Tag as string;
            if (!string.IsNullOrEmpty(tag))
            {
                return tag;
            }
        }

        return "default";
    }

    private void OnChannelChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }

        LoadSelectedChannel();
    }

    private void OnChannelEnabledChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }

        ApplySettings();

        // Index 0 means enabled and 1 means disabled, the same mapping LoadSelectedChannel uses.
        bool on = EnabledCombo.SelectedIndex == 0;
        LocalTts.SpeakOnChannel(SelectedChannelKey(), on ? "通道已启用" : "通道已关闭");
    }

    private void LoadSelectedChannel()
    {
        var settings = LocalTts.GetChannel(SelectedChannelKey());
        // Cleared while the stored values are copied in, so the slider and combo handlers neither
        // save nor preview them. RefreshValues runs afterwards to update the labels.
        _ready = false;
        EnabledCombo.SelectedIndex = settings.Enabled ? 0 : 1;
        SpeedSlider.Value = settings.Speed;
        VolumeSlider.Value = settings.Volume;
        PitchSlider.Value = settings.Pitch;
        _ready = true;
        RefreshValues();
    }

    private void OnVoiceChanged(object sender, SelectionChangedEventArgs e)
    {
        // A negative index means the selection was cleared, so there is nothing to apply.
        if (!_ready || VoiceCombo.SelectedIndex < 0)
        {
            return;
        }

        ApplySettings();
        Preview("苹苹语音，" + ChannelLabel(SelectedChannelKey()));
    }

    private void OnVoiceDropDownClosed(object? sender, EventArgs e)
    {
        // Repeats the sample whenever the dropdown closes, even if the choice did not change.
        if (_ready)
        {
            Preview("苹苹语音，" + ChannelLabel(SelectedChannelKey()));
        }
    }

    private void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready)
        {
            return;
        }

        ApplySettings();
        if (sender == SpeedSlider)
        {
            // For example, a slider value of 87.6 is rounded to 88 and spoken with "88%" after the
            // speed label.
            Preview("语速，" + ((int)Math.Round(SpeedSlider.Value)) + "%");
        }
        else if (sender == VolumeSlider)
        {
            Preview("音量，" + ((int)Math.Round(VolumeSlider.Value)) + "%");
        }
        else if (sender == PitchSlider)
        {
            Preview("语调，" + ((int)Math.Round(PitchSlider.Value)) + "%");
        }
    }

    private void ApplySettings()
    {
        // The voice argument is a fixed string; VoiceCombo's index is not read here. Values are
        // rounded to integers, matching what RefreshValues displays.
        LocalTts.UpdateChannelSettings(
            SelectedChannelKey(),
            EnabledCombo.SelectedIndex == 0,
            "Ting-Ting",
            (int)Math.Round(SpeedSlider.Value),
            (int)Math.Round(VolumeSlider.Value),
            (int)Math.Round(PitchSlider.Value));
        RefreshValues();
        // Stopping and starting resets the interval, which pushes the save back by another 350 ms.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void Preview(string text)
    {
        // Any earlier preview still waiting is dropped; only this text will be spoken.
        _previewText = text;
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    private void RefreshValues()
    {
        SpeedValue.Text = ((int)Math.Round(SpeedSlider.Value)) + "%";
        VolumeValue.Text = ((int)Math.Round(VolumeSlider.Value)) + "%";
        PitchValue.Text = ((int)Math.Round(PitchSlider.Value)) + "%";
        // 滑块自身名称/提示（让焦点走到滑块时也能直接朗读）。
        AutomationProperties.SetName(SpeedSlider, "语速，" + SpeedValue.Text);
        AutomationProperties.SetName(VolumeSlider, "音量，" + VolumeValue.Text);
        AutomationProperties.SetName(PitchSlider, "语调，" + PitchValue.Text);
        AutomationProperties.SetHelpText(SpeedSlider, "左右方向键调整语速");
        AutomationProperties.SetHelpText(VolumeSlider, "左右方向键调整音量");
        AutomationProperties.SetHelpText(PitchSlider, "左右方向键调整语调");
    }

    /// <summary>
    /// Matches the key case-insensitively against LocalTts.Channels. Unknown keys get a fixed
    /// fallback label.
    /// </summary>
    private static string ChannelLabel(string key)
    {
        foreach (var (k, label) in LocalTts.Channels)
        {
            if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
            {
                return label;
            }
        }

        return "通用播报";
    }

    /// <summary>
    /// Cancels both timers, which discards any pending preview. It saves only when _ready is true,
    /// that is, after OnLoaded has run and not in the middle of a load.
    /// </summary>
    private void SaveNow()
    {
        _saveTimer.Stop();
        _previewTimer.Stop();
        if (_ready)
        {
            LocalTts.SaveSettings();
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Back)
        {
            // Backspace saves at once before navigating back, instead of waiting for the debounce.
            e.Handled = true;
            SaveNow();
            Nav.GoBack();
            return;
        }

    }
}
