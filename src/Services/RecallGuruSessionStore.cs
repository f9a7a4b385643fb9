/*
 * Keeps one JSON file per chat under local application data with that chat's Guru inputs. Save
 * overwrites the whole file. Load returns null for a missing or unreadable file. Clear ignores
 * empty ids and any delete failure.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BellaLio.App.Services;

/// <summary>Per-chat recall guru inputs so continue/new chat can resume smartly.</summary>
internal static class RecallGuruSessionStore
{
    private static readonly string StorageDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLio",
        "recall_guru");

    public static void Save(string chatId, string? topic, string? passage, string? model, int readSeconds)
    {
        // Creates the folder on every save, so the first save works on a fresh install.
        Directory.CreateDirectory(StorageDir);
        var stored = new Stored
        {
            Topic = topic,
            Passage = passage,
            Model = model,
            ReadSeconds = readSeconds
        };
        File.WriteAllText(PathFor(chatId), JsonSerializer.Serialize(stored));
    }

    internal static Stored? Load(string chatId)
    {
        var path = PathFor(chatId);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }

    public static void Clear(string? chatId)
    {
        if (string.IsNullOrEmpty(chatId))
        {
            return;
        }

        try
        {
            File.Delete(PathFor(chatId));
        }
        catch { }
    }

    /// <summary>
    /// The chat id is used as the file name as it stands.
    /// </summary>
    private static string PathFor(string chatId) => Path.Combine(StorageDir, chatId + ".json");

    internal sealed class Stored
    {
        public string? Topic { get; set; }

        public string? Passage { get; set; }

        public string? Model { get; set; }

        /// <summary>
        /// The default of 30 applies when the stored JSON has no ReadSeconds field.
        /// </summary>
        public int ReadSeconds { get; set; } = 30;
    }
}
