using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DalroLia.V2.Ambilight;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using Xunit;

namespace DalroLia.V2.Tests.Ambilight
{
    public class AmbilightTests
    {
        private const string Id = "dalrolia.v2.ambilight";

        /// <summary>
        /// A red screen (a window over the whole display) reaches the lamp as one averaged colour,
        /// is only resent as a keep-alive while nothing changes, and Stop turns the lamp off.
        /// </summary>
        [Fact]
        public void ScreenColoursReachTheLampAndStopTurnsItOff()
        {
            using (var screen = new ColouredScreen(Color.FromArgb(200, 0, 0)))
            using (var lamp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var host = StartModule(lamp, "govee");
                string first = Receive(lamp, "colorwc", TimeSpan.FromSeconds(10));
                Assert.Contains("\"r\":", first);
                Assert.True(Channel(first, "r") > 100 && Channel(first, "g") < 40 && Channel(first, "b") < 40, first);
                var watch = Stopwatch.StartNew();
                Receive(lamp, "colorwc", TimeSpan.FromSeconds(5));
                Assert.True(watch.Elapsed > TimeSpan.FromSeconds(1.5), "a still screen is resent only as the 2 s keep-alive");
                Assert.StartsWith("#FF", (string)Properties(host).GetPropertyValue("DalroLia.Ambilight.SegmentColorHex1"));

                host.Stop(Id, false);
                Assert.Contains("\"turn\",\"data\":{\"value\":0}", Receive(lamp, "turn", TimeSpan.FromSeconds(5)));
            }
        }

        [Fact]
        public void ClearingTheLampAddressWhileRunningStopsTheMessagesToTheLamp()
        {
            using (var screen = new ColouredScreen(Color.FromArgb(0, 200, 0)))
            using (var lamp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var host = StartModule(lamp, "govee");
                Receive(lamp, "colorwc", TimeSpan.FromSeconds(10));
                Assert.True(((IDalroLiaTextSettingsModule)Properties(host)).SetTextSetting("lamp", "").Success);
                Thread.Sleep(300);
                var from = new IPEndPoint(IPAddress.Any, 0);
                while (lamp.Available > 0) lamp.Receive(ref from);
                lamp.Client.ReceiveTimeout = 3000;
                Assert.Throws<SocketException>(() => lamp.Receive(ref from));
                host.Stop(Id, false);
            }
        }

        [Fact]
        public void SimHubOutputKeepsTheLampSilentAndOnlyChangesTheProperties()
        {
            using (var screen = new ColouredScreen(Color.FromArgb(0, 0, 200)))
            using (var lamp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var host = StartModule(lamp, "simhub");
                IDalroLiaPropertySource properties = Properties(host);
                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (DateTime.UtcNow < deadline && (string)properties.GetPropertyValue("DalroLia.Ambilight.CurrentColorHex") == "#FF000000") Thread.Sleep(100);
                Color colour = ColorTranslator.FromHtml("#" + ((string)properties.GetPropertyValue("DalroLia.Ambilight.CurrentColorHex")).Substring(3));
                Assert.True(colour.B > 100 && colour.R < 40, colour.ToString());
                host.Stop(Id, false);
                lamp.Client.ReceiveTimeout = 500;
                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Throws<SocketException>(() => lamp.Receive(ref from));
            }
        }

        [Fact]
        public void BrightnessScalesAndResponsivenessSmoothsPerFrame()
        {
            Assert.Equal(140, LiveAmbilightEngine.ScaleChannel(200, 70));
            Assert.Equal(20, LiveAmbilightEngine.ScaleChannel(200, 0));
            Assert.Equal(255, LiveAmbilightEngine.ScaleChannel(300, 100));
            double perFrame = LiveAmbilightEngine.ResponseForInterval(35, 33);
            Assert.InRange(perFrame, 0.05, 0.06);
            Assert.Equal(1.0, LiveAmbilightEngine.ResponseForInterval(100, 33));
            double red = 0, green = 0, blue = 0;
            LiveAmbilightEngine.Smooth(Color.FromArgb(200, 0, 0), perFrame, ref red, ref green, ref blue);
            Assert.InRange(red, 10, 12);
            double first = -1;
            LiveAmbilightEngine.Smooth(Color.FromArgb(200, 0, 0), perFrame, ref first, ref green, ref blue);
            Assert.Equal(200, first);
        }

        private static ModuleHost StartModule(UdpClient lamp, string output)
        {
            var host = new ModuleHost(Path.Combine(TestFolders.SimHub, "DalroLia2", "Modules"), TestFolders.New());
            host.Discover();
            var module = host.Modules.Single(m => m.Manifest != null && m.Manifest.ModuleId == Id).Instance;
            Assert.True(((IDalroLiaTextSettingsModule)module).SetTextSetting("lamp", "127.0.0.1:" + ((IPEndPoint)lamp.Client.LocalEndPoint).Port).Success);
            Assert.True(((IDalroLiaChoiceSettingsModule)module).SetChoiceSetting("output", output).Success);
            Assert.True(host.Start(Id));
            return host;
        }

        private static IDalroLiaPropertySource Properties(ModuleHost host)
        {
            return (IDalroLiaPropertySource)host.Modules.Single(m => m.Manifest != null && m.Manifest.ModuleId == Id).Instance;
        }

        private static string Receive(UdpClient lamp, string command, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                lamp.Client.ReceiveTimeout = (int)Math.Max(1, (deadline - DateTime.UtcNow).TotalMilliseconds);
                var from = new IPEndPoint(IPAddress.Any, 0);
                string message = Encoding.UTF8.GetString(lamp.Receive(ref from));
                if (message.Contains("\"cmd\":\"" + command + "\"")) return message;
            }
            throw new TimeoutException(command);
        }

        private static int Channel(string message, string channel)
        {
            int start = message.IndexOf("\"" + channel + "\":", StringComparison.Ordinal) + channel.Length + 3;
            return int.Parse(new string(message.Skip(start).TakeWhile(char.IsDigit).ToArray()));
        }

        /// <summary>A borderless window of one colour over the whole display (Xvfb here).</summary>
        private sealed class ColouredScreen : IDisposable
        {
            private readonly Form _form;
            private readonly Thread _thread;

            public ColouredScreen(Color colour)
            {
                var shown = new ManualResetEventSlim();
                _form = new Form { BackColor = colour, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Screen.PrimaryScreen.Bounds, TopMost = true };
                _form.Shown += delegate { shown.Set(); };
                _thread = new Thread(() => Application.Run(_form));
                _thread.Start();
                shown.Wait(TimeSpan.FromSeconds(10));
                Thread.Sleep(300);
            }

            public void Dispose()
            {
                _form.Invoke((Action)_form.Close);
                _thread.Join(5000);
            }
        }
    }
}
