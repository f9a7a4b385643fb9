/*
 * Holds per-language presets for the coding practice editor: the language list, practice file
 * names, starter templates, run hints written as comments, and the extension and command used to
 * run code. StarterCode picks a template, or a problem's Python starter, and passes it through
 * EnsurePracticeCommandComments. That method builds its header from
 * PracticeCommandsAsEditorComments, which combines LineCommentPrefix with FileLabel. The switches
 * match exact, case-sensitive language names, so a differently cased name falls to the default
 * arm, even though FileLabel's Terraform and Dockerfile checks ignore case.
 */
using System.Linq;
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>Starter code per language.</summary>
public static class CoderLanguagePresets
{
    public static readonly string[] Languages =
    {
        "Python", "JavaScript", "TypeScript", "Java", "C", "C++", "C#", "Go",
        "Kotlin", "Swift", "Rust", "PHP", "Ruby", "SQL",
        "HTML", "Terraform", "Bash", "Dockerfile", "YAML",
    };

    /// <summary>Default practice filename for editor tabs and run button.</summary>
    public static string FileLabel(string language, string? problemId = "main")
    {
        // A null or blank problem id falls back to main before any other rule is applied.
        var id = string.IsNullOrWhiteSpace(problemId) ? "main" : problemId!;
        // Terraform gets main.tf only for the default slots (blank, main or practice); any other
        // problem id goes through the general path, for example loops becomes loops.tf.
        if (string.Equals(language, "Terraform", StringComparison.OrdinalIgnoreCase)
            && (IsDefaultPracticeSlot(problemId)))
            return "main.tf";
        // Dockerfile ignores the id completely and always returns the fixed name Dockerfile, which
        // is the file the docker build commands in the hints read by default.
        if (string.Equals(language, "Dockerfile", StringComparison.OrdinalIgnoreCase))
            return "Dockerfile";
        // Every character other than letters, digits, underscore and hyphen becomes an underscore,
        // so the id two sum! gives two_sum_.py for Python.
        id = System.Text.RegularExpressions.Regex.Replace(id, @"[^a-zA-Z0-9_-]", "_");
        // Language names not listed here fall to txt, for example a lowercase python gives
        // main.txt; Dockerfile never reaches this switch.
        var ext = language switch
        {
            "Python" => "py",
            "JavaScript" => "js",
            "TypeScript" => "ts",
            "Java" => "java",
            "C" => "c",
            "C++" => "cpp",
            "C#" => "cs",
            "Go" => "go",
            "Kotlin" => "kt",
            "Swift" => "swift",
            "Rust" => "rs",
            "PHP" => "php",
            "Ruby" => "rb",
            "SQL" => "sql",
            "HTML" => "html",
            "Terraform" => "tf",
            "Bash" => "sh",
            "YAML" => "yml",
            _ => "txt",
        };
        // The result is always the sanitised id, a dot and the extension, for example practice.js
        // for JavaScript.
        return $"{id}.{ext}";
    }

    /// <summary>
    /// SQL uses --, the hash-comment languages use #, and every other language, HTML and PHP
    /// included, gets //.
    /// </summary>
    private static string LineCommentPrefix(string language) =>
        language switch
        {
            "SQL" => "--",
            "Python" or "Terraform" or "Bash" or "Ruby" or "YAML" or "Dockerfile" => "#",
            _ => "//",
        };

    /// <summary>Multi-line run hints as language comments — shown in the editor, not under it.</summary>
    public static string PracticeCommandsAsEditorComments(string language)
    {
        // The file name always comes from the practice slot, so Python gives practice.py, while
        // Terraform gives main.tf because practice counts as a default slot.
        var file = FileLabel(language, "practice");
        var c = LineCommentPrefix(language);
        // C#, Swift, Rust, PHP and Ruby have no arm of their own and get the generic edit line.
        // YAML and SQL get a single line with no file name.
        return language switch
        {
            "Terraform" =>
                $"{c} BellaLio Practice — run in a lab terminal:\n{c}   terraform init\n{c}   terraform validate\n{c}   terraform plan",
            "JavaScript" =>
                $"{c} BellaLio Practice — run:\n{c}   node {file}",
            "TypeScript" =>
                $"{c} BellaLio Practice — run:\n{c}   npx ts-node {file}",
            "Python" =>
                $"{c} BellaLio Practice — run:\n{c}   python {file}",
            "Bash" =>
                $"{c} BellaLio Practice — run:\n{c}   bash {file}\n{c}   chmod +x {file} && ./{file}",
            "Dockerfile" =>
                $"{c} BellaLio Practice — run:\n{c}   docker build -t practice .\n{c}   docker run --rm practice",
            "YAML" =>
                c + " BellaLio Practice — validate with your tool (kubectl, ansible-playbook --syntax-check, etc.)",
            "SQL" =>
                c + " BellaLio Practice — run the query in your DB client",
            "Java" =>
                $"{c} BellaLio Practice — run:\n{c}   java {file}",
            "Go" =>
                $"{c} BellaLio Practice — run:\n{c}   go run {file}",
            "Kotlin" =>
                $"{c} BellaLio Practice — run:\n{c}   kotlinc {file} -include-runtime -d practice.jar\n{c}   java -jar practice.jar",
            "C++" or "C" =>
                c + $" BellaLio Practice — compile and run {file}",
            "HTML" =>
                c + $" BellaLio Practice — open {file} in a browser",
            _ => c + $" BellaLio Practice — edit {file}; use Hint / Debug for guidance",
        };
    }

    /// <summary>Prepend practice commands as editor comments when missing.</summary>
    public static string EnsurePracticeCommandComments(string code, string language)
    {
        // Any code that already contains BellaLio Practice anywhere is returned unchanged. Since
        // every header contains that phrase, running the result through this method again changes
        // nothing.
        var trimmed = code.TrimStart();
        if (trimmed.Contains("BellaLio Practice", StringComparison.Ordinal))
            return code;
        var header = PracticeCommandsAsEditorComments(language);
        // Leading whitespace of the code is dropped. Blank code yields just the header and a
        // newline; otherwise a blank line separates the header from the code.
        return string.IsNullOrWhiteSpace(trimmed) ? header + "\n" : header + "\n\n" + trimmed;
    }

    public static string StarterCode(string language, CoderProblem? problem)
    {
        // Only Python takes the problem's own starter. For other languages the problem is used
        // only by the default arm, which is reached by names not listed in the switch.
        if (problem != null && string.Equals(language, "Python", StringComparison.OrdinalIgnoreCase))
            return EnsurePracticeCommandComments(problem.StarterPython, language);

        // Each listed language maps to a fixed template that does not depend on the problem;
        // Python without a problem gets a single placeholder comment.
        var code = language switch
        {
            "Java" => "public class Solution {\n    public static void main(String[] args) {\n        // your code\n    }\n}",
            "C" => "#include <stdio.h>\n\nint main() {\n    return 0;\n}",
            "C++" => "#include <iostream>\n\nint main() {\n    return 0;\n}",
            "C#" => "using System;\n\nclass Program {\n    static void Main() {\n        // your code\n    }\n}",
            "JavaScript" => "function solve() {\n    // your code\n}\n\nconsole.log(solve());",
            "TypeScript" => "function solve(): unknown {\n    // your code\n    return null;\n}\n\nconsole.log(solve());",
            "Go" => "package main\n\nimport \"fmt\"\n\nfunc main() {\n\tfmt.Println(\"hello\")\n}",
            "Kotlin" => "fun main() {\n    // your code\n}",
            "Swift" => "import Foundation\n\n// your code\nprint(\"hello\")",
            "Rust" => "fn main() {\n    // your code\n}",
            "PHP" => "<?php\n// your code\n",
            "Ruby" => "# your code\nputs \"hello\"\n",
            "SQL" => "SELECT 1;\n",
            "HTML" => "<!DOCTYPE html>\n<html>\n<head><title>BellaLio</title></head>\n<body>\n  <h1>Hello</h1>\n</body>\n</html>\n",
            "Terraform" =>
                "terraform {\n  required_version = \">= 1.0\"\n}\n\n# resource \"example\" \"demo\" {\n#   # your config\n# }\n",
            "Bash" => "#!/usr/bin/env bash\nset -euo pipefail\n\n# your script\necho \"hello\"\n",
            "Dockerfile" => "FROM alpine:3.19\n\nWORKDIR /app\nCOPY . .\n\nCMD [\"echo\", \"hello\"]\n",
            "YAML" => "name: bellalio-practice\nversion: 1\n",
            "Python" => "# Write your solution here\n",
            _ => problem?.StarterPython ?? "// Write your solution here\n",
        };

        // Every template, including the default one, gets the practice header prepended unless it
        // already carries the marker.
        return EnsurePracticeCommandComments(code, language);
    }

    /// <summary>File extension for execute API (when languages are run in BellaLio lab).</summary>
    public static string RunFileExtension(string language) =>
        language switch
        {
            "Python" => ".py",
            "JavaScript" => ".js",
            "TypeScript" => ".ts",
            "Java" => ".java",
            "C" => ".c",
            "C++" => ".cpp",
            "Terraform" => ".tf",
            "Bash" => ".sh",
            "YAML" => ".yml",
            _ => ".txt",
        };

    /// <summary>Run command on BellaLio lab PCs. Null when practice is editor-only (use hint text).</summary>
    public static string? RunCommand(string language) =>
        language switch
        {
            "Python" => "python",
            "JavaScript" => "node",
            "Terraform" => "terraform",
            "TypeScript" => null,
            "C" => null,
            "C++" => null,
            "Java" => null,
            "Bash" => null,
            _ => null,
        };

    /// <summary>
    /// Plain-text counterpart of the editor-comment hints, for display outside the editor. It uses
    /// the same practice file name, but its wording is written separately for each arm, for example
    /// Python adds the line about the Windows lab Run button.
    /// </summary>
    public static string PracticeCommandsHint(string language)
    {
        // As in the comment version, Terraform resolves to main.tf and Python to practice.py.
        var file = FileLabel(language, "practice");
        return language switch
        {
            "Terraform" =>
                "Practice commands (lab / local Terraform):\n" +
                "  terraform init\n" +
                "  terraform validate\n" +
                $"  terraform plan\nEdit {file}, then run the commands above — Run button is for Python/JS only.",
            "JavaScript" =>
                $"Practice commands:\n  node {file}\nOr use Run on BellaLio Windows lab PCs.",
            "TypeScript" =>
                $"Practice commands:\n  npx ts-node {file}\n  # or: tsc && node dist/…",
            "Python" =>
                $"Practice commands:\n  python {file}\nOr use Run on BellaLio Windows lab PCs.",
            "Bash" =>
                $"Practice commands:\n  bash {file}\n  chmod +x {file} && ./{file}",
            "Dockerfile" =>
                "Practice commands:\n  docker build -t practice .\n  docker run --rm practice",
            "YAML" =>
                "Practice: edit the YAML for the task. Validate with your tool (kubectl, ansible-playbook --syntax-check, etc.).",
            "SQL" =>
                "Practice: write the query in the editor; run it in your DB client (sqlite3 / psql / mysql).",
            "Java" =>
                $"Practice commands:\n  java {file}",
            "Go" =>
                $"Practice commands:\n  go run {file}",
            "Kotlin" =>
                $"Practice commands:\n  kotlinc {file} -include-runtime -d practice.jar\n  java -jar practice.jar",
            "C++" or "C" =>
                $"Practice commands:\n  # compile then run your {file}",
            "HTML" =>
                $"Practice: open {file} in a browser.",
            _ => $"Practice: edit {file}. Use Hint / Debug for guidance. Run is available for Python/JS on Windows lab PCs.",
        };
    }

    /// <summary>
    /// Blank, main and practice count as the default slot. The comparison is case-sensitive, so
    /// Main is not a default slot.
    /// </summary>
    private static bool IsDefaultPracticeSlot(string? problemId) =>
        string.IsNullOrWhiteSpace(problemId)
        || problemId is "main" or "practice";
}
