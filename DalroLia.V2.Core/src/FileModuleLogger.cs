/*
 * Appends timestamped one-line log entries, tagged with a level and optionally an exception's type
 * and message, to a single file. Each write flattens line breaks and caps the length, then, under
 * a lock, rotates the file into numbered archives if this entry would push it past the size limit.
 * Any I/O or permission failure while checking, rotating or appending drops that entry silently.
 */
using System;
using System.IO;
using System.Text;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Core {
    public sealed class FileModuleLogger : IModuleLogger {
        static readonly Encoding Utf8 = new UTF8Encoding(false);
        public const long MaximumLogFileBytes = 1024L * 1024L;
        public const int RetainedArchiveCount = 2, MaximumLineCharacters = 16 * 1024;
        readonly string _file;
        readonly object _sync = new object();
        public FileModuleLogger(string file) { _file = file; Directory.CreateDirectory(Path.GetDirectoryName(file)); }
        public void Information(string message) { Write("INFO", message, null); }
        public void Warning(string message) { Write("WARN", message, null); }
        public void Error(string message, Exception exception) { Write("ERROR", message, exception); }
        void Write(string level, string message, Exception exception) {
            string line = DateTime.UtcNow.ToString("o") + " [" + level + "] " + SingleLine(message);
            if (exception != null) line += " | " + exception.GetType().Name + ": " + SingleLine(exception.Message);
            line = LimitLine(line);
            string formatted = line + Environment.NewLine;
            // The size check needs UTF-8 bytes, not characters, so the count is taken on the final
            // text.
            int incomingBytes = Utf8.GetByteCount(formatted);
            lock (_sync) {
                try {
                    if (!EnsureCapacity(incomingBytes)) return;
                    File.AppendAllText(_file, formatted, Utf8);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        bool EnsureCapacity(int incomingBytes) {
            if (!File.Exists(_file)) return true;
            // A file that lands exactly on 1 MiB after this append is still accepted.
            if (new FileInfo(_file).Length + incomingBytes <= MaximumLogFileBytes) return true;
            return Rotate();
        }
        bool Rotate() {
            try {
                // Runs oldest first: the file's ".2" is deleted and ".1" is moved to ".2", then
                // the live file is moved to ".1", so the next append starts a new file.
                for (int source = RetainedArchiveCount; source >= 1; source--) {
                    string archive = _file + "." + source.ToString();
                    string from = source == 1 ? _file : _file + "." + (source - 1).ToString();
                    if (File.Exists(archive)) File.Delete(archive);
                    if (File.Exists(from)) File.Move(from, archive);
                }
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        static string SingleLine(string value) { return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " "); }
        static string LimitLine(string line) {
            if (line.Length <= MaximumLineCharacters) return line;
            // The cut leaves room for the marker, so the result is exactly MaximumLineCharacters
            // long.
            return line.Substring(0, MaximumLineCharacters - " [AFGEKAPT]".Length) + " [AFGEKAPT]";
        }
    }
}
