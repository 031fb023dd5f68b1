/*
 * Runs a LiveAmbilightEngine and publishes its screen colours as properties, or lets it drive a
 * Govee lamp directly over the LAN. Initialize must run first: it loads settings.json from the
 * context's configuration folder and builds the engine around the shared GoveeLanClient. Start and
 * Stop flip the running flag under _sync and start or stop the engine. Every setter changes the
 * in-memory settings under the same lock, writes them back through Save, and pushes them into the
 * engine with Apply only while running. The lamp test and lamp-off actions send through the same
 * client, separately from the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Ambilight {

    /// <summary>
    /// Six-zone screen colours for the cockpit lights: runs LiveAmbilightEngine while started and
    /// publishes its colours for SimHub's segment output, or sends them straight to a Govee lamp.
    /// </summary>
    public sealed class AmbilightModule : IDalroLiaModule, IDalroLiaPropertySource, IDalroLiaActionModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule, IDalroLiaTextSettingsModule {

        /// <summary>
        /// Every published property name carries this prefix, and GetPropertyValue strips it before
        /// matching the rest.
        /// </summary>
        private const string Prefix = "DalroLia.Ambilight.";

        /// <summary>
        /// Ten names: three colour properties, six segment colours numbered 1 to 6, and the status.
        /// GetPropertyValue parses the segment number back out of the name.
        /// </summary>
        private static readonly string[] Names = {
            Prefix + "CurrentColorHex", Prefix + "LeftColorHex", Prefix + "RightColorHex",
            Prefix + "SegmentColorHex1", Prefix + "SegmentColorHex2", Prefix + "SegmentColorHex3",
            Prefix + "SegmentColorHex4", Prefix + "SegmentColorHex5", Prefix + "SegmentColorHex6",
            Prefix + "Status"
        };

        /// <summary>
        /// Serialises Start, Stop, GetHealth and all setters, so the running flag, the settings and
        /// the engine calls never interleave.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// One client is shared: the engine gets it in Initialize, and ExecuteAction sends through
        /// it directly.
        /// </summary>
        private readonly GoveeLanClient _client = new GoveeLanClient();

        private IModuleContext _context;

        private LiveAmbilightEngine _engine;

        /// <summary>
        /// Holds the built-in defaults only until Initialize replaces them with the loaded file.
        /// </summary>
        private AmbilightSettings _settings = new AmbilightSettings();

        /// <summary>
        /// Set by Start and cleared by Stop. Save only reapplies changed settings to the engine
        /// while this is true.
        /// </summary>
        private bool _running;

        public ModuleManifest Manifest {
            get {
                return new ModuleManifest { SchemaVersion = 1, ModuleId = "dalrolia.v2.ambilight", DisplayName = "Ambilight", Version = "0.1.0", MinimumHubVersion = "0.7.41", EntryAssembly = "RC2.Ambilight.dll", ReleaseChannel = "test", PackageType = "module" };
            }
        }

        public IList<string> PropertyNames { get { return Names; } }

        /// <summary>
        /// The context is stored first because SettingsFile reads its ConfigurationDirectory. The
        /// telemetry and vehicle readers are passed with "as" casts, so each one is null when the
        /// context does not implement that interface.
        /// </summary>
        public void Initialize(IModuleContext context) {
            _context = context;
            _settings = AmbilightSettings.Load(SettingsFile());
            _engine = new LiveAmbilightEngine(_client, context.Logger, context as IModuleTelemetryReader, context as IModuleVehicleIdentityReader, context.ConfigurationDirectory);
            _context.Logger.Information("Ambilight geïnitialiseerd.");
        }

        public void Start() {
            // Apply runs inside the lock so the engine starts with the current settings and
            // address.
            lock (_sync) { _running = true; Apply(); }
        }

        public void Stop() {
            // Stop takes the current output mode, so it matches the mode the engine was started
            // in.
            lock (_sync) { _running = false; _engine.Stop(_settings.DirectOutput); }
        }

        public ModuleHealth GetHealth() {
            lock (_sync) {
                // The checks run in order: stopped, then no usable lamp address (a warning even in
                // SimHub mode), and only then the engine's own status.
                if (!_running) return ModuleHealth.Stopped("Ambilight staat uit.");
                if (Device() == null) return new ModuleHealth { State = ModuleHealthState.Warning, Message = "Vul het adres van de Govee-lamp in." };
                return ModuleHealth.Healthy(_engine.Status);
            }
        }

        /// <summary>
        /// Runs without the lock and returns null for a null name, a foreign prefix, an unknown
        /// name, or any call before Initialize created the engine.
        /// </summary>
        public object GetPropertyValue(string propertyName) {
            if (propertyName == null || _engine == null || !propertyName.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            string name = propertyName.Substring(Prefix.Length);
            if (name == "CurrentColorHex") return _engine.CurrentColorHex;
            if (name == "LeftColorHex") return _engine.LeftColorHex;
            if (name == "RightColorHex") return _engine.RightColorHex;
            if (name == "Status") return _engine.Status;
            int segment;
            // "SegmentColorHex" is 15 characters long, so "SegmentColorHex4" yields segment 4. A
            // non-numeric tail falls through to null, and range checks on the number are left to
            // the engine.
            if (name.StartsWith("SegmentColorHex", StringComparison.Ordinal) && int.TryParse(name.Substring(15), out segment)) return _engine.SegmentColorHex(segment);
            return null;
        }

        public IList<ModuleAction> GetActions() {
            return new List<ModuleAction> {
                new ModuleAction { ActionId = "test", Title = "Lamptest", Description = "Zet de lamp vier seconden op DalroLia-oranje.", ButtonLabel = "Test", IsTestAction = true },
                new ModuleAction { ActionId = "lights-off", Title = "Licht uit", Description = "Schakelt de Govee-lamp uit.", ButtonLabel = "Uit" }
            };
        }

        public ModuleActionResult ExecuteAction(string actionId) {
            // The address is parsed on every call, so the action uses the address saved last.
            GoveeDevice device = Device();
            if (device == null) return ModuleActionResult.Failed("Vul eerst het adres van de Govee-lamp in.");
            try {
                if (actionId == "test") {
                    // The engine is paused first. Then SendColor switches the lamp on, sets the
                    // configured brightness and sends the fixed colour 255, 82, 28.
                    _engine.PauseForTest();
                    _client.SendColor(device, _settings.Brightness, 255, 82, 28);
                    return ModuleActionResult.Succeeded("Testkleur verstuurd.");
                }
                if (actionId == "lights-off") {
                    _client.SendOff(device);
                    return ModuleActionResult.Succeeded("Lamp uitgeschakeld.");
                }
            }
            catch (Exception error) {
                // Any exception from the UDP sends comes back as a failed result carrying the
                // exception message, not as an exception.
                return ModuleActionResult.Failed("Lamp niet bereikbaar: " + error.Message);
            }
            return ModuleActionResult.Failed("Onbekende actie.");
        }

        public IList<ModuleSetting> GetSettings() {
            return new List<ModuleSetting> {
                new ModuleSetting { SettingId = "brightness", Title = "Helderheid", Minimum = 10, Maximum = 100, Step = 5, Value = _settings.Brightness, Suffix = "%" },
                new ModuleSetting { SettingId = "responsiveness", Title = "Reactiesnelheid", Minimum = 10, Maximum = 100, Step = 5, Value = _settings.Responsiveness, Suffix = "%" }
            };
        }

        public ModuleActionResult SetSetting(string settingId, double value) {
            lock (_sync) {
                // Values are rounded to the nearest whole number with Math.Round's default
                // rounding, so 72.5 becomes 72. No clamping happens here; the 10 to 100 range is
                // only what GetSettings advertises.
                if (settingId == "brightness") _settings.Brightness = (int)Math.Round(value);
                else if (settingId == "responsiveness") _settings.Responsiveness = (int)Math.Round(value);
                else return ModuleActionResult.Failed("Onbekende instelling.");
                return Save();
            }
        }

        public IList<ModuleChoiceSetting> GetChoiceSettings() {
            return new List<ModuleChoiceSetting> {
                new ModuleChoiceSetting { SettingId = "output", Title = "Uitvoer", Description = "Direct naar de Govee-lamp, of als zes segmentkleuren voor SimHub.", Value = _settings.DirectOutput ? "govee" : "simhub",
                    Options = new List<ModuleChoiceOption> { new ModuleChoiceOption { Value = "govee", DisplayName = "Govee direct" }, new ModuleChoiceOption { Value = "simhub", DisplayName = "SimHub segmenten" } } }
            };
        }

        public ModuleActionResult SetChoiceSetting(string settingId, string value) {
            lock (_sync) {
                // && binds tighter than ||, so this rejects any id other than "output", or any
                // value other than "govee" and "simhub".
                if (settingId != "output" || value != "govee" && value != "simhub") return ModuleActionResult.Failed("Onbekende keuze.");
                _settings.DirectOutput = value == "govee";
                return Save();
            }
        }

        public IList<ModuleTextSetting> GetTextSettings() {
            return new List<ModuleTextSetting> {
                new ModuleTextSetting { SettingId = "lamp", Title = "Govee-lamp", Description = "IP-adres van de lamp (LAN-bediening aan), eventueel met :poort.", Value = _settings.LampAddress ?? string.Empty, MaximumLength = 64 }
            };
        }

        public ModuleActionResult SetTextSetting(string settingId, string value) {
            lock (_sync) {
                if (settingId != "lamp") return ModuleActionResult.Failed("Onbekende instelling.");
                // A blank value clears the address. A non-blank value must parse as host or
                // host:port. The value is stored trimmed, and a blank is stored as null.
                if (!string.IsNullOrWhiteSpace(value) && GoveeDevice.Parse(value) == null) return ModuleActionResult.Failed("Ongeldig lampadres.");
                _settings.LampAddress = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                return Save();
            }
        }

        /// <summary>
        /// Saves the settings and, while running, restarts the engine with them.
        /// </summary>
        private ModuleActionResult Save() {
            // If writing fails, the setting has already changed in memory but the engine is not
            // reconfigured.
            try { _settings.Save(SettingsFile()); }
            catch (Exception error) { return ModuleActionResult.Failed("Instellingen niet opgeslagen: " + error.Message); }
            if (_running) Apply();
            return ModuleActionResult.Succeeded("Opgeslagen.");
        }

        /// <summary>
        /// The engine gets the brightness and responsiveness first, then is started with the parsed
        /// device and output mode.
        /// </summary>
        private void Apply() {
            _engine.Configure(_settings.Brightness, _settings.Responsiveness);
            // With no parsable lamp address, Stop(false) runs before Start, which then receives a
            // null device.
            if (Device() == null) _engine.Stop(false);
            _engine.Start(Device(), _settings.DirectOutput);
        }

        private GoveeDevice Device() { return GoveeDevice.Parse(_settings.LampAddress); }

        private string SettingsFile() { return Path.Combine(_context.ConfigurationDirectory, "settings.json"); }
    }

    /// <summary>
    /// The module's settings, kept as settings.json in its configuration folder.
    /// </summary>
    internal sealed class AmbilightSettings {

        /// <summary>
        /// These initializers are also the fallback for any property missing from settings.json,
        /// because the serializer builds a fresh instance before filling it.
        /// </summary>
        public int Brightness { get; set; } = 70;

        public int Responsiveness { get; set; } = 35;

        /// <summary>
        /// True matches the "govee" choice in GetChoiceSettings.
        /// </summary>
        public bool DirectOutput { get; set; } = true;

        /// <summary>
        /// Null means no lamp. GetHealth then warns and ExecuteAction refuses to run.
        /// </summary>
        public string LampAddress { get; set; }

        public static AmbilightSettings Load(string file) {
            // A missing file, unreadable or invalid JSON, or a null result from the serializer all
            // yield defaults, so a broken file never stops initialisation.
            try { return File.Exists(file) ? new JavaScriptSerializer().Deserialize<AmbilightSettings>(File.ReadAllText(file, Encoding.UTF8)) ?? new AmbilightSettings() : new AmbilightSettings(); }
            catch { return new AmbilightSettings(); }
        }

        public void Save(string file) {
            // Creates the configuration folder if needed and writes UTF-8 without a byte-order
            // mark.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
        }
    }
}
