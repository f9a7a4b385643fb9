// Stand-in for the SayIt library (online neural text-to-speech), which cannot be had here.
// It offers only the members the app calls and does the speaking locally with espeak-ng
// (Debian package "espeak-ng"): SaveAsync writes a real WAV (or, with the "lame" encoder
// installed, MP3) of the given text. Where it cannot speak (no espeak-ng, no voice for the
// language, no MP3 encoder, timeout) it throws, as the real library does when its service
// cannot be reached or refuses the request.

using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SayIt;

/// <summary>Audio container and quality of the saved file.</summary>
public enum OutputFormat
{
    Wav_24Khz_16Bit,
    Mp3_24Khz_96Kbps,
}

/// <summary>Voice, prosody, output format and timeout of a request; each With… call sets one and returns the same config.</summary>
public sealed class SayItConfig
{
    /// <summary>Voice name in the form "{locale}-{Name}Neural", e.g. "en-US-AriaNeural".</summary>
    public string Voice { get; private set; } = "en-US-AriaNeural";

    /// <summary>Relative rate such as "+10%" or "-20%".</summary>
    public string Rate { get; private set; } = "+0%";

    /// <summary>Relative pitch such as "-1st", "+5Hz" or "+10%".</summary>
    public string Pitch { get; private set; } = "+0Hz";

    public OutputFormat Format { get; private set; } = OutputFormat.Mp3_24Khz_96Kbps;

    public int TimeoutSeconds { get; private set; } = 60;

    public SayItConfig WithVoice(string voice)
    {
        Voice = string.IsNullOrWhiteSpace(voice) ? Voice : voice.Trim();
        return this;
    }

    public SayItConfig WithRate(string rate)
    {
        Rate = string.IsNullOrWhiteSpace(rate) ? Rate : rate.Trim();
        return this;
    }

    public SayItConfig WithPitch(string pitch)
    {
        Pitch = string.IsNullOrWhiteSpace(pitch) ? Pitch : pitch.Trim();
        return this;
    }

    public SayItConfig WithFormat(OutputFormat format)
    {
        Format = format;
        return this;
    }

    public SayItConfig WithTimeout(int seconds)
    {
        TimeoutSeconds = Math.Max(1, seconds);
        return this;
    }
}

public static class SayIt
{
    private const string Engine = "espeak-ng";
    private const int EngineBaseWordsPerMinute = 175;
    private const int EngineBasePitch = 50;
    private const int OutputSampleRate = 24000;

    /// <summary>Languages the engine knows under another code.</summary>
    private static readonly Dictionary<string, string> LanguageAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zh"] = "cmn",
    };

    /// <summary>Languages of the voices the engine can speak (e.g. "en-us", "hi", "pt-br").</summary>
    public static async Task<IReadOnlyList<string>> ListVoicesAsync(CancellationToken ct = default)
    {
        var (exit, stdout, stderr) = await RunEngineAsync(new[] { "--voices" }, null, ct).ConfigureAwait(false);
        if (exit != 0)
            throw new InvalidOperationException("Voice list failed: " + stderr.Trim());

        // Columns: Pty Language Age/Gender VoiceName File Other; the first line is the header.
        return stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Skip(1)
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(cols => cols.Length >= 2)
            .Select(cols => cols[1])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Speaks <paramref name="text"/> (plain text or SSML starting with &lt;speak&gt;) with the
    /// config's voice and prosody and writes the audio to <paramref name="path"/>.
    /// </summary>
    public static async Task SaveAsync(string text, string path, SayItConfig config, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Text is empty.", nameof(text));
        ArgumentNullException.ThrowIfNull(config);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(config.TimeoutSeconds));
        try
        {
            var voices = await ListVoicesAsync(timeout.Token).ConfigureAwait(false);
            var language = PickEngineLanguage(config.Voice, voices)
                ?? throw new InvalidOperationException("Voice not available: " + config.Voice);

            var rawWav = Path.Combine(Path.GetTempPath(), $"sayit_{Guid.NewGuid():N}.wav");
            try
            {
                var args = new List<string>
                {
                    "-v", language,
                    "-s", WordsPerMinute(config.Rate).ToString(CultureInfo.InvariantCulture),
                    "-p", EnginePitch(config.Pitch).ToString(CultureInfo.InvariantCulture),
                    "-w", rawWav,
                    "--stdin",
                };
                if (text.TrimStart().StartsWith("<speak", StringComparison.OrdinalIgnoreCase))
                    args.Insert(0, "-m");

                var (exit, _, stderr) = await RunEngineAsync(args, text, timeout.Token).ConfigureAwait(false);
                if (exit != 0 || !File.Exists(rawWav))
                    throw new InvalidOperationException("Synthesis failed: " + stderr.Trim());

                var (rate, samples) = ReadMonoPcm16(rawWav);
                if (samples.Length == 0)
                    throw new InvalidOperationException("Synthesis produced no audio.");
                var pcm = Resample(samples, rate, OutputSampleRate);

                if (config.Format == OutputFormat.Wav_24Khz_16Bit)
                {
                    WriteWav(path, pcm, OutputSampleRate);
                    return;
                }

                var pcmWav = rawWav + ".24k.wav";
                try
                {
                    WriteWav(pcmWav, pcm, OutputSampleRate);
                    await EncodeMp3Async(pcmWav, path, timeout.Token).ConfigureAwait(false);
                }
                finally
                {
                    TryDelete(pcmWav);
                }
            }
            finally
            {
                TryDelete(rawWav);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"Speech request timed out after {config.TimeoutSeconds} s.");
        }
    }

    /// <summary>
    /// Engine language for a voice name: the locale before the last '-' ("en-IN" for
    /// "en-IN-PrabhatNeural"), matched exactly, then by its primary language alone, then by the
    /// first voice of that language. Null when the engine has no voice for the language.
    /// </summary>
    private static string? PickEngineLanguage(string voiceName, IReadOnlyList<string> languages)
    {
        var cut = voiceName.LastIndexOf('-');
        var locale = cut > 0 ? voiceName[..cut] : voiceName;
        var primary = locale.Split('-')[0];
        if (LanguageAliases.TryGetValue(primary, out var alias))
            primary = alias;

        return languages.FirstOrDefault(l => l.Equals(locale, StringComparison.OrdinalIgnoreCase))
               ?? languages.FirstOrDefault(l => l.Equals(primary, StringComparison.OrdinalIgnoreCase))
               ?? languages.FirstOrDefault(l => l.StartsWith(primary + "-", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>"+10%" → 10% faster than the engine's normal rate; anything unreadable keeps the normal rate.</summary>
    private static int WordsPerMinute(string rate)
    {
        var m = Regex.Match(rate, @"^([+-]?\d+(?:\.\d+)?)%$");
        if (!m.Success)
            return EngineBaseWordsPerMinute;
        var percent = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        return (int)Math.Clamp(Math.Round(EngineBaseWordsPerMinute * (1 + percent / 100)), 80, 450);
    }

    /// <summary>Semitones ("-1st"), hertz ("+5Hz", taken against a 120 Hz voice) or percent, on the engine's 0–99 scale.</summary>
    private static int EnginePitch(string pitch)
    {
        var m = Regex.Match(pitch, @"^([+-]?\d+(?:\.\d+)?)(st|Hz|%)$", RegexOptions.IgnoreCase);
        if (!m.Success)
            return EngineBasePitch;
        var value = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var factor = m.Groups[2].Value.ToLowerInvariant() switch
        {
            "st" => Math.Pow(2, value / 12),
            "hz" => (120 + value) / 120,
            _ => 1 + value / 100,
        };
        return (int)Math.Clamp(Math.Round(EngineBasePitch * factor), 0, 99);
    }

    private static async Task<(int Exit, string Stdout, string Stderr)> RunEngineAsync(
        IEnumerable<string> args, string? stdin, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(Engine)
        {
            RedirectStandardInput = stdin != null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardInputEncoding = stdin != null ? new UTF8Encoding(false) : null,
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);

        Process process;
        try
        {
            process = Process.Start(psi) ?? throw new InvalidOperationException(Engine + " did not start.");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new InvalidOperationException("Speech engine unavailable (" + Engine + "): " + ex.Message, ex);
        }

        using (process)
        {
            try
            {
                var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
                var stderrTask = process.StandardError.ReadToEndAsync(ct);
                if (stdin != null)
                {
                    await process.StandardInput.WriteAsync(stdin.AsMemory(), ct).ConfigureAwait(false);
                    process.StandardInput.Close();
                }

                await process.WaitForExitAsync(ct).ConfigureAwait(false);
                return (process.ExitCode, await stdoutTask.ConfigureAwait(false), await stderrTask.ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                throw;
            }
        }
    }

    private static async Task EncodeMp3Async(string wavPath, string mp3Path, CancellationToken ct)
    {
        var psi = new ProcessStartInfo("lame") { UseShellExecute = false, RedirectStandardError = true };
        foreach (var a in new[] { "--quiet", "-b", "96", "-m", "m", wavPath, mp3Path })
            psi.ArgumentList.Add(a);
        Process process;
        try
        {
            process = Process.Start(psi) ?? throw new NotSupportedException("MP3 encoder did not start.");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new NotSupportedException("MP3 output needs the lame encoder: " + ex.Message, ex);
        }

        using (process)
        {
            try
            {
                await process.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                throw;
            }

            if (process.ExitCode != 0 || !File.Exists(mp3Path))
                throw new InvalidOperationException("MP3 encoding failed: " + (await process.StandardError.ReadToEndAsync(ct)).Trim());
        }
    }

    /// <summary>Reads a PCM WAV and returns its sample rate and 16-bit mono samples (channels averaged).</summary>
    private static (int SampleRate, short[] Samples) ReadMonoPcm16(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
            throw new InvalidDataException("Engine output is not a WAV file.");

        int channels = 1, sampleRate = 22050, bits = 16;
        var pos = 12;
        while (pos + 8 <= bytes.Length)
        {
            var id = Encoding.ASCII.GetString(bytes, pos, 4);
            var size = BitConverter.ToInt32(bytes, pos + 4);
            var body = pos + 8;
            // A streamed header can carry a placeholder size; the data then runs to the end.
            if (size < 0 || body + size > bytes.Length)
                size = bytes.Length - body;

            if (id == "fmt ")
            {
                channels = BitConverter.ToInt16(bytes, body + 2);
                sampleRate = BitConverter.ToInt32(bytes, body + 4);
                bits = BitConverter.ToInt16(bytes, body + 14);
            }
            else if (id == "data")
            {
                if (bits != 16 || channels < 1)
                    throw new InvalidDataException($"Unsupported engine output ({bits}-bit, {channels} ch).");
                var frames = size / (2 * channels);
                var samples = new short[frames];
                for (var f = 0; f < frames; f++)
                {
                    var sum = 0;
                    for (var c = 0; c < channels; c++)
                        sum += BitConverter.ToInt16(bytes, body + (f * channels + c) * 2);
                    samples[f] = (short)(sum / channels);
                }

                return (sampleRate, samples);
            }

            pos = body + size + (size & 1);
        }

        throw new InvalidDataException("Engine output has no audio data.");
    }

    /// <summary>Linear-interpolation resampling.</summary>
    private static short[] Resample(short[] input, int fromRate, int toRate)
    {
        if (fromRate == toRate || input.Length < 2)
            return input;
        var outLength = (int)((long)input.Length * toRate / fromRate);
        var output = new short[outLength];
        var step = (double)fromRate / toRate;
        for (var i = 0; i < outLength; i++)
        {
            var src = i * step;
            var j = (int)src;
            var frac = src - j;
            var a = input[Math.Min(j, input.Length - 1)];
            var b = input[Math.Min(j + 1, input.Length - 1)];
            output[i] = (short)Math.Round(a + (b - a) * frac);
        }

        return output;
    }

    private static void WriteWav(string path, short[] samples, int sampleRate)
    {
        var dataBytes = samples.Length * 2;
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var w = new BinaryWriter(fs);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + dataBytes);
        w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt "));
        w.Write(16);
        w.Write((short)1);           // PCM
        w.Write((short)1);           // mono
        w.Write(sampleRate);
        w.Write(sampleRate * 2);     // byte rate
        w.Write((short)2);           // block align
        w.Write((short)16);          // bits per sample
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(dataBytes);
        foreach (var s in samples)
            w.Write(s);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
