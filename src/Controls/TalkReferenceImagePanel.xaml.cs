/*
 * Shows an optional reference image in the chat. It tries a list of URLs in turn and collapses the
 * row when none load. `SetImageUrls` and `Clear` share `_loadCts`, so each new call cancels the
 * previous load. An older load that finishes late therefore cannot overwrite the newer state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BellaLio.App.Helpers;

namespace BellaLio.App.Controls;

/// <summary>Chat: optional mentor reference image.</summary>
public sealed partial class TalkReferenceImagePanel : UserControl
{
    /// <summary>
    /// Replaced on every `SetImageUrls` call and set to null by `Clear`; only the newest load's
    /// token is left uncancelled.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    public TalkReferenceImagePanel()
    {
        InitializeComponent();
    }

    /// <summary>Try mentor URLs until one decodes. No URLs = no row.</summary>
    public void SetImageUrls(IReadOnlyList<string> urls)
    {
        // Cancelling first makes any earlier `LoadFirstAvailableAsync` return early instead of
        // touching the image or ring.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;

        var candidates = ChatMessageImages.FilterDisplayableCandidates(urls, 6, true);
        // When no URL survives filtering, the whole row is hidden and no load starts.
        if (candidates.Count == 0)
        {
            ReferenceImage.Source = null;
            ReferenceImage.Visibility = Visibility.Collapsed;
            LoadingRing.Visibility = Visibility.Collapsed;
            return;
        }

        ReferenceImage.Visibility = Visibility.Visible;
        LoadingRing.Visibility = Visibility.Visible;
        // Not awaited; the ring stays visible until the load completes.
        _ = LoadFirstAvailableAsync(candidates, ct);
    }

    public void Clear()
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
        ReferenceImage.Source = null;
        ReferenceImage.Visibility = Visibility.Collapsed;
        LoadingRing.Visibility = Visibility.Collapsed;
    }

    private async Task LoadFirstAvailableAsync(IReadOnlyList<string> urls, CancellationToken ct)
    {
        var loaded = false;
        try
        {
            loaded = await RemoteImageLoader.LoadFirstAvailableAsync(ReferenceImage, urls, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch { }

        // A newer call may have cancelled after the loader returned without throwing, so this
        // result is stale and must not change visibility.
        if (ct.IsCancellationRequested)
            return;

        // Any non-cancellation failure leaves `loaded` false, which collapses the image.
        LoadingRing.Visibility = Visibility.Collapsed;
        ReferenceImage.Visibility = loaded ? Visibility.Visible : Visibility.Collapsed;
    }
}
