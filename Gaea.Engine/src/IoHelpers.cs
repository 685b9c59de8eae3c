/*
 * Collects the engine's shared file and serialization helpers: display labels for export formats,
 * three Json.NET settings profiles, path resolution against the build output folder and the
 * project directory, directory copy and cleanup, and heightmap loading through raw readers, EXR or
 * Magick.NET. It also packs strings as gzip plus Base64, encrypts bytes with a password-derived
 * AES key, and loads JSON through migration. Everything is static, and the settings objects and
 * format tables are shared mutable fields read by every caller. JSON loads pass text through
 * NodeMigrationHelpers and then deserialize with DefaultJsonSettings. The two loading helpers log
 * most failures and return a default supplied by the caller. Path helpers read ProjectSession and
 * BuildOrchestrator state at call time, so their results depend on the current project and build
 * definition.
 */
using ImageMagick;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Services.Export.Formats;
using DalsaTec.Gaea.Engine.Services.IO;

#nullable enable
internal static class IoHelpers
{
    internal static bool IsEnabled = false;
    internal static string DefaultName = "Features/#default.json";

    /// <summary>
    /// Maps export format values to display labels rather than file extensions. Several keys share
    /// one label, for example all three PLY variants read "PLY (Little Endian)", so a label cannot
    /// be mapped back to a unique key.
    /// </summary>
    internal static Dictionary<FileFormats, string> FileFormatExtensions = new()
    {
        {FileFormats.tiff32, "TIFF 32-Bit Float"},
        {FileFormats.raw_half, "Raw 16-Bit Unsigned"},
        {FileFormats.raw_single_inverted, "Raw 32-Bit Float (Inverted)"},
        {FileFormats.raw_word_Inverted, "Raw 16-Bit Unsigned"},
        {FileFormats.raw_single_flipxy, "Raw 32-Bit Float (Inverted)"},
        {FileFormats.raw_word, "Raw 16-Bit Unsigned"},
        {FileFormats.raw_single, "Raw 32-Bit Float"},
        {FileFormats.CR2, "GPL Project"},
        {FileFormats.ply, "PLY (Little Endian)"},
        {FileFormats.ply_ascii, "PLY (Little Endian)"},
        {FileFormats.ply_binbig, "PLY (Little Endian)"},
        {FileFormats.tiff16, "TIFF 16-Bit Unsigned"},
        {FileFormats.tiff8, "TIFF 16-Bit Unsigned"},
        {FileFormats.tiff32_flipy, "TIFF 16-Bit Unsigned"},
        {FileFormats.exr, "EXR"}
    };

    /// <summary>
    /// Entries for the MesherFormats from the Mesher
    /// </summary>
    internal static Dictionary<MesherFormats, string> MesherFormatExtensions = new()
    {
        {MesherFormats.PLY_ASCII, "PLY ASCII"},
        {MesherFormats.PLY_Binary, "PLY"},
        {MesherFormats.OBJ, "OBJ"},
        {MesherFormats.GaeaScene, "Gaea Scene"},
        {MesherFormats.Unreal_ASE, "Unreal ASE"},
    };

    /// <summary>
    /// Entries for the point cloud format exporter
    /// </summary>
    internal static Dictionary<PointCloudFormats, string> PointCloudFormatExtensions = new()
    {
        {PointCloudFormats.PLY_Raw, "PLY Binary"},
        {PointCloudFormats.PLY_Binary, "PLY Binary"},
        {PointCloudFormats.PLY_ASCII, "PLY ASCII"}
    };

    /// <summary>
    /// Holds the first eight labels from FileFormatExtensions plus thirteen literal labels, 21
    /// entries in all. Static field initializers run in textual order, so this array must stay
    /// below FileFormatExtensions. Moved above it, the indexer would run on a null dictionary and
    /// type initialization would fail.
    /// </summary>
    internal static string[] AllFormatExtensions = new string[]
    {
        FileFormatExtensions[FileFormats.exr],
        FileFormatExtensions[FileFormats.tiff32],
        FileFormatExtensions[FileFormats.CR2],
        FileFormatExtensions[FileFormats.ply],
        FileFormatExtensions[FileFormats.raw_single_inverted],
        FileFormatExtensions[FileFormats.raw_single],
        FileFormatExtensions[FileFormats.raw_word],
        FileFormatExtensions[FileFormats.tiff16],
        "PLY (Big Endian)",
        "PLY ASCII (Big Endian)",
        "PLY (MeshLab Compatible)",
        "PLY ASCII (MeshLab Compatible)",
        "PLY ASCII (Little Endian)",
        "Raw 16-Bit Float",
        "Raw 16-Bit Unsigned (Inverted)",
        "Raw 16-Bit Unsigned (Unreal X,Y)",
        "Raw 32-Bit Float (X,Y)",
        "Raw 32-Bit  Float (Unreal X,Y)",
        "TIFF 8-Bit Unsigned",
        "Gaea Scene (DEPRECATED)",
        "PLY Raw"
    };

    /// <summary>
    /// Profile for project and config files: indented output with $id/$ref written for every
    /// object, so shared references survive a round trip. Type names are emitted only where the
    /// runtime type differs from the declared one and are resolved through StrictTypeBinder.
    /// IgnoreAndPopulate omits default-valued members on write and fills them back in on read, and
    /// Replace makes deserialized collections replace constructor-created ones instead of
    /// appending. LoadJsonOrDefault attaches an Error handler to this shared instance.
    /// </summary>
    internal static JsonSerializerSettings DefaultJsonSettings = new()
    {
        Formatting = Formatting.Indented,
        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
        FloatParseHandling = FloatParseHandling.Double,
        MissingMemberHandling = MissingMemberHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        PreserveReferencesHandling = PreserveReferencesHandling.All,
        StringEscapeHandling = StringEscapeHandling.Default,
        TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
        TypeNameHandling = TypeNameHandling.Auto,
        SerializationBinder = new StrictTypeBinder(),
        Converters = new List<JsonConverter>
        {
            new StringEnumConverter { AllowIntegerValues = false },
            new VersionConverter(),
            new KeyValuePairConverter()
        },
        ContractResolver = new ParameterAwareContractResolver()
    };

    /// <summary>
    /// Used by SerializeToJsonCompact and WriteJsonFile. Unlike the default profile it writes nulls
    /// and default values, keeps no reference ids and sets no serialization binder.
    /// </summary>
    internal static JsonSerializerSettings InternalJsonSettings = new()
    {
        Formatting = Formatting.Indented,
        FloatParseHandling = FloatParseHandling.Double,
        TypeNameHandling = TypeNameHandling.Auto,
        ObjectCreationHandling = ObjectCreationHandling.Auto,
        ConstructorHandling = ConstructorHandling.Default,
        TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
        NullValueHandling = NullValueHandling.Include,
        PreserveReferencesHandling = PreserveReferencesHandling.None,
        DefaultValueHandling = DefaultValueHandling.Populate,
        Converters = new List<JsonConverter>
        {
            new StringEnumConverter { AllowIntegerValues = false },
            new VersionConverter(),
            new KeyValuePairConverter()
        },
        ContractResolver = new ParameterAwareContractResolver()
    };

    /// <summary>
    /// Single-line profile that drops nulls and defaults and has no custom contract resolver.
    /// DeserializeJson and DeserializeJsonAs also read with it, so type names there pass
    /// StrictTypeBinder. In all three profiles StringEnumConverter writes enum names and rejects
    /// integer enum values on read.
    /// </summary>
    internal static JsonSerializerSettings PlainJsonSettings = new()
    {
        Formatting = Formatting.None,
        FloatParseHandling = FloatParseHandling.Double,
        TypeNameHandling = TypeNameHandling.Auto,
        ObjectCreationHandling = ObjectCreationHandling.Auto,
        ConstructorHandling = ConstructorHandling.Default,
        TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
        NullValueHandling = NullValueHandling.Ignore,
        PreserveReferencesHandling = PreserveReferencesHandling.None,
        DefaultValueHandling = DefaultValueHandling.Ignore,
        SerializationBinder = new StrictTypeBinder(),
        Converters = new List<JsonConverter>
        {
            new StringEnumConverter { AllowIntegerValues = false },
            new VersionConverter(),
            new KeyValuePairConverter()
        }
    };

    /// <summary>
    /// Checks whether a file can be created in the directory
    /// </summary>
    /// <param name="directory"></param>
    /// <returns></returns>
    internal static bool CanWriteToLocation(string directory)
    {
        // Probes by really creating and deleting a randomly named file, so permissions, read-only
        // media and a missing directory all surface as exceptions. Any exception, including a
        // failed delete after a successful create, yields false.
        try
        {
            string fullPath = Path.Combine(directory, Path.GetRandomFileName());
            using (FileStream fs = File.Create(fullPath))
            {
            }
            File.Delete(fullPath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Makes sure the application folders exist
    /// </summary>
    internal static void InitializePaths()
    {
        // Failures are logged and swallowed, so startup continues even when the folders could not
        // be created.
        try
        {
            DalsaTec.Gaea.Paths.EnsureDirectories();
        }
        catch (Exception e)
        {
            Log.Error(e, "ClearAppDataTempFolder: {ErrorMessage}", e.Message);
        }
    }

    /// <summary>
    /// Prepends the path with input or output extension based on whether it's relative or not
    /// </summary>
    /// <param name="path"></param>
    /// <param name="defaultPath"></param>
    /// <returns></returns>
    internal static string ResolveOutputPath(this string path, string? defaultPath = null)
    {
        // A fully qualified path ignores any supplied defaultPath. A relative one is prefixed with
        // defaultPath or, when that is null, the build output folder plus '/'. Example:
        // "maps/height.exr" with no default becomes OutputFolder + "/maps/height.exr".
        if (Path.IsPathFullyQualified(path))
        {
            defaultPath = "";
        }
        else
        {
            defaultPath ??= BuildOrchestrator.OutputFolder + "/";
        }

        // Only Increment mode passes the joined path through UniqueFilePathNamer. Every other mode
        // returns the joined string as is, which may name an existing file.
        if (ProjectSession.CurrentBuildDefinition.Output.OverwriteMode != OverwriteMode.Increment)
        {
            return defaultPath + path;
        }

        return NormalizePath(defaultPath + path, true);
    }

    /// <summary>
    /// Copys an entire directory recursively 
    /// </summary>
    /// <param name="source"></param>
    /// <param name="target"></param>
    internal static void CopyDirectoryTree(string source, string target)
    {
        // Creates the target root first and then every subdirectory, so each File.Copy below has
        // an existing destination folder. Destination paths are built by replacing the source text
        // with the target text in each path string.
        Directory.CreateDirectory(target);
        //Now Create all of the directories
        foreach (var dirPath in Directory.GetDirectories(source, "*",
                     SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(dirPath.Replace(source, target));
        }

        //Copy all the files & Replaces any files with the same name
        foreach (string newPath in Directory.GetFiles(source, "*.*",
                     SearchOption.AllDirectories))
        {
            // Overwrite is true, so files already at the destination are replaced instead of
            // causing an exception.
            File.Copy(newPath, newPath.Replace(source, target), true);
        }
    }

    /// <summary>
    /// Returns a path that does not clash with an existing file
    /// </summary>
    /// <param name="path"></param>
    /// <param name="useOutputPath"></param>
    /// <returns></returns>
    internal static string NormalizePath(string path, bool useOutputPath = false)
    {
        // Delegates entirely and forwards useOutputPath as given.
        return UniqueFilePathNamer.GetUniquePath(path, useOutputPath);
    }

    public static bool HasValidPathChars(string path)
    {
        // Returns false at the first character from Path.GetInvalidPathChars found in the path. An
        // empty path has none and returns true.
        var invalidPathChars = Path.GetInvalidPathChars();
        foreach (var invalidPathChar in invalidPathChars)
        {
            if (path.Contains(invalidPathChar))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Saves the point colors to file
    /// </summary>
    /// <param name="destFile"></param>
    /// <param name="points"></param>
    internal static void SaveByte3Arrays(string destFile, List<Byte3[]> points)
    {
        // FileMode.Create truncates any existing file. The layout is a 32-bit block count followed
        // by R, G, B bytes for every element of every block in order. No per-block length is
        // stored.
        using (var fs = new FileStream(destFile, FileMode.Create))
        using (var writer = new BinaryWriter(fs))
        {
            writer.Write(points.Count);
            foreach (var pointBlock in points)
            {
                for (int i = 0; i < pointBlock.Length; i++)
                {
                    var p = pointBlock[i];
                    writer.Write(p.R);
                    writer.Write(p.G);
                    writer.Write(p.B);
                }
            }
        }
    }

    /// <summary>
    /// Reads point colors saved in blocks
    /// </summary>
    /// <param name="srcFile"></param>
    /// <returns></returns>
    internal static List<Byte3[]> LoadByte3Arrays(string srcFile)
    {
        var points = new List<Byte3[]>();
        using (var fs = new FileStream(srcFile, FileMode.Open, FileAccess.Read))
        using (var reader = new BinaryReader(fs))
        {
            // The leading integer is read as the number of blocks, and each block is filled with
            // exactly 28 RGB triples, 84 bytes per block. If fewer than count × 84 bytes follow
            // the header, ReadByte throws EndOfStreamException.
            int countPerBlock = reader.ReadInt32();
            for (int i = 0; i < countPerBlock; i++)
            {
                var pointBlock = new Byte3[28];
                for (int j = 0; j < 28; j++)
                {
                    var r = reader.ReadByte();
                    var g = reader.ReadByte();
                    var b = reader.ReadByte();
                    pointBlock[j] = new Byte3(r, g, b);
                }
                points.Add(pointBlock);
            }
        }
        return points;
    }

    /// <summary>
    /// Compresses the string
    /// </summary>
    /// <param name="uncompressedString"></param>
    /// <returns></returns>
    internal static string CompressToBase64(string uncompressedString)
    {
        // Output is Base64 of a 4-byte int in machine byte order holding the UTF-8 byte length,
        // followed by the gzip data. Example: "hi" is 2 bytes, so on little-endian hardware the
        // header is 02 00 00 00.
        var uncompressedData = Encoding.UTF8.GetBytes(uncompressedString);

        using (var compressedStream = new MemoryStream())
        {
            // leaveOpen is true, and the GZipStream is disposed before compressedStream is read,
            // because disposal writes the final gzip block. Reading inside this using would return
            // truncated data.
            using (var zipStream = new GZipStream(compressedStream, CompressionMode.Compress, true))
            {
                zipStream.Write(uncompressedData, 0, uncompressedData.Length);
            }

            compressedStream.Position = 0;
            var compressedData = compressedStream.ToArray();

            var uncompressedOutput = new byte[sizeof(int) + compressedData.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(uncompressedData.Length), 0, uncompressedOutput, 0, sizeof(int));
            Buffer.BlockCopy(compressedData, 0, uncompressedOutput, sizeof(int), compressedData.Length);
            
            return Convert.ToBase64String(uncompressedOutput);
        }
    }

    /// <summary>
    /// Uncompress the string
    /// </summary>
    /// <param name="compressedString"></param>
    /// <returns></returns>
    internal static string DecompressFromBase64(string compressedString)
    {
        // Expects the layout CompressToBase64 produces: the first 4 bytes are skipped as the
        // length header and the rest goes to GZipStream. Invalid Base64 throws FormatException,
        // and fewer than 4 decoded bytes make ToInt32 throw.
        var compressedData = Convert.FromBase64String(compressedString);
        using (var compressedStream = new MemoryStream())
        {
            var uncompressedSize = BitConverter.ToInt32(compressedData, 0);

            compressedStream.Write(compressedData, 4, compressedData.Length - 4);
            // Write left the position at the end, so without this rewind GZipStream would read
            // nothing.
            compressedStream.Position = 0;

            using (var zipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
            using (var uncompressedStream = new MemoryStream())
            {
                zipStream.CopyTo(uncompressedStream);
                var uncompressedData = uncompressedStream.ToArray();

                return Encoding.UTF8.GetString(uncompressedData);
            }
        }
    }
    
    /// <summary>
    /// Reads a map file (raw, EXR or TIFF, and fall back on magick) and returns a Map object
    /// </summary>
    /// <param name="path"></param>
    /// <param name="forceInterleaved"></param>
    /// <param name="autoCorrectGamma"></param>
    /// <returns></returns>
    internal static Map LoadHeightmap(string path, bool forceInterleaved, bool autoCorrectGamma)
    {
        // Chooses a reader by comparing the lowercased extension with entries of
        // FileFormatExtensions. Anything unmatched goes through Magick.NET in the final branch.
        var extension = Path.GetExtension(path).ToLower();
        Map map;
        if (extension == FileFormatExtensions[FileFormats.raw_single])
        {
            var data = MapExport.LoadArray<float>(path);
            // With forceInterleaved the flat array is treated as 3-channel interleaved data on a
            // square grid whose side is sqrt(length / 3), truncated. For example, 3,145,728 floats
            // give a 1024 × 1024 map.
            map = forceInterleaved ? Map.FromInterleavedArray(data, new Resolution((int)Math.Sqrt(data.Length / 3.0)), 3) : MapConversions.FromArray(data);
        }
        else if (extension == FileFormatExtensions[FileFormats.raw_word])
        {
            var rawData = MapExport.LoadArray<ushort>(path);
            var data = new float[rawData.Length];
            // Scales unsigned 16-bit samples into 0–1 by dividing by 65535, so 65535 becomes 1.0
            // and 32768 about 0.5.
            Parallel.For(0, rawData.Length, i => { data[i] = rawData[i] / (float)UInt16.MaxValue; });
            map = forceInterleaved ? Map.FromInterleavedArray(data, new Resolution((int)Math.Sqrt(rawData.Length / 3.0)), 3) : MapConversions.FromArray(data);
        }
        else if (extension == FileFormatExtensions[FileFormats.exr])
        {
            map = new EXR().Read(path);
        }
        else if (extension == FileFormatExtensions[FileFormats.raw_half])
        {
            var rawData = MapExport.LoadArray<Half>(path);
            var data = new float[rawData.Length];
            // Half values widen to float with no rescaling, so they keep their stored range.
            Parallel.For(0, rawData.Length, i => { data[i] = (float)rawData[i]; });
            map = forceInterleaved ? Map.FromInterleavedArray(data, new Resolution((int)Math.Sqrt(rawData.Length / 3.0)), 3) : MapConversions.FromArray(data);
        }
        else if (extension == FileFormatExtensions[FileFormats.tiff32])
        {
            map = MapExtensions.FromMagickImage(new ImageMagick.MagickImage(path));
        }
        else
        {
            using (var magicked = new MagickImage(path))
            {
                // PNG reads drop the date and time chunks and use a fixed density of 72, the same
                // as LoadMagickImage.
                if (extension == new PNG().Extension)
                {
                    magicked.Settings.SetDefine(MagickFormat.Png, "exclude-chunks", "date,time");
                    magicked.Settings.Density = new Density(72);
                }

                if (autoCorrectGamma)
                {
                    // Gamma above 10 is corrected with 10 and negative gamma with its own value.
                    // Values from 0 to 10 pass unchanged, and the colour space is then set to sRGB
                    // whenever autoCorrectGamma is on.
                    var gamma = magicked.Gamma;
                    if (gamma < 0)
                    {
                        magicked.GammaCorrect(gamma);
                    }
                    else if (gamma > 10)
                    {
                        magicked.GammaCorrect(10);
                    }

                    magicked.ColorSpace = ColorSpace.sRGB;
                }
                map = MapConversions.FromMagickImage(magicked, true);
                // Matches the channel count to the request. A multi-channel image read without
                // forceInterleaved keeps only channel 0, and a single-channel image read with it
                // has its red channel replicated by ReplicateRed.
                if (!forceInterleaved && map.NumberOfChannels > 1)
                {
                    map = new Map(map.Resolution, new[] { map[0].Data });
                }
                else if (forceInterleaved && map.NumberOfChannels == 1)
                {
                    map = MapConversions.ReplicateRed(map);
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Reads a file with magick with extra settings based on extension for PNGs
    /// </summary>
    /// <param name="file"></param>
    /// <returns></returns>
    internal static MagickImage LoadMagickImage(string file)
    {
        // The returned MagickImage belongs to the caller, who must dispose it.
        var magicked = new MagickImage(file);
        if (Path.GetExtension(file).ToLower() == new PNG().Extension)
        {
            magicked.Settings.SetDefine(MagickFormat.Png, "exclude-chunks", "date,time");
            magicked.Settings.Density = new Density(72);
        }

        return magicked;
    }

    /// <summary>
    /// Turns a path relative to the current project into a full path when a project file exists - used on load
    /// </summary>
    internal static string ResolveProjectPath(string path, bool relativeToCurrent = true)
    {
        // Resolves only when the project file exists and relativeToCurrent is set; otherwise the
        // path comes back unchanged, relative or not. Example: project directory "proj" and
        // "maps/a.tif" give the full path of "proj/maps/a.tif".
        if (File.Exists(ProjectSession.ProjectPath) && relativeToCurrent)
        {
            return Path.GetFullPath(path, ProjectSession.ProjectDirectory);
        }
        return path;
    }

    /// <summary>
    /// Turns a path into one relative to the current project when a project file exists - used on save
    /// </summary>
    internal static string ToRelativePath(string path)
    {
        // Reverse of ResolveProjectPath, used for saving; without a project file on disk, absolute
        // paths stay absolute. GetRelativePath also returns the path unchanged when it shares no
        // root with the project directory.
        if (File.Exists(ProjectSession.ProjectPath))
        {
            return Path.GetRelativePath(ProjectSession.ProjectDirectory, path);
        }
        return path;
    }

    /// <summary>
    /// Copies the files in the directory and any sub-directories to another directory
    /// </summary>
    /// <param name="source"></param>
    /// <param name="target"></param>
    internal static void MirrorDirectory(string source, string target)
    {
        // Unlike CopyDirectoryTree it does not create the target root itself, so target must
        // already exist when source holds files at its top level. Subdirectories are created
        // before files are copied, and existing files are overwritten.
        foreach (var dirPath in Directory.GetDirectories(source, "*",
                     SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(dirPath.Replace(source, target));
            continue;
        }

        //Copy all the files & Replaces any files with the same name
        foreach (string newPath in Directory.GetFiles(source, "*.*",
                     SearchOption.AllDirectories))
        {
            File.Copy(newPath, newPath.Replace(source, target), true);
        }
    }

    /// <summary>
    /// Checks a file or files to see if anyu of them exist
    /// </summary>
    /// <param name="file"></param>
    /// <returns></returns>
    public static bool AnyFileExists(params string[] file)
    {
        // Stops at the first existing file; with no arguments it returns false.
        return file.Any(File.Exists);
    }

    /// <summary>
    /// Deletes the file - returns true if the file was deleted
    /// </summary>
    /// <param name="file"></param>
    public static bool DeleteFileIfExists(string file)
    {
        // A failing delete throws instead of returning false, so false means only that no file was
        // found.
        if (File.Exists(file))
        {
            File.Delete(file);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the size of all files within a folder recursively
    /// </summary>
    /// <param name="folder"></param>
    /// <returns></returns>
    public static long GetDirectorySize(string folder)
    {
        // A missing folder returns 0. Any exception during the scan, such as an unreadable
        // subfolder or a file removed mid-loop, stops summing and returns the total so far, which
        // is 0 if the listing itself failed.
        long size = 0;
        if (!Directory.Exists(folder)) return 0;
        try
        {
            var filenames = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories);
            foreach (var filename in filenames)
            {
                size += new FileInfo(filename).Length;
            }
        }
        catch (Exception)
        {
            
        }

        return size;
    }

    /// <summary>
    /// Deletes files older than set amount of days old - deletes recursively
    /// </summary>
    /// <param name="folder"></param>
    /// <param name="minimumAge"></param>
    public static void CleanOldFiles(string folder, int minimumAge = 45, bool useRecycleBin = false)
    {
        // The cutoff is the local time now minus minimumAge days, compared against each file's
        // last-write time. With the default 45, a file last written 46 days ago is removed and one
        // written 44 days ago is kept. Only IOException is skipped per file; any other exception,
        // such as UnauthorizedAccessException, ends the whole pass and is logged.
        if (!Directory.Exists(folder)) return;
        try
        {
            var files = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                try
                {
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-minimumAge))
                    {
                        if (useRecycleBin)
                        {
                            RecycleBin.SendFile(file);
                        }
                        else
                        {
                            File.Delete(file);
                        }
                    }
                }
                catch (System.IO.IOException)
                {
                    // file is in use, so we skip
                }
            }
        }
        catch (Exception e)
        {
            Log.Error("An error occurred while cleaning up temp folder");
            Log.Error(StringExtensions.Sanitize(e.ToString()));
        }
    }

    /// <summary>
    /// Deletes empty sub folders recursively in a folder
    /// </summary>
    /// <param name="folder"></param>
    public static void DeleteEmptySubdirectories(string folder)
    {
        // Sorting by descending path length visits deeper folders before their parents. A parent
        // that held only empty subfolders is therefore empty by the time it is checked, and it is
        // deleted too. The top folder itself is never deleted.
        if (!Directory.Exists(folder)) return;
        var subFolders = Directory.GetDirectories(folder, "*.*", SearchOption.AllDirectories);
        foreach (string subFolder in subFolders.OrderByDescending(d => d.Length))
        {
            var fsEntries = Directory.GetFileSystemEntries(subFolder);
            if (fsEntries.Length == 0)
            {
                Directory.Delete(subFolder);
            }
        }
    }

    /// <summary>
    /// Gets the md5 hash of a string
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public static string ComputeMd5Hash(string input)
    {
        // BitConverter.ToString yields dash-separated uppercase pairs, so removing the dashes and
        // lowercasing gives a 32-character hex digest. The input bytes come from Encoding.Default,
        // so the digest depends on that encoding.
        using (var md5 = MD5.Create())
        {
            var hashBytes = md5.ComputeHash(Encoding.Default.GetBytes(input));
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Checks to see if a folder exists on disk - currently written for local paths (not in a compressed package)
    /// </summary>
    /// <returns></returns>
    public static bool IsExistingDirectory(string? folder)
    {
        // Null or empty input returns false without touching the file system.
        if (!string.IsNullOrEmpty(folder))
        {
            return Directory.Exists(folder);
        }

        return false;
    }

    /// <summary>
    /// Returns original string if falsy
    /// </summary>
    /// <param name="str"></param>
    /// <param name="alt"></param>
    /// <returns></returns>
    public static string? ValueIfDirectory(this string str, string? alt)
    {
        // Returns str itself when it is not an existing directory, and alt when it is.
        return !IsExistingDirectory(str) ? str : alt;
    }

    /// <summary>
    /// Returns file name without extension
    /// </summary>
    public static string GetFileStem(this string path)
    {
        // Example: "out/map.tar.gz" gives "map.tar", because only the last extension is removed.
        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>
    /// Returns the current date as a short timestamp
    /// </summary>
    /// <returns></returns>
    public static string GetTimestamp()
    {
        // Local date as a two-digit year, month and day: six digits with no separators.
        return DateTime.Now.ToString("yyMMdd");
    }
    
    /// <summary>
    /// A null or empty password returns the input array itself, unencrypted. DecryptBytes does the
    /// same, so both sides must agree on whether a password is set.
    /// </summary>
    public static byte[] EncryptBytes(byte[] data, string password)
    {
        if (String.IsNullOrEmpty(password))
        {
	        return data;
        }

        using (var aes = Aes.Create())
        {
	        // The key is derived from the password with a random salt; salt and IV lead the output.
	        var salt = RandomNumberGenerator.GetBytes(16);
	        // The key is 32 bytes from PBKDF2-SHA256 with 100,000 iterations, and these parameters
	        // must match DecryptBytes exactly. AES defaults to CBC with PKCS7 padding, so 20 input
	        // bytes give 32 bytes of ciphertext and 64 bytes of output after the salt and IV.
	        aes.Key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
	        aes.GenerateIV();
	        
	        using (var encryptor = aes.CreateEncryptor())
	        using (var ms = new MemoryStream())
	        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
	        {
		        ms.Write(salt);
		        ms.Write(aes.IV);
		        cs.Write(data, 0, data.Length);
		        // FlushFinalBlock writes the padded last block; calling ToArray before it would
		        // leave out the final ciphertext block.
		        cs.FlushFinalBlock();
                
		        return ms.ToArray();
	        }
        }
    }

    public static byte[] DecryptBytes(byte[] data, string password)
    {
        if (String.IsNullOrEmpty(password))
        {
	        return data;
        }

        using (var aes = Aes.Create())
        {
	        // Slices the layout EncryptBytes writes: bytes 0–15 are the salt, 16–31 the IV and the
	        // rest the ciphertext. Input shorter than 32 bytes throws on the range slices.
	        aes.Key = Rfc2898DeriveBytes.Pbkdf2(password, data[..16], 100_000, HashAlgorithmName.SHA256, 32);
	        aes.IV = data[16..32];
	        
	        using (var decryptor = aes.CreateDecryptor())
	        using (var ms = new MemoryStream(data, 32, data.Length - 32))
	        using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
	        {
		        using (var outputMs = new MemoryStream())
		        {
			        cs.CopyTo(outputMs);
			        return outputMs.ToArray();
		        }
	        }
        }
    }

    public static void OpenUrl(string path)
    {
        // Hands the argument to explorer.exe, so this only works on Windows, and the shell decides
        // how the path or URL opens.
        System.Diagnostics.Process.Start("explorer.exe", path);
    }

    /// <summary>
    /// Returns the text of a file, or null if the file does not exist
    /// </summary>
    public static string? ReadFileTextOrNull(string path)
    {
        // Null marks a missing file; an existing empty file returns an empty string.
        if (!File.Exists(path))
        {
            return null;
        }

        return File.ReadAllText(path);
    }

    /// <summary>
    /// Checks whether a path lies inside any of the given directories
    /// </summary>
    internal static bool IsPathWithinDirectories(string path, IEnumerable<string> directories)
    {
        string fullPath;
        try
        {
            // A path that GetFullPath rejects makes the method return false instead of throwing.
            fullPath = Path.GetFullPath(path);
        }
        catch
        {
            return false;
        }

        foreach (var directory in directories)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                continue;
            }

            string root;
            try
            {
                root = Path.GetFullPath(directory);
                // The trailing separator stops a sibling with the same prefix from matching. Root
                // "/data/" accepts "/data/x.png" but not "/database/x.png", and "/data" itself is
                // not inside, because it lacks the separator.
                if (!Path.EndsInDirectorySeparator(root))
                {
                    root += Path.DirectorySeparatorChar;
                }
            }
            catch
            {
                continue;
            }

            // The comparison ignores case whatever the file system. Blank and unresolvable
            // directory entries were skipped above.
            if (fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Writes the object as JSON through a temporary file, keeping a backup when the preferences ask for one
    /// </summary>
    internal static void WriteJsonAtomically(string path, object? config)
    {
        string? tempPath = null;
        try
        {
            // Serializes with DefaultJsonSettings through SerializeToJson. Its null result on
            // failure becomes an exception here, so no empty file is written.
            var json = SerializeToJson(config) ?? throw new InvalidOperationException("Serialization returned no data");
            var fullPath = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(fullPath)!;
            Directory.CreateDirectory(directory);
            // The temp file sits beside the target so that File.Replace and File.Move stay on one
            // volume. The dot prefix and GUID keep names distinct, and CreateNew refuses to reuse
            // an existing file.
            tempPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");

            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(json);
                writer.Flush();
                // Flush(true) asks the OS to write its buffers to disk, so the temp file is
                // complete before it replaces the target.
                stream.Flush(true);
            }

            // With SaveJSONBackup on, the replaced file is kept as path + ".bak". File.Replace
            // needs an existing target, hence the File.Move branch for first writes.
            var backupPath = PluginRegistry.Preferences.SaveJSONBackup ? fullPath + ".bak" : null;
            if (File.Exists(fullPath))
            {
                File.Replace(tempPath, fullPath, backupPath, false);
            }
            else
            {
                File.Move(tempPath, fullPath);
            }

            // Clearing tempPath marks success, so finally deletes the temp file only when
            // something failed before or during the swap.
            tempPath = null;
        }
        catch (Exception e)
        {
            // Errors are logged, not rethrown, so callers cannot learn from this method whether
            // the write happened.
            Log.Error(e, "Failed to write JSON file {Path}", path);
        }
        finally
        {
            if (tempPath != null)
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e, "Failed to delete temporary file {Path}", tempPath);
                }
            }
        }
    }

    #region Writing - Generic

    /// <summary>
    /// Makes a json from an object
    /// </summary>
    /// <param name="config"></param>
    /// <returns></returns>
    internal static string? SerializeToJson(object? config)
    {
        try
        {
            // On failure only the exception message is logged, and null is returned.
            return JsonConvert.SerializeObject(config, DefaultJsonSettings);
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
        }

        return null;
    }

    /// <summary>
    /// Saves config to a file
    /// </summary>
    /// <param name="path"></param>
    /// <param name="config"></param>
    internal static void WriteJsonFile(string path, object? config)
    {
        // Writes in place with InternalJsonSettings, which is indented and includes nulls and
        // defaults, unlike the temp-file swap in WriteJsonAtomically.
        File.WriteAllText(path, SerializeToJsonCompact(config));
    }

    /// <summary>
    /// For generic objects, or mesh save but with all options
    /// </summary>
    /// <param name="config"></param>
    /// <returns></returns>
    internal static string SerializeToJsonCompact(object? config)
    {
        return JsonConvert.SerializeObject(config, InternalJsonSettings);
    }

    internal static string SerializeToJsonPlain(object? config)
    {
        return JsonConvert.SerializeObject(config, PlainJsonSettings);
    }

    #endregion

    #region Reading - Generic

    internal static object? DeserializeJson(string json, Type type)
    {
        // Reads with PlainJsonSettings, so embedded type names pass StrictTypeBinder. The text is
        // not migrated here, unlike LoadJsonOrDefault and TryLoadJson.
        return JsonConvert.DeserializeObject(json, type, PlainJsonSettings);
    }

    internal static T DeserializeJsonAs<T>(string json)
    {
        return JsonConvert.DeserializeObject<T>(json, PlainJsonSettings);
    }

    /// <summary>
    /// Loads settings from a string (for web APi usage or config serializing) - makes a default setting if the settings are blank
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="json"></param>
    /// <param name="def"></param>
    /// <returns></returns>
    internal static T LoadJsonOrDefault<T>(string json, T def)
    {
        try
        {
            // Input under 140 characters that does not look like JSON is tried as a file path.
            // "config.json" is read from disk if it exists, while "3d/settings.json" starts with a
            // digit, passes IsJson and is parsed as text.
            var jsonString = json;
            if (!IsJson(json) && json.Length < 140)
            {
                try
                {
                    if (File.Exists(json))
                    {
                        jsonString = File.ReadAllText(json);
                    }
                }
                catch (PathTooLongException)
                {
                    //Not really the path is too long, it's the JSON text, cause the functions are old - it should parse as JSON now so we'll just trash it and pass it back
                }
            }

            // jset is the shared DefaultJsonSettings instance, not a copy. Removing the handler
            // before adding it keeps a single subscription however often this runs, and the
            // handler stays attached for every later use of these settings.
            var jset = DefaultJsonSettings;
            jset.Error -= LogDeserializeError<T>;
            jset.Error += LogDeserializeError<T>;
            // Migration runs on every load, and its report replaces
            // ProjectSession.LastMigrationReport even when deserialization then fails.
            jsonString = NodeMigrationHelpers.MigrateTextWithReport(jsonString, out MigrationReport migrationReport);
            ProjectSession.LastMigrationReport = migrationReport;
            // A null result, for example from the text "null", is turned into an exception so that
            // the catch returns def.
            T? t = JsonConvert.DeserializeObject<T>(jsonString, DefaultJsonSettings);
            if (t == null)
            {
                throw new JsonSerializationException("Error deserializing config of type: " + typeof(T).Name +
                                                     ", you may need to exit Gaea and try again if Gaea is crashing on boot");
            }

            return t;
        }
        catch (Exception e)
        {
            // Any failure, whether a bad path, a migration error or a type mismatch, ends here and
            // returns def. The input is logged truncated to 100 characters.
            Log.Debug("Failed with JSON reading file: " + ExceptionFormatter.Truncate(json, 100));
            Log.Error(StringExtensions.Sanitize(e.ToString()));
            Log.Debug("Making a new config is all ok');");
            return def;
        }
    }

    private static void LogDeserializeError<T>(object? sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
    {
        // Json.NET raises Error again for each enclosing object as the exception bubbles up.
        // Comparing CurrentObject with OriginalObject logs it once, at the object where it arose.
        // The error is not marked handled, so deserialization still fails.
        if (args.CurrentObject != args.ErrorContext.OriginalObject)
        {
            return;
        }

        Log.Debug($"Migration: Error converting path '{args.ErrorContext.Path}' to type {typeof(T).Name} - {args.ErrorContext.Error.Message}");
    }

    /// <summary>
    /// Loads config from a string or file - makes a default setting if the settings are blank
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="path"></param>
    /// <param name="def"></param>
    /// <returns></returns>
    internal static object? TryLoadJson<T>(string path, T def)
    {
        try
        {
            // Input counts as text when it looks like JSON, is 140 characters or longer, or names
            // nothing on disk; otherwise the file contents are read. Path.Exists also accepts
            // directories, so a directory path reaches ReadAllText, throws, and falls through to
            // the default.
            var isText = IsJson(path) || path.Length >= 140 || !Path.Exists(path);
            T? t = JsonConvert.DeserializeObject<T>(NodeMigrationHelpers.MigrateText(isText ? path : File.ReadAllText(path)), DefaultJsonSettings);
            if (t == null)
            {
                throw new NullReferenceException();
            }

            // Returns object?, so value-type results are boxed and callers must cast.
            return t;
        }
        catch (PathTooLongException)
        {
            // Retries the input as JSON text. An exception thrown inside this handler, including
            // the NullReferenceException below, is not caught by the later catch and reaches the
            // caller.
            T? t = JsonConvert.DeserializeObject<T>(NodeMigrationHelpers.MigrateText(path), DefaultJsonSettings);
            if (t == null)
            {
                throw new NullReferenceException();
            }

            return t;

        }
        catch (Exception e)
        {
            Log.Debug("Failed with reading file: " + ExceptionFormatter.Truncate(path, 100));
            Log.Error(StringExtensions.Sanitize(e.ToString()));
            Log.Debug("Making a new config is all ok");
            return def;
        }
    }

    private static bool IsJson(string input)
    {
        // This is a cheap prefix check, not validation: leading whitespace is ignored and only the
        // start decides. A brace, bracket, quote, digit, or a true/false/null prefix counts, so
        // "nullable.txt" and "1.json" count as JSON too.
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        input = input.TrimStart();
        return input.StartsWith("{") || input.StartsWith("[")
                                     || input.StartsWith("\"") || input.StartsWith("'")
                                     || Char.IsDigit(input[0])
                                     || input.StartsWith("true") || input.StartsWith("false")
                                     || input.StartsWith("null");
    }

    #endregion
}
