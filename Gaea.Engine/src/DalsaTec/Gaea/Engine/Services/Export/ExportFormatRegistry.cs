/*
 * Keeps one shared list of writers for raster, mesh and point-cloud formats, and resolves a writer
 * by file extension or by writer type. Lookups return the first match in list order. Register
 * replaces any instance of the same concrete type and appends the new one, so it changes what
 * later lookups return.
 */
using DalsaTec.Gaea.Engine.Services.Export.Formats;

namespace DalsaTec.Gaea.Engine.Services.Export;

public static class ExportFormatRegistry
{
    /// <summary>
    /// List order decides ties: if two formats share an extension, Get(string) returns the earlier
    /// one.
    /// </summary>
    private static readonly List<FileFormat> sFormats =
    [
        new PNG(),
        new JPG(),
        new TIF(),
        new EXR(),
        new RAW(),
        new GRAW(),

        new OBJ(),
        new FBX(),
        new DAE(),
        new GLTF(),
        new GLB(),
        
        new XYZ(),
        new CSV(),
        new PLY(),
    ];


    public static IReadOnlyList<FileFormat> All => sFormats;

    /// <summary>
    /// Each access builds a new filtered array, so an array fetched before a Register call does not
    /// show the change.
    /// </summary>
    public static IReadOnlyList<FileFormat> RasterFormats => sFormats.Where(a => a.CanWriteMap).ToArray();

    public static IReadOnlyList<FileFormat> MeshFormats => sFormats.Where(a => a.CanWriteMesh).ToArray();

    public static IReadOnlyList<FileFormat> PointCloudFormats => sFormats.Where(a => a.CanWritePointCloud).ToArray();

    public static FileFormat Get(string filenameOrExtension)
    {
        var extension = NormalizeExtension(filenameOrExtension);
        // The comparison keeps the leading dot from NormalizeExtension, and ignores case. For
        // example, "out/Height.PNG" gives ".PNG", which matches only if the format's Extension is
        // stored in the same dotted form.
        var format = sFormats.FirstOrDefault(a => a.Extension.Equals(extension, StringComparison.OrdinalIgnoreCase));
        if (format == null)
            throw new NotSupportedException(Localization.Unsupported_FileFormat_Named + extension);
        return format;
    }

    public static S Get<S>() where S : FileFormat
    {
        // OfType also matches subclasses of S, so the first instance in list order that is S or
        // derives from it is returned.
        var format = sFormats.OfType<S>().FirstOrDefault();
        if (format == null)
            throw new NotSupportedException(Localization.Unsupported_FileFormat_Named + typeof(S).Name);
        return format;
    }

    public static void Register(FileFormat format)
    {
        ArgumentNullException.ThrowIfNull(format, Localization.Format);
        // Removal matches the exact runtime type only. The new format goes last, so an older
        // format of a different type with the same extension still wins Get(string).
        sFormats.RemoveAll(a => a.GetType() == format.GetType());
        sFormats.Add(format);
    }

    private static string NormalizeExtension(string filenameOrExtension)
    {
        if (string.IsNullOrWhiteSpace(filenameOrExtension))
            throw new ArgumentException(Localization.Filename_Or_Extension_Is_Required, nameof(filenameOrExtension));

        // ".exr" passes through unchanged, while "maps/height.exr" yields ".exr". A name with no
        // extension yields an empty extension, which then fails the lookup.
        if (filenameOrExtension.StartsWith('.'))
            return filenameOrExtension;

        return Path.GetExtension(filenameOrExtension);
    }
}
