/*
 * Each DataUpdate tick reads whichever telemetry readers the host context implements and tracks
 * per-lap energy use and a reference lap time. The values then flow in order through the pit
 * window, the Fuel Target, the tyre, pressure and brake advisors, and the strategy decision. Next,
 * a Fuel Lock state machine freezes the target on a pit request and writes it to the game's pit
 * menu on a background task until the menu reads back correctly. The results go into _values and
 * two snapshots under _sync, the same lock the property and snapshot readers take. A throttled
 * status line goes to PitReady.status last. Initialize must run before Start and DataUpdate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Engineer
{
    /// <summary>
    /// De Engineer-module: leest elke tick de telemetrie van de host, draait pitwindow, Fuel Target,
    /// strategie, banden-, druk- en remadvies, houdt de Fuel Lock bij en publiceert de
    /// DalroLia.Engineer.*-eigenschappen die de voice-module en de planner lezen.
    /// </summary>
    public sealed class EngineerModule : IDalroLiaModule, IDalroLiaPropertySource, IDalroLiaDataUpdateModule,
        IModuleEngineerStrategyReader, IModuleEngineerVoiceReader, IDalroLiaActionModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule
    {
        /// <summary>
        /// Every key in _values is this prefix plus a short name: Set adds it, and VoiceSnapshot
        /// reads the keys back with it.
        /// </summary>
        private const string Prefix = "DalroLia.Engineer.";
        private const string ReserveSetting = "fuel-reserve";
        private const string AutomaticSetting = "fuel-lock-automatic";
        /// <summary>
        /// FuelLock returns this text as the trigger while a pit request is active, and an empty
        /// string otherwise.
        /// </summary>
        private const string PitRequestTrigger = "AUTO PIT REQUEST";
        /// <summary>
        /// These short names are all written by Set on every tick that gets past the running check,
        /// which VoiceSnapshot relies on when it indexes _values directly.
        /// </summary>
        private static readonly string[] Names =
        {
            "PitWindowStatus", "PitWindowState", "StrategyStatus", "StrategyDetail", "PitWindowLimitingResource",
            "PitWindowStintLaps", "PitWindowReferenceLapSeconds", "FuelLockState", "FuelLockTrigger",
            "FuelLockTargetPercent", "FuelLockTargetLitres", "FuelLockAddLitres", "FuelLockVirtualEnergyPercent",
            "FuelLockReservePercent", "FuelLockVerified", "FuelLockStatus", "BrakeState", "TyreState",
            "TyreAttentionWheel", "TyreFrontLeftStatus", "TyreFrontRightStatus", "TyreRearLeftStatus", "TyreRearRightStatus"
        };

        /// <summary>
        /// Guards _values and both snapshots between DataUpdate and the readers: GetPropertyValue,
        /// TryReadEngineerStrategy and TryReadEngineerVoice.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// The advisor engines keep their learned state across ticks. Only DataUpdate calls them.
        /// </summary>
        private readonly PitWindowAdvisorEngine _pitWindow = new PitWindowAdvisorEngine();
        private readonly FuelTargetEngine _fuelTarget = new FuelTargetEngine();
        private readonly StrategyDecisionEngine _strategy = new StrategyDecisionEngine();
        private readonly TyreAdvisorEngine _tyres = new TyreAdvisorEngine();
        private readonly TyrePressureAdvisorEngine _pressures = new TyrePressureAdvisorEngine();
        private readonly BrakeAdvisorEngine _brakes = new BrakeAdvisorEngine();
        private IModuleContext _context;
        private EngineerSettingsStore _store;
        /// <summary>
        /// Defaults stand until Initialize loads the stored settings.
        /// </summary>
        private EngineerSettings _settings = EngineerSettings.Defaults();
        private EngineerTrackContextProvider _track;
        /// <summary>
        /// The last logged track key, so ObserveTrack logs the circuit context only when it
        /// changes.
        /// </summary>
        private string _trackLogged;
        /// <summary>
        /// DataUpdate and GetHealth read this flag without the lock. volatile makes a write from
        /// Start or Stop visible to them.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Both snapshots are replaced whole on each tick, under the lock. A reader may keep the
        /// object it was handed.
        /// </summary>
        private ModuleEngineerStrategySnapshot _strategySnapshot;
        private ModuleEngineerVoiceSnapshot _voiceSnapshot;

        // Lap bookkeeping: a lap counts for the energy use and the reference lap time only when the
        // next lap follows it directly, it was seen whole (not the first lap seen) and it was neither
        // driven through the pit lane nor invalid.
        private int _lapNumber = -1;
        /// <summary>
        /// The virtual energy read on the tick the current lap began, or NaN when energy is not
        /// available.
        /// </summary>
        private double _lapStartEnergy = double.NaN;
        private bool _lapDoesNotCount;
        /// <summary>
        /// The last accepted per-lap energy use, which stays NaN until the first counting lap.
        /// </summary>
        private double _energyPerLap = double.NaN;
        /// <summary>
        /// The last lap time of the last counting lap. The pit window gets it instead of the raw
        /// last lap once it is known.
        /// </summary>
        private double _referenceLapSeconds = double.NaN;

        // Fuel Lock: the target is frozen once armed, so burning fuel does not cause rewrites.
        private ModulePitFuelTarget _lockTarget;
        /// <summary>
        /// One of LEARNING, CALCULATED, ARMED, WRITING, LOCKED, APPLIED, MANUAL or OFF.
        /// </summary>
        private string _lockState = "LEARNING";
        /// <summary>
        /// A running or finished pit-menu write. It stays non-null until FuelLock picks up its
        /// result on a later tick.
        /// </summary>
        private Task<ModuleActionResult> _write;
        /// <summary>
        /// Drives the two-second spacing between write attempts. MinValue lets the first write go
        /// at once.
        /// </summary>
        private DateTime _lastWriteUtc = DateTime.MinValue;
        /// <summary>
        /// The message from the last finished write. LockStatus shows it in the ARMED state.
        /// </summary>
        private string _writeMessage = string.Empty;
        /// <summary>
        /// True only while the pit menu read back holds the frozen target.
        /// </summary>
        private bool _verified;
        /// <summary>
        /// Set once the driver changes a confirmed menu. Only ClearLock resets it.
        /// </summary>
        private bool _manual;
        /// <summary>
        /// Spaces PitReady.status writes at least 250 ms apart.
        /// </summary>
        private DateTime _lastPitReadyUtc = DateTime.MinValue;

        public ModuleManifest Manifest
        {
            get
            {
                return new ModuleManifest
                {
                    SchemaVersion = 1,
                    ModuleId = "dalrolia.v2.engineer",
                    DisplayName = "Engineer",
                    Version = "0.1.0",
                    MinimumHubVersion = "0.1.0",
                    EntryAssembly = "RC2.Engineer.dll",
                    ReleaseChannel = "test",
                    PackageType = "module",
                };
            }
        }

        /// <summary>
        /// The track provider gets the context cast to the content reader, which is null when the
        /// context does not implement it.
        /// </summary>
        public void Initialize(IModuleContext context)
        {
            _context = context;
            _store = new EngineerSettingsStore(context.ConfigurationDirectory);
            _settings = _store.Load();
            _track = new EngineerTrackContextProvider(context as IModuleContentTelemetryReader);
            _context.Logger.Information("Engineer geïnitialiseerd.");
        }

        public void Start()
        {
            // Start only sets the flag. Learned lap, advisor and lock state carry over from
            // earlier runs.
            _running = true;
            _context.Logger.Information("Engineer gestart.");
        }

        public void Stop()
        {
            _running = false;
            _context.Logger.Information("Engineer gestopt.");
        }

        public ModuleHealth GetHealth()
        {
            return _running ? ModuleHealth.Healthy("Engineer rekent mee.") : ModuleHealth.Stopped("Engineer staat uit.");
        }

        public IList<string> PropertyNames
        {
            get
            {
                var names = new List<string>(Names.Length);
                foreach (string name in Names) names.Add(Prefix + name);
                return names;
            }
        }

        public object GetPropertyValue(string propertyName)
        {
            // Returns null for a null or unknown name, and for every name before the first
            // completed tick.
            lock (_sync)
            {
                object value;
                return propertyName != null && _values.TryGetValue(propertyName, out value) ? value : null;
            }
        }

        public bool TryReadEngineerStrategy(out ModuleEngineerStrategySnapshot snapshot)
        {
            // The snapshot is null until the first tick has finished, so the method returns false
            // until then.
            lock (_sync) snapshot = _strategySnapshot;
            return snapshot != null;
        }

        public bool TryReadEngineerVoice(out ModuleEngineerVoiceSnapshot snapshot)
        {
            lock (_sync) snapshot = _voiceSnapshot;
            return snapshot != null;
        }

        public IList<ModuleAction> GetActions() { return new List<ModuleAction>(); }
        public ModuleActionResult ExecuteAction(string actionId) { return ModuleActionResult.Failed("Onbekende Engineer-actie."); }

        public IList<ModuleSetting> GetSettings()
        {
            return new List<ModuleSetting>
            {
                new ModuleSetting
                {
                    SettingId = ReserveSetting,
                    Title = "Finishreserve",
                    Description = "Reserve bovenop de finishbrandstof, als deel van de tank (minimaal een ronde verbruik).",
                    Minimum = 0, Maximum = 20, Step = 1, Value = _settings.ReservePercent, Suffix = "%"
                }
            };
        }

        public ModuleActionResult SetSetting(string settingId, double value)
        {
            if (!string.Equals(settingId, ReserveSetting, StringComparison.Ordinal))
                return ModuleActionResult.Failed("Onbekende instelling.");
            // NaN and anything outside 0 to 20 are refused. Accepted values are rounded to a whole
            // percent, so 7.6 is stored as 8.
            if (double.IsNaN(value) || value < 0 || value > 20)
                return ModuleActionResult.Failed("De finishreserve ligt tussen 0 en 20%.");
            _settings.ReservePercent = Math.Round(value);
            _store.Save(_settings);
            return ModuleActionResult.Succeeded("Finishreserve opgeslagen.");
        }

        public IList<ModuleChoiceSetting> GetChoiceSettings()
        {
            return new List<ModuleChoiceSetting>
            {
                new ModuleChoiceSetting
                {
                    SettingId = AutomaticSetting,
                    Title = "Automatische Fuel Lock",
                    Description = "Schrijft bij een pitverzoek het Fuel Target in het LMU-pitmenu.",
                    Value = _settings.AutomaticFuelLock ? "on" : "off",
                    Options = new List<ModuleChoiceOption>
                    {
                        new ModuleChoiceOption { Value = "on", DisplayName = "Aan" },
                        new ModuleChoiceOption { Value = "off", DisplayName = "Uit" }
                    }
                }
            };
        }

        public ModuleActionResult SetChoiceSetting(string settingId, string value)
        {
            // Rejects any other setting id, and any value other than "on" or "off".
            if (!string.Equals(settingId, AutomaticSetting, StringComparison.Ordinal) || (value != "on" && value != "off"))
                return ModuleActionResult.Failed("Onbekende keuze.");
            _settings.AutomaticFuelLock = value == "on";
            _store.Save(_settings);
            return ModuleActionResult.Succeeded(_settings.AutomaticFuelLock ? "Automatische Fuel Lock staat aan." : "Automatische Fuel Lock staat uit.");
        }

        /// <summary>
        /// One tick: pit window, then Fuel Target from its race laps, the tyre, pressure and brake
        /// advisors, the strategy decision over all of them, the Fuel Lock, and the publication.
        /// </summary>
        public void DataUpdate()
        {
            // Nothing runs before Initialize or while stopped, so values and snapshots keep their
            // last state.
            if (!_running || _context == null) return;
            DateTime now = DateTime.UtcNow;
            // Each reader is optional, and the "as" cast gives null when the context lacks the
            // interface. Missing readings stay NaN, -1, 0 or null.
            var telemetry = _context as IModuleTelemetryReader;
            var session = _context as IModuleSessionTelemetryReader;
            var laps = _context as IModuleLapTimeTelemetryReader;
            var strategyTelemetry = _context as IModuleStrategyTelemetryReader;
            var energyReader = _context as IModuleEnergyTelemetryReader;
            var vehicle = _context as IModuleVehicleIdentityReader;

            string sessionType = null; double timeLeft = double.NaN, lastLap = double.NaN, bestLap = double.NaN;
            double speed = double.NaN, fuel = double.NaN, fuelPerLap = double.NaN, tank = double.NaN, energy = double.NaN;
            int currentLap = -1, totalLaps = 0; string vehicleKey = null;
            double value; int number;
            if (session != null) { session.TryReadSessionType(out sessionType); if (session.TryReadSessionTimeLeftSeconds(out value)) timeLeft = value; }
            if (laps != null) { if (laps.TryReadLastLapSeconds(out value)) lastLap = value; if (laps.TryReadBestLapSeconds(out value)) bestLap = value; }
            if (telemetry != null)
            {
                if (telemetry.TryReadSpeedKmh(out value)) speed = value;
                if (telemetry.TryReadFuelLitres(out value)) fuel = value;
                if (telemetry.TryReadFuelPerLap(out value)) fuelPerLap = value;
                if (telemetry.TryReadCurrentLap(out number)) currentLap = number;
            }
            if (strategyTelemetry != null) { if (strategyTelemetry.TryReadMaxFuelLitres(out value)) tank = value; if (strategyTelemetry.TryReadTotalLaps(out number)) totalLaps = number; }
            // energy is reset to NaN whenever the read fails, so a value written by a failed read
            // never reaches the advisors.
            bool hasEnergy = energyReader != null && energyReader.TryReadVirtualEnergyPercent(out energy);
            if (!hasEnergy) energy = double.NaN;
            if (vehicle != null) vehicle.TryReadVehicleKey(out vehicleKey);

            ModuleLapQualityTelemetrySnapshot quality = null;
            var qualityReader = _context as IModuleLapQualityTelemetryReader;
            // quality is null when there is no reader or the read fails. ObserveLap and
            // VoiceSnapshot then treat the lap as valid and the damage as unknown.
            if (qualityReader == null || !qualityReader.TryReadLapQuality(out quality)) quality = null;
            // ObserveLap runs before the pit window, so a lap completed on this tick already
            // updates _energyPerLap and the reference lap time.
            ObserveLap(currentLap, energy, lastLap, quality);
            ObserveTrack();

            PitWindowAdvisorResult window = _pitWindow.Evaluate(new PitWindowAdvisorInput
            {
                SessionType = sessionType,
                SessionTimeLeftSeconds = timeLeft,
                CurrentLap = Math.Max(0, currentLap),
                TotalLaps = totalLaps,
                LastLapSeconds = double.IsNaN(_referenceLapSeconds) ? lastLap : _referenceLapSeconds,
                BestLapSeconds = bestLap,
                FuelLitres = fuel,
                FuelPerLap = fuelPerLap,
                UsableTankCapacityLitres = tank,
                VirtualEnergyPercent = energy,
                VirtualEnergyPerLapPercent = _energyPerLap
            });
            // The Fuel Target depends on the pit window's estimate of race laps remaining, so this
            // order is needed.
            FuelTargetResult target = _fuelTarget.Evaluate(new FuelTargetInput
            {
                SessionType = sessionType,
                EstimatedRaceLapsRemaining = window.EstimatedRaceLapsRemaining,
                FuelLitres = fuel,
                FuelPerLap = fuelPerLap,
                TankCapacityLitres = tank,
                ReservePercent = _settings.ReservePercent,
                HasVirtualEnergy = hasEnergy,
                VirtualEnergyPerLapPercent = _energyPerLap
            });

            TyreAdvisorResult tyre = null;
            TyrePressureAdvisorResult pressure = null;
            ModuleTyreTelemetrySnapshot tyres;
            var tyreReader = _context as IModuleTyreTelemetryReader;
            if (tyreReader != null && tyreReader.TryReadTyreTelemetry(out tyres))
            {
                // The vehicle key from the tyre snapshot takes precedence. The identity reader's
                // key is used only when that one is blank.
                string key = string.IsNullOrWhiteSpace(tyres.VehicleKey) ? vehicleKey : tyres.VehicleKey;
                tyre = _tyres.Observe(TyreSample(tyres, key, speed));
                pressure = _pressures.Observe(PressureSample(tyres, key, speed));
            }
            BrakeAdvisorResult brake = null;
            ModuleBrakeTelemetrySnapshot brakes;
            var brakeReader = _context as IModuleBrakeTelemetryReader;
            // The brake advisor always gets the identity reader's key. Its Observe returns NoData
            // when that key is null, shorter than 3 characters, or contains a slash or control
            // character.
            if (brakeReader != null && brakeReader.TryReadBrakeTelemetry(out brakes))
                brake = _brakes.Observe(vehicleKey, brakes);

            // A missing advisor result is passed as NoData, so the strategy decision always gets a
            // complete input.
            StrategyDecisionResult decision = _strategy.Evaluate(new StrategyDecisionInput
            {
                PitWindowState = window.State,
                LapsUntilWindow = window.LapsUntilWindow,
                PitWindowLimitingResource = window.LimitingResource,
                TyreState = tyre == null ? TyreAdvisorState.NoData : tyre.State,
                PressureState = pressure == null ? TyrePressureAdvisorState.NoData : pressure.State,
                BrakeState = brake == null ? BrakeAdvisorState.NoData : brake.State
            });

            ModulePitMenuSnapshot menu = null;
            var pitMenu = _context as IModulePitMenuBridge;
            // Without a bridge or a menu read, menu is null, and FuelLock treats that as no pit
            // request.
            if (pitMenu == null || !pitMenu.TryReadPitMenu(out menu)) menu = null;
            // FuelLock runs outside the lock. Only its state and trigger are published below.
            string trigger = FuelLock(now, target, fuel, menu, pitMenu);
            // The frozen lock target is shown while one exists. Otherwise a fresh target is built
            // from this tick, which is null until the Fuel Target is calculated.
            ModulePitFuelTarget shown = _lockTarget ?? FuelTarget(target, fuel);

            string tyreState, attention;
            TyreHeadline(tyre, pressure, out tyreState, out attention);
            string[] wheels = tyre == null ? new[] { "--", "--", "--", "--" } : tyre.WheelStatus;
            lock (_sync)
            {
                Set("PitWindowStatus", window.StatusCode);
                Set("PitWindowState", window.State.ToString());
                Set("StrategyStatus", decision.StatusCode);
                Set("StrategyDetail", decision.Detail);
                Set("PitWindowLimitingResource", window.LimitingResource);
                Set("PitWindowStintLaps", window.StintLapsRemaining);
                Set("PitWindowReferenceLapSeconds", window.ReferenceLapSeconds);
                Set("FuelLockState", _lockState);
                Set("FuelLockTrigger", trigger);
                Set("FuelLockTargetPercent", shown == null ? double.NaN : shown.TargetFuelPercent);
                Set("FuelLockTargetLitres", shown == null ? double.NaN : shown.TargetFuelLitres);
                // The litres to add never go below zero: a 62 L target with 70 L aboard gives 0,
                // with 40 L aboard gives 22.
                Set("FuelLockAddLitres", shown == null || double.IsNaN(fuel) ? double.NaN : Math.Max(0, shown.TargetFuelLitres - fuel));
                Set("FuelLockVirtualEnergyPercent", shown == null || !shown.HasVirtualEnergyTarget ? double.NaN : shown.TargetVirtualEnergyPercent);
                Set("FuelLockReservePercent", _settings.ReservePercent);
                Set("FuelLockVerified", _verified);
                Set("FuelLockStatus", Text(LockStatus(target)));
                // Without data the brake and tyre states stay empty, which the voice code reads as
                // nothing to report.
                Set("BrakeState", brake == null || brake.State == BrakeAdvisorState.NoData ? string.Empty : brake.State.ToString());
                Set("TyreState", tyreState);
                Set("TyreAttentionWheel", attention);
                Set("TyreFrontLeftStatus", wheels[0]);
                Set("TyreFrontRightStatus", wheels[1]);
                Set("TyreRearLeftStatus", wheels[2]);
                Set("TyreRearRightStatus", wheels[3]);
                // The strategy snapshot is built before VoiceSnapshot because the voice snapshot
                // embeds it.
                _strategySnapshot = new ModuleEngineerStrategySnapshot
                {
                    CalculatedUtc = now,
                    SessionType = sessionType ?? string.Empty,
                    CurrentLap = currentLap,
                    State = window.State.ToString(),
                    FuelLockState = _lockState,
                    FuelLapsRemaining = window.FuelLapsRemaining,
                    EnergyLapsRemaining = window.VirtualEnergyLapsRemaining,
                    RaceLapsRemaining = window.EstimatedRaceLapsRemaining
                };
                // VoiceSnapshot reads back the values just set, so it must run after every Set and
                // inside the same lock.
                _voiceSnapshot = VoiceSnapshot(now, currentLap, totalLaps, sessionType, timeLeft, speed, lastLap, bestLap,
                    fuel, fuelPerLap, menu, quality);
            }
            // The status file is written after the lock is released, so a slow disk never blocks
            // property readers.
            WritePitReady(now, trigger, menu);
        }

        /// <summary>
        /// LEARNING until the Fuel Target is calculated, CALCULATED without a pit request, ARMED
        /// with one, WRITING while the game's pit menu is written, LOCKED once the write is
        /// accepted and APPLIED when the menu read back holds the target. A menu changed by hand
        /// after APPLIED is left to the driver (MANUAL) until the request clears.
        /// </summary>
        private string FuelLock(DateTime now, FuelTargetResult target, double fuel, ModulePitMenuSnapshot menu, IModulePitMenuBridge pitMenu)
        {
            if (_write != null)
            {
                // While a write is still running, the state stays WRITING whatever the menu or the
                // settings say.
                if (!_write.IsCompleted) { _lockState = "WRITING"; return PitRequestTrigger; }
                // A faulted task is turned into a failure result here, because reading Result on a
                // faulted task would throw.
                ModuleActionResult result = _write.IsFaulted ? ModuleActionResult.Failed("LMU-pitmenu kon niet worden bijgewerkt.") : _write.Result;
                _write = null;
                _writeMessage = result == null ? string.Empty : result.Message ?? string.Empty;
                // Success moves the lock to LOCKED. A failure falls back to ARMED, so the retry
                // below can run once two seconds have passed.
                _lockState = result != null && result.Success ? "LOCKED" : "ARMED";
                // The lock is confirmed from the next regular menu read, not from this one.
                if (_lockState == "LOCKED" && _settings.AutomaticFuelLock) return PitRequestTrigger;
            }
            // With the automatic lock off, everything is cleared and the state is OFF on every
            // tick, even right after a write has finished.
            if (!_settings.AutomaticFuelLock)
            {
                ClearLock();
                _lockState = "OFF";
                return string.Empty;
            }
            bool requested = menu != null && menu.PitRequested;
            if (!requested)
            {
                // In the pit lane the frozen target stays, so the stop is not disturbed; back on
                // track without a request the lock starts over.
                if (menu == null || !menu.InPitLane || _lockTarget == null)
                {
                    ClearLock();
                    // With no request, the state only shows whether the Fuel Target is calculated
                    // yet.
                    _lockState = target.State == FuelTargetState.Calculated ? "CALCULATED" : "LEARNING";
                }
                return string.Empty;
            }
            if (_lockTarget == null)
            {
                // A request that arrives before the target is calculated still reports the
                // trigger, but freezes nothing.
                if (target.State != FuelTargetState.Calculated) { _lockState = "LEARNING"; return PitRequestTrigger; }
                // The target is frozen at the moment of the request, with the fuel on board then.
                _lockTarget = FuelTarget(target, fuel);
                _lockState = "ARMED";
            }
            bool holds = Holds(menu, _lockTarget);
            // A manual change is only detected once the menu had been confirmed (APPLIED). Before
            // that, a menu that does not hold the target just gets rewritten.
            if (_lockState == "APPLIED" && !holds) _manual = true;
            // MANUAL persists until ClearLock runs: when the request clears outside the pit lane,
            // or when the automatic lock is turned off.
            if (_manual) { _verified = false; _lockState = "MANUAL"; return PitRequestTrigger; }
            // A match counts only after a successful write (LOCKED) or a confirmation (APPLIED). A
            // menu that already matches while ARMED is still written once.
            if (holds && (_lockState == "LOCKED" || _lockState == "APPLIED"))
            {
                _verified = true;
                _lockState = "APPLIED";
                return PitRequestTrigger;
            }
            _verified = false;
            // A write that was not confirmed is retried, at most once every two seconds.
            if (pitMenu != null && (now - _lastWriteUtc).TotalSeconds >= 2)
            {
                _lastWriteUtc = now;
                // The frozen target is copied into a local, so the background write keeps that
                // object even if _lockTarget is cleared meanwhile.
                ModulePitFuelTarget write = _lockTarget;
                // The write runs on the thread pool. A later tick picks up its result at the top
                // of this method.
                _write = Task.Run(() => pitMenu.ApplyPitFuelTarget(write));
                _lockState = "WRITING";
            }
            return PitRequestTrigger;
        }

        private void ClearLock()
        {
            // Resets the frozen target and its flags, but not _lockState or a running write. The
            // callers set the state themselves.
            _lockTarget = null;
            _verified = false;
            _manual = false;
            _writeMessage = string.Empty;
        }

        /// <summary>
        /// The fuel ratio is the fuel share of the tank per share of Virtual Energy, rounded up to
        /// 0.01 so the car never leaves with less fuel than the target; e.g. 69% fuel on 60% NRG
        /// gives 1.15.
        /// </summary>
        private static ModulePitFuelTarget FuelTarget(FuelTargetResult target, double fuel)
        {
            if (target == null || target.State != FuelTargetState.Calculated) return null;
            // A ratio is produced only with a positive Virtual Energy target. Otherwise the ratio
            // is NaN and no exact fuel setting is asked for.
            bool energy = target.HasVirtualEnergyTarget && target.TargetVirtualEnergyPercent > 0;
            // The 1e-7 keeps floating-point noise from rounding an exact value up a step. 70% fuel
            // on 60% NRG is 116.67, which rounds up to 117 and gives 1.17.
            double ratio = energy ? Math.Ceiling(target.TargetFuelPercent / target.TargetVirtualEnergyPercent * 100.0 - 1e-7) / 100.0 : double.NaN;
            return new ModulePitFuelTarget
            {
                CurrentFuelLitres = fuel,
                TargetFuelLitres = target.TargetFuelLitres,
                TargetFuelPercent = target.TargetFuelPercent,
                HasVirtualEnergyTarget = energy,
                TargetVirtualEnergyPercent = energy ? target.TargetVirtualEnergyPercent : double.NaN,
                HasExactFuelSettingTarget = energy,
                ExactFuelSettingTarget = ratio
            };
        }

        /// <summary>The same tolerances PitReadyStatus accepts: 1.01 NRG points and 0.001 ratio.</summary>
        private static bool Holds(ModulePitMenuSnapshot menu, ModulePitFuelTarget target)
        {
            // A target or menu without Virtual Energy never counts as held. A target of 60 holds
            // with 61 selected (difference 1) but not with 62.
            if (menu == null || target == null || !target.HasVirtualEnergyTarget || !menu.HasVirtualEnergy) return false;
            return Math.Abs(menu.SelectedVirtualEnergyPercent - target.TargetVirtualEnergyPercent) <= 1.01 &&
                (!target.HasExactFuelSettingTarget || Math.Abs(menu.SelectedFuelSetting - target.ExactFuelSettingTarget) <= 0.001);
        }

        private string LockStatus(FuelTargetResult target)
        {
            switch (_lockState)
            {
                case "OFF": return "FUEL LOCK UIT";
                case "ARMED": return _writeMessage.Length > 0 ? _writeMessage : "PITVERZOEK - DOEL KLAAR";
                case "WRITING": return "PITMENU WORDT GESCHREVEN";
                case "LOCKED": return "PITMENU GESCHREVEN";
                case "APPLIED": return "PITMENU BEVESTIGD";
                case "MANUAL": return "HANDMATIG AANGEPAST";
                // LEARNING and CALCULATED show the Fuel Target's own status code.
                default: return target.StatusCode;
            }
        }

        /// <summary>
        /// Writes ticks|STATUS|targetVE|selectedVE|targetRatio|selectedRatio (invariant culture) at
        /// most four times a second, in the module's data folder, where the Stream Deck program
        /// reads it.
        /// </summary>
        private void WritePitReady(DateTime now, string trigger, ModulePitMenuSnapshot menu)
        {
            // Ticks that come less than 250 ms after the last write are skipped.
            if ((now - _lastPitReadyUtc).TotalMilliseconds < 250) return;
            _lastPitReadyUtc = now;
            ModulePitFuelTarget target = _lockTarget;
            bool exact = target != null && target.HasExactFuelSettingTarget;
            double energy = target == null ? double.NaN : target.TargetVirtualEnergyPercent;
            double ratio = target == null ? double.NaN : target.ExactFuelSettingTarget;
            string status = PitReadyStatus.Evaluate(now, _settings.AutomaticFuelLock, trigger, _manual, _verified,
                exact, energy, ratio, menu);
            // NaN and infinite values become empty fields, so a line without a lock target looks
            // like "ticks|STATUS||||".
            string line = now.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + status + "|" + Number(energy) + "|" +
                Number(menu == null ? double.NaN : menu.SelectedVirtualEnergyPercent) + "|" + Number(ratio) + "|" +
                Number(menu == null ? double.NaN : menu.SelectedFuelSetting);
            try
            {
                string path = Path.Combine(_context.DataDirectory, "PitReady.status");
                // The line goes to a .tmp file first. The old file is deleted before the rename
                // because File.Move fails when the target already exists.
                File.WriteAllText(path + ".tmp", line);
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
            }
            catch (Exception ex) { _context.Logger.Warning("PitReady.status niet geschreven: " + ex.Message); }
        }

        private void ObserveLap(int currentLap, double energy, double lastLap, ModuleLapQualityTelemetrySnapshot quality)
        {
            // An unknown lap number changes nothing.
            if (currentLap < 0) return;
            if (currentLap != _lapNumber)
            {
                // Only a direct step to the next lap counts. With 80% energy at the start of lap 5
                // and 76.5% at lap 6, 3.5% is stored. A rise, a NaN, or a use above 50% is
                // rejected.
                if (_lapNumber >= 0 && currentLap == _lapNumber + 1 && !_lapDoesNotCount)
                {
                    double used = _lapStartEnergy - energy;
                    if (!double.IsNaN(used) && used > 0 && used <= 50) _energyPerLap = used;
                    if (!double.IsNaN(lastLap)) _referenceLapSeconds = lastLap;
                }
                // The first lap seen never counts, because it may have been joined part-way.
                _lapDoesNotCount = _lapNumber < 0;
                _lapNumber = currentLap;
                // The energy read on this tick becomes the start value of the new lap.
                _lapStartEnergy = energy;
            }
            // A pit-lane visit or an invalid flag on the current lap marks it not counting until
            // the lap number changes again.
            if (quality != null && quality.CurrentLap == currentLap && (quality.InPitLane || !quality.CurrentLapIsValid))
                _lapDoesNotCount = true;
        }

        private void ObserveTrack()
        {
            EngineerTrackContext track = _track == null ? null : _track.Read();
            string key = track == null ? null : track.TrackIdentifier + "|" + track.ProfileSource;
            // Logs only when the identifier and profile source change. A null read keeps the last
            // logged key.
            if (track == null || string.Equals(key, _trackLogged, StringComparison.Ordinal)) return;
            _trackLogged = key;
            _context.Logger.Information("Circuitcontext: " + track.DisplayName + " (" + track.ProfileSource + "). " + track.Notes);
        }

        /// <summary>
        /// The headline follows StrategyDecisionEngine's order: a detached or flat wheel from either
        /// advisor, a possible leak, critical wear, a pressure imbalance, then the tyre state.
        /// </summary>
        private static void TyreHeadline(TyreAdvisorResult tyre, TyrePressureAdvisorResult pressure, out string state, out string wheel)
        {
            TyreAdvisorState tyreState = tyre == null ? TyreAdvisorState.NoData : tyre.State;
            TyrePressureAdvisorState pressureState = pressure == null ? TyrePressureAdvisorState.NoData : pressure.State;
            // Pressure states win by rank. With pressure Flat and tyre CriticalWear, Flat is
            // shown. With pressure Imbalance and tyre CriticalWear, the tyre state is shown.
            bool pressureFirst = pressureState == TyrePressureAdvisorState.Detached ||
                (pressureState == TyrePressureAdvisorState.Flat && tyreState != TyreAdvisorState.Detached) ||
                (pressureState == TyrePressureAdvisorState.PossibleLeak && tyreState != TyreAdvisorState.Detached && tyreState != TyreAdvisorState.Flat) ||
                (pressureState == TyrePressureAdvisorState.Imbalance && tyreState != TyreAdvisorState.Detached &&
                 tyreState != TyreAdvisorState.Flat && tyreState != TyreAdvisorState.CriticalWear);
            // When the tyre state is NoData and pressure does not win, the state is an empty
            // string.
            state = pressureFirst ? pressureState.ToString() : tyreState == TyreAdvisorState.NoData ? string.Empty : tyreState.ToString();
            // pressure cannot be null here when pressureFirst is true, because its NoData state
            // never matches any of the conditions above.
            wheel = pressureFirst ? pressure.AttentionWheel : tyre == null ? "--" : tyre.AttentionWheel;
        }

        private static TyreTelemetrySample TyreSample(ModuleTyreTelemetrySnapshot value, string key, double speed)
        {
            double[] wear = { Wear(value.WearFrontLeftRaw), Wear(value.WearFrontRightRaw), Wear(value.WearRearLeftRaw), Wear(value.WearRearRightRaw) };
            // Wear is only reported when the snapshot has wear data and all four wheels convert to
            // a known value.
            bool hasWear = value.HasWear && !double.IsNaN(wear[0]) && !double.IsNaN(wear[1]) && !double.IsNaN(wear[2]) && !double.IsNaN(wear[3]);
            return new TyreTelemetrySample
            {
                TimestampUtc = value.TimestampUtc,
                VehicleKey = key,
                SpeedKmh = double.IsNaN(speed) ? 0 : speed,
                HasTemperatures = value.HasTemperatures,
                TemperaturesC = new[] { value.TemperatureFrontLeftC, value.TemperatureFrontRightC, value.TemperatureRearLeftC, value.TemperatureRearRightC },
                HasWear = hasWear,
                WearRemainingPercent = wear,
                HasFlatSignals = value.HasFlatSignals,
                Flat = new[] { value.FlatFrontLeft, value.FlatFrontRight, value.FlatRearLeft, value.FlatRearRight },
                HasDetachedSignals = value.HasDetachedSignals,
                Detached = new[] { value.DetachedFrontLeft, value.DetachedFrontRight, value.DetachedRearLeft, value.DetachedRearRight }
            };
        }

        private static TyrePressureTelemetrySample PressureSample(ModuleTyreTelemetrySnapshot value, string key, double speed)
        {
            return new TyrePressureTelemetrySample
            {
                TimestampUtc = value.TimestampUtc,
                VehicleKey = key,
                SpeedKmh = double.IsNaN(speed) ? 0 : speed,
                PressureUnit = value.HasPressures ? value.PressureUnit : null,
                Pressures = value.HasPressures ? new[] { value.PressureFrontLeft, value.PressureFrontRight, value.PressureRearLeft, value.PressureRearRight } : null,
                HasTemperatures = value.HasTemperatures,
                TemperaturesC = new[] { value.TemperatureFrontLeftC, value.TemperatureFrontRightC, value.TemperatureRearLeftC, value.TemperatureRearRightC },
                HasFlatSignals = value.HasFlatSignals,
                Flat = new[] { value.FlatFrontLeft, value.FlatFrontRight, value.FlatRearLeft, value.FlatRearRight },
                HasDetachedSignals = value.HasDetachedSignals,
                Detached = new[] { value.DetachedFrontLeft, value.DetachedFrontRight, value.DetachedRearLeft, value.DetachedRearRight }
            };
        }

        /// <summary>Raw wear as a remaining fraction (0-1.5) becomes a percentage; negative is unknown.</summary>
        private static double Wear(double raw)
        {
            // NaN and negative raw values become NaN, meaning unknown.
            if (double.IsNaN(raw) || raw < 0) return double.NaN;
            // Values up to 1.5 are fractions: 0.62 becomes 62 and 1.2 becomes 100 after the cap.
            // Larger values are taken as percentages already, so 87 stays 87 and 130 becomes 100.
            return Math.Min(100.0, raw <= 1.5 ? raw * 100.0 : raw);
        }

        private ModuleEngineerVoiceSnapshot VoiceSnapshot(DateTime now, int currentLap, int totalLaps, string sessionType,
            double timeLeft, double speed, double lastLap, double bestLap, double fuel, double fuelPerLap,
            ModulePitMenuSnapshot menu, ModuleLapQualityTelemetrySnapshot quality)
        {
            // Gaps, sectors and track-limit steps are NaN here and the current sector is -1, since
            // this module reads none of them.
            return new ModuleEngineerVoiceSnapshot
            {
                Strategy = _strategySnapshot,
                TimestampUtc = now,
                SourceTimestampUtc = now,
                CurrentLap = currentLap,
                TotalLaps = totalLaps,
                SessionType = Text(sessionType),
                SessionTimeLeftSeconds = timeLeft,
                SpeedKmh = speed,
                LastLapSeconds = lastLap,
                BestLapSeconds = bestLap,
                FuelLitres = fuel,
                FuelPerLap = fuelPerLap,
                GapAheadSeconds = double.NaN,
                GapBehindSeconds = double.NaN,
                SlowerClassAheadGapSeconds = double.NaN,
                FasterClassBehindGapSeconds = double.NaN,
                SlowCarAheadGapSeconds = double.NaN,
                ClosestCarBehindGapSeconds = double.NaN,
                CarDamageMaximum = quality == null ? double.NaN : quality.DamagePercent,
                CurrentSector = -1,
                Sector1LastSeconds = double.NaN, Sector2LastSeconds = double.NaN, Sector3LastSeconds = double.NaN,
                Sector1BestSeconds = double.NaN, Sector2BestSeconds = double.NaN, Sector3BestSeconds = double.NaN,
                TrackLimitsSteps = double.NaN,
                PenaltyType = Text(menu == null ? null : menu.ActivePenaltyType),
                InPitLane = menu != null && menu.InPitLane,
                CurrentLapIsValid = quality == null || quality.CurrentLapIsValid,
                PitWindowStatus = _values[Prefix + "PitWindowStatus"] as string,
                PitWindowState = _values[Prefix + "PitWindowState"] as string,
                StrategyStatus = _values[Prefix + "StrategyStatus"] as string,
                StrategyDetail = _values[Prefix + "StrategyDetail"] as string,
                PitWindowLimitingResource = _values[Prefix + "PitWindowLimitingResource"] as string,
                PitWindowStintLaps = (double)_values[Prefix + "PitWindowStintLaps"],
                PitWindowReferenceLapSeconds = (double)_values[Prefix + "PitWindowReferenceLapSeconds"],
                FuelLockState = _lockState,
                FuelLockTrigger = _values[Prefix + "FuelLockTrigger"] as string,
                FuelLockTargetPercent = (double)_values[Prefix + "FuelLockTargetPercent"],
                FuelLockTargetLitres = (double)_values[Prefix + "FuelLockTargetLitres"],
                FuelLockAddLitres = (double)_values[Prefix + "FuelLockAddLitres"],
                FuelLockVirtualEnergyPercent = (double)_values[Prefix + "FuelLockVirtualEnergyPercent"],
                FuelLockReservePercent = _settings.ReservePercent,
                FuelLockVerified = _verified,
                FuelLockVerifiedAvailable = true,
                FuelLockStatus = _values[Prefix + "FuelLockStatus"] as string,
                BrakeState = _values[Prefix + "BrakeState"] as string,
                TyreState = _values[Prefix + "TyreState"] as string,
                TyreAttentionWheel = _values[Prefix + "TyreAttentionWheel"] as string,
                TyreFrontLeftStatus = _values[Prefix + "TyreFrontLeftStatus"] as string,
                TyreFrontRightStatus = _values[Prefix + "TyreFrontRightStatus"] as string,
                TyreRearLeftStatus = _values[Prefix + "TyreRearLeftStatus"] as string,
                TyreRearRightStatus = _values[Prefix + "TyreRearRightStatus"] as string
            };
        }

        private void Set(string name, object value)
        {
            // StrategyDetail is free text the context does not limit; the codes are kept to 48.
            _values[Prefix + name] = value is string && name != "StrategyDetail" ? Text((string)value) : value;
        }

        /// <summary>Text is kept on one line and to 48 characters, the limit ModuleContext accepts.</summary>
        private static string Text(string value)
        {
            // Line breaks become spaces, then the text is cut to its first 48 characters, so a
            // 60-character code loses its last 12.
            string text = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
            return text.Length > 48 ? text.Substring(0, 48) : text;
        }

        private static string Number(double value)
        {
            // Up to three decimals with a dot: 1.15 stays "1.15", 60.0 becomes "60", and NaN or
            // infinity become an empty string.
            return double.IsNaN(value) || double.IsInfinity(value) ? string.Empty : value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
