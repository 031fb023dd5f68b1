/*
 * Declares the contracts that modules use to exchange race data: a polled race-event source, voice
 * and editable text-setting queries, and sinks that receive track-map and team-leaderboard
 * snapshots. The health enum and two strategy enums give several names to one numeric value, so
 * aliases compare equal and cannot be told apart once stored.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    /// <summary>
    /// Provides race and car events from one source.
    /// </summary>
    public interface IRaceEventProvider
    {
        string ProviderId { get; }
        bool IsEnabled { get; }
        /// <summary>
        /// Follows the try pattern, so the snapshot should be read only when the call returns true.
        /// </summary>
        bool TryReadEvent(out ModuleRaceEventSnapshot snapshot);
    }

    public interface IDalroLiaVoiceModule
    {
        ModuleVoiceSnapshot GetVoiceSnapshot();
    }

    public interface IDalroLiaTextSettingsModule
    {
        IList<ModuleTextSetting> GetTextSettings();
        ModuleActionResult SetTextSetting(string settingId, string value);
    }

    public interface IDalroLiaTrackMapInputSink
    {
        void UpdateTrackMap(ModuleTrackMapSnapshot snapshot);
    }

    public interface IDalroLiaTeamLeaderboardInputSink
    {
        void UpdateTeamLeaderboard(ModuleTeamLeaderboardSnapshot snapshot);
    }

    public enum ModuleHealthState
    {
        Stopped = 0,
        Starting = 1,
        Healthy = 2,
        Warning = 3,
        Failed = 4,
        /// <summary>
        /// Each alias below shares its target's value, so Faulted, Error and Failed are all 4, and
        /// a switch cannot list two of them as separate cases.
        /// </summary>
        Faulted = Failed,
        Error = Failed,
        Ready = Healthy,
        Running = Healthy,
        Degraded = Warning,
        Unknown = Warning,
        Disabled = Stopped,
        Safe = Stopped
    }

    public enum StrategyDistanceSource
    {
        Unknown = 0,
        FixedCounters = 1,
        TimedOwnPace = 2,
        TimedPracticeBasis = 3,
        /// <summary>
        /// These aliases hold the values 2 and 3, so a stored 2 matches both TimedOwnPace and
        /// ReferenceLapEstimate.
        /// </summary>
        ReferenceLapEstimate = TimedOwnPace,
        PracticeBasis = TimedPracticeBasis
    }

    public enum StrategyPaceSource
    {
        Unknown = 0,
        OwnLastLap = 1,
        OwnBestLap = 2,
        PracticeBasis = 3
    }

    public enum StrategyPitTimingKind
    {
        Unknown = 0,
        ServiceOnly = 1,
        FullPitLanePassage = 2,
        NetRaceLoss = 3,
        /// <summary>
        /// Both aliases equal FullPitLanePassage (2), so any check for them also matches full
        /// pit-lane passages.
        /// </summary>
        PitLaneAverageTrackSection = FullPitLanePassage,
        ComplaintFree = FullPitLanePassage
    }
}
