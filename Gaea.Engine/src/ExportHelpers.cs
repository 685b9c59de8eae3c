/*
 * Offers static shortcuts that build one specific format writer with fixed settings and hand it a
 * map, a mesh or a point set. Alongside these are pass-throughs for raw array I/O and output-path
 * building. Most shortcuts create a new writer each time, so their settings never touch the shared
 * instances in ExportFormatRegistry. SaveMesh is the exception: it goes through the registry and
 * picks the writer from the path's extension.
 */
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Services.Export.Formats;
using System.Numerics;

internal static class ExportHelpers
{
    internal static void SaveTiff(string pathname, DalsaTec.Gaea.Engine.Map sourceMap)
    {
        // Sets only the 8-bit depth, so the TIF's own default applies to color-space handling.
        new TIF { BitDepth = 8 }.WriteMap(pathname, sourceMap);
    }

    internal static void SaveTiffWithOptions(string pathname, DalsaTec.Gaea.Engine.Map sourceMap, bool ignoreColorSpace = true)
    {
        // Uses 16-bit samples. ignoreColorSpace defaults to true and is passed through.
        new TIF { BitDepth = 16, IgnoreColorSpace = ignoreColorSpace }.WriteMap(pathname, sourceMap);
    }

    internal static void SaveTiffWithOptionsAlt(string pathname, DalsaTec.Gaea.Engine.Map sourceMap, bool ignoreColorSpace = true)
    {
        // Uses 32-bit samples, and otherwise the same settings as SaveTiffWithOptions.
        new TIF { BitDepth = 32, IgnoreColorSpace = ignoreColorSpace }.WriteMap(pathname, sourceMap);
    }

    internal static void SaveRawAlt(string pathname, DalsaTec.Gaea.Engine.Map sourceMap)
    {
        // Uses the same sample type as SaveRawSampleOne, so both write identical output.
        new RAW { SampleType = RawSampleType.UInt16 }.WriteMap(pathname, sourceMap);
    }

    internal static void SaveArray<T>(string fileName, T[] values) where T : struct
    {
        RawFileIO.WriteArray<T>(fileName, values);
    }

    internal static T[] LoadArray<T>(string fileName) where T : struct
    {
        return RawFileIO.ReadArray<T>(fileName);
    }

    internal static void SaveRawDefault(string pathname, DalsaTec.Gaea.Engine.Map sourceMap)
    {
        // Writes 32-bit float samples.
        new RAW { SampleType = RawSampleType.Float32 }.WriteMap(pathname, sourceMap);
    }

    internal static void SaveRawSigned(string pathname, DalsaTec.Gaea.Engine.Map sourceMap)
    {
        // Writes unsigned 16-bit little-endian samples.
        new RAW { SampleType = RawSampleType.UInt16LittleEndian }.WriteMap(pathname, sourceMap);
    }

    internal static void SaveRawSampleOne(string pathname, DalsaTec.Gaea.Engine.Map sourceMap)
    {
        new RAW { SampleType = RawSampleType.UInt16 }.WriteMap(pathname, sourceMap);
    }

    internal static void SaveJpg(string pathname, DalsaTec.Gaea.Engine.Map sourceMap, bool ignoreColorSpace = true)
    {
        new JPG { IgnoreColorSpace = ignoreColorSpace }.WriteMap(pathname, sourceMap);
    }

    internal static void SavePng(string pathname, DalsaTec.Gaea.Engine.Map sourceMap, int bitDepth = 0, bool ignoreColorSpace = true)
    {
        // Any bitDepth of 1 or less becomes 16. For example, the default 0 gives 16, 8 stays 8,
        // and 32 is passed on as is.
        new PNG { BitDepth = bitDepth > 1 ? bitDepth : 16, IgnoreColorSpace = ignoreColorSpace }.WriteMap(pathname, sourceMap);
    }

    internal static void SaveExr(string pathname, DalsaTec.Gaea.Engine.Map sourceMap, int bitDepth = 1, TinyEXR.PixelType pixelType = TinyEXR.PixelType.Float, TinyEXR.CompressionType compressionType = TinyEXR.CompressionType.None)
    {
        new EXR { PixelType = pixelType, Compression = compressionType }.WriteMap(pathname, sourceMap);
    }

    internal static string CombinePaths(string folder, string filename, string extension)
    {
        // Path assembly is delegated entirely to OutputPathResolver.
        return OutputPathResolver.BuildOutputPath(folder, filename, extension);
    }

    public static void SaveGraw(string pathname, DalsaTec.Gaea.Engine.Map map)
    {
        var format = new GRAW();
        format.WriteMap(pathname, map);
    }

    /// <summary>
    /// A call with no type argument, such as LoadArray("a.graw"), resolves here because T cannot be
    /// inferred. LoadArray&lt;float&gt;(...) selects the raw-array overload.
    /// </summary>
    public static DalsaTec.Gaea.Engine.Map LoadArray(string pathname)
    {
        var format = new GRAW();
        return format.Read(pathname);
    }

    internal static void SaveMesh(string pathname, DalsaTec.Gaea.Engine.Map map, DalsaTec.Gaea.Engine.Topology topology, MeshExportOptions modelExportOptions)
    {
        // Throws NotSupportedException for an unknown extension. The shared registry instance is
        // used, so its current settings apply.
        var format = ExportFormatRegistry.Get(pathname);
        format.WriteMesh(pathname, map, topology, modelExportOptions);
    }

    internal static void SaveObjMesh(string pathname, DalsaTec.Gaea.Engine.Map map, MeshExportOptions modelExportOptions)
    {
        var format = new OBJ();
        // Always uses grid topology, whatever topology the caller's data came from.
        format.WriteMesh(pathname, map, DalsaTec.Gaea.Engine.Topology.Grid, modelExportOptions);
    }

    public static void SavePointsXyz(string pathname, Vector3[] vertices)
    {
        new XYZ().WritePointCloud(pathname, vertices);
    }

    public static void SavePointsCsv(string pathname, Vector3[] vertices)
    {
        new CSV().WritePointCloud(pathname, vertices);
    }

    internal static void SavePointsPly(string pathname, Vector3[] points, MeshExportOptions options, bool binaryFormat = false)
    {
        // binaryFormat defaults to false, which writes PLY as text unless the caller asks
        // otherwise.
        new PLY { BinaryFormat = binaryFormat }.WritePointCloud(pathname, points, options);
    }

    /// <summary>
    /// Holds the same array object as OutputPathResolver.ReservedNames, so changes to its elements
    /// through either name are seen by both.
    /// </summary>
    internal static string[] DefaultPaths = OutputPathResolver.ReservedNames;
}
