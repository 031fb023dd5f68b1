using System;
using System.Collections.Generic;
using System.IO;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using GameReaderCommon;
using SimHub.Plugins;

namespace DalroLia.V2.SimHub
{
    /// <summary>
    /// The class SimHub starts: builds the module host over SimHub's game data, publishes every
    /// module's properties and hands each frame to the running modules. The feeds of single
    /// modules live in the other DalroLiaV2Plugin.*.cs files.
    /// </summary>
    public partial class DalroLiaV2Plugin : IPlugin, IDataPlugin
    {
        /// <summary>SimHub's own computed fuel use per lap, in litres.</summary>
        internal const string FuelPerLapProperty = "DataCorePlugin.Computed.Fuel_LitersPerLap";
        /// <summary>LMU's virtual energy left, in percent, as the game reader publishes it.</summary>
        internal const string VirtualEnergyProperty = "DataCorePlugin.GameRawData.VirtualEnergyPercent";

        private readonly LmuNativeSampleCache _nativeSamples = new LmuNativeSampleCache();
        private readonly HashSet<string> _publishedProperties = new HashSet<string>(StringComparer.Ordinal);
        private volatile GameData _frame;
        /// <summary>When the current frame arrived in DataUpdate: the stamp of every snapshot read from it.</summary>
        private DateTime _frameUtc;
        private ModuleHost _host;

        public PluginManager PluginManager { get; set; }

        internal ModuleHost Host { get { return _host; } }

        /// <summary>The running plug-in, for its settings page.</summary>
        internal static DalroLiaV2Plugin Current { get; private set; }

        public void Init(PluginManager pluginManager)
        {
            PluginManager = pluginManager;
            string simHubRoot = AppDomain.CurrentDomain.BaseDirectory;
            string userRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DalroLia2");
            _host = new ModuleHost(Path.Combine(simHubRoot, "DalroLia2", "Modules"), userRoot,
                () => Value(d => d.SpeedKmh),
                () => Value(d => d.Fuel),
                () => Data() == null ? null : Number(pluginManager.GetPropertyValue(FuelPerLapProperty)),
                () => { var d = Data(); return d == null ? (int?)null : d.CurrentLap; },
                () => { var d = Data(); return d == null ? null : d.CarModel; },
                () => { var d = Data(); return d == null ? null : d.SessionTypeName; },
                () => Value(d => d.SessionTimeLeft.TotalSeconds),
                () => Value(d => d.LastLapTime.TotalSeconds),
                () => Value(d => d.BestLapTime.TotalSeconds),
                () => Data() == null ? null : Number(pluginManager.GetPropertyValue(VirtualEnergyProperty)),
                ReadBrakeTelemetry, // brake telemetry
                () => Value(d => d.MaxFuel),
                () => { var d = Data(); return d == null ? (int?)null : d.TotalLaps; },
                ReadTyreTelemetry, // tyre telemetry
                ReadRaceSignals, // race signals
                readPitMenu: ReadPitMenu,
                applyPitFuelTarget: ApplyPitFuelTarget,
                readVoiceRaceContext: ReadVoiceRaceContext,
                readLmuStrategy: ReadLmuStrategy); // LMU strategy (DalroLiaV2Plugin.LmuStrategy.cs)
            _host.DebriefContextReader = ReadDebriefContext; // debrief context (DalroLiaV2Plugin.Debrief.cs)
            _host.ContentTelemetryReader = ReadContentTelemetry; // content telemetry (DalroLiaV2Plugin.ContentTelemetry.cs)
            _host.Discover();
            Current = this;
            PublishProperties();
        }

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            _frameUtc = DateTime.UtcNow;
            _frame = data != null && data.GameRunning && data.NewData != null ? data : null;
            _nativeSamples.Capture(data == null || data.NewData == null ? null : data.NewData.GetRawDataObject(), _frameUtc);
            if (_host == null) return;
            // Feeds of single modules (DalroLiaV2Plugin.*.cs), one line each:
            FeedRejoin();
            FeedTrackMap();
            FeedIFlags(data);
            FeedTeamLeaderboard(); // team leaderboard (DalroLiaV2Plugin.TeamLeaderboard.cs)
            foreach (ModuleRuntime runtime in _host.Modules)
            {
                if (!Running(runtime)) continue;
                try
                {
                    var update = runtime.Instance as IDalroLiaDataUpdateModule;
                    if (update != null) update.DataUpdate();
                }
                catch (Exception ex)
                {
                    // The host keeps the fault on the module's own entry; the other modules and
                    // SimHub go on.
                    runtime.LastError = ex;
                    runtime.Health = new ModuleHealth { State = ModuleHealthState.Faulted, Message = "Data-update mislukt: " + ex.Message };
                }
            }
            PublishProperties();
        }

        public void End(PluginManager pluginManager)
        {
            if (_host == null) return;
            // Not Stop(id): that would record the module as switched off for the next start.
            foreach (ModuleRuntime runtime in _host.Modules)
                if (runtime.Manifest != null) _host.Stop(runtime.Manifest.ModuleId, false);
        }

        /// <summary>
        /// Publishes each module's properties (names already carry their DalroLia.Module. prefix),
        /// each value read through the module's GetPropertyValue.
        /// </summary>
        private void PublishProperties()
        {
            if (PluginManager == null) return;
            foreach (ModuleRuntime runtime in _host.Modules)
            {
                var source = runtime.Instance as IDalroLiaPropertySource;
                if (source == null) continue;
                try
                {
                    foreach (string name in source.PropertyNames)
                    {
                        object value = source.GetPropertyValue(name);
                        if (_publishedProperties.Add(name)) PluginManager.AddProperty(name, GetType(), value);
                        else PluginManager.SetPropertyValue(name, GetType(), value);
                    }
                }
                catch (Exception ex)
                {
                    runtime.LastError = ex;
                }
            }
        }

        private static bool Running(ModuleRuntime runtime)
        {
            return runtime.Instance != null && runtime.Health != null
                && runtime.Health.State != ModuleHealthState.Stopped
                && runtime.Health.State != ModuleHealthState.Faulted;
        }

        private StatusDataBase Data()
        {
            GameData frame = _frame;
            return frame == null ? null : frame.NewData;
        }

        private double? Value(Func<StatusDataBase, double> read)
        {
            StatusDataBase data = Data();
            return data == null ? (double?)null : read(data);
        }

        private static double? Number(object value)
        {
            try { return value == null ? (double?)null : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return null; }
        }
    }
}
