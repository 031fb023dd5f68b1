/*
 * Hosts the rejoin engine as a hub module. Initialize loads the stored spotter setting, and the
 * host pushes telemetry snapshots through UpdateRejoinTelemetry. Each DataUpdate runs the engine
 * on the latest snapshot with the current UTC time and keeps the result. Properties, health and
 * the voice snapshot all read that stored result. Start and Stop switch the running flag and reset
 * the engine, and every mutable field is read and written under one lock. Initialize must run
 * before SetChoiceSetting can persist anything.
 */
using System;
using System.Collections.Generic;

namespace DalroLia.V2.RejoinAssist
{
    public sealed class RejoinAssistModule
        : DalroLia.V2.Contracts.IDalroLiaModule,
          DalroLia.V2.Contracts.IDalroLiaActivationPreference,
          DalroLia.V2.Contracts.IDalroLiaDataUpdateModule,
          DalroLia.V2.Contracts.IDalroLiaActionModule,
          DalroLia.V2.Contracts.IDalroLiaChoiceSettingsModule,
          DalroLia.V2.Contracts.IDalroLiaRejoinInputSink,
          DalroLia.V2.Contracts.IDalroLiaRejoinStatusSource,
          DalroLia.V2.Contracts.IDalroLiaPropertySource
    {
        private static readonly DalroLia.V2.Contracts.ModuleManifest ModuleManifest =
            new DalroLia.V2.Contracts.ModuleManifest
            {
                SchemaVersion = 1,
                ModuleId = "dalrolia.v2.rejoin-assist",
                DisplayName = "Rejoin Assist",
                Version = "0.3.1",
                MinimumHubVersion = "0.7.41",
                EntryAssembly = "RC2.RejoinAssist.dll",
                ReleaseChannel = "test",
                PackageType = "module"
            };

        /// <summary>
        /// These names must match the cases in GetPropertyValue; the 17 names here and the 17 cases
        /// there correspond one to one.
        /// </summary>
        private static readonly string[] Properties = new string[]
        {
            "DalroLia.Rejoin.Enabled",
            "DalroLia.Rejoin.SpotterEnabled",
            "DalroLia.Rejoin.State",
            "DalroLia.Rejoin.Message",
            "DalroLia.Rejoin.Visible",
            "DalroLia.Rejoin.AlertLevel",
            "DalroLia.Rejoin.DistanceMetres",
            "DalroLia.Rejoin.TimeToArrivalSeconds",
            "DalroLia.Rejoin.Side",
            "DalroLia.Rejoin.Color",
            "DalroLia.Rejoin.NearestCar",
            "DalroLia.Rejoin.ClosingSpeedKmh",
            "DalroLia.Rejoin.OffTrackWheelCount",
            "DalroLia.Rejoin.TrafficDataAvailable",
            "DalroLia.Rejoin.Diagnostics",
            "DalroLia.Rejoin.TrackIdentifier",
            "DalroLia.Rejoin.TrackProfileSource"
        };

        /// <summary>
        /// Guards every mutable field below, since the host calls data, property, health and
        /// setting methods independently.
        /// </summary>
        private readonly object _sync = new object();
        private DalroLia.V2.Contracts.IModuleContext _context;
        private RejoinAssistSettingsStore _store;
        /// <summary>
        /// Defaults apply until Initialize replaces them with the stored values.
        /// </summary>
        private RejoinAssistSettings _settings = RejoinAssistSettings.Defaults();
        private readonly RejoinAssistEngine _engine = new RejoinAssistEngine();
        /// <summary>
        /// Stays OFF until Start sets STANDBY and the first DataUpdate replaces it.
        /// </summary>
        private RejoinAssistResult _result = RejoinAssistResult.Hidden("OFF");
        private bool _running;
        /// <summary>
        /// Holds only the latest pushed snapshot, or null before the first push and after Stop; the
        /// engine treats null as NO_DATA.
        /// </summary>
        private DalroLia.V2.Contracts.ModuleRejoinTelemetrySnapshot _telemetry;

        public DalroLia.V2.Contracts.ModuleManifest Manifest { get { return ModuleManifest; } }
        public bool DefaultEnabled { get { return true; } }
        public IList<string> PropertyNames { get { return Properties; } }

        /// <summary>
        /// A blank configuration directory makes the store constructor throw, so a failed
        /// Initialize leaves no store assigned.
        /// </summary>
        public void Initialize(DalroLia.V2.Contracts.IModuleContext context)
        {
            if (context == null) { throw new ArgumentNullException("context"); }
            lock (_sync)
            {
                _context = context;
                _store = new RejoinAssistSettingsStore(context.ConfigurationDirectory);
                _settings = _store.Load();
            }
        }

        /// <summary>
        /// A second call returns at once; the first call resets the engine so no armed state or
        /// severity survives from before.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                if (_running) { return; }
                _running = true;
                _engine.Reset();
                _result = RejoinAssistResult.Hidden("STANDBY");
                if (_context != null)
                {
                    _context.Logger.Information("Rejoin Assist gestart; LMU-verkeersdetectie staat gereed.");
                }
            }
        }

        /// <summary>
        /// Clearing the snapshot means that after a restart the engine sees NO_DATA until the host
        /// pushes a new one.
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                _running = false;
                _engine.Reset();
                _telemetry = null;
                _result = RejoinAssistResult.Hidden("OFF");
            }
        }

        /// <summary>
        /// Checks run in order: stopped, then waiting when the engine lacks surface data, otherwise
        /// healthy with the current message and spotter state.
        /// </summary>
        public DalroLia.V2.Contracts.ModuleHealth GetHealth()
        {
            lock (_sync)
            {
                if (!_running) { return DalroLia.V2.Contracts.ModuleHealth.Stopped("Rejoin Assist staat uit."); }
                if (_result.State == "NO_SURFACE_DATA")
                {
                    return new DalroLia.V2.Contracts.ModuleHealth
                    {
                        State = DalroLia.V2.Contracts.ModuleHealthState.WaitingForData,
                        Message = "Wachten op LMU-wieloppervlaktelemetrie."
                    };
                }
                string spotter = _settings.SpotterEnabled ? "Spotterkoppeling actief." : "Spotterkoppeling staat uit.";
                return DalroLia.V2.Contracts.ModuleHealth.Healthy(
                    _result.Visible ? "Rejoin actief: " + _result.Message + ". " + spotter
                                    : "Rejoin-verkeersdetectie gereed. " + spotter);
            }
        }

        /// <summary>
        /// Does nothing while stopped. The engine's 1.5 s, 8 s and 800 ms timings are measured only
        /// at these calls, so they resolve no finer than the call rate.
        /// </summary>
        public void DataUpdate()
        {
            lock (_sync)
            {
                if (!_running) { return; }
                _result = _engine.Observe(_telemetry, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Only stores the snapshot, even while stopped; it is evaluated at the next DataUpdate.
        /// </summary>
        public void UpdateRejoinTelemetry(
            DalroLia.V2.Contracts.ModuleRejoinTelemetrySnapshot snapshot)
        {
            lock (_sync) { _telemetry = snapshot; }
        }

        /// <summary>
        /// No actions are offered, and ExecuteAction fails for any id.
        /// </summary>
        public IList<DalroLia.V2.Contracts.ModuleAction> GetActions()
        {
            return new List<DalroLia.V2.Contracts.ModuleAction>();
        }

        public DalroLia.V2.Contracts.ModuleActionResult ExecuteAction(string actionId)
        {
            return DalroLia.V2.Contracts.ModuleActionResult.Failed("Onbekende Rejoin Assist-actie.");
        }

        public IList<DalroLia.V2.Contracts.ModuleChoiceSetting> GetChoiceSettings()
        {
            lock (_sync)
            {
                return new List<DalroLia.V2.Contracts.ModuleChoiceSetting>
                {
                    new DalroLia.V2.Contracts.ModuleChoiceSetting
                    {
                        SettingId = "SPOTTER_ENABLED",
                        Title = "Spotterkoppeling",
                        Description = "Laat de DalroLia Spotter CLEAR, CARE en WAIT bij terugkeren op de baan melden.",
                        Value = _settings.SpotterEnabled ? "ON" : "OFF",
                        Options = new List<DalroLia.V2.Contracts.ModuleChoiceOption>
                        {
                            new DalroLia.V2.Contracts.ModuleChoiceOption { Value = "ON", DisplayName = "Aan" },
                            new DalroLia.V2.Contracts.ModuleChoiceOption { Value = "OFF", DisplayName = "Uit" }
                        }
                    }
                };
            }
        }

        /// <summary>
        /// The id and value are checked without regard to case, outside the lock. The setting
        /// changes in memory before saving, so if the save fails the module keeps the new value
        /// while the file keeps the old one.
        /// </summary>
        public DalroLia.V2.Contracts.ModuleActionResult SetChoiceSetting(string settingId, string value)
        {
            if (!string.Equals(settingId, "SPOTTER_ENABLED", StringComparison.OrdinalIgnoreCase))
            {
                return DalroLia.V2.Contracts.ModuleActionResult.Failed("Onbekende Rejoin Assist-instelling.");
            }
            bool enabled;
            if (string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase)) { enabled = true; }
            else if (string.Equals(value, "OFF", StringComparison.OrdinalIgnoreCase)) { enabled = false; }
            else { return DalroLia.V2.Contracts.ModuleActionResult.Failed("Kies aan of uit."); }
            lock (_sync)
            {
                _settings.SpotterEnabled = enabled;
                try
                {
                    _store.Save(_settings);
                    return DalroLia.V2.Contracts.ModuleActionResult.Succeeded(
                        enabled ? "Spotterkoppeling ingeschakeld." : "Spotterkoppeling uitgeschakeld.");
                }
                catch (Exception ex)
                {
                    if (_context != null) { _context.Logger.Error("Rejoin Assist-instellingen konden niet worden opgeslagen.", ex); }
                    return DalroLia.V2.Contracts.ModuleActionResult.Failed("Spotterkoppeling kon niet worden opgeslagen.");
                }
            }
        }

        /// <summary>
        /// Names are trimmed and an unknown name returns null. Flags come back as 1 or 0, and
        /// Visible is 1 only while running. The track fields are read from the latest snapshot
        /// rather than the result, so they are filled even while the advice is hidden.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            lock (_sync)
            {
                switch ((propertyName ?? string.Empty).Trim())
                {
                    case "DalroLia.Rejoin.Enabled": return _running ? 1 : 0;
                    case "DalroLia.Rejoin.SpotterEnabled": return _settings.SpotterEnabled ? 1 : 0;
                    case "DalroLia.Rejoin.State": return _result.State;
                    case "DalroLia.Rejoin.Message": return _result.Message;
                    case "DalroLia.Rejoin.Visible": return _running && _result.Visible ? 1 : 0;
                    case "DalroLia.Rejoin.AlertLevel": return _result.AlertLevel;
                    case "DalroLia.Rejoin.DistanceMetres": return _result.DistanceMetres;
                    case "DalroLia.Rejoin.TimeToArrivalSeconds": return _result.TimeToArrivalSeconds;
                    case "DalroLia.Rejoin.Side": return _result.Side;
                    case "DalroLia.Rejoin.Color": return _result.Color;
                    case "DalroLia.Rejoin.NearestCar": return _result.NearestCar;
                    case "DalroLia.Rejoin.ClosingSpeedKmh": return _result.ClosingSpeedKmh;
                    case "DalroLia.Rejoin.OffTrackWheelCount": return _result.OffTrackWheelCount;
                    case "DalroLia.Rejoin.TrafficDataAvailable": return _result.TrafficDataAvailable ? 1 : 0;
                    case "DalroLia.Rejoin.Diagnostics": return _result.Diagnostics ?? string.Empty;
                    case "DalroLia.Rejoin.TrackIdentifier": return _telemetry == null ? string.Empty : (_telemetry.TrackIdentifier ?? string.Empty);
                    case "DalroLia.Rejoin.TrackProfileSource": return _telemetry == null ? string.Empty : (_telemetry.TrackProfileSource ?? string.Empty);
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Null alert or message text becomes empty, so voice consumers always get strings.
        /// </summary>
        public DalroLia.V2.Contracts.ModuleRejoinVoiceSnapshot GetRejoinVoiceSnapshot()
        {
            lock (_sync)
            {
                return new DalroLia.V2.Contracts.ModuleRejoinVoiceSnapshot
                {
                    TimestampUtc = DateTime.UtcNow,
                    Running = _running,
                    SpotterEnabled = _settings.SpotterEnabled,
                    Visible = _running && _result.Visible,
                    AlertLevel = _result.AlertLevel ?? string.Empty,
                    Message = _result.Message ?? string.Empty
                };
            }
        }
    }
}
