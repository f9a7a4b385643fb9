/*
 * Links graded result rows to the questions on a paper and produces readable correct-answer text.
 * Questions form a tree in which case-study wrappers hold sub-questions. FlattenAllQuestions and
 * FlattenLeafQuestions walk that tree depth-first: the first keeps every node and the second keeps
 * only answerable leaves. BuildQuestionMap indexes every node by id for result lookup. The
 * scenario lookups search the wrappers for a leaf id. DisplayCorrectAnswer uses the answer text on
 * the result row when present and otherwise falls back to DerivedCorrectAnswer, which formats the
 * key according to question type.
 */
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>Maps backend question result rows to paper questions and their correct answers.</summary>
public static class TestResultAnswerHelper
{
    /// <summary>
    /// A null paper gives an empty map. Nodes with blank ids are skipped. For duplicate ids, the
    /// first node in display order wins. Ids are compared ordinally, so "Q1" and "q1" are separate
    /// keys.
    /// </summary>
    public static Dictionary<string, TestQuestionResponse> BuildQuestionMap(TestPaperResponse? paper)
    {
        if (paper is null)
            return new Dictionary<string, TestQuestionResponse>(StringComparer.Ordinal);

        return FlattenAllQuestions(paper.Questions)
            .Where(q => !string.IsNullOrWhiteSpace(q.Id))
            .GroupBy(q => q.Id!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    }

    /// <summary>
    /// A node counts as a wrapper only if it has sub-questions and also has either a case-study
    /// type spelling or a non-blank scenario.
    /// </summary>
    public static bool IsCaseStudyWrapper(TestQuestionResponse q) =>
        q.SubQuestions is { Count: > 0 }
        && (string.Equals(q.Type, "CASE_STUDY", StringComparison.OrdinalIgnoreCase)
            || string.Equals(q.Type, "CASE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(q.Type, "CASESTUDY", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(q.Scenario));

    /// <summary>
    /// Wrappers are replaced by their leaves, recursively. A CASE_STUDY node without sub-questions
    /// is dropped. A node with children that is not a wrapper is added as a single leaf, and its
    /// children are not listed.
    /// </summary>
    public static List<TestQuestionResponse> FlattenLeafQuestions(IEnumerable<TestQuestionResponse>? questions)
    {
        var list = new List<TestQuestionResponse>();
        if (questions is null) return list;
        foreach (var q in questions)
        {
            if (IsCaseStudyWrapper(q))
                list.AddRange(FlattenLeafQuestions(q.SubQuestions));
            else if (!string.Equals(q.Type, "CASE_STUDY", StringComparison.OrdinalIgnoreCase))
                list.Add(q);
        }

        return list;
    }

    /// <summary>Every question node (wrappers and leaves) in display order.</summary>
    public static IEnumerable<TestQuestionResponse> FlattenAllQuestions(IEnumerable<TestQuestionResponse>? questions)
    {
        // Lazy pre-order walk: each parent is yielded before its children.
        if (questions is null) yield break;
        foreach (var q in questions)
        {
            yield return q;
            if (q.SubQuestions is { Count: > 0 })
                foreach (var child in FlattenAllQuestions(q.SubQuestions))
                    yield return child;
        }
    }

    /// <summary>Narrative for a leaf question when the exam nests leaves under a case study wrapper.</summary>
    public static string? CaseScenarioForLeaf(IEnumerable<TestQuestionResponse>? roots, TestQuestionResponse leaf)
    {
        // A leaf without an id cannot be matched, so it has no scenario.
        if (roots is null || string.IsNullOrWhiteSpace(leaf.Id)) return null;
        return FindCaseScenarioForLeafId(roots, leaf.Id);
    }

    /// <summary>Narrative stored on a CASE_STUDY wrapper (scenario before expanding sub-task UI).</summary>
    public static string CaseScenarioText(TestQuestionResponse wrapper)
    {
        // Fallback order is Scenario, then Prompt, then Text, each trimmed. If all are blank, the
        // result is an empty string.
        if (!string.IsNullOrWhiteSpace(wrapper.Scenario))
            return wrapper.Scenario.Trim();
        if (!string.IsNullOrWhiteSpace(wrapper.Prompt))
            return wrapper.Prompt.Trim();
        if (!string.IsNullOrWhiteSpace(wrapper.Text))
            return wrapper.Text.Trim();
        return "";
    }

    /// <summary>
    /// Only wrappers are searched, so a leaf that sits only under non-wrapper nodes gets null. The
    /// check covers every descendant, so the first and outermost wrapper whose subtree holds the id
    /// supplies the scenario. If that wrapper's text is blank, the result is null and inner
    /// wrappers are not consulted.
    /// </summary>
    private static string? FindCaseScenarioForLeafId(IEnumerable<TestQuestionResponse> nodes, string leafId)
    {
        foreach (var node in nodes)
        {
            if (!IsCaseStudyWrapper(node))
                continue;
            // IsCaseStudyWrapper has already required SubQuestions to be non-empty.
            if (node.SubQuestions!.Any(c => string.Equals(c.Id, leafId, StringComparison.Ordinal)
                    || NodeContainsLeafId(c, leafId)))
            {
                var text = CaseScenarioText(node);
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }

            var nested = FindCaseScenarioForLeafId(node.SubQuestions!, leafId);
            if (nested is not null)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// Depth-first search of the node and all its descendants for an exact ordinal id match.
    /// </summary>
    private static bool NodeContainsLeafId(TestQuestionResponse node, string leafId)
    {
        if (string.Equals(node.Id, leafId, StringComparison.Ordinal))
            return true;
        if (node.SubQuestions is not { Count: > 0 } subs)
            return false;
        return subs.Any(c => NodeContainsLeafId(c, leafId));
    }

    /// <summary>
    /// The question type is compared without regard to case. A type with no branch, or a branch
    /// without usable data, returns null.
    /// </summary>
    public static string? DerivedCorrectAnswer(TestQuestionResponse? question)
    {
        if (question is null) return null;

        if (string.Equals(question.Type, "MCQ", StringComparison.OrdinalIgnoreCase))
        {
            // The index is zero-based and shown one-based. For example, index 1 with options
            // ["A","B","C"] gives "Option 2: B". An index past the end gives only "Option 4"-style
            // text, with no option text.
            if (question.CorrectOptionIndex is not { } idx) return null;
            var text = question.Options?.ElementAtOrDefault(idx);
            if (!string.IsNullOrWhiteSpace(text))
                return $"Option {idx + 1}: {text}";
            return $"Option {idx + 1}";
        }

        if (string.Equals(question.Type, "TRUE_FALSE", StringComparison.OrdinalIgnoreCase))
        {
            // A missing TrueFalseCorrect value gives null.
            return question.TrueFalseCorrect switch
            {
                true => "True",
                false => "False",
                _ => null,
            };
        }

        if (string.Equals(question.Type, "FILL_BLANK", StringComparison.OrdinalIgnoreCase)
            || string.Equals(question.Type, "FILL_IN_BLANKS", StringComparison.OrdinalIgnoreCase))
        {
            // A blank is dropped when its token or its answer is blank after trimming. Two valid
            // blanks give text like "x = 5, y = 7".
            var lines = question.FillBlanks?
                .Select(b =>
                {
                    var token = b.Token.Trim();
                    var correct = b.CorrectAnswer.Trim();
                    if (token.Length == 0 || correct.Length == 0)
                        return null;
                    return $"{token} = {correct}";
                })
                .Where(s => s is not null)
                .Select(s => s!)
                .ToList();
            if (lines is null or { Count: 0 })
                return null;
            return string.Join(", ", lines);
        }

        if (string.Equals(question.Type, "MATCHING", StringComparison.OrdinalIgnoreCase))
        {
            var lefts = question.MatchingLeft ?? [];
            var rights = question.MatchingRight ?? [];
            var indices = question.CorrectRightIndexByLeft ?? [];
            // Each left item is paired with the right item at its stored index. For example, left
            // ["H2O","NaCl"], right ["salt","water"] and indices [1,0] give "H2O → water, NaCl →
            // salt". A missing, negative or out-of-range index drops that pair.
            var lines = lefts.Select((l, i) =>
            {
                if (string.IsNullOrWhiteSpace(l)) return null;
                var ri = i < indices.Count ? indices[i] : -1;
                var r = ri >= 0 && ri < rights.Count ? rights[ri] : null;
                if (!string.IsNullOrWhiteSpace(r))
                    return l + " → " + r;
                return null;
            }).Where(x => x is not null).Cast<string>().ToList();
            if (lines.Count == 0) return null;
            return string.Join(", ", lines);
        }

        if (string.Equals(question.Type, "SHORT", StringComparison.OrdinalIgnoreCase)
            || string.Equals(question.Type, "LONG", StringComparison.OrdinalIgnoreCase)
            || string.Equals(question.Type, "SHORT_ANSWER", StringComparison.OrdinalIgnoreCase)
            || string.Equals(question.Type, "LONG_ANSWER", StringComparison.OrdinalIgnoreCase))
        {
            // The model answer is preferred over key phrases. If every key phrase is blank, the
            // result is an empty string rather than null. With neither a model answer nor key
            // phrases, control falls through to null.
            if (!string.IsNullOrWhiteSpace(question.ModelAnswer))
                return question.ModelAnswer.Trim();
            if (question.KeyPhrases is { Count: > 0 })
                return string.Join(", ", question.KeyPhrases.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        return null;
    }

    /// <summary>Prefer API reveal; otherwise derive from the paper question we sent.</summary>
    public static string DisplayCorrectAnswer(TestQuestionResultResponse qr, TestQuestionResponse paperQuestion)
    {
        // Non-blank answer text on the result row wins. If neither source has an answer, the
        // result is an empty string, never null.
        if (!string.IsNullOrWhiteSpace(qr.CorrectAnswer))
            return qr.CorrectAnswer.Trim();

        var derived = DerivedCorrectAnswer(paperQuestion);
        return derived ?? "";
    }
}
