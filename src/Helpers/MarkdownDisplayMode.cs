namespace BellaLio.App.Helpers;

/// <summary>
/// Selects how markdown text is rendered; Raw shows the text unformatted.
/// </summary>
public enum MarkdownDisplayMode
{
    Assistant,
    StudyLesson,
    Raw,
    /// <summary>Assistant chat replies: runs the assistant markdown cleanup before rendering.</summary>
    AssistantChat,
    /// <summary>User chat text: rendered as typed.</summary>
    Chat,
    /// <summary>Rendered as given, with line endings unified.</summary>
    Default,
    /// <summary>Assistant lines in a lesson's introduction/doubt thread.</summary>
    IntroductionAssistant
}
