/*
 * Appends timestamped, leveled messages as single lines to a file, rotating it into numbered
 * archives when the next write would push it past the size limit. Each public method goes through
 * Write, which flattens line breaks, caps the length, then under one lock checks capacity and
 * appends. I/O and permission errors are swallowed, so a failed write drops the message instead of
 * throwing.
 */
namespace DalroLia.V2.Core
{
    public sealed class FileModuleLogger : Contracts.IModuleLogger
    {
        public const long MaximumLogFileBytes = 1024 * 1024;
        public const int RetainedArchiveCount = 2;
        public const int MaximumLineCharacters = 16 * 1024;
        private const string TruncationSuffix = " [AFGEKAPT]";

        private static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false);
        private readonly string _file;
        private readonly object _sync = new object();

        public FileModuleLogger(string file)
        {
            _file = file;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
        }

        public void Information(string message)
        {
            Write("INFO", message, null);
        }

        public void Warning(string message)
        {
            Write("WARN", message, null);
        }

        public void Error(string message, System.Exception exception)
        {
            Write("ERROR", message, exception);
        }

        private void Write(string level, string message, System.Exception exception)
        {
            // The "o" format gives a round-trip ISO 8601 UTC timestamp.
            var line = $"{System.DateTime.UtcNow:o} [{level}] {SingleLine(message)}";
            if (exception != null)
            {
                line += $" | {exception.GetType().Name}: {SingleLine(exception.Message)}";
            }

            line = LimitLine(line);
            var payload = line + System.Environment.NewLine;
            // The limit is in bytes, so the UTF-8 byte count is used rather than the character
            // count.
            var byteCount = Utf8.GetByteCount(payload);
            lock (_sync)
            {
                try
                {
                    // If rotation fails, the message is dropped rather than growing the file past
                    // the limit.
                    if (!EnsureCapacity(byteCount)) return;
                    System.IO.File.AppendAllText(_file, payload, Utf8);
                }
                catch (System.IO.IOException)
                {
                }
                catch (System.UnauthorizedAccessException)
                {
                }
            }
        }

        private bool EnsureCapacity(int incomingBytes)
        {
            if (!System.IO.File.Exists(_file)) return true;
            long currentSize = new System.IO.FileInfo(_file).Length;
            // Example: a 1,048,500-byte file plus a 100-byte line totals 1,048,600, which exceeds
            // 1,048,576, so the file rotates.
            if (currentSize + incomingBytes <= MaximumLogFileBytes) return true;
            return Rotate();
        }

        private bool Rotate()
        {
            try
            {
                // Shifting from the oldest slot down means each archive is moved out before a
                // newer file takes its name. The oldest archive is deleted, and the live file ends
                // up as archive 1, so the next append recreates the live file.
                for (int index = RetainedArchiveCount; index >= 1; index--)
                {
                    string destination = $"{_file}.{index}";
                    string source = index == 1 ? _file : $"{_file}.{index - 1}";
                    if (System.IO.File.Exists(destination)) System.IO.File.Delete(destination);
                    if (System.IO.File.Exists(source)) System.IO.File.Move(source, destination);
                }

                return true;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static string SingleLine(string value)
        {
            // Null becomes empty, and CR and LF each become a space, so CRLF turns into two
            // spaces.
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        }

        private static string LimitLine(string line)
        {
            if (line.Length <= MaximumLineCharacters) return line;
            // Cutting to the limit minus the suffix length keeps the result exactly
            // MaximumLineCharacters long.
            return line.Substring(0, MaximumLineCharacters - TruncationSuffix.Length) + TruncationSuffix;
        }
    }
}
