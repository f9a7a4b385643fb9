using BellaLio.App.Helpers;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// Courses, MyBook and Language Courses against the web API: the syllabus for a topic, and the
/// lesson content of each phase (explanation, practice, doubt, summary) for one syllabus point.
/// </summary>
public sealed class StudyLearnService
{
    private readonly ApiService _api;

    public StudyLearnService(ApiService api) => _api = api;

    /// <summary>One phase's content: markdown to show, lesson images, and SSML for the avatar.</summary>
    public sealed record LessonReply(string DisplayText, IReadOnlyList<string> ImageUrls, string? SpokenSsml);

    /// <summary>
    /// Asks for a syllabus ("learn_lang" type for language courses, "study" otherwise) and parses
    /// it into points. An error reply, or one that yields no points, is raised.
    /// </summary>
    public async Task<(string SyllabusJson, List<StudyMasterPoint> Points)> FetchSyllabusAsync(
        string apiTool,
        string topic,
        string toolRouteId,
        string language,
        string? bridgeLanguage,
        CancellationToken ct = default)
    {
        var type = toolRouteId == "learn_lang" ? "learn_lang" : "study";
        var res = await _api.FetchStudySyllabusAsync(apiTool, topic, type, language, bridgeLanguage, ct)
            .ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(res.Error) && string.IsNullOrWhiteSpace(res.SyllabusJson))
            throw new InvalidOperationException(ApiErrorMessages.FromResponse(res));

        var json = res.SyllabusJson ?? res.Keyword ?? "";
        var points = SyllabusParser.ParsePointsFromJson(json);
        if (points.Count == 0)
            throw new InvalidOperationException("Failed to parse syllabus.");
        return (json, points);
    }

    /// <summary>
    /// Posts the phase keyword for the point under the session's tool. In talk mode the reply
    /// carries SSML, and an explanation also gets lesson images.
    /// </summary>
    public async Task<LessonReply> FetchLessonAsync(
        StudySession session,
        StudyMasterPoint point,
        string phase,
        string keyword,
        bool talkWithAiMode,
        CancellationToken ct = default)
    {
        var parameters = new Dictionary<string, string>
        {
            ["stage"] = "SESSION",
            ["topic"] = session.Topic,
            ["chapter"] = point.Chapter,
            ["point"] = point.SubPoint,
            ["mode"] = phase,
            ["language"] = StudySessionLanguages.OutputLanguage(session),
        };
        if (StudySessionLanguages.IsLearnLang(session) || StudySessionLanguages.UsesMyBookBridgeMode(session))
            parameters["bridge_language"] = StudySessionLanguages.BridgeLanguage(session);
        if (!string.IsNullOrWhiteSpace(session.LastModel))
            parameters["model"] = session.LastModel;
        if (talkWithAiMode)
            parameters["talk_with_ai"] = "1";

        var wantImages = talkWithAiMode && phase == StudyLearnOutputPrompts.ModeExplanation;
        if (wantImages)
        {
            foreach (var kv in StudyLearnOutputPrompts.LessonImageApiParams(session.Topic, point.Chapter, point.SubPoint))
                parameters[kv.Key] = kv.Value;
        }

        var res = await _api.PostAsync(new ApiRequest
        {
            Tool = session.ApiTool,
            Keyword = keyword,
            Params = parameters
        }, ct).ConfigureAwait(false);

        var parsed = ToolLessonReply.FromApi(res, talkWithAiMode);
        var images = wantImages
            ? await LessonImagesAsync(res, parsed.DisplayText, session, point, ct).ConfigureAwait(false)
            : [];
        return new LessonReply(parsed.DisplayText, images, parsed.SpokenSsml);
    }

    /// <summary>
    /// The reply's own images first, else an image search from the lesson; a failed search only
    /// costs the images.
    /// </summary>
    private static async Task<IReadOnlyList<string>> LessonImagesAsync(
        ApiResponse res,
        string displayText,
        StudySession session,
        StudyMasterPoint point,
        CancellationToken ct)
    {
        try
        {
            var own = ChatMessageImages.FilterDisplayableCandidates(res.PreferredImageUrls, 6);
            if (own.Count > 0)
                return own;
            return await StudyTalkImageHelpers.ResolveFallbackImagesAsync(
                AppServices.Config.ApiBaseUrl,
                res.ResponseText ?? "",
                displayText,
                res.ImageDecision,
                point.SubPoint,
                session.Topic,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DebugLog.Info("Study lesson images skipped: " + ex.Message);
            return [];
        }
    }
}
