/*
 * Adjusts Explorer attributes under the app's base directory. The base directory has hidden and
 * system cleared on itself only. The "Avatar" folder and the two config files get hidden and
 * system set. Each change runs attrib.exe first and falls back to FileAttributes only when
 * starting or waiting on the process throws. Every failure is swallowed, so a caller never sees an
 * exception.
 */
using System.Diagnostics;

namespace BellaLio.App.Helpers;

/// <summary>
/// Hides the avatar export folder and secret config files in Windows Explorer, keeping the app folder itself visible.
/// </summary>
public static class AvatarFolderPrivacy
{
    private static readonly string[] SecretFiles = { "appsettings.json", "appsettings.local.json" };

    public static void EnsureHidden()
    {
        try
        {
            // Trailing separators are trimmed so the quoted argument built later does not end in a
            // backslash, which command-line parsing can read as an escaped closing quote.
            var root = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(root))
                return;

            UnhideDirectory(root, applyRecursively: false);
            var avatarDir = Path.Combine(root, "Avatar");
            if (Directory.Exists(avatarDir))
                Hide(avatarDir, applyRecursively: true);

            foreach (var name in SecretFiles)
            {
                var path = Path.Combine(root, name);
                if (File.Exists(path))
                    Hide(path, applyRecursively: false);
            }
        }
        catch
        {
            // Best-effort.
        }
    }

    private static void UnhideDirectory(string fullPath, bool applyRecursively)
    {
        try
        {
            // Without /S /D, attrib changes only the named folder itself and not its contents.
            if (!applyRecursively)
            {
                RunAttrib($"-H -S \"{fullPath}\"");
                return;
            }

            RunAttrib($"-H -S \"{fullPath}\" /S /D");
        }
        catch
        {
            // Reached only when attrib could not run. It clears the attributes through .NET on a
            // directory, and leaves a file path untouched.
            try
            {
                if (Directory.Exists(fullPath))
                {
                    var info = new DirectoryInfo(fullPath);
                    info.Attributes &= ~(FileAttributes.Hidden | FileAttributes.System);
                }
            }
            catch
            {
            }
        }
    }

    private static void Hide(string fullPath, bool applyRecursively)
    {
        try
        {
            if (!applyRecursively)
            {
                RunAttrib($"+H +S \"{fullPath}\"");
                return;
            }

            // /S applies the change to matching files in subfolders and /D includes the folders
            // themselves, so the whole Avatar tree is marked.
            RunAttrib($"+H +S \"{fullPath}\" /S /D");
        }
        catch
        {
            // The .NET fallback sets attributes on the named path alone, so in the recursive case
            // the Avatar folder's contents keep their attributes.
            try
            {
                if (Directory.Exists(fullPath))
                {
                    var info = new DirectoryInfo(fullPath);
                    info.Attributes |= FileAttributes.Hidden | FileAttributes.System;
                }
                else if (File.Exists(fullPath))
                {
                    var info = new FileInfo(fullPath);
                    info.Attributes |= FileAttributes.Hidden | FileAttributes.System;
                }
            }
            catch
            {
            }
        }
    }

    private static void RunAttrib(string arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "attrib.exe",
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // WaitForExit below allows up to 8000 ms and its result and the exit code are not checked,
        // so a slow or failed attrib does not trigger the fallback.
        using var process = Process.Start(startInfo);
        if (process is null)
            return;
        process.WaitForExit(8000);
    }
}
