/*
 * Rewrites a few developer terms (ASP.NET, .NET with an optional edition or version number, C#,
 * F#, Node.js) so text-to-speech reads them aloud. ToPlain swaps them for spoken words,
 * ToSsmlInner wraps them in SSML sub elements, and WrapEdgeSsml builds the full speak document.
 * The word-boundary lookarounds in each generated regex keep partial words such as "VB.NET" from
 * matching.
 */
using System;
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>
/// Maps dev terms (e.g. ".NET") to TTS-friendly text and optional SSML &lt;sub&gt;.
/// </summary>
public static partial class SpeechTechTokens
{
    /// <summary>
    /// Returns true when any of the five patterns occurs; empty or null input returns false without
    /// running a regex.
    /// </summary>
    public static bool NeedsSsml(string plain)
    {
        return !string.IsNullOrEmpty(plain)
               && (AspDotNetToken().IsMatch(plain) || DotNetVersionLine().IsMatch(plain)
                   || CSharpToken().IsMatch(plain) || FSharpToken().IsMatch(plain)
                   || NodeJsToken().IsMatch(plain));
    }

    /// <summary>Plain-text speakable form (no SSML tags).</summary>
    public static string ToPlain(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var s = text;
        s = AspDotNetToken().Replace(s, "ASP dot NET");
        // A whole match such as ".NET 8" becomes "dot NET 8", with the text after the first four
        // characters kept as typed.
        s = DotNetVersionLine().Replace(s, DotNetPlain);
        s = CSharpToken().Replace(s, "C sharp");
        s = FSharpToken().Replace(s, "F sharp");
        s = NodeJsToken().Replace(s, "Node dot js");

        return s;
    }

    /// <summary>SSML inner content for Edge TTS (no speak wrapper).</summary>
    public static string ToSsmlInner(string text, string? languageTag = null)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var s = text;
        // Each sub keeps the original token as the element text and puts the spoken form in the
        // alias, escaping both as XML.
        s = AspDotNetToken().Replace(s, static m => Sub("ASP dot net", m.Value));
        s = DotNetVersionLine().Replace(s, static m => Sub(DotNetAlias(m.Value), m.Value));
        s = CSharpToken().Replace(s, static _ => Sub("C sharp", "C#"));
        s = FSharpToken().Replace(s, static _ => Sub("F sharp", "F#"));
        s = NodeJsToken().Replace(s, static m => Sub("Node dot js", m.Value));

        return s;
    }

    public static string WrapEdgeSsml(string plain, string languageTag, string prosodyRate)
    {
        // A blank tag falls back to en-US and other tags are trimmed. The same value goes into
        // xml:lang and into the inner-content preparation.
        var lang = string.IsNullOrWhiteSpace(languageTag) ? "en-US" : languageTag.Trim();
        var inner = TalkWithAiResponses.PrepareSsmlInnerFromPlain(plain, lang);
        return
            $"<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\"{lang}\">\r\n" +
            $"<prosody rate=\"{prosodyRate}\">{inner}</prosody>\r\n</speak>";
    }

    /// <summary>
    /// Null becomes empty. After trimming, carriage returns turn into spaces and every whitespace
    /// run collapses to one space, so "a\r\n  b" becomes "a b".
    /// </summary>
    public static string CollapseWs(string plain)
    {
        return Regex.Replace((plain ?? "").Trim().Replace('\r', ' '), @"\s+", " ");
    }

    /// <summary>
    /// Inserts a space after ., ! or ? when a letter or digit follows directly, so "done.Next"
    /// becomes "done. Next".
    /// </summary>
    public static string AddSentenceSpacing(string text)
    {
        return Regex.Replace(text, @"([.!?])([A-Za-z0-9])", "$1 $2");
    }

    private static string DotNetPlain(Match match)
    {
        var value = match.Value;
        var suffix = value.Length <= 4 ? "" : value[4..];
        return "dot NET" + suffix;
    }

    /// <summary>
    /// The edition or version is trimmed and lowercased for the alias, so ".NET Core" gives "dot
    /// net core" and a bare ".NET" gives "dot net".
    /// </summary>
    private static string DotNetAlias(string matched)
    {
        if (matched.Length <= 4)
        {
            return "dot net";
        }

        var suffix = matched[4..].Trim();
        return string.IsNullOrEmpty(suffix) ? "dot net" : "dot net " + suffix.ToLowerInvariant();
    }

    private static string Sub(string alias, string spoken)
    {
        return $"<sub alias=\"{XmlEscape(alias)}\">{XmlEscape(spoken)}</sub>";
    }

    private static string XmlEscape(string s)
    {
        // SecurityElement.Escape replaces <, >, &, quote and apostrophe with entities; the
        // null-coalesce only matters when it returns null.
        return System.Security.SecurityElement.Escape(s) ?? s;
    }

    [GeneratedRegex(@"(?<!\w)ASP\.NET(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AspDotNetToken();

    /// <summary>
    /// The optional group needs whitespace followed by Core, Framework, Standard or a whole number,
    /// so ".NET 8" matches as one token while ".NET 8.0" stops before ".0".
    /// </summary>
    [GeneratedRegex(@"(?<!\w)\.NET(?:\s+(?:Core|Framework|Standard|\d+))?(?!\w)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DotNetVersionLine();

    [GeneratedRegex(@"(?<!\w)C#(?!\w)", RegexOptions.CultureInvariant)]
    private static partial Regex CSharpToken();

    [GeneratedRegex(@"(?<!\w)F#(?!\w)", RegexOptions.CultureInvariant)]
    private static partial Regex FSharpToken();

    [GeneratedRegex(@"(?<!\w)Node\.js(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NodeJsToken();
}
