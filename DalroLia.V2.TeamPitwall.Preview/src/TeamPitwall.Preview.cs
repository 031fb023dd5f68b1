/*
 * Stores team pitwall access data for the current Windows user. Planner invitations and team
 * access codes are checked, encrypted with DPAPI under the CurrentUser scope and written to files,
 * while a member profile and a minimum driver time setting are kept as small JSON files.
 * PlannerInvitation.Parse is the single check for invitation JSON, and PlannerInvitationVault runs
 * it both before saving and after decrypting, so a stored invitation that has expired or been
 * altered loads as false. TeamMemberProfile supplies a member id and name, derives 64-hex team
 * tokens and builds the JSON access document. Each writer fills a temporary file first and then
 * swaps it in with File.Replace or File.Move, and each reader caps the file size before reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// Immutable result of Parse: the public properties are set only there, and the tokens and the
    /// normalised document are internal so only this assembly can reach them.
    /// </summary>
    public sealed class PlannerInvitation
    {
        /// <summary>
        /// Parse requires the invitation's "endpoint" value to equal this string exactly, so an
        /// invitation pointing anywhere else is rejected.
        /// </summary>
        public const string Endpoint = "wss://team.dalrolia.example/team";
        public string Id { get; private set; }
        public string EventId { get; private set; }
        public string TeamId { get; private set; }
        public string Role { get; private set; }
        public DateTime ExpiresUtc { get; private set; }
        /// <summary>
        /// The re-serialized dictionary produced by Parse, not the caller's original text;
        /// PlannerInvitationVault encrypts this string.
        /// </summary>
        internal string Document { get; private set; }
        internal string TeamToken { get; private set; }
        internal string PlannerToken { get; private set; }

        /// <summary>
        /// Keeps both tokens out of logs or debugger views that call ToString.
        /// </summary>
        public override string ToString() { return "DalroLia planner access (credentials hidden)"; }
        /// <summary>
        /// Checks, in order: input size and clock kind, JSON shape, exact key set,
        /// version/kind/endpoint, id formats, token formats, role and the time window. Every
        /// failure, including argument and invalid-operation errors from the serializer, is
        /// rethrown as one FormatException with the same message, so callers cannot tell which
        /// check failed.
        /// </summary>
        public static PlannerInvitation Parse(string document, DateTime nowUtc)
        {
            try {
                // nowUtc must have Kind Utc because it is compared with timestamps that Timestamp
                // returns as Utc; a Local or Unspecified value is rejected instead of being
                // compared with a silent offset.
                if (string.IsNullOrEmpty(document) || document.Length > 4096 || nowUtc.Kind != DateTimeKind.Utc)
                    throw new FormatException();
                // The length limit matches the 4096-character check above, and the recursion limit
                // keeps nested objects and arrays shallow.
                var serializer = new global::System.Web.Script.Serialization.JavaScriptSerializer {
                    MaxJsonLength = 4096,
                    RecursionLimit = 4
                };
                // A top-level JSON array, string or number gives null here and is rejected on the
                // next check.
                var data = serializer.DeserializeObject(document) as global::System.Collections.Generic.Dictionary<string, object>;
                string[] properties = { "kind", "version", "endpoint", "id", "eventId", "teamId", "role",
                    "issuedAtUtc", "expiresAtUtc", "teamToken", "plannerToken" };
                // Requiring exactly eleven keys, together with the loop below, means no key may be
                // missing and no extra key is allowed.
                if (data == null || data.Count != properties.Length) throw new FormatException();
                foreach (string property in properties) if (!data.ContainsKey(property)) throw new FormatException();
                // The version must arrive as a boxed int equal to 1; a JSON string "1" fails the
                // is-int test.
                if (!(data["version"] is int) || (int)data["version"] != 1 ||
                    Text(data, "kind") != "dalrolia-planner-invitation" || Text(data, "endpoint") != Endpoint)
                    throw new FormatException();
                // Each identifier must be 1 to 64 characters from letters, digits, underscore, dot
                // and hyphen; \A and \z anchor the whole string, so a trailing newline fails.
                foreach (string key in new[] { "id", "eventId", "teamId" })
                    if (!global::System.Text.RegularExpressions.Regex.IsMatch(Text(data, key), @"\A[A-Za-z0-9_.-]{1,64}\z"))
                        throw new FormatException();
                // Tokens must be exactly 64 lowercase hex characters; uppercase hex is rejected
                // here, which is why TeamMemberProfile.TeamToken lowercases its output.
                foreach (string key in new[] { "teamToken", "plannerToken" })
                    if (!global::System.Text.RegularExpressions.Regex.IsMatch(Text(data, key), @"\A[a-f0-9]{64}\z"))
                        throw new FormatException();
                string role = Text(data, "role");
                if (role != "DRIVER" && role != "ENGINEER" && role != "PITWALL") throw new FormatException();
                DateTime issued = Timestamp(Text(data, "issuedAtUtc"));
                DateTime expires = Timestamp(Text(data, "expiresAtUtc"));
                // Window rules: issued at or before now, expires after now and after issued,
                // lifetime at most 24 hours. Example: issued 10:00:00.000, expires 10:00:00.000
                // the next day, now 12:00 gives exactly 24 hours and passes; one extra millisecond
                // of lifetime is rejected.
                if (issued > nowUtc || expires <= nowUtc || expires <= issued || expires - issued > TimeSpan.FromHours(24))
                    throw new FormatException();
                // Document is serialized again from the parsed dictionary rather than copied from
                // the input, so what gets stored is the validated data.
                return new PlannerInvitation {
                    Id = Text(data, "id"),
                    EventId = Text(data, "eventId"),
                    TeamId = Text(data, "teamId"),
                    Role = role,
                    ExpiresUtc = expires,
                    TeamToken = Text(data, "teamToken"),
                    PlannerToken = Text(data, "plannerToken"),
                    Document = serializer.Serialize(data)
                };
            }
            catch (ArgumentException) { throw new FormatException("Planneruitnodiging is ongeldig of verlopen."); }
            catch (FormatException) { throw new FormatException("Planneruitnodiging is ongeldig of verlopen."); }
            catch (InvalidOperationException) { throw new FormatException("Planneruitnodiging is ongeldig of verlopen."); }
        }
        /// <summary>
        /// Non-string values such as numbers, booleans, null or nested objects throw
        /// FormatException, which Parse reports with its single message.
        /// </summary>
        private static string Text(global::System.Collections.Generic.Dictionary<string, object> data, string key)
        {
            var value = data[key] as string;
            if (value == null) throw new FormatException();
            return value;
        }
        /// <summary>
        /// The format requires exactly three fractional digits and a literal trailing Z; for
        /// example "...T10:00:00Z" without milliseconds fails. The style flags return a DateTime of
        /// Kind Utc that can be compared with nowUtc.
        /// </summary>
        private static DateTime Timestamp(string text)
        {
            return DateTime.ParseExact(text, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// Keeps one planner invitation as a DPAPI-encrypted file in the given directory; only the same
    /// Windows user can decrypt it, and every load runs Parse again.
    /// </summary>
    public sealed class PlannerInvitationVault
    {
        /// <summary>
        /// Absolute path of planner-access.bin, fixed in the constructor.
        /// </summary>
        private readonly string file;
        /// <summary>
        /// Strict UTF-8 without BOM: invalid bytes throw DecoderFallbackException, which is an
        /// ArgumentException and so makes TryLoad return false.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// The same entropy is passed to Protect and Unprotect; changing it makes every existing
        /// file fail to decrypt, and TryLoad then returns false.
        /// </summary>
        private static readonly byte[] Entropy = System.Text.Encoding.ASCII.GetBytes("DalroLia.Planner.Access.v1");
        /// <summary>
        /// Relative directories are resolved against the current working directory once, here, so
        /// later changes to the working directory do not move the file.
        /// </summary>
        public PlannerInvitationVault(string privateDirectory)
        {
            if (string.IsNullOrWhiteSpace(privateDirectory))
                throw new ArgumentException("Private directory required.");
            file = global::System.IO.Path.Combine(
                global::System.IO.Path.GetFullPath(privateDirectory), "planner-access.bin");
        }
        public bool Exists { get { return global::System.IO.File.Exists(file); } }
        /// <summary>
        /// Returns quietly when the directory does not exist. It otherwise holds the shared ".lock"
        /// file while deleting, like Save.
        /// </summary>
        public void Delete()
        {
            if (!global::System.IO.Directory.Exists(global::System.IO.Path.GetDirectoryName(file))) return;
            // FileShare.None makes a second concurrent open of the lock file fail with IOException
            // instead of waiting, so overlapping Save and Delete calls fail rather than
            // interleave.
            using (var oncePerProcess = new global::System.IO.FileStream(file + ".lock", global::System.IO.FileMode.OpenOrCreate,
                                                     global::System.IO.FileAccess.ReadWrite, global::System.IO.FileShare.None))
                if (global::System.IO.File.Exists(file)) global::System.IO.File.Delete(file);
        }
        /// <summary>
        /// Throws FormatException for an invalid or expired invitation before anything is written.
        /// It then encrypts the normalised document, writes it to a temporary file under the lock
        /// and swaps that file into place.
        /// </summary>
        public void Save(string document, DateTime nowUtc)
        {
            PlannerInvitation invitation = PlannerInvitation.Parse(document, nowUtc);
            global::System.IO.Directory.CreateDirectory(global::System.IO.Path.GetDirectoryName(file));
            byte[] data = Utf8.GetBytes(invitation.Document), protectedData = null;
            // A GUID in the temporary name keeps concurrent saves from colliding, and CreateNew
            // below fails if the name already exists.
            string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // CurrentUser scope ties decryption to this Windows user, so the file is useless
                // to TryLoad under another account.
                protectedData = global::System.Security.Cryptography.ProtectedData.Protect(data, Entropy, global::System.Security.Cryptography.DataProtectionScope.CurrentUser);
                using (var oncePerProcess = new global::System.IO.FileStream(file + ".lock", global::System.IO.FileMode.OpenOrCreate,
                                                         global::System.IO.FileAccess.ReadWrite, global::System.IO.FileShare.None)) {
                    // WriteThrough together with Flush(true) pushes the encrypted bytes to disk
                    // before the rename, so the swap never installs a half-written file.
                    using (var output = new global::System.IO.FileStream(temporary, global::System.IO.FileMode.CreateNew,
                                                     global::System.IO.FileAccess.Write, global::System.IO.FileShare.None,
                                                     4096, global::System.IO.FileOptions.WriteThrough)) {
                        output.Write(protectedData, 0, protectedData.Length);
                        output.Flush(true);
                    }
                    // File.Replace needs an existing target, so the first save uses Move instead.
                    if (global::System.IO.File.Exists(file)) global::System.IO.File.Replace(temporary, file, null);
                    else global::System.IO.File.Move(temporary, file);
                }
            } finally {
                // Plain and encrypted byte copies are zeroed on every path, whether the save
                // succeeds or fails.
                Array.Clear(data, 0, data.Length);
                if (protectedData != null) Array.Clear(protectedData, 0, protectedData.Length);
                // After a successful swap the temporary file no longer exists; after a failure it
                // is removed here.
                if (global::System.IO.File.Exists(temporary)) global::System.IO.File.Delete(temporary);
            }
        }
        /// <summary>
        /// Returns false, never throws, for a missing or oversized file, I/O or access errors,
        /// decryption failure, invalid UTF-8 or an invitation Parse rejects. An expired invitation
        /// returns false but the file is left in place.
        /// </summary>
        public bool TryLoad(DateTime nowUtc, out PlannerInvitation invitation)
        {
            invitation = null;
            byte[] data = null;
            try {
                // The cap is 8192 bytes because the DPAPI blob is larger than the up to
                // 4096-character document inside it.
                if (!global::System.IO.File.Exists(file) || new global::System.IO.FileInfo(file).Length > 8192)
                    return false;
                data = global::System.Security.Cryptography.ProtectedData.Unprotect(global::System.IO.File.ReadAllBytes(file),
                    Entropy, global::System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // Parse runs with the caller's clock, so the same file can load today and return
                // false once expiresAtUtc has passed.
                invitation = PlannerInvitation.Parse(Utf8.GetString(data), nowUtc);
                return true;
            }
            catch (global::System.IO.IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (global::System.Security.Cryptography.CryptographicException) { return false; }
            catch (ArgumentException) { return false; }
            catch (FormatException) { return false; }
            finally { if (data != null) Array.Clear(data, 0, data.Length); }
        }
    }
}

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// Persists the local member's id and display name as planner-member.json, and builds the team
    /// token and access document the planner sends.
    /// </summary>
    public sealed class TeamMemberProfile
    {
        private readonly string file;
        public string MemberId { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// If the file exists it must be at most 4096 bytes and hold exactly "id" (32 lowercase
        /// hex) and "name"; otherwise FormatException is thrown. A bad name throws
        /// ArgumentException from ValidateName, and invalid JSON throws from the serializer.
        /// </summary>
        public TeamMemberProfile(string directory)
        {
            file = global::System.IO.Path.Combine(directory, "planner-member.json");
            if (global::System.IO.File.Exists(file)) {
                if (new global::System.IO.FileInfo(file).Length > 4096)
                    throw new FormatException("Lidprofiel ongeldig");
                var profile = new global::System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<
                    global::System.Collections.Generic.Dictionary<string, string>>(global::System.IO.File.ReadAllText(file));
                if (profile == null || profile.Count != 2 || !profile.ContainsKey("id") || !profile.ContainsKey("name") ||
                    !global::System.Text.RegularExpressions.Regex.IsMatch(profile["id"] ?? "", @"\A[a-f0-9]{32}\z"))
                    throw new FormatException("Lidprofiel ongeldig");
                MemberId = profile["id"]; Name = ValidateName(profile["name"]);
            } else {
                // A new profile gets a random 32-hex id and an empty name; neither is written to
                // disk until SaveName succeeds, so a new id is created on each construction until
                // then.
                MemberId = Guid.NewGuid().ToString("N"); Name = string.Empty;
            }
        }
        /// <summary>
        /// Length is checked before trimming, so surrounding spaces count toward the 80-character
        /// limit. Example: "  Max  " passes the checks and is returned as "Max"; a string with a
        /// tab or newline is rejected because those are control characters.
        /// </summary>
        public static string ValidateName(string value)
        {
            if (value == null || value.Length > 80 || string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Vul je eigen coureursnaam in (maximaal 80 tekens).");
            foreach (char character in value) if (char.IsControl(character))
                throw new ArgumentException("Coureursnaam bevat ongeldige tekens.");
            return (value).Trim();
        }
        /// <summary>
        /// Validates first, then writes {id, name} to a temporary file and swaps it in; Name
        /// changes only after the swap succeeds, so a failed write leaves the old name in memory.
        /// </summary>
        public void SaveName(string value)
        {
            string name = ValidateName(value);
            string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            global::System.IO.Directory.CreateDirectory(global::System.IO.Path.GetDirectoryName(file));
            try {
                global::System.IO.File.WriteAllText(temporary,
                    new global::System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                        new global::System.Collections.Generic.Dictionary<string, string> { { "id", MemberId }, { "name", name } }),
                    new global::System.Text.UTF8Encoding(false));
                if (global::System.IO.File.Exists(file)) global::System.IO.File.Replace(temporary, file, null);
                else global::System.IO.File.Move(temporary, file);
                Name = name;
            } finally { if (global::System.IO.File.Exists(temporary)) global::System.IO.File.Delete(temporary); }
        }
        /// <summary>
        /// Accepts codes of 8 to 128 characters. A code that is already 64 hex characters is only
        /// lowercased; any other code is hashed with SHA-256 over its UTF-8 bytes and returned as
        /// 64 lowercase hex characters. Either way the result fits the token pattern Parse
        /// enforces.
        /// </summary>
        public static string TeamToken(string code)
        {
            if (string.IsNullOrWhiteSpace(code) || code.Length < 8 || code.Length > 128) throw new ArgumentException("Geldige teamcode ontbreekt.");
            // Example: a 64-character uppercase hex code is returned lowercased and not hashed, so
            // pasting a token and pasting its lowercase form give the same result.
            if (global::System.Text.RegularExpressions.Regex.IsMatch(code, @"\A[a-fA-F0-9]{64}\z")) return code.ToLowerInvariant();
            byte[] bytes = Encoding.UTF8.GetBytes(code);
            // BitConverter yields "AB-CD-..."; removing hyphens and lowercasing gives 32 bytes as
            // 64 hex characters. The input bytes are cleared even if hashing throws.
            try { using (var hash = global::System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        /// <summary>
        /// eventId, teamId and token are inserted unchecked; only the stored name is checked again.
        /// </summary>
        public string AccessDocument(string eventId, string teamId, string token)
        {
            // Throws ArgumentException for a profile whose name was never saved, because an empty
            // Name fails ValidateName.
            ValidateName(Name);
            return new global::System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                new global::System.Collections.Generic.Dictionary<string, string> {
                    { "eventId", eventId }, { "teamId", teamId }, { "token", token },
                    { "memberId", MemberId }, { "name", Name }
                });
        }
    }
}

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// Stores one team access code as team-access.bin: a fixed header followed by a DPAPI
    /// CurrentUser blob, written through a fixed-name temporary file. Read problems are logged
    /// through the optional logger and reported as false.
    /// </summary>
    public sealed class TeamPitwallCredentialVault
    {
        public const string FileName = "team-access.bin";
        private const int MinimumCodeCharacters = 8;
        private const int MaximumCodeCharacters = 128;
        private const int MaximumFileBytes = 4096;

        /// <summary>
        /// TryLoad requires the file to start with exactly these bytes; a file without them is
        /// reported as an unknown format.
        /// </summary>
        private static readonly byte[] Header = new byte[] { (byte)'R', (byte)'C', (byte)'2', (byte)'T', (byte)'P', 1 };
        /// <summary>
        /// Passed to both Protect and Unprotect; changing it makes every stored file fail to
        /// decrypt.
        /// </summary>
        private static readonly byte[] AdditionalEntropy = new byte[] {
            0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07,
            0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d, 0x0e, 0x0f
        };

        private readonly string _file;
        /// <summary>
        /// A fixed temporary name, unlike the GUID names in the other writers; Save opens it with
        /// FileMode.Create, so a leftover file from an earlier failed save is overwritten.
        /// </summary>
        private readonly string _temporary;
        private readonly IModuleLogger _logger;
        private readonly UTF8Encoding _utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Both paths go through SafeChild, which rejects a file name that resolves outside the
        /// configuration directory. A null logger is allowed and turns warnings off.
        /// </summary>
        public TeamPitwallCredentialVault(string configurationDirectory, IModuleLogger logger)
        {
            if (string.IsNullOrWhiteSpace(configurationDirectory))
                throw new ArgumentException("Team Pitwall-configuratiemap ontbreekt.", "configurationDirectory");
            string root = Path.GetFullPath(configurationDirectory);
            _file = SafeChild(root, FileName);
            _temporary = SafeChild(root, "team-access.bin.new");
            _logger = logger;
        }

        public bool Exists { get { return File.Exists(_file); } }

        /// <summary>
        /// Throws ArgumentException for a code that fails ValidateAccessCode and
        /// InvalidDataException if header plus blob exceed 4096 bytes. Nothing is written in either
        /// case.
        /// </summary>
        public void Save(string accessCode)
        {
            ValidateAccessCode(accessCode);
            byte[] utf8 = null;
            byte[] protectedData = null;
            byte[] output = null;
            try {
                utf8 = _utf8.GetBytes(accessCode);
                protectedData = ProtectedData.Protect(utf8, AdditionalEntropy,
                    DataProtectionScope.CurrentUser);
                output = new byte[Header.Length + protectedData.Length];
                Buffer.BlockCopy(Header, 0, output, 0, Header.Length);
                Buffer.BlockCopy(protectedData, 0, output, Header.Length, protectedData.Length);
                // The size is checked before any file is touched, using the same limit that
                // TryLoad enforces on reading.
                if (output.Length > MaximumFileBytes) throw new InvalidDataException("De beveiligde Team Pitwall-toegang is onverwacht groot.");

                string directory = Path.GetDirectoryName(_file);
                Directory.CreateDirectory(directory);
                // The buffer size equals the file limit, so the whole output goes out in one
                // write; WriteThrough and Flush(true) make it durable before the swap.
                using (FileStream stream = new FileStream(_temporary, FileMode.Create, FileAccess.Write,
                                                          FileShare.None, MaximumFileBytes,
                                                          FileOptions.WriteThrough)) {
                    stream.Write(output, 0, output.Length);
                    stream.Flush(true);
                }
                // The final true tells File.Replace to ignore metadata merge errors instead of
                // failing the swap.
                if (File.Exists(_file)) File.Replace(_temporary, _file, null, true);
                else File.Move(_temporary, _file);
            } finally {
                // All three buffers are zeroed and the temporary file is removed even when
                // encryption, writing or the swap throws.
                Clear(utf8); Clear(protectedData); Clear(output);
                TryDeleteTemporary();
            }
        }

        /// <summary>
        /// Returns false with a logged warning for a bad size, an unknown header, or an expected
        /// read failure. Any other exception type is rethrown. On success the decrypted code is
        /// returned only after it passes ValidateAccessCode again.
        /// </summary>
        public bool TryLoad(out string accessCode)
        {
            accessCode = null;
            byte[] document = null;
            byte[] protectedData = null;
            byte[] plain = null;
            try {
                if (!File.Exists(_file)) return false;
                var info = new FileInfo(_file);
                // A file that is no longer than the header cannot contain a blob, and one over
                // 4096 bytes cannot have come from Save.
                if (info.Length <= Header.Length || info.Length > MaximumFileBytes) {
                    Warn("Beveiligde Team Pitwall-toegang is ongeldig en genegeerd.");
                    return false;
                }
                document = File.ReadAllBytes(_file);
                if (!HasValidHeader(document)) {
                    Warn("Beveiligde Team Pitwall-toegang heeft een onbekend formaat.");
                    return false;
                }
                // Strips the header so only the DPAPI blob reaches Unprotect.
                protectedData = new byte[document.Length - Header.Length];
                Buffer.BlockCopy(document, Header.Length, protectedData, 0, protectedData.Length);
                plain = ProtectedData.Unprotect(protectedData, AdditionalEntropy,
                    DataProtectionScope.CurrentUser);
                string value = _utf8.GetString(plain);
                // A code that decrypts but fails the rules throws ArgumentException, which the
                // catch below treats as an expected failure.
                ValidateAccessCode(value);
                accessCode = value;
                return true;
            } catch (Exception exception) {
                // Only the types listed in IsExpectedReadFailure become false; any other exception
                // propagates to the caller unchanged.
                if (!IsExpectedReadFailure(exception)) throw;
                Warn("Beveiligde Team Pitwall-toegang kon niet door deze Windows-gebruiker worden gelezen.");
                return false;
            } finally {
                Clear(document); Clear(protectedData); Clear(plain);
            }
        }

        /// <summary>
        /// Removes the stored file and any leftover temporary file; a missing file is not an error.
        /// </summary>
        public void Delete()
        {
            if (File.Exists(_file)) File.Delete(_file);
            TryDeleteTemporary();
        }

        /// <summary>
        /// Rules shared by Save and TryLoad: 8 to 128 characters, not all whitespace, and no
        /// control characters anywhere.
        /// </summary>
        private static void ValidateAccessCode(string accessCode)
        {
            if (string.IsNullOrWhiteSpace(accessCode) || accessCode.Length < MinimumCodeCharacters ||
                accessCode.Length > MaximumCodeCharacters)
                throw new ArgumentException("De Team Pitwall-toegang heeft een ongeldige lengte.", "accessCode");
            for (int i = 0; i < accessCode.Length; i++)
                if (char.IsControl(accessCode[i]))
                    throw new ArgumentException("De Team Pitwall-toegang bevat ongeldige tekens.", "accessCode");
        }

        /// <summary>
        /// Byte-by-byte prefix check; a document that is only the header, with no blob, is also
        /// rejected.
        /// </summary>
        private static bool HasValidHeader(byte[] document)
        {
            if (document == null || document.Length <= Header.Length) return false;
            for (int i = 0; i < Header.Length; i++)
                if (document[i] != Header[i]) return false;
            return true;
        }

        /// <summary>
        /// DecoderFallbackException already derives from ArgumentException; listing both keeps the
        /// same outcome.
        /// </summary>
        private static bool IsExpectedReadFailure(Exception exception)
        {
            return exception is IOException || exception is UnauthorizedAccessException ||
                   exception is CryptographicException || exception is DecoderFallbackException ||
                   exception is ArgumentException;
        }

        /// <summary>
        /// Resolves the child path and requires it to begin with the root plus one separator,
        /// ignoring case. Example: with root C:\cfg the boundary is "C:\cfg\", so "..\x" resolving
        /// to C:\x, or a sibling folder such as C:\cfg2, throws InvalidDataException.
        /// </summary>
        private static string SafeChild(string root, string fileName)
        {
            string fullRoot = Path.GetFullPath(root);
            string fullPath = Path.GetFullPath(Path.Combine(fullRoot, fileName));
            string boundary = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                              Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Team Pitwall-toegangspad is onveilig.");
            return fullPath;
        }

        private static void Clear(byte[] value) { if (value != null) Array.Clear(value, 0, value.Length); }
        /// <summary>
        /// Cleanup must never hide the result of Save or Delete, so any failure here is only
        /// logged.
        /// </summary>
        private void TryDeleteTemporary()
        {
            try { if (File.Exists(_temporary)) File.Delete(_temporary); }
            catch { Warn("Tijdelijk Team Pitwall-toegangsbestand kon niet worden opgeruimd."); }
        }
        /// <summary>
        /// Warnings are dropped when no logger was given.
        /// </summary>
        private void Warn(string message) { if (_logger != null) _logger.Warning(message); }
    }
}

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// Keeps one setting, the minimum driver minutes, as a small JSON file; every read problem is
    /// reported as 0.
    /// </summary>
    internal sealed class TeamPitwallDriverShareSettingsStore
    {
        internal const string FileName = "driver-share-settings.json";
        private const int MaximumFileBytes = 1024;
        private readonly string _file;
        /// <summary>
        /// The serializer's length limit equals the file byte limit, and nesting is kept shallow
        /// for the flat settings object.
        /// </summary>
        private readonly global::System.Web.Script.Serialization.JavaScriptSerializer _json =
            new global::System.Web.Script.Serialization.JavaScriptSerializer {
                MaxJsonLength = MaximumFileBytes,
                RecursionLimit = 3
            };
        internal TeamPitwallDriverShareSettingsStore(string configurationDirectory)
        {
            if (string.IsNullOrWhiteSpace(configurationDirectory)) throw new ArgumentException("Team Pitwall-configuratiemap ontbreekt.", "configurationDirectory");
            string root = global::System.IO.Path.GetFullPath(configurationDirectory);
            _file = SafeChild(root, FileName);
        }
        /// <summary>
        /// Returns 0 for a missing, empty or oversized file, invalid JSON, a schema version other
        /// than 1, or minutes outside the range; 0 is also a valid stored value, so callers cannot
        /// tell these cases apart.
        /// </summary>
        internal double Load()
        {
            try {
                if (!global::System.IO.File.Exists(_file)) return 0;
                var info = new global::System.IO.FileInfo(_file);
                if (info.Length <= 0 || info.Length > MaximumFileBytes) return 0;
                var document = _json.Deserialize<SettingsDocument>(
                    global::System.IO.File.ReadAllText(_file, global::System.Text.Encoding.UTF8));
                // A stored 400 or NaN falls back to 0 rather than being clamped.
                return document != null && document.SchemaVersion == 1 &&
                       ValidMinutes(document.MinimumDriverMinutes) ? document.MinimumDriverMinutes : 0;
            }
            catch { return 0; }
        }
        /// <summary>
        /// Throws InvalidDataException for minutes outside 0 to 360 and for output over 1024 bytes,
        /// both before any file is written.
        /// </summary>
        internal void Save(double minutes)
        {
            if (!ValidMinutes(minutes)) throw new global::System.IO.InvalidDataException("Minimumrijtijd moet tussen 0 en 360 minuten staan.");
            string directory = global::System.IO.Path.GetDirectoryName(_file);
            global::System.IO.Directory.CreateDirectory(directory);
            // Rounds to one decimal, for example 12.34 becomes 12.3, so stored values stay short.
            string json = _json.Serialize(new SettingsDocument {
                SchemaVersion = 1,
                MinimumDriverMinutes = global::System.Math.Round(minutes, 1)
            });
            byte[] data = new global::System.Text.UTF8Encoding(false).GetBytes(json);
            if (data.Length > MaximumFileBytes) throw new global::System.IO.InvalidDataException("Rijtijdinstelling is onverwacht groot.");
            // The temporary name goes through SafeChild like the main file, and FileMode.Create
            // below overwrites a leftover copy.
            string temporary = SafeChild(directory, FileName + ".new");
            using (var output = new global::System.IO.FileStream(temporary, global::System.IO.FileMode.Create,
                global::System.IO.FileAccess.Write, global::System.IO.FileShare.None, 4096,
                global::System.IO.FileOptions.WriteThrough)) {
                output.Write(data, 0, data.Length);
                output.Flush(true);
            }
            // Unlike the credential vault's Save, no finally removes the temporary file if writing
            // or the swap fails.
            if (global::System.IO.File.Exists(_file)) global::System.IO.File.Replace(temporary, _file, null, true);
            else global::System.IO.File.Move(temporary, _file);
        }
        /// <summary>
        /// NaN and infinities are rejected explicitly; the range is inclusive, so 0 and 360 pass
        /// and 360.1 fails.
        /// </summary>
        private static bool ValidMinutes(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 && value <= 360;
        }
        /// <summary>
        /// Same boundary rule as the credential vault's SafeChild: the resolved path must start
        /// with root plus separator, ignoring case.
        /// </summary>
        private static string SafeChild(string root, string name)
        {
            string fullRoot = global::System.IO.Path.GetFullPath(root);
            string fullPath = global::System.IO.Path.GetFullPath(global::System.IO.Path.Combine(fullRoot, name));
            string boundary = fullRoot.TrimEnd(global::System.IO.Path.DirectorySeparatorChar, global::System.IO.Path.AltDirectorySeparatorChar) + global::System.IO.Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
                throw new global::System.IO.InvalidDataException("Team Pitwall-configuratiepad is onveilig.");
            return fullPath;
        }
        /// <summary>
        /// The property names are the JSON keys the serializer reads and writes, so renaming one
        /// makes files written earlier load as 0.
        /// </summary>
        private sealed class SettingsDocument
        {
            public int SchemaVersion { get; set; }
            public double MinimumDriverMinutes { get; set; }
        }
    }
}
