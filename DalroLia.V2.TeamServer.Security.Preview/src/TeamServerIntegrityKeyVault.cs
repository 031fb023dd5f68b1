/*
 * Keeps one 32-byte random key in a file under a chosen directory, encrypted with Windows DPAPI
 * for the current user and preceded by a fixed six-byte header. GetOrCreate first calls TryLoad
 * and only generates a key when no file exists, storing it through SaveNew, which writes a
 * temporary sibling file and then moves it into place. Buffers holding the key or the encrypted
 * document are zeroed in finally blocks, and callers get their own copy, which they can wipe with
 * Clear. The constructor fixes both paths and SafeChild keeps them inside the directory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using ProtectedData = System.Security.Cryptography.ProtectedData;

namespace DalroLia.V2.TeamServer.Security.Preview
{
    public sealed class TeamServerIntegrityKeyVault
    {
        public const string FileName = "integrity-key.bin";
        public const int KeyBytes = 32;
        /// <summary>
        /// Marker written before the DPAPI blob; TryLoad treats any file whose first six bytes
        /// differ as invalid.
        /// </summary>
        private static readonly byte[] Header = { (byte)'R', (byte)'C', (byte)'2', (byte)'S', (byte)'K', 1 };
        /// <summary>
        /// Passed as the optional entropy to both Protect and Unprotect, so a blob decrypts only
        /// when the same bytes are supplied again.
        /// </summary>
        private static readonly byte[] AdditionalEntropy =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        /// <summary>
        /// Limit on the whole file, checked before reading and before writing, so an oversized file
        /// is rejected instead of being read into memory.
        /// </summary>
        private const int MaximumFileBytes = 4096;
        private readonly string _root;
        private readonly string _file;
        private readonly string _temporary;

        public TeamServerIntegrityKeyVault(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new ArgumentException("Team Server-sleutelmap ontbreekt.", "directory");
            }

            // The directory is resolved once, and every later path check compares against this
            // absolute form.
            _root = Path.GetFullPath(directory);
            _file = SafeChild(_root, FileName);
            // The temporary file lives in the same directory as the key, so the final File.Move is
            // a rename within that folder.
            _temporary = SafeChild(_root, FileName + ".new");
        }

        public bool Exists
        {
            get { return File.Exists(_file); }
        }

        public byte[] GetOrCreate()
        {
            byte[] existing;
            if (TryLoad(out existing))
            {
                return existing;
            }

            // TryLoad failed although the file is present, so the file is unusable. This is
            // reported rather than overwritten with a new key.
            if (File.Exists(_file))
            {
                throw new InvalidDataException("De bestaande lokale integriteitssleutel is ongeldig.");
            }

            byte[] created = new byte[KeyBytes];
            try
            {
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(created);
                }

                SaveNew(created);
                return created;
            }
            catch
            {
                // If generation or saving fails, the fresh key is wiped before the exception
                // propagates, so an unsaved key does not stay in memory.
                Clear(created);
                throw;
            }
        }
        public bool TryLoad(out byte[] key)
        {
            key = null;
            byte[] document = null;
            byte[] protectedData = null;
            byte[] clear = null;
            try
            {
                if (!File.Exists(_file))
                {
                    return false;
                }

                RequireSafeRegularFile(_file);
                FileInfo file = new FileInfo(_file);
                // A file of six bytes or fewer cannot hold the header plus any payload; for
                // example, a 6-byte file fails here, as does anything over 4096 bytes.
                if (file.Length <= Header.Length || file.Length > MaximumFileBytes)
                {
                    return false;
                }

                document = File.ReadAllBytes(_file);
                if (!HasValidHeader(document))
                {
                    return false;
                }

                protectedData = new byte[document.Length - Header.Length];
                Buffer.BlockCopy(document, Header.Length, protectedData, 0, protectedData.Length);
                // CurrentUser scope means only the same Windows account can decrypt. A failure
                // throws CryptographicException, which the catch below turns into false.
                clear = ProtectedData.Unprotect(protectedData, AdditionalEntropy, DataProtectionScope.CurrentUser);
                if (clear.Length != KeyBytes)
                {
                    return false;
                }

                // The caller gets a separate array, so the finally block can wipe clear without
                // touching the returned key; the caller owns it and should wipe it with Clear.
                key = new byte[KeyBytes];
                Buffer.BlockCopy(clear, 0, key, 0, KeyBytes);
                return true;
            }
            catch (Exception ex)
            {
                // Only I/O, access, cryptographic, format and argument errors become false; any
                // other exception propagates. An unsafe file rejected by RequireSafeRegularFile
                // also ends here as false.
                if (!IsExpectedReadFailure(ex))
                {
                    throw;
                }

                Clear(key);
                key = null;
                return false;
            }
            finally
            {
                Clear(document);
                Clear(protectedData);
                Clear(clear);
            }
        }

        /// <summary>
        /// Zeroes the array in place and ignores null, so it can be called on buffers that were
        /// never allocated.
        /// </summary>
        public static void Clear(byte[] key)
        {
            if (key != null)
            {
                Array.Clear(key, 0, key.Length);
            }
        }

        private void SaveNew(byte[] key)
        {
            if (key == null || key.Length != KeyBytes)
            {
                throw new ArgumentException("De lokale integriteitssleutel is ongeldig.", "key");
            }

            byte[] clear = null;
            byte[] protectedData = null;
            byte[] document = null;
            try
            {
                EnsureSafeDirectory();
                // SaveNew only creates a key and never replaces an existing one.
                if (File.Exists(_file))
                {
                    throw new IOException("De lokale integriteitssleutel bestaat al.");
                }

                // A leftover from an interrupted save is deleted first, because FileMode.CreateNew
                // below fails when the file already exists.
                RemoveSafeTemporary();
                clear = new byte[KeyBytes];
                Buffer.BlockCopy(key, 0, clear, 0, KeyBytes);
                protectedData = ProtectedData.Protect(clear, AdditionalEntropy, DataProtectionScope.CurrentUser);
                document = new byte[Header.Length + protectedData.Length];
                Buffer.BlockCopy(Header, 0, document, 0, Header.Length);
                Buffer.BlockCopy(protectedData, 0, document, Header.Length, protectedData.Length);
                if (document.Length > MaximumFileBytes)
                {
                    throw new InvalidDataException("De beveiligde integriteitssleutel is te groot.");
                }

                // CreateNew with FileShare.None fails rather than reusing a file that appeared in
                // the meantime. WriteThrough and Flush(true) push the bytes to disk before the
                // rename.
                using (FileStream stream = new FileStream(_temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, MaximumFileBytes, FileOptions.WriteThrough))
                {
                    stream.Write(document, 0, document.Length);
                    stream.Flush(true);
                }

                // This overload of File.Move throws if the key file appeared meanwhile, so a key
                // written concurrently is not overwritten.
                File.Move(_temporary, _file);
            }
            finally
            {
                Clear(clear);
                Clear(protectedData);
                Clear(document);
                // After a successful move the temporary is gone, so this only cleans up after a
                // failure. Its own errors are swallowed so they cannot replace the original
                // exception.
                TryDeleteSafeTemporary();
            }
        }

        private void EnsureSafeDirectory()
        {
            Directory.CreateDirectory(_root);
            FileAttributes attributes = File.GetAttributes(_root);
            // The root must be a real directory and not a reparse point such as a symbolic link or
            // junction.
            if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("De Team Server-sleutelmap is onveilig.");
            }
        }

        private void RemoveSafeTemporary()
        {
            if (!File.Exists(_temporary))
            {
                return;
            }

            RequireSafeRegularFile(_temporary);
            File.Delete(_temporary);
        }

        private void TryDeleteSafeTemporary()
        {
            try
            {
                if (!File.Exists(_temporary))
                {
                    return;
                }

                RequireSafeRegularFile(_temporary);
                File.Delete(_temporary);
            }
            catch
            {
            }
        }

        private static void RequireSafeRegularFile(string file)
        {
            FileAttributes attributes = File.GetAttributes(file);
            if ((attributes & FileAttributes.Directory) != 0 || (attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Het Team Server-sleutelbestand is onveilig.");
            }
        }

        private static bool HasValidHeader(byte[] document)
        {
            // Requires more bytes than the header, which matches the size check in TryLoad.
            if (document == null || document.Length <= Header.Length)
            {
                return false;
            }

            for (int i = 0; i < Header.Length; i++)
            {
                if (document[i] != Header[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsExpectedReadFailure(Exception exception)
        {
            return exception is IOException
                || exception is UnauthorizedAccessException
                || exception is CryptographicException
                || exception is InvalidDataException
                || exception is ArgumentException;
        }

        private static string SafeChild(string root, string fileName)
        {
            // Combining and normalizing resolves ".." segments, so an escaping name would produce
            // a path outside root and fail the check below.
            string full = Path.GetFullPath(Path.Combine(Path.GetFullPath(root), fileName));
            // The prefix ends in exactly one separator. For example, root C:\keys becomes
            // C:\keys\, so C:\keys2\file fails the comparison, which ignores case.
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Team Server-sleutelpad is onveilig.");
            }

            return full;
        }
    }
}
