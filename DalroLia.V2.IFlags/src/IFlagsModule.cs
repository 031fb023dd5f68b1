/*
 * Bridges SimHub telemetry to published iFlags properties. It also holds a brightness and
 * animation-speed setting, a saved Studio design profile, a manual lamp test and a time-limited
 * Studio preview. Initialize must run before Start: it builds the settings store, the Studio store
 * and the setup probe, and loads saved values from the context's configuration directory.
 * UpdateIFlags turns each snapshot into a left and a right mode. GetPropertyValue then reports
 * those modes, with an active manual test taking their place, together with Studio and settings
 * values. All mutable state is guarded by one lock, and members suffixed Unsafe assume the caller
 * already holds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.IFlags
{
    public sealed class IFlagsModule : IDalroLiaModule, IDalroLiaActivationPreference, IDalroLiaPropertySource, IDalroLiaIFlagsInputSink, IDalroLiaIFlagsStudioModule, IDalroLiaIFlagsSetupModule, IDalroLiaActionModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule
    {
        /// <summary>
        /// Order stepped through by the "test-next" action. The last entry, "OFF", marks the idle
        /// position, so the index starts and resets there and the next step wraps to index 0.
        /// </summary>
        private static readonly string[] ManualTestSequence = {
            "LEFTCHECK", "RIGHTCHECK", "RED", "YELLOW", "BLUE", "GREEN",
            "PIT", "SPOTTERLEFT", "SPOTTERRIGHT", "OFF"
        };

        /// <summary>
        /// Names advertised through PropertyNames. GetPropertyValue answers each name either from
        /// the saved Studio profile or from its own switch; names neither handles yield null.
        /// </summary>
        private static readonly string[] Properties = {
            "DalroLia.iFlags.GameRunning",
            "DalroLia.iFlags.EngineStarted",
            "DalroLia.iFlags.LeftMode",
            "DalroLia.iFlags.RightMode",
            "DalroLia.iFlags.TestMode",
            "DalroLia.iFlags.ManualTestMode",
            "DalroLia.iFlags.StudioPreviewActive",
            "DalroLia.iFlags.StudioLayoutMode",
            "DalroLia.iFlags.StudioEffectId",
            "DalroLia.iFlags.StudioColor",
            "DalroLia.iFlags.StudioLeftPattern",
            "DalroLia.iFlags.StudioRightPattern",
            "DalroLia.iFlags.LayoutMode",
            "DalroLia.iFlags.IdleColor",
            "DalroLia.iFlags.IdleLeftPattern",
            "DalroLia.iFlags.IdleRightPattern",
            "DalroLia.iFlags.RedColor",
            "DalroLia.iFlags.RedLeftPattern",
            "DalroLia.iFlags.RedRightPattern",
            "DalroLia.iFlags.YellowColor",
            "DalroLia.iFlags.YellowLeftPattern",
            "DalroLia.iFlags.YellowRightPattern",
            "DalroLia.iFlags.BlueColor",
            "DalroLia.iFlags.BlueLeftPattern",
            "DalroLia.iFlags.BlueRightPattern",
            "DalroLia.iFlags.GreenColor",
            "DalroLia.iFlags.GreenLeftPattern",
            "DalroLia.iFlags.GreenRightPattern",
            "DalroLia.iFlags.PitColor",
            "DalroLia.iFlags.PitLeftPattern",
            "DalroLia.iFlags.PitRightPattern",
            "DalroLia.iFlags.SpotterColor",
            "DalroLia.iFlags.SpotterLeftPattern",
            "DalroLia.iFlags.SpotterRightPattern",
            "DalroLia.iFlags.Brightness",
            "DalroLia.iFlags.AnimationSpeed"
        };
        /// <summary>
        /// Guards every mutable field below. Monitor locks are re-entrant, so SetChoiceSetting can
        /// call SaveStudioProfile while already holding it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Clock used for every preview start and expiry check, so a supplied function fully
        /// controls preview timing.
        /// </summary>
        private readonly Func<DateTime> _utcNow;

        private IModuleContext _context;
        private bool _running;
        /// <summary>
        /// Stays false until the first snapshot arrives after Start. Until then, GetHealth reports
        /// Unknown instead of checking the setup.
        /// </summary>
        private bool _hasTelemetry;
        private bool _gameRunning;
        private bool _engineStarted;
        private string _leftMode = "OFF";
        private string _rightMode = "OFF";
        private string _manualTestMode = "OFF";
        /// <summary>
        /// Starts on the "OFF" slot (index 9 of 10), so the first "test-next" computes (9 + 1) % 10
        /// = 0 and shows "LEFTCHECK".
        /// </summary>
        private int _manualTestIndex = ManualTestSequence.Length - 1;
        private IFlagsSettingsStore _settingsStore;
        private IFlagsStudioStore _studioStore;
        private IFlagsStudioProfile _studioProfile;
        private IFlagsSimHubSetupProbe _setupProbe;
        /// <summary>
        /// Non-null only while a preview was started and has not been cleared. Expiry is detected
        /// lazily by StudioPreviewActiveUnsafe, which clears it.
        /// </summary>
        private IFlagsStudioEffect _studioPreviewEffect;
        private DateTime _studioPreviewUntilUtc = DateTime.MinValue;
        private string _studioPreviewLayout = "dual";
        /// <summary>
        /// In-memory defaults, replaced in Initialize by the clamped values from the settings
        /// store.
        /// </summary>
        private int _brightness = 80;
        private int _animationSpeed = 6;

        /// <summary>
        /// Uses the real UTC clock.
        /// </summary>
        public IFlagsModule() : this(() => DateTime.UtcNow)
        {
        }

        /// <summary>
        /// Rejects a null clock up front, because every preview check calls it without testing for
        /// null.
        /// </summary>
        public IFlagsModule(Func<DateTime> utcNow)
        {
            if (utcNow == null)
            {
                throw new ArgumentNullException("utcNow");
            }

            _utcNow = utcNow;
        }

        /// <summary>
        /// Builds a fresh read-only copy on each call, so callers cannot change the static array.
        /// </summary>
        public IList<string> PropertyNames
        {
            get { return new List<string>(Properties).AsReadOnly(); }
        }

        public bool DefaultEnabled
        {
            get { return false; }
        }

        public ModuleManifest Manifest
        {
            get
            {
                // Returns a new manifest object on each access.
                return new ModuleManifest
                {
                    SchemaVersion = 1,
                    ModuleId = "dalrolia.v2.iflags",
                    DisplayName = "iFlags",
                    Version = "0.5.0",
                    MinimumHubVersion = "0.7.3",
                    ReleaseChannel = "stable",
                    PackageType = "module",
                    EntryAssembly = "RC2.IFlags.dll"
                };
            }
        }

        /// <summary>
        /// Must run before Start, which throws InvalidOperationException if no context was set.
        /// Stored brightness and speed are clamped through the safety policy, so an out-of-range
        /// saved file cannot set the live values beyond the policy's limits. The Studio profile is
        /// kept exactly as the store returns it; readers fall back to the defaults when it is null.
        /// </summary>
        public void Initialize(IModuleContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            _context = context;
            _settingsStore = new IFlagsSettingsStore(_context.ConfigurationDirectory);
            _studioStore = new IFlagsStudioStore(_context.ConfigurationDirectory);
            _setupProbe = new IFlagsSimHubSetupProbe(AppDomain.CurrentDomain.BaseDirectory);
            var saved = _settingsStore.Load();
            _studioProfile = _studioStore.Load();
            _brightness = IFlagsSafetyPolicy.ClampBrightness(saved.Brightness);
            _animationSpeed = IFlagsSafetyPolicy.ClampAnimationSpeed(saved.AnimationSpeed);
            _context.Logger.Information("iFlags geïnitialiseerd; RGB Matrix-profiel wordt alleen gelezen.");
        }

        /// <summary>
        /// Only marks the module running. Telemetry flags stay false until the next UpdateIFlags,
        /// and all property getters answer "OFF" or false until then.
        /// </summary>
        public void Start()
        {
            EnsureInitialized();
            lock (_sync)
            {
                _running = true;
            }
            _context.Logger.Information("iFlags-statusbrug gestart; SimHub verzorgt de matrixuitvoer.");
        }

        /// <summary>
        /// Resets every live, test and preview field to its start value, but keeps brightness,
        /// speed and the Studio profile. It does not require Initialize, so the logger call is
        /// guarded against a missing context.
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                _running = false;
                _hasTelemetry = false;
                _gameRunning = false;
                _engineStarted = false;
                _leftMode = "OFF";
                _rightMode = "OFF";
                _manualTestMode = "OFF";
                _manualTestIndex = ManualTestSequence.Length - 1;
                ClearStudioPreviewUnsafe();
            }
            if (_context != null)
            {
                _context.Logger.Information("iFlags-fundering gestopt.");
            }
        }

        /// <summary>
        /// Checks run in priority order: stopped, active preview, manual test, no telemetry yet,
        /// then incomplete SimHub setup. The first match wins, so a running lamp test reports
        /// Healthy even when the profile is not installed.
        /// </summary>
        public ModuleHealth GetHealth()
        {
            lock (_sync)
            {
                if (!_running)
                {
                    return ModuleHealth.Stopped("iFlags staat uit.");
                }

                // This call also clears an expired preview as a side effect, so the field
                // dereferenced on the next line is non-null here.
                if (StudioPreviewActiveUnsafe())
                {
                    return ModuleHealth.Healthy("Studio live voorbeeld: " + _studioPreviewEffect.DisplayName + " (maximaal 15 sec).");
                }

                if (_manualTestMode != "OFF")
                {
                    return ModuleHealth.Healthy("Lampentest: " + TestModeDisplayName(_manualTestMode) + ".");
                }

                if (!_hasTelemetry)
                {
                    return new ModuleHealth
                    {
                        State = ModuleHealthState.Unknown,
                        Message = "Wachten op gevalideerde SimHub-status."
                    };
                }

                // Reads the probe while holding the lock, so the health check waits on that read.
                IFlagsSetupStatus setup = ReadSetupStatusUnsafe();
                // Installed but not active for LMU still counts as Unknown, with the probe's own
                // Detail text as the message.
                if (!setup.ProfileInstalled || !setup.ProfileActiveForLmu)
                {
                    return new ModuleHealth
                    {
                        State = ModuleHealthState.Unknown,
                        Message = setup.Detail
                    };
                }

                return ModuleHealth.Healthy("Live signalen gereed • " + LayoutDisplayName(setup.LayoutMode) + ".");
            }
        }

        /// <summary>
        /// Public, locking wrapper around the probe read. It also stamps the normalized layout from
        /// the Studio profile onto the result.
        /// </summary>
        public IFlagsSetupStatus GetIFlagsSetupStatus()
        {
            lock (_sync)
            {
                return ReadSetupStatusUnsafe();
            }
        }

        /// <summary>
        /// A null snapshot throws even when stopped. A valid snapshot that arrives while stopped is
        /// dropped, so state set by Stop cannot be overwritten by late telemetry.
        /// </summary>
        public void UpdateIFlags(ModuleIFlagsTelemetrySnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }

            lock (_sync)
            {
                if (!_running)
                {
                    return;
                }

                _hasTelemetry = true;
                _gameRunning = snapshot.GameRunning;
                _engineStarted = snapshot.EngineStarted;
                // Each side is resolved separately because only the spotter input differs between
                // left and right.
                _leftMode = ResolveMode(snapshot, true);
                _rightMode = ResolveMode(snapshot, false);
            }
        }

        public object GetPropertyValue(string propertyName)
        {
            lock (_sync)
            {
                // Null becomes an empty string and surrounding spaces are ignored. Matching after
                // that is exact and case-sensitive.
                string name = (propertyName ?? string.Empty).Trim();
                // Saved Studio values take precedence over the switch. Only when the profile lacks
                // the matching effect does an Idle pattern fall through to the literal defaults
                // below.
                object studioValue = GetSavedStudioValueUnsafe(name);
                if (studioValue != null)
                {
                    return studioValue;
                }
                switch (name)
                {
                    case "DalroLia.iFlags.GameRunning":
                        return _running && _gameRunning;
                    case "DalroLia.iFlags.EngineStarted":
                        return _running && _engineStarted;
                    case "DalroLia.iFlags.LeftMode":
                        // When running, an active manual test replaces the live telemetry mode.
                        // When stopped, both sides report "OFF" regardless of the last snapshot.
                        return _running ? ResolvePublishedMode(_leftMode, true) : "OFF";
                    case "DalroLia.iFlags.RightMode":
                        return _running ? ResolvePublishedMode(_rightMode, false) : "OFF";
                    // Both names report the same field.
                    case "DalroLia.iFlags.TestMode":
                    case "DalroLia.iFlags.ManualTestMode":
                        return _running ? _manualTestMode : "OFF";
                    case "DalroLia.iFlags.StudioPreviewActive":
                        // Each Studio case re-checks the preview, so a preview that expired
                        // between reads switches back to its defaults the next time it is read.
                        return _running && StudioPreviewActiveUnsafe();
                    case "DalroLia.iFlags.StudioLayoutMode":
                        return _running && StudioPreviewActiveUnsafe() ? _studioPreviewLayout : "dual";
                    case "DalroLia.iFlags.StudioEffectId":
                        return _running && StudioPreviewActiveUnsafe() ? _studioPreviewEffect.EffectId : string.Empty;
                    case "DalroLia.iFlags.StudioColor":
                        return _running && StudioPreviewActiveUnsafe() ? _studioPreviewEffect.ColorHex : "#000000";
                    case "DalroLia.iFlags.StudioLeftPattern":
                        // Without a preview, the pattern is PixelCount dots from
                        // IFlagsMatrixFrame.
                        return _running && StudioPreviewActiveUnsafe() ? _studioPreviewEffect.LeftPattern : new string('.', IFlagsMatrixFrame.PixelCount);
                    case "DalroLia.iFlags.StudioRightPattern":
                        return _running && StudioPreviewActiveUnsafe() ? _studioPreviewEffect.RightPattern : new string('.', IFlagsMatrixFrame.PixelCount);
                    // Brightness and speed are reported even when the module is stopped.
                    case "DalroLia.iFlags.Brightness":
                        return _brightness;
                    case "DalroLia.iFlags.AnimationSpeed":
                        return _animationSpeed;
                    // Fixed fallback patterns, reached only when the profile has no "idle" effect.
                    case "DalroLia.iFlags.IdleLeftPattern":
                        return "########................################................########";
                    case "DalroLia.iFlags.IdleRightPattern":
                        return "#..##..##..##..##..##..##..##..##..##..##..##..##..##..##..##..#";
                    default:
                        return null;
                }
            }
        }

        public IList<ModuleAction> GetActions()
        {
            // Advertises only "test-next". ExecuteAction also accepts the brightness and direct
            // test ids when they are called by name.
            return new List<ModuleAction>
            {
                new ModuleAction
                {
                    ActionId = "test-next", Title = "Veilige lampentest",
                    Description = "Doorloopt links, rechts en alle racesignalen één voor één.",
                    ButtonLabel = "Volgende test", RequiresOnline = false, IsTestAction = true
                }
            }.AsReadOnly();
        }

        /// <summary>
        /// Returns a clone, so callers cannot change the stored profile without going through
        /// SaveStudioProfile.
        /// </summary>
        public IFlagsStudioProfile GetStudioProfile()
        {
            lock (_sync)
            {
                return IFlagsStudioSafety.Clone(_studioProfile ?? IFlagsStudioSafety.Defaults());
            }
        }

        /// <summary>
        /// Sanitizes first and replaces the in-memory profile only after the store write succeeds,
        /// so a failed save leaves the previous design in effect. Any exception is logged and
        /// reported as Failed, not thrown.
        /// </summary>
        public ModuleActionResult SaveStudioProfile(IFlagsStudioProfile profile)
        {
            lock (_sync)
            {
                if (_studioStore == null)
                {
                    return ModuleActionResult.Failed("iFlags Studio is nog niet geïnitialiseerd.");
                }
                try
                {
                    var safe = IFlagsStudioSafety.Sanitize(profile);
                    _studioStore.Save(safe);
                    _studioProfile = safe;
                    return ModuleActionResult.Succeeded("Ontwerp opgeslagen voor de racesignalen.");
                }
                catch (Exception ex)
                {
                    if (_context != null)
                    {
                        _context.Logger.Error("iFlags Studio kon niet opslaan.", ex);
                    }
                    return ModuleActionResult.Failed("Studio-ontwerp kon niet veilig worden opgeslagen.");
                }
            }
        }

        /// <summary>
        /// Sends the defaults through the normal sanitize-and-save path.
        /// </summary>
        public ModuleActionResult RestoreStudioDefaults()
        {
            return SaveStudioProfile(IFlagsStudioSafety.Defaults());
        }

        /// <summary>
        /// Previews the profile passed in, not the saved one, so an unsaved design can be shown.
        /// The effect id is trimmed and matched without regard to case against the sanitized
        /// effects.
        /// </summary>
        public ModuleActionResult StartStudioPreview(IFlagsStudioProfile profile, string effectId)
        {
            lock (_sync)
            {
                if (!_running)
                {
                    return ModuleActionResult.Failed("Schakel iFlags eerst in.");
                }

                var safe = IFlagsStudioSafety.Sanitize(profile);
                var effect = safe.Effects.FirstOrDefault(item => string.Equals(item.EffectId, (effectId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
                if (effect == null)
                {
                    return ModuleActionResult.Failed("Kies eerst een geldig Studio-effect.");
                }
                // Starting a preview ends any manual test, so the two never run at the same time.
                _manualTestMode = "OFF";
                _manualTestIndex = ManualTestSequence.Length - 1;
                _studioPreviewLayout = safe.LayoutMode;
                // Copies the chosen effect's fields into a new object, so the preview does not
                // depend on the sanitized profile instance.
                _studioPreviewEffect = new IFlagsStudioEffect
                {
                    EffectId = effect.EffectId, DisplayName = effect.DisplayName,
                    ColorHex = effect.ColorHex, LeftPattern = effect.LeftPattern,
                    RightPattern = effect.RightPattern
                };
                // Example: started at 12:00:00 UTC, the preview is active until just before
                // 12:00:15. The first property or health read at or after that time clears it.
                _studioPreviewUntilUtc = _utcNow().AddSeconds(15);
                return ModuleActionResult.Succeeded("Live voorbeeld gestart voor maximaal 15 seconden.");
            }
        }

        /// <summary>
        /// Always succeeds, even when no preview was active.
        /// </summary>
        public ModuleActionResult StopStudioPreview()
        {
            lock (_sync)
            {
                ClearStudioPreviewUnsafe();
                return ModuleActionResult.Succeeded("Live voorbeeld gestopt; normale racesignalen zijn actief.");
            }
        }

        public ModuleActionResult ExecuteAction(string actionId)
        {
            lock (_sync)
            {
                if (!_running)
                {
                    return ModuleActionResult.Failed("Schakel iFlags eerst in.");
                }

                // Action ids are trimmed and compared without regard to case; an empty or null id
                // falls through to the unknown-action result.
                string normalized = (actionId ?? string.Empty).Trim();
                if (string.Equals(normalized, "brightness-up", StringComparison.OrdinalIgnoreCase))
                {
                    // Steps of 5, clamped by the safety policy and then persisted; the persistence
                    // result is returned.
                    return AdjustBrightnessUnsafe(5);
                }
                if (string.Equals(normalized, "brightness-down", StringComparison.OrdinalIgnoreCase))
                {
                    return AdjustBrightnessUnsafe(-5);
                }
                if (string.Equals(normalized, "test-yellow", StringComparison.OrdinalIgnoreCase))
                {
                    // Each test action clears any preview first, so the test output is what gets
                    // published.
                    ClearStudioPreviewUnsafe();
                    _manualTestMode = "YELLOW";
                    // Sets the index to YELLOW's slot (4), so a following "test-next" continues at
                    // BLUE.
                    _manualTestIndex = Array.IndexOf(ManualTestSequence, _manualTestMode);
                    return ModuleActionResult.Succeeded("Lampentest: geel.");
                }
                if (string.Equals(normalized, "test-off", StringComparison.OrdinalIgnoreCase))
                {
                    ClearStudioPreviewUnsafe();
                    _manualTestMode = "OFF";
                    _manualTestIndex = ManualTestSequence.Length - 1;
                    return ModuleActionResult.Succeeded("Lampentest gestopt; live signalen zijn weer actief.");
                }

                if (!string.Equals(normalized, "test-next", StringComparison.OrdinalIgnoreCase))
                {
                    return ModuleActionResult.Failed("Onbekende iFlags-testactie.");
                }
                ClearStudioPreviewUnsafe();
                // Example: from YELLOW at index 4, the next index is 5, which is BLUE. From
                // SPOTTERRIGHT at index 8, the next is 9 ("OFF"), which stops the test.
                _manualTestIndex = (_manualTestIndex + 1) % ManualTestSequence.Length;
                _manualTestMode = ManualTestSequence[_manualTestIndex];
                return ModuleActionResult.Succeeded(
                    _manualTestMode == "OFF" ? "Lampentest gestopt; live signalen zijn weer actief."
                        : "Lampentest: " + TestModeDisplayName(_manualTestMode) + "."
                );
                }
        }

        /// <summary>
        /// Builds a fresh read-only list with the current values on every call. The bounds shown
        /// here are just what the list reports; SetSetting does not enforce them.
        /// </summary>
        public IList<ModuleSetting> GetSettings()
        {
            lock (_sync)
            {
                return new List<ModuleSetting>
                {
                    new ModuleSetting
                    {
                        SettingId = "brightness", Title = "Helderheid", Description = "Helderheid van beide iFlags.",
                        Minimum = 10, Maximum = 100, Step = 5, Value = _brightness, Suffix = "%"
                    },
                    new ModuleSetting
                    {
                        SettingId = "animation-speed", Title = "Animatiesnelheid", Description = "Snelheid van vlag- en spotteranimaties.",
                        Minimum = 1, Maximum = 10, Step = 1, Value = _animationSpeed, Suffix = "/10"
                    }
                }.AsReadOnly();
            }
        }

        public IList<ModuleChoiceSetting> GetChoiceSettings()
        {
            lock (_sync)
            {
                // Falls back to the default profile when none is loaded, and normalizes the layout
                // so the reported value matches one of the three options.
                string layout = IFlagsStudioSafety.NormalizeLayout((_studioProfile ?? IFlagsStudioSafety.Defaults()).LayoutMode);
                return new List<ModuleChoiceSetting>
                {
                    new ModuleChoiceSetting
                    {
                        SettingId = "layout-mode", Title = "Opstelling",
                        Description = "Kies één iFlag of een set links en rechts. De SimHub Matrix-nummers blijven vrij van vaste COM-poorten.",
                        Value = layout,
                        Options = new List<ModuleChoiceOption>
                        {
                            new ModuleChoiceOption { Value = "dual", DisplayName = "Twee iFlags (links + rechts)" },
                            new ModuleChoiceOption { Value = "single-left", DisplayName = "Eén iFlag links" },
                            new ModuleChoiceOption { Value = "single-right", DisplayName = "Eén iFlag rechts" }
                        }.AsReadOnly()
                    }
                }.AsReadOnly();
            }
        }

        /// <summary>
        /// Accepts only "layout-mode" (trimmed, any case). It then saves through SaveStudioProfile,
        /// which takes the same lock again while it is already held.
        /// </summary>
        public ModuleActionResult SetChoiceSetting(string settingId, string value)
        {
            lock (_sync)
            {
                if (!string.Equals((settingId ?? string.Empty).Trim(), "layout-mode", StringComparison.OrdinalIgnoreCase))
                {
                    return ModuleActionResult.Failed("Onbekende iFlags-opstelling.");
                }
                string normalized = IFlagsStudioSafety.NormalizeLayout(value);
                // A value is accepted only when normalizing returns the same text, ignoring case.
                // Any input that NormalizeLayout would rewrite, including null or empty, is
                // rejected.
                if (!string.Equals(normalized, (value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return ModuleActionResult.Failed("Kies een geldige iFlags-opstelling.");
                }
                // Works on a clone, so a failed save leaves _studioProfile unchanged.
                var profile = IFlagsStudioSafety.Clone(_studioProfile ?? IFlagsStudioSafety.Defaults());
                profile.LayoutMode = normalized;
                return SaveStudioProfile(profile);
            }
        }

        /// <summary>
        /// Unlike action ids, setting ids here are matched case-sensitively after trimming.
        /// </summary>
        public ModuleActionResult SetSetting(string settingId, double value)
        {
            lock (_sync)
            {
                string normalized = (settingId ?? string.Empty).Trim();
                // NaN and infinities are rejected before rounding, because they have no meaningful
                // integer value.
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    return ModuleActionResult.Failed("De gekozen waarde is ongeldig.");
                }
                if (normalized == "brightness")
                {
                    // Math.Round uses banker's rounding by default, so 72.5 becomes 72 and 73.5
                    // becomes 74, before clamping.
                    _brightness = IFlagsSafetyPolicy.ClampBrightness((int)Math.Round(value));
                }
                else if (normalized == "animation-speed")
                {
                    _animationSpeed = IFlagsSafetyPolicy.ClampAnimationSpeed((int)Math.Round(value));
                }
                else
                {
                    return ModuleActionResult.Failed("Onbekende iFlags-instelling.");
                }

                // The in-memory value is updated before the write, and the persistence result is
                // what the caller receives.
                return SaveCurrentSettingsUnsafe();
            }
        }

        /// <summary>
        /// Before Initialize, returns a placeholder status with only Detail and LayoutMode set. The
        /// layout always comes from the Studio profile, not from the probe.
        /// </summary>
        private IFlagsSetupStatus ReadSetupStatusUnsafe()
        {
            var status = _setupProbe == null
                ? new IFlagsSetupStatus { Detail = "iFlags-controle is nog niet geïnitialiseerd." }
                : _setupProbe.Read();
            status.LayoutMode = IFlagsStudioSafety.NormalizeLayout((_studioProfile ?? IFlagsStudioSafety.Defaults()).LayoutMode);
            return status;
        }

        /// <summary>
        /// Any layout that normalizes to something other than the two single modes is displayed as
        /// the dual setup.
        /// </summary>
        private static string LayoutDisplayName(string layout)
        {
            string normalized = IFlagsStudioSafety.NormalizeLayout(layout);
            if (normalized == "single-left")
            {
                return "één iFlag links";
            }
            if (normalized == "single-right")
            {
                return "één iFlag rechts";
            }
            return "twee iFlags";
        }

        /// <summary>
        /// Caller must hold the lock. The result is clamped, so repeated presses at a limit keep
        /// saving the same value.
        /// </summary>
        private ModuleActionResult AdjustBrightnessUnsafe(int delta)
        {
            _brightness = IFlagsSafetyPolicy.ClampBrightness(_brightness + delta);
            return SaveCurrentSettingsUnsafe();
        }

        /// <summary>
        /// Writes both values together, so changing one setting also rewrites the other. Exceptions
        /// are logged and turned into a Failed result.
        /// </summary>
        private ModuleActionResult SaveCurrentSettingsUnsafe()
        {
            try
            {
                // Uses _settingsStore without a null check, so this path requires Initialize to
                // have run.
                _settingsStore.Save(new IFlagsSettings
                {
                    Brightness = _brightness,
                    AnimationSpeed = _animationSpeed
                });
                return ModuleActionResult.Succeeded("iFlags-instelling opgeslagen.");
            }
            catch (Exception ex)
            {
                if (_context != null)
                {
                    _context.Logger.Error("iFlags-instelling opslaan mislukt.", ex);
                }
                return ModuleActionResult.Failed("Opslaan is niet gelukt; de vorige instelling blijft veilig.");
            }
        }

        /// <summary>
        /// The offline controller picks a single effect from the flag inputs, using only this
        /// side's spotter input. "none" maps to "IDLE", "pit-limiter" maps to "PIT", and every
        /// other id is upper-cased.
        /// </summary>
        private static string ResolveMode(ModuleIFlagsTelemetrySnapshot snapshot, bool left)
        {
            string effectId = IFlagsOfflineController.SelectEffectId(
                snapshot.RedFlag,
                left ? snapshot.SpotterLeft : snapshot.SpotterRight,
                snapshot.YellowFlag,
                snapshot.PitLimiterOn,
                snapshot.BlueFlag,
                snapshot.GreenFlag
            );
            return effectId == "none" ? "IDLE"
                : effectId == "pit-limiter" ? "PIT"
                    : effectId.ToUpperInvariant();
        }

        /// <summary>
        /// Applies an active manual test over the live mode. Spotter tests light only one side:
        /// SPOTTERLEFT gives left "SPOTTER" and right "OFF", and SPOTTERRIGHT is the reverse. Every
        /// other test mode, LEFTCHECK and RIGHTCHECK included, is returned unchanged for both
        /// sides.
        /// </summary>
        private string ResolvePublishedMode(string liveMode, bool left)
        {
            if (_manualTestMode == "OFF")
            {
                return liveMode;
            }
            if (_manualTestMode == "SPOTTERLEFT")
            {
                return left ? "SPOTTER" : "OFF";
            }
            if (_manualTestMode == "SPOTTERRIGHT")
            {
                return left ? "OFF" : "SPOTTER";
            }
            return _manualTestMode;
        }

        /// <summary>
        /// Not a pure check: an expired or missing preview is cleared here, so readers must call it
        /// before touching _studioPreviewEffect.
        /// </summary>
        private bool StudioPreviewActiveUnsafe()
        {
            if (_studioPreviewEffect == null || _utcNow() >= _studioPreviewUntilUtc)
            {
                ClearStudioPreviewUnsafe();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps property names of the form prefix plus Color, LeftPattern or RightPattern onto
        /// profile effects. Example: "DalroLia.iFlags.PitLeftPattern" matches index 5, field
        /// "left", effect id "pit-limiter", and returns that effect's LeftPattern. Names that match
        /// nothing return null, so the caller's switch handles them.
        /// </summary>
        private object GetSavedStudioValueUnsafe(string propertyName)
        {
            IFlagsStudioProfile profile = _studioProfile ?? IFlagsStudioSafety.Defaults();
            if (propertyName == "DalroLia.iFlags.LayoutMode")
            {
                return profile.LayoutMode;
            }
            // The two arrays are parallel: the display prefix at each index pairs with the effect
            // id at the same index.
            string[] names = { "Idle", "Red", "Yellow", "Blue", "Green", "Pit", "Spotter" };
            string[] ids = { "idle", "red", "yellow", "blue", "green", "pit-limiter", "spotter" };
            for (int index = 0; index < names.Length; index++)
            {
                string prefix = "DalroLia.iFlags." + names[index];
                string field = null;
                if (propertyName == prefix + "Color")
                {
                    field = "color";
                }
                if (propertyName == prefix + "LeftPattern")
                {
                    field = "left";
                }
                if (propertyName == prefix + "RightPattern")
                {
                    field = "right";
                }
                if (field == null)
                {
                    continue;
                }

                // A missing effect returns null straight away instead of checking later prefixes.
                // The caller then falls back to its switch, which has defaults only for the Idle
                // patterns.
                IFlagsStudioEffect effect = profile.Effects.FirstOrDefault(item => string.Equals(item.EffectId, ids[index], StringComparison.OrdinalIgnoreCase));
                if (effect == null)
                {
                    return null;
                }
                if (field == "color")
                {
                    return effect.ColorHex;
                }
                return field == "left" ? effect.LeftPattern : effect.RightPattern;
            }
            return null;
        }

        /// <summary>
        /// Resets the preview to its inactive state. The layout goes back to "dual", the value
        /// reported when no preview is running.
        /// </summary>
        private void ClearStudioPreviewUnsafe()
        {
            _studioPreviewUntilUtc = DateTime.MinValue;
            _studioPreviewEffect = null;
            _studioPreviewLayout = "dual";
        }

        /// <summary>
        /// Unrecognized modes, "OFF" included, display as off.
        /// </summary>
        private static string TestModeDisplayName(string mode)
        {
            switch (mode)
            {
                case "LEFTCHECK":
                    return "alleen links";
                case "RIGHTCHECK":
                    return "alleen rechts";
                case "RED":
                    return "rode vlag";
                case "YELLOW":
                    return "gele vlag";
                case "BLUE":
                    return "blauwe vlag";
                case "GREEN":
                    return "groene vlag";
                case "PIT":
                    return "pitlimiter";
                case "SPOTTERLEFT":
                    return "spotter links";
                case "SPOTTERRIGHT":
                    return "spotter rechts";
                default:
                    return "uit";
            }
        }

        /// <summary>
        /// Only Start calls this. Other public members cope with a missing context by checking for
        /// null or returning a failure.
        /// </summary>
        private void EnsureInitialized()
        {
            if (_context == null)
            {
                throw new InvalidOperationException("iFlags is niet geïnitialiseerd.");
            }
        }
    }
}
