using System.Text.Json;
using System.Text.Json.Nodes;

namespace BellaLio.App.Services;

/// <summary>
/// App settings read from appsettings.json and then appsettings.local.json in the app base
/// directory; a key in the local file overrides the same key in the shipped one. A missing file
/// or key keeps the default below.
/// </summary>
public sealed class AppConfig
{
    private static readonly string[] SettingsFiles = { "appsettings.json", "appsettings.local.json" };

    /// <summary>Base address of the BellaLio web API (auth, users, version gate, PHP endpoints).</summary>
    public string ApiBaseUrl { get; set; } = "https://bellalio.example";

    /// <summary>Sent as X-BellaLio-App-Key when not blank.</summary>
    public string BellaLioAppApiKey { get; set; } = "";

    public FirebaseSettings Firebase { get; set; } = new();

    public UnitySettings Unity { get; set; } = new();

    public sealed class FirebaseSettings
    {
        /// <summary>Blank turns the Firestore and callable-function paths off.</summary>
        public string? ProjectId { get; set; } = "";

        /// <summary>Host of the Firestore REST API; the /v1/projects/... path is appended.</summary>
        public string FirestoreBaseUrl { get; set; } = "https://firestore.googleapis.com";

        /// <summary>Host of the callable functions; {projectId} is replaced by ProjectId.</summary>
        public string FunctionsBaseUrl { get; set; } = "https://us-central1-{projectId}.cloudfunctions.net";
    }

    public sealed class UnitySettings
    {
        /// <summary>Avatar player folder, relative to the app base directory.</summary>
        public string PlayerFolder { get; set; } = "Avatar";

        public string ExecutableName { get; set; } = "testunity.exe";
    }

    public static AppConfig Load()
    {
        var merged = new JsonObject();
        foreach (var name in SettingsFiles)
        {
            var path = Path.Combine(AppContext.BaseDirectory, name);
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject settings)
                Merge(merged, settings);
        }
        return merged.Deserialize<AppConfig>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? new AppConfig();
    }

    /// <summary>Nested sections merge key by key, so a local file may override one value only.</summary>
    private static void Merge(JsonObject target, JsonObject source)
    {
        foreach (var (key, value) in source)
        {
            if (value is JsonObject section && target[key] is JsonObject existing)
                Merge(existing, section);
            else
                target[key] = value?.DeepClone();
        }
    }
}
