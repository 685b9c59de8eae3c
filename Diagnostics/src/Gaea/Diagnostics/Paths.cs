/*
 * Holds the application's folder layout as static paths and makes sure those folders exist. The
 * static constructor runs on first use of any member. It sets Root from the app base directory and
 * places Data under Root, or under the per-user Local folder when Root cannot be written, then
 * creates every folder. The properties other than Local and Resources are rebuilt from Data on
 * each read, so assigning Data later moves them all, but the new folders are not created.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Gaea.Diagnostics
{
    public static class Paths
    {
        public static string Root { get; set; }
        public static string Data { get; set; }
        /// <summary>
        /// Recomputed on every read from the per-user local application data folder plus looked-up
        /// segments. It does not depend on Root or Data.
        /// </summary>
        public static string Local
        {
            get => $"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}{ResourceStringTable.Lookup(33632)}{ResourceStringTable.Lookup(33547)}{ResourceStringTable.Lookup(33632)}{ResourceStringTable.Lookup(33516)}{ResourceStringTable.Lookup(33632)}{ResourceStringTable.Lookup(33495)}";
        }
        public static string Resources
        {
            get
            {
                return $"{Root}{ResourceStringTable.Lookup(33423)}";
            }
        }
        public static string Settings
        {
            get
            {
                return $"{Data}{ResourceStringTable.Lookup(33379)}";
            }
        }
        public static string Logs
        {
            get
            {
                return $"{Data}{ResourceStringTable.Lookup(33283)}";
            }
        }
        public static string Thumbnails
        {
            get
            {
                return $"{Data}{ResourceStringTable.Lookup(34054)}";
            }
        }
        public static string Autosaves
        {
            get
            {
                return $"{Data}{ResourceStringTable.Lookup(34014)}";
            }
        }
        public static string Cache
        {
            get
            {
                return $"{Data}{ResourceStringTable.Lookup(34001)}";
            }
        }
        public static string Updates
        {
            get
            {
                return $"{Data}{ResourceStringTable.Lookup(33958)}";
            }
        }
        public static string Macros
        {
            get
            {
                return $"{Data}{ResourceStringTable.Lookup(33869)}";
            }
        }
        /// <summary>
        /// Data must be assigned before the Data-based properties are read, because they
        /// concatenate it. CreateDirectory does nothing for folders that already exist. If any call
        /// here throws, the type fails to initialize and every later access to Paths throws
        /// TypeInitializationException.
        /// </summary>
        static Paths()
        {
            Root = AppContext.BaseDirectory ?? "";
            Data = $"{Root}{ResourceStringTable.Lookup(33792)}";
            if (!IsWritableDirectory(Root))
            {
                // A separator is appended because the Data-based properties join their segments to
                // Data by plain concatenation.
                Data = Local + Path.DirectorySeparatorChar;
            }
            Directory.CreateDirectory(Local);
            Directory.CreateDirectory(Data);
            Directory.CreateDirectory(Macros);
            Directory.CreateDirectory(Settings);
            Directory.CreateDirectory(Logs);
            Directory.CreateDirectory(Autosaves);
            Directory.CreateDirectory(Thumbnails);
            Directory.CreateDirectory(Updates);
            Directory.CreateDirectory(Cache);
        }
        /// <summary>
        /// Uses the same create-and-delete probe as FileService.CanWriteToFolder; any exception
        /// counts as not writable.
        /// </summary>
        internal static bool IsWritableDirectory(string path)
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
    }
}
