/*
 * Keeps course certificates in one JSON file as a map keyed by tool type and session id. Every
 * call reloads the whole file: GetCached and ListAll only read it, while Cache adds or replaces
 * one entry and writes the full map back.
 */
using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// Local cache of course certificates.
/// </summary>
public static class CertificateStore
{
    /// <summary>
    /// One file for all users of this Windows account profile, under LocalApplicationData\BellaLio.
    /// </summary>
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio",
        "course_certificates.json");

    public static CourseCertificate? GetCached(string toolType, int sessionId)
    {
        var map = LoadMap();
        map.TryGetValue(CourseCertificateKey(toolType, sessionId), out var cert);
        return cert;
    }

    public static void Cache(CourseCertificate cert)
    {
        var map = LoadMap();
        map[cert.SessionKey] = cert;
        SaveMap(map);
    }

    /// <summary>
    /// Newest first by IssuedAtMillis.
    /// </summary>
    public static IReadOnlyList<CourseCertificate> ListAll() =>
        LoadMap().Values.OrderByDescending(c => c.IssuedAtMillis).ToList();

    /// <summary>
    /// Example: tool type quiz and session 7 give quiz_7. Cache stores under cert.SessionKey, so
    /// GetCached finds an entry only when SessionKey has this form.
    /// </summary>
    private static string CourseCertificateKey(string toolType, int sessionId) =>
        $"{toolType}_{sessionId}";

    /// <summary>
    /// A missing, null or unreadable file yields an empty map, so a corrupt cache reads as empty
    /// and the next Cache call rewrites the file with only the new certificate.
    /// </summary>
    private static Dictionary<string, CourseCertificate> LoadMap()
    {
        try
        {
            if (!File.Exists(CachePath))
                return new Dictionary<string, CourseCertificate>();
            var json = File.ReadAllText(CachePath);
            return JsonSerializer.Deserialize<Dictionary<string, CourseCertificate>>(json)
                   ?? new Dictionary<string, CourseCertificate>();
        }
        catch
        {
            return new Dictionary<string, CourseCertificate>();
        }
    }

    private static void SaveMap(Dictionary<string, CourseCertificate> map)
    {
        // The folder is created on save; write errors are not caught and reach the caller of
        // Cache.
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        File.WriteAllText(CachePath, JsonSerializer.Serialize(map));
    }
}
