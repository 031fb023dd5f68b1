using System;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.StreamDeck
{
    /// <summary>Small offline boundary between a Core v2 telemetry adapter and Control Deck. It receives only an abstract reader. No iRacing, file, UI, network or device dependency exists here.</summary>
    public sealed class ControlDeckRaceSignalSource
    {
        private readonly IModuleRaceSignalTelemetryReader _reader;
        private readonly ControlDeckOfflineRaceSignalMapper _mapper = new ControlDeckOfflineRaceSignalMapper();

        public ControlDeckRaceSignalSource(IModuleRaceSignalTelemetryReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            _reader = reader;
        }

        /// <summary>
        /// Any reader or mapper exception, including Build rejecting the timestamp, yields false
        /// with a null result. Callers never see an exception from here.
        /// </summary>
        public bool TryRead(out ControlDeckStatusModelResult result)
        {
            result = null;
            try
            {
                ModuleRaceSignalTelemetrySnapshot snapshot;
                if (!_reader.TryReadRaceSignals(out snapshot) || snapshot == null) return false;
                result = _mapper.Map(snapshot);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
