using System.Text;

namespace BellaLio.App.Helpers;

/// <summary>
/// Splits speech text into runs of one script so a single voice is only handed what it can read.
/// </summary>
public static class SpeechScriptSegments
{
    /// <summary>
    /// Keeps the runs written in scripts the voice of <paramref name="languageTag"/> can read
    /// (Latin and the language's own script) and drops runs in other scripts, which one voice would
    /// skip or spell out. Example: for "en-US", "Hello नमस्ते world" becomes "Hello world". When
    /// nothing readable is left the text is returned unchanged.
    /// </summary>
    public static string PreparePlainForSingleVoice(string plain, string languageTag)
    {
        if (string.IsNullOrWhiteSpace(plain))
            return plain ?? "";

        var readable = SpeechTextLanguage.ScriptsReadableBy(languageTag);
        var sb = new StringBuilder(plain.Length);
        var dropped = false;
        var i = 0;
        while (i < plain.Length)
        {
            var script = SpeechTextLanguage.ScriptOf(plain[i]);
            // A run is the letters of one script plus the marks and neutral characters that follow
            // them inside the same word.
            var start = i;
            i++;
            while (i < plain.Length && !char.IsWhiteSpace(plain[i]))
            {
                var next = SpeechTextLanguage.ScriptOf(plain[i]);
                if (next != null && next != script)
                    break;
                i++;
            }

            if (script == null || readable.Contains(script))
            {
                // Two readable runs of different scripts touching each other get a space between
                // them, so the voice does not run the words together.
                if (sb.Length > 0 && !char.IsWhiteSpace(sb[^1]) && script != null
                    && SpeechTextLanguage.ScriptOf(sb[^1]) is { } prev && prev != script)
                    sb.Append(' ');
                sb.Append(plain, start, i - start);
            }
            else
            {
                dropped = true;
                sb.Append(' ');
            }
        }

        if (!dropped)
            return sb.ToString();

        var result = SpeechTechTokens.CollapseWs(sb.ToString()).Trim();
        return result.Any(c => SpeechTextLanguage.ScriptOf(c) != null) ? result : plain;
    }
}
