/*
 * Turns streamed track snapshots into a flat track map and car positions on a 332×292 canvas. A
 * snapshot marked complete is used at once; otherwise points are gathered until they cover most of
 * a lap. The points are projected onto their two widest coordinate axes, scaled, and drawn as
 * eight PNGs, one for each combination of sectors shown in the best colour. Each snapshot's cars
 * are projected onto the same canvas and exposed with readiness, track key, turn count and image
 * paths as named properties. One lock guards all state, and the Unsafe helpers assume the caller
 * holds it. Initialize must run before Start, and UpdateTrackMap does nothing unless the module is
 * running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TrackMap
{
    public sealed class TrackMapModule : IDalroLiaModule, IDalroLiaActivationPreference, IDalroLiaPropertySource, IDalroLiaTrackMapInputSink
    {
        /// <summary>
        /// Canvas size in pixels for the images; car coordinates are also clamped to these bounds.
        /// </summary>
        public const int Width = 332;
        public const int Height = 292;
        /// <summary>
        /// Sets the size of the car slot arrays and the number of Car01..Car40 property groups.
        /// </summary>
        public const int MaximumCars = 40;
        private const int Padding = 18;
        private static readonly Color Sector1Color = Color.FromArgb(103, 232, 249);
        private static readonly Color Sector2Color = Color.FromArgb(250, 204, 21);
        private static readonly Color Sector3Color = Color.FromArgb(251, 113, 133);
        private static readonly Color BestColor = Color.FromArgb(176, 38, 255);
        private static readonly Color BorderColor = Color.FromArgb(38, 50, 68);
        private static readonly Color TurnFillColor = Color.FromArgb(238, 7, 10, 15);
        private static readonly Color TurnBorderColor = Color.FromArgb(34, 211, 238);

        /// <summary>
        /// Updates, property reads and start/stop all lock on this object, so readers never see a
        /// half-updated car table or transform.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Holds points in arrival order while learning; once a map is set it holds them sorted by
        /// progress, which the binary search in ProjectProgressUnsafe depends on.
        /// </summary>
        private readonly List<ModuleTrackMapPoint> _learned = new List<ModuleTrackMapPoint>();
        /// <summary>
        /// Parallel arrays indexed by car slot; slot order comes from UpdateCarsUnsafe, so a player
        /// car, if present, is in slot 0.
        /// </summary>
        private readonly double[] _carX = new double[MaximumCars];
        private readonly double[] _carY = new double[MaximumCars];
        private readonly string[] _carLabel = new string[MaximumCars];
        private readonly bool[] _carVisible = new bool[MaximumCars];
        private readonly bool[] _carPlayer = new bool[MaximumCars];
        /// <summary>
        /// Indexed by sector mask, so entry 5 is the image with sectors 1 and 3 highlighted.
        /// </summary>
        private readonly string[] _imagePaths = new string[8];
        private IModuleContext _context;
        private string _trackKey = string.Empty;
        private bool _running;
        private bool _ready;
        /// <summary>
        /// Axis indices are 0 = X, 1 = Y, 2 = Z; with the minima and scale they make up the
        /// projection that BuildTransformUnsafe sets.
        /// </summary>
        private int _axisA;
        private int _axisB;
        private double _minA;
        private double _minB;
        private double _scale;
        private int _turnCount;

        public TrackMapModule()
        {
            var names = new List<string>
            {
                "DalroLia.TrackMap.Ready", "DalroLia.TrackMap.TrackKey", "DalroLia.TrackMap.TurnCount"
            };
            for (var index = 0; index < 8; index++) names.Add("DalroLia.TrackMap.ImagePath" + index);
            for (var index = 1; index <= MaximumCars; index++)
            {
                // Pads the car number to two digits (Car01, Car40), which GetPropertyValue relies
                // on when it looks for the dot at index 2.
                var prefix = "DalroLia.TrackMap.Car" + index.ToString("00", CultureInfo.InvariantCulture);
                names.Add(prefix + ".X"); names.Add(prefix + ".Y"); names.Add(prefix + ".Label");
                names.Add(prefix + ".Visible"); names.Add(prefix + ".IsPlayer");
            }
            PropertyNames = names.AsReadOnly();
        }

        public IList<string> PropertyNames { get; private set; }
        public bool DefaultEnabled { get { return true; } }

        public ModuleManifest Manifest
        {
            get
            {
                return new ModuleManifest
                {
                    SchemaVersion = 1, ModuleId = "dalrolia.v2.trackmap",
                    DisplayName = "Pitwall TrackMap", Version = "0.2.2",
                    MinimumHubVersion = "0.7.4", EntryAssembly = "RC2.TrackMap.dll",
                    ReleaseChannel = "local-preview", PackageType = "module"
                };
            }
        }

        public void Initialize(IModuleContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            _context = context;
            // Creates the data directory so that later bitmap saves to the image paths have a
            // folder to write into.
            Directory.CreateDirectory(_context.DataDirectory);
            for (var index = 0; index < 8; index++)
                _imagePaths[index] = Path.Combine(_context.DataDirectory, "trackmap-" + index + ".png");
            _context.Logger.Information("Lichte Pitwall-trackmap geinitialiseerd; geen achtergrondlus of netwerk actief.");
        }

        public void Start()
        {
            EnsureInitialized();
            lock (_sync) _running = true;
        }

        public void Stop()
        {
            // Hides all cars on stop; the learned map, transform and ready flag are kept for the
            // next start.
            lock (_sync) { _running = false; ClearCarsUnsafe(); }
        }

        public ModuleHealth GetHealth()
        {
            lock (_sync)
            {
                if (!_running) return ModuleHealth.Stopped("Pitwall TrackMap staat uit.");
                return _ready ? ModuleHealth.Healthy("Driekleurige trackmap is gereed.") : ModuleHealth.Healthy("Trackmap leert de baan zonder achtergrondbelasting.");
            }
        }

        public void UpdateTrackMap(ModuleTrackMapSnapshot snapshot)
        {
            if (snapshot == null) return;
            lock (_sync)
            {
                if (!_running) return;
                // A blank key becomes "unknown-track", and any change of key throws away the
                // learned points and cars before the new points are used.
                var key = string.IsNullOrWhiteSpace(snapshot.TrackKey) ? "unknown-track" : snapshot.TrackKey.Trim();
                if (!string.Equals(_trackKey, key, StringComparison.Ordinal)) ResetTrackUnsafe(key);
                var points = snapshot.TrackPoints;
                if (points != null && points.Count > 0)
                {
                    // A complete map replaces the current one even when one is ready; partial
                    // points are ignored once the map is ready.
                    if (snapshot.MapIsComplete) SetCompleteMapUnsafe(points);
                    else if (!_ready) LearnPointsUnsafe(points);
                }
                // Cars are refreshed on every snapshot, even one without track points.
                UpdateCarsUnsafe(snapshot.Cars);
            }
        }

        public object GetPropertyValue(string propertyName)
        {
            lock (_sync)
            {
                if (propertyName == null) return null;
                if (propertyName == "DalroLia.TrackMap.Ready") return _ready;
                if (propertyName == "DalroLia.TrackMap.TrackKey") return _trackKey;
                if (propertyName == "DalroLia.TrackMap.TurnCount") return _turnCount;
                int imageIndex;
                // Reads the digits after the prefix, so "…ImagePath5" returns entry 5; indices
                // outside 0..7 fall through and end as null.
                if (propertyName.StartsWith("DalroLia.TrackMap.ImagePath", StringComparison.Ordinal) &&
                    int.TryParse(propertyName.Substring("DalroLia.TrackMap.ImagePath".Length), out imageIndex) && imageIndex >= 0 && imageIndex < 8)
                    return _imagePaths[imageIndex];
                if (!propertyName.StartsWith("DalroLia.TrackMap.Car", StringComparison.Ordinal)) return null;
                var suffix = propertyName.Substring("DalroLia.TrackMap.Car".Length);
                var dot = suffix.IndexOf('.');
                int carIndex;
                // Needs exactly two digits before the dot: "Car07.X" passes and "Car7.X" does not;
                // "Car00" becomes index -1, which the next check rejects.
                if (dot != 2 || !int.TryParse(suffix.Substring(0, dot), out carIndex)) return null;
                var index = carIndex - 1;
                if (index < 0 || index >= MaximumCars) return null;
                var property = suffix.Substring(dot + 1);
                if (property == "X") return _carX[index];
                if (property == "Y") return _carY[index];
                if (property == "Label") return _carLabel[index] ?? string.Empty;
                if (property == "Visible") return _carVisible[index];
                if (property == "IsPlayer") return _carPlayer[index];
                return null;
            }
        }

        private void SetCompleteMapUnsafe(IList<ModuleTrackMapPoint> points)
        {
            var valid = ValidPoints(points).OrderBy(point => point.TrackPositionPercent).ToList();
            // Fewer than 24 usable points leaves the existing map, transform and images untouched.
            if (valid.Count < 24) return;
            _learned.Clear(); _learned.AddRange(valid); BuildTransformUnsafe(valid); RenderAllUnsafe(valid); _ready = true;
        }

        private void LearnPointsUnsafe(IList<ModuleTrackMapPoint> points)
        {
            foreach (var point in ValidPoints(points))
            {
                // Skips a point whose progress is within 0.0015 of the last stored point; only the
                // last point is compared, not the whole list.
                if (_learned.Count > 0 && Math.Abs(_learned[_learned.Count - 1].TrackPositionPercent - point.TrackPositionPercent) < 0.0015) continue;
                _learned.Add(point);
                // Caps the buffer at 900 points by dropping the oldest.
                if (_learned.Count > 900) _learned.RemoveAt(0);
            }
            if (_learned.Count < 80) return;
            var progress = _learned.Select(point => point.TrackPositionPercent).OrderBy(value => value).ToList();
            // Starts with the gap across the start line: for points from 0.05 to 0.97 that gap is
            // 0.05 + 1 − 0.97 = 0.08.
            var gap = progress[0] + 1 - progress[progress.Count - 1];
            for (var i = 1; i < progress.Count; i++) gap = Math.Max(gap, progress[i] - progress[i - 1]);
            // Requires the learned points to cover at least 90% of the lap around the circle (the
            // largest gap, the one across the line included, at most 10%), so a partial lap is
            // never rendered as the map.
            if (1 - gap < 0.9) return;
            SetCompleteMapUnsafe(_learned.ToList());
        }

        private static IEnumerable<ModuleTrackMapPoint> ValidPoints(IEnumerable<ModuleTrackMapPoint> points)
        {
            // Drops null points and any point with NaN or infinite coordinates or progress.
            return points.Where(point => point != null && IsFinite(point.X) && IsFinite(point.Y) && IsFinite(point.Z) && IsFinite(point.TrackPositionPercent));
        }

        private void BuildTransformUnsafe(IList<ModuleTrackMapPoint> points)
        {
            var ranges = new double[3];
            // Measures the spread of each axis; the two widest become the drawing plane, so the
            // flattest axis is dropped whichever it is.
            for (var axis = 0; axis < 3; axis++) ranges[axis] = points.Max(p => Coordinate(p, axis)) - points.Min(p => Coordinate(p, axis));
            var axes = Enumerable.Range(0, 3).OrderByDescending(axis => ranges[axis]).Take(2).ToArray();
            _axisA = axes[0]; _axisB = axes[1];
            _minA = points.Min(p => Coordinate(p, _axisA)); _minB = points.Min(p => Coordinate(p, _axisB));
            // The 0.001 floor stops a division by zero when every point shares one coordinate.
            var rangeA = Math.Max(0.001, points.Max(p => Coordinate(p, _axisA)) - _minA);
            var rangeB = Math.Max(0.001, points.Max(p => Coordinate(p, _axisB)) - _minB);
            // Fits the larger range into the padded canvas. For ranges 1000 and 500 the scale is
            // min(296/1000, 256/500) = 0.296, so the map is 296×148 pixels. The minima then move
            // back by (332−296)/2/0.296 ≈ 60.8 and (292−148)/2/0.296 ≈ 243.2 units to centre it.
            _scale = Math.Min((Width - Padding * 2) / rangeA, (Height - Padding * 2) / rangeB);
            var renderedWidth = rangeA * _scale; var renderedHeight = rangeB * _scale;
            _minA -= (Width - renderedWidth) / 2d / _scale; _minB -= (Height - renderedHeight) / 2d / _scale;
        }

        private void RenderAllUnsafe(IList<ModuleTrackMapPoint> points)
        {
            // Sectors count as 0..2 when some point has sector 0 and none has sector 3; otherwise
            // they are read as 1..3.
            var zeroBased = points.Any(point => point.Sector == 0) && !points.Any(point => point.Sector == 3);
            // A profile count above zero is passed to the detector and kept; otherwise the number
            // of detected turns becomes the turn count.
            _turnCount = TrackMapTurnProfiles.ExpectedTurnCount(_trackKey);
            var turnIndices = TrackMapTurnDetector.Detect(points.Select(point => Project(point.X, point.Y, point.Z)).ToList(), _turnCount);
            if (_turnCount <= 0) _turnCount = turnIndices.Count;
            // Bit 0 of the mask stands for sector 1, bit 1 for sector 2 and bit 2 for sector 3;
            // for example, mask 6 draws sectors 2 and 3 in the best colour.
            for (var mask = 0; mask < 8; mask++)
            {
                using (var bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppArgb))
                using (var graphics = Graphics.FromImage(bitmap))
                using (var borderPen = new Pen(BorderColor, 13f))
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias; graphics.Clear(Color.Transparent);
                    borderPen.StartCap = LineCap.Round; borderPen.EndCap = LineCap.Round; borderPen.LineJoin = LineJoin.Round;
                    // The 13 px border pass is drawn first so the 7 px sector lines sit on top,
                    // with turn badges above both.
                    DrawSegments(graphics, points, zeroBased, borderPen, true, mask);
                    DrawSegments(graphics, points, zeroBased, null, false, mask);
                    DrawTurnNumbers(graphics, points, turnIndices);
                    // Overwrites the image file for this mask each time a map is set.
                    bitmap.Save(_imagePaths[mask], ImageFormat.Png);
                }
            }
        }

        private void DrawTurnNumbers(Graphics graphics, IList<ModuleTrackMapPoint> points, IList<int> turnIndices)
        {
            if (turnIndices == null || turnIndices.Count == 0) return;
            // More than 24 turns gives smaller badges and text so they overlap less.
            var diameter = turnIndices.Count > 24 ? 11f : 15f;
            var fontSize = turnIndices.Count > 24 ? 5.5f : 7f;
            using (var fill = new SolidBrush(TurnFillColor))
            using (var border = new Pen(TurnBorderColor, 1.5f))
            using (var text = new SolidBrush(Color.White))
            using (var font = new Font(FontFamily.GenericSansSerif, fontSize, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                for (var turn = 0; turn < turnIndices.Count; turn++)
                {
                    var index = turnIndices[turn];
                    if (index < 0 || index >= points.Count) continue;
                    var point = points[index];
                    var projected = Project(point.X, point.Y, point.Z);
                    var radius = diameter / 2f;
                    // Clamps the badge box so the whole circle stays on the canvas with a 1 px
                    // margin.
                    var circle = new RectangleF((float)Clamp(projected.X - radius, 1, Width - diameter - 1), (float)Clamp(projected.Y - radius, 1, Height - diameter - 1), diameter, diameter);
                    graphics.FillEllipse(fill, circle); graphics.DrawEllipse(border, circle);
                    graphics.DrawString((turn + 1).ToString(CultureInfo.InvariantCulture), font, text, circle, format);
                }
            }
        }

        private void DrawSegments(Graphics graphics, IList<ModuleTrackMapPoint> points, bool zeroBased, Pen fixedPen, bool borderPass, int mask)
        {
            for (var index = 0; index < points.Count; index++)
            {
                // The modulo joins the last point back to the first and closes the loop.
                var current = points[index]; var next = points[(index + 1) % points.Count];
                var start = Project(current.X, current.Y, current.Z); var end = Project(next.X, next.Y, next.Z);
                // Leaves out any segment longer than 35% of 332, about 116 px, so a jump between
                // distant points is not drawn as a straight line.
                if (Distance(start, end) > Math.Max(Width, Height) * 0.35) continue;
                var sector = NormalizeSector(current.Sector, zeroBased);
                // In the border pass no pen is created, and the shared border pen is used instead.
                using (var pen = borderPass ? null : new Pen((mask & (1 << (sector - 1))) != 0 ? BestColor : SectorColor(sector), 7f))
                {
                    var drawPen = borderPass ? fixedPen : pen;
                    drawPen.StartCap = LineCap.Round; drawPen.EndCap = LineCap.Round; drawPen.LineJoin = LineJoin.Round;
                    graphics.DrawLine(drawPen, start, end);
                }
            }
        }

        private void UpdateCarsUnsafe(IList<ModuleTrackMapCar> cars)
        {
            ClearCarsUnsafe(); if (!_ready || cars == null) return;
            // Puts the player first, then cars by position with unknown positions (≤ 0) last, and
            // keeps at most 40.
            var snapshotCars = cars.Where(car => car != null).OrderBy(car => car.IsPlayer ? 0 : 1)
                .ThenBy(car => car.Position <= 0 ? int.MaxValue : car.Position).Take(MaximumCars).ToList();
            for (var index = 0; index < snapshotCars.Count; index++)
            {
                var car = snapshotCars[index];
                // Uses the car's lap progress, placed on the learned line, when it has one;
                // otherwise it projects the car's world coordinates.
                var point = car.HasTrackPosition ? ProjectProgressUnsafe(car.TrackPositionPercent) : Project(car.X, car.Y, car.Z);
                _carX[index] = Clamp(point.X, 0, Width); _carY[index] = Clamp(point.Y, 0, Height);
                // A blank label becomes the position number, or empty when the position is
                // unknown.
                _carLabel[index] = string.IsNullOrWhiteSpace(car.Label) ? (car.Position > 0 ? car.Position.ToString(CultureInfo.InvariantCulture) : string.Empty) : car.Label.Trim();
                _carVisible[index] = true; _carPlayer[index] = car.IsPlayer;
            }
        }

        private PointF ProjectProgressUnsafe(double progress)
        {
            if (_learned.Count == 0) return new PointF();
            // Negative progress becomes 0 and values above 1 wrap, so 1.25 becomes 0.25; exactly 1
            // is left as it is.
            progress = progress < 0 ? 0 : progress > 1 ? progress % 1 : progress;
            var low = 0; var high = _learned.Count - 1;
            // Finds the first index whose progress is at least the target; if every point is
            // lower, low ends one past the end.
            while (low <= high) { var middle = low + (high - low) / 2; if (_learned[middle].TrackPositionPercent < progress) low = middle + 1; else high = middle - 1; }
            var first = Math.Min(_learned.Count - 1, low);
            var second = Math.Max(0, first - 1);
            // Of the point found and the one before it, takes whichever is closer around the lap,
            // using that point's projected position.
            var nearest = CircularProgressDistance(_learned[second].TrackPositionPercent, progress) <= CircularProgressDistance(_learned[first].TrackPositionPercent, progress) ? _learned[second] : _learned[first];
            return Project(nearest.X, nearest.Y, nearest.Z);
        }

        /// <summary>
        /// Distance around the lap circle: 0.98 and 0.02 are 0.96 apart directly but min(0.96,
        /// 0.04) = 0.04.
        /// </summary>
        private static double CircularProgressDistance(double a, double b) { var delta = Math.Abs(a - b); return Math.Min(delta, 1 - Math.Min(1, delta)); }
        /// <summary>
        /// Flips the second axis because image y grows downward.
        /// </summary>
        private PointF Project(double x, double y, double z) { var values = new[] { x, y, z }; return new PointF((float)((values[_axisA] - _minA) * _scale), (float)(Height - (values[_axisB] - _minB) * _scale)); }
        private static double Coordinate(ModuleTrackMapPoint point, int axis) { return axis == 0 ? point.X : axis == 1 ? point.Y : point.Z; }
        /// <summary>
        /// Any sector outside 1..3 after the shift is drawn as sector 1.
        /// </summary>
        private static int NormalizeSector(int sector, bool zeroBased) { var value = zeroBased ? sector + 1 : sector; return value >= 1 && value <= 3 ? value : 1; }
        private static Color SectorColor(int sector) { return sector == 2 ? Sector2Color : sector == 3 ? Sector3Color : Sector1Color; }
        private static double Distance(PointF a, PointF b) { var dx = a.X - b.X; var dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }
        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        private static double Clamp(double value, double min, double max) { return value < min ? min : value > max ? max : value; }
        /// <summary>
        /// Resets learning for the new key; images already on disk stay until the next map is set.
        /// </summary>
        private void ResetTrackUnsafe(string key) { _trackKey = key; _ready = false; _turnCount = 0; _learned.Clear(); ClearCarsUnsafe(); }
        /// <summary>
        /// Clears all 40 slots, so slots left over from a larger field report as hidden.
        /// </summary>
        private void ClearCarsUnsafe() { for (var index = 0; index < MaximumCars; index++) { _carX[index] = 0; _carY[index] = 0; _carLabel[index] = string.Empty; _carVisible[index] = false; _carPlayer[index] = false; } }
        private void EnsureInitialized() { if (_context == null) throw new InvalidOperationException("TrackMap is niet geinitialiseerd."); }
    }
}
