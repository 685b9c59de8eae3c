using DalsaTec.Gaea.Engine.Services.Export.Formats;

namespace DalsaTec.Gaea.Engine.Services.Export;

using System.Runtime.InteropServices;

/// <summary>
/// The export format registry.
/// </summary>
public static class ExportFormatRegistry
{
	private static readonly List<FileFormat> registeredFormats;

	/// <summary>
	/// The list is sized first and then filled by index, so each format lands in a fixed slot
	/// whatever the order of the statements below.
	/// </summary>
	static ExportFormatRegistry()
	{
		var formats = new List<FileFormat>(ResourceArrays.GetInt32(22));

		// SetCount exposes the capacity as default entries; every slot must be assigned below, or
		// a null is left that the lookups would dereference.
		CollectionsMarshal.SetCount(formats, formats.Capacity);

		var span = CollectionsMarshal.AsSpan(formats);

		span[ResourceArrays.GetInt32(1)] = new PNG();
		span[ResourceArrays.GetInt32(0)] = new JPG();
		span[ResourceArrays.GetInt32(3)] = new TIF();
		span[ResourceArrays.GetInt32(4)] = new EXR();
		span[ResourceArrays.GetInt32(2)] = new RAW();

		span[ResourceArrays.GetInt32(20)] = new GRAW();
		span[ResourceArrays.GetInt32(25)] = new OBJ();
		span[ResourceArrays.GetInt32(40)] = new FBX();
		span[ResourceArrays.GetInt32(30)] = new DAE();
		span[ResourceArrays.GetInt32(23)] = new GLTF();
		span[ResourceArrays.GetInt32(27)] = new GLB();
		span[ResourceArrays.GetInt32(49)] = new XYZ();
		span[ResourceArrays.GetInt32(48)] = new CSV();
		span[ResourceArrays.GetInt32(75)] = new PLY();

		// Assigned last so the field never holds a partly filled list.
		registeredFormats = formats;
	}

	/// <summary>
	/// Gets a read only enumerable of all registered file formats.
	/// </summary>
	public static IReadOnlyList<FileFormat> All => registeredFormats;

	/// <summary>
	/// Gets a read only enumerable of all registered formats where <see cref="FileFormat.CanWriteMap"/> is <see langword="true"/>.
	/// </summary>
	public static IReadOnlyList<FileFormat> RasterFormats => registeredFormats.Where(a => a.CanWriteMap).ToArray();

	/// <summary>
	/// Gets a read only enumerable of all registered formats where <see cref="FileFormat.CanWriteMesh"/> is <see langword="true"/>.
	/// </summary>
	public static IReadOnlyList<FileFormat> MeshFormats => registeredFormats.Where(a => a.CanWriteMesh).ToArray();

	/// <summary>
	/// Gets a read only enumerable of all registered formats where <see cref="FileFormat.CanWritePointCloud"/> is <see langword="true"/>.
	/// </summary>
	public static IReadOnlyList<FileFormat> PointCloudFormats => registeredFormats.Where(a => a.CanWritePointCloud).ToArray();

	/// <summary>
	/// Gets the format object registered to support the file type and extension specified by <paramref name="filenameOrExtension"/>.
	/// </summary>
	/// <param name="filenameOrExtension">The full filename with extension OR the extension itself.</param>
	public static FileFormat Get(string filenameOrExtension)
	{
		// A name such as "terrain.png" becomes ".png", while ".png" is used as given.
		var extension = NormalizeExtension(filenameOrExtension);

		// The first match wins, so if two formats share an extension the earlier registration is
		// returned.
		return registeredFormats.FirstOrDefault(a => a.Extension.Equals(extension, (StringComparison)ResourceArrays.GetInt32(20))) ??
			throw new NotSupportedException($"No export format found for {extension}");
	}

	/// <summary>
	/// Gets the registered format of the specified type.
	/// </summary>
	public static T Get<T>() where T : FileFormat
	{
		// Matches by assignability, so a derived format registered earlier is returned for its
		// base type.
		return registeredFormats.OfType<T>().FirstOrDefault() ??
			throw new NotSupportedException($"No registered FileFormat matched the specified type: {typeof(T).Name}");
	}

	/// <summary>
	/// Registers a new file format.
	/// </summary>
	/// <param name="format">The file format to register.</param>
	public static void Register(FileFormat format)
	{
		// Rejects null before the list is touched, so a failed call leaves the registry unchanged.
		ArgumentNullException.ThrowIfNull(format, nameof(format));

		// remove existing registration of this type if it exists.
		_ = registeredFormats.RemoveAll(a => a.GetType() == format.GetType());

		// add this format.
		registeredFormats.Add(format);
	}

	/// <summary>
	/// Throws for blank input; a name with no extension gives an empty string, which the lookup
	/// then reports as unsupported.
	/// </summary>
	private static string NormalizeExtension(string filenameOrExtension)
	{
		if (string.IsNullOrWhiteSpace(filenameOrExtension))
		{
			throw new ArgumentException("The specified filename or extension is null, empty, or only whitespace.", nameof(filenameOrExtension));
		}

		// Input beginning with a period is treated as a bare extension and passed through
		// unchanged.
		if (!filenameOrExtension.StartsWith("."))
		{
			return Path.GetExtension(filenameOrExtension);
		}

		return filenameOrExtension;
	}
}
