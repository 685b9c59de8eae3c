/*
 * Base type for the import/export formats. Each subclass supplies Extension and Name, turns on the
 * Can* flags it supports and overrides the matching Read or Write method. Operations left
 * unimplemented throw NotSupportedException, so callers should check the flags first. FileFilter
 * and BuildFileFilter turn formats into a file-dialog filter string.
 */
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public abstract class FileFormat
{
    public abstract string Extension { get; }

    public abstract string Name { get; }

    public virtual bool CanRead => false;

    public virtual bool CanWriteMap => false;

    public virtual bool CanWriteMesh => false;

    public virtual bool CanWritePointCloud => false;

    public virtual Map Read(string filename) => throw new NotSupportedException(Name + " export not supported.");

    public virtual void WriteMap(string filename, Map map) => throw new NotSupportedException(Name + " export not supported.");

    public virtual void WriteMesh(string filename, Map map, Topology topology, MeshExportOptions options) => throw new NotSupportedException(Name + " export not supported.");

    public virtual void WritePointCloud(string filename, Vector3[] points, MeshExportOptions options) => throw new NotSupportedException(Name + " export not supported.");

    public virtual void WritePointCloud(string filename, Vector3[] points) => throw new NotSupportedException(Name + " export not supported.");

    public virtual string FileFilterName => Name;

    public string FileFilter
    {
        get
        {
            string file_extension = NormalizeExtension(Extension);
            // For example, Name "JPEG" with Extension ".jpg" gives "JPEG (*.jpg)|*.jpg".
            // Overriding FileFilterName changes only the display text.
            return $"{FileFilterName} ({file_extension})|{file_extension}";
        }
    }

    /// <summary>
    /// Null formats are skipped and the remaining filters are joined with "|". The all-files entry
    /// is appended last unless includeAllFiles is false.
    /// </summary>
    public static string BuildFileFilter(IEnumerable<FileFormat> formats, bool includeAllFiles = true)
    {
        var items = formats.Where(a => a != null).ToArray();
        var filterItems = new List<string>();
        filterItems.AddRange(items.Select(a => a.FileFilter));
        if (includeAllFiles)
            filterItems.Add("All files(*.*) | *.*");

        return string.Join("|", filterItems);
    }

    /// <summary>
    /// Surrounding whitespace is trimmed first. Then ".csv" and "csv" both become "*.csv", "*.csv"
    /// and "*.*" are kept as they are, and null or blank input throws.
    /// </summary>
    private static string NormalizeExtension(string ext)
    {
        if (string.IsNullOrWhiteSpace(ext))
            throw new ArgumentException("Extension cannot be null or whitespace.", nameof(ext));

        ext = ext.Trim();

        switch (ext)
        {
            // Already a wildcard pattern
            case "*.*":
            case var _ when ext.StartsWith("*."):
                return ext;
            default:
                return ext.StartsWith('.') ? "*" + ext : "*." + ext;
        }
    }
}
