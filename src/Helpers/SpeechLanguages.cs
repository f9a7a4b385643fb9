/*
 * Builds the speech language lists from AppSupportedLanguages once, at type initialization, and
 * maps between tags, labels, short codes and language names. ResolveSttTag turns blank or auto
 * selections into the en-US default before normalizing. PickerLabel, ShortCode and TagForName
 * build on it and fall back to the resolved tag or the default when no list entry matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BellaLio.App.Helpers;

/// <summary>Speech-to-text language options.</summary>
public static class SpeechLanguages
{
    private static readonly IReadOnlyList<(string Tag, string Label)> _topicOptions =
        AppSupportedLanguages.SpeechPickerOptions()
            .Select(p => (Tag: p.Item1, Label: p.Item2))
            .ToList();

    /// <summary>
    /// Must stay after _topicOptions: static fields initialize in textual order, so moving it up
    /// would concatenate a null list and fail type initialization; AutoTag is a const and is
    /// available regardless.
    /// </summary>
    private static readonly IReadOnlyList<(string Tag, string Label)> _pickerOptions =
        new[] { (Tag: AutoTag, Label: "Auto detect") }.Concat(_topicOptions).ToList();

    /// <summary>(BCP-47 tag, UI label) from the app's supported speech languages.</summary>
    public static IReadOnlyList<(string Tag, string Label)> Options => _topicOptions;

    public const string DefaultTag = "en-US";

    /// <summary>Auto detect followed by all speech language options.</summary>
    public static IReadOnlyList<(string Tag, string Label)> PickerOptions => _pickerOptions;

    public static string ResolveSttTag(string? tag)
    {
        string trimmed = tag?.Trim() ?? "";
        // Empty, whitespace, null and any casing of auto all resolve to en-US; other tags go to
        // NormalizeSttTag with DefaultTag as its fallback argument.
        if (trimmed.Length == 0 ||
            string.Equals(trimmed, AutoTag, StringComparison.OrdinalIgnoreCase))
            return DefaultTag;

        return AppSupportedLanguages.NormalizeSttTag(trimmed, DefaultTag);
    }

    public const string AutoTag = "auto";

    /// <summary>True when UI selection is auto-detect.</summary>
    public static bool IsAuto(string? tag) =>
        string.Equals(tag?.Trim(), AutoTag, StringComparison.OrdinalIgnoreCase);

    public static string PickerLabel(string? tag)
    {
        // Returns "Auto" here, while SpeechLanguageSupport.DisplayName checks auto first and shows
        // "Auto detect".
        if (IsAuto(tag))
            return "Auto";

        string resolved = ResolveSttTag(tag);
        string? cardLabel = AppSupportedLanguages.SpeechPickerLabelForTag(resolved);
        if (cardLabel is not null)
            return cardLabel;

        // When nothing matches, FirstOrDefault yields a default tuple whose Label is null, so the
        // resolved tag itself is returned.
        return Options.FirstOrDefault(o => string.Equals(o.Tag, resolved, StringComparison.OrdinalIgnoreCase)).Label
               ?? resolved;
    }

    /// <summary>Short abbreviation of the language name for compact UI.</summary>
    public static string ShortCode(string? tag)
    {
        if (IsAuto(tag))
            return "Auto";

        string full = PickerLabel(tag);
        // "Hindi (India)" -> "Hindi"; "English (United States)" -> "English"
        string name = full.Split('(')[0].Split(',')[0].Trim();

        // Unlisted names keep their first three letters, so "Swedish" becomes "Swe"; names shorter
        // than three characters stay whole.
        return name switch
        {
            "English" => "Eng",
            "Hindi" => "Hin",
            "Spanish" => "Spa",
            "French" => "Fre",
            "German" => "Ger",
            "Japanese" => "Jpn",
            "Korean" => "Kor",
            "Chinese" => "Chi",
            "Arabic" => "Ara",
            "Portuguese" => "Por",
            "Russian" => "Rus",
            "Tamil" => "Tam",
            "Telugu" => "Tel",
            "Marathi" => "Mar",
            "Bengali" => "Ben",
            "Urdu" => "Urd",
            "Gujarati" => "Guj",
            "Kannada" => "Kan",
            "Malayalam" => "Mal",
            "Punjabi" => "Pun",
            "Italian" => "Ita",
            "Turkish" => "Tur",
            "Thai" => "Tha",
            "Vietnamese" => "Vie",
            "Indonesian" => "Ind",
            "Filipino" => "Fil",
            "Persian" => "Per",
            "Hebrew" => "Heb",
            "Dutch" => "Dut",
            "Polish" => "Pol",
            "Ukrainian" => "Ukr",
            "Swahili" => "Swa",
            _ => name.Length >= 3 ? name[..3] : name
        };
    }

    public static string TagForName(string? languageName)
    {
        if (string.IsNullOrWhiteSpace(languageName))
            return DefaultTag;

        string requested = AppSupportedLanguages.NormalizeBridgeLanguageName(languageName);

        // Caller passed a BCP tag (e.g. "en-US") that is one of the Options tags.
        if (requested.Contains('-', StringComparison.Ordinal) &&
            Options.Any(o => o.Tag.Equals(requested, StringComparison.OrdinalIgnoreCase)))
            return requested;

        // An exact display-name match takes priority over the label scan below; a match counts
        // only when the entry's DisplayName is non-empty.
        AppLanguageSpec spec = AppSupportedLanguages.Entries
            .FirstOrDefault(e => e.DisplayName.Equals(requested, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(spec.DisplayName))
            return spec.SttTag;

        // This last resort accepts a label equal to or starting with the name, so "Hindi" matches
        // "Hindi (India)". The first matching entry wins, and no match gives a null Tag and thus
        // en-US.
        return Options.FirstOrDefault(o =>
                o.Label.Equals(requested, StringComparison.OrdinalIgnoreCase) ||
                o.Label.StartsWith(requested, StringComparison.OrdinalIgnoreCase))
            .Tag ?? DefaultTag;
    }
}
