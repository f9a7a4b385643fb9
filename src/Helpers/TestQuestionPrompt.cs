/*
 * Rewrites test paper questions in place so the desktop UI sees one prompt field, one sub-question
 * list and a small set of canonical type names. NormalizePaper walks the top-level questions, and
 * NormalizeQuestion fixes each node before it recurses into that node's sub-questions. Within a
 * node the steps run in order: sub-question lists are merged first, then the prompt is chosen,
 * then the type is made canonical. Type-specific repairs run last, so they see the canonical type.
 * A matching question that is missing a column is turned into a SHORT question whose prompt lists
 * the items that remain.
 */
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>Normalizes API question payloads for desktop test UI.</summary>
public static class TestQuestionPrompt
{
    /// <summary>
    /// Returns the first non-blank field, checked in the order below, with surrounding spaces
    /// trimmed. For example, with a blank Prompt and Question "  What is X? ", the result is "What
    /// is X?". If all six fields are blank, it returns an empty string.
    /// </summary>
    public static string EffectivePrompt(TestQuestionResponse q)
    {
        foreach (var candidate in new[] { q.Prompt, q.Question, q.FillPrompt, q.Scenario, q.Text, q.Stem })
        {
            if (!string.IsNullOrWhiteSpace(candidate))
                return candidate.Trim();
        }

        return "";
    }

    public static void NormalizePaper(TestPaperResponse paper)
    {
        foreach (var q in paper.Questions)
            NormalizeQuestion(q);
    }

    private static void NormalizeQuestion(TestQuestionResponse q)
    {
        // A non-empty SubQuestions list is kept as it is. Otherwise NestedQuestions is tried
        // before SubQuestionsSnake, so NestedQuestions wins when both are filled.
        if ((q.SubQuestions == null || q.SubQuestions.Count == 0)
            && q.NestedQuestions is { Count: > 0 })
        {
            q.SubQuestions = q.NestedQuestions;
        }

        if ((q.SubQuestions == null || q.SubQuestions.Count == 0)
            && q.SubQuestionsSnake is { Count: > 0 })
        {
            q.SubQuestions = q.SubQuestionsSnake;
        }

        // Prompt is overwritten only when some candidate field has text, so a question with no
        // text keeps its original Prompt value.
        var effective = EffectivePrompt(q);
        if (!string.IsNullOrWhiteSpace(effective))
            q.Prompt = effective;

        // Spaces and hyphens both become underscores, so "true-false" gives "TRUE_FALSE" and "fill
        // in blanks" gives "FILL_IN_BLANKS", which maps to FILL_BLANK. A type that matches no
        // branch, such as "MCQ", keeps its original string.
        var typeUpper = (q.Type ?? "").Trim().ToUpperInvariant().Replace('-', '_').Replace(' ', '_');

        // The last branch applies only when the type matched none of the spellings. A question
        // with sub-questions and a scenario then becomes CASE_STUDY even if it had no type.
        if (typeUpper is "MATCH" or "MATCHING" or "MATCHING_TYPE")
            q.Type = "MATCHING";
        else if (typeUpper is "TF" or "TRUEFALSE" or "TRUE_FALSE")
            q.Type = "TRUE_FALSE";
        else if (typeUpper is "FILL" or "FILL_IN_BLANKS" or "FILLBLANK" or "FILL_BLANK")
            q.Type = "FILL_BLANK";
        else if (typeUpper is "SHORT_ANSWER" or "SHORT")
            q.Type = "SHORT";
        else if (typeUpper is "LONG_ANSWER" or "LONG")
            q.Type = "LONG";
        else if (typeUpper is "CASE" or "CASESTUDY" or "CASE_STUDY")
            q.Type = "CASE_STUDY";
        else if (q.SubQuestions is { Count: > 0 } && !string.IsNullOrWhiteSpace(q.Scenario))
            q.Type = "CASE_STUDY";

        // A case study must show a narrative, so the prompt is used as the scenario when no
        // scenario was sent.
        if (string.Equals(q.Type, "CASE_STUDY", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(q.Scenario)
            && !string.IsNullOrWhiteSpace(q.Prompt))
        {
            q.Scenario = q.Prompt.Trim();
        }

        if (string.Equals(q.Type, "MATCHING", StringComparison.OrdinalIgnoreCase))
        {
            var left = (q.MatchingLeft ?? [])
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .ToList();
            var right = (q.MatchingRight ?? [])
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .ToList();

            // Empty columns are stored as null rather than as empty lists.
            q.MatchingLeft = left.Count > 0 ? left : null;
            q.MatchingRight = right.Count > 0 ? right : null;

            // For example, left ["a","b"] with right [] gives type SHORT and a prompt ending
            // "Column A:\n1. a\n2. b". Column B items are labelled A, B, C and so on.
            if (left.Count == 0 || right.Count == 0)
            {
                q.Type = "SHORT";
                var basePrompt = string.IsNullOrWhiteSpace(q.Prompt)
                    ? "Match related items and write your pairs."
                    : q.Prompt.Trim();
                if (left.Count > 0 || right.Count > 0)
                {
                    q.Prompt = basePrompt
                        + (left.Count > 0 ? "\n\nColumn A:\n" + string.Join("\n", left.Select((s, i) => $"{i + 1}. {s}")) : "")
                        + (right.Count > 0 ? "\n\nColumn B:\n" + string.Join("\n", right.Select((s, i) => $"{(char)('A' + i)}. {s}")) : "");
                }
                else if (!basePrompt.Contains('\n') && basePrompt.Contains("Match", StringComparison.OrdinalIgnoreCase))
                {
                    // The note is added only when both columns are empty and the prompt is a
                    // single line that mentions "Match".
                    q.Prompt = basePrompt + "\n\n(The generated match lists were incomplete. Write any correct keyword→description pairs you know for this topic.)";
                }
            }
            else if (string.IsNullOrWhiteSpace(q.Prompt))
            {
                q.Prompt = "Match each item on the left with the correct description on the right.";
            }
        }

        // A true/false question with no options gets the two fixed choices.
        if (string.Equals(q.Type, "TRUE_FALSE", StringComparison.OrdinalIgnoreCase)
            && (q.Options is null || q.Options.Count == 0))
        {
            q.Options = ["True", "False"];
        }

        // Recursion runs after the parent is fixed, so children are normalized with their own
        // fields only.
        if (q.SubQuestions is null) return;

        foreach (var sub in q.SubQuestions)
            NormalizeQuestion(sub);
    }
}
