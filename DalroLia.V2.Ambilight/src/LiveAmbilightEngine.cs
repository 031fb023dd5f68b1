/*
 * Runs a timed live ambient-light loop that turns the main screen's edges into six smoothed zone
 * colors. A thread-pool timer calls Tick every 33 ms. Each tick samples the zones through
 * ScreenColorSampler, boosts each color for the current scene regime, smooths it toward the new
 * sample and scales it by brightness. When the zones have moved enough, or 2 seconds have passed,
 * it either sends their average to the device or only records them for the segment getters. All
 * mutable state is shared under _sync, and Start must run before any color other than black is
 * reported.
 */
using System;

using System.Drawing;

using System.Threading;



using DalroLia.V2.Contracts;



namespace DalroLia.V2.Ambilight {

    internal sealed class LiveAmbilightEngine : IDisposable {

        /// <summary>
        /// Reference step that responsiveness is defined against: a responsiveness of 35 means
        /// moving 35% toward the target per 250 ms, whatever the real capture interval is.
        /// </summary>
        private const int PreviousCaptureIntervalMilliseconds = 250;

        private const int CaptureIntervalMilliseconds = 33;

        private readonly GoveeLanClient _client;

        private readonly IModuleLogger _logger;

        private readonly IModuleTelemetryReader _telemetry;

        private readonly IModuleVehicleIdentityReader _vehicleIdentity;

        private readonly ScreenColorSampler _sampler;

        private readonly object _sync = new object();

        private Timer _timer;

        private GoveeDevice _device;

        private bool _running;

        private bool _directOutput;

        private bool _primed;

        /// <summary>
        /// 0 or 1 flag set with Interlocked so that a slow Tick makes later timer callbacks return
        /// instead of overlapping it.
        /// </summary>
        private int _busy;

        private int _brightness = 70;

        private int _responsiveness = 35;

        /// <summary>
        /// Unscaled smoothed zone colors, indexed 0 to 5 for segments 1 to 6; -1 marks a zone that
        /// has no sample yet since the last reset.
        /// </summary>
        private readonly double[] _zoneRed = new double[6];

        private readonly double[] _zoneGreen = new double[6];

        private readonly double[] _zoneBlue = new double[6];

        /// <summary>
        /// Smoothed colors after brightness scaling; these feed the color getters and the send
        /// decision.
        /// </summary>
        private readonly int[] _scaledZoneRed = new int[6];

        private readonly int[] _scaledZoneGreen = new int[6];

        private readonly int[] _scaledZoneBlue = new int[6];

        /// <summary>
        /// Scaled colors as of the last committed frame; a -1 forces the next frame to count as
        /// changed.
        /// </summary>
        private readonly int[] _lastZoneRed = new int[6];

        private readonly int[] _lastZoneGreen = new int[6];

        private readonly int[] _lastZoneBlue = new int[6];

        private bool _hasLiveColors;

        private DateTime _lastSendUtc = DateTime.MinValue;

        private DateTime _pauseUntilUtc = DateTime.MinValue;

        private DateTime _nextErrorLogUtc = DateTime.MinValue;

        private DateTime _nextVehicleReadUtc = DateTime.MinValue;

        private string _vehicleKey = string.Empty;

        private string _status = "Wacht op live beeld.";



        public LiveAmbilightEngine(GoveeLanClient client, IModuleLogger logger, IModuleTelemetryReader telemetry, IModuleVehicleIdentityReader vehicleIdentity, string configurationDirectory) {

            if (client == null) throw new ArgumentNullException("client");

            if (logger == null) throw new ArgumentNullException("logger");

            _client = client; _logger = logger; _telemetry = telemetry; _vehicleIdentity = vehicleIdentity;

            _sampler = new ScreenColorSampler(new AmbilightMaskProfileStore(configurationDirectory, logger));

        }



        public string Status { get { lock (_sync) return _status; } }

        /// <summary>
        /// Getters return opaque black until a running engine has produced at least one frame; Left
        /// averages indexes 3 to 5 and Right indexes 0 to 2, matching the segment mapping of
        /// ScreenZoneColors.
        /// </summary>
        public string CurrentColorHex {
            get {
                lock (_sync) {
                    if (!_running || !_hasLiveColors) return "#FF000000";
                    return AverageColorHex(0, 6);
                }
            }
        }

        public string LeftColorHex {
            get {
                lock (_sync) {
                    if (!_running || !_hasLiveColors) return "#FF000000";
                    return AverageColorHex(3, 6);
                }
            }
        }

        public string RightColorHex {
            get {
                lock (_sync) {
                    if (!_running || !_hasLiveColors) return "#FF000000";
                    return AverageColorHex(0, 3);
                }
            }
        }

        /// <summary>
        /// Segment is 1-based, so segment 1 reads index 0; anything outside 1 to 6 gives opaque
        /// black.
        /// </summary>
        public string SegmentColorHex(int segment) {
            lock (_sync) {
                var index = segment - 1;
                if (!_running || !_hasLiveColors || index < 0 || index >= 6) return "#FF000000";
                return ToHex(_scaledZoneRed[index], _scaledZoneGreen[index], _scaledZoneBlue[index]);
            }
        }



        public void Configure(int brightness, int responsiveness) {

            // Both values are forced into 10 to 100, so 0 becomes 10 and 150 becomes 100.
            lock (_sync) { _brightness = ClampPercent(brightness); _responsiveness = ClampPercent(responsiveness); }

        }



        public void Start(GoveeDevice device, bool directOutput) {

            // A null device leaves any current session running unchanged.
            if (device == null) return;

            // Stopping first disposes the previous timer, so two timers never drive the same
            // state.
            Stop(false);

            lock (_sync) {

                _device = device; _running = true; _directOutput = directOutput; _primed = false; ResetZoneState();

                _status = "Zes-zone live kleurvolging wordt gestart.";

                _timer = new Timer(Tick, null, CaptureIntervalMilliseconds, CaptureIntervalMilliseconds);

            }

            _logger.Information("Zes-zone live kleurvolging gestart op het hoofdscherm via " + (directOutput ? "directe Govee-uitvoer." : "SimHub segmentuitvoer."));

        }



        public void Stop(bool turnLightsOff) {

            Timer timer;

            GoveeDevice device;

            lock (_sync) {

                _running = false; timer = _timer; _timer = null; device = _device;

                _status = "Live kleurvolging staat uit.";

            }

            // Without lights-off, disposing does not wait for a running Tick; that Tick rechecks
            // _running before committing state. With lights-off, running Ticks finish first.
            if (timer != null) {

                if (turnLightsOff) {

                    using (var done = new ManualResetEvent(false)) { if (timer.Dispose(done)) done.WaitOne(); }

                }

                else timer.Dispose();

            }

            if (turnLightsOff && device != null) {

                try { _client.SendOff(device); }

                catch (Exception error) { _logger.Error("Ambilight kon niet veilig worden uitgeschakeld.", error); }

            }

        }



        /// <summary>
        /// Makes Tick return early for the next 4 seconds while the engine keeps running.
        /// </summary>
        public void PauseForTest() {

            lock (_sync) _pauseUntilUtc = DateTime.UtcNow.AddSeconds(4);

        }



        private void Tick(object state) {

            // If the previous callback is still busy, this one is dropped rather than queued.
            if (Interlocked.Exchange(ref _busy, 1) != 0) return;

            try {

                GoveeDevice device;

                bool primed;

                lock (_sync) {

                    if (!_running || DateTime.UtcNow < _pauseUntilUtc) return;

                    device = _device;

                    primed = _primed;

                }

                if (device == null) return;

                double speed;

                // Motion counts only when telemetry exists, a speed is read, and it is at least 5
                // km/h.
                bool motionKnown = _telemetry != null && _telemetry.TryReadSpeedKmh(out speed) && speed >= 5;

                // Vehicle identity and sampling run outside the lock, so property readers are not
                // blocked by screen capture.
                UpdateVehicleIdentity();

                var zones = _sampler.SamplePrimaryScreenZones(motionKnown, _vehicleKey);

                int uniformRed = 0;

                int uniformGreen = 0;

                int uniformBlue = 0;

                bool directOutput;

                lock (_sync) {

                    // Example: responsiveness 35 at 33 ms gives about 0.055, so each tick covers
                    // roughly 5.5% of the gap to the new color.
                    double response = ResponseForInterval(_responsiveness, CaptureIntervalMilliseconds);

                    int brightness = _brightness;

                    for (var index = 0; index < 6; index++) {
                        var color = EnhanceAmbientColor(zones.ForBridgeSegment(index + 1), _sampler.SceneRegime);
                        Smooth(color, response, ref _zoneRed[index], ref _zoneGreen[index], ref _zoneBlue[index]);
                        _scaledZoneRed[index] = ScaleChannel(Clamp((int)Math.Round(_zoneRed[index])), brightness);
                        _scaledZoneGreen[index] = ScaleChannel(Clamp((int)Math.Round(_zoneGreen[index])), brightness);
                        _scaledZoneBlue[index] = ScaleChannel(Clamp((int)Math.Round(_zoneBlue[index])), brightness);
                    }
                    _hasLiveColors = true;

                    // Returning here still keeps the freshly smoothed colors visible to the
                    // getters; it only skips output and commit. The 2-second limit forces a resend
                    // even when nothing changes.
                    if (!ZonesChanged() && DateTime.UtcNow - _lastSendUtc < TimeSpan.FromSeconds(2)) return;

                    directOutput = _directOutput;

                    // Direct output sends one uniform color, the rounded average of all six scaled
                    // zones.
                    if (directOutput) {
                        uniformRed = AverageChannel(_scaledZoneRed, 0, 6);
                        uniformGreen = AverageChannel(_scaledZoneGreen, 0, 6);
                        uniformBlue = AverageChannel(_scaledZoneBlue, 0, 6);
                    }
                }

                // Device I/O happens outside the lock. The first frame after Start uses SendColor,
                // and later frames use SendLiveColor.
                if (directOutput) {
                    if (primed) _client.SendLiveColor(device, uniformRed, uniformGreen, uniformBlue);
                    else _client.SendColor(device, 70, uniformRed, uniformGreen, uniformBlue);
                }

                lock (_sync) {

                    // Stop may have run during the send; in that case nothing is committed and
                    // _primed stays unchanged.
                    if (!_running) return;

                    _primed = true; CopyScaledToLast(); _lastSendUtc = DateTime.UtcNow;

                    _status = _sampler.CaptureBackend + " | " + _sampler.AdaptiveStatus + " | zes zones via " + (directOutput ? "Govee" : "SimHub") + " | L " + AverageColorHex(3, 6) + " | R " + AverageColorHex(0, 3);

                }

            }

            catch (Exception error) {

                // Errors are logged at most once per 10 seconds; in between, error is cleared so
                // only the status changes.
                lock (_sync) { _status = "Live beeld tijdelijk niet beschikbaar."; if (DateTime.UtcNow >= _nextErrorLogUtc) _nextErrorLogUtc = DateTime.UtcNow.AddSeconds(10); else error = null; }

                if (error != null) _logger.Error("Live Ambilight-frame mislukt.", error);

            }

            finally { Interlocked.Exchange(ref _busy, 0); }

        }



        private void UpdateVehicleIdentity() {

            // The key is polled at most every 2 seconds. A failed or blank read keeps the previous
            // key, which starts as an empty string.
            if (_vehicleIdentity == null || DateTime.UtcNow < _nextVehicleReadUtc) return;

            _nextVehicleReadUtc = DateTime.UtcNow.AddSeconds(2);
            string vehicleKey;

            if (_vehicleIdentity.TryReadVehicleKey(out vehicleKey) && !string.IsNullOrWhiteSpace(vehicleKey)) {

                _vehicleKey = vehicleKey.Trim();

            }

        }



        /// <summary>
        /// Sets every zone array to -1, so the first sample is copied as is and the first frame
        /// always counts as changed.
        /// </summary>
        private void ResetZoneState() {

            _hasLiveColors = false;

            for (var index = 0; index < 6; index++) {

                _zoneRed[index] = -1;
                _zoneGreen[index] = -1;
                _zoneBlue[index] = -1;
                _scaledZoneRed[index] = -1;
                _scaledZoneGreen[index] = -1;
                _scaledZoneBlue[index] = -1;
                _lastZoneRed[index] = -1;
                _lastZoneGreen[index] = -1;
                _lastZoneBlue[index] = -1;

            }

        }



        private bool ZonesChanged() {

            for (var index = 0; index < 6; index++) {

                // A change of 4 or more in any channel of any zone is enough to count as changed.
                if (_lastZoneRed[index] < 0 || Math.Abs(_scaledZoneRed[index] - _lastZoneRed[index]) >= 4 || Math.Abs(_scaledZoneGreen[index] - _lastZoneGreen[index]) >= 4 || Math.Abs(_scaledZoneBlue[index] - _lastZoneBlue[index]) >= 4) return true;

            }

            return false;

        }



        private void CopyScaledToLast() {

            for (var index = 0; index < 6; index++) {
                _lastZoneRed[index] = _scaledZoneRed[index];
                _lastZoneGreen[index] = _scaledZoneGreen[index];
                _lastZoneBlue[index] = _scaledZoneBlue[index];
            }

        }



        private string AverageColorHex(int start, int end) {
            return ToHex(AverageChannel(_scaledZoneRed, start, end), AverageChannel(_scaledZoneGreen, start, end), AverageChannel(_scaledZoneBlue, start, end));
        }

        /// <summary>
        /// Negative entries, such as the -1 reset marker, count as 0 but still add to the divisor;
        /// an empty range returns 0.
        /// </summary>
        private static int AverageChannel(int[] values, int start, int end) {
            var sum = 0;
            var count = 0;
            for (var index = start; index < end; index++) {
                sum += Math.Max(0, values[index]);
                count++;
            }
            return count == 0 ? 0 : (int)Math.Round((double)sum / count);
        }



        private static int Clamp(int value) { return Math.Max(0, Math.Min(255, value)); }

        /// <summary>
        /// Example: value 200 at brightness 70 gives round(140.0) = 140. Brightness goes through
        /// the same 10 to 100 clamp, so 0 still keeps 10%.
        /// </summary>
        internal static int ScaleChannel(int value, int brightness) { return Clamp((int)Math.Round((Clamp(value) * ClampPercent(brightness)) / 100.0)); }

        internal static Color EnhanceAmbientColor(Color sampled) { return EnhanceAmbientColor(sampled, AmbientSceneRegime.Transition); }

        /// <summary>
        /// Colors whose brightest channel is below 12 become black. Otherwise the brightest channel
        /// is lifted by a gamma curve, the other channels are scaled by the same factor, and each
        /// channel is then pushed further below the brightest by the regime's separation factor.
        /// Example with the default regime on (100, 40, 20): the target is 139, scaling gives (139,
        /// 56, 28), and separation gives (139, 19, 0).
        /// </summary>
        internal static Color EnhanceAmbientColor(Color sampled, AmbientSceneRegime regime) {
            var cinematicMaximum = Math.Max(sampled.R, Math.Max(sampled.G, sampled.B));
            if (cinematicMaximum < 12) return Color.Black;

            double gamma;
            double separation;
            double envelope;
            switch (regime) {
                case AmbientSceneRegime.Night:
                    gamma = 0.56; separation = 1.62; envelope = 1.00; break;
                case AmbientSceneRegime.Day:
                    gamma = 0.72; separation = 1.35; envelope = 1.00; break;
                case AmbientSceneRegime.Garage:
                    // Garage is the only regime whose envelope is below 1, so it caps the lifted
                    // maximum at 82% of the curve.
                    gamma = 0.78; separation = 1.28; envelope = 0.82; break;
                default:
                    gamma = 0.65; separation = 1.45; envelope = 1.00; break;
            }
            var cinematicTarget = Clamp((int)Math.Round(255.0 * Math.Pow(cinematicMaximum / 255.0, gamma) * envelope));
            var chromaScale = (double)cinematicTarget / cinematicMaximum;
            var red = Clamp((int)Math.Round(sampled.R * chromaScale));
            var green = Clamp((int)Math.Round(sampled.G * chromaScale));
            var blue = Clamp((int)Math.Round(sampled.B * chromaScale));
            var maximum = Math.Max(red, Math.Max(green, blue));
            return Color.FromArgb(SeparateChannel(red, maximum, separation), SeparateChannel(green, maximum, separation), SeparateChannel(blue, maximum, separation));
        }

        /// <summary>
        /// Equal channels stay equal, and channels below the maximum are spread away from it;
        /// results below 0 clamp to 0.
        /// </summary>
        private static int SeparateChannel(int channel, int maximum, double separation) { return Clamp((int)Math.Round(maximum - ((maximum - channel) * separation))); }

        /// <summary>
        /// Converts a per-250-ms response into a per-interval factor, 1 - (1 - r)^(interval/250),
        /// so the speed in real time does not depend on the tick rate. A responsiveness of 100
        /// always gives 1, meaning colors jump immediately.
        /// </summary>
        internal static double ResponseForInterval(int responsiveness, int intervalMilliseconds) {
            double normalized = ClampPercent(responsiveness) / 100.0;
            if (normalized >= 1) return 1;
            var safeInterval = Math.Max(1, intervalMilliseconds);
            return 1.0 - Math.Pow(1.0 - normalized, safeInterval / (double)PreviousCaptureIntervalMilliseconds);
        }

        private static int ClampPercent(int value) { return Math.Max(10, Math.Min(100, value)); }

        /// <summary>
        /// A negative red means the zone is unset, so the sample is adopted directly. Otherwise
        /// each channel moves the response fraction toward the sample.
        /// </summary>
        internal static void Smooth(Color sampled, double response, ref double red, ref double green, ref double blue) {

            if (red < 0) { red = sampled.R; green = sampled.G; blue = sampled.B; return; }
            var sourceLuma = ((54.0 * red) + (183.0 * green) + (19.0 * blue)) / 256.0;
            var targetLuma = ((54.0 * sampled.R) + (183.0 * sampled.G) + (19.0 * sampled.B)) / 256.0;
            var dominantChanged = DominantChannel(red, green, blue) != DominantChannel(sampled.R, sampled.G, sampled.B) && ChannelRange(red, green, blue) >= 30 && ChannelRange(sampled.R, sampled.G, sampled.B) >= 30;
            var effectiveResponse = response;
            // Darkening by more than 5 luma units is slowed to 70% of the response, capped at
            // 0.38, unless both colors have a channel spread of at least 30 and a different
            // dominant channel. Example: 0.055 becomes about 0.0385.
            if (!dominantChanged && targetLuma < sourceLuma - 5) effectiveResponse = Math.Min(0.38, response * 0.7);
            red = red + ((sampled.R - red) * effectiveResponse);
            green = green + ((sampled.G - green) * effectiveResponse);

            blue = blue + ((sampled.B - blue) * effectiveResponse);

        }

        private static int DominantChannel(double red, double green, double blue) {
            if (red >= green && red >= blue) return 0;
            return green >= blue ? 1 : 2;
        }

        private static double ChannelRange(double red, double green, double blue) { return Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue)); }

        /// <summary>
        /// Produces an opaque ARGB string; each channel is clamped to 0 to 255 before formatting.
        /// </summary>
        private static string ToHex(int red, int green, int blue) { return "#FF" + Clamp(red).ToString("X2") + Clamp(green).ToString("X2") + Clamp(blue).ToString("X2"); }

        /// <summary>
        /// Stops without switching the lights off, then releases the sampler.
        /// </summary>
        public void Dispose() {

            Stop(false);
            _sampler.Dispose();

        }

    }

}
