// Stand-in code (stubs/TeamServer): the server side of a WebSocket on a loopback TCP socket
// (RFC 6455 handshake and text frames), written for the team/plan server stand-in because Mono's
// HttpListener does not accept WebSocket upgrades.
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DalroLia.V2.Stubs.TeamServer
{
    internal sealed class WebSocketConnection : IDisposable
    {
        /// <summary>The clients read at most 180000 bytes per message; the server takes no more.</summary>
        internal const int MaximumMessageBytes = 180000;
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly object _sendLock = new object();
        private bool _closed;

        private WebSocketConnection(TcpClient client, Stream stream, string path)
        {
            _client = client;
            _stream = stream;
            Path = path;
        }

        internal string Path { get; private set; }

        /// <summary>Reads the HTTP upgrade request and answers 101, or 404/400 and null.</summary>
        internal static WebSocketConnection Accept(TcpClient client)
        {
            Stream stream = client.GetStream();
            string head = ReadHead(stream);
            string[] lines = head == null ? new string[0] : head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] request = lines.Length > 0 ? lines[0].Split(' ') : new string[0];
            string key = null;
            bool upgrade = false;
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (name.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)) key = value;
                if (name.Equals("Upgrade", StringComparison.OrdinalIgnoreCase) && value.Equals("websocket", StringComparison.OrdinalIgnoreCase)) upgrade = true;
            }
            string path = request.Length == 3 && request[0] == "GET" ? request[1] : null;
            if (path != "/team" && path != "/planner/team") { Reply(stream, "404 Not Found"); return null; }
            if (!upgrade || string.IsNullOrEmpty(key)) { Reply(stream, "400 Bad Request"); return null; }
            string accept;
            using (SHA1 sha = SHA1.Create())
                accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
            return new WebSocketConnection(client, stream, path);
        }

        /// <summary>Next text message, or null when the client closed or broke the protocol.</summary>
        internal string Receive()
        {
            using (MemoryStream message = new MemoryStream())
            {
                while (true)
                {
                    byte[] header = ReadExactly(2);
                    if (header == null) return null;
                    bool final = (header[0] & 0x80) != 0;
                    // The three reserved bits of the first byte (0x70) are not looked at, so a
                    // frame with one set is read as usual; RFC 6455 has the receiver fail the
                    // connection when one is set and no extension gives it a meaning.
                    int opcode = header[0] & 0x0F;
                    bool masked = (header[1] & 0x80) != 0;
                    long length = header[1] & 0x7F;
                    if (length == 126) { byte[] extended = ReadExactly(2); if (extended == null) return null; length = (extended[0] << 8) | extended[1]; }
                    else if (length == 127) { byte[] extended = ReadExactly(8); if (extended == null) return null; length = 0; for (int i = 0; i < 8; i++) length = (length << 8) | extended[i]; }
                    // Client frames must be masked (RFC 6455 5.1).
                    if (!masked || length < 0 || message.Length + length > MaximumMessageBytes) { Close(); return null; }
                    byte[] mask = ReadExactly(4);
                    byte[] payload = ReadExactly((int)length);
                    if (mask == null || payload == null) return null;
                    for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                    if (opcode == 0x8) { Close(); return null; }
                    // Ping, pong and close frames are taken here without the RFC 6455 limits for
                    // control frames, which allow at most 125 payload bytes and no fragmentation.
                    if (opcode == 0x9) { SendFrame(0xA, payload); continue; }
                    if (opcode == 0xA) continue;
                    if (opcode != 0x1 && opcode != 0x0) { Close(); return null; }
                    message.Write(payload, 0, payload.Length);
                    if (!final) continue;
                    try { return StrictUtf8.GetString(message.ToArray()); }
                    catch (ArgumentException) { Close(); return null; }
                }
            }
        }

        internal bool Send(string text)
        {
            return SendFrame(0x1, StrictUtf8.GetBytes(text));
        }

        internal void Close()
        {
            lock (_sendLock)
            {
                if (_closed) return;
                // The close frame carries status 1000 (bytes 0x03 0xE8) for every cause, including
                // unmasked, oversized and non-UTF-8 input; RFC 6455 also defines 1002, 1009 and
                // 1007 for those cases.
                try { WriteFrame(0x8, new byte[] { 0x03, 0xE8 }); } catch { }
                _closed = true;
            }
            try { _client.Close(); } catch { }
        }

        public void Dispose() { Close(); }

        private bool SendFrame(int opcode, byte[] payload)
        {
            lock (_sendLock)
            {
                if (_closed) return false;
                try { WriteFrame(opcode, payload); return true; }
                catch (IOException) { return false; }
                catch (ObjectDisposedException) { return false; }
            }
        }

        private void WriteFrame(int opcode, byte[] payload)
        {
            // Server frames are not masked.
            MemoryStream frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126) frame.WriteByte((byte)payload.Length);
            else if (payload.Length <= 0xFFFF) { frame.WriteByte(126); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
            else { frame.WriteByte(127); for (int shift = 56; shift >= 0; shift -= 8) frame.WriteByte((byte)((long)payload.Length >> shift)); }
            frame.Write(payload, 0, payload.Length);
            byte[] bytes = frame.ToArray();
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            try
            {
                while (read < count)
                {
                    int got = _stream.Read(buffer, read, count - read);
                    if (got <= 0) return null;
                    read += got;
                }
            }
            catch (IOException) { return null; }
            catch (ObjectDisposedException) { return null; }
            return buffer;
        }

        private static string ReadHead(Stream stream)
        {
            // The request head ends at the first empty line; 8 KiB is plenty for an upgrade request.
            StringBuilder head = new StringBuilder();
            while (head.Length < 8192)
            {
                int next = stream.ReadByte();
                if (next < 0) return null;
                head.Append((char)next);
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") return head.ToString(0, head.Length - 4);
            }
            return null;
        }

        private static void Reply(Stream stream, string status)
        {
            byte[] bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            try { stream.Write(bytes, 0, bytes.Length); } catch (IOException) { }
        }
    }
}
