/*
 * Loads embedded WAV voice clips into a case-insensitive in-memory table at construction,
 * level-normalizes each, and serves them by cue id, either in the default voice or in a chief or
 * spotter voice chosen by the "chief_" id prefix. Multi-part cues are joined into one mono 16-bit
 * PCM WAV: each clip's chunks are read, quiet edges are trimmed, and short zero-filled gaps are
 * inserted between clips. Any cue whose own id starts with "chief_" is then wrapped between a
 * synthesized opening and closing radio burst. All clips in one composition must share the first
 * clip's sample rate, or the whole result is null. Complete reports whether every expected cue
 * exists for every voice of its role.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace DalroLia.V2.Voice
{
    public sealed class VoiceAssets
    {
        /// <summary>
        /// Manifest resource names are this prefix, then the cue (or a voice resource prefix plus
        /// the cue), then ".wav".
        /// </summary>
        private const string Prefix = "DalroLia.V2.Voice.Assets.";
        /// <summary>
        /// Together with the generated lap-time ids, these are the cues Complete checks; ids
        /// starting with "chief_" need every chief voice, all others need every spotter voice.
        /// </summary>
        public static readonly string[] RequiredCueIds = new string[] {
            "chief_open_mic_coffee",
            "chief_open_mic_pen",
            "chief_open_mic_count",
            "chief_fuel_good_var3",
            "chief_pace_steady_var3",
            "chief_car_stable_var3",
            "chief_lap_best_var3",
            "chief_lap_good_var3",
            "chief_answer_tyres_ready_var3",
            "chief_answer_tyres_cold_var3",
            "chief_answer_tyres_learning_var3",
            "chief_answer_no_gap_var3",
            "chief_answer_strategy_learning_var3",
            "chief_answer_no_live",
            "chief_answer_strategy_learning",
            "chief_answer_no_lap",
            "chief_answer_no_gap",
            "chief_answer_no_tyres",
            "chief_answer_tyres_ready",
            "chief_answer_tyres_cold",
            "chief_answer_tyres_learning",
            "chief_answer_box_unconfirmed",
            "chief_answer_range_intro",
            "chief_answer_range_end",
            "chief_answer_no_stop",
            "chief_gap_ahead_intro",
            "chief_gap_behind_intro",
            "chief_gap_seconds",
            "chief_answer_unavailable",
            "car_left",
            "car_right",
            "clear_left",
            "clear_right",
            "clear",
            "three_wide",
            "rejoin_care",
            "rejoin_wait",
            "rejoin_clear",
            "chief_test",
            "chief_box_request",
            "chief_box_planner_fuel",
            "chief_box_planner_energy",
            "chief_box_planner_tyres",
            "chief_box_planner_range",
            "chief_box_trend_fuel",
            "chief_box_trend_energy",
            "chief_box_request_alt",
            "chief_fuel_applied",
            "chief_fuel_applied_alt",
            "chief_window_open",
            "chief_tyres_hot",
            "chief_brakes_cold",
            "chief_brakes_hot",
            "chief_start_settled",
            "chief_overtake",
            "chief_overtake_alt",
            "chief_position_gain",
            "chief_position_gain_alt",
            "chief_position_loss",
            "chief_position_loss_alt",
            "chief_gap_attack",
            "chief_gap_attack_close",
            "chief_gap_attack_two",
            "chief_gap_attack_four",
            "chief_gap_defend",
            "chief_gap_defend_close",
            "chief_gap_defend_two",
            "chief_sector_best_s1",
            "chief_sector_best_s2",
            "chief_sector_best_s3",
            "chief_sector_lost_s1",
            "chief_sector_lost_s2",
            "chief_sector_lost_s3",
            "chief_penalty_generic",
            "chief_penalty_generic_alt",
            "chief_penalty_drive_through",
            "chief_penalty_stop_go",
            "chief_track_limits_disappointed",
            "chief_track_limits_disappointed_alt",
            "chief_track_limits_angry",
            "chief_track_limits_angry_alt",
            "chief_lap_best",
            "chief_lap_best_alt",
            "chief_slower_class_ahead",
            "chief_slower_class_ahead_alt",
            "chief_faster_class_behind",
            "chief_faster_class_behind_alt",
            "chief_slow_car_ahead",
            "chief_slow_car_ahead_alt",
            "chief_opponent_ahead_pitting",
            "chief_opponent_behind_pitting",
            "chief_pit_exit_traffic",
            "chief_pit_exit_cold",
            "chief_pit_exit_cold_tyres",
            "chief_pit_exit_cold_brakes",
            "chief_damage",
            "chief_damage_alt",
            "chief_damage_severe",
            "chief_tyre_detached",
            "chief_tyre_flat",
            "chief_tyre_leak",
            "chief_tyre_critical_wear",
            "chief_tyre_imbalance",
            "chief_tyre_worn",
            "chief_brake_imbalance",
            "chief_banter_radio_open",
            "chief_banter_sweepstake",
            "chief_banter_speech",
            "chief_banter_race_control",
            "chief_flag_red",
            "chief_flag_black",
            "chief_flag_safety_car",
            "chief_flag_yellow",
            "chief_flag_yellow_alt",
            "chief_flag_blue",
            "chief_flag_blue_alt",
            "chief_flag_white",
            "chief_flag_green",
            "chief_start_green",
            "chief_flag_checkered",
            "chief_lap_good",
            "chief_lap_good_alt",
            "chief_lap_slow",
            "chief_lap_slow_alt",
            "chief_halfway",
            "chief_ten_minutes",
            "chief_five_minutes",
            "chief_final_lap",
            "chief_save_fuel",
            "chief_fuel_good",
            "chief_fuel_good_alt",
            "chief_pace_steady",
            "chief_pace_steady_alt",
            "chief_car_stable",
            "chief_car_stable_alt",
            "chief_push" };

        /// <summary>
        /// Holds two kinds of key: the bare cue id for the default voice, and "VOICE:cue" for a
        /// specific voice. Keys ignore case on lookup.
        /// </summary>
        private readonly Dictionary<string, byte[]> _audio = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public VoiceAssets()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The two crash check-in cues are loaded only in the default voice, and Complete does
            // not check them.
            Load(assembly, "chief_crash_check_in", "chief_crash_check_in");
            Load(assembly, "chief_crash_severe_check_in", "chief_crash_severe_check_in");
            foreach (string cue in AllCueIds())
            {
                Load(assembly, cue, cue);
                // The role comes from the id prefix alone, so anything not starting with "chief_"
                // counts as a spotter cue.
                string[] voices = cue.StartsWith("chief_", StringComparison.OrdinalIgnoreCase) ? ChiefVoices : SpotterVoices;
                foreach (string voice in voices)
                {
                    // The clip is stored under "VOICE:cue" but read from the resource named by
                    // that voice's resource prefix, so the key and the resource name differ.
                    Load(assembly, voice + ":" + cue,
                        VoiceSelectionPolicy.ResourcePrefix(voice) + cue);
                }
            }
        }

        private void Load(Assembly assembly, string key, string resourceCue)
        {
            using (Stream source = assembly.GetManifestResourceStream(Prefix + resourceCue + ".wav"))
            {
                // A missing resource is skipped without error; the gap only shows up as Complete
                // returning false.
                if (source == null) return;
                using (MemoryStream buffer = new MemoryStream())
                {
                    source.CopyTo(buffer);
                    byte[] value = buffer.ToArray();
                    // Data shorter than a 44-byte WAV header is dropped; everything else is stored
                    // after level normalization.
                    if (value.Length >= 44) _audio[key] = VoiceAudioLevels.Normalize(value);
                }
            }
        }

        /// <summary>
        /// True only when each id from AllCueIds has its bare entry and a "VOICE:cue" entry for
        /// every voice of its role; a single missing clip makes it false.
        /// </summary>
        public bool Complete
        {
            get
            {
                foreach (string cueId in AllCueIds())
                {
                    if (!_audio.ContainsKey(cueId)) return false;
                    string[] voices = cueId.StartsWith("chief_", StringComparison.OrdinalIgnoreCase)
                        ? ChiefVoices : SpotterVoices;
                    foreach (string voice in voices)
                        if (!_audio.ContainsKey(voice + ":" + cueId)) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Looks up a key exactly as given, either a bare id or "VOICE:cue". A null id or a miss
        /// gives null, and the caller receives the stored array itself.
        /// </summary>
        public byte[] Get(string cueId)
        {
            byte[] audio;
            return cueId != null && _audio.TryGetValue(cueId, out audio) ? audio : null;
        }

        /// <summary>
        /// Sanitizes the requested voice for the cue's role. If that voice has an empty resource
        /// prefix, the bare default entry is used. Otherwise only the voice-specific entry counts,
        /// with no fallback to the bare clip, so a missing voice clip yields null.
        /// </summary>
        public byte[] Get(string cueId, string chiefVoice, string spotterVoice)
        {
            if (string.IsNullOrEmpty(cueId)) return null;
            string voice = cueId.StartsWith("chief_", StringComparison.OrdinalIgnoreCase)
                ? VoiceSelectionPolicy.SanitizeChief(chiefVoice)
                : VoiceSelectionPolicy.SanitizeSpotter(spotterVoice);
            string prefix = VoiceSelectionPolicy.ResourcePrefix(voice);
            if (prefix.Length == 0) return Get(cueId);
            byte[] audio;
            return _audio.TryGetValue(voice + ":" + cueId, out audio) ? audio : null;
        }

        /// <summary>
        /// Returns a single clip, or, when AudioCueIds is non-empty, those clips joined in order.
        /// Each part picks its voice from its own prefix. If any part is missing or the parts fail
        /// to compose, the result is null.
        /// </summary>
        public byte[] Get(VoiceCue cue, string chiefVoice, string spotterVoice)
        {
            if (cue == null) return null;
            byte[] audio;
            if (cue.AudioCueIds == null || cue.AudioCueIds.Length == 0)
                audio = Get(cue.CueId, chiefVoice, spotterVoice);
            else
            {
                List<byte[]> clips = new List<byte[]>();
                foreach (string clipId in cue.AudioCueIds)
                {
                    byte[] clip = Get(clipId, chiefVoice, spotterVoice);
                    if (clip == null) return null;
                    clips.Add(clip);
                }
                audio = ComposePcm16(clips);
            }
            // Only cues whose own CueId starts with "chief_" get the radio bursts; spotter cues
            // and cues without an id come back as they are.
            if (audio == null || string.IsNullOrEmpty(cue.CueId) ||
                !cue.CueId.StartsWith("chief_", StringComparison.OrdinalIgnoreCase)) return audio;
            // The bursts are built at the clip's own rate so that ComposePcm16 accepts them. A
            // clip whose header rate lies outside 8000–48000 reads as 24000 here, no longer
            // matches, and the whole result becomes null.
            int radioRate = ReadSampleRate(audio);
            return ComposePcm16(new byte[][] {
                CreateRadioSignature(true, radioRate), audio, CreateRadioSignature(false, radioRate) });
        }

        public byte[] Get(VoiceCue cue)
        {
            // Passes fixed default voice names, which still go through the same sanitizing lookup
            // as the three-argument overload.
            return Get(cue, "GEORGE", "LEWIS");
        }

        /// <summary>
        /// Synthesizes a short mono 16-bit PCM WAV burst at the given rate, lasting 0.105 s when
        /// opening and 0.075 s when closing; at 24000 Hz that is 2520 and 1800 samples.
        /// </summary>
        private static byte[] CreateRadioSignature(bool opening, int sampleRate)
        {
            double duration = opening ? 0.105 : 0.075;
            int samples = (int)(sampleRate * duration);
            // Uses the standard 44-byte header, with a byte rate of rate × 2 and a block align of
            // 2.
            byte[] wav = new byte[44 + samples * 2];
            WriteAscii(wav, 0, "RIFF");
            WriteInt32(wav, 4, 36 + samples * 2);
            WriteAscii(wav, 8, "WAVE");
            WriteAscii(wav, 12, "fmt ");
            WriteInt32(wav, 16, 16);
            WriteInt16(wav, 20, 1);
            WriteInt16(wav, 22, 1);
            WriteInt32(wav, 24, sampleRate);
            WriteInt32(wav, 28, sampleRate * 2);
            WriteInt16(wav, 32, 2);
            WriteInt16(wav, 34, 16);
            WriteAscii(wav, 36, "data");
            WriteInt32(wav, 40, samples * 2);
            // With fixed seeds, each burst is identical on every call for a given kind and sample
            // rate.
            uint seed = opening ? 1380008773u : 1129271877u;
            for (int i = 0; i < samples; i++)
            {
                // position runs from 0 to 1 across the burst, so the sine envelope starts and ends
                // at zero and peaks in the middle.
                double position = i / (double)Math.Max(1, samples - 1);
                double envelope = Math.Sin(Math.PI * position);
                // The opening steps from 1040 Hz to 760 Hz just before halfway; the closing falls
                // linearly from 690 Hz to 480 Hz.
                double frequency = opening
                    ? (position < 0.48 ? 1040.0 : 760.0)
                    : (690.0 - 210.0 * position);
                // A linear congruential step in 32-bit unsigned arithmetic; the top 24 bits, 0 to
                // 16777215, are then scaled to the range -1 to 1.
                seed = seed * 1664525u + 1013904223u;
                double noise = ((seed >> 8) / 16777215.0) * 2.0 - 1.0;
                double tone = Math.Sin(2.0 * Math.PI * frequency * i / sampleRate);
                // Tone and noise together reach at most 0.14 of full scale before the envelope.
                double value = envelope * (0.115 * tone + 0.025 * noise);
                // In the closing burst, a single sample 22 before the end gets an extra 0.22
                // added, the only change within the last 44 samples.
                if (!opening && i > samples - 45) value += i == samples - 22 ? 0.22 : 0.0;
                // The sample is clamped to the 16-bit range and written low byte first, as WAV
                // requires.
                short sample = (short)Math.Max(-32768, Math.Min(32767, (int)Math.Round(value * 32767.0)));
                wav[44 + i * 2] = (byte)(sample & 0xff);
                wav[45 + i * 2] = (byte)((sample >> 8) & 0xff);
            }
            return wav;
        }

        /// <summary>
        /// Yields the required cues, then the lap-time parts: one intro, minutes 0–9, seconds 00–59
        /// zero-padded (for example chief_lap_second_07), and digits 0–9. All the generated ids
        /// start with "chief_".
        /// </summary>
        private static IEnumerable<string> AllCueIds()
        {
            foreach (string cueId in RequiredCueIds) yield return cueId;
            yield return "chief_lap_time_intro";
            for (int minute = 0; minute <= 9; minute++) yield return "chief_lap_minute_" + minute;
            for (int second = 0; second <= 59; second++) yield return "chief_lap_second_" + second.ToString("00");
            for (int digit = 0; digit <= 9; digit++) yield return "chief_lap_digit_" + digit;
        }

        /// <summary>
        /// Joins mono 16-bit clips at the first clip's sample rate into one WAV. A clip with
        /// another rate, channel count or bit depth, or an unreadable layout, makes the result
        /// null. Clips that are silent after trimming are dropped, and null is also returned when
        /// none remain.
        /// </summary>
        private static byte[] ComposePcm16(IList<byte[]> clips)
        {
            if (clips == null || clips.Count == 0) return null;
            int sampleRate = ReadSampleRate(clips[0]);
            // keepSamples is 20 ms of padding kept around the trimmed sound. silenceSamples is a
            // byte count: 12.5 ms of samples times two bytes. At 24000 Hz these are 480 samples
            // and 600 bytes.
            int keepSamples = sampleRate / 50;
            int silenceSamples = sampleRate / 80 * 2;
            List<ArraySegment<byte>> pcm = new List<ArraySegment<byte>>();
            int total = 0;
            foreach (byte[] clip in clips)
            {
                int offset, length;
                if (!TryReadPcm16(clip, sampleRate, 1, 16, out offset, out length)) return null;
                TrimSilence(clip, ref offset, ref length, keepSamples);
                if (length <= 0) continue;
                pcm.Add(new ArraySegment<byte>(clip, offset, length));
                total += length;
            }
            if (pcm.Count == 0) return null;
            // Gaps go only between kept clips. At 24000 Hz, two clips of 4800 bytes give 9600 +
            // 600 = 10200 data bytes and a 10244-byte file.
            total += silenceSamples * (pcm.Count - 1);
            byte[] wav = new byte[44 + total];
            WriteAscii(wav, 0, "RIFF");
            WriteInt32(wav, 4, 36 + total);
            WriteAscii(wav, 8, "WAVE");
            WriteAscii(wav, 12, "fmt ");
            WriteInt32(wav, 16, 16);
            WriteInt16(wav, 20, 1);
            WriteInt16(wav, 22, 1);
            WriteInt32(wav, 24, sampleRate);
            int bytesPerSample = 2;
            WriteInt32(wav, 28, sampleRate * bytesPerSample);
            WriteInt16(wav, 32, bytesPerSample);
            WriteInt16(wav, 34, 16);
            WriteAscii(wav, 36, "data");
            WriteInt32(wav, 40, total);
            int offsetAt = 44;
            for (int i = 0; i < pcm.Count; i++)
            {
                ArraySegment<byte> part = pcm[i];
                Buffer.BlockCopy(part.Array, part.Offset, wav, offsetAt, part.Count);
                offsetAt += part.Count;
                // Stepping past the gap leaves those bytes at the new array's zero default, which
                // plays as silence.
                if (i < pcm.Count - 1) offsetAt += silenceSamples;
            }
            return wav;
        }

        /// <summary>
        /// Reads the header rate at byte 24. It falls back to 24000 for a short or non-RIFF/WAVE
        /// array, or for a rate outside 8000–48000.
        /// </summary>
        private static int ReadSampleRate(byte[] wav)
        {
            if (wav == null || wav.Length < 28 || ReadAscii(wav, 0) != "RIFF" ||
                ReadAscii(wav, 8) != "WAVE") return 24000;
            int rate = BitConverter.ToInt32(wav, 24);
            return rate >= 8000 && rate <= 48000 ? rate : 24000;
        }

        /// <summary>
        /// Walks the RIFF chunk list from byte 12 rather than assuming a 44-byte header, so extra
        /// chunks are accepted. It succeeds only when a fmt chunk with format 1 and the expected
        /// channels, rate and bits comes before the data chunk. It fails if the data chunk comes
        /// first, a chunk overruns the array, or a size is negative.
        /// </summary>
        private static bool TryReadPcm16(byte[] wav, int expectedRate, int expectedChannels,
            int expectedBits, out int dataOffset, out int dataLength)
        {
            dataOffset = 0; dataLength = 0;
            if (wav == null || wav.Length < 44 || ReadAscii(wav, 0) != "RIFF" || ReadAscii(wav, 8) != "WAVE")
                return false;
            int offset = 12;
            bool format = false;
            while (offset + 8 <= wav.Length)
            {
                string id = ReadAscii(wav, offset);
                int size = BitConverter.ToInt32(wav, offset + 4);
                int body = offset + 8;
                if (size < 0 || body + size > wav.Length) return false;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToInt16(wav, body) == 1
                        && BitConverter.ToInt16(wav, body + 2) == expectedChannels
                        && BitConverter.ToInt32(wav, body + 4) == expectedRate
                        && BitConverter.ToInt16(wav, body + 14) == expectedBits;
                }
                else if (id == "data")
                {
                    dataOffset = body;
                    // An odd trailing byte is dropped so the length holds whole 16-bit samples.
                    dataLength = size - (size % 2);
                    return format && dataLength > 0;
                }
                // Chunks are padded to even sizes, so an odd size skips one extra byte.
                offset = body + size + (size & 1);
            }
            return false;
        }

        /// <summary>
        /// Moves offset and length inward to the first and last samples whose magnitude reaches
        /// 180, then widens each side by keepSamples samples without leaving the original span. A
        /// span with no such sample ends with length 0. Example: loud bytes 2000–3999 in a 0–9999
        /// span, with keepSamples 480, become bytes 1040–4959.
        /// </summary>
        private static void TrimSilence(byte[] pcm, ref int offset, ref int length, int keepSamples)
        {
            int begin = offset;
            int end = offset + length;
            const int threshold = 180;
            while (begin + 1 < end && Math.Abs(BitConverter.ToInt16(pcm, begin)) < threshold) begin += 2;
            // last indexes the first byte of the final 16-bit sample.
            int last = end - 2;
            while (last >= begin && Math.Abs(BitConverter.ToInt16(pcm, last)) < threshold) last -= 2;
            if (last < begin) { length = 0; return; }
            begin = Math.Max(offset, begin - keepSamples * 2);
            end = Math.Min(end, last + 2 + keepSamples * 2);
            offset = begin;
            length = end - begin;
        }

        /// <summary>
        /// Reads exactly four bytes as ASCII; each caller checks the array length before calling.
        /// </summary>
        private static string ReadAscii(byte[] value, int offset)
        {
            return Encoding.ASCII.GetString(value, offset, 4);
        }

        private static void WriteAscii(byte[] target, int offset, string value)
        {
            byte[] raw = Encoding.ASCII.GetBytes(value);
            Buffer.BlockCopy(raw, 0, target, offset, raw.Length);
        }

        /// <summary>
        /// The value is truncated to 16 bits, which suits the small header fields passed here.
        /// </summary>
        private static void WriteInt16(byte[] target, int offset, int value)
        {
            byte[] raw = BitConverter.GetBytes((short)value);
            Buffer.BlockCopy(raw, 0, target, offset, raw.Length);
        }

        /// <summary>
        /// BitConverter writes bytes in the machine's byte order, while WAV header fields are
        /// little-endian.
        /// </summary>
        private static void WriteInt32(byte[] target, int offset, int value)
        {
            byte[] raw = BitConverter.GetBytes(value);
            Buffer.BlockCopy(raw, 0, target, offset, raw.Length);
        }

        /// <summary>
        /// Voices that get "VOICE:cue" entries for chief cues; a name added here needs a resource
        /// for every chief cue, or Complete turns false.
        /// </summary>
        private static readonly string[] ChiefVoices = { "MAARTEN", "ARNAUD" };
        /// <summary>
        /// Voices that get "VOICE:cue" entries for every non-chief cue, under the same rule for
        /// Complete.
        /// </summary>
        private static readonly string[] SpotterVoices = { "FENNA", "COLETTE", "DENA" };
    }
}
