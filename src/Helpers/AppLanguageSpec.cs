/*
 * Immutable value holding a language's display name, speech tag and picker label.
 */
namespace BellaLio.App.Helpers;

public readonly record struct AppLanguageSpec(
    string DisplayName,
    string SttTag,
    string SpeechPickerLabel);
