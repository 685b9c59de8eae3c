/*
 * Holds shared fixed values for the application: naming and file extensions, node port names,
 * identifier limits, and date and time formats. It also has a few static properties with public
 * setters that hold process-wide state for other code to read and write at run time.
 */
namespace DalsaTec.Gaea;

public static class Constants
{
	public const string Company = "DalsaTec";

	public const string Application = "Gaea";

	public const string VersionFolder = "3.0";

	public const string FullAppName = "DalsaTec Gaea 3.0";

	/// <summary>
	/// Unlike the neighbouring constants, this is a mutable static field filled from a resource
	/// lookup during type initialization. It cannot appear in constant expressions, and any code
	/// can reassign it.
	/// </summary>
	public static int MaxId = ResourceArrays.GetInt32(5);

	public const int InternalBuild = 3000;

	internal const double DefaultScale = 28.0;

	internal const float DefaultRatio = 0.8f;

	public const int MinId = 100;

	public const string MinNVidiaVersion = "551.61";

	public const string MinCudaVersion = "12.8";

	public const int NullMapSize = 8;

	/// <summary>
	/// Port names serve as string keys when looking up a node's cache; GodMode, for example, reads
	/// the "Height" and "In" ports by the same literals.
	/// </summary>
	public const string PortIn = "In";

	public const string PortOut = "Out";

	public const string PortMask = "Mask";

	public const string Unmodified = "Unmodified";

	public const string PortCollapsed = "CollapsedPort";

	public const string PORT_AreaMask = "AreaMask";

	public const string PORT_Deposits = "Deposits";

	public const string PORT_Depth = "Depth";

	public const string PORT_Edge = "Edge";

	public const string PORT_Flow = "Flow";

	public const string PORT_Hard = "Hard";

	public const string PORT_MeltMap = "MeltMap";

	public const string PORT_Precipitation = "Precipitation";

	public const string PORT_Sediments = "Sediments";

	public const string PORT_Shore = "Shore";

	public const string PORT_Snow = "Snow";

	public const string PORT_SnowMap = "SnowMap";

	public const string PORT_SRMask = "SedimentRemoval";

	public const string PORT_Surface = "Surface";

	public const string PORT_Water = "Water";

	public const string PORT_Wear = "Wear";

	public const string PORT_Rivers = "Rivers";

	public const string PORT_Direction = "Direction";

	public const string PORT_Headwaters = "Headwaters";

	public const string PORT_Height = "Height";

	public const string PORT_Texture = "Texture";

	public const string PORT_Diffuse = "Diffuse";

	public const string PORT_Shadow = "Shadow";

	public const string PORT_AO = "AO";

	internal const string DefaultSuffix = "_default";

	public const string MsgExpanderText = "See more";

	public const string Extension = ".terrain";

	public const string TorletExtension = ".tfrag";

	/// <summary>
	/// The mask label and the label prefix, each followed by "_NodeId", form the project metadata
	/// keys that GodMode uses to find node ids, so changing either string changes which keys are
	/// read.
	/// </summary>
	internal const string MaskLabel = "Mɑsk";

	internal const string LabelPrefix = "L:";

	/// <summary>
	/// Set by the examples window before it opens an example, with the mechanism to open it by.
	/// </summary>
	public static bool ForceExampleOpen { get; set; }

	/// <summary>
	/// Read together with ForceExampleOpen.
	/// </summary>
	public static global::DalsaTec.Gaea.Engine.LoadingMechanism ExampleOpenMethod { get; set; }

	/// <summary>
	/// Where the update check looks (a setting; no outside address by default).
	/// </summary>
	public static string UpdateManifestUrl { get; set; } = "http://127.0.0.1/gaea3/update.json";

	/// <summary>
	/// Names the expression evaluator defines itself, so a user variable may not take them.
	/// </summary>
	public static readonly string[] ReservedVariables = { global::DalsaTec.Gaea.Engine.Strings.TerrainResolution, global::DalsaTec.Gaea.Engine.Strings.PixelWidth };

	/// <summary>
	/// Appended to a recent file's path to name its thumbnail image.
	/// </summary>
	public const string RecentFileThumbSuffix = ".jpg";

	/// <summary>
	/// A process-wide flag held in static state, with a public setter.
	/// </summary>
	public static bool IsAppShuttingDown { get; set; }

	public static class Formats
	{
		/// <summary>
		/// These patterns use hyphens and underscores rather than colons or slashes, so the
		/// formatted text can be placed inside a file name.
		/// </summary>
		public const string FileTime = "yyyy-MM-dd_HH-mm-ss";

		public const string Date = "yyyy-MM-dd";

		public const string Time = "HH-mm-ss";
	}

	public static class Locations
	{
		public const string OpenFile = "open";

		public const string SaveFile = "save";
	}

	public static class URLS
	{
		public const string NodeHelpPrefix = "https://docs.terrainsuite.example/reference/nodes";
	}
}
