namespace BellaLio.App.Helpers;

/// <summary>
/// Selects how markdown text is rendered; Raw shows the text unformatted.
/// </summary>
public enum MarkdownDisplayMode
{
    Assistant,
    StudyLesson,
    Raw
}
