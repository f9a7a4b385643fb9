/*
 * Renders a TalkVoiceUiState snapshot onto one of three layouts (compact, standard,
 * reference-image) and forwards its button clicks to the host it is attached to, either a
 * TalkChatOverlay or a ToolUnityChatPanel. Attach stores one host, clears the other, registers the
 * bar as that host's ExternalVoiceBar and asks the host to sync, so the host pushes state back
 * through ApplyState. Compact mode comes from the UseCompactChrome dependency property or from the
 * state itself. While the mic is listening in a non-compact layout, a timer pulses the mic halo.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using System;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace BellaLio.App.Controls;

/// <summary>
/// Init-only snapshot, so a host builds a new instance for each update. Unset members default to
/// false, an empty instruction, "Eng" and images enabled.
/// </summary>
public sealed class TalkVoiceUiState
{
    public bool UseCompactChrome { get; init; }
    public bool ShowStartConversation { get; init; }
    public bool ShowVoiceChrome { get; init; }
    public bool ShowInstruction { get; init; }
    public string InstructionText { get; init; } = "";
    public bool InstructionBold { get; init; }
    public bool MicListening { get; init; }
    public string LanguageShort { get; init; } = "Eng";
    public bool ReferenceImageActive { get; init; }
    public bool ImagesEnabled { get; init; } = true;
    public bool ShowImageToggle { get; init; }
}

public sealed partial class TalkVoiceBar : UserControl
{
    /// <summary>
    /// Defaults to false, and every change re-runs UpdateChromeLayout through the callback.
    /// </summary>
    public static readonly DependencyProperty UseCompactChromeProperty =
        DependencyProperty.Register(
            nameof(UseCompactChrome),
            typeof(bool),
            typeof(TalkVoiceBar),
            new PropertyMetadata(false, OnUseCompactChromeChanged));

    /// <summary>
    /// Created stopped. ApplyState starts it while listening, and each 400 ms tick flips _pulseUp.
    /// </summary>
    private readonly DispatcherTimer _pulseTimer;
    private bool _pulseUp;
    /// <summary>
    /// Attach sets at most one of these two and nulls the other. The click handlers check the
    /// overlay first.
    /// </summary>
    private TalkChatOverlay? _overlay;
    private ToolUnityChatPanel? _toolPanel;

    private static void OnUseCompactChromeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TalkVoiceBar bar)
        {
            bar.UpdateChromeLayout();
        }
    }

    public bool UseCompactChrome
    {
        get => (bool)GetValue(UseCompactChromeProperty);
        set => SetValue(UseCompactChromeProperty, value);
    }

    public FrameworkElement? PlacementHost { get; set; }

    /// <summary>
    /// Falls back to the control's Root element when no PlacementHost was given.
    /// </summary>
    public FrameworkElement DialogPlacementHost => PlacementHost ?? Root;

    /// <summary>
    /// Writes the text to all three pills and shows all three, whatever layout is active. A pill
    /// inside a collapsed layout stays unseen, and the next ApplyState overwrites all of this.
    /// Passing bold as false gives Medium weight.
    /// </summary>
    public void ShowInstruction(string message, bool bold = true)
    {
        foreach (var pill in new[] { InstructionTextCompact, InstructionTextStandard, InstructionTextImage })
        {
            pill.Text = message;
            pill.FontWeight = bold ? FontWeights.Bold : FontWeights.Medium;
        }

        InstructionPillCompact.Visibility = Visibility.Visible;
        InstructionPillStandard.Visibility = Visibility.Visible;
        InstructionPillImage.Visibility = Visibility.Visible;
    }

    public TalkVoiceBar()
    {
        InitializeComponent();
        _pulseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _pulseTimer.Tick += (_, _) => AnimatePulse();
        // Re-applies the compact/standard split once the control is in the visual tree.
        Loaded += (_, _) => UpdateChromeLayout();
    }

    /// <summary>
    /// Setting UseEmbeddedVoiceChrome to false hands the voice controls to this bar before the
    /// overlay re-lays itself out. SyncChrome runs only if the overlay is already loaded.
    /// </summary>
    public void Attach(TalkChatOverlay overlay)
    {
        _toolPanel = null;
        _overlay = overlay;
        overlay.ExternalVoiceBar = this;
        overlay.UseEmbeddedVoiceChrome = false;
        overlay.ApplyLayoutMode();
        if (overlay.IsLoaded)
        {
            overlay.SyncChrome();
        }
    }

    /// <summary>
    /// A tool panel always gets compact chrome. The explicit UpdateChromeLayout covers the case
    /// where UseCompactChrome was already true and the change callback does not fire.
    /// </summary>
    public void Attach(ToolUnityChatPanel panel)
    {
        _overlay = null;
        _toolPanel = panel;
        panel.ExternalVoiceBar = this;
        UseCompactChrome = true;
        UpdateChromeLayout();
        panel.SyncChrome();
    }

    /// <summary>
    /// In compact mode this only hides the standard parts. Outside compact mode it leaves the Start
    /// Conversation button and VoiceChrome as they were, for ApplyState to decide.
    /// </summary>
    private void UpdateChromeLayout()
    {
        var compact = UseCompactChrome;
        CompactLayout.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        StartConversationBtn.Visibility = compact ? Visibility.Collapsed : StartConversationBtn.Visibility;
        VoiceChrome.Visibility = compact ? Visibility.Collapsed : VoiceChrome.Visibility;
    }

    internal void ApplyState(TalkVoiceUiState state)
    {
        // Compact wins if either the state or the property asks for it. In that case
        // ShowStartConversation is ignored, and the pulse timer is left as it is.
        if (state.UseCompactChrome || UseCompactChrome)
        {
            Visibility = state.ShowVoiceChrome ? Visibility.Visible : Visibility.Collapsed;

            CompactLayout.Visibility = Visibility.Visible;
            StartConversationBtn.Visibility = Visibility.Collapsed;
            VoiceChrome.Visibility = Visibility.Collapsed;
            LanguageBtnCompact.Content = state.LanguageShort;
            InstructionTextCompact.Text = state.InstructionText;
            InstructionTextCompact.FontWeight = state.InstructionBold ? FontWeights.Bold : FontWeights.Medium;
            InstructionPillCompact.Visibility = state.ShowInstruction ? Visibility.Visible : Visibility.Collapsed;
            ImageToggleBtnCompact.Style = ImageToggleStyle(state.ImagesEnabled);
            ImageToggleBtnCompact.Visibility = state.ShowImageToggle ? Visibility.Visible : Visibility.Collapsed;
            // In compact mode the speed button is always shown and enabled.
            SpeedBtnCompact.Visibility = Visibility.Visible;
            SpeedBtnCompact.IsEnabled = true;
            CompactLeftCluster.Visibility = Visibility.Visible;
            return;
        }

        // The whole bar collapses only when there is neither voice chrome nor a Start Conversation
        // button to show.
        Visibility = state.ShowVoiceChrome || state.ShowStartConversation ? Visibility.Visible : Visibility.Collapsed;

        StartConversationBtn.Visibility = state.ShowStartConversation ? Visibility.Visible : Visibility.Collapsed;
        VoiceChrome.Visibility = state.ShowVoiceChrome || state.ShowStartConversation ? Visibility.Visible : Visibility.Collapsed;
        CompactLayout.Visibility = Visibility.Collapsed;

        // The pill is hidden while Start Conversation is offered. For example, ShowInstruction
        // true with ShowStartConversation true gives a collapsed pill.
        var showPill = state.ShowInstruction && !state.ShowStartConversation;
        InstructionPillStandard.Visibility = showPill ? Visibility.Visible : Visibility.Collapsed;
        InstructionPillImage.Visibility = showPill ? Visibility.Visible : Visibility.Collapsed;
        InstructionTextStandard.Text = state.InstructionText;
        InstructionTextImage.Text = state.InstructionText;
        InstructionTextStandard.FontWeight = state.InstructionBold ? FontWeights.Bold : FontWeights.Medium;
        InstructionTextImage.FontWeight = state.InstructionBold ? FontWeights.Bold : FontWeights.Medium;

        // Both non-compact layouts are filled every time, so toggling ReferenceImageActive needs
        // no extra refresh.
        LanguageBtnStandard.Content = state.LanguageShort;
        LanguageBtnImage.Content = state.LanguageShort;
        ImageToggleBtnStandard.Style = ImageToggleStyle(state.ImagesEnabled);
        ImageToggleBtnImage.Style = ImageToggleStyle(state.ImagesEnabled);
        ImageToggleBtnStandard.Visibility = state.ShowImageToggle ? Visibility.Visible : Visibility.Collapsed;
        ImageToggleBtnImage.Visibility = state.ShowImageToggle ? Visibility.Visible : Visibility.Collapsed;
        SpeedBtnStandard.Visibility = Visibility.Visible;
        SpeedBtnImage.Visibility = Visibility.Visible;

        // Exactly one of the two non-compact layouts is visible.
        StandardLayout.Visibility = state.ReferenceImageActive ? Visibility.Collapsed : Visibility.Visible;
        ImageLayout.Visibility = state.ReferenceImageActive ? Visibility.Visible : Visibility.Collapsed;

        if (state.MicListening)
        {
            _pulseTimer.Start();
            SetMicBackground(HeroMicBtnStandard, true);
            SetMicBackground(HeroMicBtnImage, true);
            ToolTipService.SetToolTip(HeroMicBtnStandard, "Listening — tap again to stop speech input");
            ToolTipService.SetToolTip(HeroMicBtnImage, "Listening — tap again to stop speech input");
        }
        else
        {
            // Opacity is zeroed because the last tick may have left the halo at 0.5 or 0.2.
            _pulseTimer.Stop();
            HeroMicPulseStandard.Opacity = 0;
            HeroMicPulseImage.Opacity = 0;
            SetMicBackground(HeroMicBtnStandard, false);
            SetMicBackground(HeroMicBtnImage, false);
            ToolTipService.SetToolTip(HeroMicBtnStandard, "Speech input — tap to talk to the avatar");
            ToolTipService.SetToolTip(HeroMicBtnImage, "Speech input — tap to talk to the avatar");
        }
    }

    private static Style ImageToggleStyle(bool enabled)
    {
        // Picks the active or inactive toggle style by key from the application resources.
        return (Style)Application.Current.Resources[enabled ? "TalkImageToggleActiveButton" : "TalkImageToggleButton"];
    }

    /// <summary>
    /// Ticks alternate. The first gives opacity 0.5 at scale 1.08, the next 0.2 at 0.92, and so on.
    /// A fresh ScaleTransform is built each tick and scales about the point (28, 28).
    /// </summary>
    private void AnimatePulse()
    {
        _pulseUp = !_pulseUp;
        var opacity = _pulseUp ? 0.5 : 0.2;
        var scale = _pulseUp ? 1.08 : 0.92;
        foreach (var pulse in new[] { HeroMicPulseStandard, HeroMicPulseImage })
        {
            pulse.Opacity = opacity;
            pulse.RenderTransform = new Microsoft.UI.Xaml.Media.ScaleTransform
            {
                ScaleX = scale,
                ScaleY = scale,
                CenterX = 28,
                CenterY = 28
            };
        }
    }

    /// <summary>
    /// Active sets a solid red-toned brush. Inactive clears the local value, so the background from
    /// the button's style applies again.
    /// </summary>
    private static void SetMicBackground(Button btn, bool active)
    {
        if (active)
        {
            btn.Background = new SolidColorBrush(Color.FromArgb(255, 255, 77, 77));
        }
        else
        {
            btn.ClearValue(Control.BackgroundProperty);
        }
    }

    /// <summary>
    /// Only the overlay handles Start Conversation, so with a tool panel attached this click does
    /// nothing.
    /// </summary>
    private async void StartConversation_Click(object sender, RoutedEventArgs e)
    {
        if (_overlay is not null)
        {
            await _overlay.StartConversationPublicAsync();
        }
    }

    /// <summary>
    /// The overlay takes precedence, and with no host attached the click does nothing.
    /// </summary>
    private async void HeroMic_Click(object sender, RoutedEventArgs e)
    {
        if (_overlay is not null)
        {
            await _overlay.HeroMicPublicAsync();
            return;
        }

        if (_toolPanel is not null)
        {
            await _toolPanel.HeroMicPublicAsync();
        }
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        // If the sender is not a FrameworkElement, the picker anchors to the compact language
        // button.
        var anchor = sender as FrameworkElement ?? LanguageBtnCompact;
        if (_overlay is not null)
        {
            _overlay.ShowLanguagePicker(anchor);
        }
        else
        {
            _toolPanel?.ShowLanguagePicker(anchor);
        }
    }

    private void Speed_Click(object sender, RoutedEventArgs e)
    {
        var anchor = sender as FrameworkElement ?? SpeedBtnCompact;
        // The callback scrolls whichever host is attached to the end of its chat. With no host,
        // both calls do nothing.
        TalkSpeedFlyout.Show(anchor, () =>
        {
            _overlay?.ScrollChatToEndNow();
            _toolPanel?.ScrollChatToEndNow();
        });
    }

    private void ImageToggle_Click(object sender, RoutedEventArgs e)
    {
        // This does not restyle the toggle here. Its style changes only when a later ApplyState
        // passes the new ImagesEnabled value.
        AppServices.Chat.ToggleLandscapeImagesEnabled();
    }

}
