/*
 * Provides the engine's shared file helpers: output-path resolution against the build output
 * folder and the project directory, directory copy, size, purge and cleanup, a fixed binary layout
 * for lists of Byte3 arrays, gzip-plus-Base64 and password-based AES transforms, heightmap loading
 * chosen by file extension, and JSON persistence. The JSON helpers share three static
 * JsonSerializerSettings objects. Loading runs the source text through NodeMigrationHelpers before
 * Json.NET deserializes it. Saving goes through a temporary file that then replaces the target.
 * Path helpers read the current ProjectSession, so their results depend on the open project. The
 * JSON save and load, purge, size and writability helpers catch failures and log or swallow them,
 * while the copy, binary, compression, image and encryption helpers let exceptions reach the
 * caller.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using ImageMagick;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Services.Export.Formats;
using DalsaTec.Gaea.Engine.Services.IO;
using Serilog;
using EngineSession = global::ProjectSession;

internal static class FileUtils
{
    internal static bool UseRelativePaths = false;
    internal static string DefaultFileName = "JSONUI";
    /// <summary>
    /// Several formats share one extension: RAW, R32 and RAWMutant all map to ".raw", and the TIF
    /// and CR3 variants share theirs. So this table only works from format to extension, and an
    /// extension cannot be mapped back to a single format. LoadHeightmap compares lower-cased file
    /// extensions against entries of this table.
    /// </summary>
    internal static Dictionary<FileFormats, string> FileExtensionsByFormat = new Dictionary<FileFormats, string>
    {
        { FileFormats.R16, ".r16" },
        { FileFormats.R32, ".raw" },
        { FileFormats.PNG, ".png" },
        { FileFormats.RAWMutant, ".raw" },
        { FileFormats.PNG16, ".png" },
        { FileFormats.RAW, ".raw" },
        { FileFormats.RAWMutant32, ".r32" },
        { FileFormats.TGA, ".tga" },
        { FileFormats.TIF, ".tif" },
        { FileFormats.TIF16, ".tif" },
        { FileFormats.TIF24, ".tif" },
        { FileFormats.CR3, ".cr3" },
        { FileFormats.CR3Half, ".cr3" },
        { FileFormats.CR3Float, ".cr3" },
        { FileFormats.Exr, ".exr" }
    };
    /// <summary>
    /// MesherFormats.None maps to the text "None" with no leading dot, unlike every other entry
    /// here.
    /// </summary>
    internal static Dictionary<MesherFormats, string> MesherExtensionsByFormat = new Dictionary<MesherFormats, string>
    {
        { MesherFormats.None, "None" },
        { MesherFormats.OBJ, ".obj" },
        { MesherFormats.PLY, ".ply" },
        { MesherFormats.STL, ".stl" },
        { MesherFormats.FBX, ".fbx" }
    };

    /// <summary>
    /// PointCloudFormats.None falls back to the LAS extension, so a lookup for None still yields
    /// ".las".
    /// </summary>
    internal static Dictionary<PointCloudFormats, string> PointCloudExtensionsByFormat = new Dictionary<PointCloudFormats, string>
    {
        { PointCloudFormats.None, ".las" },
        { PointCloudFormats.LAS, ".las" },
        { PointCloudFormats.LAZ, ".laz" }
    };

    internal static string[] ReservedNames = new string[]
    {
        ".exr",
        ".r16",
        ".tga",
        ".tif",
        ".png",
        ".r32",
        ".raw",
        ".cr3",
        ".bmp",
        ".jpg",
        ".cube",
        ".syt",
        ".asc",
        ".ter",
        ".patch",
        ".xyz",
        ".vox",
        ".json",
        ".lum",
        ".ies",
        ".fit"
    };

    /// <summary>
    /// Used by SerializeJson, SaveJsonAtomic, DeserializeJsonOrDefault and LoadJsonFromFileOrText.
    /// PreserveReferencesHandling.All writes $id/$ref markers so shared and cyclic references
    /// survive a round trip. TypeNameHandling.Auto adds $type only where the runtime type differs
    /// from the declared one. IgnoreAndPopulate omits default-valued members on write and refills
    /// them on read. Replace makes collections from JSON replace constructor-built ones. Enums are
    /// written as names, and integer enum values are rejected. This object is shared, and
    /// DeserializeJsonOrDefault attaches an Error handler to it.
    /// </summary>
    internal static JsonSerializerSettings DefaultJsonSettings = new JsonSerializerSettings
    {
        Formatting = Newtonsoft.Json.Formatting.Indented,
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
        SerializationBinder = new CheckedSerializationBinder(),
        Converters = new List<JsonConverter>
        {
            new StringEnumConverter { AllowIntegerValues = false },
            new VersionConverter(),
            new KeyValuePairConverter()
        },
        ContractResolver = new ParameterAwareContractResolver()
    };
    /// <summary>
    /// Unlike DefaultJsonSettings, this writes nulls and default values and adds no $id/$ref
    /// markers. On read it reuses existing objects and collections (ObjectCreationHandling.Auto).
    /// Output is indented.
    /// </summary>
    internal static JsonSerializerSettings CompactJsonSettings =
        new JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            FloatParseHandling = FloatParseHandling.Double,
            TypeNameHandling = TypeNameHandling.Auto,
            ObjectCreationHandling = ObjectCreationHandling.Auto,
            ConstructorHandling = ConstructorHandling.Default,
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
            NullValueHandling = NullValueHandling.Include,
            PreserveReferencesHandling = PreserveReferencesHandling.None,
            DefaultValueHandling = DefaultValueHandling.Populate,
            SerializationBinder = new CheckedSerializationBinder(),
            Converters = new List<JsonConverter>
            {
                new StringEnumConverter { AllowIntegerValues = false },
                new VersionConverter(),
                new KeyValuePairConverter()
            },
            ContractResolver = new ParameterAwareContractResolver()
        };

    /// <summary>
    /// Formatting.None produces single-line output. Nulls are skipped and defaults are written,
    /// with no reference markers. No ParameterAwareContractResolver is set, so Json.NET's default
    /// contract resolver applies. DeserializeJson and DeserializeJsonAs read with these settings
    /// too.
    /// </summary>
    internal static JsonSerializerSettings IndentedJsonSettings =
        new JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.None,
            FloatParseHandling = FloatParseHandling.Double,
            TypeNameHandling = TypeNameHandling.Auto,
            ObjectCreationHandling = ObjectCreationHandling.Auto,
            ConstructorHandling = ConstructorHandling.Default,
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
            NullValueHandling = NullValueHandling.Ignore,
            PreserveReferencesHandling = PreserveReferencesHandling.None,
            DefaultValueHandling = DefaultValueHandling.Include,
            SerializationBinder = new CheckedSerializationBinder(),
            Converters = new List<JsonConverter>
            {
                new StringEnumConverter { AllowIntegerValues = false },
                new VersionConverter(),
                new KeyValuePairConverter()
            }
        };

    /// <summary>
    ///     Test if a path's directory is writeable.
    /// </summary>
    /// <param name="path"> The path to test. </param>
    /// <returns> The path's directory is writeable. </returns>
    internal static bool IsDirectoryWritable(string path)
    {
        // Probes by really creating and deleting a randomly named file, since that also exercises
        // missing directories and denied permissions. Any exception, including one from a null or
        // malformed path, yields false.
        try
        {
            var filePath = Path.Combine(path, Path.GetRandomFileName());

            using (var fileStream = File.Create(filePath))
            {
            }

            File.Delete(filePath);

            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static void ResetPaths()
    {
        try
        {
            // Failures from Paths.EnsureDirectories are logged and not rethrown, so the caller
            // continues even when the folders could not be created.
            Paths.EnsureDirectories();
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Could not create the default Presets folder. ({reason})",
                exception.Message);
        }
    }

    /// <summary>
    ///     File path helper.
    /// </summary>
    /// <param name="fileName">      The wished file name. </param>
    /// <param name="rootDirectory"> The export directory. </param>
    /// <returns> The file path, made unique when existing files must not be overwritten. </returns>
    internal static string ResolveOutputPath(this string fileName, string rootDirectory = null)
    {
        // A fully qualified fileName ignores rootDirectory. Otherwise a null root defaults to
        // BuildOrchestrator.OutputFolder plus "/", e.g. "h.png" becomes OutputFolder + "/h.png". A
        // caller-supplied root is concatenated as is, so it must end with a separator.
        if (Path.IsPathFullyQualified(path: fileName))
            rootDirectory = "";
        else
        {
            if (rootDirectory == null)
                rootDirectory = BuildOrchestrator.OutputFolder + "/";
        }

        // For any overwrite mode other than Overwrite, the joined path is returned unchanged. Only
        // with Overwrite is it passed through UniquePaths.GetUniquePath with overwrite set to
        // true.
        if (EngineSession.CurrentBuildDefinition.Output.OverwriteMode != OverwriteMode.Overwrite)
            return rootDirectory + fileName;

        return ResolveFilePath(rootDirectory + fileName, true);
    }

    /// <summary>
    ///     Copies one directory tree to another, overwriting existing files.
    /// </summary>
    /// <param name="sourcePath"> The source folder path. </param>
    /// <param name="destPath">   The destination path. </param>
    internal static void CopyDirectoryTree(string sourcePath, string destPath)
    {
        // The destination root and every subdirectory are created before any file is copied, so
        // File.Copy always finds its target folder.
        Directory.CreateDirectory(path: destPath);

        string[] filePath = Directory.GetDirectories(path: sourcePath, searchPattern: "*", searchOption: SearchOption.AllDirectories);

        for (var i = 0; i < filePath.Length; ++i)
            Directory.CreateDirectory(path: filePath[i].Replace(oldValue: sourcePath, newValue: destPath));

        filePath = Directory.GetFiles(path: sourcePath, searchPattern: "*.*", searchOption: SearchOption.AllDirectories);

        for (var j = 0; j < filePath.Length; ++j)
        {
            var source = filePath[j];
            // overwrite: true replaces files already present at the destination; files that exist
            // only at the destination are left alone.
            File.Copy(sourceFileName: source, destFileName: source.Replace(oldValue: sourcePath, newValue: destPath), overwrite: true);
        }
    }

    internal static string ResolveFilePath(string path, bool overwrite = false) => UniquePaths.GetUniquePath(path, overwrite);

    /// <summary>
    ///     Specifies whether a string contains all valid Windows Paths characters.
    /// </summary>
    /// <param name="source"> The string to test. </param>
    /// <returns> The string contains all valid Windows Paths characters. </returns>
    public static bool HasInvalidPathChars(string source)
    {
        // Returns false as soon as any character from Path.GetInvalidPathChars appears, and true
        // when none does. A null source throws when Contains is called.
        foreach (var invalidChar in Path.GetInvalidPathChars())
        {
            if (source.Contains(value: invalidChar))
                return false;
        }

        return true;
    }

    /// <summary>
    ///     Saves a byte list to a binary file.
    /// </summary>
    /// <param name="filePath"> The output path. </param>
    /// <param name="source">   The binary data. </param>
    internal static void WriteByteTriplets(string filePath, List<Byte3[]> source)
    {
        // Layout: a little-endian Int32 holding the number of arrays (not triplets), then the R, G
        // and B bytes of every element in order, with no per-array length. FileMode.Create
        // truncates an existing file. Two arrays of 27 give 4 + 2 × 27 × 3 = 166 bytes.
        using (var fileStream = new FileStream(path: filePath, mode: FileMode.Create))
        {
            using (var binaryWriter = new BinaryWriter(output: fileStream))
            {
                binaryWriter.Write(value: source.Count);

                foreach (var byte3Array in source)
                {
                    // Each array is written at its full length, but ReadByteTriplets reads exactly
                    // 27 elements per array. A file reads back correctly only when every array
                    // holds 27 entries.
                    for (var index = 0; index < byte3Array.Length; ++index)
                    {
                        var byte3 = byte3Array[index];
                        binaryWriter.Write(value: byte3.R);
                        binaryWriter.Write(value: byte3.G);
                        binaryWriter.Write(value: byte3.B);
                    }
                }
            }
        }
    }

    /// <summary>
    ///     Reads a binary file and load the data into a byte list.
    /// </summary>
    /// <param name="path"> Path to the bin. </param>
    /// <returns> The binary data. </returns>
    internal static List<Byte3[]> ReadByteTriplets(string path)
    {
        List<Byte3[]> result = new List<Byte3[]>();

        using (var fileStream = new FileStream(path: path, mode: FileMode.Open, access: FileAccess.Read))
        {
            using (var binaryReader = new BinaryReader(input: fileStream))
            {
                // The header count drives the loop. A file shorter than 4 + count × 81 bytes makes
                // ReadByte throw EndOfStreamException.
                var count = binaryReader.ReadInt32();

                for (var i = 0; i < count; ++i)
                {
                    var triplets = new Byte3[27];

                    for (var j = 0; j < 27; ++j)
                    {
                        var byteR = binaryReader.ReadByte();
                        var byteG = binaryReader.ReadByte();
                        var byteB = binaryReader.ReadByte();
                        triplets[j] = new Byte3(byteR, byteG, byteB);
                    }

                    result.Add(item: triplets);
                }
            }
        }

        return result;
    }

    internal static string InvokeLoadByName(string source)
    {
        // Calls ReflectionInvoker.Invoke2 with the fixed number shown, nulls for the next two
        // arguments and source as the only element of the argument array. The result is cast to
        // string, so a non-string result throws InvalidCastException.
        return (string)ReflectionInvoker.Invoke2(1741131, null, null, new object[] { source });
    }

    internal static string InvokeSaveByName(string source)
    {
        // Same call shape as InvokeLoadByName, with a different fixed number.
        return (string)ReflectionInvoker.Invoke2(1741194, null, null, new object[] { source });
    }

    /// <summary>
    ///     Compress a string.
    /// </summary>
    /// <param name="source"> The string to compress. </param>
    /// <returns> Compressed string. </returns>
    internal static string CompressToBase64(string source)
    {
        var bytes = Encoding.UTF8.GetBytes(s: source);

        using (var memoryStream = new MemoryStream())
        {
            // leaveOpen keeps memoryStream usable after the GZipStream is disposed. The dispose at
            // the end of this using flushes the final gzip block, so it must happen before
            // ToArray.
            using (var gzipStream = new GZipStream(stream: memoryStream, mode: CompressionMode.Compress, leaveOpen: true))
                gzipStream.Write(buffer: bytes, offset: 0, count: bytes.Length);

            memoryStream.Position = 0L;

            byte[] compressed = memoryStream.ToArray();
            byte[] prefixed = new byte[compressed.Length + 4];
            // Output is a 4-byte uncompressed UTF-8 length in BitConverter's machine byte order,
            // then the gzip bytes, all Base64-encoded. "abc" is 3 UTF-8 bytes, so on a
            // little-endian machine the prefix is 03 00 00 00.
            Buffer.BlockCopy(src: BitConverter.GetBytes(value: bytes.Length), srcOffset: 0, dst: prefixed, dstOffset: 0, count: 4);
            Buffer.BlockCopy(src: compressed, srcOffset: 0, dst: prefixed, dstOffset: 4, count: compressed.Length);
            return Convert.ToBase64String(inArray: prefixed);
        }
    }

    /// <summary>
    ///     Inflates a string.
    /// </summary>
    /// <param name="source"> The string to decompress. </param>
    /// <returns> Decompressed string. </returns>
    internal static string DecompressFromBase64(string source)
    {
        // Expects the CompressToBase64 layout. Invalid Base64 throws FormatException, and fewer
        // than 4 decoded bytes makes the prefix read throw.
        byte[] data = Convert.FromBase64String(s: source);

        using (var memoryStream = new MemoryStream())
        {
            BitConverter.ToInt32(value: data, startIndex: 0);
            // Everything after the 4-byte prefix is inflated; the output size comes from the gzip
            // data alone.
            memoryStream.Write(buffer: data, offset: 4, count: data.Length - 4);
            memoryStream.Position = 0L;

            using (var gzipStream = new GZipStream(stream: memoryStream, mode: CompressionMode.Decompress))
            {
                using (var destination = new MemoryStream())
                {
                    gzipStream.CopyTo(destination: destination);
                    return Encoding.UTF8.GetString(bytes: destination.ToArray());
                }
            }
        }
    }

    /// <summary>
    ///     Loads a map from a file path.
    /// </summary>
    /// <param name="filePath">  The file path. </param>
    /// <param name="asColor">   Keeps three channels; otherwise the map is reduced to a single channel. </param>
    /// <param name="linearize"> Corrects the gamma of image files and converts them to a linear color space. </param>
    /// <returns> The loaded map. </returns>
    internal static Map LoadHeightmap(string filePath, bool asColor, bool linearize)
    {
        // Dispatches on the lower-cased extension, including its dot, compared with
        // FileExtensionsByFormat entries. ".r32", ".raw", ".exr" and ".r16" have their own
        // readers, and anything else goes to ImageMagick. A ".raw" file takes the ushort branch
        // below, the first one matching that extension.
        var extension = Path.GetExtension(path: filePath).ToLower();

        if (extension == FileUtils.FileExtensionsByFormat[FileFormats.RAWMutant32])
        {
            // ".r32" holds raw 32-bit floats. In color mode they are treated as three interleaved
            // channels with a Resolution of floor(sqrt(length / 12.0)): 12,288 floats give
            // sqrt(1024) = 32. Otherwise MapExtensions.ToMap builds a single-channel map.
            var numFloat = ExportHelpers.LoadArray<float>(filePath);
            return asColor
                ? Map.FromInterleavedArray(numFloat,
                    new Resolution((int)Math.Sqrt(d: numFloat.Length / 12.0)), 3)
                : MapExtensions.ToMap(numFloat);
        }

        if (extension == FileUtils.FileExtensionsByFormat[FileFormats.RAW])
        {
            var f = ExportHelpers.LoadArray<ushort>(filePath);
            var numFloat = new float[f.Length];
            // 16-bit samples are scaled to 0..1 by dividing by 65535: 65535 gives 1.0 and 32768
            // about 0.50001. The loop runs in parallel because each index writes only its own
            // slot.
            Parallel.For(0, f.Length, i => numFloat[i] = f[i] / 65535f);
            return asColor
                ? Map.FromInterleavedArray(numFloat,
                    new Resolution((int)Math.Sqrt(d: f.Length / 12.0)), 3)
                : MapExtensions.ToMap(numFloat);
        }

        // EXR files go straight to the EXR reader; asColor and linearize are not applied.
        if (extension == FileUtils.FileExtensionsByFormat[FileFormats.Exr])
            return new EXR().Read(filePath);

        if (extension == FileUtils.FileExtensionsByFormat[FileFormats.R32])
        {
            var raw = ExportHelpers.LoadArray<System.Half>(filePath);
            var numFloat = new float[raw.Length];
            Parallel.For(0, raw.Length, i => numFloat[i] = (float)raw[i]);
            return asColor
                ? Map.FromInterleavedArray(numFloat,
                    new Resolution((int)Math.Sqrt(d: raw.Length / 12.0)), 3)
                : MapExtensions.ToMap(numFloat);
        }

        if (extension == FileUtils.FileExtensionsByFormat[FileFormats.R16])
            return MapFileIo.LoadMap(filePath).Item1;

        // The image is disposed in the finally block whether conversion succeeds or throws, after
        // FromMagickImage has produced the Map.
        MagickImage magickImage = new MagickImage(fileName: filePath);

        try
        {
            if (extension == "tif")
            {
                magickImage.Settings.SetDefine(format: MagickFormat.Tiff, name: "exr:color-type", value: "color");
                magickImage.Settings.Density = new Density(72.0, 72.0);
            }

            if (linearize)
            {
                // A reported gamma within 0.95..1.05 is left alone. Below that range
                // GammaCorrect(0.4545) is applied, and above it GammaCorrect(2.2); a reported
                // 0.4545, for example, takes the first branch. The color space is then set to RGB
                // in every linearize case.
                double gamma = magickImage.Gamma;
                if (gamma < 0.95)
                    magickImage.GammaCorrect(0.4545);
                else if (gamma > 1.05)
                    magickImage.GammaCorrect(2.2);
                magickImage.ColorSpace = ColorSpace.RGB;
            }

            Map map = MapExtensions.FromMagickImage(magickImage, true);

            // A grayscale request with several channels keeps only channel 0. A color request with
            // one channel replicates red into the other channels. Any other combination is
            // returned as loaded.
            if (!asColor && map.NumberOfChannels > 1)
                map = new Map(map.Resolution, new[] { map[0].Data });
            else if (asColor && map.NumberOfChannels == 1)
                map = MapExtensions.ReplicateRedChannel(map);

            return map;
        }
        finally
        {
            magickImage?.Dispose();
        }
    }

    internal static MagickImage LoadMagickImage(string filePath)
    {
        // The caller owns the returned image and must dispose it.
        MagickImage magickImage = new MagickImage(fileName: filePath);
        if (Path.GetExtension(path: filePath).ToLower() == "tif")
        {
            magickImage.Settings.SetDefine(format: MagickFormat.Tiff, name: "exr:color-type", value: "color");
            magickImage.Settings.Density = new Density(72.0, 72.0);
        }
        return magickImage;
    }

    /// <summary>
    ///     Specifies whether a string is empty or contains a character that is not allowed in a file name.
    /// </summary>
    /// <param name="source"> The string to test. </param>
    /// <returns> The string is empty or contains a character that is not allowed. </returns>
    public static bool IsSafeFileName(string source)
    {
        // Returns true for null, empty or whitespace input and for any character outside ASCII
        // letters, digits, space, '-', '_' and '.'. It returns false only when every character is
        // in that set: "map 01.png" gives false, "map#1" gives true. ContainsSpecialCharacters
        // relies on this reading, after splitting a path on '\', '/' and ':' so drive colons and
        // separators are not flagged.
        if (string.IsNullOrWhiteSpace(value: source))
            return true;

        foreach (char character in source)
        {
            bool isAllowed = (character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z') ||
                             (character >= '0' && character <= '9') ||
                             character == ' ' || character == '-' || character == '_' || character == '.';
            if (!isAllowed)
                return true;
        }
        return false;
    }

    /// <summary>
    ///     Specifies whether a path has a character beyond basic Latin letters, digits, space, '-', '_' and '.' in any of its parts.
    /// </summary>
    public static bool ContainsSpecialCharacters(string path) => path.Split('\\', '/', ':').Where(s => s.Length > 0).Any(IsSafeFileName);

    /// <summary>
    ///     Returns the absolute path from a path relative to the project directory.
    /// </summary>
    /// <param name="source"> The source relative path. </param>
    /// <returns> The absolute path. </returns>
    internal static string ResolveFullPath(string source, bool resolve = true)
    {
        // Resolves only when the project file exists on disk and resolve is true; an unsaved
        // project returns source unchanged. With ProjectDirectory "C:\proj", "maps\h.png" becomes
        // "C:\proj\maps\h.png". An already absolute source stays absolute because GetFullPath
        // ignores basePath for fully qualified paths.
        if (File.Exists(path: EngineSession.ProjectPath) && resolve)
            return Path.GetFullPath(path: source, basePath: EngineSession.ProjectDirectory);
        else
            return source;
    }

    /// <summary>
    ///     Returns the path relative to the project directory.
    /// </summary>
    /// <param name="source"> The source path. </param>
    /// <returns> The relative path. </returns>
    internal static string MakeRelativePath(string source)
    {
        // Inverse of ResolveFullPath, and also applied only when the project file exists:
        // "C:\proj\maps\h.png" against "C:\proj" gives "maps\h.png".
        if (File.Exists(path: EngineSession.ProjectPath))
            return Path.GetRelativePath(relativeTo: EngineSession.ProjectDirectory, path: source);
        else
            return source;
    }

    /// <summary>
    ///     Copies one directory tree to another, overwriting the destination.
    /// </summary>
    /// <param name="sourcePath"> The source folder path. </param>
    /// <param name="destPath">   The destination path. </param>
    internal static void MirrorDirectoryFiles(string sourcePath, string destPath)
    {
        // Same Replace-based mapping as CopyDirectoryTree, but destPath itself is not created
        // first. When sourcePath has no subdirectories, destPath must already exist or File.Copy
        // throws DirectoryNotFoundException.
        string[] directories = Directory.GetDirectories(path: sourcePath, searchPattern: "*",
            searchOption: SearchOption.AllDirectories);
        for (int index = 0; index < directories.Length; ++index)
            Directory.CreateDirectory(path: directories[index].Replace(oldValue: sourcePath, newValue: destPath));
        string[] strArray = Directory.GetFiles(path: sourcePath, searchPattern: "*.*",
            searchOption: SearchOption.AllDirectories);
        for (int index = 0; index < strArray.Length; ++index)
        {
            string path = strArray[index];
            File.Copy(sourceFileName: path, destFileName: path.Replace(oldValue: sourcePath, newValue: destPath), overwrite: true);
        }
    }

    /// <summary>
    ///     Checks if at least one file path of the specified list of file paths actually exists.
    /// </summary>
    /// <param name="filesPath"> The selected file paths. </param>
    public static bool AnyFileExists(string[] filesPath) => filesPath.Any<string>(predicate: File.Exists);

    /// <summary>
    ///     Deletes a file.
    /// </summary>
    /// <param name="filePath"> The path of the file to delete. </param>
    public static bool DeleteFileIfExists(string filePath)
    {
        // A missing file returns false without throwing. A file that exists but cannot be deleted,
        // e.g. because it is locked, still throws.
        if (File.Exists(path: filePath))
        {
            File.Delete(path: filePath);
            return true;
        }
        else
            return false;
    }

    /// <summary>
    ///     Retrieves the total file-size of a directory.
    /// </summary>
    /// <param name="path"> The path of the target directory. </param>
    /// <returns> The total file-size of the targeted directory in bytes. </returns>
    /// <remarks>
    ///     <para>Performs a recursive lookup in each directory and its subdirectories.</para>
    /// </remarks>
    public static long GetDirectorySize(string path)
    {
        long totalSize = 0;
        // A missing directory gives 0.
        if (!Directory.Exists(path: path))
            return 0L;
        try
        {
            // Any exception while listing or measuring files is swallowed, and the sum accumulated
            // so far is returned, possibly 0.
            string[] files = Directory.GetFiles(path: path, searchPattern: "*.*",
                searchOption: SearchOption.AllDirectories);
            for (int index = 0; index < files.Length; ++index)
                totalSize += new FileInfo(fileName: files[index]).Length;
        }
        catch (Exception)
        {
        }

        return totalSize;
    }

    /// <summary>
    ///     Deletes files of a directory and its subdirectories, based on last write date of each file.
    /// </summary>
    /// <param name="path"> The path of the targeted directory. </param>
    /// <param name="daysOld"> The minimum number of days. </param>
    /// <param name="moveToRecycleBin"> Whether or not, instead of deleting files, to move files to the recycle bin. </param>
    public static void PurgeOldFiles(string path, int daysOld = 45, bool moveToRecycleBin = false)
    {
        if (!Directory.Exists(path: path))
            return;
        try
        {
            string[] files = Directory.GetFiles(path: path, searchPattern: "*.*",
                searchOption: SearchOption.AllDirectories);
            for (int index = 0; index < files.Length; ++index)
            {
                string file = files[index];
                try
                {
                    // The cutoff is local now minus daysOld days, and files last written strictly
                    // before it go. With 45, a file written 46 days ago is removed and one written
                    // 44 days ago is kept; with 0, everything written before now qualifies.
                    if (File.GetLastWriteTime(path: file) < DateTime.Now.AddDays(value: (double)-daysOld))
                    {
                        if (moveToRecycleBin)
                            RecycleBin.SendFile(file);
                        else
                            File.Delete(path: file);
                    }
                }
                catch (IOException)
                {
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(messageTemplate: "Error while attempting to clear cache.");
            Log.Error(messageTemplate: TextNormalizer.Normalize(ex.ToString()));
        }
    }

    /// <summary>
    ///     Deletes empty subfolders of a given path.
    /// </summary>
    /// <param name="path"> The path of the targeted directory. </param>
    public static void DeleteEmptySubdirectories(string path)
    {
        if (!Directory.Exists(path: path))
            return;
        // Sorted by path length, longest first. A subdirectory's path is always longer than its
        // parent's, so children are checked and deleted first. An empty chain a\b\c therefore
        // collapses in one pass: c, then b, then a. The root path itself is never deleted, and
        // Directory.Delete here is non-recursive.
        string[] directories = Directory.GetDirectories(path: path, searchPattern: "*", searchOption: SearchOption.AllDirectories).OrderByDescending(d => d.Length).ToArray();
        for (int index = 0; index < directories.Length; ++index)
        {
            string directory = directories[index];
            if (Directory.GetFileSystemEntries(path: directory).Length == 0)
                Directory.Delete(path: directory);
        }
    }

    /// <summary>
    ///     Hash a string.
    /// </summary>
    /// <param name="source"> The string to hash. </param>
    /// <returns> The hashed string. </returns>
    public static string ComputeMd5Hash(string source)
    {
        using (MD5 md5 = MD5.Create())
        {
            // BitConverter.ToString yields "AB-CD-…", so dashes are removed and the case is
            // lowered. The result is the 16-byte MD5 digest of the Encoding.Default bytes as 32
            // lowercase hex characters.
            return BitConverter.ToString(value: md5.ComputeHash(buffer: Encoding.Default.GetBytes(s: source))).Replace(oldValue: "-", newValue: "").ToLowerInvariant();
        }
    }

    /// <summary>
    ///     Tests whether a path is empty or not an existing directory.
    /// </summary>
    /// <param name="pathToTest"> The path to test. </param>
    /// <returns> The path is empty or not an existing directory. </returns>
    public static bool DirectoryExistsSafe(string pathToTest)
    {
        // True for null, empty, or any path that is not an existing directory; false only for an
        // existing directory.
        if (!string.IsNullOrEmpty(value: pathToTest))
            return !Directory.Exists(path: pathToTest);
        else
            return true;
    }

    /// <summary>
    ///     Returns substituteValue if the path is not an existing directory.
    /// </summary>
    /// <param name="path"> The path to test. </param>
    /// <param name="substituteValue"> The substitution value. </param>
    /// <returns> Returns substituteValue if the path is not an existing directory. </returns>
    public static string ReplaceIfDirectoryMissing(this string path, string substituteValue)
    {
        // "C:\missing".ReplaceIfDirectoryMissing("C:\fallback") returns "C:\fallback", while an
        // existing directory path comes back unchanged.
        if (DirectoryExistsSafe(path))
            return substituteValue;
        return path;
    }

    public static string GetNameWithoutExtension(this string path) => Path.GetFileNameWithoutExtension(path: path);

    /// <summary>
    /// "hh" is the 12-hour clock without an AM/PM designator, so 01:05:00 and 13:05:00 both give
    /// "01.05.00" in the time part. Local time is used.
    /// </summary>
    public static string GetTimestampString() => DateTime.Now.ToString(format: "yyyy-MM-dd_hh.mm.ss");

    public static byte[] EncryptAes(byte[] data, string password)
    {
        // A null or empty password returns the same input array unencrypted. DecryptAes mirrors
        // this, so both sides must agree on whether a password is used.
        if (string.IsNullOrEmpty(value: password))
            return data;
        using (Aes instance = Aes.Create())
        {
            // The key is derived from the password with a random salt; salt and IV lead the output.
            byte[] salt = RandomNumberGenerator.GetBytes(count: 16);
            // PBKDF2 with SHA-256 and 100,000 iterations yields a 32-byte key, i.e. AES-256.
            // Aes.Create defaults to CBC with PKCS7 padding, so the ciphertext rounds up to a
            // 16-byte multiple: 20 data bytes give 16 salt + 16 IV + 32 ciphertext = 64 bytes.
            instance.Key = Rfc2898DeriveBytes.Pbkdf2(password: password, salt: salt, iterations: 100_000, hashAlgorithm: HashAlgorithmName.SHA256, outputLength: 32);
            instance.GenerateIV();
            using (ICryptoTransform encryptor = instance.CreateEncryptor())
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    memoryStream.Write(buffer: salt);
                    memoryStream.Write(buffer: instance.IV);
                    using (var cryptoStream = new CryptoStream(stream: memoryStream, transform: encryptor, mode: CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(buffer: data, offset: 0, count: data.Length);
                        // FlushFinalBlock writes the padded last block before the stream is read.
                        cryptoStream.FlushFinalBlock();
                    }
                    // Disposing the CryptoStream also closes memoryStream, but ToArray still works
                    // on a closed MemoryStream.
                    return memoryStream.ToArray();
                }
            }
        }
    }

    public static byte[] DecryptAes(byte[] data, string password)
    {
        if (string.IsNullOrEmpty(value: password))
            return data;
        using (Aes instance = Aes.Create())
        {
            // Reads the EncryptAes layout: bytes 0–15 are the salt, 16–31 the IV, and the rest
            // ciphertext. The same password, salt and iteration count regenerate the key. Input
            // shorter than 32 bytes fails on the range slices.
            instance.Key = Rfc2898DeriveBytes.Pbkdf2(password: password, salt: data[..16], iterations: 100_000, hashAlgorithm: HashAlgorithmName.SHA256, outputLength: 32);
            instance.IV = data[16..32];
            using (ICryptoTransform decryptor = instance.CreateDecryptor())
            {
                using (MemoryStream destination = new MemoryStream(buffer: data, index: 32, count: data.Length - 32))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(stream: destination, transform: decryptor, mode: CryptoStreamMode.Read))
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            // Decryption happens while copying. A wrong password or corrupted data
                            // typically surfaces here as a CryptographicException from the padding
                            // check.
                            cryptoStream.CopyTo(destination: memoryStream);
                            return memoryStream.ToArray();
                        }
                    }
                }
            }
        }
    }

    public static void OpenInExplorer(string path)
    {
        var startInfo = new ProcessStartInfo(fileName: "explorer.exe");
        // ArgumentList passes the path as a single argument, so spaces need no manual quoting.
        // Launching explorer.exe ties this helper to Windows.
        startInfo.ArgumentList.Add(item: path);
        Process.Start(startInfo: startInfo);
    }

    /// <summary>
    /// Returns null, not an empty string, for a missing file.
    /// </summary>
    public static string ReadTextIfExists(string path) => !File.Exists(path: path) ? (string)null : File.ReadAllText(path: path);

    /// <summary>
    ///     Checks whether a path lies inside any of the given root directories.
    /// </summary>
    internal static bool IsPathInAnyRoot(string path, IEnumerable<string> roots)
    {
        string str;
        try
        {
            // A path that GetFullPath cannot normalize returns false. Blank roots, and roots that
            // fail to normalize, are skipped.
            str = Path.GetFullPath(path: path);
        }
        catch
        {
            return false;
        }
        foreach (string basePath in roots)
        {
            if (!string.IsNullOrWhiteSpace(value: basePath))
            {
                string fullPath;
                try
                {
                    fullPath = Path.GetFullPath(path: basePath);
                    // Appending a separator to each root makes "C:\data" match "C:\data\x" but not
                    // "C:\database\x". A path equal to the root itself, e.g. "C:\data", does not
                    // match.
                    if (!Path.EndsInDirectorySeparator(path: fullPath))
                    {
                        char separator = Path.DirectorySeparatorChar;
                        fullPath = string.Concat(str0: fullPath.AsSpan(), str1: new ReadOnlySpan<char>(in separator));
                    }
                }
                catch
                {
                    continue;
                }
                // The prefix comparison is ordinal and ignores case.
                if (str.StartsWith(value: fullPath, comparisonType: StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    ///     Writes an object as json through a temporary file, then replaces the target file.
    /// </summary>
    internal static void SaveJsonAtomic(string filePath, object jsonObject)
    {
        string tempFilePath = null;
        try
        {
            // The object is serialized with DefaultJsonSettings before any file is touched.
            var json = SerializeJson(jsonObject);

            var path = Path.GetFullPath(path: filePath);
            var str = Path.GetDirectoryName(path: path);
            Directory.CreateDirectory(path: str);
            // The temp file sits in the target directory under a dot-prefixed name with a GUID, so
            // File.Replace or File.Move stays on one volume. FileMode.CreateNew fails rather than
            // overwrite an existing file of that name.
            tempFilePath = Path.Combine(path1: str,
                path2: $".{Path.GetFileName(path: path)}.{Guid.NewGuid():N}.erod.tmp");

            using (var fileStream = new FileStream(path: tempFilePath, mode: FileMode.CreateNew,
                       access: FileAccess.Write, share: FileShare.None, bufferSize: 4096, options: FileOptions.SequentialScan | FileOptions.WriteThrough))
            {
                using (var streamWriter = new StreamWriter(stream: fileStream,
                           encoding: new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
                {
                    streamWriter.Write(value: json);
                    streamWriter.Flush();
                    // WriteThrough plus Flush(flushToDisk: true) push the bytes to disk before the
                    // swap, so the target is only replaced by a fully written file. The text is
                    // UTF-8 without a byte-order mark.
                    fileStream.Flush(flushToDisk: true);
                }
            }

            // When SaveJSONBackup is set, File.Replace keeps the previous content as "<path>.old".
            // File.Move is used when no target exists yet, because File.Replace needs an existing
            // destination.
            var destinationBackupFileName = PluginRegistry.Preferences.SaveJSONBackup ? $"{path}.old" : null;

            if (File.Exists(path: path))
                File.Replace(sourceFileName: tempFilePath, destinationFileName: path,
                    destinationBackupFileName: destinationBackupFileName, ignoreMetadataErrors: false);
            else
                File.Move(sourceFileName: tempFilePath, destFileName: path);
            // Clearing tempFilePath marks success, so the finally block skips cleanup.
            tempFilePath = null;
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so the caller cannot tell whether the save
            // happened; any leftover temp file is removed in finally.
            Log.Error(exception: ex, messageTemplate: "Error writing json {path}: {error}", propertyValue: filePath);
        }
        finally
        {
            if (tempFilePath != null)
            {
                try
                {
                    if (File.Exists(path: tempFilePath))
                        File.Delete(path: tempFilePath);
                }
                catch (Exception ex)
                {
                    Log.Warning(exception: ex, messageTemplate: "Could not delete temporary export file {path}",
                        propertyValue: tempFilePath);
                }
            }
        }
    }

    internal static string SerializeJson(object jsonObject)
    {
        try
        {
            // Returns null after logging the message when serialization throws.
            return JsonConvert.SerializeObject(value: jsonObject, settings: FileUtils.DefaultJsonSettings);
        }
        catch (Exception ex)
        {
            Log.Error(messageTemplate: ex.Message);
        }
        return null;
    }

    internal static void WriteJsonFile(string filePath, object jsonObject)
    {
        // Uses CompactJsonSettings and writes in place, without a temp file or backup, and
        // exceptions reach the caller.
        File.WriteAllText(path: filePath, contents: SerializeJsonCompact(jsonObject));
    }

    internal static string SerializeJsonCompact(object jsonObject) => JsonConvert.SerializeObject(value: jsonObject, settings: FileUtils.CompactJsonSettings);

    /// <summary>
    /// IndentedJsonSettings has Formatting.None, so this returns single-line JSON.
    /// </summary>
    internal static string SerializeJsonIndented(object jsonObject) => JsonConvert.SerializeObject(value: jsonObject, settings: FileUtils.IndentedJsonSettings);

    /// <summary>
    /// Reads with IndentedJsonSettings: no migration step and no $id/$ref handling.
    /// </summary>
    internal static object DeserializeJson(string json, Type type) => JsonConvert.DeserializeObject(value: json, type: type, settings: FileUtils.IndentedJsonSettings);

    /// <summary>
    /// Same settings as DeserializeJson; exceptions reach the caller.
    /// </summary>
    internal static T DeserializeJsonAs<T>(string json) => JsonConvert.DeserializeObject<T>(value: json, settings: FileUtils.IndentedJsonSettings);

    internal static T DeserializeJsonOrDefault<T>(string source, T defaultValue)
    {
        try
        {
            string json = source;
            // source may be JSON text or a file path. Only text under 512 characters that does not
            // look like JSON is tried as a path. If no such file exists, or the path is too long,
            // source is parsed as given.
            if (!LooksLikeJson(source) && source.Length < 512)
            {
                try
                {
                    if (File.Exists(path: source))
                        json = File.ReadAllText(path: source);
                }
                catch (PathTooLongException)
                {
                }
            }

            // Removing before adding keeps exactly one OnJsonError subscription on the shared
            // settings across repeated calls; it stays attached for every later use of
            // DefaultJsonSettings.
            FileUtils.DefaultJsonSettings.Error -= OnJsonError;
            FileUtils.DefaultJsonSettings.Error += OnJsonError;

            // The text is migrated first, and the report replaces EngineSession.LastMigration even
            // if deserialization then fails.
            json = NodeMigrationHelpers.MigrateTextWithReport(json, out MigrationReport migrationReport);

            EngineSession.LastMigration = migrationReport;

            T deserializedObject = JsonConvert.DeserializeObject<T>(value: json, settings: FileUtils.DefaultJsonSettings);

            // A null result, e.g. from the JSON literal null, becomes an exception, so the catch
            // returns defaultValue. Every failure yields defaultValue, with source logged through
            // MathHelpers.Truncate at 66.
            if (deserializedObject == null)
                throw new JsonSerializationException($"Error while trying to DES type {typeof(T).Name}");
            return deserializedObject;
        }
        catch (Exception ex)
        {
            Log.Debug(messageTemplate: "DES " + MathHelpers.Truncate(source, 66));
            Log.Error(messageTemplate: TextNormalizer.Normalize(ex.ToString()));
            Log.Debug(messageTemplate: "DES " + " Read Fail.");
            return defaultValue;
        }
    }

    private static void OnJsonError(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
    {
        ErrorContext errorContext = args.ErrorContext;
        // Json.NET raises Error again for each enclosing object as an exception unwinds. Comparing
        // CurrentObject with OriginalObject logs each error once, at the object where it arose.
        // Handled is never set, so the exception still propagates to the caller's catch.
        if (args.CurrentObject != errorContext.OriginalObject)
            return;
        Log.Debug(messageTemplate: $"JSON error at path {errorContext.Path}: {errorContext.Error.Message}");
    }

    internal static object LoadJsonFromFileOrText<T>(string source, T defaultValue)
    {
        try
        {
            // Uses the same text-or-path rule as DeserializeJsonOrDefault, with Path.Exists as the
            // file test. MigrateText produces no report, so LastMigration is left untouched. The
            // result is boxed as object.
            string json = NodeMigrationHelpers.MigrateText(LooksLikeJson(source) || source.Length >= 512 || !System.IO.Path.Exists(source) ? source : File.ReadAllText(source));

            T obj = JsonConvert.DeserializeObject<T>(value: json, settings: FileUtils.DefaultJsonSettings);
            if ((object)obj == null)
                throw new NullReferenceException();
            return (object)obj;
        }
        catch (PathTooLongException)
        {
            // A PathTooLongException from the path check or file read means source is treated as
            // JSON text. An exception thrown inside this catch is not handled by the following
            // catch and reaches the caller.
            T obj = JsonConvert.DeserializeObject<T>(value: NodeMigrationHelpers.MigrateText(source), settings: FileUtils.DefaultJsonSettings);
            if ((object)obj == null)
                throw new NullReferenceException();
            return (object)obj;
        }
        catch (Exception ex)
        {
            Log.Debug(messageTemplate: "DES " + MathHelpers.Truncate(source, 66));
            Log.Error(messageTemplate: TextNormalizer.Normalize(ex.ToString()));
            Log.Debug(messageTemplate: "DES " + " Read Fail.");
            return (object)defaultValue;
        }
    }

    private static bool LooksLikeJson(string text)
    {
        // Null or whitespace is not treated as JSON.
        if (string.IsNullOrWhiteSpace(value: text))
            return false;

        var trimmed = text.TrimStart();
        // Leading whitespace is ignored. Text counts as JSON when it starts with '{', '[', any
        // digit, or one of the three listed two-character prefixes before '{' or '['. A relative
        // path starting with a digit, such as "3d\terrain.json", is therefore parsed as JSON text
        // instead of being read from disk.
        return trimmed.StartsWith(value: "{") ||
               trimmed.StartsWith(value: "[") ||
               char.IsDigit(c: trimmed[index: 0]) ||
               trimmed.StartsWith(value: "ÿþ{") ||
               trimmed.StartsWith(value: "ÿþ[") ||
               trimmed.StartsWith(value: "þÿ{");
    }
}
