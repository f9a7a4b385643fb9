/*
 * Splits a reply into pieces for speaking one after another and for avatar speech bubbles. Both
 * splitters normalize whitespace, ask ShouldChunk whether the text is long enough, break it into
 * sentences, then pack sentences into a buffer that a local flush function empties into the chunk
 * list. A very short trailing chunk is folded into the previous one, and when splitting gives
 * nothing usable the whole normalized text comes back as the only item.
 */
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>
/// Long replies: split for sequential TTS and lip-sync avatar bubbles.
/// </summary>
public static class TtsSpeakChunks
{
    public const int ShortMaxWords = 48;
    public const int ShortMaxLines = 4;
    public const int FirstChunkMaxWords = 36;
    /// <summary>First avatar bubble — one sentence.</summary>
    public const int AvatarFirstChunkSentences = 1;
    public const int AvatarChunkSentences = 2;
    public const int AvatarChunkMaxWords = 120;
    public const int AvatarMaxChunks = 32;
    public const int NextChunkMaxWords = 85;

    public static bool ShouldChunk(string plain)
    {
        var text = Normalize(plain);
        if (text.Length == 0) return false;
        var words = WordCount(text);
        if (words <= ShortMaxWords) return false;
        // Text of 48 words or fewer is never chunked. Normalize has already turned line breaks
        // into spaces, so LineCount sees one line and the cut-off is in effect more than 60 words.
        var lines = LineCount(text);
        if (lines <= ShortMaxLines && words <= 60) return false;
        return true;
    }

    /// <summary>Sequential TTS playback (narration / long answers).</summary>
    public static List<string> SplitForSequentialSpeak(string plain)
    {
        var text = Normalize(plain);
        if (text.Length == 0) return new List<string>();
        if (!ShouldChunk(text)) return [text];

        var sentences = SplitSentences(text);
        if (sentences.Count <= 1) return [text];

        var chunks = new List<string>();
        var first = FirstChunkMaxWords;
        var next = NextChunkMaxWords;
        var buffer = new List<string>();
        var bufferWords = 0;
        // The first chunk is packed against FirstChunkMaxWords and every later one against
        // NextChunkMaxWords; FlushBuffer clears this flag once the first chunk is emitted.
        var useFirstLimit = true;

        foreach (var sentence in sentences)
        {
            var sw = WordCount(sentence);
            var limit = useFirstLimit ? first : next;
            // A sentence only starts a new chunk when the buffer already holds something, so one
            // sentence longer than the limit still becomes a chunk of its own.
            if (buffer.Count > 0 && bufferWords + sw > limit)
                FlushBuffer();
            buffer.Add(sentence);
            bufferWords += sw;
            // The first chunk closes as soon as it reaches 18 words. With sentences of 10, 12, 30,
            // 40 and 20 words: 10+12=22 closes chunk one; 30+40=70 fits under 85, adding 20 would
            // make 90, so chunk two is 70 words and chunk three is 20.
            if (useFirstLimit && bufferWords >= Math.Min(first, 18) && buffer.Count >= 1)
                FlushBuffer();
        }

        FlushBuffer();
        if (chunks.Count == 0) return [text];
        // A final chunk under 8 words is appended to the one before it rather than spoken alone.
        if (chunks.Count >= 2)
        {
            var last = chunks[^1];
            if (WordCount(last) < 8)
            {
                chunks[^2] = (chunks[^2] + " " + chunks[^1]).Trim();
                chunks.RemoveAt(chunks.Count - 1);
            }
        }

        return chunks;

        void FlushBuffer()
        {
            if (buffer.Count == 0) return;
            chunks.Add(string.Join(" ", buffer).Trim());
            buffer.Clear();
            bufferWords = 0;
            useFirstLimit = false;
        }
    }

    /// <summary>Avatar lip-sync bubbles.</summary>
    public static List<string> SplitForAvatarSpeak(string plain)
    {
        var text = Normalize(plain);
        if (text.Length == 0) return new List<string>();
        if (!ShouldChunk(text)) return [text];

        var sentences = SplitSentences(text);
        if (sentences.Count <= 1) return [text];

        var chunks = new List<string>();
        var buffer = new List<string>();
        var bufferWords = 0;
        var useFirstSize = true;

        foreach (var sentence in sentences)
        {
            // The first bubble holds one sentence and later bubbles two; a bubble also closes
            // early when the next sentence would push it past 120 words.
            var sentencesPerChunk = useFirstSize ? AvatarFirstChunkSentences : AvatarChunkSentences;
            var sw = WordCount(sentence);
            var wouldExceed = buffer.Count > 0 && bufferWords + sw > AvatarChunkMaxWords;
            if (buffer.Count >= sentencesPerChunk || wouldExceed)
                FlushAvatarBuffer();
            buffer.Add(sentence);
            bufferWords += sw;
            if (buffer.Count >= sentencesPerChunk)
                FlushAvatarBuffer();
        }

        FlushAvatarBuffer();
        if (chunks.Count == 0) return [text];
        if (chunks.Count >= 2)
        {
            var last = chunks[^1];
            if (WordCount(last) < 8)
            {
                chunks[^2] = (chunks[^2] + " " + chunks[^1]).Trim();
                chunks.RemoveAt(chunks.Count - 1);
            }
        }

        // Joins everything from the 32nd chunk onward into one bubble: 40 chunks become 31 kept
        // plus one holding chunks 32 to 40.
        if (chunks.Count > AvatarMaxChunks)
        {
            var overflow = chunks.Skip(AvatarMaxChunks - 1);
            var merged = chunks.Take(AvatarMaxChunks - 1).ToList();
            merged.Add(string.Join(" ", overflow).Trim());
            chunks = merged;
        }

        if (chunks.Count > 1) return chunks;
        return [text];

        void FlushAvatarBuffer()
        {
            if (buffer.Count == 0) return;
            chunks.Add(string.Join(" ", buffer).Trim());
            buffer.Clear();
            bufferWords = 0;
            useFirstSize = false;
        }
    }

    static string Normalize(string plain)
    {
        if (string.IsNullOrWhiteSpace(plain)) return "";
        return Regex.Replace(plain.Trim(), @"\s+", " ").Trim();
    }

    static int WordCount(string text) =>
        text.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries).Length;

    static int LineCount(string text) =>
        text.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries).Count(l => !string.IsNullOrWhiteSpace(l));

    static List<string> SplitSentences(string text)
    {
        var parts = SentenceSplitRegex.Split(text)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
        return parts.Count > 0 ? parts : [text];
    }

    /// <summary>
    /// Lookbehind keeps the ending punctuation (including the danda and ellipsis) on the sentence
    /// before the split.
    /// </summary>
    static readonly Regex SentenceSplitRegex = new(
        @"(?<=[\.!\?।\|…])\s+|(?<=\n)\s*",
        RegexOptions.Compiled);
}
