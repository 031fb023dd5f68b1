/*
 * Tests the radio rules in two layers. The first is the fixed priority and age limit per cue. The
 * second is a scheduler that plays messages on a RecordingRadio, drops those that have grown too
 * old, and plays a chief call again after a spotter interruption. Holding the radio keeps one clip
 * playing, so further calls queue up behind it.
 */
using System;
using System.Threading;
using DalroLia.V2.Voice;
using Xunit;

namespace DalroLia.V2.Tests.Voice
{
    public class VoiceRadioTests
    {
        /// <summary>
        /// One shared clip is the audio for every message that Message builds.
        /// </summary>
        private static readonly byte[] Clip = new VoiceAssets().Get("chief_test");

        [Fact]
        public void RadioPolicyRanksSafetyAboveAnswersAboveChatterAndLimitsTheirAge()
        {
            // The expected ranking is spotter 100, red flag 90, box request 70, requested answer
            // 60, gap attack 40 and banter 10.
            Assert.Equal(100, VoiceRadioPolicy.Priority(Message("car_left", "SPOTTER")));
            Assert.Equal(90, VoiceRadioPolicy.Priority(Message("chief_flag_red", "CHIEF")));
            Assert.Equal(70, VoiceRadioPolicy.Priority(Message("chief_box_request", "CHIEF")));
            Assert.Equal(60, VoiceRadioPolicy.Priority(new VoiceAudioMessage { CueId = "chief_gap_ahead_exact", Role = "CHIEF", IsRequestedAnswer = true }));
            Assert.Equal(40, VoiceRadioPolicy.Priority(Message("chief_gap_attack", "CHIEF")));
            Assert.Equal(10, VoiceRadioPolicy.Priority(Message("chief_banter_speech", "CHIEF")));
            // The age limits in seconds are 6 for the box request, 3 for the crash check-in and 4
            // for the spotter call.
            Assert.Equal(6, VoiceRadioPolicy.MaximumAgeSeconds(Message("chief_box_request", "CHIEF")));
            Assert.Equal(3, VoiceRadioPolicy.MaximumAgeSeconds(Message("chief_crash_check_in", "CHIEF")));
            Assert.Equal(4, VoiceRadioPolicy.MaximumAgeSeconds(Message("car_left", "SPOTTER")));
        }

        [Fact]
        public void ACallOlderThanItsAgeLimitIsDroppedAndAHigherPriorityCallGoesFirst()
        {
            DateTime now = new DateTime(2026, 6, 13, 14, 0, 0, DateTimeKind.Utc);
            var radio = new RecordingRadio { Hold = true };
            using (var scheduler = new VoiceAudioScheduler(radio, () => now))
            {
                Assert.True(scheduler.EnqueueChief(Message("chief_tyres_hot", "CHIEF")));
                radio.WaitFor(1);
                // Both calls queue while the first clip is held.
                Assert.True(scheduler.EnqueueChief(Message("chief_banter_speech", "CHIEF")));
                Assert.True(scheduler.EnqueueChief(Message("chief_box_request", "CHIEF")));
                // After 5.5 s the box request is still inside its 6 s limit. Banter is not
                // expected to play, and its status reads EXPIRED.
                now = now.AddSeconds(5.5);
                radio.Hold = false;
                radio.Stop();
                radio.WaitFor(2);
                Assert.True(SpinWait.SpinUntil(() => scheduler.LastPlaybackStatus == "EXPIRED", 5000));
                Assert.Equal(new[] { "chief_tyres_hot", "chief_box_request" }, radio.Played);
                // The dropped banter is the last cue the scheduler handled.
                Assert.Equal("chief_banter_speech", scheduler.LastPlaybackCue);
            }
        }

        [Fact]
        public void AChiefCallInterruptedByTheSpotterReplaysAfterIt()
        {
            var radio = new RecordingRadio { Hold = true };
            using (var scheduler = new VoiceAudioScheduler(radio))
            {
                Assert.True(scheduler.EnqueueChief(Message("chief_box_request", "CHIEF")));
                radio.WaitFor(1);
                // Later clips play without blocking, but the held box request only returns from
                // Play once Stop is called on this radio.
                radio.Hold = false;
                Assert.True(scheduler.EnqueueSpotter(Message("car_left", "SPOTTER")));
                radio.WaitFor(3);
                // The interrupted chief call is played again after the spotter call.
                Assert.Equal(new[] { "chief_box_request", "car_left", "chief_box_request" }, radio.Played);
            }
        }

        private static VoiceAudioMessage Message(string cueId, string role)
        {
            // Every message gets volume 80 and the shared clip; only cue and role vary.
            return new VoiceAudioMessage { CueId = cueId, Role = role, Audio = Clip, VolumePercent = 80 };
        }
    }
}
