/*
 * Reads a single fixed-name command file from the directory given at construction and turns it
 * into a ControlDeckCommandReadResult. ReadOnce rejects a missing, reparse-point, empty or
 * oversized file, then reads the bytes and decodes them as strict UTF-8. It passes the text to a
 * ControlDeckCommandGate owned by this instance, so any state the gate keeps carries across calls.
 * Each handled failure becomes a Reject with a short code instead of an exception.
 */
using System;
using System.IO;
using System.Text;

namespace DalroLia.V2.StreamDeck {
    /// <summary>Leest en valideert Control Deck-opdrachten uit één vaste map.</summary>
    public sealed class ControlDeckCommandFileReader {
        public const string CommandFileName = "PrisaToCommand.txt";
        public const int MaximumFileBytes = 256;
        /// <summary>
        /// The false argument means no byte order mark is written; the true argument makes decoding
        /// throw DecoderFallbackException on invalid bytes, which ReadOnce maps to "encoding".
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private readonly string _rootDirectory;
        private readonly string _commandFile;
        private readonly ControlDeckCommandGate _gate;
        public ControlDeckCommandFileReader(string rootDirectory) {
            if (String.IsNullOrWhiteSpace(rootDirectory)) throw new ArgumentException("Een vaste Control Deck-map is verplicht.", "rootDirectory");
            _rootDirectory = Path.GetFullPath(rootDirectory);
            _commandFile = Path.GetFullPath(Path.Combine(_rootDirectory, CommandFileName));
            // Trimming first avoids a doubled separator: "C:\Deck\" and "C:\Deck" both give the
            // prefix "C:\Deck\", and "C:\Deck\PrisaToCommand.txt" starts with it.
            string prefix = _rootDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!_commandFile.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Het Control Deck-bestand valt buiten de vaste map.");
            _gate = new ControlDeckCommandGate();
        }
        public string CommandFilePath { get { return _commandFile; } }
        /// <summary>Controleert éénmalig de vaste commandolocatie.</summary>
        public ControlDeckCommandReadResult ReadOnce(DateTime nowUtc) {
            try {
                FileInfo info = new FileInfo(_commandFile);
                if (!info.Exists) return ControlDeckCommandReadResult.Reject("missing");
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) return ControlDeckCommandReadResult.Reject("reparse-point");
                if (info.Length <= 0) return ControlDeckCommandReadResult.Reject("empty");
                if (info.Length > MaximumFileBytes) return ControlDeckCommandReadResult.Reject("too-large");
                byte[] bytes;
                // The length is checked again on the open stream because the file can change
                // between the FileInfo check and opening. The share flags let a writer keep the
                // file open or delete it meanwhile.
                using (FileStream stream = new FileStream(_commandFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    if (stream.Length <= 0 || stream.Length > MaximumFileBytes) return ControlDeckCommandReadResult.Reject(stream.Length <= 0 ? "empty" : "too-large");
                    bytes = new byte[(int)stream.Length];
                    int offset = 0;
                    // Read may return fewer bytes than asked, so it loops. A zero return before
                    // the buffer is full means the file shrank, and the read is rejected.
                    while (offset < bytes.Length) {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0) return ControlDeckCommandReadResult.Reject("short-read");
                        offset += read;
                    }
                }
                string text = StrictUtf8.GetString(bytes);
                return ControlDeckCommandReadResult.FromValidation(_gate.Validate(text, nowUtc));
            } catch (DecoderFallbackException) {
                return ControlDeckCommandReadResult.Reject("encoding");
            } catch (IOException) {
                return ControlDeckCommandReadResult.Reject("io-error");
            } catch (UnauthorizedAccessException) {
                return ControlDeckCommandReadResult.Reject("access-denied");
            }
        }
    }
}
