/*
 * Collects static helpers for file handling: building file dialog filters and pack URIs, turning
 * objects into binary or XML files and back, cleaning and creating folders, opening and saving
 * terrains, and reading raw heightmaps. Every XML write passes through PatchLayer, and the gzip
 * path also minifies with the shared obXmlMinifier before compressing with GZipText. XML reads
 * from disk pass through CheckCompat before deserializing, and the gzip read falls back to a plain
 * read when decompression or parsing fails. The image export list lives in the shared
 * dictFileTypes, which is filled on first request; its order defines the indices that
 * GetExportType accepts.
 */
using ImageMagick;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Resources;
using System.Xml.Serialization;
using WebMarkupMin.Core;
using WinForms = System.Windows.Forms;


namespace A
{
    static class FileUtils
    {
        static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One minifier instance shared by every call. In this code it is used only by the gzip
        /// branch of WriteXML, where it drops XML comments, collapses empty tags and squeezes
        /// whitespace before compression.
        /// </summary>
        private static readonly XmlMinifier obXmlMinifier = new XmlMinifier(new XmlMinificationSettings()
        {
            CollapseTagsWithoutContent = true,
            RemoveXmlComments = true,
            MinifyWhitespace = true,
            RenderEmptyTagsWithSpace = true
        });


        #region UI

        /// <summary>
        /// Maps display names to extensions for image exports. It starts empty and is filled by
        /// loadFileTypes. Insertion order matters because GetExportType picks entries by position.
        /// </summary>
        static internal Dictionary<string, string> dictFileTypes = new Dictionary<string, string>();

        #region Get URI

        internal static string CombineURI(string filename, string FileExtension, string Dir = "GGRes")
        {
            return "pack://application:,,,/" + Dir + ";component/" + filename + "/" + FileExtension;
        }
        #endregion
        #region Null or Empty

        /// <summary>
        /// Replaces each character listed by Path.GetInvalidFileNameChars with an underscore,
        /// keeping length and order, e.g. "a:b?.tor" becomes "a_b_.tor". Path separators are among
        /// the invalid characters, so this is meant for a single name, not a full path.
        /// </summary>
        static internal string ToSafeFilename(this string text)
        {
            return new string(text.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        }
        #endregion
        #region File Dialog Filters

        /// <summary>
        /// Joins the image export types into a dialog filter of Name|*ext pairs, e.g. "OpenEXR
        /// (32-bit)|*.exr|TIFF (32-bit)|*.tif|...". TrimEnd drops the final separator so the string
        /// does not end in an empty pair. dictFileTypes is loaded first if it is empty.
        /// </summary>
        public static string FBXIMPORTFILTER()
        {
            return export_filetypes().Aggregate(string.Empty,
                            (current, item) =>
                                current + (item.Key + "|*" + item.Value + "|")).TrimEnd('|');
        }
        /// <summary>
        /// Uses the same format, built from the fixed mesh list, giving "Wavefront OBJ|*.obj|XYZ
        /// Point Cloud|*.xyz|Autodesk FBX|*.fbx".
        /// </summary>
        public static string FBXEXPORTFILTER()
        {
            return FILEEXPORTTYPES().Aggregate(string.Empty,
                            (current, item) =>
                                current + (item.Key + "|*" + item.Value + "|")).TrimEnd('|');
        }
        #endregion
        #endregion
        #region Region - Serializer

        /// <summary>
        /// FileMode.Create overwrites any existing file. Errors are logged and rethrown, so a
        /// failed write reaches the caller and may leave a partly written file behind.
        /// </summary>
        internal static void BinarySerialize(string fileName, object obList)
        {
            try
            {
                using FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(fs, obList);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString);
                throw;
            }
        }
        /// <summary>
        /// Returns fileName unchanged if no file exists there. Otherwise it appends or bumps a
        /// three-digit counter before the extension until the name is unused. Example: if scene.tor
        /// is taken you get scene000.tor, then scene001.tor; if scene007.tor is taken, it is read
        /// as base scene with counter 7 and yields scene008.tor when that is free.
        /// </summary>
        internal static string GetFreeFileName(string fileName)
        {
            if (File.Exists(fileName))
            {
                string ext = Path.GetExtension(fileName);
                fileName = fileName.Substring(0, fileName.Length - ext.Length);
                int i = 0;
                // TryParse sets i to 0 when the last three characters are not a number, so a plain
                // name starts counting at 000.
                if (fileName.Length >= 3 && int.TryParse(fileName.Substring(fileName.Length - 3), out i))
                {
                    fileName = fileName.Substring(0, fileName.Length - 3);
                }
                string freeName = fileName + i.ToString("000");
                while (File.Exists(freeName + ext))
                {
                    i++;
                    freeName = fileName + i.ToString("000");
                }
                return freeName + ext;
            }
            else
            {
                return fileName;
            }
        }

        /// <summary>
        /// Unlike BinarySerialize, failures here are only logged. The caller gets null and must
        /// check for it.
        /// </summary>
        internal static object BinaryDeSerialize(string fileName)
        {
            object obList = null;
            try
            {
                using FileStream fscurrent = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                obList = new BinaryFormatter().Deserialize(fscurrent);
                return obList;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString);
                return obList;
            }
        }

        /// <summary>
        /// Serializes with the object's runtime type, so customTypes must list any derived types
        /// reachable through its members or XmlSerializer rejects them. The UTF-8 bytes are then
        /// decoded back into a string.
        /// </summary>
        internal static string ToXml(object _, Type[] customTypes)
        {
            using MemoryStream ms = new MemoryStream();
            XmlSerializer xs = new XmlSerializer(_.GetType(), customTypes);
            xs.Serialize(ms, _);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Makes a deep copy by serializing to memory and reading it back. Only what XmlSerializer
        /// writes, meaning public read/write members, survives the round trip.
        /// </summary>
        internal static object XmlCopy(object _, Type[] customTypes)
        {
            using MemoryStream ms = new MemoryStream();
            XmlSerializer xs = new XmlSerializer(_.GetType(), customTypes);
            xs.Serialize(ms, _);
            ms.Position = 0;
            return xs.Deserialize(ms);
        }

        /// <summary>
        /// Makes a deep copy through BinaryFormatter. Every object in the graph must be marked
        /// serializable or Serialize throws.
        /// </summary>
        internal static object BinaryCopy(object _, Type[] customTypes)
        {
            using MemoryStream ms = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(ms, _);
            ms.Position = 0;
            return bf.Deserialize(ms);

        }
        /// <summary>
        /// Reverses ToXml: the text is encoded as UTF-8 and read by a serializer built for the
        /// given type. Parse errors propagate to the caller.
        /// </summary>
        internal static object Deserialize(Type type, string text, Type[] customTypes)
        {
            using MemoryStream ms = new MemoryStream();
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ms.Write(bytes, 0, bytes.Length);
            ms.Position = 0;
            XmlSerializer xs = new XmlSerializer(type, customTypes);
            return xs.Deserialize(ms);
        }
        /// <summary>
        /// With gzip, the XML is patched, minified and compressed by GZipText into text written
        /// with File.WriteAllText. Without gzip, the patched XML is written as is. Both branches
        /// catch and log every exception, so this overload never reports failure to the caller.
        /// </summary>
        internal static void WriteXML(object _, string fileName, Type[] customTypes, bool gzip)
        {
            try
            {
                if (gzip)
                {
                    try
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            XmlSerializer xs = new XmlSerializer(_.GetType(), customTypes);
                            xs.Serialize(ms, _);
                            var t = Encoding.UTF8.GetString(ms.ToArray());
                            // The order is serialize, decode as UTF-8, PatchLayer, minify, then
                            // compress. ReadXML undoes only the compression, so the file holds
                            // minified XML.
                            File.WriteAllText(fileName, GZipText.Compress(((MinificationResultBase)obXmlMinifier.Minify(t.PatchLayer())).MinifiedContent));
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex.ToString);
                    }
                }
                else
                {
                    using MemoryStream ms = new MemoryStream();
                    XmlSerializer xs = new XmlSerializer(_.GetType(), customTypes);
                    xs.Serialize(ms, _);
                    File.WriteAllText(fileName, Encoding.UTF8.GetString(ms.ToArray()).PatchLayer());
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString);
            }
        }

        /// <summary>
        /// Removes two exact attribute texts from serialized XML. Matching is literal: the Owner
        /// text must be followed by a space while the SourceLayer text is matched without one. The
        /// same attributes with other values or spacing stay in place.
        /// </summary>
        internal static string PatchLayer(this string text)
        {
            return text.Replace("SourceLayer=\"00000000-0000-0000-0000-000000000000\"", string.Empty).Replace("Owner=\"00000000-0000-0000-0000-000000000000\" ", string.Empty);
        }

        /// <summary>
        /// Writes uncompressed XML without extra types. Failures are logged and swallowed.
        /// </summary>
        internal static void WriteXML(object _, string fileName)
        {
            try
            {
                using MemoryStream ms = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(_.GetType());
                xs.Serialize(ms, _);
                File.WriteAllText(fileName, Encoding.UTF8.GetString(ms.ToArray()).PatchLayer());
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString);
            }
        }
        /// <summary>
        /// Works like the overload above but takes extra types and rethrows after logging, which
        /// SaveTerrain relies on to pass errors up.
        /// </summary>
        internal static void WriteXML(object _, string fileName, Type[] customTypes)
        {
            try
            {
                using MemoryStream ms = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(_.GetType(), customTypes);
                xs.Serialize(ms, _);
                File.WriteAllText(fileName, Encoding.UTF8.GetString(ms.ToArray()).PatchLayer());
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString);
                throw;
            }
        }
        /// <summary>
        /// When gzip is set, it first tries decompressing the file with GZipText. If that or
        /// deserialization fails, the error is logged and execution falls through to reading the
        /// file as plain XML. Both attempts apply CheckCompat. Returns null when the plain read
        /// fails.
        /// </summary>
        internal static object ReadXML(Type type, string fileName, Type[] customTypes, bool gzip)
        {
            if (gzip)
            {
                try
                {
                    using MemoryStream ms = new MemoryStream();
                    byte[] bytes = Encoding.UTF8.GetBytes(CheckCompat(GZipText.Decompress(File.ReadAllText(fileName))));
                    ms.Write(bytes, 0, bytes.Length);
                    ms.Position = 0;
                    XmlSerializer xs = new XmlSerializer(type, customTypes);
                    return xs.Deserialize(ms);
                }
                catch (Exception ex)
                {

                    // Error details are logged only when PCZ.D is false; the file name is logged
                    // either way.
                    if (!PCZ.D)
                    {
                        logger.Error(ex.ToString);
                    }
                    logger.Info("File " + fileName);
                }
            }
            try
            {
                using MemoryStream ms = new MemoryStream();
                byte[] bytes = Encoding.UTF8.GetBytes(CheckCompat(File.ReadAllText(fileName)));
                ms.Write(bytes, 0, bytes.Length);
                ms.Position = 0;
                XmlSerializer xs = new XmlSerializer(type, customTypes);
                return xs.Deserialize(ms);
            }
            catch (Exception ex)
            {

                if (!PCZ.D)
                {
                    logger.Error(ex.ToString);
                }
                logger.Info("File " + fileName);
            }
            return null;
        }
        /// <summary>
        /// Uses a serializer supplied by the caller and skips CheckCompat, so older element names
        /// are not rewritten here. Any failure returns null.
        /// </summary>
        internal static object ReadXML(ref XmlSerializer xs, string fileName)
        {
            try
            {
                using MemoryStream ms = new MemoryStream();
                byte[] bytes = Encoding.UTF8.GetBytes(File.ReadAllText(fileName));
                ms.Write(bytes, 0, bytes.Length);
                ms.Position = 0;
                return xs.Deserialize(ms);
            }
            catch (Exception)
            {
                if (!PCZ.D)
                {
                    logger.Error("File " + fileName + " is corrupt.");
                }
            }
            return null;
        }
        /// <summary>
        /// Before deserialization, rewrites element and value names from older files into current
        /// ones, and turns escaped CR/LF character references back into literal line breaks. This
        /// is plain text replacement, so it also changes these strings wherever they appear inside
        /// values.
        /// </summary>
        private static string CheckCompat(string x)
        {
            return x.Replace("<LayerBase ", "<Node ").Replace("</LayerBase>", "</Node>").Replace("EasyErosion", "Wizard").Replace("&#xD;&#xA;", "\r\n");
        }

        /// <summary>
        /// Despite the name, this reads XML straight from the file with a serializer for the given
        /// type. There is no CheckCompat and no error handling, so exceptions reach the caller.
        /// </summary>
        internal static object ReadBinary(Type type, string fileName)
        {
            using FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            XmlSerializer deserializer = new XmlSerializer(type);
            object o = deserializer.Deserialize(fs);
            fs.Close();
            return o;
        }

        #endregion
        #region Folder Clean ups
        /// <summary>
        /// Deletes files whose creation time is more than Days whole days ago. TimeSpan.Days
        /// truncates, so with Days = 7 a file 7.9 days old is kept and one 8 days old is removed.
        /// Dir must exist, since Directory.GetFiles throws otherwise. Files that are locked or
        /// denied are skipped.
        /// </summary>
        internal static void CleanDir(string Dir, int Days, SearchOption so = SearchOption.AllDirectories, bool removeEmptyFolders = false)
        {
            foreach (string file in Directory.GetFiles(Dir, "*.*", so))
            {
                try
                {
                    if (DateTime.Now.Subtract(File.GetCreationTime(file)).Days > Days)
                    {
                        File.Delete(file);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            if (removeEmptyFolders)
            {
                // A folder is removed when no file remains anywhere below it. The Exists check is
                // needed because deleting a parent recursively also removes subfolders that appear
                // later in this list.
                foreach (string d in Directory.GetDirectories(Dir, "*.*", so))
                {
                    if (Directory.Exists(d) && Directory.GetFiles(d, "*.*", SearchOption.AllDirectories).Length == 0)
                    {
                        Directory.Delete(d, true);
                    }
                }
            }
        }
        /// <summary>
        /// Deletes every file, in all subfolders by default, skipping locked or denied ones, and
        /// returns quietly if Dir is missing. With bDeleteFolder the folder is then removed
        /// recursively. That call is not inside a try, so it throws if something cannot be removed.
        /// </summary>
        internal static void CleanDir(string Dir, SearchOption so = SearchOption.AllDirectories, bool bDeleteFolder = false)
        {
            if (!Directory.Exists(Dir))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(Dir, "*.*", so))
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            if (bDeleteFolder)
            {
                Directory.Delete(Dir, true);
            }
        }
        #endregion
        #region Directory
        /// <summary>
        /// Creates the four folders held in OCZ; CreateDirectory does nothing for folders that
        /// already exist. All four share one try, so a failure on one skips those after it and is
        /// only logged.
        /// </summary>
        internal static void CheckMainDirs()
        {
            try
            {
                Directory.CreateDirectory(OCZ.N);
                Directory.CreateDirectory(OCZ.S);
                Directory.CreateDirectory(OCZ.JY);
                Directory.CreateDirectory(OCZ.QY);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString);
            }
        }
        internal static void CheckDir(string Dir)
        {
            if(!Directory.Exists(Dir))
                Directory.CreateDirectory(Dir);
        }

        /// <summary>
        /// Shortens a backslash path to its first two parts and its last two, e.g.
        /// C:\Data\Projects\Maps\a.tor becomes C:\Data\...\Maps\a.tor. A path with no backslash
        /// throws IndexOutOfRangeException.
        /// </summary>
        internal static string MakeFilePretty(string filename)
        {
            // Simplify Path
            string[] original = filename.Split('\\');
            return original[0] + "\\" + original[1] + "\\..." + "\\" + original[original.Length - 2] + "\\" + original[original.Length - 1];
        }
        #endregion

        #region Terrains
        /// <summary>
        /// A .tor extension, in any case, selects the gzip read, which still falls back to plain
        /// XML; any other extension reads plain XML. Returns null if reading fails or the result is
        /// not a Terrain.
        /// </summary>
        public static Gaea.Engine.Core.World.Terrain OpenTerrain(string fullfilename, Type[] t)
        {
            try
            {
                bool Gzip = Path.GetExtension(fullfilename).ToLower().Equals(".tor");
                return ReadXML(typeof(Gaea.Engine.Core.World.Terrain), fullfilename, t, Gzip) as Gaea.Engine.Core.World.Terrain;
            }
            catch (Exception ex)
            {
                logger.Info("Cannot read file " + fullfilename);
                logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Always writes uncompressed XML through the rethrowing WriteXML overload, whatever the
        /// extension. OpenTerrain can still read a .tor saved this way through ReadXML's plain
        /// fallback. Errors are logged and rethrown.
        /// </summary>
        public static void SaveTerrain(string fullfilename, Gaea.Engine.Core.World.Terrain terrain, Type[] t)
        {
            try
            {
                WriteXML(terrain, fullfilename, t);
            }
            catch (Exception ex)
            {
                logger.Info("Cannot write file " + fullfilename);
                logger.Error(ex);
                throw;
            }
        }
        #endregion


        #region Image Exports



        /// <summary>
        /// Loads the map on first use. Later calls return the same shared instance, so changes made
        /// by one caller are seen by all.
        /// </summary>
        static internal Dictionary<string, string> GetFileTypes()
        {
            if (dictFileTypes.Count == 0)
                loadFileTypes();
            return dictFileTypes;
        }

        internal static IEnumerable<KeyValuePair<string, string>> export_filetypes()
        {
            if (dictFileTypes.Count == 0)
                loadFileTypes();
            return dictFileTypes;
        }

        /// <summary>
        /// Builds a new dictionary on each call, separate from dictFileTypes.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> FILEEXPORTTYPES()
        {
            return new Dictionary<string, string>
            {
                {"Wavefront OBJ", ".obj" },
                {"XYZ Point Cloud", ".xyz" },
                {"Autodesk FBX",".fbx" }
            };
        }

        /// <summary>
        /// Clears the map before adding, so repeated calls do not throw on duplicate keys. The
        /// positions set here (0 = .exr, 1 = .tif, and so on) are the indices GetExportType uses.
        /// </summary>
        static internal void loadFileTypes()
        {
            dictFileTypes.Clear();
            dictFileTypes.Add("OpenEXR (32-bit)", ".exr");
            dictFileTypes.Add("TIFF (32-bit)", ".tif");
            dictFileTypes.Add("TIFF (16-bit)", ".tif16");
            dictFileTypes.Add("PNG (16-bit)", ".png");
            dictFileTypes.Add("PNG (8-bit)", ".png8");
            dictFileTypes.Add("Photoshop (16-bit)", ".psd");
            dictFileTypes.Add("RAW (16-bit ushort)", ".raw");
            dictFileTypes.Add("RAW (32-bit float)", ".r32");
            dictFileTypes.Add("PFM (32-bit float)", ".pfm");
        }
        /// <summary>
        /// Picks an extension by list position; negative values fall back to index 1, e.g. -1 gives
        /// .tif. dictFileTypes must already be loaded, and an index past the end throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static string GetExportType(int type)
        {
            return dictFileTypes.ElementAt(type >= 0 ? type : 1).Value;
        }
        /// <summary>
        /// Reads a square heightmap with no header. Files ending in .r32 hold 4-byte floats; any
        /// other file is read as 16-bit unsigned values divided by Quantum.Max. BinaryReader reads
        /// little-endian. The side length is the floor of the square root of the value count, e.g.
        /// a 2048 x 2048 16-bit file of 8,388,608 bytes gives n = 4,194,304 and wh = 2048.
        /// </summary>
        internal static float[] ReadData(string filename)
        {
            using BinaryReader b = new BinaryReader(System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            float[] hm;
            if (filename.EndsWith(".r32"))
            {
                int n = (int)b.BaseStream.Length / 4;
                hm = new float[n];
                // If n is not a perfect square, only wh * wh values are read and the rest of the
                // array stays zero.
                int wh = (int)Math.Sqrt(n);
                for (int y = 0; y < wh; ++y)
                {
                    for (int x = 0; x < wh; ++x)
                    {
                        hm[y * wh + x] = b.ReadSingle();
                    }
                }
            }
            else
            {
                int n = (int)b.BaseStream.Length / 2;
                hm = new float[n];
                float max = Quantum.Max;
                int wh = (int)Math.Sqrt(n);
                for (int y = 0; y < wh; ++y)
                {
                    for (int x = 0; x < wh; ++x)
                    {
                        hm[y * wh + x] = b.ReadUInt16() / max;
                    }
                }
            }
            return hm;
        }
        #endregion
    }
}
