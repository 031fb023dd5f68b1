// Stand-in of the support form's web endpoint (contact.php on the public site, which can't be
// reached from here). Listens on 127.0.0.1, receives the bug report's multipart post (parsed by
// System.Net.Http.Formatting) and writes what arrived: each post to its own folder under the
// output folder, the fields in fields.txt and every attached file by its own name.
// Usage: SupportReceiver.exe [--port 8731] [--out folder]; the Support module posts here when
// DALROLIA_SUPPORT_ENDPOINT=http://127.0.0.1:8731/contact.php.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SupportReceiver
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = int.Parse(Option(args, "--port", "8731"));
            string output = Path.GetFullPath(Option(args, "--out", "received"));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/contact.php, writing to " + output);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    string folder = Receive(context.Request, output);
                    Answer(context.Response, 200, "{\"success\":true}");
                    Console.WriteLine("Received " + folder);
                }
                catch (Exception ex)
                {
                    Answer(context.Response, 400, "{\"success\":false}");
                    Console.WriteLine("Refused: " + ex.Message);
                }
            }
        }

        private static string Receive(HttpListenerRequest request, string output)
        {
            if (request.HttpMethod != "POST") throw new InvalidOperationException("only POST");
            var content = new StreamContent(request.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            MultipartMemoryStreamProvider parts = content.ReadAsMultipartAsync().GetAwaiter().GetResult();
            string folder = Path.Combine(output, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(folder);
            var fields = new StringBuilder();
            fields.AppendLine("path: " + request.Url.AbsolutePath);
            fields.AppendLine("user-agent: " + request.UserAgent);
            foreach (HttpContent part in parts.Contents)
            {
                ContentDispositionHeaderValue disposition = part.Headers.ContentDisposition;
                string name = disposition == null ? string.Empty : disposition.Name.Trim('"');
                string file = disposition == null || disposition.FileName == null ? null : Path.GetFileName(disposition.FileName.Trim('"'));
                if (file != null)
                {
                    File.WriteAllBytes(Path.Combine(folder, file), part.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                    fields.AppendLine(name + ": file " + file);
                }
                else fields.AppendLine(name + ": " + part.ReadAsStringAsync().GetAwaiter().GetResult());
            }
            File.WriteAllText(Path.Combine(folder, "fields.txt"), fields.ToString(), new UTF8Encoding(false));
            return folder;
        }

        private static void Answer(HttpListenerResponse response, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static string Option(string[] args, string name, string fallback)
        {
            int index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
        }
    }
}
