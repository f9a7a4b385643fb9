/*
 * Turns an optional image path and an optional document path into a JSON array of base64 data
 * URLs, with the image first. Files whose name ends in .pdf are base64-encoded byte for byte.
 * Everything else goes through the Windows imaging pipeline, which decodes it, shrinks the longest
 * edge to at most 1536 pixels and re-encodes it as JPEG. A missing file, an oversize result or any
 * exception turns that item into null, and it is silently left out of the array.
 */
using System.Text.Json;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>
/// TalkWithAI / Chat: compact image data URLs + JSON list (primary image first) for the chat API.
/// </summary>
public static class ChatApiMediaAttachments
{
    /// <summary>
    /// Longest edge allowed after decoding. Larger images are scaled proportionally so their
    /// longest side lands on this value.
    /// </summary>
    private const int MaxImageEdgePixels = 1536;
    /// <summary>
    /// Cap on the whole data URL, prefix included, checked for both JPEG and PDF results. A longer
    /// URL is dropped, not truncated.
    /// </summary>
    private const int MaxBase64CharsPerImage = 3_800_000;
    /// <summary>
    /// Checked before encoding. Base64 grows data by 4/3, so the URL cap is the tighter limit:
    /// 3,800,000 minus the 28-character PDF prefix leaves room for about 2,849,979 bytes.
    /// </summary>
    private const int MaxFileBytesForPdfBase64 = 4_000_000;

    /// <summary>Primary image and/or document (PDF or image) as a JSON array of data URLs.</summary>
    public static async Task<string?> EncodeForApiAsync(string? imagePath, string? filePath, CancellationToken ct = default)
    {
        var paths = new List<string>();
        if (!string.IsNullOrWhiteSpace(imagePath)) {
            var encoded = await EncodeImageFileToDataUrlAsync(imagePath.Trim(), ct);
            if (encoded != null) {
                paths.Add(encoded);
            }
        }

        if (!string.IsNullOrWhiteSpace(filePath)) {
            var trimmed = filePath.Trim();
            // The check is case-insensitive and uses only the file name. The content is never
            // inspected, so any file named .pdf is sent as application/pdf.
            var isPdf = Path.GetFileName(trimmed).ToLowerInvariant().EndsWith(".pdf", StringComparison.Ordinal);
            string? encoded = isPdf
                ? EncodePdfToDataUrl(trimmed)
                : await EncodeImageFileToDataUrlAsync(trimmed, ct);
            if (encoded != null) {
                paths.Add(encoded);
            }
        }

        // Returns null rather than "[]" when neither attachment produced a URL.
        return paths.Count == 0 ? null : JsonSerializer.Serialize(paths);
    }

    private static string? EncodePdfToDataUrl(string path)
    {
        try {
            if (!File.Exists(path)) {
                return null;
            }

            // The whole file is read into memory before its length is compared with the limit.
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length > MaxFileBytesForPdfBase64) {
                return null;
            }

            var b64 = Convert.ToBase64String(bytes);
            var url = "data:application/pdf;base64," + b64;
            return url.Length <= MaxBase64CharsPerImage ? url : null;
        }
        catch {
            return null;
        }
    }

    private static async Task<string?> EncodeImageFileToDataUrlAsync(string path, CancellationToken ct)
    {
        try {
            if (!File.Exists(path)) {
                return null;
            }

            var storageFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            var stream = await storageFile.OpenReadAsync();
            try {
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                // A zero-size image is skipped instead of being encoded.
                if (decoder.PixelWidth == 0 || decoder.PixelHeight == 0) {
                    return null;
                }

                var maxDim = Math.Max(decoder.PixelWidth, decoder.PixelHeight);
                Windows.Graphics.Imaging.BitmapTransform? transform = null;
                if (maxDim > MaxImageEdgePixels) {
                    // Example: a 4000x3000 image gives scale 0.384 and becomes 1536x1152.
                    // Math.Max(1, …) stops a thin side from reaching 0; a 3000x1 strip becomes
                    // 1536x1.
                    var scale = MaxImageEdgePixels / (double)maxDim;
                    transform = new Windows.Graphics.Imaging.BitmapTransform {
                        ScaledWidth = (uint)Math.Max(1, decoder.PixelWidth * scale),
                        ScaledHeight = (uint)Math.Max(1, decoder.PixelHeight * scale),
                        InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Linear
                    };
                }

                // A null transform decodes at full size. EXIF orientation is applied here, so the
                // pixels written to the JPEG are already rotated.
                var bitmap = await decoder.GetSoftwareBitmapAsync(
                    Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
                    transform,
                    Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
                    Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);

                try {
                    using var outStream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                    var encoder = await Windows.Graphics.Imaging.BitmapEncoder
                        .CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, outStream);
                    encoder.SetSoftwareBitmap(bitmap);
                    encoder.IsThumbnailGenerated = false;
                    await encoder.FlushAsync();

                    // The encoder leaves the stream positioned at its end, so it is rewound before
                    // the reader loads the bytes.
                    outStream.Seek(0);
                    var bytes = new byte[outStream.Size];
                    using var reader = new Windows.Storage.Streams.DataReader(outStream);
                    await reader.LoadAsync((uint)outStream.Size);
                    reader.ReadBytes(bytes);
                    if (bytes.Length == 0) {
                        return null;
                    }

                    var b64 = Convert.ToBase64String(bytes);
                    var url = "data:image/jpeg;base64," + b64;
                    return url.Length <= MaxBase64CharsPerImage ? url : null;
                }
                finally {
                    bitmap.Dispose();
                }
            }
            finally {
                stream.Dispose();
            }
        }
        catch {
            // Any exception, such as an unsupported format or a file that can't be opened, becomes
            // null, so one bad attachment only drops that item.
            return null;
        }
    }
}
