/*
 * Decides from a study session's topic and the current point's chapter and sub-point whether a
 * lesson should offer coding practice, and which executor language that practice should use.
 * NeedsCoderPractice and InferLanguage join the three texts into one lowercase haystack. The first
 * drops language-learning routes and school subjects before scanning for coding phrases and
 * keywords, while InferLanguageFromHaystack walks an ordered list of checks where the first hit
 * wins. LanguageFromFenceTag and ExtractFirstCodeFence work on generated markdown instead, taking
 * the first fenced block and mapping its tag to the same language names.
 */
using System.Text.RegularExpressions;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>When coding practice is required (exclude core subject topics).</summary>
public static class StudyCodingTopicDetect
{
    /// <summary>
    /// Returns true only when no exclusion applies and the haystack holds a strong phrase or a
    /// whole coding keyword. Exclusions run first, so "chemistry with sql" gives false: "chemistry"
    /// marks a core subject, and "sql" is not one of the override words in
    /// MatchesCoreNonCodingSubject, so the coding lists are never reached.
    /// </summary>
    public static bool NeedsCoderPractice(StudySession session, StudyMasterPoint? point)
    {
        if (session is null)
        {
            return false;
        }

        if (session.ToolRouteId == "learn_lang")
        {
            return false;
        }

        if (session.ToolRouteId == "syllabus_path" && StudySessionLanguages.IsMyBookLanguageSubject(session))
        {
            return false;
        }

        // A missing chapter or sub-point becomes empty text, which only leaves extra spaces.
        // Lowercasing lets the ordinal substring checks below ignore case.
        var hay = $"{session.Topic} {point?.Chapter} {point?.SubPoint}".ToLowerInvariant();
        if (MatchesCoreNonCodingSubject(hay))
        {
            return false;
        }

        // These are plain substring checks, because a word-boundary match cannot find a phrase
        // ending in a symbol such as "c++": \b needs a word character on one side.
        foreach (var kw in StrongCodingPhrases)
        {
            if (hay.Contains(kw, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // Keywords must match as whole words, so "java" does not fire inside "javanese music".
        foreach (var kw in CodingTopicKeywords)
        {
            if (MatchesWholeKeyword(hay, kw))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null session or point contributes empty text, so this never throws on null input.
    /// </summary>
    public static string InferLanguage(StudySession session, StudyMasterPoint? point)
    {
        var hay = $"{session?.Topic} {point?.Chapter} {point?.SubPoint}".ToLowerInvariant();
        return InferLanguageFromHaystack(hay);
    }

    /// <summary>
    /// Checks run in a fixed priority and the first hit wins. For example, "docker with python"
    /// gives Dockerfile and "typescript and javascript" gives TypeScript. Text with no recognised
    /// term falls through to Python.
    /// </summary>
    public static string InferLanguageFromHaystack(string hay)
    {
        // The text is lowercased again so direct callers passing mixed-case text get the same
        // result as InferLanguage.
        hay = hay.ToLowerInvariant();
        if (hay.Contains("terraform", StringComparison.Ordinal)
            || MatchesWholeKeyword(hay, "hcl")
            || hay.Contains(".tf", StringComparison.Ordinal))
        {
            return "Terraform";
        }

        if (hay.Contains("ansible", StringComparison.Ordinal)
            || MatchesWholeKeyword(hay, "yaml")
            || MatchesWholeKeyword(hay, "yml"))
        {
            return "YAML";
        }

        if (hay.Contains("docker", StringComparison.Ordinal) || hay.Contains("dockerfile", StringComparison.Ordinal))
        {
            return "Dockerfile";
        }

        if (MatchesWholeKeyword(hay, "bash")
            || MatchesWholeKeyword(hay, "shell")
            || hay.Contains("powershell", StringComparison.Ordinal)
            || MatchesWholeKeyword(hay, "linux"))
        {
            return "Bash";
        }

        if (hay.Contains("typescript", StringComparison.Ordinal) || MatchesWholeKeyword(hay, "ts"))
        {
            return "TypeScript";
        }

        if (hay.Contains("javascript", StringComparison.Ordinal)
            || hay.Contains("nodejs", StringComparison.Ordinal)
            || hay.Contains("node.js", StringComparison.Ordinal)
            || MatchesWholeKeyword(hay, "node")
            || MatchesWholeKeyword(hay, "js")
            || hay.Contains("react", StringComparison.Ordinal))
        {
            return "JavaScript";
        }

        if (hay.Contains("python", StringComparison.Ordinal) || MatchesWholeKeyword(hay, "py"))
        {
            return "Python";
        }

        if (hay.Contains("kotlin", StringComparison.Ordinal))
        {
            return "Kotlin";
        }

        if (hay.Contains("golang", StringComparison.Ordinal)
            || hay.Contains("go lang", StringComparison.Ordinal)
            || MatchesWholeKeyword(hay, "go"))
        {
            return "Go";
        }

        if (hay.Contains("rust", StringComparison.Ordinal))
        {
            return "Rust";
        }

        if (MatchesWholeKeyword(hay, "php"))
        {
            return "PHP";
        }

        if (MatchesWholeKeyword(hay, "ruby"))
        {
            return "Ruby";
        }

        if (MatchesWholeKeyword(hay, "sql")
            || hay.Contains("mysql", StringComparison.Ordinal)
            || hay.Contains("postgres", StringComparison.Ordinal))
        {
            return "SQL";
        }

        if (MatchesWholeKeyword(hay, "html") || MatchesWholeKeyword(hay, "css"))
        {
            return "HTML";
        }

        if (MatchesWholeKeyword(hay, "java"))
        {
            return "Java";
        }

        if (hay.Contains("c++", StringComparison.Ordinal) || hay.Contains("cpp", StringComparison.Ordinal))
        {
            return "C++";
        }

        if (hay.Contains("c#", StringComparison.Ordinal) || hay.Contains("csharp", StringComparison.Ordinal))
        {
            return "C#";
        }

        if (MatchesWholeKeyword(hay, "swift"))
        {
            return "Swift";
        }

        // General infrastructure terms map to Bash, but only after every language check has
        // failed. Text containing "docker" has already returned Dockerfile above.
        if (hay.Contains("devops", StringComparison.Ordinal)
            || hay.Contains("jenkins", StringComparison.Ordinal)
            || hay.Contains("ci/cd", StringComparison.Ordinal)
            || hay.Contains("kubernetes", StringComparison.Ordinal))
        {
            return "Bash";
        }

        return "Python";
    }

    /// <summary>Maps markdown code fence tags to executor language names.</summary>
    public static string? LanguageFromFenceTag(string? tag)
    {
        // Null, blank and unknown tags all give null, so callers can tell "no usable tag" from a
        // language. The names match those from InferLanguageFromHaystack, plus "C", which only
        // this mapping yields.
        var t = (tag ?? "").Trim().ToLowerInvariant();
        if (t.Length == 0)
        {
            return null;
        }

        return t switch
        {
            "terraform" or "tf" or "hcl" => "Terraform",
            "js" or "jsx" or "javascript" => "JavaScript",
            "ts" or "tsx" or "typescript" => "TypeScript",
            "py" or "python" => "Python",
            "java" => "Java",
            "c" => "C",
            "cplusplus" or "cpp" or "c++" => "C++",
            "cs" or "c#" or "csharp" => "C#",
            "go" or "golang" => "Go",
            "kt" or "kotlin" => "Kotlin",
            "swift" => "Swift",
            "rs" or "rust" => "Rust",
            "php" => "PHP",
            "rb" or "ruby" => "Ruby",
            "sql" => "SQL",
            "css" or "htm" or "html" => "HTML",
            "sh" or "zsh" or "ps1" or "powershell" or "bash" or "shell" => "Bash",
            "dockerfile" or "docker" => "Dockerfile",
            "yml" or "yaml" => "YAML",
            _ => null,
        };
    }

    /// <summary>
    /// Returns null for blank input, for text with no fence, or for a fence whose body is only
    /// whitespace. Otherwise it returns the raw tag (null when empty) and the trimmed body;
    /// LanguageFromFenceTag can map that tag to a language name.
    /// </summary>
    public static (string? Language, string CodeInner)? ExtractFirstCodeFence(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return null;
        }

        // Takes only the first fenced block; the lazy body stops at the next triple backtick. The
        // tag allows letters, digits, _, +, # and -, so both "c++" and "c#" are captured.
        var match = Regex.Match(markdown, @"```([a-zA-Z0-9_+#-]*)\s*\n([\s\S]*?)```");
        if (!match.Success)
        {
            return null;
        }

        var tag = match.Groups[1].Value.Trim();
        var body = match.Groups[2].Value.Trim();
        if (body.Length == 0)
        {
            return null;
        }

        return (string.IsNullOrEmpty(tag) ? null : tag, body);
    }

    /// <summary>
    /// Reports a core subject when any listed keyword appears as a substring, unless the text also
    /// has "programming" or "coding" as whole words or contains python, javascript, java or
    /// terraform. For example, "physics simulation in python" finds "physics", but "python"
    /// overrides it, so false is returned and the coding lists still get a chance.
    /// </summary>
    static bool MatchesCoreNonCodingSubject(string hay)
    {
        foreach (var kw in NonCodingKeywords)
        {
            if (MatchesWholeKeyword(hay, kw) || hay.Contains(kw, StringComparison.Ordinal))
            {
                if (!MatchesWholeKeyword(hay, "programming")
                    && !MatchesWholeKeyword(hay, "coding")
                    && !hay.Contains("python", StringComparison.Ordinal)
                    && !hay.Contains("javascript", StringComparison.Ordinal)
                    && !hay.Contains("java", StringComparison.Ordinal)
                    && !hay.Contains("terraform", StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Matches case-insensitively with \b on both sides of the escaped keyword, so "ts" matches
    /// "learn ts basics" but not "tests". An empty keyword returns false.
    /// </summary>
    static bool MatchesWholeKeyword(string hay, string keyword)
    {
        if (string.IsNullOrEmpty(keyword))
        {
            return false;
        }

        return Regex.IsMatch(
            hay,
            @"\b" + Regex.Escape(keyword) + @"\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    static readonly string[] NonCodingKeywords =
    [
        "history", "geography", "civics", "polity", "constitution", "biology", "botany", "zoology",
        "chemistry", "physics", "literature", "sociology", "psychology", "philosophy", "economics",
        "accountancy", "commerce", "political science", "photosynthesis",
        "algebra", "arithmetic", "geometry", "trigonometry",
    ];

    static readonly string[] StrongCodingPhrases =
    [
        "c++", "c#", "ci/cd", "go lang", "data structure", "object oriented", "web development",
        "full stack", "fullstack", "node.js",
    ];

    /// <summary>
    /// Matched as whole words only. A hit here, after the exclusion and strong-phrase checks, makes
    /// NeedsCoderPractice return true.
    /// </summary>
    static readonly string[] CodingTopicKeywords =
    [
        "python", "javascript", "typescript", "java", "csharp", "golang", "kotlin", "devops", "docker", "kubernetes",
        "linux", "bash", "sql", "mysql", "postgres", "postgresql", "dsa", "algorithm", "programming", "coding",
        "html", "css", "react", "nodejs", "php", "jenkins", "terraform", "hcl", "ansible", "compiler", "debugger",
        "shell", "powershell", "yaml", "yml",
    ];
}
