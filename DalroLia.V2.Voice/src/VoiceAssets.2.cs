/*
 * Loads embedded WAV clips for every cue into a case-insensitive map. Each clip is stored once
 * under the bare cue id and once per voice under "VOICE:cue", and lookups fall back from the voice
 * clip to the generic clip. A cue with several parts is stitched into one mono 16-bit PCM WAV:
 * each clip's quiet edges are trimmed and short gaps go between the clips. Any cue whose id starts
 * with "chief_" is framed by synthesized opening and closing radio sounds at the clip's own sample
 * rate. Everything is loaded in the constructor, and Complete reports whether every expected clip
 * was found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DalroLia.V2.Voice
{
    public sealed class VoiceAssets
    {
        /// <summary>
        /// A resource name is this prefix, then the resource cue, then ".wav". For a voice clip,
        /// the prefix from VoiceSelectionPolicy.ResourcePrefix goes just before the cue.
        /// </summary>
        private const string Prefix = "DalroLia.V2.Voice.Assets.";

        /// <summary>
        /// Ids starting with "chief_" are loaded for the chief voices and all others for the
        /// spotter voices. The lap-time pieces are not listed here; AllCueIds adds them.
        /// </summary>
        public static readonly string[] RequiredCueIds = new string[]
        {
            "chief_open_mic_coffee","chief_open_mic_pen","chief_open_mic_count",
            "chief_fuel_good_var3","chief_pace_steady_var3","chief_car_stable_var3","chief_lap_best_var3",
            "chief_lap_good_var3","chief_answer_tyres_ready_var3","chief_answer_tyres_cold_var3","chief_answer_tyres_learning_var3",
            "chief_answer_no_gap_var3","chief_answer_strategy_learning_var3",
            "chief_answer_no_live","chief_answer_strategy_learning","chief_answer_no_lap",
            "chief_answer_no_gap","chief_answer_no_tyres","chief_answer_tyres_ready",
            "chief_answer_tyres_cold","chief_answer_tyres_learning","chief_answer_box_unconfirmed",
            "chief_answer_range_intro","chief_answer_range_end","chief_answer_no_stop",
            "chief_gap_ahead_intro","chief_gap_behind_intro","chief_gap_seconds","chief_answer_unavailable",
            "car_left","car_right","clear_left","clear_right","clear","three_wide","rejoin_care","rejoin_wait","rejoin_clear",
            "chief_test","chief_box_request","chief_box_request_alt","chief_fuel_applied","chief_fuel_applied_alt",
            "chief_window_open",
            "chief_tyres_hot","chief_brakes_cold","chief_brakes_hot",
            "chief_start_settled","chief_overtake","chief_overtake_alt",
            "chief_position_gain","chief_position_gain_alt",
            "chief_position_loss","chief_position_loss_alt","chief_gap_attack",
            "chief_gap_attack_close","chief_gap_attack_two","chief_gap_attack_four",
            "chief_gap_defend","chief_gap_defend_close","chief_gap_defend_two",
            "chief_sector_best_s1","chief_sector_best_s2","chief_sector_best_s3",
            "chief_sector_lost_s1","chief_sector_lost_s2","chief_sector_lost_s3",
            "chief_penalty_generic","chief_penalty_generic_alt","chief_penalty_drive_through","chief_penalty_stop_go",
            "chief_track_limits_disappointed","chief_track_limits_disappointed_alt",
            "chief_track_limits_angry","chief_track_limits_angry_alt",
            "chief_lap_best","chief_lap_best_alt",
            "chief_slower_class_ahead","chief_slower_class_ahead_alt","chief_faster_class_behind","chief_faster_class_behind_alt",
            "chief_slow_car_ahead","chief_slow_car_ahead_alt","chief_opponent_ahead_pitting","chief_opponent_behind_pitting",
            "chief_pit_exit_traffic","chief_pit_exit_cold","chief_pit_exit_cold_tyres","chief_pit_exit_cold_brakes",
            "chief_damage","chief_damage_alt","chief_damage_severe","chief_tyre_detached","chief_tyre_flat","chief_tyre_leak",
            "chief_tyre_critical_wear","chief_tyre_imbalance","chief_tyre_worn","chief_brake_imbalance",
            "chief_banter_radio_open","chief_banter_sweepstake","chief_banter_speech","chief_banter_race_control",
            "chief_flag_red","chief_flag_black","chief_flag_safety_car","chief_flag_yellow","chief_flag_yellow_alt","chief_flag_blue","chief_flag_blue_alt","chief_flag_white","chief_flag_green","chief_start_green","chief_flag_checkered",
            "chief_lap_good","chief_lap_good_alt","chief_lap_slow","chief_lap_slow_alt","chief_halfway","chief_ten_minutes","chief_five_minutes","chief_final_lap",
            "chief_save_fuel","chief_fuel_good","chief_fuel_good_alt","chief_pace_steady","chief_pace_steady_alt","chief_car_stable","chief_car_stable_alt"
        };
        /// <summary>
        /// Yields the listed cues, then 81 generated lap-time pieces: one intro, minutes 0 to 9,
        /// seconds 00 to 59 written with two digits (7 becomes "chief_lap_second_07"), and digits 0
        /// to 9. The constructor and Complete both walk this same sequence, so any id added here is
        /// both loaded and required.
        /// </summary>
        private static IEnumerable<string> AllCueIds()
        {
            foreach (var cue in RequiredCueIds)
                yield return cue;
            yield return "chief_lap_time_intro";
            for (int minute = 0; minute <= 9; minute++)
                yield return "chief_lap_minute_" + minute;
            for (int second = 0; second <= 59; second++)
                yield return "chief_lap_second_" + second.ToString("00");
            for (int digit = 0; digit <= 9; digit++)
                yield return "chief_lap_digit_" + digit;
        }
        /// <summary>
        /// Each voice name is the key prefix before ":" and, through ResourcePrefix, also part of
        /// the resource name.
        /// </summary>
        private static readonly string[] ChiefVoices = new[] { "MAARTEN", "ARNAUD" };
        private static readonly string[] SpotterVoices = new[] { "FENNA", "COLETTE", "DENA" };
        /// <summary>
        /// Case-insensitive, so Get("CAR_LEFT") finds a clip loaded as "car_left".
        /// </summary>
        private readonly Dictionary<string, byte[]> _audio = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// For each cue, tries the generic resource and then one resource per voice of that cue's
        /// role. A missing resource just leaves its key absent rather than throwing, and Complete
        /// then reports false.
        /// </summary>
        public VoiceAssets()
        {
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var cueId in AllCueIds())
            {
                Load(assembly, cueId, cueId);
                if (cueId.StartsWith("chief_", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var voice in ChiefVoices)
                        Load(assembly, voice + ":" + cueId, VoiceSelectionPolicy.ResourcePrefix(voice) + cueId);
                }
                else
                {
                    foreach (var voice in SpotterVoices)
                        Load(assembly, voice + ":" + cueId, VoiceSelectionPolicy.ResourcePrefix(voice) + cueId);
                }
            }
        }

        /// <summary>
        /// Reads the whole resource into memory. A resource shorter than 44 bytes, the size of a
        /// canonical WAV header, is not stored. Loading the same key again would overwrite the
        /// earlier entry.
        /// </summary>
        private void Load(Assembly assembly, string key, string resourceCue)
        {
            using (var resource = assembly.GetManifestResourceStream(Prefix + resourceCue + ".wav"))
            {
                if (resource == null) return;
                using (var memory = new MemoryStream())
                {
                    resource.CopyTo(memory);
                    var bytes = memory.ToArray();
                    if (bytes.Length >= 44) _audio[key] = bytes;
                }
            }
        }

        /// <summary>
        /// Returns false as soon as one cue lacks its generic clip or any voice variant for its
        /// role. With 2 chief voices and 3 spotter voices, each chief cue needs 3 entries and every
        /// other cue needs 4.
        /// </summary>
        public bool Complete
        {
            get
            {
                foreach (var cueId in AllCueIds())
                {
                    if (!_audio.ContainsKey(cueId)) return false;
                    var voices = cueId.StartsWith("chief_", StringComparison.OrdinalIgnoreCase) ? ChiefVoices : SpotterVoices;
                    foreach (var voice in voices)
                        if (!_audio.ContainsKey(voice + ":" + cueId)) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Looks up the generic clip only. Returns null for a null id or an id with no loaded clip;
        /// otherwise it returns the stored array itself.
        /// </summary>
        public byte[] Get(string cueId)
        {
            byte[] value;
            return cueId != null && _audio.TryGetValue(cueId, out value) ? value : null;
        }

        /// <summary>
        /// The role comes from the "chief_" prefix: chief cues use the sanitized chief voice and
        /// all others the sanitized spotter voice. If that voice has an empty resource prefix, or
        /// no clip was loaded for it, the generic clip is returned instead, and that may itself be
        /// null.
        /// </summary>
        public byte[] Get(string cueId, string chiefVoice, string spotterVoice)
        {
            if (string.IsNullOrEmpty(cueId)) return null;
            var voice = cueId.StartsWith("chief_", StringComparison.OrdinalIgnoreCase) ? VoiceSelectionPolicy.SanitizeChief(chiefVoice) : VoiceSelectionPolicy.SanitizeSpotter(spotterVoice);
            var prefix = VoiceSelectionPolicy.ResourcePrefix(voice);
            if (prefix.Length == 0) return Get(cueId);
            byte[] value;
            return _audio.TryGetValue(voice + ":" + cueId, out value) ? value : Get(cueId);
        }

        /// <summary>
        /// Returns one playable WAV or null. A cue without parts plays its own CueId. A cue with
        /// parts needs every part to resolve: one missing part returns null rather than a sentence
        /// with a hole. The resolved parts are then joined by ComposePcm16.
        /// </summary>
        public byte[] Get(VoiceCue cue, string chiefVoice, string spotterVoice)
        {
            if (cue == null) return null;
            byte[] composed;
            if (cue.AudioCueIds == null || cue.AudioCueIds.Length == 0)
            {
                composed = Get(cue.CueId, chiefVoice, spotterVoice);
            }
            else
            {
                var clips = new List<byte[]>();
                foreach (var id in cue.AudioCueIds)
                {
                    var clip = Get(id, chiefVoice, spotterVoice);
                    if (clip == null) return null;
                    clips.Add(clip);
                }
                composed = ComposePcm16(clips);
            }
            // Only cues whose own CueId starts with "chief_" get the radio framing; spotter cues
            // and null results are returned unchanged. The framing goes through ComposePcm16, so a
            // clip that is not mono 16-bit PCM makes the whole result null.
            if (composed == null || string.IsNullOrEmpty(cue.CueId) || !cue.CueId.StartsWith("chief_", StringComparison.OrdinalIgnoreCase))
                return composed;
            // The open/close radio signatures must share the clip's sample
            // rate to remain one WAV payload.
            var sampleRate = ReadSampleRate(composed);
            return ComposePcm16(new[] { CreateRadioSignature(true, sampleRate), composed, CreateRadioSignature(false, sampleRate) });
        }

        /// <summary>
        /// Delegates to the voice overload. These names pass through the same sanitizing as any
        /// caller-supplied voice.
        /// </summary>
        public byte[] Get(VoiceCue cue)
        {
            return Get(cue, "GEORGE", "LEWIS");
        }

        /// <summary>
        /// Builds a standalone mono 16-bit PCM WAV: a sine tone shaped by a half-sine envelope that
        /// rises from zero and falls back to it, with light noise mixed in. At 24000 Hz the opening
        /// lasts 2520 samples (5040 data bytes, 5084 bytes in all) and the closing lasts 1800
        /// samples.
        /// </summary>
        private static byte[] CreateRadioSignature(bool opening, int sampleRate)
        {
            var seconds = opening ? 0.105 : 0.075;
            var count = (int)(sampleRate * seconds);
            var wav = new byte[44 + count * 2];
            // Writes the canonical 44-byte header: a 16-byte fmt chunk, format 1 (PCM), one
            // channel, byte rate of twice the sample rate, block align 2 and 16 bits per sample.
            WriteAscii(wav, 0, "RIFF"); WriteInt32(wav, 4, 36 + count * 2); WriteAscii(wav, 8, "WAVE");
            WriteAscii(wav, 12, "fmt "); WriteInt32(wav, 16, 16); WriteInt16(wav, 20, 1); WriteInt16(wav, 22, 1);
            WriteInt32(wav, 24, sampleRate); WriteInt32(wav, 28, sampleRate * 2); WriteInt16(wav, 32, 2); WriteInt16(wav, 34, 16);
            WriteAscii(wav, 36, "data"); WriteInt32(wav, 40, count * 2);
            // Fixed seeds make the noise, and so each signature, identical on every call.
            uint state = opening ? 1380008773u : 1129271877u;
            for (int i = 0; i < count; i++)
            {
                var p = (double)i / Math.Max(1, count - 1);
                var envelope = Math.Sin(Math.PI * p);
                double frequency;
                // The opening steps from 1040 Hz down to 760 Hz just before its midpoint. The
                // closing glides linearly from 690 Hz down to 480 Hz.
                if (opening)
                    frequency = p < 0.48 ? 1040.0 : 760.0;
                else
                    frequency = 690.0 - 210.0 * p;
                // A linear congruential step that relies on 32-bit unsigned wraparound. The top 24
                // bits, 0 to 16777215, are then mapped onto -1..1.
                state = state * 1664525u + 1013904223u;
                var noise = ((state >> 8) / 16777215.0) * 2.0 - 1.0;
                var tone = Math.Sin(2.0 * Math.PI * frequency * i / sampleRate);
                // Before the envelope, the peak stays near 0.14 of full scale.
                var level = 0.115 * tone + 0.025 * noise;
                var sample = envelope * level;
                // Closing only: the sample 22 from the end gets 0.22 added, giving a short click
                // at the tail. The other samples in the last 44 are unchanged.
                if (!opening && i > count - 45) sample += (i == count - 22) ? 0.22 : 0.0;
                // Scales to 16-bit, clamps to the short range and stores the value low byte first.
                var value = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, (int)Math.Round(sample * 32767.0)));
                wav[44 + i * 2] = (byte)(value & 0xFF);
                wav[45 + i * 2] = (byte)((value >> 8) & 0xFF);
            }
            return wav;
        }

        /// <summary>
        /// Joins clips that are all mono 16-bit PCM at the first clip's sample rate. Any clip that
        /// differs, or has no readable data chunk, makes the result null. Each clip loses its quiet
        /// edges but keeps 20 ms of margin, wholly quiet clips are dropped, and silent gaps
        /// separate the rest. At 24000 Hz, keepSamples is 480 and gapLength is 600 bytes (300
        /// samples, 12.5 ms).
        /// </summary>
        private static byte[] ComposePcm16(IList<byte[]> clips)
        {
            if (clips == null || clips.Count == 0) return null;
            var sampleRate = ReadSampleRate(clips[0]);
            int keepSamples = sampleRate / 50;
            // Measured in bytes, not samples: rate / 80 samples at 2 bytes each.
            int gapLength = sampleRate / 80 * 2;
            var segments = new List<ArraySegment<byte>>();
            int total = 0;
            foreach (var sourceWav in clips)
            {
                int offset, length;
                if (!TryReadPcm16(sourceWav, sampleRate, 1, 16, out offset, out length))
                    return null;
                TrimSilence(sourceWav, ref offset, ref length, keepSamples);
                if (length <= 0) continue;
                segments.Add(new ArraySegment<byte>(sourceWav, offset, length));
                total += length;
            }
            // Returns null when every clip was silent.
            if (segments.Count == 0) return null;
            // Gaps go only between segments, so three segments add two gaps.
            total += gapLength * (segments.Count - 1);
            var wav = new byte[44 + total];
            WriteAscii(wav, 0, "RIFF"); WriteInt32(wav, 4, 36 + total); WriteAscii(wav, 8, "WAVE");
            WriteAscii(wav, 12, "fmt "); WriteInt32(wav, 16, 16); WriteInt16(wav, 20, 1); WriteInt16(wav, 22, 1);
            WriteInt32(wav, 24, sampleRate); WriteInt32(wav, 28, sampleRate * 2); WriteInt16(wav, 32, 2); WriteInt16(wav, 34, 16);
            WriteAscii(wav, 36, "data"); WriteInt32(wav, 40, total);
            int target = 44;
            for (int index = 0; index < segments.Count; index++)
            {
                var segment = segments[index];
                Buffer.BlockCopy(segment.Array, segment.Offset, wav, target, segment.Count);
                target += segment.Count;
                // Advancing target past the gap leaves the new array's zeros in place as silence.
                if (index < segments.Count - 1) target += gapLength;
            }
            return wav;
        }
        /// <summary>
        /// Reads the rate at byte 24, where a canonical header keeps it, without walking the
        /// chunks. Anything that is not RIFF/WAVE, is shorter than 28 bytes, or gives a rate
        /// outside 8000..48000 Hz yields 24000.
        /// </summary>
        private static int ReadSampleRate(byte[] wav)
        {
            if (wav == null || wav.Length < 28 || ReadAscii(wav, 0) != "RIFF" || ReadAscii(wav, 8) != "WAVE") return 24000;
            var rate = BitConverter.ToInt32(wav, 24);
            return rate >= 8000 && rate <= 48000 ? rate : 24000;
        }
        /// <summary>
        /// Walks RIFF chunks from byte 12 and returns the bounds of the first data chunk. It
        /// returns true only if a fmt chunk before that declared PCM format 1 with the expected
        /// channels, rate and bits. A fmt chunk placed after data is never seen.
        /// </summary>
        private static bool TryReadPcm16(byte[] wav, int expectedRate, int expectedChannels, int expectedBits, out int dataOffset, out int dataLength)
        {
            dataOffset = 0; dataLength = 0;
            if (wav == null || wav.Length < 44 || ReadAscii(wav, 0) != "RIFF" || ReadAscii(wav, 8) != "WAVE") return false;
            int index = 12;
            bool format = false;
            while (index + 8 <= wav.Length)
            {
                var id = ReadAscii(wav, index);
                var size = BitConverter.ToInt32(wav, index + 4);
                var payload = index + 8;
                // A negative or overrunning chunk size rejects the whole file instead of reading
                // past the array.
                if (size < 0 || payload + size > wav.Length) return false;
                if (id == "fmt " && size >= 16)
                    format = BitConverter.ToInt16(wav, payload) == 1 && BitConverter.ToInt16(wav, payload + 2) == expectedChannels &&
                             BitConverter.ToInt32(wav, payload + 4) == expectedRate && BitConverter.ToInt16(wav, payload + 14) == expectedBits;
                else if (id == "data")
                {
                    // An odd data size is rounded down so only whole 16-bit samples are used.
                    dataOffset = payload; dataLength = size - (size % 2);
                    return format && dataLength > 0;
                }
                // Chunks are padded to even length, so an odd size skips one extra byte.
                index = payload + size + (size & 1);
            }
            return false;
        }
        /// <summary>
        /// Narrows offset and length to the span between the first and last samples whose magnitude
        /// reaches 180. It then widens that span by keepSamples on each side, clamped to the
        /// original range. Example at 24000 Hz: if the first loud sample sits 2000 bytes in,
        /// keeping 480 samples (960 bytes) moves the start to 1040 bytes in. The scan steps 2 bytes
        /// at a time, so offset must fall on a sample boundary.
        /// </summary>
        private static void TrimSilence(byte[] pcm, ref int offset, ref int length, int keepSamples)
        {
            const int threshold = 180;
            int start = offset;
            int end = offset + length;
            while (start + 1 < end && Math.Abs(BitConverter.ToInt16(pcm, start)) < threshold) start += 2;
            int last = end - 2;
            while (last >= start && Math.Abs(BitConverter.ToInt16(pcm, last)) < threshold) last -= 2;
            // No sample reaches the threshold; length 0 tells ComposePcm16 to drop this clip.
            if (last < start) { length = 0; return; }
            start = Math.Max(offset, start - keepSamples * 2);
            end = Math.Min(end, last + 2 + keepSamples * 2);
            offset = start;
            length = end - start;
        }

        /// <summary>
        /// Reads four bytes as ASCII, the width of a RIFF chunk id.
        /// </summary>
        private static string ReadAscii(byte[] value, int offset) { return System.Text.Encoding.ASCII.GetString(value, offset, 4); }
        private static void WriteAscii(byte[] target, int offset, string value) { var bytes = System.Text.Encoding.ASCII.GetBytes(value); Buffer.BlockCopy(bytes, 0, target, offset, bytes.Length); }
        private static void WriteInt16(byte[] target, int offset, int value) { var bytes = BitConverter.GetBytes((short)value); Buffer.BlockCopy(bytes, 0, target, offset, bytes.Length); }
        private static void WriteInt32(byte[] target, int offset, int value) { var bytes = BitConverter.GetBytes(value); Buffer.BlockCopy(bytes, 0, target, offset, bytes.Length); }
    }
}
