using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace DalroLia.V2.Ambilight {

    /// <summary>
    /// A Govee lamp on the local network: its address and the UDP port of its LAN control.
    /// </summary>
    internal sealed class GoveeDevice {

        public const int DefaultControlPort = 4003;

        public GoveeDevice(string address, int port) { Address = address; Port = port; }

        public string Address { get; private set; }

        public int Port { get; private set; }

        /// <summary>
        /// "host" or "host:port"; null for a blank or malformed address.
        /// </summary>
        public static GoveeDevice Parse(string value) {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string[] parts = value.Trim().Split(':');
            int port = DefaultControlPort;
            if (parts.Length > 2 || parts[0].Length == 0 || parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)) return null;
            return new GoveeDevice(parts[0], port);
        }
    }

    /// <summary>
    /// Sends the lamp's LAN-control messages: one JSON message per UDP datagram.
    /// </summary>
    internal sealed class GoveeLanClient {

        public void SendOff(GoveeDevice device) {
            Send(device, "{\"msg\":{\"cmd\":\"turn\",\"data\":{\"value\":0}}}");
        }

        /// <summary>
        /// Switches the lamp on at the given brightness (percent) and colour.
        /// </summary>
        public void SendColor(GoveeDevice device, int brightness, int red, int green, int blue) {
            Send(device, "{\"msg\":{\"cmd\":\"turn\",\"data\":{\"value\":1}}}");
            Send(device, "{\"msg\":{\"cmd\":\"brightness\",\"data\":{\"value\":" + Math.Max(1, Math.Min(100, brightness)).ToString(CultureInfo.InvariantCulture) + "}}}");
            SendLiveColor(device, red, green, blue);
        }

        public void SendLiveColor(GoveeDevice device, int red, int green, int blue) {
            Send(device, string.Format(CultureInfo.InvariantCulture, "{{\"msg\":{{\"cmd\":\"colorwc\",\"data\":{{\"color\":{{\"r\":{0},\"g\":{1},\"b\":{2}}},\"colorTemInKelvin\":0}}}}}}", Channel(red), Channel(green), Channel(blue)));
        }

        private static int Channel(int value) { return Math.Max(0, Math.Min(255, value)); }

        private static void Send(GoveeDevice device, string message) {
            if (device == null) throw new ArgumentNullException("device");
            byte[] payload = Encoding.UTF8.GetBytes(message);
            using (var udp = new UdpClient()) udp.Send(payload, payload.Length, device.Address, device.Port);
        }
    }
}
