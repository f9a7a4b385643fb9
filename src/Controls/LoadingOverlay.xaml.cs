/*
 * Full-area loading overlay that plays a looping, muted video scaled to cover its bounds. Show and
 * Hide drive visibility, and the Loaded handler and a Visibility callback keep playback in step
 * with it. StartPlayback creates the player lazily, StopPlayback pauses it, and ReleasePlayer
 * disposes it whenever the overlay stops being visible or is unloaded. Once the media opens,
 * ApplyCoverLayout sizes the video element from the stored natural size so it fills the overlay,
 * and UpdateClip cuts off the overflow. The media and layout methods catch their own exceptions,
 * so video errors do not propagate to callers.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace BellaLio.App.Controls;

public sealed partial class LoadingOverlay : UserControl
{
    private static readonly Uri LoadingVideoUri = new("ms-appx:///Assets/Videos/unity_loading.mp4");

    private MediaPlayer? _player;
    /// <summary>
    /// Natural video size in pixels, which stays zero until MediaOpened reports it and is reset to
    /// zero by ReleasePlayer. While it is zero, ApplyCoverLayout falls back to the overlay's own
    /// size.
    /// </summary>
    private double _videoWidth;
    private double _videoHeight;

    public LoadingOverlay()
    {
        InitializeComponent();
        Loaded += (_, _) => SyncPlaybackWithVisibility();
        SizeChanged += OnOverlaySizeChanged;
        Unloaded += (_, _) =>
        {
            StopPlayback();
            ReleasePlayer();
        };
        // Reacts to Visibility changes from any source, not only Show and Hide, so setting
        // Visibility directly also starts or stops the video.
        RegisterPropertyChangedCallback(VisibilityProperty, (_, _) => SyncPlaybackWithVisibility());
    }

    public void Show()
    {
        IsHitTestVisible = true;
        Opacity = 1;
        Visibility = Visibility.Visible;
        // One player only: stop the video while hidden to save CPU and avoid a second active player.
        // Load and play when the Unity loading screen is visible.
        Canvas.SetZIndex(this, 10000);
        // A repeat call only rewinds and replays the existing player, because StartPlayback
        // creates a player only when none exists.
        StartPlayback();
    }

    public void Hide()
    {
        // Pausing and releasing happen before the collapse, so the Visibility callback that the
        // collapse triggers finds no player left to handle.
        StopPlayback();
        ReleasePlayer();
        Opacity = 0;
        Visibility = Visibility.Collapsed;
        IsHitTestVisible = false;
    }

    private void SyncPlaybackWithVisibility()
    {
        // Playback needs the overlay to be visible, loaded and above zero opacity. A visible
        // overlay at zero opacity only pauses and keeps its player, and only a non-visible overlay
        // releases it.
        if (Visibility == Visibility.Visible && IsLoaded && Opacity > 0)
            StartPlayback();
        else
        {
            StopPlayback();
            if (Visibility != Visibility.Visible)
                ReleasePlayer();
        }
    }

    private void OnOverlaySizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateClip(e.NewSize.Width, e.NewSize.Height);
        ApplyCoverLayout();
    }

    private void UpdateClip(double width, double height)
    {
        // Sizes are zero before the first layout, and returning early keeps the previous clip
        // instead of building an empty rectangle.
        if (width <= 0 || height <= 0)
            return;

        // The clip matches the overlay's bounds, so the part of the cover-scaled video that
        // overflows is not drawn outside the overlay.
        RootHost.Clip = new RectangleGeometry
        {
            Rect = new Windows.Foundation.Rect(0, 0, width, height),
        };
    }

    private void StartPlayback()
    {
        try
        {
            UpdateClip(ActualWidth, ActualHeight);

            // MediaOpened is hooked before Source is assigned, so the natural size cannot be
            // reported before the handler is attached.
            if (_player == null)
            {
                _player = new MediaPlayer
                {
                    AutoPlay = true,
                    IsLoopingEnabled = true,
                    IsMuted = true,
                };
                _player.MediaOpened += OnMediaOpened;
                _player.Source = MediaSource.CreateFromUri(LoadingVideoUri);
                LoadingVideo.SetMediaPlayer(_player);
            }

            // Fill stretches frames to the element's box, and ApplyCoverLayout gives that box the
            // video's aspect ratio so the picture is not distorted.
            LoadingVideo.Stretch = Stretch.Fill;

            _player.PlaybackSession.Position = TimeSpan.Zero;
            _player.Play();
            ApplyCoverLayout();
        }
        catch
        {
            // ignore playback errors on startup
        }
    }

    private void OnMediaOpened(MediaPlayer sender, object args)
    {
        try
        {
            var session = sender.PlaybackSession;
            if (session != null && session.NaturalVideoWidth > 0 && session.NaturalVideoHeight > 0)
            {
                _videoWidth = session.NaturalVideoWidth;
                _videoHeight = session.NaturalVideoHeight;
            }

            // The dispatcher queue is used because MediaPlayer raises its events off the UI
            // thread, and the layout must touch UI elements.
            DispatcherQueue.TryEnqueue(ApplyCoverLayout);
        }
        catch
        {
            // ignore metadata errors
        }
    }

    private void ApplyCoverLayout()
    {
        try
        {
            double ow = ActualWidth;
            double oh = ActualHeight;
            if (ow <= 0 || oh <= 0)
                return;

            LoadingVideo.Stretch = Stretch.Fill;
            LoadingVideo.HorizontalAlignment = HorizontalAlignment.Center;
            LoadingVideo.VerticalAlignment = VerticalAlignment.Center;

            // Before the natural size is known, the element simply takes the overlay's size.
            if (_videoWidth <= 0 || _videoHeight <= 0)
            {
                LoadingVideo.Width = ow;
                LoadingVideo.Height = oh;
                LoadingVideo.RenderTransform = null;
                return;
            }

            // The larger ratio makes the video cover both dimensions. For a 1000×500 overlay and a
            // 1920×1080 video, the ratios are 0.521 and 0.463, so the scale is 0.521 and the size
            // is 1000×562.5, with the extra height clipped.
            double scale = Math.Max(ow / _videoWidth, oh / _videoHeight);
            double scaledW = _videoWidth * scale;
            double scaledH = _videoHeight * scale;
            LoadingVideo.Width = scaledW;
            LoadingVideo.Height = scaledH;
            LoadingVideo.RenderTransform = null;
        }
        catch
        {
            // ignore layout errors
        }
    }

    private void StopPlayback()
    {
        try
        {
            _player?.Pause();
        }
        catch
        {
            // ignore
        }
    }

    private void ReleasePlayer()
    {
        try
        {
            if (_player != null)
                _player.MediaOpened -= OnMediaOpened;
            // Detaching the player and resetting the size to NaN (auto) and the alignments to
            // Stretch returns the element to its default layout before the player is disposed.
            LoadingVideo.SetMediaPlayer(null);
            LoadingVideo.Width = double.NaN;
            LoadingVideo.Height = double.NaN;
            LoadingVideo.RenderTransform = null;
            LoadingVideo.HorizontalAlignment = HorizontalAlignment.Stretch;
            LoadingVideo.VerticalAlignment = VerticalAlignment.Stretch;
            if (_player != null)
            {
                _player.Source = null;
                _player.Dispose();
            }
        }
        catch
        {
            // ignore
        }
        // These resets sit outside the try, so even a failed release forgets the player and its
        // size, and the next StartPlayback builds a fresh one.
        _player = null;
        _videoWidth = 0;
        _videoHeight = 0;
    }
}
