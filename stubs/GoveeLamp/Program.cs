// Stand-in of a Govee lamp (a device, not had here): listens for LAN-control messages on UDP
// 127.0.0.1 (port 4003 unless given) and prints each message it gets.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 4003;
        using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
        {
            Console.WriteLine("Govee lamp stand-in on 127.0.0.1:" + port);
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] message = udp.Receive(ref from);
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + Encoding.UTF8.GetString(message));
            }
        }
    }
}
