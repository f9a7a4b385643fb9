/*
 * Builds the opening keyword strings that start a tool session and answers two small routing
 * questions. Tool names are compared case-insensitively, and a blank topic is replaced by a
 * placeholder phrase. BuildResearcherStartKeyword combines topic, question, field and depth into
 * one research command with a sources instruction. IsSessionStage checks the "stage" parameter.
 */
namespace BellaLio.App.Helpers;

public static class ToolSessionApiHelper
{
    /// <summary>
    /// Returns true if the route id is one of five ids, compared exactly, or if the tool name is
    /// one of five display names, ignoring case.
    /// </summary>
    public static bool UsesHiDotStart(string toolRouteId, string toolName) =>
        toolRouteId is "researcher" or "supervisor" or "habit_craft" or "scheduler" or "logic_booster"
        || string.Equals(toolName, "Researcher", StringComparison.OrdinalIgnoreCase)
        || string.Equals(toolName, "Supervisor", StringComparison.OrdinalIgnoreCase)
        || string.Equals(toolName, "Habit Craft", StringComparison.OrdinalIgnoreCase)
        || string.Equals(toolName, "Scheduler", StringComparison.OrdinalIgnoreCase)
        || string.Equals(toolName, "Logic Booster", StringComparison.OrdinalIgnoreCase);

    public static void MergeLanguageParam(
        Dictionary<string, string> parameters,
        string toolName,
        string textForDetection)
    {
    }

    public static string NoGreetingStartKeyword(string toolName, string topic)
    {
        // For example, " stress " with "Mental Wellness" gives "/listen stress".
        var t = string.IsNullOrWhiteSpace(topic) ? "the selected topic" : topic.Trim();

        // The checks run in order and the first match wins. Confidence Booster and Personality
        // Development share the /coach command.
        if (string.Equals(toolName, "Confidence Booster", StringComparison.OrdinalIgnoreCase))
            return $"/coach {t}";

        if (string.Equals(toolName, "Personality Development", StringComparison.OrdinalIgnoreCase))
            return $"/coach {t}";

        // StagePro always starts with fixed viva arguments: "Viva", "Examiner" and "10 min".
        if (string.Equals(toolName, "StagePro", StringComparison.OrdinalIgnoreCase))
            return GenericToolSessionHelper.StageProStrictStartKeyword("Viva", t, "Examiner", "10 min");

        if (string.Equals(toolName, "Mental Wellness", StringComparison.OrdinalIgnoreCase)
            || string.Equals(toolName, "Depression Control Buddy", StringComparison.OrdinalIgnoreCase))
            return $"/listen {t}";

        if (string.Equals(toolName, "Researcher", StringComparison.OrdinalIgnoreCase)
            || string.Equals(toolName, "Research", StringComparison.OrdinalIgnoreCase))
            return $"/survey --short {t}";

        // Any unlisted tool gets the generic /start command.
        return $"/start {t}";
    }

    public static string BuildResearcherStartKeyword(
        string? topic,
        string? researchQuestion,
        string? researchField,
        string? researchDepth)
    {
        var question = (researchQuestion ?? "").Trim();
        var field = (researchField ?? "").Trim();
        var depth = string.IsNullOrWhiteSpace(researchDepth) ? "Survey" : researchDepth.Trim();
        // The anchor comes from the first non-blank of topic, question and field, otherwise a
        // placeholder.
        var anchor = !string.IsNullOrWhiteSpace(topic)
            ? topic.Trim()
            : question.Length > 0
                ? question
                : field.Length > 0
                    ? field
                    : "the selected research topic";

        // Any depth containing "survey" gives the short survey. Anything else, such as "Deep
        // dive", gives /research --deep.
        var command = depth.Contains("survey", StringComparison.OrdinalIgnoreCase)
            ? "/survey --short"
            : "/research --deep";

        var details = question.Length > 0 && field.Length > 0
            ? $"Question: {question}. Field: {field}."
            : question.Length > 0
                ? $"Question: {question}."
                : field.Length > 0
                    ? $"Field: {field}."
                    : "";

        // For example, a null topic, question "Why?", blank field and null depth give "/survey
        // --short Why?. Question: Why?. Depth: Survey. Include a Sources…".
        return $"{command} {anchor}. {details} Depth: {depth}. Include a Sources & References section with clickable URLs, authors, and years.".Trim();
    }

    /// <summary>
    /// A missing "stage" key yields null and so false. The match ignores case, so "session" counts.
    /// </summary>
    public static bool IsSessionStage(Dictionary<string, string> parameters) =>
        string.Equals(parameters.GetValueOrDefault("stage"), "SESSION", StringComparison.OrdinalIgnoreCase);
}
