/*
 * Turns each captured screen frame into six edge-zone colours while learning which parts of the
 * picture are a static cockpit, so that those parts stop driving the lights. Analyze copies the
 * bitmap's pixels and then runs four steps in a fixed order: it sizes the block grid, applies any
 * queued mask profile, updates the per-block motion and mask model, and builds the weighted zone
 * colours. The last step reuses the block sums that the model update just filled for the same
 * frame. A sticky detector classifies the smoothed brightness statistics as day, night, garage or
 * transition. A small JSON store keeps one mask per vehicle key. ExportProfile produces snapshots
 * in the shape Save accepts, and TryLoad yields snapshots in the shape QueueProfile accepts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Ambilight
{
    // Adaptive cockpit presence is learned over 90 driving frames that
    // separate static cockpit blocks from changing scenery. An imported
    // profile applies immediately and is then checked against 45 further
    // driving frames; a mismatch discards it and learning restarts.
    sealed class AdaptiveCockpitAnalyzer
    {
        /// <summary>
        /// Only frames analysed with driving set count toward this total. Until it is reached,
        /// TrackWeightForPixel gives every pixel full weight and ExportProfile returns null.
        /// </summary>
        internal const int LearningFrames = 90;
        internal const int ProfileValidationFrames = 45;
        /// <summary>
        /// A 40 by 15 grid gives at most 600 blocks, which is the same limit that QueueProfile and
        /// the profile store enforce on weight arrays.
        /// </summary>
        const int PreferredColumns = 40;
        const int PreferredRows = 15;
        /// <summary>
        /// Each bin covers four luma levels, so 64 bins span 0 to 255.
        /// </summary>
        const int ExposureHistogramBins = 64;
        /// <summary>
        /// Six zones of 64 bins each, stored flat so that zone z starts at z * 64. The histogram is
        /// rebuilt from zero on every frame.
        /// </summary>
        readonly double[] _zoneExposureHistogram = new double[6 * ExposureHistogramBins];
        /// <summary>
        /// Smoothed 12th and 88th luma percentiles per zone. They are set directly on a zone's
        /// first frame, which the seeded flags record, and eased toward new values after that.
        /// </summary>
        readonly double[] _zoneExposureLow = new double[6];
        readonly double[] _zoneExposureHigh = new double[6];
        readonly bool[] _zoneExposureSeeded = new bool[6];
        readonly AmbientSceneRegimeDetector _sceneDetector = new AmbientSceneRegimeDetector();

        int _columns;
        int _rows;
        int _blockCount;
        /// <summary>
        /// Smoothed per-block motion in the range 0..1. It is updated only on driving frames and
        /// feeds the stability score behind the mask.
        /// </summary>
        double[] _motionEma;
        /// <summary>
        /// This frame's raw motion per block. TrackWeightForPixel uses it to release the mask on a
        /// block that is visibly changing right now.
        /// </summary>
        double[] _currentMotion;
        /// <summary>
        /// Cockpit confidence per block in the range 0..1. A value near 1 means the block is a
        /// static lower part of the screen and its pixels are suppressed.
        /// </summary>
        double[] _maskWeight;
        /// <summary>
        /// Previous frame's block luma and colour differences. They are kept on every frame,
        /// driving or not, so that motion always compares adjacent frames.
        /// </summary>
        byte[] _previousLuma;
        short[] _previousRedMinusGreen;
        short[] _previousBlueMinusGreen;
        /// <summary>
        /// Per-frame channel sums and pixel counts per block. They are cleared and refilled in
        /// UpdateBlockModel and then read again by BlockColourSupport within the same Analyze call.
        /// </summary>
        int[] _sumRed;
        int[] _sumGreen;
        int[] _sumBlue;
        int[] _sampleCount;
        bool _hasPrevious;
        int _drivingFrames;
        /// <summary>
        /// A queued profile waits here until the next Analyze call, because it can only be checked
        /// against the grid once EnsureBuffers has sized it for that frame.
        /// </summary>
        CockpitMaskSnapshot _pendingProfile;
        /// <summary>
        /// Holds the imported weights while they are being validated. It is non-null only between a
        /// successful import and the end of the 45-frame check.
        /// </summary>
        double[] _importedMask;
        int _profileValidationFrames;
        bool _profileRejected;

        public bool ProfileUnderValidation { get { return _pendingProfile != null || _importedMask != null; } }

        /// <summary>
        /// Reading the flag also clears it, so each rejection is reported exactly once.
        /// </summary>
        public bool ConsumeProfileRejected() { bool result = _profileRejected; _profileRejected = false; return result; }

        public bool MaskReady { get { return _drivingFrames >= LearningFrames; } }
        /// <summary>
        /// For example, 45 driving frames give 45 * 100 / 90 = 50 percent. The value is capped at
        /// 100 once learning is complete.
        /// </summary>
        public int LearningPercent { get { return Math.Min(100, (int)Math.Round(_drivingFrames * 100d / LearningFrames)); } }
        public int ActiveMaskBlocks
        {
            get
            {
                if (_maskWeight == null) return 0;
                int count = 0;
                // The 0.52 cutoff matches the threshold that ValidateImportedProfile uses to
                // decide which imported blocks count as masked.
                for (int i = 0; i < _maskWeight.Length; i++) if (_maskWeight[i] >= 0.52) count++;
                return count;
            }
        }
        public AmbientSceneRegime SceneRegime { get { return _sceneDetector.Regime; } }
        public string SceneStatus { get { return _sceneDetector.StatusLabel; } }

        public ScreenZoneColors Analyze(Bitmap bitmap, bool driving)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            // The check ensures the bitmap is at least four pixels in each direction.
            if (bitmap.Width < 4 || bitmap.Height < 4) throw new ArgumentException("De adaptieve testafbeelding is te klein.", "bitmap");
            Rectangle bounds = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Requesting 32bpp ARGB fixes the memory layout to four bytes per pixel in blue,
            // green, red, alpha order, which every pixel index in this class relies on.
            BitmapData data = bitmap.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Rows are copied and indexed using the absolute stride, so row y starts at y *
                // stride in the copied buffer.
                int stride = Math.Abs(data.Stride);
                byte[] pixels = new byte[stride * bitmap.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                // The grid must exist before a profile is compared with it. The block sums filled
                // by UpdateBlockModel are read again by BuildSoftZones, so these calls cannot be
                // reordered.
                EnsureBuffers(bitmap.Width, bitmap.Height);
                ApplyPendingProfile();
                UpdateBlockModel(pixels, stride, bitmap.Width, bitmap.Height, driving);
                return BuildSoftZones(pixels, stride, bitmap.Width, bitmap.Height);
            }
            finally { bitmap.UnlockBits(data); }
        }

        /// <summary>
        /// Every buffer is dropped, so the next Analyze call reallocates the grid and learning
        /// starts again from zero driving frames.
        /// </summary>
        public void ResetForVehicle()
        {
            _columns = 0; _rows = 0; _blockCount = 0; _motionEma = null; _currentMotion = null; _maskWeight = null;
            _previousLuma = null; _previousRedMinusGreen = null; _previousBlueMinusGreen = null;
            _sumRed = null; _sumGreen = null; _sumBlue = null; _sampleCount = null; _hasPrevious = false;
            _drivingFrames = 0; _pendingProfile = null; _importedMask = null; _profileValidationFrames = 0; _profileRejected = false;
            _sceneDetector.Reset();
            Array.Clear(_zoneExposureLow, 0, _zoneExposureLow.Length);
            Array.Clear(_zoneExposureHigh, 0, _zoneExposureHigh.Length);
            Array.Clear(_zoneExposureSeeded, 0, _zoneExposureSeeded.Length);
        }

        /// <summary>
        /// Only the profile's own shape is checked here, against the 600-block limit. Whether it
        /// fits the current grid is decided later in ApplyPendingProfile. A rejected argument
        /// leaves any previously queued profile in place.
        /// </summary>
        public bool QueueProfile(CockpitMaskSnapshot profile)
        {
            if (profile == null || profile.Columns < 4 || profile.Rows < 4 || profile.Weights == null ||
                profile.Weights.Length != profile.Columns * profile.Rows || profile.Weights.Length > 600) return false;
            _pendingProfile = profile;
            _profileRejected = false;
            return true;
        }

        /// <summary>
        /// Weights are quantised to bytes. For example, a weight of 0.52 becomes round(132.6) =
        /// 133, and importing that gives back 133 / 255 ≈ 0.5216.
        /// </summary>
        public CockpitMaskSnapshot ExportProfile()
        {
            if (!MaskReady || _maskWeight == null || _maskWeight.Length != _blockCount) return null;
            byte[] weights = new byte[_blockCount];
            for (int i = 0; i < weights.Length; i++) weights[i] = (byte)Math.Round(255 * Clamp01(_maskWeight[i]));
            return new CockpitMaskSnapshot(_columns, _rows, weights);
        }

        void ApplyPendingProfile()
        {
            if (_pendingProfile == null) return;
            CockpitMaskSnapshot profile = _pendingProfile;
            _pendingProfile = null;
            // A grid mismatch, such as a profile learned at a different capture size, discards the
            // profile and raises the rejection flag without touching the current mask.
            if (profile.Columns != _columns || profile.Rows != _rows || profile.Weights.Length != _blockCount)
            {
                _profileRejected = true;
                return;
            }
            _importedMask = new double[_blockCount];
            for (int i = 0; i < _blockCount; i++)
            {
                double weight = profile.Weights[i] / 255d;
                _maskWeight[i] = weight;
                _importedMask[i] = weight;
            }
            // Marking learning as complete makes the imported mask apply from this same frame
            // onward. Setting the counter nonzero also prevents UpdateBlockModel from reseeding
            // the motion average.
            _drivingFrames = LearningFrames;
            _profileValidationFrames = 0;
        }

        void EnsureBuffers(int width, int height)
        {
            // Very small images get one block per pixel column or row. For example, a
            // 30-pixel-wide image gets 30 columns.
            int columns = Math.Min(PreferredColumns, width);
            int rows = Math.Min(PreferredRows, height);
            // Any change in grid size reallocates everything, resets the driving-frame count and
            // zeroes the mask. A resolution change that keeps the same grid keeps what has been
            // learned.
            if (columns == _columns && rows == _rows && _motionEma != null) return;
            _columns = columns;
            _rows = rows;
            _blockCount = columns * rows;
            _motionEma = new double[_blockCount];
            _currentMotion = new double[_blockCount];
            _maskWeight = new double[_blockCount];
            _previousLuma = new byte[_blockCount];
            _previousRedMinusGreen = new short[_blockCount];
            _previousBlueMinusGreen = new short[_blockCount];
            _sumRed = new int[_blockCount];
            _sumGreen = new int[_blockCount];
            _sumBlue = new int[_blockCount];
            _sampleCount = new int[_blockCount];
            _hasPrevious = false;
            _drivingFrames = 0;
        }

        void UpdateBlockModel(byte[] pixels, int stride, int width, int height, bool driving)
        {
            Array.Clear(_sumRed, 0, _sumRed.Length);
            Array.Clear(_sumGreen, 0, _sumGreen.Length);
            Array.Clear(_sumBlue, 0, _sumBlue.Length);
            Array.Clear(_sampleCount, 0, _sampleCount.Length);
            for (int y = 0; y < height; y++)
            {
                // Pixels map to blocks by proportional integer division. For example, with a width
                // of 1920 and 40 columns, x = 1000 falls in column 1000 * 40 / 1920 = 20. The Min
                // keeps the last row and column in range.
                int row = Math.Min(_rows - 1, y * _rows / height);
                int rowIndex = y * stride;
                for (int x = 0; x < width; x++)
                {
                    int column = Math.Min(_columns - 1, x * _columns / width);
                    int block = row * _columns + column;
                    int pixel = rowIndex + x * 4;
                    _sumBlue[block] += pixels[pixel];
                    _sumGreen[block] += pixels[pixel + 1];
                    _sumRed[block] += pixels[pixel + 2];
                    _sampleCount[block]++;
                }
            }

            // Frame-wide and top-band luma, plus the share of bright pixels, are weighted by pixel
            // count and passed to the scene detector.
            long frameLuma = 0; long topLuma = 0; int topSamples = 0; long brightSamples = 0; long frameSamples = 0;
            for (int i = 0; i < _blockCount; i++)
            {
                int n = Math.Max(1, _sampleCount[i]);
                int red = _sumRed[i] / n;
                int green = _sumGreen[i] / n;
                int blue = _sumBlue[i] / n;
                int luma = Luminance(red, green, blue);
                frameLuma += (long)luma * n; frameSamples += n;
                int blockRow = i / _columns;
                // The top band is the upper two fifths of the rows, with at least one row. With 15
                // rows, that is rows 0 to 5.
                if (blockRow < Math.Max(1, _rows * 2 / 5)) { topLuma += (long)luma * n; topSamples += n; }
                if (luma >= 165) brightSamples += n;
                int redMinusGreen = red - green;
                int blueMinusGreen = blue - green;
                // With no previous frame to compare against, every block counts as fully moving.
                double motion = 1d;
                if (_hasPrevious)
                {
                    // A luma change of 28, or a combined colour-difference change of 96, saturates
                    // the motion value. For example, a luma change of 14 plus a colour change of
                    // 48 gives 0.5 + 0.5 = 1.
                    double lumaDelta = Math.Abs(luma - _previousLuma[i]) / 28d;
                    double colourDelta = (Math.Abs(redMinusGreen - _previousRedMinusGreen[i]) +
                        Math.Abs(blueMinusGreen - _previousBlueMinusGreen[i])) / 96d;
                    motion = Clamp01(lumaDelta + colourDelta);
                }
                _currentMotion[i] = motion;
                if (driving)
                {
                    // The first driving frame seeds every average at 1, so a block has to show
                    // stillness over many frames before it can be masked. After that, each frame
                    // moves the average 10 percent toward the new motion value.
                    if (_drivingFrames == 0) _motionEma[i] = 1d;
                    else _motionEma[i] += (motion - _motionEma[i]) * 0.10d;

                    int row = i / _columns;
                    double normalizedY = (row + 0.5d) / _rows;
                    // Rows above 38 percent of the height get a prior of 0 and can never be
                    // masked. Rows below 70 percent get a prior of 1. For example, with 15 rows,
                    // row 12 has its centre at 0.83 and gets the full prior.
                    double lowerPrior = SmoothStep(0.38d, 0.70d, normalizedY);
                    // A block whose average motion is at most 0.025 scores 1 as stable, and one at
                    // 0.16 or above scores 0.
                    double stableScore = 1d - SmoothStep(0.025d, 0.16d, _motionEma[i]);
                    double target = lowerPrior * stableScore;
                    // The mask moves 4 percent of the way toward its target on each driving frame.
                    // Non-driving frames leave both the mask and the motion average unchanged.
                    _maskWeight[i] += (target - _maskWeight[i]) * 0.040d;
                }
                _previousLuma[i] = (byte)luma;
                _previousRedMinusGreen[i] = (short)redMinusGreen;
                _previousBlueMinusGreen[i] = (short)blueMinusGreen;
            }
            _hasPrevious = true;
            _sceneDetector.Update(frameLuma / (double)Math.Max(1L, frameSamples), topLuma / (double)Math.Max(1L, topSamples), brightSamples / (double)Math.Max(1L, frameSamples), driving);
            if (driving && _drivingFrames < LearningFrames) _drivingFrames++;
            // Validation frames are counted only while driving, so parked or menu time does not
            // use up the 45-frame window.
            if (driving && _importedMask != null) ValidateImportedProfile();
        }

        void ValidateImportedProfile()
        {
            _profileValidationFrames++;
            if (_profileValidationFrames < ProfileValidationFrames) return;

            // After the held-out window, compare the mask learned since import
            // with the imported one so a mismatching profile cannot keep
            // masking the screen.
            double error = 0d;
            int imported = 0;
            int matched = 0;
            int i;
            for (i = 0; i < _blockCount; i++)
            {
                error += Math.Abs(_maskWeight[i] - _importedMask[i]);
                if (_importedMask[i] >= 0.52)
                {
                    imported++;
                    if (_maskWeight[i] >= 0.40) matched++;
                }
            }
            // A profile is accepted when the mean absolute difference is at most 0.28 and at least
            // 55 percent of the imported masked blocks still reach 0.40. A profile with no masked
            // blocks counts as fully covered. In both cases the imported copy is then dropped, so
            // the check runs only once.
            double meanError = error / Math.Max(1, _blockCount);
            double importedCoverage = imported == 0 ? 1d : matched / (double)imported;
            _importedMask = null;
            _profileValidationFrames = 0;
            if (meanError <= 0.28d && importedCoverage >= 0.55) return;

            // A rejected profile loses its mask immediately and learning
            // starts over.
            Array.Clear(_motionEma, 0, _motionEma.Length);
            // Clearing the counter makes the next driving frame reseed the motion averages at 1,
            // so learning really does start over.
            Array.Clear(_maskWeight, 0, _maskWeight.Length);
            _drivingFrames = 0;
            _profileRejected = true;
        }

        ScreenZoneColors BuildSoftZones(byte[] pixels, int stride, int width, int height)
        {
            // Two passes run over the pixels. The first builds per-zone luma histograms and the
            // weighted frame luma. The second uses that average to accumulate weighted squared
            // colours. Zones 0 to 2 are the left side from top to bottom, and zones 3 to 5 are the
            // right side.
            Array.Clear(_zoneExposureHistogram, 0, _zoneExposureHistogram.Length);
            double frameLuma = 0d, frameWeight = 0d;
            for (int y = 0; y < height; y++)
            {
                int rowIndex = y * stride;
                double normalizedY = (y + 0.5d) / height;
                int verticalFirst, verticalSecond;
                double verticalFirstWeight, verticalSecondWeight;
                VerticalBlend(normalizedY, out verticalFirst, out verticalSecond, out verticalFirstWeight, out verticalSecondWeight);
                for (int x = 0; x < width; x++)
                {
                    int pixel = rowIndex + x * 4;
                    int blue = pixels[pixel], green = pixels[pixel + 1], red = pixels[pixel + 2];
                    int localLuma = Luminance(red, green, blue);
                    // The histogram weight leaves out VisualWeight and uses only the mask, the
                    // spatial priority and a darkness gate. Pixels with luma below 7 contribute
                    // nothing.
                    double sample = TrackWeightForPixel(x, y, width, height) * SpatialPriority(x, y, width, height) * SmoothStep(7d, 30d, localLuma);
                    frameLuma += localLuma * sample; frameWeight += sample;
                    double normalizedX = (x + 0.5d) / width;
                    // Pixels between 34 and 66 percent of the width are crossfaded between the
                    // left and right zones. Pixels outside that band belong entirely to one side.
                    double rightBlend = SmoothStep(0.34d, 0.66d, normalizedX);
                    double leftBlend = 1d - rightBlend;
                    AddExposureSample(verticalFirst, leftBlend * verticalFirstWeight * sample, localLuma);
                    AddExposureSample(verticalSecond, leftBlend * verticalSecondWeight * sample, localLuma);
                    AddExposureSample(3 + verticalFirst, rightBlend * verticalFirstWeight * sample, localLuma);
                    AddExposureSample(3 + verticalSecond, rightBlend * verticalSecondWeight * sample, localLuma);
                }
            }
            UpdateZoneExposure();
            // This is the masked, priority-weighted mean brightness. It falls to 0 when almost no
            // pixel carries weight, for example on a black frame.
            int averageLuma = frameWeight < 0.001d ? 0 : (int)Math.Round(frameLuma / frameWeight);
            double[] redSquared = new double[6];
            double[] greenSquared = new double[6];
            double[] blueSquared = new double[6];
            double[] totalWeight = new double[6];

            for (int y = 0; y < height; y++)
            {
                int rowIndex = y * stride;
                double normalizedY = (y + 0.5d) / height;
                int verticalFirst, verticalSecond;
                double verticalFirstWeight, verticalSecondWeight;
                VerticalBlend(normalizedY, out verticalFirst, out verticalSecond, out verticalFirstWeight, out verticalSecondWeight);
                for (int x = 0; x < width; x++)
                {
                    int pixel = rowIndex + x * 4;
                    int blue = pixels[pixel], green = pixels[pixel + 1], red = pixels[pixel + 2];
                    double mask = TrackWeightForPixel(x, y, width, height);
                    double spatialPriority = SpatialPriority(x, y, width, height);
                    double normalizedX = (x + 0.5d) / width;
                    double rightBlend = SmoothStep(0.34d, 0.66d, normalizedX);
                    double leftBlend = 1d - rightBlend;
                    double weight = VisualWeight(red, green, blue, averageLuma) * mask * spatialPriority;
                    // Strongly coloured pixels surrounded by grey blocks are damped by up to 55
                    // percent.
                    weight *= BlockColourSupport(x, y, width, height, red, green, blue);
                    AddZone(verticalFirst, leftBlend * verticalFirstWeight * weight, red, green, blue, redSquared, greenSquared, blueSquared, totalWeight);
                    AddZone(verticalSecond, leftBlend * verticalSecondWeight * weight, red, green, blue, redSquared, greenSquared, blueSquared, totalWeight);
                    AddZone(3 + verticalFirst, rightBlend * verticalFirstWeight * weight, red, green, blue, redSquared, greenSquared, blueSquared, totalWeight);
                    AddZone(3 + verticalSecond, rightBlend * verticalSecondWeight * weight, red, green, blue, redSquared, greenSquared, blueSquared, totalWeight);
                }
            }
            return new ScreenZoneColors(
                ApplyAdaptiveExposure(ZoneColor(0, redSquared, greenSquared, blueSquared, totalWeight), 0),
                ApplyAdaptiveExposure(ZoneColor(1, redSquared, greenSquared, blueSquared, totalWeight), 1),
                ApplyAdaptiveExposure(ZoneColor(2, redSquared, greenSquared, blueSquared, totalWeight), 2),
                ApplyAdaptiveExposure(ZoneColor(3, redSquared, greenSquared, blueSquared, totalWeight), 3),
                ApplyAdaptiveExposure(ZoneColor(4, redSquared, greenSquared, blueSquared, totalWeight), 4),
                ApplyAdaptiveExposure(ZoneColor(5, redSquared, greenSquared, blueSquared, totalWeight), 5));
        }

        void AddExposureSample(int zone, double weight, int luma)
        {
            if (weight <= 0d) return;
            // For example, luma 200 falls into bin 200 * 64 / 256 = 50.
            int bin = Math.Min(ExposureHistogramBins - 1, Math.Max(0, luma) * ExposureHistogramBins / 256);
            _zoneExposureHistogram[zone * ExposureHistogramBins + bin] += weight;
        }

        void UpdateZoneExposure()
        {
            for (int zone = 0; zone < 6; zone++)
            {
                // Zones whose histograms are empty report 0 for both percentiles.
                double low = ExposurePercentile(zone, 0.12d), high = ExposurePercentile(zone, 0.88d);
                if (!_zoneExposureSeeded[zone]) { _zoneExposureLow[zone] = low; _zoneExposureHigh[zone] = high; _zoneExposureSeeded[zone] = true; continue; }
                // The exposure range widens quickly and narrows slowly, so a
                // genuine scene change is followed without pixel churn.
                double lowRate = low < _zoneExposureLow[zone] ? 0.18d : 0.012d;
                // A widening step covers 18 percent of the gap and a narrowing step covers 1.2
                // percent.
                double highRate = high > _zoneExposureHigh[zone] ? 0.18d : 0.012d;
                _zoneExposureLow[zone] += (low - _zoneExposureLow[zone]) * lowRate;
                _zoneExposureHigh[zone] += (high - _zoneExposureHigh[zone]) * highRate;
            }
        }

        double ExposurePercentile(int zone, double percentile)
        {
            int baseIndex = zone * ExposureHistogramBins;
            double total = 0d;
            for (int i = 0; i < ExposureHistogramBins; i++) total += _zoneExposureHistogram[baseIndex + i];
            if (total <= 0.001d) return 0d;
            double target = total * percentile, cumulative = 0d;
            // The result is the centre of the first bin whose cumulative weight reaches the
            // target. For example, bin 50 returns 50.5 * 4 = 202.
            for (int i = 0; i < ExposureHistogramBins; i++) { cumulative += _zoneExposureHistogram[baseIndex + i]; if (cumulative >= target) return (i + 0.5d) * 256d / ExposureHistogramBins; }
            return 255d;
        }

        Color ApplyAdaptiveExposure(Color color, int zone)
        {
            if (!_zoneExposureSeeded[zone]) return color;
            int luma = Luminance(color.R, color.G, color.B);
            if (luma <= 0) return Color.Black;
            double low = _zoneExposureLow[zone], high = _zoneExposureHigh[zone], span = high - low;
            // Ranges narrower than 12 luma levels are left uncorrected, which avoids extreme gain
            // on flat scenes.
            if (span < 12d) return color;
            double normalized = Clamp01((luma - low) / span);
            // A mild midtone lift opens a softly dark active scene. The output
            // remains luminance-bounded, so bright road content is not washed.
            double liftedTarget = 255d * Math.Pow(normalized, 0.72d);
            // The target is never below the input luma, so this step only brightens. For example,
            // with a range of 40 to 200 and a luma of 80, normalized is 0.25, the lifted value is
            // about 94, and the target is 80 + 14 * 0.45 ≈ 86.
            double targetLuma = Math.Max(luma, luma + (liftedTarget - luma) * 0.45d);
            // The gain is capped so that the strongest channel does not exceed 255, which keeps
            // the hue.
            double colorGain = Math.Min(255d / Math.Max(color.R, Math.Max(color.G, color.B)), targetLuma / luma);
            return Color.FromArgb(ClampByte((int)Math.Round(color.R * colorGain)), ClampByte((int)Math.Round(color.G * colorGain)), ClampByte((int)Math.Round(color.B * colorGain)));
        }

        double BlockColourSupport(int x, int y, int width, int height, int red, int green, int blue)
        {
            // Near-grey pixels, with a channel spread below 18, keep full weight without the
            // neighbourhood check.
            int pixelSpread = Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue));
            if (pixelSpread < 18) return 1d;
            int column = Math.Min(_columns - 1, x * _columns / width);
            int row = Math.Min(_rows - 1, y * _rows / height);
            double neighbourhoodSpread = 0d;
            int neighbours = 0;
            // The loop averages chroma spread over the 3 by 3 block neighbourhood, clipped at the
            // grid edges, using this frame's block sums. A mean spread of 5 or less gives 0.45,
            // and 28 or more gives 1.
            for (int r = Math.Max(0, row - 1); r <= Math.Min(_rows - 1, row + 1); r++)
                for (int c = Math.Max(0, column - 1); c <= Math.Min(_columns - 1, column + 1); c++)
                {
                    int index = r * _columns + c;
                    int n = Math.Max(1, _sampleCount[index]);
                    int blockRed = _sumRed[index] / n, blockGreen = _sumGreen[index] / n, blockBlue = _sumBlue[index] / n;
                    neighbourhoodSpread += Math.Max(blockRed, Math.Max(blockGreen, blockBlue)) - Math.Min(blockRed, Math.Min(blockGreen, blockBlue));
                    neighbours++;
                }

            double meanSpread = neighbours == 0 ? 0d : neighbourhoodSpread / neighbours;
            return 0.45d + 0.55d * SmoothStep(5d, 28d, meanSpread);
        }

        double TrackWeightForPixel(int x, int y, int width, int height)
        {
            if (!MaskReady) return 1d;

            int column = Math.Min(_columns - 1, x * _columns / width);
            int row = Math.Min(_rows - 1, y * _rows / height);
            int block = row * _columns + column;
            // Motion of 0.22 or more in the current frame fully releases the block, so something
            // passing in front of a masked area still shows through.
            double movingRelease = SmoothStep(0.04d, 0.22d, _currentMotion[block]);
            double cockpitConfidence = _maskWeight[block] * (1d - movingRelease);
            // Keep a small floor so fully masked blocks still contribute a little.
            return Math.Max(0.025d, 1d - cockpitConfidence * 0.975d);
        }

        static double SpatialPriority(int x, int y, int width, int height)
        {
            double normalizedX = (x + 0.5d) / width;
            double normalizedY = (y + 0.5d) / height;
            // Broadcast activity around a road or replay clock can persist at
            // the frame centre. A sharply softer centre prevents that static
            // programme content from outweighing the moving virtual road field.
            double horizontalOffset = Math.Abs(normalizedX - 0.5d) * 2d;
            // Horizontal priority is 0.45 at the centre and rises to 2.9 at the edges, once the
            // offset from the centre reaches 88 percent of the half-width.
            double horizontalPriority = 0.45d + 2.45d * SmoothStep(0.24d, 0.88d, horizontalOffset);
            // A slight upper bias follows the virtual surface while retaining
            // robust detection when both lower screen corners contain gauges.
            double verticalPriority = 1.0d + 0.45d * (1.0d - SmoothStep(0.18d, 0.68d, normalizedY));
            return horizontalPriority * verticalPriority;
        }

        static void VerticalBlend(double normalizedY, out int first, out int second, out double firstWeight, out double secondWeight)
        {
            // Zone centres sit at 1/6, 1/2 and 5/6 of the height. For example, y = 0.4 gives
            // position 0.7, which means 30 percent to zone 0 and 70 percent to zone 1. Pixels
            // above 1/6 or below 5/6 go wholly to the end zone.
            double position = normalizedY * 3d - 0.5d;
            if (position <= 0d) { first = 0; second = 0; firstWeight = 1d; secondWeight = 0d; return; }
            if (position >= 2d) { first = 2; second = 2; firstWeight = 1d; secondWeight = 0d; return; }
            first = (int)Math.Floor(position);
            second = first + 1;
            secondWeight = position - first;
            firstWeight = 1d - secondWeight;
        }

        static void AddZone(int zone, double weight, int red, int green, int blue, double[] redSquared, double[] greenSquared, double[] blueSquared, double[] totalWeight)
        {
            if (weight <= 0d) return;
            // Squared channels are summed so that ZoneColor can return a root-mean-square colour,
            // which leans toward the brighter pixels.
            redSquared[zone] += red * red * weight;
            greenSquared[zone] += green * green * weight;
            blueSquared[zone] += blue * blue * weight;
            totalWeight[zone] += weight;
        }

        static Color ZoneColor(int zone, double[] redSquared, double[] greenSquared, double[] blueSquared, double[] totalWeight)
        {
            // A zone that received almost no weight returns black.
            if (totalWeight[zone] <= 0.001d) return Color.Black;
            return Color.FromArgb(ClampByte((int)Math.Round(Math.Sqrt(redSquared[zone] / totalWeight[zone]))),
                ClampByte((int)Math.Round(Math.Sqrt(greenSquared[zone] / totalWeight[zone]))),
                ClampByte((int)Math.Round(Math.Sqrt(blueSquared[zone] / totalWeight[zone]))));
        }

        static double VisualWeight(int red, int green, int blue, int averageLuma)
        {
            int maximum = Math.Max(red, Math.Max(green, blue));
            int minimum = Math.Min(red, Math.Min(green, blue));
            int spread = maximum - minimum;
            int luma = Luminance(red, green, blue);
            // Pixels below luma 7 get zero weight, and the gate reaches full strength at luma 30.
            double brightnessGate = SmoothStep(7d, 30d, luma);
            if (brightnessGate <= 0d) return 0d;
            double saturation = maximum <= 0 ? 0d : spread / (double)maximum;
            // Chroma dominates the weight. Pure red (255, 0, 0) has luma 54 and saturation 1,
            // giving about 0.76 + 140 ≈ 140.8, while mid grey 128 gets about 0.90 plus any glow
            // bonus.
            double chroma = Math.Pow(saturation, 1.35d) * SmoothStep(10d, 52d, maximum);
            double weight = 0.65d + luma / 510d;
            // Fixed telemetry gauges can be uniformly bright and therefore look
            // locally uninteresting after section averaging. A small bonus for
            // pixels brighter than the frame preserves dashboard glow without
            // letting daylight reflections dominate dark or saturated content.
            int localDifference = Math.Max(0, luma - averageLuma);
            // The glow bonus is at most 16. It applies only to unsaturated pixels at least 20
            // levels above the frame average and reaches its maximum at 95 levels above.
            double dashboardGlow = (1d - saturation) * 16d * SmoothStep(20d, 95d, localDifference);
            return brightnessGate * (weight + chroma * 140d + dashboardGlow);
        }

        /// <summary>
        /// The integer weights sum to 256, close to the Rec. 709 luma coefficients, so white (255,
        /// 255, 255) maps to 255.
        /// </summary>
        static int Luminance(int red, int green, int blue) { return (54 * red + 183 * green + 19 * blue) / 256; }
        static double SmoothStep(double low, double high, double value)
        {
            // When the bounds are equal or reversed, the function becomes a hard step at the upper
            // bound.
            if (high <= low) return value >= high ? 1d : 0d;
            double t = Clamp01((value - low) / (high - low));
            // This is the cubic smoothstep 3t² - 2t³, with zero slope at both ends.
            return t * t * (3d - 2d * t);
        }
        static double Clamp01(double value) { return Math.Max(0d, Math.Min(1d, value)); }
        static int ClampByte(int value) { return Math.Max(0, Math.Min(255, value)); }

    }

    /// <summary>
    /// Stores the block mask in row-major order, with one byte per block where 255 means fully
    /// masked. The constructor keeps the passed array itself rather than copying it.
    /// </summary>
    sealed class CockpitMaskSnapshot
    {
        public int Columns { get; private set; }
        public int Rows { get; private set; }
        public byte[] Weights { get; private set; }

        public CockpitMaskSnapshot(int columns, int rows, byte[] weights)
        {
            Columns = columns;
            Rows = rows;
            Weights = weights;
        }
    }

    // Regime changes are sticky: a new regime must persist for several frames
    // before it replaces the current one.
    sealed class AmbientSceneRegimeDetector
    {
        AmbientSceneRegime _regime;
        AmbientSceneRegime _candidate;
        int _candidateFrames;
        bool _seeded;
        /// <summary>
        /// These are exponentially smoothed copies of the frame statistics, and classification is
        /// based on them rather than on raw per-frame values.
        /// </summary>
        double _frameLuma;
        double _topLuma;
        double _brightRatio;

        public AmbientSceneRegime Regime { get { return _regime; } }
        public string StatusLabel
        {
            get
            {
                switch (_regime)
                {
                    case AmbientSceneRegime.Day: return "dagmodus";
                    case AmbientSceneRegime.Night: return "nachtmodus";
                    case AmbientSceneRegime.Garage: return "garage/pitboxmodus";
                    default: return "lichtovergang";
                }
            }
        }

        public void Reset()
        {
            _regime = AmbientSceneRegime.Transition; _candidate = AmbientSceneRegime.Transition;
            _candidateFrames = 0; _seeded = false; _frameLuma = 0d; _topLuma = 0d; _brightRatio = 0d;
        }

        public AmbientSceneRegime Update(double frameLuma, double topLuma, double brightRatio, bool driving)
        {
            // The first update takes the values directly. After that, each update moves 8 percent
            // of the way toward the new values.
            if (!_seeded) { _frameLuma = frameLuma; _topLuma = topLuma; _brightRatio = brightRatio; _seeded = true; }
            else
            {
                _frameLuma += (frameLuma - _frameLuma) * 0.08d;
                _topLuma += (topLuma - _topLuma) * 0.08d;
                _brightRatio += (brightRatio - _brightRatio) * 0.08d;
            }
            AmbientSceneRegime next = Classify(driving);
            // Seeing the current regime again cancels any pending candidate, so a switch needs an
            // unbroken run of the new classification.
            if (next == _regime) { _candidate = next; _candidateFrames = 0; return _regime; }
            if (next != _candidate) { _candidate = next; _candidateFrames = 1; return _regime; }

            _candidateFrames++;
            // Entering Garage takes 45 consecutive frames. Leaving Transition or Garage takes 12.
            // Switching between Day and Night takes 24. The first differing frame counts as one of
            // those frames.
            int required = next == AmbientSceneRegime.Garage ? 45 : _regime == AmbientSceneRegime.Transition || _regime == AmbientSceneRegime.Garage ? 12 : 24;
            if (_candidateFrames >= required) { _regime = next; _candidateFrames = 0; }
            return _regime;
        }

        AmbientSceneRegime Classify(bool driving)
        {
            // Only suppress lighting for a genuinely parked pitbox. A dark but
            // active driving screen remains eligible for the night UI. Latching
            // is therefore limited to garage evidence, not arbitrary darkness.
            if (!driving && _frameLuma < 112d) return AmbientSceneRegime.Garage;
            // All three night conditions must hold together: a dark top band, a dark frame
            // overall, and fewer than 32 percent bright pixels.
            if (_topLuma < 78d && _frameLuma < 120d && _brightRatio < 0.32d) return AmbientSceneRegime.Night;
            // A rendered racing scene may contain black or red supporting art.
            // Once the desktop itself is clearly bright, do not let transient
            // dark pixels demote the whole frame back to night.
            if (_topLuma > 112d || _frameLuma > 142d) return AmbientSceneRegime.Day;
            // Values between the night and day thresholds keep the current regime, which gives a
            // hysteresis band. Only from Transition is a direct choice made at a frame luma of 98.
            if (_regime != AmbientSceneRegime.Transition) return _regime;
            return _frameLuma < 98d ? AmbientSceneRegime.Night : AmbientSceneRegime.Day;
        }
    }

    // Cockpit masks are kept per vehicle in a small JSON file in the
    // configuration directory. Unreadable or oversized files count as empty.
    sealed class AmbilightMaskProfileStore
    {
        const int MaximumProfiles = 16;
        const int MaximumFileBytes = 128 * 1024;
        const int MaximumWeights = 600;
        readonly string _path;
        /// <summary>
        /// The serializer's length limit matches the file size cap, so oversized content fails
        /// during serialization or parsing.
        /// </summary>
        readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = MaximumFileBytes };
        readonly IModuleLogger _logger;

        /// <summary>
        /// The logger may be null, and Warn then drops messages.
        /// </summary>
        public AmbilightMaskProfileStore(string configurationDirectory, IModuleLogger logger)
        {
            if (string.IsNullOrWhiteSpace(configurationDirectory)) throw new ArgumentException("De Ambilight-configuratiemap ontbreekt.", "configurationDirectory");
            _path = Path.Combine(configurationDirectory, "cockpit-masks.json");
            _logger = logger;
        }

        public bool TryLoad(string vehicleKey, out CockpitMaskSnapshot profile)
        {
            profile = null;
            if (!ValidKey(vehicleKey)) return false;
            try
            {
                MaskProfileFile file = ReadFile();
                StoredMaskProfile stored;
                if (file.Profiles == null || !file.Profiles.TryGetValue(vehicleKey, out stored) || stored == null ||
                    stored.Columns < 4 || stored.Rows < 4) return false;
                // Invalid Base64 throws, and the catch below turns that into a logged failure.
                byte[] weights = Convert.FromBase64String(stored.WeightsBase64 ?? string.Empty);
                // At least 16 weights are required, the minimum for a 4 by 4 grid, and the count
                // must match the stored grid size exactly.
                if (weights.Length < 16 || weights.Length > MaximumWeights || weights.Length != stored.Columns * stored.Rows) return false;
                profile = new CockpitMaskSnapshot(stored.Columns, stored.Rows, weights);
                return true;
            }
            catch (Exception ex) { Warn("Cockpitmasker kon niet veilig worden gelezen.", ex); return false; }
        }

        public bool Save(string vehicleKey, CockpitMaskSnapshot profile)
        {
            if (!ValidKey(vehicleKey) || profile == null || profile.Weights == null || profile.Weights.Length < 16 || profile.Weights.Length > MaximumWeights ||
                profile.Weights.Length != profile.Columns * profile.Rows) return false;
            try
            {
                MaskProfileFile file = ReadFile();
                if (file.Profiles == null) file.Profiles = new Dictionary<string, StoredMaskProfile>(StringComparer.OrdinalIgnoreCase);
                // Updating an existing key never evicts anything. A new key arriving when 16
                // profiles are already stored replaces the one with the oldest timestamp.
                if (!file.Profiles.ContainsKey(vehicleKey) && file.Profiles.Count >= MaximumProfiles) RemoveOldest(file.Profiles);
                file.SchemaVersion = 1;
                file.Profiles[vehicleKey] = new StoredMaskProfile
                {
                    Columns = profile.Columns,
                    Rows = profile.Rows,
                    WeightsBase64 = Convert.ToBase64String(profile.Weights),
                    UpdatedUtc = DateTime.UtcNow.ToString("o")
                };
                WriteFile(file);
                return true;
            }
            catch (Exception ex) { Warn("Cockpitmasker kon niet veilig worden opgeslagen.", ex); return false; }
        }

        public void Remove(string vehicleKey)
        {
            if (!ValidKey(vehicleKey)) return;
            try
            {
                MaskProfileFile file = ReadFile();
                // The file is rewritten only when an entry was actually removed.
                if (file.Profiles == null || !file.Profiles.Remove(vehicleKey)) return;
                WriteFile(file);
            }
            catch (Exception ex) { Warn("Afgekeurd cockpitmasker kon niet worden verwijderd.", ex); }
        }

        MaskProfileFile ReadFile()
        {
            // A missing file reads as empty, so the first Save creates it.
            if (!File.Exists(_path)) return NewFile();
            FileInfo info = new FileInfo(_path);
            // Ignore an empty or implausibly large file rather than reading it.
            if (info.Length <= 0 || info.Length > MaximumFileBytes) return NewFile();
            // Malformed JSON throws here, and each public caller catches and logs it.
            MaskProfileFile parsed = _json.Deserialize<MaskProfileFile>(File.ReadAllText(_path));
            // A schema mismatch or too many entries is treated as an empty store, so the next Save
            // overwrites the file with only the new entry.
            if (parsed == null || parsed.SchemaVersion != 1 || parsed.Profiles == null || parsed.Profiles.Count > MaximumProfiles) return NewFile();
            return parsed;
        }

        void WriteFile(MaskProfileFile file)
        {
            // Profiles are written to a sibling temporary file first and then swapped in with
            // File.Replace. A partly written file therefore never takes the place of the existing
            // store.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            string json = _json.Serialize(file);
            // The limit is compared against the character count of the JSON string.
            if (json.Length > MaximumFileBytes) throw new InvalidOperationException("Het cockpitmaskerbestand overschrijdt de veilige limiet.");
            string next = _path + ".new";
            File.WriteAllText(next, json);
            if (File.Exists(_path)) File.Replace(next, _path, null);
            else File.Move(next, _path);
        }

        /// <summary>
        /// Keys in a freshly created store are matched without regard to case.
        /// </summary>
        static MaskProfileFile NewFile() { return new MaskProfileFile { SchemaVersion = 1, Profiles = new Dictionary<string, StoredMaskProfile>(StringComparer.OrdinalIgnoreCase) }; }

        static bool ValidKey(string key)
        {
            // Keys must be 3 to 96 characters long and contain no control characters or slashes.
            if (string.IsNullOrWhiteSpace(key) || key.Length < 3 || key.Length > 96) return false;
            for (int i = 0; i < key.Length; i++) if (char.IsControl(key[i]) || key[i] == '/' || key[i] == '\\') return false;
            return true;
        }

        static void RemoveOldest(IDictionary<string, StoredMaskProfile> profiles)
        {
            string oldest = null;
            DateTime oldestTime = DateTime.MaxValue;
            foreach (KeyValuePair<string, StoredMaskProfile> entry in profiles)
            {
                DateTime timestamp;
                // Entries with missing or unparsable timestamps count as the oldest, so they are
                // evicted first. On ties, the first entry found is removed.
                if (entry.Value == null || !DateTime.TryParse(entry.Value.UpdatedUtc, out timestamp)) timestamp = DateTime.MinValue;
                if (oldest == null || timestamp < oldestTime) { oldest = entry.Key; oldestTime = timestamp; }
            }
            if (oldest != null) profiles.Remove(oldest);
        }

        void Warn(string message, Exception exception) { if (_logger != null) _logger.Error(message, exception); }

        /// <summary>
        /// These are plain serializer types whose public getters and setters define the JSON shape
        /// of the store file.
        /// </summary>
        sealed class MaskProfileFile { public int SchemaVersion { get; set; } public Dictionary<string, StoredMaskProfile> Profiles { get; set; } }
        sealed class StoredMaskProfile
        {
            public int Columns { get; set; }
            public int Rows { get; set; }
            public string WeightsBase64 { get; set; }
            public string UpdatedUtc { get; set; }
        }
    }

}
