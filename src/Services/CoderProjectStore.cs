/*
 * Keeps one JSON file per problem and language under the local app-data folder, so editor code
 * survives restarts without a network. Save overwrites that file with a fresh ProjectFile record.
 * LoadCode and LoadUpdatedAt each reread the whole file and pull out one property. ProjectPath
 * builds the file name used by all three, so changing it leaves earlier saves unreachable.
 */
using System.Text.Json;

namespace BellaLio.App.Services;

/// <summary>Local autosave for Coder code per problem + language (offline).</summary>
public static class CoderProjectStore
{
    private static string DirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaLio", "coder");

    /// <summary>
    /// Every failure is swallowed; the result tells whether the save reached disk.
    /// </summary>
    public static bool Save(string problemId, string language, string code)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            var path = ProjectPath(problemId, language);
            var record = new ProjectFile
            {
                ProblemId = problemId,
                Language = language,
                Code = code ?? "",
                UpdatedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            File.WriteAllText(path, JsonSerializer.Serialize(record));
            return true;
        }
        catch
        {
            // offline / best effort
            return false;
        }
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable, not JSON or lacks the code property. Both
    /// camelCase and PascalCase names are tried; Save's default serializer settings write the
    /// PascalCase names declared on ProjectFile.
    /// </summary>
    public static string? LoadCode(string problemId, string language)
    {
        var path = ProjectPath(problemId, language);
        if (!File.Exists(path))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("code", out var c) ||
                doc.RootElement.TryGetProperty("Code", out c))
                return c.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Same lookup as LoadCode but for the save time in Unix milliseconds UTC. A value GetInt64
    /// cannot read throws inside the try and yields null.
    /// </summary>
    public static long? LoadUpdatedAt(string problemId, string language)
    {
        var path = ProjectPath(problemId, language);
        if (!File.Exists(path))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("updatedAtMillis", out var u) ||
                doc.RootElement.TryGetProperty("UpdatedAtMillis", out u))
                return u.GetInt64();
        }
        catch { }
        return null;
    }

    private static string ProjectPath(string problemId, string language)
    {
        // Invalid file-name characters are split out and the remaining pieces joined with
        // underscores, e.g. problem "two/sum" with language "python" becomes two_sum_python.json.
        var safeP = string.Join("_", problemId.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        var safeL = string.Join("_", language.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        return Path.Combine(DirectoryPath, $"{safeP}_{safeL}.json");
    }

    /// <summary>
    /// Serialized shape of a save; its declared property names are what the PascalCase fallbacks in
    /// the loaders match.
    /// </summary>
    private sealed class ProjectFile
    {
        public string ProblemId { get; set; } = "";
        public string Language { get; set; } = "";
        public string Code { get; set; } = "";
        public long UpdatedAtMillis { get; set; }
    }
}
