using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>
/// SSML the Windows speech synthesizer accepts. It reads prosody (rate/pitch/volume), break,
/// say-as and phoneme only; any other tag from a reply (for example talk-with-ai emotion tags)
/// makes it fail, so those are dropped and the text inside them kept.
/// </summary>
public static class WindowsTalkSsml
{
    private static readonly HashSet<string> AllowedTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "prosody", "break", "say-as", "phoneme",
    };

    private static readonly Regex TagOrText = new(@"<[^>]*>|[^<]+", RegexOptions.Compiled);

    private static readonly Regex TagName = new(@"^<\s*/?\s*([A-Za-z][\w:-]*)", RegexOptions.Compiled);

    /// <summary>
    /// Builds Windows SSML from the message's spoken SSML. False when the message has none, or when
    /// what is left is not well-formed.
    /// </summary>
    public static bool TryBuild(ChatMessage message, string languageTag, out string ssml)
    {
        ssml = "";
        var source = TalkWithAiResponses.SpokenSsmlForTts(message);
        if (!TalkWithAiResponses.HasSpeakableSsmlContent(source))
            return false;

        var inner = new StringBuilder();
        foreach (Match part in TagOrText.Matches(source))
        {
            var token = part.Value;
            if (!token.StartsWith('<'))
            {
                inner.Append(SecurityElement.Escape(WebUtility.HtmlDecode(token)));
                continue;
            }

            var name = TagName.Match(token);
            if (name.Success && AllowedTags.Contains(name.Groups[1].Value))
                inner.Append(token);
        }

        var candidate = Wrap(inner.ToString(), languageTag);
        try
        {
            XDocument.Parse(candidate);
        }
        catch (Exception ex)
        {
            DebugLog.Info("Windows SSML rejected: " + ex.Message);
            return false;
        }

        ssml = candidate;
        return true;
    }

    /// <summary>Plain text as Windows SSML, at the user's speaking rate.</summary>
    public static string ForPlain(string plain, string languageTag) =>
        Wrap(
            $"<prosody rate='{EdgeTtsVoices.ProsodyRate(false, languageTag)}'>{SecurityElement.Escape(plain ?? "")}</prosody>",
            languageTag);

    private static string Wrap(string inner, string languageTag)
    {
        var lang = string.IsNullOrWhiteSpace(languageTag) ? SpeechLanguages.DefaultTag : languageTag.Trim();
        return $"<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='{SecurityElement.Escape(lang)}'>{inner}</speak>";
    }
}
