/*
 * Runs learner code on this machine and returns whether it succeeded plus the combined output
 * text. RunAsync sends Terraform to RunTerraformAsync. Every other language goes to the command
 * CoderLanguagePresets gives, run on a uniquely named temp file holding the code.
 * RunTerraformAsync checks a throwaway folder with init and then validate through RunProcessAsync,
 * which collects output for one command. Temp files and folders are deleted in finally blocks, and
 * success means exit code zero.
 */
using System.Diagnostics;
using BellaLio.App.Helpers;

namespace BellaLio.App.Services;

/// <summary>Runs supported languages via local toolchains for quick feedback.</summary>
public static class CoderRunService
{
    public static async Task<(bool Ok, string Output)> RunAsync(string language, string code, CancellationToken ct = default)
    {
        if (string.Equals(language, "Terraform", StringComparison.OrdinalIgnoreCase))
            return await RunTerraformAsync(code, ct);

        // A null command means no runner is known for the language, so the user gets a hint and no
        // process is started.
        var command = CoderLanguagePresets.RunCommand(language);
        if (command is null)
        {
            return (false,
                $"No local runner for {language} on this PC.\n\n"
                + CoderLanguagePresets.PracticeCommandsHint(language));
        }

        var ext = CoderLanguagePresets.RunFileExtension(language);
        // The N format gives 32 hex digits without dashes, keeping concurrent runs on separate
        // temp files.
        var tempFile = Path.Combine(Path.GetTempPath(), $"bellalio_coder_{Guid.NewGuid():N}{ext}");

        // The file is written before the try, so a failed write throws to the caller and no delete
        // is attempted.
        await File.WriteAllTextAsync(tempFile, code, ct);

        try
        {
            // Every language, Java included, gets the quoted temp file path.
            var psi = new ProcessStartInfo
            {
                FileName = command,
                Arguments = $"\"{tempFile}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var proc = Process.Start(psi);
            if (proc is null)
                return (false, $"{command} was not found. Install it or ask your lab admin.");
            // Cancelling kills the whole process tree. The registration is disposed when the
            // method exits, and Kill errors, such as for an already-exited process, are ignored.
            using var killOnCancel = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });

            // Both streams are read at the same time, before waiting for exit, so neither
            // redirected pipe fills up and stalls the child.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);

            var output = new System.Text.StringBuilder();
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            if (!string.IsNullOrWhiteSpace(stdout))
                output.AppendLine(stdout.TrimEnd());
            if (!string.IsNullOrWhiteSpace(stderr))
                output.AppendLine(stderr.TrimEnd());
            // The exit code line is always added, so the output is never empty even when the
            // program printed nothing.
            output.AppendLine($"Exit code: {proc.ExitCode}");

            return (proc.ExitCode == 0, output.ToString().Trim());
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation during the wait, is reported as a failed run
            // with the exception message.
            return (false, ex.Message);
        }
        finally
        {
            try { File.Delete(tempFile); } catch { }
        }
    }

    /// <summary>
    /// Terraform gets a fresh folder holding only main.tf. -backend=false keeps init from setting
    /// up a state backend, and -input=false stops it from prompting.
    /// </summary>
    private static async Task<(bool Ok, string Output)> RunTerraformAsync(string code, CancellationToken ct)
    {
        var workDir = Path.Combine(Path.GetTempPath(), $"bellalio_tf_{Guid.NewGuid():N}");
        Directory.CreateDirectory(workDir);
        var mainPath = Path.Combine(workDir, "main.tf");
        await File.WriteAllTextAsync(mainPath, code ?? "", ct);

        try
        {
            var init = await RunProcessAsync("terraform", "init -backend=false -input=false -no-color", workDir, ct);
            // 9009 is the code RunProcessAsync returns when Process.Start gives no process. The
            // text check catches messages saying the program is missing.
            if (init.ExitCode == 9009 || LooksLikeNotFound(init.Output))
            {
                return (false,
                    "terraform was not found on PATH.\n\n"
                    + "Install Terraform, then Run again — or use a lab terminal:\n"
                    + "  terraform init\n"
                    + "  terraform validate\n"
                    + "  terraform plan");
            }

            if (init.ExitCode != 0)
            {
                return (false,
                    $"terraform init failed:\n{init.Output}\n\nTip: fix syntax in main.tf, then Run again.");
            }

            // validate runs only after a clean init. Its output and exit code are always reported,
            // with a plan tip added only on success.
            var validate = await RunProcessAsync("terraform", "validate -no-color", workDir, ct);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("terraform init — ok");
            sb.AppendLine("terraform validate:");
            sb.AppendLine(validate.Output);
            sb.AppendLine($"Exit code: {validate.ExitCode}");
            if (validate.ExitCode == 0)
                sb.AppendLine("\nTip: next in a lab folder — terraform plan");
            return (validate.ExitCode == 0, sb.ToString().Trim());
        }
        catch (Exception ex) when (LooksLikeNotFound(ex.Message))
        {
            return (false,
                "terraform was not found on PATH.\n\n"
                + "Install Terraform, then Run again — or use a lab terminal:\n"
                + "  terraform init\n"
                + "  terraform validate\n"
                + "  terraform plan");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        finally
        {
            try { Directory.Delete(workDir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Case-insensitive substring matching, so any init output containing not found is treated as a
    /// missing terraform, even if it came from terraform itself.
    /// </summary>
    private static bool LooksLikeNotFound(string text) =>
        text.Contains("cannot find", StringComparison.OrdinalIgnoreCase)
        || text.Contains("not found", StringComparison.OrdinalIgnoreCase)
        || text.Contains("The system cannot find", StringComparison.OrdinalIgnoreCase)
        || text.Contains("No such file", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike RunAsync, this helper registers no kill on cancel and adds no exit-code line; callers
    /// append that themselves.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunProcessAsync(
        string fileName,
        string arguments,
        string workingDirectory,
        CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        using var proc = Process.Start(psi);
        // 9009 is returned as the marker RunTerraformAsync checks for a missing executable.
        if (proc is null)
            return (9009, $"{fileName} was not found.");

        var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);

        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrWhiteSpace(stdout))
            sb.AppendLine(stdout.TrimEnd());
        if (!string.IsNullOrWhiteSpace(stderr))
            sb.AppendLine(stderr.TrimEnd());
        return (proc.ExitCode, sb.ToString().Trim());
    }
}
