/*
 * General file-system, text and crypto helpers: writability probes, recursive copying and cleanup
 * of folders, path checks, gzip text packing with a length header, MD5 text hashing, and
 * password-based AES encryption. Apart from two static fields, the methods keep no state and do
 * not depend on one another's calls. CompressToBase64 and DecompressFromBase64 form a matched
 * pair, as do EncryptBytes and DecryptBytes; in each pair the second method expects exactly the
 * layout the first one produces. GetDirectorySize, DeleteOldFiles and DeleteEmptySubdirectories
 * treat a missing folder as zero or a no-op rather than throwing.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace Gaea.Diagnostics
{
    internal static class FileService
    {
        internal static bool IsInitialized = false;
        internal static string FallbackName = ResourceStringTable.Lookup(37702);

        /// <summary>
        /// Probes writability by creating and then deleting a randomly named file in path. Any
        /// exception, from a missing folder to denied access, yields false instead of propagating.
        /// </summary>
        internal static bool CanWriteToFolder(string path)
        {
            try
            {
                var testFile = Path.Combine(path, Path.GetRandomFileName());
                using (File.Create(testFile)) { }
                File.Delete(testFile);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Recreates the folder tree of sourceDir under destinationDir, then copies every file,
        /// overwriting existing ones. Destination paths are built by replacing sourceDir in the
        /// text, so sourceDir must be given exactly as the prefix that GetDirectories and GetFiles
        /// return for it. Files that exist only in the destination are left alone.
        /// </summary>
        internal static void CopyDirectoryTree(string sourceDir, string destinationDir)
        {
            // Creating the root first lets files that sit directly in sourceDir be copied even
            // when there are no subfolders.
            Directory.CreateDirectory(destinationDir);
            var directories = Directory.GetDirectories(sourceDir, ResourceStringTable.Lookup(33653), SearchOption.AllDirectories);
            foreach (var dir in directories)
            {
                Directory.CreateDirectory(dir.Replace(sourceDir, destinationDir));
            }

            var files = Directory.GetFiles(sourceDir, ResourceStringTable.Lookup(34409), SearchOption.AllDirectories);
            foreach (var f in files)
            {
                File.Copy(f, f.Replace(sourceDir, destinationDir), true);
            }
        }
        /// <summary>
        /// Checks only against Path.GetInvalidPathChars, so it says nothing about existence, length
        /// or characters invalid in file names. An empty string returns true, and null throws
        /// NullReferenceException.
        /// </summary>
        public static bool IsValidPath(string path)
        {
            var invalidPathChars = Path.GetInvalidPathChars();
            foreach (var c in invalidPathChars)
            {
                if (path.Contains(c))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Produces Base64 text of a 4-byte length header followed by the gzip data. The header
        /// holds the UTF-8 byte count of the input, not its character count, written by
        /// BitConverter in machine byte order. For "héllo" the header is 6, because é takes two
        /// bytes.
        /// </summary>
        internal static string CompressToBase64(string text)
        {
            var inBuf = Encoding.UTF8.GetBytes(text);
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives when the GZipStream is disposed.
                // That disposal flushes the final compressed block, and it must happen before
                // ToArray or the data would be cut short.
                using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    gz.Write(inBuf, 0, inBuf.Length);
                }
                ms.Position = 0;
                byte[] compressedData = ms.ToArray();
                var buf = new byte[compressedData.Length + 4];
                Buffer.BlockCopy(BitConverter.GetBytes(inBuf.Length), 0, buf, 0, 4);
                Buffer.BlockCopy(compressedData, 0, buf, 4, compressedData.Length);
                return Convert.ToBase64String(buf);
            }
        }
        /// <summary>
        /// Reverses CompressToBase64: it decodes the Base64, skips the 4-byte header and
        /// decompresses the rest into UTF-8 text. Input shorter than 4 bytes, or bytes that are not
        /// gzip data, throw.
        /// </summary>
        internal static string DecompressFromBase64(string text)
        {
            var inBuf = Convert.FromBase64String(text);
            using (var ms = new MemoryStream())
            {
                int dataLength = BitConverter.ToInt32(inBuf, 0);
                ms.Write(inBuf, 4, inBuf.Length - 4);
                ms.Position = 0;

                using (var decompressedStream = new GZipStream(ms, CompressionMode.Decompress))
                {
                    using (var final = new MemoryStream())
                    {
                        decompressedStream.CopyTo(final);
                        byte[] outBuf = final.ToArray();
                        return Encoding.UTF8.GetString(outBuf);
                    }
                }
            }
        }
        /// <summary>
        /// Does the same copy as CopyDirectoryTree, except that destinationDir itself is not
        /// created. If sourceDir has top-level files but no subfolders, destinationDir must already
        /// exist or the first copy throws.
        /// </summary>
        internal static void MirrorDirectory(string sourceDir, string destinationDir)
        {
            foreach (var dir in Directory.GetDirectories(sourceDir, ResourceStringTable.Lookup(34373), SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dir.Replace(sourceDir, destinationDir));
            }

            foreach (var f in Directory.GetFiles(sourceDir, ResourceStringTable.Lookup(39187), SearchOption.AllDirectories))
            {
                File.Copy(f, f.Replace(sourceDir, destinationDir), true);
            }
        }

        /// <summary>
        /// Returns false for an empty array and stops at the first path that exists.
        /// </summary>
        public static bool AnyFileExists(string[] paths) => paths.Any(File.Exists);

        /// <summary>
        /// Returns whether a file was actually deleted. A missing file is not an error, but a
        /// locked or protected file still throws.
        /// </summary>
        public static bool DeleteIfExists(string file)
        {
            if (File.Exists(file))
            {
                File.Delete(file);
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Sums the byte lengths of all files under folderPath, searched recursively, that match a
        /// looked-up pattern. A missing folder returns 0. An exception while enumerating also
        /// returns 0, and one while reading a length returns the sum reached so far.
        /// </summary>
        public static long GetDirectorySize(string folderPath)
        {
            long size = 0;
            if (!Directory.Exists(folderPath))
            {
                return 0;
            }

            try
            {
                var files = Directory.GetFiles(folderPath, ResourceStringTable.Lookup(39131), SearchOption.AllDirectories);
                foreach (var f in files)
                {
                    size += new FileInfo(f).Length;
                }
            }
            catch (Exception) { }
            return size;
        }
        /// <summary>
        /// date is an age in days. With the default 45, a file last written more than 45 days
        /// before now, in local time, is deleted, or passed to RecycleBin.SendFile when
        /// sendToRecycleBin is set. A per-file IOException is ignored so a locked file does not
        /// stop the sweep. Any other per-file exception, such as UnauthorizedAccessException,
        /// escapes the inner catch, ends the loop and is logged.
        /// </summary>
        public static void DeleteOldFiles(string folderPath, int date = 45, bool sendToRecycleBin = false)
        {
            if (!Directory.Exists(folderPath))
            {
                return;
            }

            try
            {
                var files = Directory.GetFiles(folderPath, ResourceStringTable.Lookup(39050), SearchOption.AllDirectories);
                foreach (var f in files)
                {
                    try
                    {
                        if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-date))
                        {
                            if (sendToRecycleBin)
                            {
                                RecycleBin.SendFile(f);
                            }
                            else
                            {
                                File.Delete(f);
                            }
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(ResourceStringTable.Lookup(40148));
                Log.Error(e.ToString());
            }
        }
        /// <summary>
        /// Removes every empty folder below folderPath, but never folderPath itself. Sorting by
        /// path length, longest first, puts each child ahead of its parent, so a chain of empty
        /// folders collapses in one pass. For A/B/C, where C is empty and B holds only C, C is
        /// deleted first and B is then found empty.
        /// </summary>
        public static void DeleteEmptySubdirectories(string folderPath)
        {
            if (!Directory.Exists(folderPath)) return;

            string[] directories = Directory.GetDirectories(folderPath, ResourceStringTable.Lookup(40051), SearchOption.AllDirectories);

            foreach (string directory in directories.OrderByDescending(d => d.Length))
            {
                if (Directory.GetFileSystemEntries(directory).Length == 0)
                {
                    Directory.Delete(directory);
                }
            }
        }

        /// <summary>
        /// Accepts only ASCII letters, digits, space and the listed punctuation. Any other
        /// character, including non-ASCII letters such as é, returns false. Null, empty or
        /// whitespace-only input returns true.
        /// </summary>
        public static bool IsSafePathText(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return true;

            foreach (char c in path)
            {
                if (
                    (c >= 'A' && c <= 'Z') ||   // Uppercase letters
                    (c >= 'a' && c <= 'z') ||   // Lowercase letters
                    (c >= '0' && c <= '9') ||   // Digits
                    c == ' ' ||                  // Space
                    c == '-' ||                  // Dash
                    c == '_' ||                  // Underscore
                    c == '.' ||                  // Dot
                    c == '/' ||                  // Forward slash
                    c == '\\' ||                  // Backslash
                    c == ':'                    // Colon
                )
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Hashes the string's bytes under Encoding.Default, which on .NET Core and later is UTF-8.
        /// The digest is then formatted like ComputeFileHash's: hex text with the looked-up text
        /// removed, lower-cased.
        /// </summary>
        public static string ComputeMd5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(input));
                return BitConverter.ToString(hash).Replace(ResourceStringTable.Lookup(39952), "").ToLowerInvariant();
            }
        }

        public static bool IsMissingDirectory(string filepath) =>
            string.IsNullOrEmpty(filepath) || !Directory.Exists(filepath);

        /// <summary>
        /// Extension method that returns prefPath when it names an existing directory and
        /// defaultPath otherwise, so null, empty and no-longer-existing folders all fall back.
        /// defaultPath itself is not checked.
        /// </summary>
        public static string OrFallback(this string prefPath, string defaultPath) =>
            IsMissingDirectory(prefPath) ? defaultPath : prefPath;
        public static string GetFileStem(this string path) => Path.GetFileNameWithoutExtension(path);
        /// <summary>
        /// Formats local time, not UTC, with a looked-up format string under the current culture.
        /// </summary>
        public static string GetTimestamp()
        {
            var current = DateTime.Now;
            return current.ToString(ResourceStringTable.Lookup(37793));
        }
        /// <summary>
        /// The output is a 16-byte salt, a 16-byte IV, then AES ciphertext in the default CBC mode
        /// with PKCS7 padding, so DecryptBytes can recover everything from the blob plus the
        /// password. Padding always adds 1 to 16 bytes: 10 input bytes become 16 bytes of
        /// ciphertext and 48 bytes in total, while 16 input bytes become 32 and 64. A null or empty
        /// password returns the input array itself, unencrypted.
        /// </summary>
        public static byte[] EncryptBytes(byte[] datas, string password)
        {
            if (string.IsNullOrEmpty(password)) return datas;
            using (Aes aesAlg = Aes.Create())
            {
                // The key is derived from the password with a random salt; salt and IV lead the output.
                byte[] salt = RandomNumberGenerator.GetBytes(16);
                // PBKDF2 with SHA-256 and 100,000 iterations yields a 32-byte key, which selects
                // AES-256. These settings must stay identical in DecryptBytes, or existing data
                // can no longer be read.
                aesAlg.Key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
                aesAlg.GenerateIV();
                byte[]? encrypted = null;
                using (ICryptoTransform encryptor = aesAlg.CreateEncryptor())
                {
                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        msEncrypt.Write(salt);
                        msEncrypt.Write(aesAlg.IV);
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            csEncrypt.Write(datas, 0, datas.Length);
                            // FlushFinalBlock writes the padded last block before the buffer is
                            // read. Disposing the CryptoStream then closes msEncrypt, but
                            // MemoryStream.ToArray still works on a closed stream.
                            csEncrypt.FlushFinalBlock();
                        }
                        encrypted = msEncrypt.ToArray();
                        return encrypted;
                    }
                }
            }
        }

        /// <summary>
        /// Inverse of EncryptBytes: the first 16 bytes are the salt used to re-derive the key, the
        /// next 16 are the IV, and the rest is ciphertext. Input shorter than 32 bytes throws on
        /// the range slices. A null or empty password returns the input unchanged, matching
        /// EncryptBytes, so the pair round-trips either way.
        /// </summary>
        public static byte[] DecryptBytes(byte[] cypherText, string password)
        {
            if (string.IsNullOrEmpty(password)) return cypherText;
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Rfc2898DeriveBytes.Pbkdf2(password, cypherText[..16], 100_000, HashAlgorithmName.SHA256, 32);
                aesAlg.IV = cypherText[16..32];
                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor())
                {
                    using (MemoryStream msDecrypt = new MemoryStream(cypherText, 32, cypherText.Length - 32))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                csDecrypt.CopyTo(ms);
                                return ms.ToArray();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the looked-up executable with path as a single argument. ArgumentList handles
        /// quoting, so a path containing spaces stays one argument. The returned Process is not
        /// kept.
        /// </summary>
        public static void OpenInExplorer(String path)
        {
            Process.Start(new ProcessStartInfo(ResourceStringTable.Lookup(37763)) { ArgumentList = { path } });
        }


        /// <summary>
        /// Returns null for a missing file. A file removed between the check and the read, or one
        /// that cannot be read, still throws.
        /// </summary>
        public static string ReadTextOrNull(string filePath)
        {
            return File.Exists(filePath) ? File.ReadAllText(filePath) : null;
        }

        /// <summary>
        /// The target and each root are resolved with Path.GetFullPath, which collapses . and ..
        /// segments, so C:\Data\..\Other does not count as inside root C:\Data. The test is a
        /// case-insensitive prefix match after a trailing separator is forced onto the root. As a
        /// result, target C:\Data against root C:\Data does not match, while C:\Data\ does.
        /// Relative inputs resolve against the current directory. A root list that is empty, or
        /// holds only blank or invalid roots, returns false.
        /// </summary>
        internal static bool IsPathWithinAllowedRoots(string target, IEnumerable<string> allowedRoots)
        {
            string targetFull;
            try
            {
                targetFull = Path.GetFullPath(target);
            }
            catch
            {
                return false; // Invalid target path
            }

            foreach (var root in allowedRoots)
            {
                // Skip on null, empty or whitespace root
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }

                string rootFull;
                try
                {
                    rootFull = Path.GetFullPath(root);

                    // Ensure root ends with directory separator so "C:\Folder" doesn't match "C:\FolderSomething"
                    if (!Path.EndsInDirectorySeparator(rootFull))
                    {
                        rootFull += Path.DirectorySeparatorChar;
                    }
                }
                catch
                {
                    continue; // Skip invalid roots
                }

                if (targetFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
