using System;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using GameReaderCommon;

namespace DalroLia.V2.SimHub
{
    public partial class DalroLiaV2Plugin
    {
        /// <summary>LMU's game phase while the session is stopped: the red flag.</summary>
        private const int SessionStoppedPhase = 7;

        /// <summary>
        /// The iFlags feed: game and engine state, pit limiter, flags and spotter sides, to each
        /// running iFlags module. Sent on every update, so a closed game reads as not running.
        /// </summary>
        private void FeedIFlags(GameData frame)
        {
            StatusDataBase data = frame == null ? null : frame.NewData;
            bool running = frame != null && frame.GameRunning && data != null;
            var snapshot = new ModuleIFlagsTelemetrySnapshot
            {
                TimestampUtc = _frameUtc,
                GameRunning = running,
                EngineStarted = running && data.EngineStarted != 0,
                PitLimiterOn = running && data.PitLimiterOn != 0,
                RedFlag = running && NativeGamePhase() == SessionStoppedPhase,
                YellowFlag = running && data.Flag_Yellow != 0,
                BlueFlag = running && data.Flag_Blue != 0,
                GreenFlag = running && data.Flag_Green != 0,
                SpotterLeft = running && data.SpotterCarLeft != 0,
                SpotterRight = running && data.SpotterCarRight != 0
            };
            foreach (ModuleRuntime runtime in _host.Modules)
            {
                var sink = runtime.Instance as IDalroLiaIFlagsInputSink;
                if (sink == null || !Running(runtime)) continue;
                try { sink.UpdateIFlags(snapshot); }
                catch (Exception ex) { runtime.LastError = ex; }
            }
        }

        /// <summary>LMU's native game phase of the current frame (scoringInfo.mGamePhase); null when absent.</summary>
        private int? NativeGamePhase()
        {
            object phase = NativeMember(NativeMember(NativeMember(_nativeSamples.Read(_frameUtc), "scoring"), "scoringInfo"), "mGamePhase");
            return phase == null ? (int?)null : Convert.ToInt32(phase);
        }

        /// <summary>A public field of SimHub's native LMU object, read by name; null when absent.</summary>
        private static object NativeMember(object value, string name)
        {
            var field = value == null ? null : value.GetType().GetField(name);
            return field == null ? null : field.GetValue(value);
        }
    }
}
