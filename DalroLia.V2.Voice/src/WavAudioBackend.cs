/*
 * Plays WAV audio through SoundPlayer after scaling 16-bit PCM samples by a volume percentage, and
 * blocks the calling thread until an estimated duration passes or Stop signals it. Play publishes
 * its player and completion event under a lock, so a Stop from another thread can halt playback
 * and wake the waiting call. Play's finally block clears those fields only if they still belong to
 * that call. The static helpers walk the RIFF chunks to find the PCM16 data chunk and the fmt byte
 * rate. When the layout doesn't match, they return zero or an unchanged copy.
 */
using System;
using System.IO;
using System.Media;
using System.Threading;

namespace DalroLia.V2.Voice
{
    public sealed class WavAudioBackend : IVoiceAudioBackend, IDisposable
    {
        /// <summary>
        /// Guards _active and _completed, which are set only while a Play call is waiting.
        /// </summary>
        private readonly object _sync = new object();
        private SoundPlayer _active;
        private ManualResetEvent _completed;

        public void Play(VoiceAudioMessage message)
        {
            // The volume is clamped to 0..100, so 150 becomes 100 and the samples keep their
            // values (scale 1.0).
            byte[] audio = ScalePcm16(message.Audio, Math.Max(0, Math.Min(100, message.VolumePercent)));
            int duration;
            using (MemoryStream stream = new MemoryStream(audio, false))
            using (SoundPlayer player = new SoundPlayer(stream))
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                try
                {
                    player.Load();
                    // A zero duration means the header is not PCM16, the byte rate is invalid, or
                    // the sound is over five minutes long, so nothing is played.
                    duration = DurationMilliseconds(audio);
                    if (duration <= 0)
                    {
                        return;
                    }
                    // Cancelled is checked under the same lock that Stop takes, so any Stop that
                    // runs after the player is published finds this player and event.
                    lock (_sync)
                    {
                        if (message.Cancelled)
                        {
                            return;
                        }
                        _active = player;
                        _completed = completed;
                        player.Play();
                    }
                    // SoundPlayer.Play returns at once, so the wait either times out after the
                    // estimate (which includes a 50 ms margin) or ends early when Stop sets the
                    // event.
                    completed.WaitOne(duration);
                }
                finally
                {
                    lock (_sync)
                    {
                        // The reference check leaves the fields alone if another Play call has
                        // since replaced them.
                        if (ReferenceEquals(_active, player))
                        {
                            player.Stop();
                            _active = null;
                            _completed = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Halts the active player and wakes the waiting Play. The finally block sets the event
        /// even if Stop throws. Play clears the fields itself.
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                try
                {
                    if (_active != null)
                    {
                        _active.Stop();
                    }
                }
                finally
                {
                    if (_completed != null)
                    {
                        _completed.Set();
                    }
                }
            }
        }

        public static int DurationMilliseconds(byte[] wav)
        {
            int dataOffset;
            int dataLength;
            if (wav == null || !TryFindPcm16Data(wav, out dataOffset, out dataLength))
            {
                return 0;
            }
            // A second chunk walk finds fmt. The byte rate sits at body offset 8, after the 8-byte
            // chunk header. For example, 88200 data bytes at 176400 bytes/s give 500 ms, which is
            // returned as 550.
            int offset = 12;
            while (offset + 8 <= wav.Length)
            {
                int chunkLength = ReadInt32(wav, offset + 4);
                if (chunkLength < 0 || chunkLength > wav.Length - offset - 8)
                {
                    return 0;
                }
                if (Text(wav, offset) == "fmt " && chunkLength >= 16)
                {
                    int byteRate = ReadInt32(wav, offset + 16);
                    if (byteRate <= 0)
                    {
                        return 0;
                    }
                    double duration = Math.Ceiling(1000.0 * dataLength / byteRate);
                    if (duration <= 0 || duration > 300000)
                    {
                        return 0;
                    }
                    return (int)duration + 50;
                }
                // RIFF chunks are padded to an even size, so an odd length skips one extra byte.
                offset += 8 + chunkLength + (chunkLength & 1);
            }
            return 0;
        }

        public void Dispose()
        {
            Stop();
        }

        public static byte[] ScalePcm16(byte[] source, int volumePercent)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            // Scaling works on a clone, so the caller's array is never modified.
            byte[] copy = (byte[])source.Clone();
            int dataOffset;
            int dataLength;
            if (!TryFindPcm16Data(copy, out dataOffset, out dataLength))
            {
                return copy;
            }
            double scale = Math.Max(0, Math.Min(100, volumePercent)) / 100.0;
            int end = Math.Min(copy.Length, dataOffset + dataLength);
            // If the data length is odd, the loop stops at i+1<end and leaves the last byte as it
            // is.
            for (int i = dataOffset; i + 1 < end; i += 2)
            {
                short sample = (short)(copy[i] | (copy[i + 1] << 8));
                // Math.Round rounds halves to even by default, so the sample 1001 at 50% becomes
                // 500.5 and then 500.
                int scaled = (int)Math.Round(sample * scale);
                scaled = Math.Max(short.MinValue, Math.Min(short.MaxValue, scaled));
                copy[i] = (byte)(scaled & 0xff);
                copy[i + 1] = (byte)((scaled >> 8) & 0xff);
            }
            return copy;
        }

        /// <summary>
        /// Succeeds only if a fmt chunk declaring PCM (format 1) at 16 bits comes before the data
        /// chunk. A data chunk that comes first fails.
        /// </summary>
        private static bool TryFindPcm16Data(byte[] wav, out int dataOffset, out int dataLength)
        {
            dataOffset = 0;
            dataLength = 0;
            if (wav.Length < 44 || Text(wav, 0) != "RIFF" || Text(wav, 8) != "WAVE")
            {
                return false;
            }
            bool pcm16 = false;
            int offset = 12;
            while (offset + 8 <= wav.Length)
            {
                string id = Text(wav, offset);
                int length = ReadInt32(wav, offset + 4);
                int value = offset + 8;
                if (length < 0 || value + length > wav.Length)
                {
                    return false;
                }
                if (id == "fmt " && length >= 16)
                {
                    // The format tag is at body offset 0 and the bits per sample at offset 14.
                    int format = ReadInt16(wav, value);
                    int bits = ReadInt16(wav, value + 14);
                    pcm16 = format == 1 && bits == 16;
                }
                else if (id == "data")
                {
                    if (!pcm16)
                    {
                        return false;
                    }
                    dataOffset = value;
                    dataLength = length;
                    return true;
                }
                offset = value + length + (length & 1);
            }
            return false;
        }

        private static string Text(byte[] value, int offset)
        {
            return System.Text.Encoding.ASCII.GetString(value, offset, 4);
        }

        /// <summary>
        /// Little-endian, as RIFF requires.
        /// </summary>
        private static int ReadInt32(byte[] value, int offset)
        {
            return value[offset] | (value[offset + 1] << 8) | (value[offset + 2] << 16) | (value[offset + 3] << 24);
        }

        private static int ReadInt16(byte[] value, int offset)
        {
            return value[offset] | (value[offset + 1] << 8);
        }
    }
}
