/*
 * Downloads web images into XAML Image controls, trying an in-memory cache, then a disk cache
 * keyed by a hash of the normalized URL, then an HTTP fetch. Both public loaders rely on
 * LoadBitmapWithoutDisplayAsync, which returns a decoded BitmapImage or null; on failure they
 * clear the Image's source and collapse it. Downloaded bytes must pass size, content-type and
 * leading-text checks before they are written to disk and decoded. The memory cache, the disk
 * directory and the HttpClient are static and shared by every caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace BellaLio.App.Helpers;

/// <summary>
/// Load web images. Returns <c>true</c> when a real bitmap is displayed.
/// </summary>
public static class RemoteImageLoader
{
    /// <summary>
    /// Width handed to the decoder for every bitmap, with the height following the image's aspect
    /// ratio.
    /// </summary>
    private const int MaxDecodeWidth = 1600;
    private const int MaxRetries = 8;
    /// <summary>
    /// This limit is checked twice: against the declared Content-Length before the body is read,
    /// and against the real byte count afterwards, since the header may be missing (read as -1) or
    /// wrong.
    /// </summary>
    private const int MaxImageBytes = 8_000_000;

    private static readonly HttpClient Http = CreateHttpClient();
    /// <summary>
    /// Keys compare case-insensitively, so URLs that differ only by letter case share one entry,
    /// and no code here ever removes an entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapImage> MemoryCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string DiskCacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "image_cache");

    /// <summary>
    /// If creating the directory fails, later reads find no file and writes fail inside their own
    /// try, so loading still works without the disk cache.
    /// </summary>
    static RemoteImageLoader()
    {
        try
        {
            Directory.CreateDirectory(DiskCacheDir);
        }
        catch
        {
            /* optional disk cache */
        }
    }

    private static HttpClient CreateHttpClient()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All,
        };
        // The 8-second timeout covers every request, and a timeout surfaces as an
        // OperationCanceledException while the caller's token is not cancelled, which the loader
        // turns into null.
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.UserAgent.Clear();
        client.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent",
            "BellaLio-Windows/1.0 (education app; reference images; +https://reference-images.example)");
        client.DefaultRequestHeaders.Accept.Clear();
        client.DefaultRequestHeaders.Accept.ParseAdd("image/jpeg,image/png,image/gif,image/webp,image/*;q=0.8,*/*;q=0.5");
        return client;
    }
    /// <summary>
    /// Shows the first URL that loads a real bitmap; tries the next URL if a download fails.
    /// </summary>
    public static async Task<bool> LoadFirstAvailableAsync(
        Image image,
        IReadOnlyList<string> urls,
        CancellationToken ct = default)
    {
        // An empty list hides the control rather than leaving an earlier picture on screen.
        if (urls.Count == 0)
        {
            image.Source = null;
            image.Visibility = Visibility.Collapsed;
            return false;
        }

        // URLs are tried in order, and a URL that yields null moves on to the next, so later
        // fallbacks are fetched only after earlier ones fail.
        foreach (var url in urls)
        {
            // Cancellation between URLs is thrown rather than returned as false, leaving the image
            // as it was.
            ct.ThrowIfCancellationRequested();
            var bitmap = await LoadBitmapWithoutDisplayAsync(url, ct);
            if (bitmap is null)
            {
                continue;
            }

            image.Source = bitmap;
            image.Visibility = Visibility.Visible;
            return true;
        }

        image.Source = null;
        image.Visibility = Visibility.Collapsed;
        return false;
    }

    public static async Task<bool> LoadIntoAsync(Image image, string? url, CancellationToken ct = default)
    {
        // A null, empty or whitespace URL hides the image without touching the caches or the
        // network.
        if (string.IsNullOrWhiteSpace(url))
        {
            image.Source = null;
            image.Visibility = Visibility.Collapsed;
            return false;
        }

        var bitmap = await LoadBitmapWithoutDisplayAsync(url, ct);
        if (bitmap is null)
        {
            image.Source = null;
            image.Visibility = Visibility.Collapsed;
            return false;
        }

        image.Source = bitmap;
        image.Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>
    /// Each successful decode is stored in the memory cache, so repeat calls for the same URL
    /// return the same BitmapImage instance.
    /// </summary>
    private static async Task<BitmapImage?> LoadBitmapWithoutDisplayAsync(string url, CancellationToken ct)
    {
        // Normalizing first means the cache key, the disk file name and the request all use the
        // same string.
        var normalized = ChatMessageImages.NormalizeUrl(url);
        if (MemoryCache.TryGetValue(normalized, out var cached))
        {
            return cached;
        }

        var cachePath = CachePath(normalized);
        try
        {
            if (File.Exists(cachePath))
            {
                var disk = await File.ReadAllBytesAsync(cachePath, ct);
                var bmp = await DecodeBitmapAsync(disk, ct);
                if (bmp is not null)
                {
                    MemoryCache[normalized] = bmp;
                    return bmp;
                }

                // A disk file that fails to decode is removed and the image is downloaded again
                // below.
                try { File.Delete(cachePath); } catch { /* ignore */ }
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, normalized);
            // Only absolute URLs get a referrer: hosts containing either word get the commons
            // address, and every other host gets the fixed search-site address.
            if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            {
                if (uri.Host.Contains("wikimedia", StringComparison.OrdinalIgnoreCase)
                    || uri.Host.Contains("wikipedia", StringComparison.OrdinalIgnoreCase))
                {
                    request.Headers.Referrer = new Uri("https://commons.wikimedia.org/");
                }
                else
                {
                    request.Headers.Referrer = new Uri("https://www.google.com/");
                }
            }

            // ResponseHeadersRead lets the status, type and length checks run before the body is
            // downloaded.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            // A missing content type becomes an empty string and passes this filter, which leaves
            // the byte check below to catch markup.
            var mime = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "";
            if (mime.Contains("svg") || mime.Contains("pdf") || mime.Contains("html"))
            {
                return null;
            }

            var length = response.Content.Headers.ContentLength ?? -1;
            if (length > MaxImageBytes)
            {
                return null;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            // Anything under 32 bytes is treated as too small to be an image.
            if (bytes.Length < 32 || bytes.Length > MaxImageBytes)
            {
                return null;
            }

            // Reject HTML error pages that may have image content types incorrectly.
            if (LooksLikeNonBitmap(bytes))
            {
                return null;
            }

            try
            {
                // Bytes are cached before decoding, so a file that fails to decode here is deleted
                // on its next disk hit.
                await File.WriteAllBytesAsync(cachePath, bytes, ct);
            }
            catch
            {
                /* cache best-effort */
            }

            var bitmap = await DecodeBitmapAsync(bytes, ct);
            if (bitmap is not null)
            {
                MemoryCache[normalized] = bitmap;
            }

            return bitmap;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes at most the first 256 bytes as UTF-8, trims leading whitespace and flags SVG, XML
    /// that contains SVG, or HTML; for example "  &lt;!doctype html&gt;" trims to a
    /// case-insensitive match and returns true.
    /// </summary>
    private static bool LooksLikeNonBitmap(byte[] bytes)
    {
        const int probe = 256;
        var length = Math.Min(bytes.Length, probe);
        var text = Encoding.UTF8.GetString(bytes, 0, length).TrimStart();
        if (text.StartsWith("<svg", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (text.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)
            && text.Contains("<svg", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return text.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase)
               || text.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<BitmapImage?> DecodeBitmapAsync(byte[] bytes, CancellationToken ct)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            // Rewinds the stream so SetSourceAsync reads the written data from the start.
            stream.Seek(0);

            var bitmap = new BitmapImage
            {
                DecodePixelWidth = MaxDecodeWidth,
            };
            // ConfigureAwait(true) resumes on the captured context, where the BitmapImage was
            // created.
            await bitmap.SetSourceAsync(stream).AsTask(ct).ConfigureAwait(true);
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The SHA-256 hex string is 64 lowercase characters, so each distinct URL string maps to one
    /// fixed "&lt;hash&gt;.img" file in the cache directory.
    /// </summary>
    private static string CachePath(string url)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
        return Path.Combine(DiskCacheDir, $"{hash}.img");
    }
}
