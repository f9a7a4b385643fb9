/*
 * Rewrites a 16-bit PCM WAV in place for Unity playback. It mixes stereo to mono, drops the quiet
 * opening, boosts the level with a very short fade-in and writes a new 44-byte mono header. Sample
 * rate and channel count are read at fixed offsets of the canonical 44-byte layout.
 */
namespace BellaLio.App.Helpers;

/// <summary>Corta silêncio no início do WAV (anexos e Unity).</summary>
public static class WavPostProcessor
{
    private const int WavHeaderSize = 44;
    private const int FallbackRate = 22050;
    private const short SilenceThreshold = 500;

    /// <summary>Abertura sem silêncio; mantém o resto fluido.</summary>
    public static void ProcessForUnity(string wavPath)
    {
        if (!File.Exists(wavPath)) return;
        var input = File.ReadAllBytes(wavPath);
        if (input.Length < WavHeaderSize) return;
        var sampleRate = GetSampleRateFromHeader(input);

        // Any channel count other than 2 is treated as mono.
        var channels = BitConverter.ToUInt16(input, 22);
        var raw = input.AsSpan(WavHeaderSize).ToArray();

        short[] mono;
        if (channels == 2)
        {
            var frameCount = raw.Length / 4;
            mono = new short[frameCount];
            for (var i = 0; i < frameCount; i++)
            {
                var left = BitConverter.ToInt16(raw, i * 4);
                var right = BitConverter.ToInt16(raw, i * 4 + 2);
                // Stereo frames are four bytes; left and right are averaged, so 1000 and 3000 give
                // 2000.
                mono[i] = (short)((left + right) / 2);
            }
        }
        else
        {
            mono = new short[raw.Length / 2];
            Buffer.BlockCopy(raw, 0, mono, 0, raw.Length);
        }

        var lead = 0;
        // Samples below 500 in magnitude count as silence; if the whole clip is silent the file is
        // left unchanged.
        while (lead < mono.Length && Math.Abs(mono[lead]) < SilenceThreshold)
            lead++;

        var total = mono.Length - lead;
        if (total <= 0) return;

        // Quase sem fade: evita abertura arrastada / “mastigada”
        var fadeSamples = Math.Min(Math.Max(sampleRate / 80, 64), total);
        // Fade length is rate/80, at least 64 and at most the remaining samples: at 22050 Hz that
        // is 275 samples, about 12 ms.
        for (var i = lead; i < mono.Length; i++)
        {
            var index = i - lead;
            // Ganho segurado: alto volume desde o início (sem silêncio de aquecimento no Unity)
            var g = (int)(mono[i] * 1.35f);
            if (index < fadeSamples)
            {
                // Linear ramp from 1/fadeSamples up to 1; the boosted value is clamped afterwards,
                // so 30000 × 1.35 becomes 32767.
                var fade = (index + 1) / (float)fadeSamples;
                g = (int)(g * fade);
            }

            mono[i] = (short)Math.Clamp(g, short.MinValue, short.MaxValue);
        }

        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms))
        {
            var dataSize = total * 2;
            // Written as one channel because the samples are now mono; dataSize counts only the
            // samples after the trimmed lead.
            WriteHeader(bw, dataSize, sampleRate, 1);
            for (var i = lead; i < mono.Length; i++)
                bw.Write(mono[i]);
        }

        File.WriteAllBytes(wavPath, ms.ToArray());
    }

    public static float GetDurationSec(string wavPath)
    {
        try
        {
            if (!File.Exists(wavPath)) return 0f;
            var header = new byte[WavHeaderSize];
            using (var f = File.OpenRead(wavPath))
            {
                if (f.Read(header, 0, WavHeaderSize) < WavHeaderSize) return 0f;
            }

            var rate = GetSampleRateFromHeader(header);
            var dataLen = new FileInfo(wavPath).Length - WavHeaderSize;
            // Counts two bytes per sample and one channel, as ProcessForUnity writes: 44100 data
            // bytes at 22050 Hz give 1.0 s. Any read error returns 0.
            return (float)(Math.Max(0, dataLen) / 2.0 / rate);
        }
        catch
        {
            return 0f;
        }
    }

    private static int GetSampleRateFromHeader(byte[] input)
    {
        if (input.Length < 28) return FallbackRate;
        var rate = BitConverter.ToInt32(input, 24);
        // Rates outside 8000–48000 Hz fall back to 22050, so 96000 is read as 22050.
        if (rate < 8000 || rate > 48000) return FallbackRate;
        return rate;
    }

    private static void WriteHeader(BinaryWriter bw, int dataSize, int sampleRate, int channels)
    {
        var blockAlign = channels * 2;
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        bw.Write(36 + dataSize);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        // PCM fmt chunk of 16 bytes, format code 1, 16 bits per sample; byte rate is rate ×
        // blockAlign.
        bw.Write(16);
        bw.Write((short)1);
        bw.Write((short)channels);
        bw.Write(sampleRate);
        bw.Write(sampleRate * blockAlign);
        bw.Write((short)blockAlign);
        bw.Write((short)16);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        bw.Write(dataSize);
    }
}
