/*
 * Rescales a mono 16-bit PCM WAV with a canonical 44-byte header so that its speech sits at a
 * target RMS, with gain capped so the peak stays at or below a ceiling. Two passes over 20 ms
 * windows first find the loudest window's mean square and the overall peak, then average the
 * windows loud enough to count as speech. Input that fails a header check, is near silent, or
 * needs almost no change comes back as the same array; otherwise a scaled copy is returned.
 */
using System;

namespace DalroLia.V2.Voice
{
    public static class VoiceAudioLevels
    {
        private const double TargetRms = 0.21135;
        private const double PeakCeiling = 0.89125;

        public static byte[] Normalize(byte[] source)
        {
            // Fields are read at fixed offsets with the data chunk at byte 36, so a file with
            // extra chunks is returned unchanged.
            if (source == null || source.Length < 46 || !FourCc(source, 0, "RIFF") ||
                !FourCc(source, 8, "WAVE")) return source;
            int sampleRate = BitConverter.ToInt32(source, 24);
            if (sampleRate < 8000 || sampleRate > 48000 ||
                BitConverter.ToInt16(source, 20) != 1 || BitConverter.ToInt16(source, 22) != 1 ||
                BitConverter.ToInt16(source, 34) != 16 || !FourCc(source, 36, "data")) return source;
            int dataBytes = BitConverter.ToInt32(source, 40);
            // dataBytes must be even, hold at least one sample, and fit inside the array.
            if (dataBytes < 2 || dataBytes > source.Length - 44 || (dataBytes & 1) != 0) return source;

            int windowSamples = Math.Max(1, sampleRate / 50);
            int totalSamples = dataBytes / 2;
            double loudest = 0.0;
            double peak = 0.0;
            for (int offset = 0; offset < totalSamples; offset += windowSamples)
            {
                int count = Math.Min(windowSamples, totalSamples - offset);
                double squared = 0.0;
                for (int i = offset; i < offset + count; i++)
                {
                    short sample = BitConverter.ToInt16(source, 44 + i * 2);
                    double normalized = sample / 32768.0;
                    squared += normalized * normalized;
                    // peak holds the largest absolute sample, not a sum of squares.
                    peak = Math.Max(peak, Math.Abs(normalized));
                }
                loudest = Math.Max(loudest, squared / count);
            }
            if (loudest < 0.00000001 || peak < 0.0001) return source;

            double speechRms = 0.0;
            int speechWindows = 0;
            for (int offset = 0; offset < totalSamples; offset += windowSamples)
            {
                int count = Math.Min(windowSamples, totalSamples - offset);
                double squared = 0.0;
                for (int i = offset; i < offset + count; i++)
                {
                    double sample = BitConverter.ToInt16(source, 44 + i * 2) / 32768.0;
                    squared += sample * sample;
                }
                squared /= count;
                // Windows below 1% of the loudest mean square, a tenth of its RMS, count as pauses
                // and are left out of the average.
                if (squared < loudest / 100.0) continue;
                speechRms += squared;
                speechWindows++;
            }
            if (speechWindows == 0) return source;
            // Example: a speech RMS of 0.1 and a peak of 0.5 give min(2.1135, 1.7825), so the peak
            // cap wins with a gain of 1.7825.
            double gain = Math.Min(TargetRms / Math.Sqrt(speechRms / speechWindows), PeakCeiling / peak);
            if (Math.Abs(gain - 1.0) < 0.002 && peak <= PeakCeiling) return source;
            byte[] result = (byte[])source.Clone();
            for (int i = 44; i < 44 + dataBytes; i += 2)
            {
                short sample = BitConverter.ToInt16(source, i);
                int scaled = (int)Math.Round(sample * gain);
                // The scaled sample is clamped to the 16-bit range and written low byte first.
                scaled = Math.Max(short.MinValue, Math.Min(short.MaxValue, scaled));
                result[i] = (byte)(scaled & 0xff);
                result[i + 1] = (byte)((scaled >> 8) & 0xff);
            }
            return result;
        }

        private static bool FourCc(byte[] data, int offset, string expected)
        {
            for (int i = 0; i < 4; i++) if (data[offset + i] != expected[i]) return false;
            return true;
        }
    }
}
