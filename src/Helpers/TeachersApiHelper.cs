/*
 * Builds a Teachers request from a lesson context and mode, posts it through the shared API
 * service, and returns the reply cleaned up for classroom display. GenerateAsync fills the keyword
 * and parameter map, throws when the response has an error field or the cleaned text is blank, and
 * otherwise returns the normalized markdown.
 */
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

public static class TeachersApiHelper
{
    public static async Task<string> GenerateAsync(
        TeachersContext ctx,
        string mode,
        CancellationToken ct = default)
    {
        var request = new ApiRequest
        {
            Keyword = TeachersPresets.GenerateKeyword(mode, ctx),
            Tool = "Teachers",
            Params = BuildParams(ctx, mode)
        };

        var response = await AppServices.Api.PostAsync(request, ct);
        // An error field takes precedence over any reply text and becomes an exception carrying a
        // user-facing message.
        if (!string.IsNullOrWhiteSpace(response.Error))
            throw new InvalidOperationException(ApiErrorMessages.FromResponse(response));

        // A null reply is treated as empty, so it ends in the retry message below rather than a
        // null result.
        var normalized = TeachersMarkdown.NormalizeForClassroom(response.ResponseText ?? "");
        if (string.IsNullOrWhiteSpace(normalized))
            throw new InvalidOperationException("Could not generate teaching content. Please try again.");

        return normalized;
    }

    public static Dictionary<string, string> BuildParams(TeachersContext ctx, string mode) =>
        new()
        {
            ["stage"] = "SESSION",
            ["topic"] = TeachersPresets.ApiTopic(ctx),
            ["teachers_mode"] = mode,
            ["subject"] = ctx.Subject,
            ["class_year"] = ctx.ClassYear,
            ["board"] = ctx.Board,
            ["focus"] = ctx.UnitTopic,
            ["unit_plan"] = Snip(ctx.UnitPlan),
            ["lesson_plan"] = Snip(ctx.LessonPlan)
        };

    private static string Snip(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        var t = text.Trim();
        // Plans are capped at 6000 characters after trimming; a 6500-character plan becomes its
        // first 6000 characters plus a newline and an ellipsis.
        return t.Length <= 6000 ? t : t[..6000] + "\n…";
    }
}
