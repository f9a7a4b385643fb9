/*
 * Collects a chat draft, made of typed or dictated text plus at most one image or file attachment,
 * and raises SendRequested with a ChatSendRequest when the user sends it. Typed edits go through
 * MessageBox. Dictation updates from AppServices.Speech.Dictation are queued onto the UI
 * dispatcher and written into the box with _suppressTextSync set. UpdateSendState recomputes the
 * send button from HasDraftContent after text, attachment, lock, listening or chrome changes.
 * Dictation handlers are attached in OnLoaded and detached in OnUnloaded. The locked, compact and
 * dark-chrome flags are each applied by their own method, and these restyle the same named
 * template parts.
 */
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace BellaLio.App.Controls;

public sealed partial class ChatInputBar : UserControl
{
    /// <summary>
    /// Ticks every 400 ms to drive AnimateMicPulse. Only UpdateListeningUi starts it, and
    /// UpdateListeningUi or OnUnloaded stop it.
    /// </summary>
    private readonly DispatcherTimer _pulseTimer;

    /// <summary>
    /// Phase of the pulse. AnimateMicPulse flips it on each tick, so the ring alternates between
    /// two states.
    /// </summary>
    private bool _pulseUp;

    /// <summary>
    /// While this is true, MessageBox_TextChanged still refreshes the send button but skips raising
    /// the public TextChanged event.
    /// </summary>
    private bool _suppressTextSync;

    /// <summary>
    /// Blocks re-entry into Mic_ClickAsync while a start or stop is being awaited. Its finally
    /// block clears it.
    /// </summary>
    private bool _micBusy;

    /// <summary>
    /// The callers of SetAttachment pass null for one of the two paths, so at most one of these is
    /// set. Both null means there is no attachment.
    /// </summary>
    private string? _selectedImagePath;

    private string? _selectedFilePath;

    private bool _inputLocked;

    private bool _isCompactMode;

    /// <summary>
    /// Makes ApplyChipStyles and UpdateSendState pick the Talk-prefixed resource keys. Those
    /// methods must run again after this changes, which ApplyTalkDarkChrome does.
    /// </summary>
    private bool _talkDarkChrome;

    /// <summary>
    /// When true, stopping dictation from the mic with non-blank text sends at once. Otherwise the
    /// text is only left in the box.
    /// </summary>
    public bool AutoSendOnMicStop { get; set; } = true;

    /// <summary>
    /// TrySend raises this after it has captured the request and cleared the box and attachment.
    /// </summary>
    public event EventHandler<ChatSendRequest>? SendRequested;

    /// <summary>
    /// Raised with the current text unless _suppressTextSync is set. The Text setter and dictation
    /// updates set it. TrySend clears the box without setting it, so a send raises this with an
    /// empty string.
    /// </summary>
    public event EventHandler<string>? TextChanged;

    /// <summary>
    /// Carries a user-facing message built from an exception thrown by dictation start or stop.
    /// </summary>
    public event EventHandler<string>? SpeechError;

    public string Text
    {
        get => MessageBox.Text;
        set
        {
            // Equal values return early, so nothing is rewritten or restyled.
            if (MessageBox.Text == value)
            {
                return;
            }

            // The suppression flag keeps this write from reaching TextChanged subscribers.
            // UpdateSendState is then called directly.
            _suppressTextSync = true;
            MessageBox.Text = value;
            _suppressTextSync = false;
            UpdateSendState();
        }
    }

    public string PlaceholderText
    {
        get => MessageBox.PlaceholderText;
        set => MessageBox.PlaceholderText = value;
    }

    public bool IsInputLocked
    {
        get => _inputLocked;
        set
        {
            // Repeated assignments of the same value do nothing. Otherwise every control's enabled
            // state is recomputed.
            if (_inputLocked == value)
            {
                return;
            }

            _inputLocked = value;
            ApplyInputLockedState();
        }
    }

    private bool _micVisible = true;

    public bool IsMicVisible
    {
        get => _micVisible;
        set
        {
            _micVisible = value;
            MicBtn.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // The language chip needs the mic to be visible and the bar to be in full mode.
            MicLangBtn.Visibility = value && !_isCompactMode ? Visibility.Visible : Visibility.Collapsed;
            // When locked, the enabled flags are applied again so MicBtn and MicLangBtn reflect
            // the new visibility.
            if (_inputLocked)
            {
                ApplyInputLockedState();
            }
        }
    }

    public bool IsCompactMode
    {
        get => _isCompactMode;
        set
        {
            if (_isCompactMode == value)
            {
                return;
            }

            _isCompactMode = value;
            ApplyCompactMode();
        }
    }

    /// <summary>
    /// Swaps the disclaimer foreground to the Talk placeholder brush. ApplyTalkDarkChrome(false)
    /// resets it to null.
    /// </summary>
    public void UseDarkSurfaceDisclaimer()
    {
        DisclaimerTag.ForegroundBrush =
            (Brush)Application.Current.Resources["TalkPlaceholderTextBrush"];
    }

    /// <summary>
    /// Compact mode shows MoreBtn, whose menu holds photo, file and speech language, hides the
    /// language chip, and shrinks the shell from a minimum height of 48 to 44. Full mode hides
    /// MoreBtn. AttachBtn is visible in both modes.
    /// </summary>
    private void ApplyCompactMode()
    {
        if (_isCompactMode)
        {
            MoreBtn.Visibility = Visibility.Visible;
            AttachBtn.Visibility = Visibility.Visible;
            MicLangBtn.Visibility = Visibility.Collapsed;
            InputShell.MinHeight = 44;
            InputShell.Padding = new Thickness(6, 4, 6, 4);
            DisclaimerTag.Margin = new Thickness(0);
        }
        else
        {
            MoreBtn.Visibility = Visibility.Collapsed;
            AttachBtn.Visibility = Visibility.Visible;
            MicLangBtn.Visibility = Visibility.Visible;
            InputShell.MinHeight = 48;
            InputShell.Padding = new Thickness(8, 6, 8, 6);
        }

        ApplyChipStyles();
    }

    /// <summary>
    /// All three chip buttons share one style. Afterwards the language chip gets local values, and
    /// local values override style setters. Clearing Width lets the chip size to its short code
    /// from a minimum of 40.
    /// </summary>
    private void ApplyChipStyles()
    {
        var styleKey = _talkDarkChrome ? "TalkChatInputChipButton" : "ChatInputChipButton";
        var chipStyle = (Style)Application.Current.Resources[styleKey];
        AttachBtn.Style = chipStyle;
        MicLangBtn.Style = chipStyle;
        MoreBtn.Style = chipStyle;
        MicLangBtn.ClearValue(FrameworkElement.WidthProperty);
        MicLangBtn.MinWidth = 40;
        MicLangBtn.Padding = new Thickness(6, 0, 6, 0);
        MicLangBtn.FontFamily = new FontFamily("Segoe UI");
    }

    public void ApplyTalkDarkChrome(bool enabled)
    {
        // The flag is set first because ApplyChipStyles and UpdateSendState read it at the end of
        // this method.
        _talkDarkChrome = enabled;
        if (enabled)
        {
            InputShell.Background = (Brush)Application.Current.Resources["TalkInputBarFillBrush"];
            InputShell.BorderBrush = (Brush)Application.Current.Resources["TalkInputBarBorderBrush"];
            MessageBox.Style = (Style)Application.Current.Resources["TalkChatInputTextBox"];
            ApplyMessageBoxChromeBrushes(talkDark: true);
            MicBtn.Style = (Style)Application.Current.Resources["TalkChatMicButton"];
            AttachmentPreview.Background = new SolidColorBrush(Color.FromArgb(255, 15, 23, 42));
            AttachmentPreview.BorderBrush = (Brush)Application.Current.Resources["TalkChipButtonBorderBrush"];
            UseDarkSurfaceDisclaimer();
        }
        else
        {
            InputShell.ClearValue(Border.BackgroundProperty);
            InputShell.ClearValue(Border.BorderBrushProperty);
            InputShell.Background = (Brush)Application.Current.Resources["InputBarFillBrush"];
            InputShell.BorderBrush = (Brush)Application.Current.Resources["InputBarBorderBrush"];
            MessageBox.Style = (Style)Application.Current.Resources["ChatInputTextBox"];
            MessageBox.ClearValue(Control.ForegroundProperty);
            MessageBox.ClearValue(TextBox.PlaceholderForegroundProperty);
            ApplyMessageBoxChromeBrushes(talkDark: false);
            MicBtn.Style = (Style)Application.Current.Resources["ChatMicButton"];
            AttachmentPreview.Background = new SolidColorBrush(Color.FromArgb(255, 243, 244, 246));
            AttachmentPreview.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 229, 231, 235));
            DisclaimerTag.ForegroundBrush = null;
        }

        ApplyChipStyles();
        UpdateSendState();
        // Mic colors are reset only when dictation is idle, so an active listening highlight
        // survives a chrome switch.
        if (!AppServices.Speech.Dictation.IsListening)
        {
            UpdateListeningUi(false);
        }
    }

    /// <summary>
    /// Sets the TextBox's own Resources overrides for the TextControl* theme keys. These make the
    /// normal, pointer-over, focused and disabled visual states all share a transparent background
    /// and border and the chosen text and placeholder brushes, so the TextBox does not fall back to
    /// its default theme brushes for those states.
    /// </summary>
    private void ApplyMessageBoxChromeBrushes(bool talkDark)
    {
        void SetBrush(string key, Brush brush) =>
            MessageBox.Resources[key] = brush;

        // Alpha 0 makes the brush fully transparent. This one instance serves every background and
        // border key below.
        var noBorder = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        var placeholder = talkDark
            ? (Brush)Application.Current.Resources["TalkPlaceholderTextBrush"]
            : new SolidColorBrush(Color.FromArgb(255, 107, 114, 128));
        var typed = talkDark
            ? new SolidColorBrush(Color.FromArgb(255, 255, 255, 255))
            : new SolidColorBrush(Color.FromArgb(255, 17, 24, 39));

        MessageBox.Background = noBorder;
        MessageBox.BorderThickness = new Thickness(0);
        MessageBox.Padding = new Thickness(10, 8, 10, 8);
        MessageBox.Foreground = typed;
        MessageBox.PlaceholderForeground = placeholder;

        if (talkDark)
        {
            AttachmentLabel.Foreground = (Brush)Application.Current.Resources["TalkPlaceholderTextBrush"];
        }
        else
        {
            AttachmentLabel.ClearValue(TextBlock.ForegroundProperty);
        }

        SetBrush("TextControlBackground", noBorder);
        SetBrush("TextControlBackgroundPointerOver", noBorder);
        SetBrush("TextControlBackgroundFocused", noBorder);
        SetBrush("TextControlBackgroundDisabled", noBorder);
        SetBrush("TextControlBorderBrush", noBorder);
        SetBrush("TextControlBorderBrushPointerOver", noBorder);
        SetBrush("TextControlBorderBrushFocused", noBorder);
        SetBrush("TextControlBorderBrushDisabled", noBorder);
        SetBrush("TextControlForeground", typed);
        SetBrush("TextControlForegroundPointerOver", typed);
        SetBrush("TextControlForegroundFocused", typed);
        // Alpha 160 of 255 gives the typed color about 63% opacity for disabled text, so locked
        // input looks dimmed.
        SetBrush("TextControlForegroundDisabled", talkDark
            ? new SolidColorBrush(Color.FromArgb(160, 255, 255, 255))
            : new SolidColorBrush(Color.FromArgb(160, 17, 24, 39)));
        SetBrush("TextControlPlaceholderForeground", placeholder);
        SetBrush("TextControlPlaceholderForegroundPointerOver", placeholder);
        SetBrush("TextControlPlaceholderForegroundFocused", placeholder);
        SetBrush("TextControlSelectionHighlightColor", new SolidColorBrush(Color.FromArgb(180, 59, 130, 246)));
        MessageBox.Resources["TextControlBorderThemeThickness"] = new Thickness(0);
        MessageBox.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
    }

    public ChatInputBar()
    {
        // The pulse timer is created here but stays stopped until dictation reports that it is
        // listening.
        InitializeComponent();

        _pulseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        _pulseTimer.Tick += (_, _) => AnimateMicPulse();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Reapplies chrome and chips, then loads the saved speech language and applies it before the
    /// chip shows its code. It subscribes to dictation and syncs the UI with IsListening as it is
    /// at load time. OnUnloaded removes these subscriptions, so repeated loads do not stack
    /// handlers.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyMessageBoxChromeBrushes(talkDark: _talkDarkChrome);
        ApplyChipStyles();
        var tag = SpeechPreferences.LoadLanguageTag();
        AppServices.Speech.ApplySpeechLanguage(tag);
        UpdateMicLanguageChip();
        var dictation = AppServices.Speech.Dictation;
        dictation.TextUpdated += OnDictationTextUpdated;
        dictation.ListeningStateChanged += OnListeningStateChanged;
        UpdateListeningUi(dictation.IsListening);
        UpdateSendState();
        UpdateAttachmentPreview();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _pulseTimer.Stop();
        var dictation = AppServices.Speech.Dictation;
        dictation.TextUpdated -= OnDictationTextUpdated;
        dictation.ListeningStateChanged -= OnListeningStateChanged;
    }

    private void OnDictationTextUpdated(string text)
    {
        // The callback is queued onto the control's DispatcherQueue before it touches MessageBox.
        DispatcherQueue.TryEnqueue(() =>
        {
            // Updates that run after listening has ended are dropped. This way they cannot
            // overwrite the text Mic_ClickAsync or TrySend took from StopAsync.
            if (!AppServices.Speech.Dictation.IsListening)
            {
                return;
            }

            _suppressTextSync = true;
            MessageBox.Text = text;
            _suppressTextSync = false;
            UpdateSendState();
        });
    }

    private void OnListeningStateChanged(bool listening)
    {
        DispatcherQueue.TryEnqueue(() => UpdateListeningUi(listening));
    }

    /// <summary>
    /// Listening hides SendBtn and tints MicBtn with local values. Idle clears those values so the
    /// style applies again, hides the pulse ring and recomputes send state. The listening branch
    /// returns before UpdateSendState.
    /// </summary>
    private void UpdateListeningUi(bool listening)
    {
        if (listening)
        {
            _pulseTimer.Start();
            ListeningHintPanel.Visibility = Visibility.Visible;
            SendBtn.Visibility = Visibility.Collapsed;
            MicBtn.Background = new SolidColorBrush(Color.FromArgb(56, 255, 77, 77));
            MicBtn.BorderBrush = new SolidColorBrush(Color.FromArgb(140, 255, 77, 77));
            MicBtn.Foreground = (SolidColorBrush)Application.Current.Resources["MicActiveRedBrush"];
            ToolTipService.SetToolTip(MicBtn, "Listening — tap again to stop speech input");
            ToolTipService.SetToolTip(SendBtn, "Send message");
            return;
        }

        _pulseTimer.Stop();
        MicPulseRing.Opacity = 0;
        ListeningHintPanel.Visibility = Visibility.Collapsed;
        SendBtn.Visibility = Visibility.Visible;
        MicBtn.ClearValue(Control.BackgroundProperty);
        MicBtn.ClearValue(Control.BorderBrushProperty);
        MicBtn.ClearValue(Control.ForegroundProperty);
        ToolTipService.SetToolTip(MicBtn, "Speech input — tap to talk; right-click to change speech language");
        ToolTipService.SetToolTip(SendBtn, "Send message");
        UpdateSendState();
    }

    /// <summary>
    /// Alternates between opacity 0.45 at scale 1.12 and opacity 0.15 at scale 0.95, scaling around
    /// point (22, 22).
    /// </summary>
    private void AnimateMicPulse()
    {
        _pulseUp = !_pulseUp;
        MicPulseRing.Opacity = _pulseUp ? 0.45 : 0.15;
        MicPulseRing.RenderTransform = new ScaleTransform
        {
            ScaleX = _pulseUp ? 1.12 : 0.95,
            ScaleY = _pulseUp ? 1.12 : 0.95,
            CenterX = 22,
            CenterY = 22
        };
    }

    /// <summary>
    /// The language chip additionally needs the mic to be visible and the bar to be in full mode.
    /// When locked, send is disabled whatever the content and the shell drops to 0.62 opacity.
    /// Unlocking clears the local opacity and lets UpdateSendState decide send. TrySend also
    /// returns early while locked.
    /// </summary>
    private void ApplyInputLockedState()
    {
        MessageBox.IsEnabled = !_inputLocked;
        MicBtn.IsEnabled = !_inputLocked && _micVisible;
        AttachBtn.IsEnabled = !_inputLocked;
        MoreBtn.IsEnabled = !_inputLocked;
        MicLangBtn.IsEnabled = !_inputLocked && _micVisible && !_isCompactMode;

        if (_inputLocked)
        {
            SendBtn.IsEnabled = false;
            InputShell.Opacity = 0.62;
        }
        else
        {
            InputShell.ClearValue(UIElement.OpacityProperty);
            UpdateSendState();
        }
    }

    /// <summary>
    /// Both the style and IsEnabled follow HasDraftContent. For example, text of "   " with no
    /// attachment gives the disabled style, while an attachment with empty text enables send.
    /// </summary>
    private void UpdateSendState()
    {
        var hasContent = HasDraftContent();
        var readyKey = _talkDarkChrome ? "TalkChatSendButton" : "ChatSendButton";
        var disabledKey = _talkDarkChrome ? "TalkChatSendDisabledButton" : "ChatSendDisabledButton";
        SendBtn.Style = (Style)Application.Current.Resources[hasContent ? readyKey : disabledKey];
        SendBtn.IsEnabled = hasContent;
    }

    private bool HasDraftContent() =>
        !string.IsNullOrWhiteSpace(MessageBox.Text) ||
        !string.IsNullOrWhiteSpace(_selectedImagePath) ||
        !string.IsNullOrWhiteSpace(_selectedFilePath);

    private void MessageBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // This runs before the suppression check, so writes made by the code still refresh the
        // button.
        UpdateSendState();
        if (_suppressTextSync)
        {
            return;
        }

        TextChanged?.Invoke(this, MessageBox.Text);
    }

    /// <summary>
    /// Enter without Shift sends, and marking the event Handled keeps the TextBox from processing
    /// that Enter. Shift+Enter returns early and leaves the key to the TextBox.
    /// </summary>
    private void MessageBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter)
        {
            return;
        }

        if (IsShiftPressed())
        {
            return;
        }

        e.Handled = true;
        TrySend();
    }

    private static bool IsShiftPressed()
    {
        var state = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift);
        // The key state is a flag set that can also include Locked, so Down is tested with HasFlag
        // rather than equality.
        return state.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
    }

    /// <summary>
    /// An async void wrapper for the XAML event. Mic_ClickAsync is public, so other callers can
    /// await the same toggle.
    /// </summary>
    private async void Mic_Click(object sender, RoutedEventArgs e)
    {
        await Mic_ClickAsync();
    }

    private void Mic_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        ShowSpeechLanguagePicker(MicBtn);
    }

    private void MicLang_Click(object sender, RoutedEventArgs e)
    {
        ShowSpeechLanguagePicker(MicLangBtn);
    }

    private void UpdateMicLanguageChip()
    {
        MicLangBtn.Content = SpeechLanguages.ShortCode(AppServices.Speech.LanguageTag);
    }

    /// <summary>
    /// Toggles dictation. If it is listening, it stops and takes the final text. Otherwise it
    /// starts with the current draft.
    /// </summary>
    public async Task Mic_ClickAsync()
    {
        // Calls are ignored while input is locked or while an earlier call is still awaiting.
        if (_inputLocked || _micBusy)
        {
            return;
        }

        _micBusy = true;
        try
        {
            var dictation = AppServices.Speech.Dictation;
            if (dictation.IsListening)
            {
                var text = await dictation.StopAsync();
                // For example, with AutoSendOnMicStop true and "hello" returned, the text is set
                // and TrySend then sends it, because dictation is no longer listening. With blank
                // text, or auto-send off, the text is only placed in the box.
                if (AutoSendOnMicStop && !string.IsNullOrWhiteSpace(text))
                {
                    Text = text;
                    TrySend();
                }
                else
                {
                    Text = text;
                }

                return;
            }

            // The current language tag is applied again before each start.
            AppServices.Speech.ApplySpeechLanguage(AppServices.Speech.LanguageTag);
            await dictation.StartAsync(MessageBox.Text);
        }
        catch (Exception ex)
        {
            // A failed cleanup stop is swallowed, so the original exception is the one that gets
            // reported.
            try
            {
                if (AppServices.Speech.Dictation.IsListening)
                {
                    await AppServices.Speech.Dictation.StopAsync();
                }
            }
            catch
            {
                // ignore
            }

            UpdateListeningUi(false);
            // A setup exception's message is preferred. Any other error is mapped through
            // ApiErrorMessages.
            SpeechSetupRequiredException.TryWrap(ex, out var setup);
            var message = setup?.Message ?? ApiErrorMessages.FromException(ex);
            SpeechError?.Invoke(this, message);
            // No placement host: the mic's own small grid would hold the overlay, so the dialog
            // opens over the window instead.
            await SpeechSetupDialog.ShowAsync(ex, xamlRoot: XamlRoot);
        }
        finally
        {
            // This also runs after the early return and after failures, so the busy flag always
            // clears and the UI matches the real listening state.
            _micBusy = false;
            UpdateListeningUi(AppServices.Speech.Dictation.IsListening);
        }
    }

    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        ShowAttachFlyout(AttachBtn);
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        // Rebuilt on every click, so the language item shows the current short code. It opens
        // above the button.
        var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.Top };
        var photoItem = new MenuFlyoutItem { Text = "Photo", Icon = new FontIcon { Glyph = "\uEB9F" } };
        photoItem.Click += async (_, _) => await PickImageAsync();
        flyout.Items.Add(photoItem);
        var fileItem = new MenuFlyoutItem { Text = "File", Icon = new FontIcon { Glyph = "\uE8A5" } };
        fileItem.Click += async (_, _) => await PickFileAsync();
        flyout.Items.Add(fileItem);
        flyout.Items.Add(new MenuFlyoutSeparator());
        var langItem = new MenuFlyoutItem
        {
            Text = "Speech language (" + SpeechLanguages.ShortCode(AppServices.Speech.LanguageTag) + ")",
            Icon = new FontIcon { Glyph = "\uE775" }
        };
        langItem.Click += (_, _) => ShowSpeechLanguagePicker(MoreBtn);
        flyout.Items.Add(langItem);
        flyout.ShowAt(MoreBtn);
    }

    private void ShowAttachFlyout(FrameworkElement anchor)
    {
        var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.Top };
        var photoItem = new MenuFlyoutItem { Text = "Photo", Icon = new FontIcon { Glyph = "\uEB9F" } };
        photoItem.Click += async (_, _) => await PickImageAsync();
        flyout.Items.Add(photoItem);

        var fileItem = new MenuFlyoutItem { Text = "File", Icon = new FontIcon { Glyph = "\uE8A5" } };
        fileItem.Click += async (_, _) => await PickFileAsync();
        flyout.Items.Add(fileItem);

        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// A cancelled picker returns null and leaves any existing attachment in place. A pick replaces
    /// the current attachment, even a file.
    /// </summary>
    private async Task PickImageAsync()
    {
        var picker = new FileOpenPicker
        {
            ViewMode = PickerViewMode.Thumbnail,
            SuggestedStartLocation = PickerLocationId.PicturesLibrary
        };
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".webp");
        picker.FileTypeFilter.Add(".gif");
        picker.FileTypeFilter.Add(".bmp");
        InitializePicker(picker);

        var file = await picker.PickSingleFileAsync();
        if (file is not null)
        {
            SetAttachment(imagePath: file.Path, filePath: null);
        }
    }

    private async Task PickFileAsync()
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary
        };
        picker.FileTypeFilter.Add("*");
        InitializePicker(picker);

        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }

        // This holds the whole lower-cased file name. Image suffixes send the file down the image
        // path, for example "Photo.PNG" becomes "photo.png". Anything else is stored as a plain
        // file.
        var ext = file.Name.ToLowerInvariant();
        if (ext.EndsWith(".jpg") || ext.EndsWith(".jpeg") || ext.EndsWith(".png") ||
            ext.EndsWith(".webp") || ext.EndsWith(".gif") || ext.EndsWith(".bmp"))
        {
            SetAttachment(imagePath: file.Path, filePath: null);
        }
        else
        {
            SetAttachment(imagePath: null, filePath: file.Path);
        }
    }

    /// <summary>
    /// Desktop WinUI pickers are given the main window handle as owner. If there is no main window
    /// instance, the picker is left as it is.
    /// </summary>
    private static void InitializePicker(FileOpenPicker picker)
    {
        if (App.MainWindowInstance is null)
        {
            return;
        }

        var hwnd = WindowNative.GetWindowHandle(App.MainWindowInstance);
        InitializeWithWindow.Initialize(picker, hwnd);
    }

    /// <summary>
    /// Both paths are replaced together, so choosing a new attachment discards the previous one.
    /// </summary>
    private void SetAttachment(string? imagePath, string? filePath)
    {
        _selectedImagePath = imagePath;
        _selectedFilePath = filePath;
        UpdateAttachmentPreview();
        UpdateSendState();
    }

    private void UpdateAttachmentPreview()
    {
        // If both paths are set, the image branch wins. The thumbnail loads from a Uri built from
        // the stored path.
        if (string.IsNullOrWhiteSpace(_selectedImagePath) &&
            string.IsNullOrWhiteSpace(_selectedFilePath))
        {
            AttachmentPreview.Visibility = Visibility.Collapsed;
            return;
        }

        AttachmentPreview.Visibility = Visibility.Visible;
        if (!string.IsNullOrWhiteSpace(_selectedImagePath))
        {
            AttachmentThumb.Source = new BitmapImage(new Uri(_selectedImagePath));
            AttachmentThumb.Visibility = Visibility.Visible;
            AttachmentFileIcon.Visibility = Visibility.Collapsed;
            AttachmentLabel.Text = "Image";
        }
        else
        {
            AttachmentThumb.Visibility = Visibility.Collapsed;
            AttachmentFileIcon.Visibility = Visibility.Visible;
            AttachmentLabel.Text = "File";
        }
    }

    private void RemoveAttachment_Click(object sender, RoutedEventArgs e)
    {
        _selectedImagePath = null;
        _selectedFilePath = null;
        UpdateAttachmentPreview();
        UpdateSendState();
    }

    private void ShowSpeechLanguagePicker(FrameworkElement anchor)
    {
        // The chosen tag is saved, applied to speech, then shown on the chip, in that order.
        SpeechLanguageFlyout.Show(anchor, AppServices.Speech.LanguageTag, tag =>
        {
            SpeechPreferences.SaveLanguageTag(tag);
            AppServices.Speech.ApplySpeechLanguage(tag);
            UpdateMicLanguageChip();
        });
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        TrySend();
    }

    /// <summary>
    /// async void because it is called from event handlers. Any active dictation is stopped first,
    /// so the send includes the last dictated words. If that stop fails, the error is reported and
    /// nothing is sent.
    /// </summary>
    private async void TrySend()
    {
        if (_inputLocked)
        {
            return;
        }

        if (AppServices.Speech.Dictation.IsListening)
        {
            try
            {
                var text = await AppServices.Speech.Dictation.StopAsync();
                Text = text;
            }
            catch (Exception ex)
            {
                SpeechError?.Invoke(this, ApiErrorMessages.FromException(ex));
                UpdateListeningUi(AppServices.Speech.Dictation.IsListening);
                return;
            }
        }

        // The request carries the trimmed text, so "  hi \n" is sent as "hi". An attachment with
        // blank text is still sent, with empty Text.
        var message = MessageBox.Text.Trim();
        if (!HasDraftContent())
        {
            return;
        }

        // The request is built before the fields are cleared, because clearing nulls the
        // attachment paths it copies.
        var request = new ChatSendRequest
        {
            Text = message,
            ImagePath = _selectedImagePath,
            FilePath = _selectedFilePath
        };

        // The bar is cleared before SendRequested fires, so handlers see an empty input.
        MessageBox.Text = "";
        _selectedImagePath = null;
        _selectedFilePath = null;
        UpdateAttachmentPreview();
        UpdateSendState();

        SendRequested?.Invoke(this, request);
    }
}
