using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

public static class TalkWithAiResponses
{
    /// <summary>
    /// Default text that GreetingMessage renders into a new assistant message when no other
    /// greeting is passed.
    /// </summary>
    public const string DefaultGreetingPlain = "Hey — good to see you. What's on your mind today?";

    /// <summary>
    /// Result of the tool-conversation parsers: DisplayText is SSML-free bubble markdown, and in
    /// ToolConversationFromRaw SpokenSsml is null when no speakable SSML was found, while the
    /// course and study-lesson parsers always leave SpokenDisplayText null.
    /// </summary>
    public sealed record ToolConversationReply(
        string DisplayText,
        string SpokenSsml,
        string SpokenDisplayText);

    /// <summary>
    /// In the parse paths here, SpokenDisplayText receives the clamped bubble markdown and
    /// DisplayText the bubble merged with the detail text; because NormalizeBubbleTalkPair always
    /// returns null as its second item, DetailText is null and the two display fields normally
    /// carry the same text.
    /// </summary>
    public sealed record Parsed(
        string SpokenSsml,
        string SpokenDisplayText,
        string DetailText,
        string DisplayText);

    /// <summary>
    /// Position and length of a spoken marker; the length varies because the loose and block
    /// regexes match marker spellings of different widths.
    /// </summary>
    private sealed record MarkerMatch(int Index, int Length);

    /// <summary>
    /// The exact spoken-section marker; looser spellings are caught by SpokenSsmlMarker and
    /// SsmlBlockMarker.
    /// </summary>
    const string SpokenMarker = "---SPOKEN_SSML---";
    /// <summary>
    /// Text after this marker is treated as a detail block by TryParseDelimited and is cut off
    /// entirely by StudyLessonFromRaw and RecallGuruPassageFromRaw.
    /// </summary>
    const string DetailMarker = "---DETAIL---";
    /// <summary>
    /// Start of an image-metadata section; StripImageMetadata removes from here through
    /// ImageMetaEnd, or to the end of the text when ImageMetaEnd is missing.
    /// </summary>
    const string ImageMetaStart = "---BELLALIO_IMAGE_META---";
    const string ImageMetaEnd = "---END_BELLALIO_IMAGE_META---";

    /// <summary>Aligns chat bubble with voice SSML for Course help and study-mode replies.</summary>
    public static ToolConversationReply ToolConversationFromRaw(string raw, string latestUserMessage = null)
    {
        // The word budget comes from the latest user message; the parsed SpokenDisplayText holds
        // the clamped bubble and DisplayText the merged paragraph.
        var parsed = ParseOrFallback(raw, latestUserMessage);
        var voice = parsed.SpokenDisplayText.Trim();
        var display = parsed.DisplayText.Trim();
        // The longer text wins and display wins a tie, so with display at 120 characters and voice
        // at 80 the bubble is display, while an empty display falls back to voice.
        var displayText = display.Length >= voice.Length && display.Length > 0
            ? display
            : voice;
        if (displayText.Length == 0)
        {
            displayText = display.Length > 0 ? display : voice;
        }

        // SpokenSsml is null when stripping tags leaves only whitespace, so an empty speak element
        // comes back as null.
        string spokenSsml = HasSpeakableSsmlContent(parsed.SpokenSsml) ? parsed.SpokenSsml.Trim() : null;
        // The spoken plain text goes through the same SSML removal as the bubble and is null, not
        // empty, when the voice text is empty.
        string spoken = voice.Length > 0 ? SsmlFreeDisplayText(voice).Trim() : null;

        return new ToolConversationReply(
            SsmlFreeDisplayText(displayText).Trim(),
            spokenSsml,
            spoken);
    }

    /// <summary>
    /// Word budget for bubble markdown; ClampBubbleMarkdown cuts at block boundaries once the
    /// speakable word count goes over it.
    /// </summary>
    const int SpoonFeedMaxWordsNormal = 450;
    /// <summary>
    /// Budget chosen by ResolveSpoonFeedWordsMax when the user's message contains an explain-style
    /// phrase.
    /// </summary>
    const int SpoonFeedMaxWordsExtended = 900;
    /// <summary>
    /// Cap on spoken text: CleanSpokenSsml clips every speak block to this many words, and
    /// ContextTextForApi uses it on its last fallback.
    /// </summary>
    const int SpokenMaxWords = 900;

    /// <summary>
    /// The returned DisplayText is never blank: blank input yields a fixed re-ask prompt, and
    /// BackfillParsed substitutes "No response" when nothing else survives.
    /// </summary>
    public static Parsed ParseOrFallback(string raw, string latestUserMessage = null)
    {
        var spoonFeedWordsMax = ResolveSpoonFeedWordsMax(latestUserMessage);
        // Image metadata is removed before the empty check, so a reply holding only metadata
        // counts as empty.
        var trimmed = StripImageMetadata(raw.Trim());
        if (trimmed.Length == 0)
        {
            return new Parsed(
                "I'm here. Could you say that again?",
                "I'm here. Could you say that again?",
                null,
                "I'm here. Could you say that again?");
        }

        // TryParseDelimited returns null when no spoken marker is found, which sends the text to
        // TryParseLegacy; either result then goes through BackfillParsed with the same trimmed
        // text and budget.
        return BackfillParsed(
            TryParseDelimited(trimmed, spoonFeedWordsMax) ?? TryParseLegacy(trimmed, spoonFeedWordsMax),
            trimmed,
            spoonFeedWordsMax);
    }

    /// <summary>
    /// Cleans the main chat bubble: strips internal mode banners, instruction fingerprints,
    /// model reasoning, and SSML fragments. Keeps lesson markdown and detail blocks.
    /// </summary>
    public static string SanitizeAssistantBubbleText(string raw)
    {
        // Order matters: instruction leaks are stripped while the confidence ladder is kept, then
        // echoed prompt lines and command echoes go, SSML is removed, and the identity rewrite
        // runs last on the finished text.
        return AssistantIdentitySanitize.Rewrite(SsmlFreeDisplayText(
            StudyLessonDisplayFilters.StripCommandEchoesForBubble(
                StripModelInstructionEcho(
                    ConfidenceBoosterDisplay.StripInstructionLeakKeepLadder(raw)))));
    }

    public static string ConfidenceBoosterBubbleMarkdown(string raw)
    {
        // Runs the full bubble sanitizer first, then strips confidence-booster content for
        // display, and removes SSML again on the result.
        return SsmlFreeDisplayText(
            ConfidenceBoosterDisplay.StripForDisplay(
                SanitizeAssistantBubbleText(raw)));
    }

    /// <summary>
    /// Picks dialog bubble text when parsing Talk SSML / markdown output.
    /// </summary>
    public static string PickTalkBubbleText(ToolConversationReply parsed, string rawFallback = "")
    {
        // Uses the same rule as ToolConversationFromRaw: the longer text wins and DisplayText wins
        // a tie, so a 200-character display beats a 150-character spoken text.
        var displayText = parsed.DisplayText.Trim();
        var spoken = parsed.SpokenDisplayText?.Trim() ?? "";

        if (displayText.Length >= spoken.Length && displayText.Length > 0)
        {
            return displayText;
        }

        if (spoken.Length > 0)
        {
            return spoken;
        }

        if (displayText.Length > 0)
        {
            return displayText;
        }

        // Last resort when both parsed texts are empty: tags are stripped from the raw fallback,
        // which also flattens its line breaks into spaces, and the trimmed raw text is returned
        // unchanged if that leaves nothing.
        var plainFromRaw = SsmlFreeDisplayText(
            StripSsmlToPlain(rawFallback.Trim()));

        return plainFromRaw.Length > 0 ? plainFromRaw : rawFallback.Trim();
    }

    /// <summary>
    /// Keeps mock interview follow-ups to a single interviewer turn.
    /// Drops role-play answers, new question lists, and extra answer guidance in the same reply.
    /// </summary>
    public static string TrimToSingleMockInterviewTurn(string text)
    {
        // Blank input is returned trimmed rather than processed.
        if (string.IsNullOrWhiteSpace(text))
        {
            return text.Trim();
        }

        // Work on SSML-free text; if removing SSML leaves nothing, the trimmed original is
        // returned.
        var working = SsmlFreeDisplayText(text).Trim();
        if (working.Length == 0)
        {
            return text.Trim();
        }

        // Each of the three trimming passes replaces working only when it returns text, so a pass
        // that strips everything cannot blank the reply. TrimRolePlaySentences rejoins sentences
        // with single spaces, so from that pass on a line break that follows a sentence end
        // becomes a space.
        var afterQuestion = TrimAfterParagraphRolePlay(working);
        if (afterQuestion.Length > 0)
        {
            working = afterQuestion;
        }

        afterQuestion = TrimCandidateRolePlayLines(working);
        if (afterQuestion.Length > 0)
        {
            working = afterQuestion;
        }

        afterQuestion = TrimRolePlaySentences(working);
        if (afterQuestion.Length > 0)
        {
            working = afterQuestion;
        }

        // The last two passes always apply: drop everything from the second question line on, then
        // cut any instructional continuation after the first question.
        working = CollapseRepeatedInterviewerQuestions(working);
        working = TrimInterviewerRolePlayContinuation(working);
        return working.Trim();
    }

    static string TrimInterviewerRolePlayContinuation(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text.Trim();
        }

        // A numbered list that starts beyond the first 12 characters is treated as a scripted
        // answer and cut along with everything after it; a list at the very start stays. For "Tell
        // me about CI?\n1. Install the tool" the match sits at index 18, so only the question
        // remains.
        var numbered = Regex.Match(text, @"(?m)^\s*\d+\.\s");
        if (numbered.Success && numbered.Index > 12)
        {
            return text[..numbered.Index].TrimEnd();
        }

        // Text after the first question mark is dropped when it reads like an answer to that
        // question.
        var firstQuestion = text.IndexOf('?');
        if (firstQuestion >= 0)
        {
            var afterQuestion = text[(firstQuestion + 1)..].Trim();
            if (afterQuestion.Length > 0 && LooksLikeCandidateRolePlayParagraph(afterQuestion))
            {
                return text[..(firstQuestion + 1)].Trim();
            }
        }

        // Regex.Match returns only the first occurrence, so a pattern whose first hit lies within
        // the first 20 characters is skipped entirely even if it appears again later; the first
        // pattern in list order with a later hit decides the cut, not the earliest position.
        foreach (var pattern in CandidateRolePlayPatterns)
        {
            var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success || match.Index <= 20)
            {
                continue;
            }

            return text[..match.Index].TrimEnd();
        }

        return text.Trim();
    }

    /// <summary>
    /// Heuristic for instructional or answer-like text. Under 24 characters never qualifies. A
    /// numbered line, a how-to phrase or an example phrase qualifies at once. Otherwise only text
    /// over 120 characters that names a tooling term and has no question mark qualifies.
    /// </summary>
    static bool LooksLikeCandidateRolePlayParagraph(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var t = text.Trim();
        if (t.Length < 24)
        {
            return false;
        }

        if (Regex.IsMatch(t, @"(?m)^\s*\d+\.\s"))
        {
            return true;
        }

        if (Regex.IsMatch(t, @"(?i)\b(to hook|typically follow|these steps|you would|you should|here'?s how|the steps are|install the|create a|define a|use the|store credentials|provide the)\b"))
        {
            return true;
        }

        if (Regex.IsMatch(t, @"(?i)\b(for example|such as|first,?\s+(install|create|define|configure|set up))\b"))
        {
            return true;
        }

        return t.Length > 120
            && Regex.IsMatch(t, @"(?i)\b(plugin|pipeline|cluster|deployment|credentials|namespace|kubectl|docker)\b")
            && !t.Contains('?');
    }

    /// <summary>
    /// Walks lines and stops at the first role-play line once content has been kept. The flag turns
    /// true after the first non-empty line whatever it ends with, so only the opening line is
    /// exempt from the check. Runs of blank lines collapse to one, and an empty result tells the
    /// caller to keep its text.
    /// </summary>
    static string TrimAfterParagraphRolePlay(string text)
    {
        var paragraphs = text.Replace("\r\n", "\n").Split('\n');
        var kept = new List<string>();
        var keptQuestion = false;

        foreach (var raw in paragraphs)
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                if (kept.Count > 0 && kept[^1].Length > 0)
                {
                    kept.Add("");
                }

                continue;
            }

            if (keptQuestion && IsCandidateRolePlayLine(line))
            {
                break;
            }

            kept.Add(line);
            if (line.Length > 0)
            {
                keptQuestion = true;
            }
        }

        // Trailing blank entries are removed so the joined text does not end in newlines.
        while (kept.Count > 0 && kept[^1].Length == 0)
        {
            kept.RemoveAt(kept.Count - 1);
        }

        return kept.Count > 0 ? string.Join("\n", kept).Trim() : "";
    }

    /// <summary>
    /// Splits on blank lines and keeps blocks up to the first candidate role-play block.
    /// </summary>
    static string TrimCandidateRolePlayLines(string text)
    {
        // Blocks are separated by blank lines, which may hold whitespace.
        var blocks = Regex.Split(text, @"\n\s*\n")
            .Select(b => b.Trim())
            .Where(b => b.Length > 0)
            .ToList();
        // A single block returns empty so the caller keeps its current text.
        if (blocks.Count <= 1)
        {
            return "";
        }

        // The first block is always kept, even when it is role-play itself, so the result holds at
        // least one block.
        var kept = new List<string> { blocks[0] };
        for (var i = 1; i < blocks.Count; i++)
        {
            if (IsCandidateRolePlayLine(blocks[i]))
            {
                break;
            }

            kept.Add(blocks[i]);
        }

        return kept.Count > 0 ? string.Join("\n\n", kept).Trim() : "";
    }

    /// <summary>
    /// Sentence-level version of the same cut: the first sentence is always kept and the text stops
    /// at the next sentence that opens like role-play; a text of one sentence comes back as is.
    /// </summary>
    static string TrimRolePlaySentences(string text)
    {
        var sentences = SplitSentences(text);
        if (sentences.Count <= 1)
        {
            return text;
        }

        var kept = new List<string>();
        foreach (var sentence in sentences)
        {
            if (kept.Count > 0 && IsCandidateRolePlayLine(sentence))
            {
                break;
            }

            kept.Add(sentence);
        }

        return string.Join(" ", kept).Trim();
    }

    /// <summary>
    /// Keeps lines up to and including the first line ending in '?' and stops at the next such
    /// line, so "Nice.\nWhat is X?\nAnd Y?" becomes "Nice.\nWhat is X?". Kept lines keep their
    /// leading indentation, and if nothing is kept the trimmed input returns.
    /// </summary>
    static string CollapseRepeatedInterviewerQuestions(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var kept = new List<string>();
        var seenQuestion = false;

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                if (kept.Count > 0 && kept[^1].Trim().Length > 0)
                {
                    kept.Add("");
                }

                continue;
            }

            var isQuestion = line.EndsWith('?');
            if (seenQuestion && isQuestion)
            {
                break;
            }

            kept.Add(raw.TrimEnd());
            if (isQuestion)
            {
                seenQuestion = true;
            }
        }

        while (kept.Count > 0 && kept[^1].Trim().Length == 0)
        {
            kept.RemoveAt(kept.Count - 1);
        }

        return kept.Count > 0 ? string.Join("\n", kept).Trim() : text.Trim();
    }

    /// <summary>
    /// Role-play test, matched only at the start of the trimmed line or block.
    /// </summary>
    static bool IsCandidateRolePlayLine(string line)
    {
        var t = line.Trim();
        if (t.Length == 0)
        {
            return false;
        }

        // Model role-play of candidate answer (interview transcript).
        if (Regex.IsMatch(t, @"(?i)^(candidate|interviewee|applicant|student|user|me)\s*:"))
        {
            return true;
        }

        if (Regex.IsMatch(t, @"(?i)^(as (the )?candidate|speaking as the candidate|if i were the candidate)\b"))
        {
            return true;
        }

        if (Regex.IsMatch(t, @"(?i)^(my answer( would be)?|here'?s my answer|i would say)\s*:"))
        {
            return true;
        }

        // Only question numbers 2 to 9 and the words second and third count, so a first-question
        // label does not end a turn.
        if (Regex.IsMatch(t, @"(?i)^(q\s*[2-9]|question\s*[2-9]|second question|third question)\b"))
        {
            return true;
        }

        // A next-question or follow-up label counts only when text follows the colon.
        if (Regex.IsMatch(t, @"(?i)^(next question\s*:|follow[- ]?up question\s*:)\s*\S"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// User messages are spoken as typed; the Role test here is an exact, case-sensitive match on
    /// "user".
    /// </summary>
    public static string SpokenPlainForTts(ChatMessage message)
    {
        if (message.Role == "user")
        {
            return message.Content.Trim();
        }

        // The bubble is rebuilt from the message and turned into plain speech text; any markers or
        // tags still present are stripped afterwards.
        var bubble = BubbleMarkdownFromMessage(message).Trim();
        var bubblePlain = bubble.Length > 0 ? MarkdownToPlainForSpeech(bubble).Trim() : "";
        if (LooksLikeTalkAiContent(bubblePlain))
        {
            bubblePlain = StripSsmlToPlain(bubblePlain);
        }

        // Stored SSML wins unless its text is a short teaser of the bubble, as judged by
        // SpokenIsShortTeaserOfDisplay.
        if (HasSpeakableSsmlContent(message.TalkSpokenSsml))
        {
            var ssmlPlain = StripSsmlToPlain(message.TalkSpokenSsml).Trim();
            if (ssmlPlain.Length > 0 && !SpokenIsShortTeaserOfDisplay(ssmlPlain, bubblePlain))
            {
                return PreparePlainForTts(ssmlPlain).Trim();
            }
        }

        if (bubblePlain.Length > 0)
        {
            return PreparePlainForTts(bubblePlain).Trim();
        }

        // TalkSpokenDisplayText is consulted only when both the stored SSML and the bubble produce
        // nothing.
        var rawFallback = message.TalkSpokenDisplayText?.Trim() ?? "";
        if (rawFallback.Length > 0)
        {
            var fromRaw = MarkdownToPlainForSpeech(rawFallback).Trim();
            if (fromRaw.Length > 0)
            {
                return PreparePlainForTts(fromRaw).Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// A teaser needs a display of at least 40 words and a non-empty spoken text of under half that
    /// many words. With 100 display words, 49 spoken words is a teaser and 50 is not, and a 39-word
    /// display never makes anything a teaser.
    /// </summary>
    public static bool SpokenIsShortTeaserOfDisplay(string spokenPlain, string displayPlain)
    {
        var spokenWords = CountSpeakableWords(spokenPlain);
        var displayWords = CountSpeakableWords(displayPlain);
        if (displayWords < 40 || spokenWords == 0)
        {
            return false;
        }

        return spokenWords * 2 < displayWords;
    }

    /// <summary>
    /// Null counts as empty; any text left after tag stripping counts as speakable, whether or not
    /// it came from a speak element.
    /// </summary>
    public static bool HasSpeakableSsmlContent(string ssml)
    {
        return !string.IsNullOrWhiteSpace(StripSsmlToPlain(ssml ?? ""));
    }

    /// <summary>
    /// The SSML check runs first and short-circuits the plain-text derivation.
    /// </summary>
    public static bool CanSpeakMessage(ChatMessage message)
    {
        return HasSpeakableSsmlContent(message.TalkSpokenSsml)
               || !string.IsNullOrWhiteSpace(SpokenPlainForTts(message));
    }

    /// <summary>
    /// Fills missing Gemini Live fields on loaded assistant messages so voice playback works.
    /// </summary>
    public static void EnsureSpeakableTalkFields(ChatMessage message)
    {
        // Only assistant messages are touched, matched case-insensitively; the message is changed
        // in place.
        if (!string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Messages that can already be spoken are left as they are.
        if (CanSpeakMessage(message))
        {
            return;
        }

        var plain = SpokenPlainForTts(message);
        // When derivation from the message yields nothing, Content is sanitized and converted to
        // speech text directly.
        if (string.IsNullOrWhiteSpace(plain) && !string.IsNullOrWhiteSpace(message.Content))
        {
            plain = MarkdownToPlainForSpeech(SanitizeAssistantBubbleText(message.Content)).Trim();
            plain = PreparePlainForTts(plain).Trim();
        }

        if (string.IsNullOrWhiteSpace(plain))
        {
            return;
        }

        // TalkSpokenDisplayText is filled only when missing, so an existing value is never
        // overwritten.
        if (string.IsNullOrWhiteSpace(message.TalkSpokenDisplayText)
            && !string.IsNullOrWhiteSpace(message.Content))
        {
            message.TalkSpokenDisplayText = SanitizeAssistantBubbleText(message.Content);
        }

        // Content serves as the display markdown and the derived plain text as the fallback.
        // TalkSpokenSsml is assigned only when the result is speakable, so an unusable result
        // leaves the field unchanged.
        var ssml = PickAvatarSpeakSsml(
            message.TalkSpokenSsml,
            message.Content,
            plain);
        if (HasSpeakableSsmlContent(ssml))
        {
            message.TalkSpokenSsml = ssml;
        }
    }

    /// <summary>
    /// The display markdown prefers TalkSpokenDisplayText over Content, and the visible bubble
    /// markdown is the final plain fallback.
    /// </summary>
    public static string SpokenSsmlForTts(ChatMessage message)
    {
        return PickAvatarSpeakSsml(
            message.TalkSpokenSsml,
            message.TalkSpokenDisplayText ?? message.Content,
            UserVisibleText(message));
    }

    /// <summary>
    /// Full on-screen lesson for avatar: replaces short chat SSML teasers.
    /// </summary>
    public static string PickAvatarSpeakSsml(string spokenSsml, string displayMarkdown, string fallbackPlain = "")
    {
        // Tries, in order: authored SSML that is not a teaser of the lesson, the lesson text
        // rebuilt as study SSML, and the fallback plain text as standard SSML. Each of these three
        // is accepted only if it still has speakable text. The last step builds study SSML from
        // the first non-blank of the lesson and fallback texts.
        var displayPlain = StudyTalkSsml.LessonPlainForSpeech(displayMarkdown)?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(spokenSsml))
        {
            var spokenPlain = StripSsmlToPlain(spokenSsml).Trim();
            var spokenTooShort = SpokenIsShortTeaserOfDisplay(spokenPlain, displayPlain);
            if (!spokenTooShort)
            {
                // The language tag for the polished SSML is resolved from the authored SSML and
                // its plain text.
                var polished = PolishSsmlForTts(spokenSsml.Trim(),
                    languageTag: SpeechTextLanguage.ResolveForTts(
                        spokenPlain,
                        spokenSsml,
                        null));
                if (HasSpeakableSsmlContent(polished))
                {
                    return polished;
                }
            }
        }

        if (displayPlain.Length > 0)
        {
            var fromDisplay = PolishSsmlForTts(displayPlain, studyLesson: true);
            if (HasSpeakableSsmlContent(fromDisplay))
            {
                return fromDisplay;
            }
        }

        var fallback = fallbackPlain.Trim();
        if (fallback.Length > 0)
        {
            var fromFallback = PolishSsmlForTts(fallback);
            if (HasSpeakableSsmlContent(fromFallback))
            {
                return fromFallback;
            }
        }

        var bestPlain = new[] { displayPlain, fallback }
            .Select(p => p.Trim())
            .FirstOrDefault(p => p.Length > 0) ?? "";
        return bestPlain.Length > 0 ? PolishSsmlForTts(bestPlain, studyLesson: true) : "";
    }

    public static ChatMessage GreetingMessage(string plain = DefaultGreetingPlain)
    {
        // The rendered greeting goes to TalkSpokenDisplayText as is and to Content after
        // sanitizing; no SSML is stored, so speech for it can be derived by
        // EnsureSpeakableTalkFields or SpokenSsmlForTts.
        var display = RenderAssistantBubbleText(plain);
        return new ChatMessage
        {
            Role = "assistant",
            Content = SanitizeAssistantBubbleText(display),
            TalkSpokenDisplayText = display
        };
    }

    public static bool LooksLikeTalkAiContent(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var t = text.Trim();
        // True when any marker spelling, the detail marker or an SSML element name appears
        // anywhere, ignoring case; a break tag counts only when it has a time attribute.
        return t.Contains(SpokenMarker, StringComparison.OrdinalIgnoreCase)
            || SpokenSsmlMarker.IsMatch(t)
            || SsmlBlockMarker.IsMatch(t)
            || t.Contains(DetailMarker, StringComparison.OrdinalIgnoreCase)
            || t.Contains("<speak", StringComparison.OrdinalIgnoreCase)
            || t.Contains("<prosody", StringComparison.OrdinalIgnoreCase)
            || t.Contains("<voice", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(t, @"<break\s+time\s*=", RegexOptions.IgnoreCase);
    }

    /// <summary>Longer spoons for "explain / how / why" style questions so bubbles stay readable but complete.</summary>
    static int ResolveSpoonFeedWordsMax(string latestUserMessage)
    {
        // Matching is by plain substring on lower-cased text, so "Can you explain closures?"
        // contains "explain" and gets 900 words, while "hi" or an empty message gets 450.
        var normalized = latestUserMessage?.Trim().ToLowerInvariant() ?? "";
        if (normalized.Length == 0)
        {
            return SpoonFeedMaxWordsNormal;
        }

        string[] explainHints =
        [
            "explain", "how does", "how do", "how can", "how would", "why does", "why is", "why are",
            "what is", "what are", "what does", "help me understand", "walk me through", "teach me",
            "in detail", "step by step", "tell me more", "elaborate", "break it down", "meaning of",
            "difference between", "can you clarify", "make it simple", "dumb it down", "for beginners",
        ];

        return explainHints.Any(normalized.Contains) ? SpoonFeedMaxWordsExtended : SpoonFeedMaxWordsNormal;
    }

    static Parsed TryParseDelimited(string trimmed, int spoonFeedWordsMax)
    {
        var safe = StripImageMetadata(trimmed.Trim());
        if (safe.Length == 0)
        {
            return null;
        }

        // Without any spoken marker the delimited format does not apply, and null sends the caller
        // to TryParseLegacy.
        var spokenStart = FindSpokenSsmlMarker(safe);
        if (spokenStart is null)
        {
            return null;
        }

        var markerIndex = spokenStart.Index;
        // The detail marker is searched for in the whole text, so it may lie before or after the
        // spoken marker; only a position after the marker limits the spoken section.
        var detailIndex = safe.IndexOf(DetailMarker, StringComparison.OrdinalIgnoreCase);
        var before = safe[..markerIndex].Trim();
        var afterStart = markerIndex + spokenStart.Length;
        var after = safe[afterStart..].Trim();

        // A second spoken marker ends the spoken section, and a detail marker beyond that point is
        // ignored.
        var secondMarker = FindSpokenSsmlMarker(after);
        if (secondMarker is not null)
        {
            after = after[..secondMarker.Index].Trim();
            if (detailIndex > markerIndex + spokenStart.Length + secondMarker.Index)
            {
                detailIndex = -1;
            }
        }

        // Detail offsets are converted into after: with the marker at 10, a marker length of 17
        // and the detail marker at 80, the first 53 characters of after form the spoken section.
        // Math.Max keeps the length from going negative.
        var spokenSection = detailIndex > markerIndex
            ? after[..Math.Max(0, detailIndex - markerIndex - spokenStart.Length)].Trim()
            : after;

        // The spoken section becomes the body; the prelude is used only when the spoken section is
        // empty and the prelude does not look like prompt text.
        var body = ResolveSpokenPlainFallback(before, spokenSection);
        // Text after the detail marker becomes the detail block, or null when it is blank.
        var detailStart = detailIndex < 0
            ? null
            : safe[(detailIndex + DetailMarker.Length)..].Trim();
        detailStart = string.IsNullOrWhiteSpace(detailStart) ? null : detailStart;

        // Body and detail are rendered into one bubble, joined by a blank line and clamped to the
        // word budget.
        var (displayWithSpoken, spokenDisplayText) = NormalizeBubbleTalkPair(
            body,
            detailStart,
            spoonFeedWordsMax);

        // The SSML comes from the body, which still holds any speak block, and is compared against
        // the finished bubble.
        var spokenSsml = ResolveSpokenSsml(body, displayWithSpoken);
        var detailText = SsmlFreeDisplayText(MergeDisplayParagraph(displayWithSpoken, spokenDisplayText));

        return new Parsed(
            spokenSsml,
            SsmlFreeDisplayText(displayWithSpoken),
            spokenDisplayText != null ? SsmlFreeDisplayText(spokenDisplayText) : null,
            detailText);
    }

    /// <summary>
    /// Fallback when the model skips ---SPOKEN_SSML---: the bubble comes from the markdown
    /// before any speak block.
    /// </summary>
    static Parsed TryParseLegacy(string trimmed, int spoonFeedWordsMax)
    {
        var safe = StripImageMetadata(trimmed.Trim());
        // The bubble source is the markdown before the first speak block; when nothing precedes
        // it, the text with all speak blocks removed is used, and the whole text only if that is
        // empty too.
        var displaySource = TextBeforeSpeakBlock(safe);
        if (displaySource.Length == 0)
        {
            displaySource = safe;
        }

        var (displayWithSpoken, spokenDisplayText) = NormalizeBubbleTalkPair(
            StripModelInstructionEcho(CleanAssistantMarkdown(displaySource)),
            null,
            spoonFeedWordsMax);

        // SSML is resolved from the whole text, so a speak block anywhere in the reply can be
        // used.
        var spokenSsml = ResolveSpokenSsml(safe, displayWithSpoken);
        var detailText = SsmlFreeDisplayText(
            MergeDisplayParagraph(displayWithSpoken, spokenDisplayText));

        return new Parsed(
            spokenSsml,
            SsmlFreeDisplayText(displayWithSpoken),
            spokenDisplayText,
            detailText);
    }

    /// <summary>
    /// Passes the result through when both display and SSML are non-blank; otherwise the whole raw
    /// reply is re-rendered as the bubble.
    /// </summary>
    static Parsed BackfillParsed(Parsed parsed, string raw, int spoonFeedWordsMax)
    {
        if (parsed.DisplayText.Trim().Length > 0 && parsed.SpokenSsml.Trim().Length > 0)
        {
            return parsed;
        }

        var (display, spoken) = NormalizeBubbleTalkPair(raw.Trim(), null, spoonFeedWordsMax);
        var spokenSsml = ResolveSpokenSsml(raw.Trim(), display);
        var paragraph = MergeDisplayParagraph(display, spoken);
        // The display falls back to the parsed bubble, and DisplayText falls back through the
        // merged paragraph and the display to the literal "No response".
        return new Parsed(
            spokenSsml,
            display.Length > 0 ? display : parsed.SpokenDisplayText,
            null,
            paragraph.Length > 0 ? paragraph : display.Length > 0 ? display : "No response");
    }

    static (string display, string spoken) NormalizeBubbleTalkPair(
        string displayRaw,
        string detailBlock,
        int spoonFeedWordsMax)
    {
        // The bubble is rendered without markers, labels or speak blocks, and the detail block is
        // rendered separately before the two are joined.
        var bubble = RenderAssistantBubbleMarkdown(displayRaw);
        var detailSection = detailBlock != null
            ? RenderAssistantBubbleText(detailBlock).Trim()
            : "";
        // The joined markdown is clamped before SSML removal and final preprocessing; the second
        // item of the tuple is always null.
        return (ChatMarkdownUtils.PreprocessAssistantMarkdown(
            SsmlFreeDisplayText(
                ClampBubbleMarkdown(
                    detailSection.Length > 0
                        ? (bubble + "\n\n" + detailSection).Trim()
                        : bubble,
                    spoonFeedWordsMax))), null);
    }

    static string ResolveSpokenSsml(string rawReply, string displayText)
    {
        // Heading markers are removed first so headings are read as ordinary sentences; if that
        // leaves nothing, the raw display text is converted instead.
        var plain = MarkdownToPlainForSpeech(StripHeadingMarkers(displayText));
        if (plain.Length == 0)
        {
            plain = MarkdownToPlainForSpeech(displayText);
        }

        // The first speak block in the reply is kept unless it is a short teaser of the bubble's
        // plain text; either way CleanSpokenSsml rebuilds it.
        var ssmlMatch = SpeakBlock.Match(rawReply);
        if (ssmlMatch.Success
            && !SpokenIsShortTeaserOfDisplay(
                StripSsmlToPlain(ssmlMatch.Value).Trim(),
                plain))
        {
            return CleanSpokenSsml(ssmlMatch.Value);
        }

        // Otherwise SSML is built from the bubble's plain text.
        if (plain.Length > 0)
        {
            return CleanSpokenSsml(BuildProsodySsml(plain));
        }

        return ssmlMatch.Success
            ? CleanSpokenSsml(ssmlMatch.Value)
            : CleanSpokenSsml(BuildProsodySsml(plain));
    }

    /// <summary>
    /// Every SSML result passes through here: the speak block's inner text is reduced to plain
    /// text, clipped to SpokenMaxWords and rebuilt with BuildProsodySsml, so authored tags such as
    /// emphasis or custom breaks do not survive.
    /// </summary>
    static string CleanSpokenSsml(string ssml)
    {
        return BuildProsodySsml(ClampPlainWords(StripSsmlToPlain(ExtractLessonSpeechFromSpokenBlock(ssml)), SpokenMaxWords));
    }

    /// <summary>Returns the inner text of the first speak block without speak and prosody tags.</summary>
    static string ExtractLessonSpeechFromSpokenBlock(string spokenRaw)
    {
        // Input without a speak block is returned unchanged, so plain text passes straight
        // through.
        var match = SpeakBlock.Match(spokenRaw);
        if (!match.Success)
        {
            return spokenRaw;
        }

        var inner = match.Value;
        inner = Regex.Replace(inner, @"(?is)</?speak[^>]*>", "");
        inner = Regex.Replace(inner, @"(?is)</?prosody[^>]*>", "");
        return inner.Trim();
    }

    /// <summary>
    /// Wraps plain text in a fixed prosody with an 88% rate and medium pitch; empty text gives an
    /// empty speak element.
    /// </summary>
    static string BuildProsodySsml(string plain)
    {
        var inner = PrepareSsmlInnerFromPlain(plain);
        if (inner.Length == 0)
        {
            return "<speak></speak>";
        }

        // Markup from PrepareSsmlInnerFromPlain is replaced by spaces before splitting, so the
        // only inner tags left are the sentence breaks added below.
        var sentences = SplitSentences(StripTags(inner));
        // A 420 ms break follows every sentence except the last, so the sentences "Hi." and "Bye."
        // come out as "Hi.<break time=\"420ms\"/> Bye.".
        var body = string.Join(" ", sentences.Select((sentence, index) =>
            index >= sentences.Count - 1 ? sentence : sentence + "<break time=\"420ms\"/>"));
        return "<speak><prosody rate=\"88%\" pitch=\"medium\">" + body + "</prosody></speak>";
    }

    static string StripTags(string text)
    {
        return Regex.Replace(text, @"<[^>]+>", " ");
    }

    /// <summary>
    /// Order matters: emoji and confidence-booster text go first, then internal codes, then runs of
    /// three or more rule characters such as "---" or "===" collapse to one space. Text that is
    /// empty at that point skips the token conversion.
    /// </summary>
    public static string PreparePlainForTts(string plain)
    {
        var text = SpeechEmojiFilter.StripForSpeech(plain);
        text = ConfidenceBoosterDisplay.StripForDisplay(text);
        text = StripInternalCodesAndMetadata(text);
        text = Regex.Replace(text, @"\s*[=*_~#\-─—–]{3,}\s*", " ");
        text = SpeechTechTokens.CollapseWs(text);
        if (text.Length == 0)
        {
            return text;
        }

        text = SpeechTechTokens.ToPlain(text);
        text = SpeechTechTokens.AddSentenceSpacing(text);
        return text.Trim();
    }

    /// <summary>
    /// Removes __client_...__ tokens and diagnostic key/value pairs such as error_code=..., drops
    /// lines that are internal codes on their own, and returns empty when the whole remaining text
    /// is one.
    /// </summary>
    static string StripInternalCodesAndMetadata(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var cleaned = Regex.Replace(
            text,
            @"\b__client_[a-z0-9_]+__\b",
            " ",
            RegexOptions.IgnoreCase);
        cleaned = Regex.Replace(
            cleaned,
            @"\b(study_output_mode|talk_with_ai|fail_reason|error_code|bridge_language)\s*[:=]\s*\S+",
            " ",
            RegexOptions.IgnoreCase);

        var kept = cleaned
            .Split('\n')
            .Where(line => !ApiErrorMessages.IsInternalCode(line.Trim()));

        var joined = string.Join("\n", kept);
        if (ApiErrorMessages.IsInternalCode(joined.Trim()))
        {
            return "";
        }

        return joined;
    }

    /// <summary>
    /// Emoji are removed and whitespace is collapsed before SpeechTechTokens turns the text into
    /// SSML inner markup with the optional language tag.
    /// </summary>
    public static string PrepareSsmlInnerFromPlain(string plain, string languageTag = null)
    {
        var text = SpeechEmojiFilter.StripForSpeech(plain);
        text = SpeechTechTokens.CollapseWs(text);
        if (text.Length == 0)
        {
            return text;
        }

        text = SpeechTechTokens.ToSsmlInner(text, languageTag);
        return text.Trim();
    }

    /// <summary>
    /// Joins bubble and detail with a blank line when both are present; otherwise returns whichever
    /// is non-empty, or the trimmed bubble.
    /// </summary>
    static string MergeDisplayParagraph(string bubbleText, string detailText)
    {
        var bubble = bubbleText.Trim();
        var detail = detailText?.Trim() ?? "";
        if (bubble is not "" and not null && detail.Length > 0)
        {
            return bubble + "\n\n" + detail;
        }

        if (detail.Length > 0)
        {
            return detail;
        }

        return bubble;
    }

    public static string UserVisibleText(ChatMessage message)
    {
        return BubbleMarkdownFromMessage(message);
    }

    /// <summary>
    /// Text sent back to the model on later turns. Must be markdown only — never SSML — or
    /// Gemini echoes metadata lines like `spoken_ssml="..."` verbatim into the next reply.
    /// </summary>
    public static string ContextTextForApi(ChatMessage message)
    {
        // User text goes back unchanged. Assistant text prefers TalkSpokenDisplayText, then the
        // plain text of the stored SSML, then rendered Content converted to speech text and
        // clipped to SpokenMaxWords, and finally the rendered Content itself.
        if (message.Role.Equals("user", StringComparison.OrdinalIgnoreCase))
        {
            return message.Content;
        }

        var plain = message.TalkSpokenDisplayText?.Trim() ?? "";
        if (plain.Length > 0)
        {
            return plain;
        }

        var fromSsml = StripSsmlToPlain(message.TalkSpokenSsml ?? "");
        if (fromSsml.Trim().Length > 0)
        {
            return fromSsml.Trim();
        }

        var stripped = RenderAssistantBubbleText(message.Content);
        var fallback = ClampPlainWords(MarkdownToPlainForSpeech(stripped), SpokenMaxWords);
        if (fallback.Length > 0)
        {
            return fallback;
        }

        return stripped;
    }

    /// <summary>
    /// Role is matched exactly here, while BubbleDisplayMarkdown repeats the check ignoring case.
    /// </summary>
    static string BubbleMarkdownFromMessage(ChatMessage t)
    {
        if (t.Role == "user")
        {
            return t.Content;
        }

        return BubbleDisplayMarkdown(t);
    }

    /// <summary>
    /// Assistant bubbles must keep full lesson markdown. Prefer the longest visible source when
    /// <see cref="ChatMessage.Content"/> and <see cref="ChatMessage.TalkSpokenDisplayText"/> diverge.
    /// </summary>
    public static string BubbleDisplayMarkdown(ChatMessage message)
    {
        if (message.Role.Equals("user", StringComparison.OrdinalIgnoreCase))
        {
            return message.Content;
        }

        var fromContent = message.Content?.Trim() ?? "";
        var fromSpoken = message.TalkSpokenDisplayText?.Trim() ?? "";
        string source;

        // Content wins when it is non-empty and the spoken text is empty, or Content is at least
        // as long, or Content has rich markdown the spoken text lacks. A 200-character Content
        // with a table beats a 400-character plain spoken text, while a 300-character plain
        // Content loses to a 500-character spoken text.
        if (fromContent.Length > 0 && (fromSpoken.Length == 0
            || fromContent.Length >= fromSpoken.Length
            || (HasRichStudyMarkdown(fromContent) && !HasRichStudyMarkdown(fromSpoken))))
        {
            source = fromContent;
        }
        else if (fromSpoken.Length > 0)
        {
            source = fromSpoken;
        }
        else if (LooksLikeTalkAiContent(fromContent))
        {
            return RenderAssistantBubbleText(fromContent);
        }
        else
        {
            source = fromContent;
        }

        // When both text fields are empty, the plain text of the stored SSML becomes the bubble.
        if (source.Length == 0 && !string.IsNullOrWhiteSpace(message.TalkSpokenSsml))
        {
            source = StripSsmlToPlain(message.TalkSpokenSsml).Trim();
        }

        if (source.Length == 0)
        {
            return "";
        }

        // Text that still carries markers or SSML goes through the marker-stripping renderer; all
        // other text only has SSML removed and its markdown preprocessed.
        if (LooksLikeTalkAiContent(source))
        {
            return RenderAssistantBubbleText(source);
        }

        return ChatMarkdownUtils.PreprocessAssistantMarkdown(
            SsmlFreeDisplayText(source));
    }

    /// <summary>
    /// Rich means a code fence, a table separator, a heading, a bullet line or bold text.
    /// </summary>
    static bool HasRichStudyMarkdown(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return text.Contains("```", StringComparison.Ordinal)
            || text.Contains("|---", StringComparison.Ordinal)
            || Regex.IsMatch(text, @"(?m)^#{1,6}\s+\S")
            || Regex.IsMatch(text, @"(?m)^[-*]\s+\S")
            || Regex.IsMatch(text, @"\*\*[^*\n]+\*\*");
    }

    static string RenderAssistantBubbleMarkdown(string raw)
    {
        // CleanAssistantMarkdown already drops markers, speak blocks and stray SSML tags, and an
        // empty result ends the method early.
        var trimmed = CleanAssistantMarkdown(raw.Trim());
        if (trimmed.Length == 0)
        {
            return "";
        }

        trimmed = SpeakBlock.Replace(trimmed, "").Trim();

        // Leftover speak, prosody or timed break fragments trigger line-by-line normalization.
        if (trimmed.Contains("<speak", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("<prosody", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(trimmed, @"<break\s+time\s*=", RegexOptions.IgnoreCase))
        {
            trimmed = StripSpokenBlockMarkers(trimmed);
        }

        // Lines that hold only a section label are dropped last, before markdown preprocessing.
        trimmed = StripSectionLabelLines(trimmed);

        return ChatMarkdownUtils.PreprocessAssistantMarkdown(trimmed.Trim());
    }

    /// <summary>
    /// Same cleanup without the speak-block check: markers and tags are cleaned, lines are trimmed,
    /// label lines are removed and the markdown is preprocessed.
    /// </summary>
    static string RenderAssistantBubbleText(string raw)
    {
        return ChatMarkdownUtils.PreprocessAssistantMarkdown(
            StripSectionLabelLines(StripSpokenBlockMarkers(raw).Trim()));
    }

    /// <summary>
    /// Removes section labels and the leading '#' run of each heading, leaving the heading words as
    /// a plain line.
    /// </summary>
    static string StripHeadingMarkers(string text)
    {
        return Regex.Replace(StripSectionLabelLines(text), @"(?m)^#{1,6}\s+", "").Trim();
    }

    static string StripSectionLabelLines(string text)
    {
        // Removes lines that hold only a section label, in English or Hindi; blank lines are
        // kept, so paragraphs stay separate.
        var sectionLabel = new Regex(@"(?im)^\s*(OPENING|MIDDLE|CLOSING|MAIN\s*BUBBLE|DETAIL|spoken_ssml|प्रारंभ|शुरुआत|मध्य|अंत|समापन|उद्घाटन|मुख्य\s*भाग)\s*[:\-]?\s*$");
        // Lone carriage returns are also treated as line breaks before splitting.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Where(line =>
            {
                var t = line.Trim();
                return t.Length == 0 || !sectionLabel.IsMatch(t);
            });

        // Runs of blank lines left by removed labels collapse to a single blank line.
        return Regex.Replace(string.Join("\n", lines), @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>
    /// Produces a single line of plain speech text.
    /// </summary>
    public static string StripSsmlToPlain(string ssml)
    {
        var text = ssml.Trim();
        text = StageMarkerNoise.Replace(text, "");
        text = Regex.Replace(text, @"(?i)---SPOKEN_SSML---|---DETAIL---", "");
        // Remove only <speak> tags; strip remaining custom speak attributes such as lang=.
        text = Regex.Replace(text, @"(?is)</?\s*speak\b[^>]*>", "");
        // Keep the word inside non-SSML angle brackets such as <placeholder>.
        text = Regex.Replace(text, @"<(?!/?\s*(?:speak|prosody|emphasis|voice|sub|lang|phoneme|say-as|mark|audio|break|amazon:)\b)(\p{L}[\p{L}\p{N}_\s./-]{0,48})>", " $1 ");
        text = Regex.Replace(text, @"<[^>]+>", "");
        text = StripSsmlFormatLeak(text);
        // All line breaks and whitespace runs become single spaces, so "<speak>Hi<break
        // time='1s'/>\nthere</speak>" ends as "Hi there".
        text = Regex.Replace(text.Replace('\n', ' '), @"\s+", " ");

        return text.Trim();
    }

    /// <summary>
    /// Runs CleanAssistantMarkdown, then trims each line and collapses inner double spaces, so
    /// leading indentation does not survive; runs of blank lines collapse to one.
    /// </summary>
    static string StripSpokenBlockMarkers(string text)
    {
        var normalized = CleanAssistantMarkdown(text.Trim());
        normalized = normalized.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized
            .Split('\n')
            .Select(x => Regex.Replace(x.Trim(), " {2,}", " "));
        var filtered = string.Join("\n", lines);
        return Regex.Replace(filtered, @"\n{3,}", "\n\n").Trim();
    }

    static string CleanAssistantMarkdown(string text)
    {
        var t = StripImageMetadata(text);
        t = StageMarkerNoise.Replace(t, "");
        t = SpokenSsmlMarker.Replace(t, "");
        t = SsmlBlockMarker.Replace(t, "");
        t = Regex.Replace(t, @"(?i)---SPOKEN_SSML---", "");
        // Without the Singleline flag '.' stops at a line break, so only the rest of the detail
        // marker's line goes; the (?is) forms used elsewhere drop everything after the marker.
        t = Regex.Replace(t, @"(?i)---DETAIL---.*", "");
        // Speak blocks are removed together with their spoken content, not just their tags.
        t = SpeakBlock.Replace(t, "");
        t = SsmlTag.Replace(t, "");
        // Break tags become a space so the words on either side do not run together, and leaked
        // "break time=..." attribute text is removed.
        t = Regex.Replace(t, @"(?i)<\s*break\b[^>]*/?\s*>", " ");
        t = Regex.Replace(t, @"(?i)\bbreak\s+time\s*=\s*[""'][^""']*[""']\s*/?", "");

        return StripSsmlFormatLeak(string.Join(
            "\n",
            t.Split('\n')
                .Select(x => x.TrimEnd()))
            .Trim());
    }

    static string StripImageMetadata(string text)
    {
        // Cuts out the section between the start and end markers; with no end marker, everything
        // from the start marker on is dropped, so for "Lesson" followed by an unclosed start
        // marker only "Lesson" remains.
        var result = text;
        var start = result.IndexOf(ImageMetaStart, StringComparison.OrdinalIgnoreCase);
        if (start >= 0)
        {
            var end = result.IndexOf(ImageMetaEnd, start, StringComparison.OrdinalIgnoreCase);
            result = end >= 0
                ? (result[..start] + result[(end + ImageMetaEnd.Length)..]).Trim()
                : result[..start].TrimEnd();
        }

        // Metadata that appears without its markers is removed afterwards in every case.
        return StripMalformedImageMetaDebris(result);
    }

    /// <summary>
    /// Removes need_image/image_query JSON objects, whole image_query lines and quoted inline
    /// image_query values, then collapses runs of blank lines.
    /// </summary>
    public static string StripMalformedImageMetaDebris(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text ?? "";
        }

        var cleaned = ImageMetaJson.Replace(text, "");
        cleaned = ImageQueryLine.Replace(cleaned, "");
        cleaned = ImageQueryInline.Replace(cleaned, "");
        return Regex.Replace(cleaned, @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>
    /// Looks in order at the JSON form, at whole lines and at inline quoted values; the first query
    /// that is non-empty after normalizing wins, and null means none was found.
    /// </summary>
    public static string RecoverImageQueryFromDebris(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        foreach (Match match in ImageMetaJson.Matches(raw))
        {
            var query = NormalizeImageQuery(match.Groups[2].Value);
            if (query.Length > 0)
            {
                return query;
            }
        }

        foreach (Match match in ImageQueryLine.Matches(raw))
        {
            var query = NormalizeImageQuery(match.Groups[1].Value);
            if (query.Length > 0)
            {
                return query;
            }
        }

        foreach (Match match in ImageQueryInline.Matches(raw))
        {
            var query = NormalizeImageQuery(match.Groups[1].Value);
            if (query.Length > 0)
            {
                return query;
            }
        }

        return null;
    }

    static string NormalizeImageQuery(string raw)
    {
        // Surrounding quotes are trimmed and whitespace is collapsed; the query is capped at 120
        // characters.
        var query = Regex.Replace((raw ?? "").Trim().Trim('"', '\''), @"\s+", " ");
        return query.Length <= 120 ? query : query[..120];
    }

    /// <summary>
    /// All three detectors run and the earliest position wins, so a loose "--- SPOKEN" at index 5
    /// beats the literal marker at index 40; null means no marker was found.
    /// </summary>
    static MarkerMatch FindSpokenSsmlMarker(string text)
    {
        var candidates = new List<MarkerMatch>();
        var literal = text.IndexOf(SpokenMarker, StringComparison.OrdinalIgnoreCase);
        if (literal >= 0)
        {
            candidates.Add(new MarkerMatch(literal, SpokenMarker.Length));
        }

        var loose = SpokenSsmlMarker.Match(text);
        if (loose.Success)
        {
            candidates.Add(new MarkerMatch(loose.Index, loose.Length));
        }

        var block = SsmlBlockMarker.Match(text);
        if (block.Success)
        {
            candidates.Add(new MarkerMatch(block.Index, block.Length));
        }

        return candidates.Count > 0 ? candidates.MinBy(c => c.Index) : null;
    }

    /// <summary>
    /// Study-lesson markdown conversion followed by the full TTS preparation, so the output is
    /// plain speech text.
    /// </summary>
    static string MarkdownToPlainForSpeech(string markdown)
    {
        return CleanSpeechPlain(StudyLessonSpeech.MarkdownToPlainForSpeech(markdown));
    }

    static string CleanSpeechPlain(string plain)
    {
        return PreparePlainForTts(plain);
    }

    /// <summary>
    /// Clips to maxWords whitespace-separated words, then backs up to the last sentence end if it
    /// lies at least 20% into the clipped text. In a 500-character clip, a final '.' at 450 cuts
    /// there, while one at 50 keeps the whole clip. The clip is rejoined with single spaces, so
    /// line breaks are lost.
    /// </summary>
    static string TrimToWordLimit(string text, int maxWords)
    {
        var words = Regex.Split(text.Trim(), @"\s+").Where(w => w.Length > 0).ToList();
        if (words.Count <= maxWords)
        {
            return text.Trim();
        }

        var clipped = string.Join(" ", words.Take(maxWords));
        var lastStop = Math.Max(clipped.LastIndexOf('.'), Math.Max(clipped.LastIndexOf('!'), clipped.LastIndexOf('?')));
        return lastStop >= clipped.Length * 0.2
            ? clipped[..(lastStop + 1)].Trim()
            : clipped.Trim();
    }

    static string ClampPlainWords(string text, int maxWords)
    {
        return TrimToWordLimit(text, maxWords);
    }

    /// <summary>
    /// Words are counted in speech form, not raw markdown, so markup symbols do not use up the
    /// budget.
    /// </summary>
    static string ClampBubbleMarkdown(string text, int maxWords)
    {
        var markdown = RenderAssistantBubbleText(text);
        if (markdown.Length == 0)
        {
            return "";
        }

        if (CountSpeakableWords(MarkdownToPlainForSpeech(markdown)) <= maxWords)
        {
            return markdown;
        }

        var blocks = SplitMarkdownBlocks(markdown);
        var used = 0;
        var kept = new List<string>();
        foreach (var block in blocks)
        {
            var words = CountSpeakableWords(MarkdownToPlainForSpeech(block));
            if (words == 0)
            {
                continue;
            }

            // Blocks are taken greedily until the next one would overflow. The first block with
            // words is always kept even if it alone exceeds the budget, and blocks with no words
            // are skipped.
            if (used > 0 && used + words > maxWords)
            {
                break;
            }

            kept.Add(block);
            used += words;
        }

        if (kept.Count > 0)
        {
            // A short closing question dropped by the cut may be brought back in place of earlier
            // blocks.
            return KeepClosingQuestion(markdown, string.Join("\n\n", kept).Trim(), maxWords);
        }

        // Reached only when no block had countable words.
        return ClampSingleBlock(blocks.FirstOrDefault() ?? "", maxWords);
    }

    /// <summary>
    /// Applies only when blocks were dropped and the last original block is a short question that
    /// is not role-play, not already kept and smaller than the budget. It then refills from the
    /// start while leaving room for the question: with a 450-word budget and a 12-word question,
    /// blocks are added while used words plus the next block plus 12 stays at or under 450. If
    /// nothing fits, the clamped text stands.
    /// </summary>
    static string KeepClosingQuestion(string fullMarkdown, string clamped, int maxWords)
    {
        var fullBlocks = SplitMarkdownBlocks(fullMarkdown);
        var clampedBlocks = SplitMarkdownBlocks(clamped);
        if (fullBlocks.Count <= clampedBlocks.Count)
        {
            return clamped;
        }

        var closing = fullBlocks[^1].Trim();
        if (!closing.EndsWith('?') || !IsShortClosingQuestion(closing))
        {
            return clamped;
        }

        if (IsCandidateRolePlayLine(closing))
        {
            return clamped;
        }

        if (clampedBlocks.Any(b => b.Trim() == closing))
        {
            return clamped;
        }

        var closingWords = CountSpeakableWords(MarkdownToPlainForSpeech(closing));
        if (closingWords >= maxWords)
        {
            return clamped;
        }

        var used = 0;
        var kept = new List<string>();
        foreach (var block in fullBlocks.Take(fullBlocks.Count - 1))
        {
            var words = CountSpeakableWords(MarkdownToPlainForSpeech(block));
            if (words == 0)
            {
                continue;
            }

            if (used + words + closingWords > maxWords)
            {
                break;
            }

            kept.Add(block);
            used += words;
        }

        return kept.Count > 0
            ? string.Join("\n\n", kept.Append(closing)).Trim()
            : clamped;
    }

    /// <summary>
    /// Blank lines end a block; headings, bullets and numbered items each become a block of their
    /// own, and other lines join with line breaks, so "Intro\ntext\n- a\n- b" gives "Intro\ntext",
    /// "- a" and "- b". Lines are trimmed, so nested list indentation is lost, and text with no
    /// blocks returns as a single block.
    /// </summary>
    static List<string> SplitMarkdownBlocks(string text)
    {
        var blocks = new List<string>();
        var current = new StringBuilder();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                if (current.Length > 0)
                {
                    blocks.Add(current.ToString().Trim());
                    current.Clear();
                }
            }
            else if (IsStructuralMarkdownLine(line))
            {
                if (current.Length > 0)
                {
                    blocks.Add(current.ToString().Trim());
                    current.Clear();
                }

                blocks.Add(line);
            }
            else
            {
                if (current.Length > 0)
                {
                    current.Append('\n');
                }

                current.Append(line);
            }
        }

        if (current.Length > 0)
        {
            blocks.Add(current.ToString().Trim());
        }

        return blocks.Count > 0 ? blocks : [text.Trim()];
    }

    static bool IsStructuralMarkdownLine(string line)
    {
        // Headings need a space after one to six '#' signs; bullets may use '-', '*' or '•';
        // numbered items use forms such as "1." or "1)".
        return Regex.IsMatch(line, @"^#{1,6}\s")
            || Regex.IsMatch(line, @"^[-*•]\s+")
            || Regex.IsMatch(line, @"^\d+[.)]\s+");
    }

    /// <summary>
    /// A structural line is returned whole even when it is over budget, and a block that fits is
    /// returned as is.
    /// </summary>
    static string ClampSingleBlock(string text, int maxWords)
    {
        var block = text.Trim();
        if (IsStructuralMarkdownLine(block))
        {
            return block;
        }

        if (CountSpeakableWords(MarkdownToPlainForSpeech(block)) <= maxWords)
        {
            return block;
        }

        // Multi-line blocks are clamped line by line, always keeping the first line that has
        // words.
        var lines = block.Split('\n');
        if (lines.Length > 1)
        {
            var used = 0;
            var kept = new List<string>();
            foreach (var line in lines)
            {
                var words = CountSpeakableWords(MarkdownToPlainForSpeech(line));
                if (words == 0)
                {
                    continue;
                }

                if (used > 0 && used + words > maxWords)
                {
                    break;
                }

                kept.Add(line.Trim());
                used += words;
            }

            if (kept.Count > 0)
            {
                return string.Join("\n", kept);
            }
        }

        // As a last resort the block is clipped as plain speech text, which drops its markdown; if
        // that leaves nothing, the block is returned unclamped.
        var clipped = ClampPlainWords(MarkdownToPlainForSpeech(block), maxWords);
        return clipped.Length > 0 ? clipped : block;
    }

    /// <summary>
    /// A short closing question ends with '?' and has between 3 and 28 speech words inclusive.
    /// </summary>
    static bool IsShortClosingQuestion(string text)
    {
        var t = text.Trim();
        if (!t.EndsWith('?'))
        {
            return false;
        }

        var words = CountSpeakableWords(MarkdownToPlainForSpeech(t));
        return words >= 3 && words <= 28;
    }

    /// <summary>
    /// Returns the trimmed text before the first speak block; when the block opens the text, all
    /// speak blocks are removed and the rest is returned instead.
    /// </summary>
    static string TextBeforeSpeakBlock(string text)
    {
        var marker = SpeakBlock.Match(text);
        if (!marker.Success)
        {
            return text.Trim();
        }

        var before = text[..marker.Index].Trim();
        return before.Length > 0 ? before : SpeakBlock.Replace(text, "").Trim();
    }

    static List<string> SplitSentences(string text)
    {
        // Splits after ., !, ?, the ellipsis character, Devanagari danda marks and full-width
        // stops only when whitespace follows, so "3.5" stays whole and "Hi. How are you? Fine"
        // gives three sentences. Text with nothing to split returns as one item.
        var sentences = Regex.Split(text.Trim(), @"(?<=[.!?…।॥。！？])\s+")
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
        return sentences.Count > 0 ? sentences : [text.Trim()];
    }

    public static string MarkdownToPlainForSpeechPublic(string md)
    {
        return MarkdownToPlainForSpeech(md);
    }

    /// <summary>
    /// The literal marker is tried first, then the loose spelling.
    /// </summary>
    public static string RecallGuruPassageFromRaw(string raw)
    {
        var text = raw.Trim();
        if (text.Length == 0)
        {
            return "";
        }

        var markerIndex = text.IndexOf(SpokenMarker, StringComparison.OrdinalIgnoreCase);
        var markerLength = SpokenMarker.Length;
        if (markerIndex < 0)
        {
            var loose = SpokenSsmlMarker.Match(text);
            if (loose.Success)
            {
                markerIndex = loose.Index;
                markerLength = loose.Length;
            }
        }

        if (markerIndex >= 0)
        {
            var before = text[..markerIndex].Trim();
            var after = StripSsmlToPlain(text[(markerIndex + markerLength)..]).Trim();
            // The prelude is preferred when it has at least 40 characters and is not prompt text;
            // otherwise the spoken section's plain text is used, or the prelude when that is
            // empty.
            text = before.Length >= 40 && !LooksLikeTalkAiMachinery(before)
                ? before
                : after.Length > 0 ? after : before;
        }

        // Everything from a detail marker on goes, speak blocks are replaced by their plain text,
        // and heading signs and remaining marker spellings are removed.
        text = Regex.Replace(text, @"(?is)---DETAIL---.*", "");
        text = SpeakBlock.Replace(text, m => StripSsmlToPlain(m.Value).Trim());
        text = Regex.Replace(text, @"(?m)^#{1,6}\s+", "");
        text = Regex.Replace(text, @"(?i)---+?\s*SPOKEN(?:[_\s-]*SSML)?\s*-*|---DETAIL---", "");
        return text.Trim();
    }

    public static string SsmlFreeDisplayText(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        var text = StripImageMetadata(raw.Trim());
        // Code regions are masked first so the SSML and marker stripping below cannot alter tags,
        // dashes or indentation inside code samples; they are restored after the last pass.
        text = ChatMarkdownUtils.ProtectCodeRegions(text, out var codeRegions);
        // Speak blocks are removed until a pass changes nothing, so a block that becomes complete
        // only after an earlier removal also goes.
        var previous = "";
        while (previous != text)
        {
            previous = text;
            text = SpeakBlock.Replace(text, "").Trim();
        }

        // Marker stripping and markdown cleanup run before stray tags, break tags and leaked break
        // attributes are removed.
        text = CleanAssistantMarkdown(StripSpokenBlockMarkers(text));
        text = SsmlTag.Replace(text, "");
        text = Regex.Replace(text, @"(?i)<\s*break\b[^>]*/?\s*>", " ");
        text = Regex.Replace(text, @"(?i)\bbreak\s+time\s*=\s*[""'][^""']*[""']\s*/?", " ");
        text = StripSsmlFormatLeak(text);
        // Anything that still looks like SSML, including any '<', gets a second strip that keeps
        // line breaks.
        if (LooksLikeTalkAiContent(text)
            || text.Contains('<')
            || text.Contains("/speak", StringComparison.OrdinalIgnoreCase))
        {
            text = StripSsmlKeepLines(text);
            text = StripSsmlFormatLeak(text);
        }

        // Echoed instruction lines are removed last, and the masked code regions are restored into
        // the final text.
        text = StripSsmlFormatLeak(StripModelInstructionEcho(text)).Trim();
        return ChatMarkdownUtils.RestoreCodeRegions(text, codeRegions);
    }

    /// <summary>
    /// Same steps as StripSsmlToPlain, but line breaks are kept: each line is trimmed with inner
    /// double spaces collapsed, and runs of blank lines become one.
    /// </summary>
    static string StripSsmlKeepLines(string ssml)
    {
        var text = ssml.Trim().Replace("\r\n", "\n").Replace('\r', '\n');
        text = StageMarkerNoise.Replace(text, "");
        text = Regex.Replace(text, @"(?i)---SPOKEN_SSML---|---DETAIL---", "");
        text = Regex.Replace(text, @"(?is)</?\s*speak\b[^>]*>", "");
        text = Regex.Replace(text, @"<(?!/?\s*(?:speak|prosody|emphasis|voice|sub|lang|phoneme|say-as|mark|audio|break|amazon:)\b)(\p{L}[\p{L}\p{N}_\s./-]{0,48})>", " $1 ");
        text = Regex.Replace(text, @"<[^>]+>", "");
        text = StripSsmlFormatLeak(text);
        text = string.Join("\n", text.Split('\n').Select(line => Regex.Replace(line.Trim(), " {2,}", " ")));
        return Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>
    /// Removes SSML that survived as text: HTML-escaped speak, prosody, voice and emphasis tags,
    /// real SSML tags, and dash or slash debris such as "--/speak" or "/voice&gt;".
    /// </summary>
    static string StripSsmlFormatLeak(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        var cleaned = text;
        cleaned = Regex.Replace(cleaned, @"(?i)&lt;/?\s*speak\b[^&]*&gt;", "");
        cleaned = Regex.Replace(cleaned, @"(?i)&lt;/?\s*prosody\b[^&]*&gt;", "");
        cleaned = Regex.Replace(cleaned, @"(?i)&lt;/?\s*voice\b[^&]*&gt;", "");
        cleaned = Regex.Replace(cleaned, @"(?i)&lt;/?\s*emphasis\b[^&]*&gt;", "");
        cleaned = SsmlTag.Replace(cleaned, "");
        cleaned = Regex.Replace(cleaned, @"(?i)-{1,6}\s*/\s*voice\b\s*-{0,6}>?", "");
        // The lookbehind stops a slash that follows a letter from matching, so text like
        // "and/voice" stays.
        cleaned = Regex.Replace(cleaned, @"(?i)(?<![A-Za-z])/voice\b\s*>?", "");
        cleaned = Regex.Replace(cleaned, @"(?i)-{1,6}\s*/\s*speak\b\s*-{0,6}>?", "");
        cleaned = Regex.Replace(cleaned, @"(?i)(?<![A-Za-z])/speak\b\s*>?", "");
        cleaned = Regex.Replace(cleaned, @"(?i)-{1,6}\s*/\s*prosody\b\s*-{0,6}>?", "");
        // A line holding only a speak fragment is emptied, and a closing speak fragment at the
        // very end of the text is removed.
        cleaned = Regex.Replace(cleaned, @"(?im)^\s*/?\s*speak\s*>?\s*$", "");
        cleaned = Regex.Replace(cleaned, @"(?i)\s*(?:</?\s*speak\s*>|--+/speak|-*/speak|/speak>?)\s*$", "");
        cleaned = Regex.Replace(cleaned, @"[ \t]{2,}", " ");
        return Regex.Replace(cleaned, @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>
    /// Strips echoed prompt-template lines (output-format instructions, two-channel labels)
    /// while keeping the lesson text.
    /// </summary>
    public static string StripModelInstructionEcho(string text)
    {
        // Internal and format labels go first through StudyLessonDisplayFilters, then the
        // structure header line.
        var cleaned = StudyLessonDisplayFilters.StripInternalLabels(text);
        cleaned = StudyLessonDisplayFilters.StripFormatMetaLabels(cleaned);
        cleaned = Regex.Replace(
            cleaned,
            @"(?im)^\s*output\s*[—–-]\s*use (?:exactly )?this structure[^\n]*\n?",
            "");
        // Each line first loses a leading "1)" or "2)" option label; lines that still match an
        // instruction fingerprint are then dropped, while blank lines are kept so paragraphs stay
        // apart.
        cleaned = cleaned
            .Split('\n')
            .Select(StripOutputOptionLabel)
            .Where(line => line.Trim().Length == 0 || !IsInstructionFingerprintLine(line.Trim()))
            .Aggregate(new StringBuilder(), (sb, line) =>
            {
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }

                sb.Append(line);
                return sb;
            })
            .ToString();
        // Numbered channel headers in the "(1)", "(2)", "1)" and "2)" forms are removed together
        // with their whole line.
        cleaned = Regex.Replace(
            cleaned,
            @"(?im)^\s*\(\s*1\s*\)\s*Conversational spoken text only[^\n]*\n?",
            "");
        cleaned = Regex.Replace(
            cleaned,
            @"(?im)^\s*\(\s*2\s*\)\s*Plain\s*<speak>[^\n]*\n?",
            "");
        cleaned = Regex.Replace(
            cleaned,
            @"(?im)^\s*1\)\s*Conversational spoken text only[^\n]*\n?",
            "");
        cleaned = Regex.Replace(
            cleaned,
            @"(?im)^\s*2\)\s*Plain\s*<speak>[^\n]*\n?",
            "");
        cleaned = Regex.Replace(cleaned, @"\n{3,}", "\n\n").Trim();
        // A prelude made only of numbered channel lines is unwrapped, and the identity rewrite
        // runs on the result.
        return AssistantIdentitySanitize.Rewrite(
            StripTwoChannelPreludeParagraph(cleaned));
    }

    /// <summary>
    /// Applies only when the text is one or two non-empty lines, each at most 160 characters long
    /// and starting with "1) " or "2) ". The numbers are stripped and the lines joined by a blank
    /// line, so "1) Hello\n2) Let's begin" becomes "Hello\n\nLet's begin".
    /// </summary>
    static string StripTwoChannelPreludeParagraph(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        var paragraphs = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (paragraphs.Count < 1 || paragraphs.Count > 2)
        {
            return text;
        }

        if (paragraphs.Any(l => l.Length > 160))
        {
            return text;
        }

        if (paragraphs.Any(l => !Regex.IsMatch(l, @"^[12]\)\s+\S")))
        {
            return text;
        }

        return string.Join("\n\n", paragraphs.Select(l => Regex.Replace(l, @"^[12]\)\s+", "")));
    }

    /// <summary>
    /// When the whole line is an option label, the original line is returned so
    /// IsInstructionFingerprintLine can still recognize and drop it; otherwise the label prefix is
    /// removed and the content kept.
    /// </summary>
    static string StripOutputOptionLabel(string line)
    {
        var t = line.Trim();
        var stripped = Regex.Replace(
            t,
            @"(?is)^\s*[12]\)\s*(?:conversational spoken text only|plain\s*<?speak[^:]*|explanatory answer[^:]*|rich\s*<?speak[^:]*)\s*:?\s*",
            "");
        return stripped.Length > 0 ? stripped : t;
    }

    /// <summary>
    /// Matched against the start of the trimmed line: any line opening with "(1)" or "(2)" counts
    /// whatever follows, as do the listed prompt phrases, bare SSML tags and the
    /// StudyLessonDisplayFilters checks.
    /// </summary>
    static bool IsInstructionFingerprintLine(string t)
    {
        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^\(\s*[12]\s*\)"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^[12]\)\s*(conversational spoken|plain\s*<?speak|explanatory answer|rich\s*<?speak)"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^output\s*[—–-]\s*use (?:exactly )?this structure"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^conversational spoken text only"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^plain\s*<?speak"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^never omit ssml"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^optional \*\*bold\*\*"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^weave points in speech"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^like a live tutor, not slides"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^no markdown inside\s*<?speak"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^break time\s*="))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^<break\b"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^</?(?:speak|prosody|break)\b"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^gemini live\s*·\s*conversational explanation"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^hidden image metadata"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^complete on-screen lesson"))
        {
            return true;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"(?i)^do not invent closing markers"))
        {
            return true;
        }

        if (StudyLessonDisplayFilters.IsModeBannerLine(t))
        {
            return true;
        }

        if (StudyLessonDisplayFilters.IsInstructionFingerprintLine(t))
        {
            return true;
        }

        if (StudyLessonDisplayFilters.IsModelReasoningLine(t))
        {
            return true;
        }

        return false;
    }

    public static string StudyLessonDisplayMarkdown(string raw)
    {
        return ChatMarkdownUtils.CleanupStudyLessonMarkdown(raw);
    }

    /// <summary>Course help voice + card: authored Course_help_ssml or rich markdown, speak window ≤ 600 words.</summary>
    public static ToolConversationReply CoursesVoiceFromRaw(string raw, string latestUserMessage = null)
    {
        // The 600-word budget replaces the spoon-feed budget for the bubble; an authored speak
        // block is still capped at SpokenMaxWords inside CleanSpokenSsml.
        const int maxWords = 600;
        var trimmed = StripImageMetadata(raw.Trim());
        if (trimmed.Length == 0)
        {
            return new ToolConversationReply("", null, null);
        }

        var parsed = BackfillParsed(
            TryParseDelimited(trimmed, maxWords) ?? TryParseLegacy(trimmed, maxWords),
            trimmed,
            maxWords);
        // SpokenDisplayText holds the clamped bubble in the parse paths, so it is preferred when
        // non-empty.
        var display = SsmlFreeDisplayText(
            parsed.SpokenDisplayText.Length > 0
                ? parsed.SpokenDisplayText
                : parsed.DisplayText);
        // When the parsed display reads as failure text, the study-lesson parse of the original
        // raw reply is tried and used only if its display is not failure text too.
        if (!LooksLikeValidCoursesMarkdown(display))
        {
            var study = StudyLessonFromRaw(raw);
            if (LooksLikeValidCoursesMarkdown(study.DisplayText))
            {
                return new ToolConversationReply(
                    study.DisplayText,
                    study.SpokenSsml ?? parsed.SpokenSsml?.Trim(),
                    null);
            }
        }

        // Blank SSML becomes null.
        var spoken = parsed.SpokenSsml?.Trim();
        return new ToolConversationReply(
            display,
            string.IsNullOrWhiteSpace(spoken) ? null : spoken,
            null);
    }

    static bool LooksLikeValidCoursesMarkdown(string text)
    {
        return !StudyApiResponses.IsFailureText(text);
    }

    /// <summary>Course help bubble and ChatTTS script: full markdown sermon.</summary>
    public static ToolConversationReply StudyLessonFromRaw(string raw)
    {
        // Image metadata is stripped first, and empty input returns an empty reply with no speech.
        var trimmed = StripImageMetadata(raw.Trim());
        if (trimmed.Length == 0)
        {
            return new ToolConversationReply("", null, null);
        }

        string detailRaw = null;
        var normalized = trimmed;
        // With a spoken marker, the first speak block after it becomes the SSML when it has
        // speakable text, and the display is chosen between the text before the marker and the
        // rest after it.
        var spokenStart = FindSpokenSsmlMarker(trimmed);
        if (spokenStart != null)
        {
            var beforeMarker = trimmed[..spokenStart.Index].Trim();
            var afterMarker = trimmed[(spokenStart.Index + spokenStart.Length)..].Trim();
            // Everything after a detail marker is dropped.
            afterMarker = Regex.Replace(afterMarker, @"(?is)---DETAIL---.*", "").Trim();

            var ssmlMatch = SpeakBlock.Match(afterMarker);
            if (ssmlMatch.Success && LooksLikeSpokenSsmlBlock(ssmlMatch.Value))
            {
                detailRaw = ssmlMatch.Value.Trim();
            }

            var afterDisplayRaw = ssmlMatch.Success
                ? afterMarker.Replace(ssmlMatch.Value, "").Trim()
                : afterMarker;

            var beforeUsable = beforeMarker.Length > 0 && !LooksLikeTalkAiMachinery(beforeMarker);
            var afterUsable = afterDisplayRaw.Length > 0 && !LooksLikeTalkAiMachinery(afterDisplayRaw);
            if (beforeUsable && afterUsable)
            {
                // When both sides are usable, the one with more words wins, and the prelude wins a
                // tie.
                normalized = CountSpeakableWords(beforeMarker) >= CountSpeakableWords(afterDisplayRaw)
                    ? beforeMarker
                    : afterDisplayRaw;
            }
            else if (beforeUsable)
            {
                normalized = beforeMarker;
            }
            else if (afterUsable)
            {
                normalized = afterDisplayRaw;
            }
            else
            {
                // When neither side is usable, the text after the marker is preferred if any
                // remains.
                normalized = afterDisplayRaw.Length > 0 ? afterDisplayRaw : beforeMarker;
            }

            // The speak block's plain text is merged into the display according to the containment
            // and size rules of MergeDisplayText.
            normalized = MergeDisplayText(normalized, detailRaw);
        }
        else
        {
            // Without a marker, the detail tail is dropped and the first speak block is pulled out
            // as the SSML and merged into the display the same way.
            normalized = Regex.Replace(normalized, @"(?is)---DETAIL---.*", "").Trim();
            var detailMatch = SpeakBlock.Match(normalized);
            if (detailMatch.Success && LooksLikeSpokenSsmlBlock(detailMatch.Value))
            {
                detailRaw = detailMatch.Value.Trim();
                normalized = normalized.Replace(detailMatch.Value, "").Trim();
                normalized = MergeDisplayText(normalized, detailRaw);
            }
        }

        // Only the marker path goes through the bubble sanitizer before the study-lesson cleanup.
        var display = ChatMarkdownUtils.CleanupStudyLessonMarkdown(
            spokenStart != null ? SanitizeAssistantBubbleText(normalized) : normalized);
        // An empty display falls back to the speak block's plain text; otherwise the speak block
        // is merged into the cleaned display.
        if (string.IsNullOrWhiteSpace(display) && detailRaw != null)
        {
            display = ChatMarkdownUtils.CleanupStudyLessonMarkdown(StripSsmlToPlain(detailRaw));
        }
        else if (detailRaw != null)
        {
            display = MergeDisplayText(display, detailRaw);
        }

        var spoken = MarkdownToPlainForSpeech(display).Trim();
        var spokenSsml = detailRaw;
        // A speak block that is a short teaser of the display is discarded.
        if (LooksLikeSpokenSsmlBlock(spokenSsml)
            && SpokenIsShortTeaserOfDisplay(
                StripSsmlToPlain(spokenSsml),
                spoken))
        {
            spokenSsml = null;
        }

        // Without usable SSML, study SSML is derived from the display's speech text.
        if (!LooksLikeSpokenSsmlBlock(spokenSsml) && spoken.Length > 0)
        {
            var derived = PolishSsmlForTts(spoken, studyLesson: true);
            if (LooksLikeSpokenSsmlBlock(derived))
            {
                spokenSsml = derived;
            }
        }

        return new ToolConversationReply(
            SsmlFreeDisplayText(display),
            LooksLikeSpokenSsmlBlock(spokenSsml) ? spokenSsml : null,
            null);
    }

    /// <summary>
    /// Removes duplicates by containment, ignoring case: if the display contains the block text,
    /// the display stays, and if the block contains the display and is longer, the block replaces
    /// it. Otherwise the block is appended unless it has at most max(8, display words / 5) words,
    /// so with a 100-word display a 15-word block is dropped and a 25-word block is appended.
    /// </summary>
    static string MergeDisplayText(string display, string detailRaw)
    {
        if (!LooksLikeSpokenSsmlBlock(detailRaw))
        {
            return display ?? "";
        }

        var detail = StripSsmlToPlain(detailRaw).Trim();
        var shown = (display ?? "").Trim();
        if (detail.Length == 0)
        {
            return shown;
        }

        if (shown.Length == 0)
        {
            return detail;
        }

        if (shown.IndexOf(detail, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return shown;
        }

        if (detail.IndexOf(shown, StringComparison.OrdinalIgnoreCase) >= 0 && detail.Length > shown.Length)
        {
            return detail;
        }

        // A short spoken block adds nothing to a much longer bubble.
        if (CountSpeakableWords(detail) <= Math.Max(8, CountSpeakableWords(shown) / 5))
        {
            return shown;
        }

        return shown + "\n\n" + detail;
    }

    /// <summary>
    /// Same test as HasSpeakableSsmlContent: any text left after tag stripping qualifies, even
    /// plain text with no speak element.
    /// </summary>
    static bool LooksLikeSpokenSsmlBlock(string ssml)
    {
        return !string.IsNullOrWhiteSpace(StripSsmlToPlain(ssml ?? ""));
    }

    /// <summary>Prefers the text after the spoken marker; falls back to the prelude unless it is prompt machinery.</summary>
    static string ResolveSpokenPlainFallback(string displayRaw, string spokenRaw)
    {
        // When the spoken section is empty and the prelude is prompt text, the empty spoken
        // section is used, so no prelude text reaches the body.
        var fromSource = spokenRaw.Length > 0
            ? spokenRaw
            : displayRaw.Length > 0 && !LooksLikeTalkAiMachinery(displayRaw) ? displayRaw : spokenRaw;
        return StripModelInstructionEcho(fromSource.Trim());
    }

    static bool LooksLikeTalkAiMachinery(string text)
    {
        // Blank text counts as machinery, so an empty prelude is never preferred.
        var t = text.Trim();
        if (t.Length == 0)
        {
            return true;
        }

        var lower = t.ToLowerInvariant();
        if (lower.Contains("output — use exactly")
            || lower.Contains("output - use exactly")
            || lower.Contains("hidden image metadata")
            || lower.Contains("gemini live")
            || lower.Contains("voice session")
            || lower.Contains("study_output_mode")
            || lower.Contains("complete on-screen lesson first")
            || lower.Contains("never omit ssml")
            || lower.Contains("do not invent closing markers")
            || lower.Contains("system instruction says")
            || lower.Contains("we need to output the on-screen"))
        {
            return true;
        }

        if (StudyLessonDisplayFilters.IsModeBannerLine(t))
        {
            return true;
        }

        if (StudyLessonDisplayFilters.IsInstructionFingerprintLine(t))
        {
            return true;
        }

        if (StudyLessonDisplayFilters.IsModelReasoningLine(t))
        {
            return true;
        }

        // Text opening with a context header such as "Chapter:" counts as echoed prompt input.
        if (Regex.IsMatch(t, @"(?i)^(Course subject|Learning point|Student doubt|Chapter|Point|Language)\s*:"))
        {
            return true;
        }

        // The channel instruction phrase counts only in short text of under 40 words, so a long
        // lesson that mentions it is kept.
        if (Regex.IsMatch(t, @"(?i)conversational spoken text only") && CountSpeakableWords(t) < 40)
        {
            return true;
        }

        return false;
    }

    static int CountSpeakableWords(string text)
    {
        // Counts whitespace-separated tokens, so markdown symbols like "-" or "##" count as words
        // unless the text is converted first; "  a  b " gives 2.
        return Regex.Split(text.Trim(), @"\s+").Count(p => p.Length > 0);
    }

    /// <summary>
    /// When `---SPOKEN_SSML---` handoff failed, chat must still be clean Markdown; SSML fences stay spoken-only.
    /// </summary>
    public static string PlainChatBotDisplayText(string raw)
    {
        return ChatMarkdownUtils.PreprocessAssistantMarkdown(SsmlFreeDisplayText(raw));
    }

    /// <summary>
    /// Builds speakable SSML from markdown, plain text or existing SSML.
    /// </summary>
    public static string PolishSsmlForTts(
        string input,
        bool studyLesson = false,
        string languageTag = null)
    {
        // Blank input gives an empty speak element.
        if (string.IsNullOrWhiteSpace(input))
        {
            return "<speak></speak>";
        }

        // Input containing "<speak" is stripped as SSML, and anything else is converted as
        // markdown.
        var plain = input.Contains("<speak", StringComparison.OrdinalIgnoreCase)
            ? StripSsmlToPlain(input)
            : MarkdownToPlainForSpeech(input);
        if (plain.Length == 0)
        {
            return "<speak></speak>";
        }

        // The language tag defaults to en-US.
        var ssmlLang = string.IsNullOrWhiteSpace(languageTag)
            ? "en-US"
            : languageTag.Trim();
        // The study form writes a full SSML header with the language and a per-language prosody
        // rate, and keeps the inner markup from PrepareSsmlInnerFromPlain; the other form uses
        // BuildProsodySsml, which takes no language tag.
        if (studyLesson)
        {
            var inner = PrepareSsmlInnerFromPlain(plain, ssmlLang);
            return $"<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='{ssmlLang}'>\n" +
                   $"<prosody rate='{WindowsTalkTts.StudySsmlProsodyRateFor(ssmlLang)}' pitch='medium'>{inner}</prosody>\n" +
                   "</speak>";
        }

        return BuildProsodySsml(plain);
    }

    /// <summary>
    /// Three or more dashes, optional spaces on the same line, "SPOKEN" with an optional SSML
    /// suffix, and trailing dashes, as in "--- SPOKEN SSML ---".
    /// </summary>
    static readonly Regex SpokenSsmlMarker = new(
        @"(?i)---+?[^\S\n]*SPOKEN(?:[_\s-]*SSML)?\s*-*",
        RegexOptions.Compiled);

    /// <summary>
    /// A block marker with two or more dashes on each side of SSML, as in "-- SSML --".
    /// </summary>
    static readonly Regex SsmlBlockMarker = new(
        @"(?i)--+\s*SSML\s*--+",
        RegexOptions.Compiled);

    /// <summary>
    /// Removes marker spellings wrapped in emphasis characters, END_ variants, the detail marker,
    /// the joined ENDSPOKENSSML form and dash-slash speak debris.
    /// </summary>
    static readonly Regex StageMarkerNoise = new(
        @"(?i)[*_~`]*\s*---+?[^\S\n]*(?:END[_\s-]*)?(?:SPOKEN(?:[_\s-]*SSML)?|SSML)\s*-*\s*[*_~`]*|[*_~`]*\s*---+?\s*DETAIL\s*---+?\s*[*_~`]*|\*{0,2}---ENDSPOKENSSML---\*{0,2}|-{1,6}\s*/\s*speak\b\s*-{0,6}",
        RegexOptions.Compiled);

    /// <summary>
    /// Lazy and spanning lines, so a match runs from an opening speak tag to the first closing one.
    /// </summary>
    static readonly Regex SpeakBlock = new(
        @"(?is)<\s*speak\b[^>]*>.*?</\s*speak\s*>",
        RegexOptions.Compiled);

    /// <summary>
    /// Opening or closing tags of SSML elements other than break, which callers handle separately.
    /// </summary>
    static readonly Regex SsmlTag = new(
        @"(?i)</?\s*(?:speak|prosody|emphasis|voice|sub|lang|phoneme|say-as|mark|audio|amazon:[\w-]+)\b[^>]*>",
        RegexOptions.Compiled);

    /// <summary>
    /// Cut points for TrimInterviewerRolePlayContinuation; each pattern ignores case through its
    /// inline flag.
    /// </summary>
    static readonly string[] CandidateRolePlayPatterns =
    {
        @"(?i)\bTo hook\b",
        @"(?i)\bTypically,?\s+you\b",
        @"(?i)\bThese steps\b",
        @"(?i)\bHere'?s how\b",
        @"(?i)\bYou would\b",
        @"(?i)\bYou should\b",
        @"(?i)\bThe steps (are|would be)\b",
        @"(?i)\bFor (a typical|continuous)\b",
        @"(?i)\bIn practice,?\s+you\b",
    };

    /// <summary>
    /// A whole line "image_query: ..." with optional bold markers and quotes; group 1 holds the
    /// value.
    /// </summary>
    static readonly Regex ImageQueryLine = new(
        @"^\s*(?:\*{0,2})?image[\s_\-]*i?query\s*[=:]\s*[""']?([^""'\n]+)[""']?\s*(?:\*{0,2})?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// The inline form requires the value to be quoted.
    /// </summary>
    static readonly Regex ImageQueryInline = new(
        @"\bimage[\s_\-]*i?query\s*[=:]\s*[""']([^""'\n]+)[""']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches only an object with need_image followed by image_query, in that order and with no
    /// other keys; group 2 holds the query.
    /// </summary>
    static readonly Regex ImageMetaJson = new(
        @"\{\s*""need_image""\s*:\s*(true|false|1|0)\s*,\s*""image_query""\s*:\s*""([^""]*)""\s*\}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
}
