/*
 * Picks image search queries for an AI Talk lesson reply and fetches images for them, stopping at
 * the first query whose results include displayable URLs. The raw reply may carry a JSON block
 * between marker lines. Its need_image flag can turn images off entirely, and its output_title or
 * image_query seeds the last-resort query. Candidates come from the server query, text recovered
 * from reply debris, the lesson point joined with the subject, and keywords from the lesson text.
 * Each candidate is filtered for junk and filler and deduplicated ignoring case. Derived queries
 * usually end in " diagram".
 */
using System.Text.RegularExpressions;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>Shared image fallback logic for AI Talk lessons.</summary>
public static class StudyTalkImageHelpers
{
    /// <summary>
    /// Prefix match with no end anchor, so "Unit 3: Plants" matches too. A lesson point that starts
    /// this way is never used as a query.
    /// </summary>
    private static readonly Regex YearOrCodeOnlyRx = new(
        @"^(chapter|unit|lesson|module|part)\s*[#.:)\-]*\s*\d+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Each candidate costs one image API call and is tried in order. At most 6 displayable URLs
    /// are kept, with landscape images first. An empty list means no candidates existed (for
    /// example need_image was false) or none of them returned a usable image.
    /// </summary>
    public static async Task<List<string>> ResolveFallbackImagesAsync(
        string apiBaseUrl,
        string raw,
        string displayText,
        ImageDecision? imageDecision,
        string lessonPoint,
        string subject,
        CancellationToken ct = default)
    {
        var serverQuery = imageDecision?.ImageQuery?.Trim();
        foreach (var q in StudyTalkImageQueryCandidates(raw, displayText, serverQuery, lessonPoint, subject))
        {
            var urls = await ImageApiService.FetchImageUrlsAsync(apiBaseUrl, q, ct);
            var picked = ChatMessageImages.FilterDisplayableCandidates(urls, 6, prioritizeLandscape: true).ToList();
            if (picked.Count > 0)
                return picked;
        }

        return new List<string>();
    }

    /// <summary>
    /// Ordered, deduped image search queries: server query → debris-recovered query →
    /// lessonPoint (cleaned) → landscape fallback.
    /// </summary>
    public static IReadOnlyList<string> StudyTalkImageQueryCandidates(
        string raw,
        string displayText,
        string? serverQuery,
        string lessonPoint,
        string subject = "")
    {
        // Only an explicit false blocks images. A missing or unparseable flag gives null and falls
        // through to building candidates.
        if (ParseTalkImageMeta(raw) is { NeedImage: false })
            return Array.Empty<string>();

        var candidates = new List<string>();

        // Earlier calls keep their position, so sources added first win when the same text
        // (ignoring case) comes up again later.
        void Add(string? q)
        {
            var t = q?.Trim() ?? "";
            if (t.Length == 0 || IsJunkImageSearchQuery(t) || IsWeakImageSearchQuery(t))
                return;
            if (!candidates.Contains(t, StringComparer.OrdinalIgnoreCase))
                candidates.Add(t);
        }

        Add(serverQuery);
        Add(TalkWithAiResponses.RecoverImageQueryFromDebris(raw));

        var lp = lessonPoint.Trim();
        if (lp.Length >= 3 && !YearOrCodeOnlyRx.IsMatch(lp))
        {
            // Words are lowercased, reduced to a-z0-9, and kept only if at least 3 characters
            // long. Non-Latin words drop out entirely, which empties the list and lets the lesson
            // point through.
            var lpWords = lp.ToLowerInvariant()
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => Regex.Replace(w, @"[^a-z0-9]", ""))
                .Where(w => w.Length >= 3)
                .ToList();
            var displayLower = displayText.ToLowerInvariant();
            // The check is a substring test, so "cell" counts when the display text says "cells".
            // If no lesson word appears in the reply, the lesson point is treated as off-topic and
            // skipped.
            if (lpWords.Count == 0 || lpWords.Any(w => displayLower.Contains(w, StringComparison.Ordinal)))
            {
                // Subject "Biology" with lesson point "Cell structure" gives "Biology Cell
                // structure diagram". Lesson point "Biology basics" already contains the subject,
                // so it gives "Biology basics diagram".
                var q = subject.Trim();
                if (q.Length > 0 && !lp.Contains(q, StringComparison.OrdinalIgnoreCase))
                    q = q + " " + lp;
                else
                    q = lp;
                q = q.Trim();
                Add(q.Contains("diagram", StringComparison.OrdinalIgnoreCase) ? q : q + " diagram");
            }
        }

        // Added last, so it is tried only after every other candidate fails. It is still
        // deduplicated and filtered like the rest.
        Add(LandscapeImageQueryFallback(raw, displayText));

        return candidates;
    }

    /// <summary>Single best query (first candidate); prefer <see cref="ResolveFallbackImagesAsync"/> which retries.</summary>
    public static string LandscapeImageQueryFallback(string raw, string? assistantDisplayText = null)
    {
        // The metadata title wins unless it is junk or template text. Otherwise the first of four
        // text renderings that yields keywords is used, and "" is returned when none does.
        var meta = ParseTalkImageMeta(raw);
        var ownQuery = meta?.OutputTitle?.Trim();
        if (!string.IsNullOrWhiteSpace(ownQuery) && !IsJunkImageSearchQuery(ownQuery))
        {
            // En and em dashes become spaces, so the dashed placeholder is compared as "english 5
            // 9 word diagram title". The regex catches titles that start with a hyphenated range
            // such as "5-9 word".
            var qLower = ownQuery.ToLowerInvariant().Replace('–', ' ').Replace('—', ' ');
            var isTemplatePlaceholder = qLower is "english 5 9 word diagram title"
                or "english topic title"
                or "diagram title"
                or "output title"
                || Regex.IsMatch(qLower, @"^\d+\s*[-–]\s*\d+\s+word");
            if (!isTemplatePlaceholder)
            {
                // Titles already mentioning diagram, photo or map are kept as is. Any other title
                // gets " diagram" appended, so the length check below almost always passes.
                var q = ownQuery.Contains("diagram", StringComparison.OrdinalIgnoreCase) ||
                        ownQuery.Contains("photo", StringComparison.OrdinalIgnoreCase) ||
                        ownQuery.Contains("map", StringComparison.OrdinalIgnoreCase)
                    ? ownQuery
                    : ownQuery + " diagram";
                if (q.Length >= 3)
                    return q;
            }
        }

        // The caller's display text is tried first, then three renderings of the raw reply. Blank
        // sources are skipped.
        foreach (var source in new[]
        {
            assistantDisplayText?.Trim(),
            TalkWithAiResponses.StudyLessonDisplayMarkdown(raw).Trim(),
            TalkWithAiResponses.PlainChatBotDisplayText(raw).Trim(),
            TalkWithAiResponses.SsmlFreeDisplayText(raw).Trim()
        })
        {
            if (string.IsNullOrWhiteSpace(source))
                continue;
            var q = SearchQueryFromLessonDisplayText(source);
            if (q.Length > 0)
                return q;
        }

        return "";
    }

    /// <summary>True when the query is empty or echoes prompt/template text instead of a topic.</summary>
    public static bool IsJunkImageSearchQuery(string? query)
    {
        var q = query?.Trim().ToLowerInvariant() ?? "";
        if (q.Length == 0)
            return true;
        // This is a substring match on the lowercased query, so any query containing one of these
        // phrases is junk, for example "diagram title of cells".
        if (new[]
            {
                "ready to assist",
                "provide the reply",
                "provide your reply",
                "how can i help",
                "image meta",
                "spoken output",
                "output title",
                "assistant output",
                "fill output title",
                "english topic title",
                "diagram title",
            }.Any(q.Contains))
            return true;
        // Adds the other verb and noun pairings such as "give the response", matched on word
        // boundaries.
        return Regex.IsMatch(q, @"\b(provide|give)\s+the\s+(reply|response)\b");
    }

    /// <summary>True when the query is made up mostly of filler or prompt-echo words.</summary>
    public static bool IsWeakImageSearchQuery(string? query)
    {
        var q = query?.Trim().ToLowerInvariant() ?? "";
        if (q.Length == 0)
            return true;

        var weak = new HashSet<string>(StringComparer.Ordinal)
        {
            "give", "name", "value", "writing", "using", "with", "your", "this", "that",
            "ready", "assist", "provide", "reply", "output", "title"
        };

        // Tokens are cut down the same way as lesson-point words: a-z0-9 only, at least 3
        // characters.
        var tokens = q.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => Regex.Replace(w, @"[^a-z0-9]", ""))
            .Where(w => w.Length >= 3)
            .ToList();

        // A query made only of short or non-Latin words has no tokens and counts as weak.
        if (tokens.Count == 0)
            return true;

        var weakCount = tokens.Count(weak.Contains);
        // "water cycle with rain" has 4 tokens with one weak word and no "diagram", so it is weak.
        // "water cycle with rain diagram" has 5 tokens and contains "diagram", so it is kept.
        return weakCount >= 2 || (tokens.Count <= 5 && weakCount >= 1 && !q.Contains("diagram"));
    }

    private static string SearchQueryFromLessonDisplayText(string text)
    {
        // The first markdown heading of at least 3 characters is used on its own as the query.
        var heading = Regex.Match(text, @"(?m)^#+\s*(.+)$");
        if (heading.Success)
        {
            var h = heading.Groups[1].Value.Trim();
            if (h.Length >= 3)
                return h.Contains("diagram", StringComparison.OrdinalIgnoreCase) ? h : h + " diagram";
        }

        // Strips bold, inline code and heading markers, then flattens newlines and runs of
        // whitespace into single spaces.
        var s = Regex.Replace(text, @"\*\*([^*]+)\*\*", "$1");
        s = Regex.Replace(s, @"`+([^`]+)`+", "$1");
        s = Regex.Replace(s, @"(?m)^#+\s+", "");
        s = s.Replace('\n', ' ');
        s = Regex.Replace(s, @"\s+", " ").Trim();
        if (s.Length == 0)
            return "";

        var stop = new HashSet<string>(StringComparer.Ordinal)
        {
            "the", "and", "for", "with", "this", "that", "from", "your", "you", "are", "was", "were",
            "studymaster", "learnlang", "bellalio", "lesson", "chapter", "explain", "overview"
        };

        // Keeps the first 6 qualifying words in order, without removing repeats. "The water cycle
        // moves water from oceans" gives "water cycle moves water oceans diagram".
        var keywords = s.ToLowerInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => Regex.Replace(w, @"[^a-z0-9]", ""))
            .Where(w => w.Length >= 3 && !stop.Contains(w))
            .Take(6)
            .ToList();

        if (keywords.Count == 0)
            return "";

        var q = string.Join(' ', keywords);
        return q.Contains("diagram", StringComparison.OrdinalIgnoreCase) ? q : q + " diagram";
    }

    private static TalkImageMeta? ParseTalkImageMeta(string raw)
    {
        // Finds the first start marker, then the end marker after it, both ignoring case. The JSON
        // between them is trimmed and parsed.
        const string om = "---BELLALIO_IMAGE_META---";
        const string em = "---END_BELLALIO_IMAGE_META---";
        var oi = raw.IndexOf(om, StringComparison.OrdinalIgnoreCase);
        if (oi >= 0)
        {
            var ei = raw.IndexOf(em, oi, StringComparison.OrdinalIgnoreCase);
            if (ei >= 0)
            {
                var inner = raw[(oi + om.Length)..ei].Trim();
                if (inner.Length > 0)
                {
                    try
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(inner);
                        var root = doc.RootElement;
                        bool? need = null;
                        if (root.TryGetProperty("need_image", out var n))
                        {
                            // need_image accepts a JSON boolean, or a string "true", "1" or "yes"
                            // (case-insensitive). Any other string gives false, and other JSON
                            // kinds give null.
                            need = n.ValueKind switch
                            {
                                System.Text.Json.JsonValueKind.True => true,
                                System.Text.Json.JsonValueKind.False => false,
                                System.Text.Json.JsonValueKind.String =>
                                    n.GetString()?.Trim().ToLowerInvariant() is "true" or "1" or "yes",
                                _ => null
                            };
                        }

                        // GetString throws for a non-string, non-null value. That exception is
                        // caught below and leads to recovery.
                        string? title = root.TryGetProperty("output_title", out var t)
                            ? t.GetString()?.Trim()
                            : null;
                        if (string.IsNullOrWhiteSpace(title) &&
                            root.TryGetProperty("image_query", out var q))
                            title = q.GetString()?.Trim();

                        return new TalkImageMeta(need, title);
                    }
                    catch
                    {
                        // fall through to recovery
                    }
                }
            }
        }

        // Reached when markers are missing, the block is empty, or parsing fails. A recovered
        // query is taken to mean an image is wanted.
        var recovered = TalkWithAiResponses.RecoverImageQueryFromDebris(raw);
        return recovered is not null ? new TalkImageMeta(true, recovered) : null;
    }

    /// <summary>
    /// NeedImage is null when the flag is absent or of an unhandled kind. OutputTitle holds
    /// output_title, or image_query when the title is blank.
    /// </summary>
    private sealed record TalkImageMeta(bool? NeedImage, string? OutputTitle);
}
