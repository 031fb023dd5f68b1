/*
 * Captures the primary screen into a small bitmap about 160 pixels wide and reduces it to ambient
 * light colours, either for the left and right halves or for six zones. SamplePrimaryScreen first
 * tries the SimHub GPU capture target, falls back to a GDI StretchBlt copy of the desktop, and
 * then hands the bitmap to an analysis delegate. Zone sampling goes through the adaptive cockpit
 * analyzer, which learns a cockpit mask for each vehicle. UpdateVehicle runs before each analysis
 * to reset the analyzer and load a stored mask, and UpdateStoredProfile runs after it to remove a
 * rejected mask or save a finished one.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SimHub.ScreenCapture;

namespace DalroLia.V2.Ambilight
{
    /// <summary>
    /// The scene classification that SceneRegime passes through from the adaptive analyzer.
    /// </summary>
    internal enum AmbientSceneRegime
    {
        Transition, Day, Night, Garage
    }

    /// <summary>
    /// Owns at most one GPU capture target at a time, which Dispose releases. The profile state
    /// always belongs to the vehicle key held in _vehicleKey.
    /// </summary>
    internal sealed class ScreenColorSampler : IDisposable
    {
        /// <summary>
        /// These are the GDI raster operation codes SRCCOPY and CAPTUREBLT, which CaptureScaled
        /// combines. CAPTUREBLT makes the copy include layered windows.
        /// </summary>
        private const int Srccopy = 0x00CC0020;
        private const int Captureblt = 0x40000000;
        /// <summary>
        /// HALFTONE stretch mode averages the source pixels when StretchBlt shrinks the screen,
        /// instead of dropping rows and columns.
        /// </summary>
        private const int Halftone = 4;

        private readonly AmbilightMaskProfileStore _profileStore;
        /// <summary>
        /// True once the current vehicle's mask is known to be in the store, either because it was
        /// loaded and queued or because it was saved. It stops the same finished mask from being
        /// saved again on every frame.
        /// </summary>
        private bool _profileStored;
        /// <summary>
        /// Guards _captureBackend and _gpuRetryUtc, which CaptureBackend may read from another
        /// thread while sampling runs.
        /// </summary>
        private readonly object _sync = new object();
        private readonly AdaptiveCockpitAnalyzer _adaptiveAnalyzer = new AdaptiveCockpitAnalyzer();
        private string _vehicleKey = string.Empty;
        private string _profileStatus = "auto-identiteit wordt afgewacht";
        private BitmapCaptureTarget _gpuCaptureTarget;
        private string _gpuCaptureDevice = string.Empty;
        /// <summary>
        /// DateTime.MinValue lets the first sample try the GPU immediately. After a GPU failure
        /// this holds the moment before which only Windows capture is used.
        /// </summary>
        private DateTime _gpuRetryUtc = DateTime.MinValue;
        private string _captureBackend = "GPU-capture wordt gestart";

        public ScreenColorSampler(AmbilightMaskProfileStore profileStore)
        {
            _profileStore = profileStore;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr window);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr window, IntPtr deviceContext);
        [DllImport("gdi32.dll")]
        private static extern bool StretchBlt(IntPtr destination, int destinationX,
            int destinationY, int destinationWidth, int destinationHeight, IntPtr source,
            int sourceX, int sourceY, int sourceWidth, int sourceHeight, int rasterOperation);
        [DllImport("gdi32.dll")]
        private static extern int SetStretchBltMode(IntPtr deviceContext, int mode);

        /// <summary>
        /// Shows which capture path produced the most recent frame, including the GPU error message
        /// after a fallback.
        /// </summary>
        public string CaptureBackend { get { lock (_sync) return _captureBackend; } }
        public string AdaptiveStatus
        {
            get
            {
                // While the mask is still being learned, the status shows the learning percentage;
                // once it is ready, it shows the number of active mask blocks.
                return _adaptiveAnalyzer.MaskReady
                    ? _adaptiveAnalyzer.SceneStatus + " | cockpitmasker " +
                      _adaptiveAnalyzer.ActiveMaskBlocks + " vakken | " + _profileStatus
                    : _adaptiveAnalyzer.SceneStatus + " | cockpit leren " +
                      _adaptiveAnalyzer.LearningPercent + "% | " + _profileStatus;
            }
        }
        public AmbientSceneRegime SceneRegime { get { return _adaptiveAnalyzer.SceneRegime; } }

        public ScreenSideColors SamplePrimaryScreenHalves()
        {
            // Halves use only the static spatial and colour weighting, with no learned cockpit
            // mask and no vehicle tracking.
            return SamplePrimaryScreen(AnalyzeHalves);
        }

        public ScreenZoneColors SamplePrimaryScreenZones()
        {
            return SamplePrimaryScreenZones(false);
        }

        public ScreenZoneColors SamplePrimaryScreenZones(bool driving)
        {
            // A null vehicle key is trimmed to empty, so these overloads never load or save a
            // profile.
            return SamplePrimaryScreenZones(driving, null);
        }

        public ScreenZoneColors SamplePrimaryScreenZones(
            bool driving, string vehicleKey)
        {
            // Must come before the analysis so that a vehicle change resets the analyzer before
            // the first frame of the new car is analysed.
            UpdateVehicle(vehicleKey);
            return SamplePrimaryScreen(delegate(Bitmap bitmap)
            {
                ScreenZoneColors zones = _adaptiveAnalyzer.Analyze(bitmap, driving);
                // Runs after every analysis because rejection, validation and readiness of the
                // mask change only inside Analyze.
                UpdateStoredProfile();
                return zones;
            });
        }

        private void UpdateVehicle(string vehicleKey)
        {
            // Null and surrounding spaces count as empty, and the comparison ignores case.
            // Example: " GT3 " followed by "gt3" is not treated as a change. On the very first
            // call with an empty key nothing changes, because _vehicleKey starts empty, so the
            // initial status text remains.
            string trimmed = (vehicleKey ?? string.Empty).Trim();
            if (string.Equals(trimmed, _vehicleKey, StringComparison.OrdinalIgnoreCase))
                return;
            _vehicleKey = trimmed;
            _profileStored = false;
            // A different vehicle always discards the learned mask, even when no stored profile
            // exists for it.
            _adaptiveAnalyzer.ResetForVehicle();
            if (trimmed.Length == 0 || _profileStore == null)
            {
                _profileStatus = "auto-identiteit niet beschikbaar";
                return;
            }
            CockpitMaskSnapshot profile;
            // The profile is counted as stored only if the analyzer accepts it into its queue. A
            // stored profile the analyzer refuses leaves the analyzer learning a new mask from
            // scratch.
            if (_profileStore.TryLoad(trimmed, out profile) &&
                _adaptiveAnalyzer.QueueProfile(profile))
            {
                _profileStored = true;
                _profileStatus = "opgeslagen masker wordt gecontroleerd";
            }
            else
                _profileStatus = "nieuw masker voor huidige auto";
        }

        private void UpdateStoredProfile()
        {
            // The order of the checks matters. A rejection is handled first, then a mask still
            // under validation, then a mask that is already stored, and only then is a newly
            // finished mask saved.
            if (_adaptiveAnalyzer.ConsumeProfileRejected())
            {
                // Een slecht, strijdig of door de speler gereset profiel wordt direct verwijderd.
                // Daardoor kan dezelfde fout na een programmaherstart niet opnieuw worden geladen.
                if (_profileStore != null && _vehicleKey.Length > 0)
                    _profileStore.Remove(_vehicleKey);
                _profileStored = false;
                _profileStatus = "oud masker afgekeurd; leert opnieuw";
                return;
            }
            if (_adaptiveAnalyzer.ProfileUnderValidation)
            {
                _profileStatus = "opgeslagen masker wordt gecontroleerd";
                return;
            }
            // A queued profile that passed validation ends here on every later frame, so it is
            // never written back.
            if (_profileStored && _adaptiveAnalyzer.MaskReady)
            {
                _profileStatus = "opgeslagen masker gecontroleerd";
                return;
            }
            if (_profileStore == null || _vehicleKey.Length == 0 ||
                !_adaptiveAnalyzer.MaskReady)
                return;
            CockpitMaskSnapshot snapshot = _adaptiveAnalyzer.ExportProfile();
            // If Save fails, _profileStored stays false, so the save is attempted again on the
            // next frame while the mask stays ready.
            if (snapshot != null && _profileStore.Save(_vehicleKey, snapshot))
            {
                _profileStored = true;
                _profileStatus = "masker voor huidige auto opgeslagen";
            }
        }

        private T SamplePrimaryScreen<T>(Func<Bitmap, T> analyzer)
        {
            Screen screen = Screen.PrimaryScreen;
            // A width of at least 2 is needed because the half and zone analysis split the bitmap
            // at width / 2.
            if (screen == null || screen.Bounds.Width < 2 || screen.Bounds.Height < 1)
                throw new InvalidOperationException(
                    "Windows meldt geen bruikbaar hoofdscherm.");

            Rectangle source = screen.Bounds;
            // Een 16:9-scherm levert 160x90 pixels. Dit blijft onafhankelijk van de werkelijke
            // schermresolutie.
            int sampleHeight = Math.Max(32, Math.Min(90, (int)Math.Round((160.0 * source.Height) / source.Width)));
            // The bitmap is disposed after the analyzer returns, so an analyzer must not keep a
            // reference to it.
            using (Bitmap sampled = new Bitmap(160, sampleHeight, PixelFormat.Format32bppArgb))
            {
                if (!TryCopyGpuFrame(screen, sampled))
                {
                    CaptureScaled(source, sampled);
                    lock (_sync)
                        _captureBackend = DateTime.UtcNow < _gpuRetryUtc
                            ? "Windows-capture (GPU-terugval)"
                            : "Windows-capture (GPU wordt gestart)";
                }
                return analyzer(sampled);
            }
        }

        private bool TryCopyGpuFrame(Screen screen, Bitmap destination)
        {
            lock (_sync)
            {
                // Na een fout blijft Windows-capture nog even actief; daarna wordt één nieuwe
                // GPU-poging gedaan. Zo wordt een eenmalige DXGI-overgang niet als permanente fout behandeld.
                if (DateTime.UtcNow < _gpuRetryUtc)
                    return false;
            }
            try
            {
                // A new target is created when none exists or when the primary screen's device
                // name has changed. The old target is released first.
                if (_gpuCaptureTarget == null || !string.Equals(
                    _gpuCaptureDevice, screen.DeviceName, StringComparison.OrdinalIgnoreCase))
                {
                    DisposeGpuCapture();
                    _gpuCaptureTarget = ScreenCaptureFactory.Instance.CreateBitmapCapture(
                        screen.DeviceName, 8);
                    _gpuCaptureDevice = screen.DeviceName;
                    lock (_sync) _captureBackend = "SimHub GPU-capture wacht op beeld";
                    // A freshly created target has no frame yet, so this sample uses Windows
                    // capture and the GPU frame is used from the next call on.
                    return false;
                }

                bool copied = false;
                // copied becomes true only if the delegate ran and found a frame of at least 1x1.
                // An empty frame therefore also leads to Windows capture.
                _gpuCaptureTarget.GetBitmapLock(delegate()
                {
                    Bitmap frame = _gpuCaptureTarget.Bitmap;
                    if (frame == null || frame.Width < 1 || frame.Height < 1)
                        return;
                    using (Graphics graphics = Graphics.FromImage(destination))
                    {
                        // SourceCopy overwrites the destination pixels, alpha included, instead of
                        // blending them over the previous contents. DrawImage then scales the
                        // whole frame down to the sample size.
                        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Low;
                        graphics.DrawImage(frame, new Rectangle(
                            0, 0, destination.Width, destination.Height));
                    }
                    copied = true;
                });
                if (copied)
                    lock (_sync) _captureBackend = "SimHub gedeelde GPU-capture";
                return copied;
            }
            catch (Exception ex)
            {
                // Any exception, whether it comes from creating the target or from the copy, drops
                // the target and blocks GPU attempts for 15 seconds. After that, one new target is
                // created.
                DisposeGpuCapture();
                lock (_sync)
                {
                    _gpuRetryUtc = DateTime.UtcNow.AddSeconds(15);
                    _captureBackend = "Windows-capture (GPU-terugval: " + ex.Message + ")";
                }
                return false;
            }
        }

        internal static ScreenSideColors AnalyzeHalves(Bitmap bitmap)
        {
            if (bitmap == null)
                throw new ArgumentNullException("bitmap");
            if (bitmap.Width < 2 || bitmap.Height < 1)
                throw new ArgumentException("De testafbeelding is te klein.", "bitmap");

            Color left = Color.Black;
            Color right = Color.Black;
            Rectangle area = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData data = bitmap.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Format32bppArgb is stored per pixel as blue, green, red and alpha bytes, which
                // is why AnalyzeArea reads red at offset + 2 and blue at offset.
                byte[] bytes = new byte[Math.Abs(data.Stride) * bitmap.Height];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                int stride = Math.Abs(data.Stride);
                // With an odd width the right half gets the extra column.
                int middle = bitmap.Width / 2;
                left = AnalyzeArea(bytes, stride, 0, middle, 0, bitmap.Height, bitmap.Width, bitmap.Height);
                right = AnalyzeArea(bytes, stride, middle, bitmap.Width, 0, bitmap.Height, bitmap.Width, bitmap.Height);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return new ScreenSideColors(left, right);
        }

        internal static ScreenZoneColors AnalyzeZones(Bitmap bitmap)
        {
            if (bitmap == null)
                throw new ArgumentNullException("bitmap");
            // A height of at least 3 keeps each third non-empty. Example: a height of 90 gives row
            // bands 0-29, 30-59 and 60-89.
            if (bitmap.Width < 2 || bitmap.Height < 3)
                throw new ArgumentException("De testafbeelding is te klein.", "bitmap");

            Rectangle area = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData data = bitmap.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] bytes = new byte[Math.Abs(data.Stride) * bitmap.Height];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                int stride = Math.Abs(data.Stride);
                int middle = bitmap.Width / 2;
                int first = bitmap.Height / 3;
                int second = (bitmap.Height * 2) / 3;
                // The arguments follow the order top, middle, bottom of the left half, then the
                // same for the right half.
                return new ScreenZoneColors(
                    AnalyzeArea(bytes, stride, 0, middle, 0, first, bitmap.Width, bitmap.Height),
                    AnalyzeArea(bytes, stride, 0, middle, first, second, bitmap.Width, bitmap.Height),
                    AnalyzeArea(bytes, stride, 0, middle, second, bitmap.Height, bitmap.Width, bitmap.Height),
                    AnalyzeArea(bytes, stride, middle, bitmap.Width, 0, first, bitmap.Width, bitmap.Height),
                    AnalyzeArea(bytes, stride, middle, bitmap.Width, first, second, bitmap.Width, bitmap.Height),
                    AnalyzeArea(bytes, stride, middle, bitmap.Width, second, bitmap.Height, bitmap.Width, bitmap.Height));
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Works in two passes. The first computes a spatially weighted mean luminance. The second
        /// uses that mean as a reference for each pixel's colour weight and then takes a weighted
        /// root mean square per channel.
        /// </summary>
        private static Color AnalyzeArea(byte[] bytes, int stride,
            int startX, int endX, int startY, int endY, int fullWidth, int fullHeight)
        {
            long rawLuminanceSum = 0;
            long rawWeightSum = 0;
            for (int y = startY; y < endY; y++)
            {
                int rowOffset = y * stride;
                for (int x = startX; x < endX; x++)
                {
                    int spatialWeight = CockpitSpatialWeight(
                        x, y, fullWidth, fullHeight);
                    if (spatialWeight < 1)
                        continue;
                    int offset = rowOffset + x * 4;
                    rawLuminanceSum += (long)Luminance(bytes[offset + 2], bytes[offset + 1], bytes[offset])
                        * spatialWeight;
                    rawWeightSum += spatialWeight;
                }
            }
            if (rawWeightSum < 1)
                return Color.Black;
            // Het lichtmeter-gemiddelde dient als referentie. Felle neonkleuren
            // krijgen dan systematisch meer gewicht, terwijl matte randlichten niet verdrinken.
            int averageLuminance = (int)Math.Round((double)rawLuminanceSum / rawWeightSum);

            long redSquared = 0;
            long greenSquared = 0;
            long blueSquared = 0;
            long totalWeight = 0;
            for (int y = startY; y < endY; y++)
            {
                int rowOffset = y * stride;
                for (int x = startX; x < endX; x++)
                {
                    int spatialWeight = CockpitSpatialWeight(
                        x, y, fullWidth, fullHeight);
                    int offset = rowOffset + x * 4;
                    int blue = bytes[offset];
                    int green = bytes[offset + 1];
                    int red = bytes[offset + 2];

                    // Het interieurmasker is geometrisch, maar kan door gloed of een slechte referentie
                    // per ongeluk de hele zone dichthouden. Warm licht telt daarom altijd volledig mee.
                    spatialWeight = WarmLightSpatialWeight(
                        spatialWeight, red, green, blue);
                    if (spatialWeight < 1)
                        continue;
                    int weight = VisualWeight(red, green, blue, averageLuminance)
                        * spatialWeight * spatialWeight * spatialWeight;
                    redSquared += (long)red * red * weight;
                    greenSquared += (long)green * green * weight;
                    blueSquared += (long)blue * blue * weight;
                    totalWeight += weight;
                }
            }
            return FromWeightedSquares(redSquared, greenSquared, blueSquared, totalWeight);
        }

        /// <summary>
        /// Returns a weight from 0 to 16. The top 35% of rows and the outer 15% of columns get the
        /// full 16. The bottom 20% of rows outside the 20% side gutters get 0. In between, the
        /// weight falls toward the lower centre. Images smaller than 4x4 are weighted uniformly.
        /// </summary>
        internal static int CockpitSpatialWeight(int x, int y, int width, int height)
        {
            if (width < 4 || height < 4)
                return 16;
            int roofLimit = Math.Max(1, height * 35 / 100);
            if (y < roofLimit)
                return 16;
            int bottom = Math.Max(roofLimit, height * 80 / 100);
            int sideGutter = Math.Max(1, width * 20 / 100);
            if (y >= bottom && x >= sideGutter && x < width - sideGutter)
                return 0;
            int edgeLimit = Math.Max(1, width * 15 / 100);
            if (x < edgeLimit || x >= width - edgeLimit)
                return 16;
            // Example for 160x90 at x=80, y=60: roofLimit 31, edgeLimit 24, horizontalRadius 56,
            // distance 55 gives a horizontal weight of 16. verticalRadius 59 and 29*24/59 give a
            // vertical weight of 11, so combined is 11 and the result is 5.
            int horizontalRadius = Math.Max(1, width / 2 - edgeLimit);
            int distanceFromPanel = Math.Min(x - edgeLimit, width - edgeLimit - 1 - x);
            int horizontalWeight = Math.Min(16, Math.Max(0, distanceFromPanel) * 32 / horizontalRadius);
            int verticalRadius = Math.Max(1, height - roofLimit);
            int verticalWeight = Math.Min(16, Math.Max(0, y - roofLimit) * 24 / verticalRadius);
            int combined = (horizontalWeight * verticalWeight) / 16;
            return Math.Max(0, 16 - combined);
        }

        private static int WarmLightSpatialWeight(int spatialWeight, int red, int green, int blue)
        {
            // A pixel counts as warm when red is at least 80 and at least 40 above both green and
            // blue. Example: (200, 120, 60) gets the full weight even inside the 0 zone.
            if (spatialWeight < 16 && red >= 80 && red >= green + 40 && red >= blue + 40)
                return 16;
            return spatialWeight;
        }

        /// <summary>
        /// Adds saturation and brightness above the area's mean. Example with a mean of 40: pure
        /// red (255,0,0) has spread 255, giving 8+31, and luminance 53, giving a lift of 13 and +6,
        /// for 45 in total. Grey (128,128,128) gets 8 + 88/2 = 52.
        /// </summary>
        private static int VisualWeight(int red, int green, int blue, int averageLuminance)
        {
            int maximum = Math.Max(red, Math.Max(green, blue));
            int minimum = Math.Min(red, Math.Min(green, blue));
            int spread = maximum - minimum;
            int luminance = Luminance(red, green, blue);
            // Eerst kleurintensiteit, daarna een gedempte overschrijding van het lichtmetergemiddelde.
            int weight = 8 + spread / 8;
            int lift = Math.Max(0, luminance - averageLuminance);
            // In dark scenes (mean below 96) a pixel brighter than the mean can add up to 96. In
            // bright scenes it adds at most 16, so highlights dominate less.
            if (averageLuminance < 96)
                weight += Math.Min(96, lift / 2);
            else
                weight += Math.Min(16, lift / 8);
            return weight;
        }

        private static int Luminance(int red, int green, int blue)
        {
            // These integer weights sum to 256 and approximate the BT.709 luma coefficients. The
            // result stays within 0 to 255.
            return (54 * red + 183 * green + 19 * blue) / 256;
        }

        private static void CaptureScaled(Rectangle sourceArea, Bitmap destination)
        {
            IntPtr screenDeviceContext = IntPtr.Zero;
            IntPtr destinationDeviceContext = IntPtr.Zero;
            using (Graphics graphics = Graphics.FromImage(destination))
            {
                try
                {
                    // GetDC with a null window returns the device context of the whole screen. It
                    // is released with ReleaseDC in the finally block.
                    screenDeviceContext = GetDC(IntPtr.Zero);
                    if (screenDeviceContext == IntPtr.Zero)
                        throw new InvalidOperationException("Windows-schermcapture kon niet worden geopend.");
                    // While the HDC is held, the Graphics object cannot be used for drawing. It
                    // must be released before the using block disposes the Graphics.
                    destinationDeviceContext = graphics.GetHdc();
                    SetStretchBltMode(destinationDeviceContext, Halftone);
                    const int rasterOperation = Srccopy | Captureblt;
                    bool copied = StretchBlt(
                        destinationDeviceContext, 0, 0, destination.Width, destination.Height,
                        screenDeviceContext, sourceArea.Left, sourceArea.Top,
                        sourceArea.Width, sourceArea.Height, rasterOperation);
                    if (!copied)
                        throw new InvalidOperationException("Windows-schermcapture leverde geen beeld op.");
                }
                finally
                {
                    if (destinationDeviceContext != IntPtr.Zero)
                        graphics.ReleaseHdc(destinationDeviceContext);
                    if (screenDeviceContext != IntPtr.Zero)
                        ReleaseDC(IntPtr.Zero, screenDeviceContext);
                }
            }
        }

        private static Color FromWeightedSquares(
            long redSquared, long greenSquared, long blueSquared, long totalWeight)
        {
            if (totalWeight < 1)
                return Color.Black;
            // Returns the root of the weighted mean square per channel, which leans toward bright
            // values. Example: two equally weighted pixels with red 0 and red 255 give
            // sqrt(65025/2), about 180, rather than 128.
            return Color.FromArgb(
                Clamp((int)Math.Round(Math.Sqrt((double)redSquared / totalWeight))),
                Clamp((int)Math.Round(Math.Sqrt((double)greenSquared / totalWeight))),
                Clamp((int)Math.Round(Math.Sqrt((double)blueSquared / totalWeight))));
        }

        private static int Clamp(int value)
        {
            return Math.Max(0, Math.Min(255, value));
        }

        private void DisposeGpuCapture()
        {
            if (_gpuCaptureTarget != null)
            {
                // Errors from disposing the old target are ignored, so that a failing target can
                // still be replaced.
                try { _gpuCaptureTarget.Dispose(); } catch { }
                _gpuCaptureTarget = null;
            }
            _gpuCaptureDevice = string.Empty;
        }

        public void Dispose()
        {
            // Only the GPU capture target holds native resources here. Sampling after Dispose
            // would create a new one.
            DisposeGpuCapture();
        }
    }
}
