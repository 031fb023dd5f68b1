// Stand-in of SimHub's shared screen capture (SimHub is the host program and can't be had here):
// each lock takes a fresh copy of the named screen with System.Drawing.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SimHub.ScreenCapture
{
    public sealed class ScreenCaptureFactory
    {
        public static readonly ScreenCaptureFactory Instance = new ScreenCaptureFactory();

        public BitmapCaptureTarget CreateBitmapCapture(string deviceName, int frameRate)
        {
            Screen screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == deviceName);
            if (screen == null) throw new ArgumentException("Unknown screen: " + deviceName, "deviceName");
            return new BitmapCaptureTarget(screen.Bounds);
        }
    }

    public sealed class BitmapCaptureTarget : IDisposable
    {
        private readonly object _sync = new object();
        private readonly Rectangle _bounds;

        internal BitmapCaptureTarget(Rectangle bounds)
        {
            _bounds = bounds;
        }

        /// <summary>The last captured frame; valid inside GetBitmapLock.</summary>
        public Bitmap Bitmap { get; private set; }

        public void GetBitmapLock(Action action)
        {
            lock (_sync)
            {
                var frame = new Bitmap(_bounds.Width, _bounds.Height);
                using (Graphics graphics = Graphics.FromImage(frame))
                    graphics.CopyFromScreen(_bounds.Location, Point.Empty, _bounds.Size);
                if (Bitmap != null) Bitmap.Dispose();
                Bitmap = frame;
                action();
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (Bitmap != null) Bitmap.Dispose();
                Bitmap = null;
            }
        }
    }
}
