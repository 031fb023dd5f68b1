/*
 * Fetches the component catalogue and package files from a fixed update address through a receive
 * delegate. The default delegate is HTTPS, and the constructor can substitute another one. Check
 * downloads at most 65536 bytes and decodes them as strict UTF-8 before passing them to
 * ContentLibrary.Parse. Download validates the release, writes it into a new folder and verifies
 * its size and hash. CopyBounded is also used by ContentInstallPreparation to limit both byte
 * count and elapsed time.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Core {
    public sealed class ContentUpdateClient {
        public const string BaseUrl = "https://updates.example/components/";
        readonly Action<Uri, Stream, long> _receive;
        public ContentUpdateClient() : this(ReceiveHttps) { }
        public ContentUpdateClient(Action<Uri, Stream, long> receive) { _receive = receive; }
        public ContentRelease[] Check() {
            using (var body = new MemoryStream()) { _receive(new Uri(BaseUrl + "catalogue.json"), body, 65536);
                // This check repeats the limit in case a substituted delegate ignores the maximum
                // it is given.
                if (body.Length > 65536) throw new InvalidDataException("Catalogus te groot.");
                // The decoder throws on invalid UTF-8 and keeps a leading byte-order mark, which
                // is trimmed so the JSON starts cleanly.
                return ContentLibrary.Parse(new System.Text.UTF8Encoding(false, true).GetString(body.ToArray()).TrimStart('\uFEFF')); }
        }
        public string Download(ContentRelease release, string cacheRoot) {
            // Wrapping the single release in a catalogue reuses Parse's checks. Most importantly,
            // the package name is checked before it is used in a path and a URL.
            ContentLibrary.Parse(new JavaScriptSerializer().Serialize(new ContentCatalogue { schemaVersion = 1, releases = new[] { release } }));
            var dir = Path.Combine(Path.GetFullPath(cacheRoot), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
            var target = Path.Combine(dir, release.package);
            try { using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) _receive(new Uri(BaseUrl + release.package), output, release.bytes);
                ContentLibrary.VerifyFile(release, target); return target; }
            catch { if (File.Exists(target)) File.Delete(target); throw; }
        }
        public static void CopyBounded(Stream input, Stream output, long maximum) { var deadline = System.Diagnostics.Stopwatch.StartNew(); var buffer = new byte[32768]; long total = 0; int count;
            // The limit is checked before each chunk is written, so no more than maximum bytes are
            // ever written. The 45-second deadline covers the whole copy but is only checked
            // between reads.
            while ((count = input.Read(buffer, 0, buffer.Length)) != 0) { total += count; if (total > maximum || deadline.Elapsed.TotalSeconds > 45) throw new InvalidDataException("Download te groot of te langzaam."); output.Write(buffer, 0, count); }
        }
        static void ReceiveHttps(Uri uri, Stream output, long maximum) {
            // Only the expected host on the default HTTPS port is accepted, with a single-segment
            // /components/ path and no query or user info.
            if (uri.Scheme != "https" || uri.Host != "updates.example" || !uri.IsDefaultPort ||
                !Regex.IsMatch(uri.AbsolutePath, "^/components/[a-zA-Z0-9._-]+$") || uri.AbsolutePath.Contains("..") ||
                uri.Query.Length != 0 || uri.UserInfo.Length != 0) throw new InvalidDataException("Onveilig componentadres.");
            var request = (HttpWebRequest)WebRequest.Create(uri);
            // With redirects off, a 3xx answer is not followed and fails the status check below.
            request.AllowAutoRedirect = false; request.Timeout = 8000; request.ReadWriteTimeout = 8000;
            request.UserAgent = "DalroLia-Content-Updater/1.0";
            using (var response = (HttpWebResponse)request.GetResponse()) {
                // An unknown ContentLength of -1 passes this check, and CopyBounded still enforces
                // the maximum.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximum) throw new InvalidDataException("Onverwacht antwoord van de updateserver.");
                using (var input = response.GetResponseStream()) CopyBounded(input, output, maximum);
            }
        }
    }
}
