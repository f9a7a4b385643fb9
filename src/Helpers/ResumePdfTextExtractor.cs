/*
 * Pulls readable text out of a PDF file's raw bytes without a PDF library. Extract reads the file,
 * scans each stream…endstream section that looks like it holds text operators, and collects the
 * literal and hex strings it finds there. If the streams yield nothing, it scans the whole file
 * the same way. The result is then unescaped by Normalize and tidied into trimmed, non-empty,
 * single-spaced lines. Every failure path returns an empty string rather than throwing.
 */
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

public static class ResumePdfTextExtractor
{
    /// <summary>
    /// Matches a parenthesised literal string, stepping over backslash escapes so an escaped ")"
    /// does not end the match.
    /// </summary>
    private static readonly Regex LiteralRegex = new(@"\((?:\\.|[^\\\)])*\)", RegexOptions.Compiled);
    private static readonly Regex HexRegex = new(@"<([0-9A-Fa-f\s]+)>", RegexOptions.Compiled);

    public static string Extract(string pdfPath)
    {
        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
            return "";

        byte[] data;
        try
        {
            data = File.ReadAllBytes(pdfPath);
        }
        catch
        {
            return "";
        }

        // Files under 8 bytes are treated as unreadable.
        if (data.Length < 8)
            return "";

        // Whole-file scanning is only a fallback for when no stream produced text.
        var fromStreams = ExtractFromStreams(data);
        var raw = string.IsNullOrWhiteSpace(fromStreams)
            ? DecodeTextOperators(System.Text.Encoding.Latin1.GetString(data))
            : fromStreams;

        return TidyLines(Normalize(raw));
    }

    private static string ExtractFromStreams(byte[] data)
    {
        var sb = new System.Text.StringBuilder();
        // Latin1 maps each byte to exactly one char, so string indexes line up with byte offsets
        // and binary bytes pass through without decoding errors.
        var text = System.Text.Encoding.Latin1.GetString(data);
        var index = 0;

        while (true)
        {
            var start = text.IndexOf("stream", index, StringComparison.Ordinal);
            if (start < 0)
                break;

            // Skips the 6 characters of "stream" and then an optional CR and/or LF, so the content
            // starts after the keyword's line break.
            var contentStart = start + 6;
            if (contentStart < text.Length && text[contentStart] == '\r')
                contentStart++;
            if (contentStart < text.Length && text[contentStart] == '\n')
                contentStart++;

            var end = text.IndexOf("endstream", contentStart, StringComparison.Ordinal);
            // A stream with no closing "endstream" ends the scan; text from earlier streams is
            // kept.
            if (end < 0)
                break;

            var chunk = text[contentStart..end];
            // Only chunks containing "(" or a Tj/TJ operator are decoded; other streams are
            // skipped.
            if (chunk.Contains('(') || chunk.Contains("Tj", StringComparison.Ordinal) || chunk.Contains("TJ", StringComparison.Ordinal))
            {
                var decoded = DecodeTextOperators(chunk);
                if (decoded.Length > 0)
                {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(decoded);
                }
            }

            // Resumes after the 9 characters of "endstream".
            index = end + 9;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Collect literal and hex PDF strings found in the given content.
    /// </summary>
    private static string DecodeTextOperators(string content)
    {
        var sb = new System.Text.StringBuilder();

        // All literal strings are appended first and hex strings after, so the two kinds are not
        // interleaved in document order.
        foreach (Match m in LiteralRegex.Matches(content))
        {
            var value = m.Value;
            if (value.Length < 3)
                continue;

            var inner = value[1..^1];
            if (inner.Length == 0)
                continue;

            // Skip fragmented / binary garbage
            if (inner.Count(c => !char.IsControl(c) || c == '\n' || c == '\r' || c == '\t') < inner.Length * 0.6)
                continue;

            if (sb.Length > 0) sb.Append(' ');
            sb.Append(inner);
        }

        foreach (Match m in HexRegex.Matches(content))
        {
            var hex = Regex.Replace(m.Groups[1].Value, @"\s+", "");
            // Needs at least 2 bytes and an even digit count; "<4>" or "<abc>" are skipped.
            if (hex.Length < 4 || hex.Length % 2 != 0)
                continue;

            try
            {
                var bytes = new byte[hex.Length / 2];
                for (var i = 0; i < bytes.Length; i++)
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);

                var decoded = System.Text.Encoding.Latin1.GetString(bytes);
                // Decoded bytes are kept only if they contain at least one letter.
                if (decoded.Any(char.IsLetter))
                {
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(decoded);
                }
            }
            catch
            {
                // ignore malformed hex
            }
        }

        return sb.ToString();
    }

    private static string Normalize(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return "";

        // Turns the backslash escape sequences left inside literal strings back into the
        // characters they stand for.
        return raw
            .Replace("\\n", "\n", StringComparison.Ordinal)
            .Replace("\\r", "\r", StringComparison.Ordinal)
            .Replace("\\t", "\t", StringComparison.Ordinal)
            .Replace("\\(", "(", StringComparison.Ordinal)
            .Replace("\\)", ")", StringComparison.Ordinal)
            .Replace("\\\\", "\\", StringComparison.Ordinal);
    }

    private static string CollapseWhitespace(string input)
    {
        var sb = new System.Text.StringBuilder(input.Length);
        var lastWasSpace = false;
        // Any run of whitespace becomes a single space; for example "a \t\n b" becomes "a b".
        foreach (var c in input)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }
            }
            else
            {
                sb.Append(c);
                lastWasSpace = false;
            }
        }

        return sb.ToString();
    }

    private static string TidyLines(string pdfText)
    {
        if (string.IsNullOrWhiteSpace(pdfText))
            return "";

        // CRLF and lone CR are turned into LF before splitting, so every line break style splits
        // the same way; blank lines are dropped.
        var lines = pdfText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(l => CollapseWhitespace(l.Trim()))
            .Where(l => l.Length > 0);

        return string.Join("\n", lines);
    }
}
