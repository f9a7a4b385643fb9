using System.Text.RegularExpressions;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>Show web images returned by the cloud in AI replies (Image search / Google CSE).</summary>
public static class ChatMessageImages
{
    /// <summary>
    /// When false, both public filters return an empty list whatever URLs they are given.
    /// </summary>
    public const bool ReferenceImagesEnabled = true;

    public static string NormalizeUrl(string raw)
    {
        string url = raw.Trim();
        if (url.StartsWith("//", StringComparison.Ordinal))
            url = "https:" + url;
        return url;
    }

    private static readonly Regex ImageExtRegex = new(
        @"\.(jpe?g|png|webp|gif|bmp|avif)(\?.*)?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// An "image-bytes.php" URL is still accepted by FilterCore even though it ends in php.
    /// </summary>
    private static readonly Regex NonImagePageRegex = new(
        @"\.(html?|php|asp|aspx|svg|pdf|djvu)(\?.*)?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly string[] HardBlockUrlPatterns =
    {
        "favicon.ico", "pixel.gif", "1x1.gif", "1x1.png",
    };

    /// <summary>Google image-search HTML thumbnails — often wrong or off-topic; omitted from AI promo rows.</summary>
    public static bool IsGoogleCseThumbnail(string url)
    {
        var u = url.ToLowerInvariant();
        return u.Contains("encrypted-tbn", StringComparison.Ordinal)
            || u.Contains("gstatic.com/images?q=tbn", StringComparison.Ordinal)
            || u.Contains("gstatic.com/images?q=", StringComparison.Ordinal);
    }

    /// <summary>Known stock / watermark hosts — usually bad answers for “show picture of X”.</summary>
    public static bool IsStockOrJunkImage(string url)
    {
        var u = url.ToLowerInvariant();
        string[] bad =
        {
            "shutterstock", "istockphoto", "gettyimages", "alamy.com", "dreamstime",
            "stock-photo", "stock photo", "student-learning", "children-studying",
            "classroom-stock", "happy-student", "kids-in-class",
            "placeholder.com", "placehold.it", "via.placeholder",
        };
        return bad.Any(p => u.Contains(p));
    }

    /// <summary>True for tracking pixels, favicons and similar URLs that are never shown.</summary>
    public static bool IsHardBlocked(string url)
    {
        var u = url.ToLowerInvariant();
        return HardBlockUrlPatterns.Any(u.Contains);
    }

    /// <summary>
    /// Up to three displayable URLs. <paramref name="allowRelativeApiPath"/> resolves paths the
    /// API returns relative to itself against the API base URL; <paramref name="requireSpecificTopic"/>
    /// drops image-search thumbnails, which are often off-topic.
    /// </summary>
    public static IReadOnlyList<string> FilterDisplayable(
        IEnumerable<string> urls,
        bool enabled = ReferenceImagesEnabled,
        bool allowRelativeApiPath = false,
        bool requireSpecificTopic = false) =>
        enabled ? FilterCore(urls, maxItems: 3, allowRelativeApiPath, requireSpecificTopic, false) : Array.Empty<string>();

    /// <summary>Response promo strip — top ranked raster URLs, up to <paramref name="max"/>.</summary>
    public static IReadOnlyList<string> FilterDisplayableCandidates(
        IEnumerable<string> urls,
        int max = 6,
        bool enabled = ReferenceImagesEnabled,
        bool allowRelativeApiPath = false,
        bool prioritizeLandscape = false) =>
        enabled ? FilterCore(urls, maxItems: max, allowRelativeApiPath, false, prioritizeLandscape) : Array.Empty<string>();

    private static List<string> FilterCore(
        IEnumerable<string> urls,
        int maxItems,
        bool allowRelativeApiPath,
        bool requireSpecificTopic,
        bool prioritizeLandscape)
    {
        var list = urls.Select(NormalizeUrl)
            .Where(u => u.Length > 0)
            .Select(u => allowRelativeApiPath ? ResolveRelativeApiPath(u) : u)
            .ToList();
        if (list.Count == 0)
            return new List<string>();

        // Empty strings are already dropped, so every step below sees a trimmed, non-empty URL.
        // Duplicates are found case-insensitively and the first one seen is kept.
        return list
            .Where(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        && (u.ToLowerInvariant().Contains("image-bytes.php", StringComparison.Ordinal)
                            || !NonImagePageRegex.IsMatch(u.ToLowerInvariant())))
            .Where(u => !IsHardBlocked(u))
            .Where(u => !IsStockOrJunkImage(u))
            .Where(u => !requireSpecificTopic || !IsGoogleCseThumbnail(u))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(u => Score(u) + (prioritizeLandscape ? LandscapeScore(u) : 0))
            .Take(Math.Max(1, maxItems))
            .ToList();
    }

    /// <summary>"/image-bytes.php?…" or "image-bytes.php?…" becomes an absolute URL on the API host.</summary>
    private static string ResolveRelativeApiPath(string url)
    {
        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase) || url.Contains("://", StringComparison.Ordinal))
            return url;
        return AppServices.Config.ApiBaseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
    }

    private static readonly Regex SizeInUrlRegex = new(
        @"(?:[?&](?:w|width)=(?<w>\d{2,5}).*?[?&](?:h|height)=(?<h>\d{2,5}))|(?:\b(?<w>\d{3,5})x(?<h>\d{3,5})\b)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Favours URLs whose size hints (w/h parameters or "1280x720") are wider than tall.</summary>
    private static int LandscapeScore(string url)
    {
        var m = SizeInUrlRegex.Match(url);
        if (!m.Success
            || !int.TryParse(m.Groups["w"].Value, out var w)
            || !int.TryParse(m.Groups["h"].Value, out var h))
            return 0;
        return w > h ? 30 : w < h ? -30 : 0;
    }

    /// <summary>Higher = more likely a real photo/diagram (known host + file extension).</summary>
    private static int Score(string u)
    {
        // Hard-blocked and stock URLs are removed before scoring, so these penalties only matter
        // if Score is called on unfiltered input.
        if (IsHardBlocked(u))
            return -100;

        var lower = u.ToLowerInvariant();
        var s = 15;
        if (ImageExtRegex.IsMatch(lower))
            s += 40;
        if (lower.Contains(".svg", StringComparison.Ordinal))
            s -= 80;
        if (lower.Contains(".pdf", StringComparison.Ordinal))
            s -= 80;
        if (lower.Contains("/image/", StringComparison.Ordinal) ||
            lower.Contains("/images/", StringComparison.Ordinal) ||
            lower.Contains("/img/", StringComparison.Ordinal))
            s += 20;
        // Only one of the two Wikimedia bonuses applies, so the upload host is never counted
        // twice.
        if (lower.Contains("upload.wikimedia.org", StringComparison.Ordinal))
            s += 40;
        else if (lower.Contains("wikimedia", StringComparison.Ordinal))
            s += 25;
        if (lower.Contains("googleusercontent.com", StringComparison.Ordinal))
            s += 20;
        if (IsStockOrJunkImage(u))
            s -= 20;
        return s;
    }
}
