using System.Diagnostics;

namespace BellaLio.App.Services;

/// <summary>
/// The forced-update actions: open the download page in the browser, or download the Setup from
/// the version gate's download URL and start it. After the installer starts, the caller exits the
/// app so the installer can replace it.
/// </summary>
public static class WindowsAutoUpdateService
{
    /// <summary>Fraction 0 means unknown (no Content-Length); 1 means the download is complete.</summary>
    public sealed record Progress(double Fraction, string Status);

    /// <summary>A blank or malformed URL does nothing.</summary>
    public static void OpenDownloadPage(string url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri))
            return;
        _ = Windows.System.Launcher.LaunchUriAsync(uri);
    }

    /// <summary>
    /// Any HTTP failure or cancellation surfaces as an exception for the caller's error paths.
    /// minVersionCode is the gate's required build; the downloaded Setup carries its own version, so
    /// it is not checked here.
    /// </summary>
    public static async Task ApplyFromDownloadUrlAsync(
        string downloadUrl,
        IProgress<Progress> progress,
        CancellationToken ct,
        int minVersionCode)
    {
        var setupPath = Path.Combine(Path.GetTempPath(), "BellaLio-Setup.exe");
        using (var http = new HttpClient())
        using (var res = await http.GetAsync(downloadUrl.Trim(), HttpCompletionOption.ResponseHeadersRead, ct))
        {
            res.EnsureSuccessStatusCode();
            var total = res.Content.Headers.ContentLength ?? 0;
            await using var source = await res.Content.ReadAsStreamAsync(ct);
            await using var target = File.Create(setupPath);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;
                progress.Report(new Progress(
                    total > 0 ? (double)received / total : 0,
                    $"Downloading update… {received / (1024 * 1024)} MB"));
            }
        }

        progress.Report(new Progress(1, "Starting installer…"));
        Process.Start(new ProcessStartInfo(setupPath) { UseShellExecute = true });
    }
}
