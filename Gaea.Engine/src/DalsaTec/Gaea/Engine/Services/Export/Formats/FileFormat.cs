/*
 * Describes an export format by its extension, display name and which of reading, map writing,
 * mesh writing and point-cloud writing it supports. Each Can* flag is false and each operation
 * throws NotSupportedException until a subclass overrides both together, so callers check the
 * matching Can* property before calling Read, WriteMap, WriteMesh or WritePointCloud. The
 * file-dialog filter text is derived from Extension through CorrectExtension, and BuildFileFilter
 * joins the filters of many formats into one string. Subclasses keep their settings as instance
 * properties, so a configured format instance carries that state into each later write call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

/// <summary>
/// Abstract class describing a file format. This class also offers file I/O capabilities for maps, meshes, and
/// point clouds.
/// </summary>
public abstract class FileFormat
{
	/// <summary>
	/// Specifies if this file format supports the <see cref="Read"/> method.
	/// </summary>
	public virtual bool CanRead => false;
	
	/// <summary>
	/// Specifies if this file format supports the <see cref="WriteMap"/> method.
	/// </summary>
	public virtual bool CanWriteMap => false;
	
	/// <summary>
	/// Specifies if this file format supports the <see cref="WriteMesh"/> method.
	/// </summary>
	public virtual bool CanWriteMesh => false;
	
	/// <summary>
	/// Specifies if this file format supports the <see cref="WritePointCloud(string, System.Numerics.Vector3[])"/> method.
	/// </summary>
	public virtual bool CanWritePointCloud => false;
	
	/// <summary>
	/// Gets the common file extension associated with this format (for example, Graw's is .raw).
	/// </summary>
	public abstract string Extension { get; }
	
	/// <summary>
	/// Gets the name of this file format (for example, Graw's is RAW).
	/// </summary>
	public abstract string Name { get; }
	
	/// <summary>
	/// Gets the file filter of this format. This is characterized as a concatenation of the
	/// <see cref="FileFilterName"/>, the <see cref="Extension"/>, and a wildcard. For example,
	/// Graw's file filter is "RAW files (*.raw)|*.raw".
	/// </summary>
	public string FileFilter
	{
		get
		{
			// CorrectExtension turns Extension into a wildcard pattern, so an Extension of ".png"
			// with the default FileFilterName (just Name, "PNG") yields "PNG (*.png)|*.png". A
			// null or blank Extension makes this getter throw ArgumentException.
			var ext = CorrectExtension(Extension);
			return $"{FileFilterName} ({ext})|{ext}";
		}
	}
	
	/// <summary>
	/// Gets the file filter name for this format (for example, Graw's is RAW files).
	/// </summary>
	public virtual string FileFilterName => $"{Name}";

	/// <summary>
	/// Builds a combination of file filter for a set of supported formats. Each file format
	/// appears separately as a selectable set and is labeled with the name of the format.
	/// If no formats are included and all files are not requested, the resulting filter will be
	/// <see cref="string.Empty"/>.
	/// </summary>
	/// <param name="formats">
	/// This is the collection of file formats to create a filter for. 
	/// </param>
	/// <param name="includeAllFiles">
	/// Specifies if "All files (*.*)|*.*" should be appended at the end of the filter.
	/// </param>
	/// <returns>
	/// The filter as a string. In the case where no filters are specified, the return
	/// value is <see cref="string.Empty"/>.
	/// </returns>
	public static string BuildFileFilter(IEnumerable<FileFormat> formats, bool includeAllFiles = true)
	{
		// Null entries are dropped so they add no empty segments, while a null collection itself
		// throws from Where. Format order is kept, so the first format becomes the first dialog
		// entry.
		var usefulFormats = formats.Where(f => f != null).ToArray();
		var list = new List<string>();
		list.AddRange(usefulFormats.Select(f => f.FileFilter));
		if (includeAllFiles)
			list.Add("All files (*.*)|*.*");
		// Each filter is already a "label|pattern" pair, so joining with '|' keeps the pairs
		// aligned: PNG and TIF with includeAllFiles give "PNG (*.png)|*.png|TIF (*.tif)|*.tif|All
		// files (*.*)|*.*". With no formats and no all-files entry the list is empty and Join
		// returns string.Empty.
		return string.Join('|', list);
	}
	
	/// <summary>
	/// Reads a map file from the specified file name.
	/// </summary>
	/// <param name="filename">
	/// Specifies the name of the file to read.
	/// </param>
	/// <returns></returns>
	public virtual Map Read(string filename)
		=> throw new NotSupportedException($"{Name} files do not support reading.");

	/// <summary>
	/// Writes a map image file as <see cref="filename"/>.
	/// </summary>
	/// <param name="filename">
	/// The filename to write the file to.
	/// </param>
	/// <param name="map">
	/// The source map to write from.
	/// </param>
	public virtual void WriteMap(string filename, Map map)
		=> throw new NotSupportedException($"{Name} files do not support map writing.");
	
	/// <summary>
	/// Writes a mesh file as <see cref="filename"/>.
	/// </summary>
	/// <param name="filename">
	/// The filename to write the file to.
	/// </param>
	/// <param name="map">
	/// The source height map.
	/// </param>
	/// <param name="topology">
	/// The topology to use.
	/// </param>
	/// <param name="options">
	/// Any additional options to apply to the mesh export.
	/// </param>
	public virtual void WriteMesh(string filename, Map map, Topology topology, MeshExportOptions options)
		=> throw new NotSupportedException($"{Name} files do not support mesh writing.");
	
	/// <summary>
	/// Writes a point cloud file as <see cref="filename"/>.
	/// </summary>
	/// <param name="filename">
	/// The filename to write the file to.
	/// </param>
	/// <param name="points">
	/// The sparse point data.
	/// </param>
	/// <param name="options">
	/// The additional options to apply to the point export.
	/// </param>
	public virtual void WritePointCloud(string filename, Vector3[] points, MeshExportOptions options)
		=> throw new NotSupportedException($"{Name} files do not support point cloud writing.");


	/// <summary>
	/// Writes a point cloud file as <see cref="filename"/>.
	/// </summary>
	/// <param name="filename">
	/// The filename to write the file to.
	/// </param>
	/// <param name="points">
	/// The sparse point data.
	/// </param>
	public virtual void WritePointCloud(string filename, Vector3[] points)
		=> throw new NotSupportedException($"{Name} files do not support point cloud writing.");
	
	/// <summary>
	/// Corrects an extension value for use with file operations.
	/// </summary>
	private static string CorrectExtension(string ext)
	{
		// Null, empty or whitespace-only input throws rather than falling through to the last line
		// and producing "*.".
		if (string.IsNullOrWhiteSpace(ext))
			throw new ArgumentException("Cannot crop an empty string.", nameof(ext));
		
		ext = ext.Trim();
		// A bare "*" and patterns already starting with "*." come back unchanged, so running the
		// method again on its own output never doubles the prefix.
		if (ext is "*")
			return ext;
		if (ext.StartsWith("*."))
			return ext;
		// ".tif" becomes "*.tif" and "tif" also becomes "*.tif"; trimming first means " .tif "
		// ends the same way.
		if (ext.StartsWith('.'))
			return string.Concat("*", ext);
		return string.Concat("*.", ext);
	}
}
