/*
 * Checks a JSON planner invitation against a fixed schema and time window, and keeps it on disk
 * encrypted for the current Windows user. `PlannerInvitationVault.Save` and `TryLoad` both go
 * through `PlannerInvitation.Parse`. A stored invitation is therefore checked again against the
 * caller's clock on each load, and one that has expired since saving loads as false. `Save` and
 * `Delete` take an exclusive lock file beside the data file before they change it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed class PlannerInvitation
    {
        public const string Endpoint = "wss://team.pitwall.example/team";
        public string Id { get; private set; }
        public string EventId { get; private set; }
        public string TeamId { get; private set; }
        public string Role { get; private set; }
        public DateTime ExpiresUtc { get; private set; }
        internal string Document { get; private set; }
        internal string TeamToken { get; private set; }
        internal string PlannerToken { get; private set; }
        /// <summary>
        /// Tokens are never part of the text form, so formatting or logging the object does not
        /// print them.
        /// </summary>
        public override string ToString() { return "DalroLia planner access (credentials hidden)"; }
        public static PlannerInvitation Parse(string document, DateTime nowUtc)
        {
            // Argument, format and invalid-operation failures, such as malformed JSON or a
            // timestamp that does not match, all become one `FormatException` with a fixed
            // message. Any other exception type propagates unchanged.
            try
            {
                // The caller's clock must be `DateTimeKind.Utc`, so it compares consistently with
                // the timestamps that `Timestamp` returns as UTC.
                if (string.IsNullOrEmpty(document) || document.Length > 4096 || nowUtc.Kind != DateTimeKind.Utc) throw new FormatException();
                // The expected document is one flat object, so a low recursion limit is enough and
                // rejects deeper nesting.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 4 };
                Dictionary<string, object> data = serializer.DeserializeObject(document) as Dictionary<string, object>;
                string[] keys = new[]{"kind","version","endpoint","id","eventId","teamId","role","issuedAtUtc","expiresAtUtc","teamToken","plannerToken"};
                // The count must equal the eleven known keys and each key must be present, so any
                // extra or missing key fails.
                if (data == null || data.Count != keys.Length) throw new FormatException();
                foreach (string key in keys) if (!data.ContainsKey(key)) throw new FormatException();
                // The version must deserialize as an `int`, so a quoted "1" fails the type test
                // even though its text matches.
                if (!(data["version"] is int) || (int)data["version"] != 1 || Text(data,"kind") != "dalrolia-planner-invitation" || Text(data,"endpoint") != Endpoint) throw new FormatException();
                // `\A` and `\z` anchor the whole value, so a trailing newline fails, which `$`
                // would allow. Each id is 1 to 64 letters, digits, underscores, dots or hyphens.
                foreach (string key in new[]{"id","eventId","teamId"}) if (!Regex.IsMatch(Text(data,key),"\\A[A-Za-z0-9_.-]{1,64}\\z")) throw new FormatException();
                // Each token must be exactly 64 lowercase hex characters, and uppercase hex fails.
                foreach (string key in new[]{"teamToken","plannerToken"}) if (!Regex.IsMatch(Text(data,key),"\\A[a-f0-9]{64}\\z")) throw new FormatException();
                string role = Text(data,"role"); if (role != "DRIVER" && role != "ENGINEER" && role != "PITWALL") throw new FormatException();
                DateTime issued = Timestamp(Text(data,"issuedAtUtc")), expires = Timestamp(Text(data,"expiresAtUtc"));
                // The issue time cannot be in the future and the expiry must be in the future. The
                // lifetime must be positive and at most 24 hours. A lifetime of 24 hours plus 1 ms
                // fails.
                if (issued > nowUtc || expires <= nowUtc || expires <= issued || expires - issued > TimeSpan.FromHours(24)) throw new FormatException();
                // `Document` is the serializer's output for the parsed dictionary, not the
                // caller's original text, and this is the form the vault encrypts.
                return new PlannerInvitation{Id=Text(data,"id"),EventId=Text(data,"eventId"),TeamId=Text(data,"teamId"),Role=role,ExpiresUtc=expires,TeamToken=Text(data,"teamToken"),PlannerToken=Text(data,"plannerToken"),Document=serializer.Serialize(data)};
            }
            catch (Exception exception) { if (!(exception is ArgumentException) && !(exception is FormatException) && !(exception is InvalidOperationException)) throw; throw new FormatException("Planneruitnodiging is ongeldig of verlopen."); }
        }
        /// <summary>
        /// Values that are not strings, such as numbers, null or nested objects, fail instead of
        /// being converted.
        /// </summary>
        private static string Text(Dictionary<string, object> data, string key) { string text = data[key] as string; if (text == null) throw new FormatException(); return text; }
        /// <summary>
        /// Only the exact millisecond form ending in `Z` parses. The combined styles make the
        /// result's `Kind` equal `Utc`.
        /// </summary>
        private static DateTime Timestamp(string text) { return DateTime.ParseExact(text,"yyyy-MM-dd'T'HH:mm:ss.fff'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal); }
    }
    public sealed class PlannerInvitationVault
    {
        /// <summary>
        /// The same entropy must be passed to both `Protect` and `Unprotect`, and a different value
        /// makes existing files unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("DalroLia.Planner.Access.v1");
        /// <summary>
        /// No byte order mark is written, and invalid UTF-8 throws. `TryLoad` catches that as an
        /// `ArgumentException`.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly string file;
        public PlannerInvitationVault(string privateDirectory)
        {
            if (string.IsNullOrWhiteSpace(privateDirectory)) throw new ArgumentException("Private directory required.");
            file = Path.Combine(Path.GetFullPath(privateDirectory), "planner-access.bin");
        }
        /// <summary>
        /// Only the file's presence is checked, not whether it still decrypts or parses.
        /// </summary>
        public bool Exists { get { return File.Exists(file); } }
        public void Delete()
        {
            // Without this early return, opening the lock file in a missing directory would throw.
            if (!Directory.Exists(Path.GetDirectoryName(file))) return;
            // The lock uses `FileShare.None`, so a concurrent `Save` or `Delete` makes this open
            // throw `IOException` instead of waiting. The lock file itself is never removed.
            using (new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                if (File.Exists(file)) File.Delete(file);
        }
        public void Save(string document, DateTime nowUtc)
        {
            // Parsing first means an invalid or expired document throws before anything on disk is
            // touched.
            PlannerInvitation invitation = PlannerInvitation.Parse(document, nowUtc);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            byte[] bytes = Utf8.GetBytes(invitation.Document), encrypted = null;
            // A fresh name for each call keeps two saves from sharing one temporary file.
            string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Encryption runs before the lock is taken, so the lock is held only for the write
                // and the swap.
                encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
                using (new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        // `Flush(true)` pushes the ciphertext to the device before the temporary
                        // file replaces the real one.
                        stream.Write(encrypted, 0, encrypted.Length); stream.Flush(true);
                    }
                    // `File.Replace` needs an existing target, so the first save uses `Move`
                    // instead.
                    if (File.Exists(file)) File.Replace(temporary, file, null);
                    else File.Move(temporary, file);
                }
            }
            finally
            {
                // Plaintext and ciphertext buffers are zeroed on success and on failure.
                Array.Clear(bytes, 0, bytes.Length);
                if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
                // The temporary file is left over only if the write or swap failed.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        public bool TryLoad(DateTime nowUtc, out PlannerInvitation invitation)
        {
            invitation = null; byte[] source = null;
            // Missing, oversized, undecryptable, undecodable, malformed or expired data all return
            // false. Other exception types propagate, and an invalid file is never deleted.
            try
            {
                // The size is checked before reading, so a large file is rejected without being
                // loaded into memory.
                if (!File.Exists(file) || new FileInfo(file).Length > 8192) return false;
                // Data written by another Windows user, or changed on disk, fails here with
                // `CryptographicException`.
                source = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser);
                invitation = PlannerInvitation.Parse(Utf8.GetString(source), nowUtc);
                return true;
            }
            catch (Exception exception) { if (!(exception is IOException) && !(exception is UnauthorizedAccessException) && !(exception is CryptographicException) && !(exception is ArgumentException) && !(exception is FormatException)) throw; return false; }
            finally { if (source != null) Array.Clear(source, 0, source.Length); }
        }
    }
}
