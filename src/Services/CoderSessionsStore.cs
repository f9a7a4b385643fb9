/*
 * Sends coder questions to the shared API and keeps a short local history of replies.
 * CoderAiHelper builds an ApiRequest tagged with the SESSION stage and a keyword chosen from the
 * mode, and posts it through AppServices.Api. Its three methods differ mainly in where the topic,
 * problem and code come from. CoderSessionsStore prepends each saved reply as a CoderSessionEntry
 * to one JSON file and keeps the newest 40.
 */
using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// One saved AI reply; Preview holds at most the first 240 characters, and SavedAtMillis is Unix
/// milliseconds in UTC.
/// </summary>
public sealed class CoderSessionEntry
{
    public string Id { get; set; } = "";
    public string ProblemTitle { get; set; } = "";
    public string Language { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Preview { get; set; } = "";
    public long SavedAtMillis { get; set; }
}

public static class CoderAiHelper
{
    /// <summary>
    /// Uses the problem's own title and description; unlike the other two methods, the topic is not
    /// cut to 80 characters.
    /// </summary>
    public static async Task<string> AskAsync(
        string mode,
        CoderProblem problem,
        string language,
        string code,
        string runOutput,
        CancellationToken ct = default)
    {
        var api = AppServices.Api;
        var request = new ApiRequest
        {
            Keyword = CoderAiKeyword(mode, problem.Title),
            Tool = "BellaLio Coder",
            Params = new Dictionary<string, string>
            {
                ["stage"] = "SESSION",
                ["topic"] = problem.Title,
                ["coder_mode"] = mode,
                ["language"] = language,
                ["code"] = code,
                ["problem"] = problem.Description,
                ["run_output"] = runOutput ?? "",
            },
        };

        var response = await api.PostAsync(request, ct);
        // A null reply text becomes the fixed No response. string, so callers get a string to
        // display.
        return response.ResponseText ?? "No response.";
    }

    /// <summary>
    /// For free-form generation the keyword is plain text, not a slash command, and code and run
    /// output are sent empty. A 100-character prompt sends its first 80 characters as topic and all
    /// 100 as problem.
    /// </summary>
    public static async Task<string> AskGenerateAsync(string language, string prompt, CancellationToken ct = default)
    {
        var api = AppServices.Api;
        var request = new ApiRequest
        {
            Keyword = $"Generate starter {language} code for: {prompt}",
            Tool = "BellaLio Coder",
            Params = new Dictionary<string, string>
            {
                ["stage"] = "SESSION",
                ["topic"] = prompt.Length > 80 ? prompt[..80] : prompt,
                ["coder_mode"] = "generate",
                ["language"] = language,
                ["code"] = "",
                ["problem"] = prompt,
                ["run_output"] = "",
            },
        };

        var response = await api.PostAsync(request, ct);
        return response.ResponseText ?? "No response.";
    }

    /// <summary>
    /// Same request as AskAsync, but the title and description arrive as separate strings, and the
    /// title is cut to 80 characters for the topic.
    /// </summary>
    public static async Task<string> AskForLessonAsync(
        string mode,
        string topicTitle,
        string problemDescription,
        string language,
        string code,
        string runOutput,
        CancellationToken ct = default)
    {
        var api = AppServices.Api;
        var request = new ApiRequest
        {
            Keyword = CoderAiKeyword(mode, topicTitle),
            Tool = "BellaLio Coder",
            Params = new Dictionary<string, string>
            {
                ["stage"] = "SESSION",
                ["topic"] = topicTitle.Length > 80 ? topicTitle[..80] : topicTitle,
                ["coder_mode"] = mode,
                ["language"] = language,
                ["code"] = code,
                ["problem"] = problemDescription,
                ["run_output"] = runOutput ?? "",
            },
        };

        var response = await api.PostAsync(request, ct);
        return response.ResponseText ?? "No response.";
    }

    /// <summary>
    /// Known modes map to their slash command, with generate mapping to /scaffold. Any other mode,
    /// including empty, falls back to a short hint, e.g. mode "hint" with title Two Sum gives /hint
    /// --short Two Sum.
    /// </summary>
    private static string CoderAiKeyword(string mode, string title) =>
        mode switch
        {
            "explain" => $"/explain {title}",
            "debug" => $"/debug {title}",
            "generate" => $"/scaffold {title}",
            "review" => $"/review {title}",
            "fix" => $"/fix {title}",
            "tests" => $"/tests {title}",
            _ => $"/hint --short {title}",
        };
}

public static class CoderSessionsStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio", "coder_sessions.json");

    /// <summary>
    /// Rereads the file, puts the new entry first and writes back only the first 40, so the oldest
    /// entries drop off. Write errors are not caught here.
    /// </summary>
    public static void Save(string problemTitle, string language, string mode, string response)
    {
        var entry = new CoderSessionEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            ProblemTitle = problemTitle,
            Language = language,
            Mode = mode,
            Preview = response.Length > 240 ? response[..240] : response,
            SavedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        var list = Load();
        list.Insert(0, entry);
        var trimmed = list.Take(40).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(trimmed));
    }

    /// <summary>
    /// A missing, unreadable or malformed file reads as an empty list, so the next Save replaces a
    /// corrupt history with a single entry.
    /// </summary>
    public static List<CoderSessionEntry> Load()
    {
        if (!File.Exists(StorePath))
            return [];
        try
        {
            return JsonSerializer.Deserialize<List<CoderSessionEntry>>(File.ReadAllText(StorePath)) ?? [];
        }
        catch
        {
            return [];
        }
    }
}
