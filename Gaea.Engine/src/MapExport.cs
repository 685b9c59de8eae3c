/*
 * Each method builds a new format writer, sets its options from its arguments or from integer
 * slots read through ResourceArrays, and writes one map, mesh or point cloud in the same
 * expression. No writer outlives its call, so the only shared state is the ResourceArrays values
 * and the resolver's reserved-name array. Typed arrays go through RawFileIO, while whole maps are
 * read back through GRAW.
 */
using System.Numerics;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Services.Export.Formats;

/// <summary>
/// Thin wrappers that build a format with fixed settings and write one map, mesh or point cloud.
/// </summary>
internal static class MapExport
{
	/// <summary>
	/// The three TIF savers differ only in which ResourceArrays slot supplies BitDepth, and SaveTif
	/// leaves IgnoreColorSpace at the TIF default.
	/// </summary>
	internal static void SaveTif(string filename, Map map) => new TIF
	{
		BitDepth = ResourceArrays.GetInt32(29)
	}.WriteMap(filename, map);

	internal static void SaveTifWithColorSpace(string filename, Map map, bool ignoreColorSpace = true) => new TIF
	{
		BitDepth = ResourceArrays.GetInt32(18),
		IgnoreColorSpace = ignoreColorSpace
	}.WriteMap(filename, map);

	internal static void SaveTif16Bit(string filename, Map map, bool ignoreColorSpace = true) => new TIF
	{
		BitDepth = ResourceArrays.GetInt32(30),
		IgnoreColorSpace = ignoreColorSpace
	}.WriteMap(filename, map);

	/// <summary>
	/// This reads the same slot as SaveRawInt16, so both build a RAW writer with identical
	/// settings.
	/// </summary>
	internal static void SaveRaw16(string filename, Map map) => new RAW
	{
		SampleType = (RawSampleType)ResourceArrays.GetInt32(1)
	}.WriteMap(filename, map);

	/// <summary>
	/// Arrays pass through RawFileIO with no Map or format object involved, and LoadArray&lt;T&gt;
	/// reads them back with the same element type.
	/// </summary>
	internal static void SaveArray<T>(string filename, T[] array) where T : struct
	{
		RawFileIO.WriteArray(filename, array);
	}

	/// <summary>
	/// This overload is chosen only with an explicit type argument; a call such as LoadArray(path)
	/// binds to the GRAW overload and returns a Map instead.
	/// </summary>
	internal static T[] LoadArray<T>(string filename) where T : struct =>
		RawFileIO.ReadArray<T>(filename);

	internal static void SaveRaw8(string filename, Map map) => new RAW
	{
		SampleType = (RawSampleType)ResourceArrays.GetInt32(0)
	}.WriteMap(filename, map);

	internal static void SaveRawFloat(string filename, Map map) => new RAW
	{
		SampleType = (RawSampleType)ResourceArrays.GetInt32(3)
	}.WriteMap(filename, map);

	internal static void SaveRawInt16(string filename, Map map) => new RAW
	{
		SampleType = (RawSampleType)ResourceArrays.GetInt32(1)
	}.WriteMap(filename, map);

	internal static void SaveJpg(string filename, Map map, bool ignoreColorSpace = true) => new JPG
	{
		IgnoreColorSpace = ignoreColorSpace
	}.WriteMap(filename, map);

	/// <summary>
	/// The caller's bitDepth is kept only when it is greater than the value in slot 1; otherwise
	/// slot 18 is used, the same slot SaveTifWithColorSpace uses.
	/// </summary>
	internal static void SavePng(
		string filename,
		Map map,
		int bitDepth = 0,
		bool ignoreColorSpace = true) => new PNG
		{
			BitDepth = bitDepth > ResourceArrays.GetInt32(1) ? bitDepth : ResourceArrays.GetInt32(18),
			IgnoreColorSpace = ignoreColorSpace
		}.WriteMap(filename, map);

	/// <summary>
	/// The pixel type and compression arguments reach the writer; the channels written follow the
	/// map's own channel count.
	/// </summary>
	internal static void SaveExr(
		string filename,
		Map map,
		int channels = 1,
		TinyEXR.PixelType pixelType = TinyEXR.PixelType.Float,
		TinyEXR.CompressionType compressionType = TinyEXR.CompressionType.None) => new EXR { PixelType = pixelType, Compression = compressionType }.WriteMap(filename, map);

	/// <summary>
	/// The three parts are passed to OutputPathResolver.BuildOutputPath in the same order, so the
	/// joining rules are defined there.
	/// </summary>
	internal static string CombinePaths(
		string applicationPath,
		string mapBaseName,
		string mapPassID) => OutputPathResolver.BuildOutputPath(applicationPath, mapBaseName, mapPassID);

	/// <summary>
	/// SaveGraw and the non-generic LoadArray both use the GRAW format.
	/// </summary>
	public static void SaveGraw(string filename, Map map) => new GRAW().WriteMap(filename, map);

	public static Map LoadArray(string filename) => new GRAW().Read(filename);

	/// <summary>
	/// The format is chosen from the file name's extension, so an unknown extension throws
	/// NotSupportedException.
	/// </summary>
	internal static void SaveMeshWithRegistry(string filename, Map map, Topology topology, MeshExportOptions options) => ExportFormatRegistry.Get(filename).WriteMesh(filename, map, topology, options);

	/// <summary>
	/// Unlike SaveMeshWithRegistry, the format is always OBJ whatever the extension, and the
	/// topology comes from ResourceArrays slot 3 rather than from the caller.
	/// </summary>
	internal static void SaveObj(string filename, Map map, MeshExportOptions options) => new OBJ().WriteMesh(filename, map, (Topology)ResourceArrays.GetInt32(3), options);

	/// <summary>
	/// XYZ and CSV take only the points, while SavePointCloudPly also forwards MeshExportOptions.
	/// </summary>
	public static void SavePointCloudXyz(string filename, Vector3[] points) => new XYZ().WritePointCloud(filename, points);

	public static void SavePointCloudCsv(string filename, Vector3[] points) => new CSV().WritePointCloud(filename, points);

	/// <summary>
	/// BinaryFormat stays false unless the caller passes binary as true.
	/// </summary>
	internal static void SavePointCloudPly(
		string filename,
		Vector3[] points,
		MeshExportOptions options,
		bool binary = false) => new PLY
		{
			BinaryFormat = binary
		}.WritePointCloud(filename, points, options);

	/// <summary>
	/// Refers to the resolver's array itself, so a change through either name is seen by both.
	/// </summary>
	internal static string[] fallbackNames = OutputPathResolver.ReservedNames;
}
