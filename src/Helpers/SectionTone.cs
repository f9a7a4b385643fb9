/*
 * Three section tones; Positive is 0, so an unset SectionTone reads Positive.
 */
namespace BellaLio.App.Helpers;

public enum SectionTone
{
    Positive,
    Negative,
    Neutral
}
