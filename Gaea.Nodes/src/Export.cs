/*
 * Passes the connected map through as this node's output during a build, optionally converting it
 * to another color space with OpenColorIO, and supplies the path the export is written to. Build
 * copies the input, runs ApplyOcio only for EXR with color management enabled, records a
 * SaveDefinition and commits; StartExport then hands off to PerformExport. ApplyOcio round-trips
 * the map through two temporary EXR files, converting between them with the external ocioconvert
 * tool.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Processing.OCIO;
using DalsaTec.Gaea.Engine.Services;
using DalsaTec.Gaea.Engine.Services.Export;
using TinyEXR;

namespace DalsaTec.Gaea.Nodes;

[Name( "Export" )]
[Family( "Assets" )]
[Toolbox( NodeCategory.Exporters )]
[ShortCode( "ex" )]
[Classification( Classification.Output )]
public class Export
	:
	Node
{
	private const string DefaultOcioConfig = "ocio://cg-config-v4.0.0_aces-v2.0_ocio-v2.5";

	private FileFormats fileFormat = FileFormats.Exr;

	private SaveLocation location;

	private string outputPath;

	private OverwriteMode fileExistAction;

	private byte information;

	private bool prepBridge;

	private byte informationHoudini;

	private bool useOcio;

	private OcioConfigSource ocioConfigSource;

	private string customOcioConfig = "";

	private OcioColorSpace destinationSpace = OcioColorSpace.ACEScg;

	private string customDestinationSpace = "";

	private byte informationColorManagement;

	public Export()
	{
		Name = "Export";
		CanMask = false;
	}

	[Parameter( Parameters.FileFormat, FileFormats.Exr )]
	public FileFormats Format
	{
		get => fileFormat;
		set => fileFormat = value;
	}

	[Parameter( Parameters.Choice )]
	public SaveLocation Location
	{
		get => location;
		set => location = value;
	}

	[Parameter( Parameters.Folder )]
	public string OutputPath
	{
		get => outputPath;
		set => outputPath = value;
	}

	[Parameter( Parameters.Choice, OverwriteMode.Overwrite )]
	public OverwriteMode IfFileExists
	{
		get => fileExistAction;
		set => fileExistAction = value;
	}

	[Separator]
	[Parameter]
	[Description(
		"This node will export the data during a Build. The filename will be the same as name of this node. " +
		"Rename the node to change the filename.\n\n" +
		"To specify full explicit path including filename, use Explicit mode and set the path by assigning a variable to Output Path. " +
		"Set the variable to the full path without file extension."
	)]
	public byte Information
	{
		get => information;
		set => information = value;
	}

	[Parameter( Parameters.Button, "transfer-out" )]
	[Name( "Prepare for Bridge" )]
	[JsonIgnore]
	public bool PrepBridge
	{
		get => prepBridge;
		set => prepBridge = value;
	}

	[Parameter]
	[Description( "To use with a bridge like Gaea2Houdini, bind the explicit output path to a variable or click 'Prepare for Bridge' and Gaea will do it for you." )]
	[JsonIgnore]
	public byte InformationHoudini
	{
		get => informationHoudini;
		set => informationHoudini = value;
	}

	[Group( "Color Management" )]
	[Parameter( false )]
	public bool Enable
	{
		get => useOcio;
		set => useOcio = value;
	}

	[Parameter( Parameters.Choice, OcioConfigSource.GaeaDefault )]
	public OcioConfigSource ConfigSource
	{
		get => ocioConfigSource;
		set => ocioConfigSource = value;
	}

	[Parameter( "" )]
	public string CustomConfig
	{
		get => customOcioConfig;
		set => customOcioConfig = value;
	}

	[Parameter( Parameters.ComboBox, OcioColorSpace.ACEScg )]
	public OcioColorSpace DestinationSpace
	{
		get => destinationSpace;
		set => destinationSpace = value;
	}

	[Parameter( Parameters.Text )]
	public string CustomDestinationSpace
	{
		get => customDestinationSpace;
		set => customDestinationSpace = value;
	}

	[Parameter]
	[JsonIgnore]
	[Description( "Color Management is only availabe with EXR." )]
	public byte InformationColorManagement
	{
		get => informationColorManagement;
		set => informationColorManagement = value;
	}

	internal override void Build()
	{
		// This is a workaround to detect if node was exported.
		// If several 'Export' nodes were present in the tree,
		// this might be too wide spead by basing on a type only
		if ( PlatformIntegration.Context == PlatformIntegrationContext.WebService )
		{
			// Only in the web service context is the Out port flagged as exporting, and this
			// happens before the connection check, so it is flagged even with nothing connected.
			var b = Ports.FirstOrDefault( x => x.Name == "Out" );
			if ( b != null ) b.IsExporting = true;
		}

		if ( !In.IsConnected ) return;

		// For Gaea2Houdini
		if ( Location == SaveLocation.Explicit )
		{
			// Explicit mode needs a path with a file-name part: "C:/out/" yields an empty name and
			// the build stops without committing anything.
			if ( string.IsNullOrWhiteSpace( OutputPath ) )
				return;

			string fileName = OutputPath ?? "";

			if ( string.IsNullOrWhiteSpace( Path.GetFileNameWithoutExtension( fileName ) ) )
				return;
		}

		// Copied so the OCIO conversion never alters the upstream map.
		var m = In.AsHeightMap().Copy();
		if ( Format == FileFormats.Exr && Enable )
			m = ApplyOcio( m );

		// The SaveDefinition is created once with this node's Id and Name; later builds only
		// refresh its Format.
		if ( SaveDefinition == null )
			SaveDefinition = new SaveDefinition( Id, Name, Format, true, false );
		else
			SaveDefinition?.Format = Format;

		// The output port takes the committed map's render intent, which ApplyOcio carries over
		// onto its converted map.
		Out.RenderIntent = m.Info.RenderIntent;
		Commit( m );
	}

	internal override void StartExport()
	{
		PerformExport();
	}

	private Map ApplyOcio( Map input )
	{
		string cache = Path.Combine( Paths.Cache, "OCIO" );
		_ = Directory.CreateDirectory( cache );

		// A fresh GUID in "N" form gives each call its own pair of file names, so simultaneous
		// exports don't collide in the shared cache folder.
		string guid = Guid.NewGuid().ToString( "N" );
		string temp = Path.Combine( cache, guid + ".exr" );
		string ocioexr = Path.Combine( cache, guid + ".ocio.exr" );

		try
		{
			// create a temp file for OCIO, has to be in EXR format
			ResultCode e = TinyEXR.Exr.SaveEXR(
				input.AsSpan(),
				input.Width,
				input.Height,
				input.NumberOfChannels,
				false,
				temp
			);

			// Save and load failures throw InvalidOperationException, which the OcioException
			// handler doesn't catch, so they leave the method; the finally block still removes
			// both files.
			if ( e != ResultCode.Success )
				throw new InvalidOperationException( $"Couldn't save temporary EXR to cache for OCIO: {e}" );

			ConvertOcio( temp, ocioexr );

			e = TinyEXR.Exr.LoadEXR(
				ocioexr,
				out float[]? output,
				out int width,
				out int height
			);

			if ( e != ResultCode.Success )
				throw new InvalidOperationException( $"Couldn't load OCIO result: {e}" );

			// The converted data is read back as a 4-channel map of the loaded width.
			Map r = output.AsMap(
				width,
				4
			);
			r.Info.RenderIntent = input.Info.RenderIntent;
			return r;
		}
		catch ( OcioException e )
		{
			// A converter failure is reported through ExHelper.NodeFailed, and the unconverted
			// input is committed instead.
			ExHelper.NodeFailed( e.Message );
			return input;
		}
		finally
		{
			TryDelete( temp );
			TryDelete( ocioexr );
		}
	}

	private void ConvertOcio( string inputPath, string outputPath )
	{
		// Either settings lookup can throw: a missing ocioconvert.exe, or a Custom config source
		// with no path.
		var ocio = new OcioCli(
			new OcioSettings
			{
				ConverterPath = GetOcioConverterPath(),
				Config = GetOcioConfig(),
				Verbose = false
			}
		);

		string colorSpace = ResolveColorSpace( DestinationSpace, CustomDestinationSpace );

		// Source space is always scene_linear; blocking with GetAwaiter().GetResult() ensures the
		// output file exists before ApplyOcio loads it, and failures surface as the original
		// exception rather than an AggregateException.
		ocio.ConvertColorSpaceAsync(
			new OcioColorSpaceRequest(
				inputPath,
				"scene_linear",
				outputPath,
				colorSpace,
				OcioOutputBitDepth.Float32
			)
		).GetAwaiter().GetResult();
	}

	internal override string GetExportFilename( string portName, string suffix = "", Dictionary<string, object>? criteria = null )
	{
		// With Name "Terrain", suffix "_h" and Custom location with OutputPath "D:/maps", the
		// result is "D:/maps/Terrain_h" plus the format's extension; Explicit ignores Name and
		// suffix.
		string path = Location switch
		{
			SaveLocation.BuildFolder => $"{Environment.CurrentDirectory}/{Name}{suffix}{Common.Utility.Txt2Ext[ Format ]}",
			SaveLocation.Custom => $@"{OutputPath}/{Name}{suffix}{Common.Utility.Txt2Ext[ Format ]}",
			SaveLocation.Explicit => $@"{OutputPath}{Common.Utility.Txt2Ext[ Format ]}",
			_ => ""
		};

		// AutoNumber asks GetUniqueFilename for a free name only outside Explicit mode, so an
		// explicit path is returned unchanged.
		if ( IfFileExists == OverwriteMode.AutoNumber && Location != SaveLocation.Explicit )
			path = Common.Utility.GetUniqueFilename( path, true );

		return path;
	}

	/// <summary>
	/// Maps each preset to the colorspace name passed to the converter; Custom uses the trimmed
	/// text and throws when it is blank, and any other value throws ArgumentOutOfRangeException.
	/// </summary>
	private static string ResolveColorSpace( OcioColorSpace colorSpace, string? custom ) => colorSpace switch
	{
		OcioColorSpace.SceneLinear => "scene_linear",
		OcioColorSpace.Raw => "Raw",
		OcioColorSpace.ACEScg => "ACEScg",
		OcioColorSpace.ACES2065_1 => "ACES2065-1",
		OcioColorSpace.LinearSRGB => "Linear sRGB",
		OcioColorSpace.SRGB => "sRGB",
		OcioColorSpace.LinearRec709 => "Linear Rec.709",
		OcioColorSpace.Rec709 => "Rec.709",
		OcioColorSpace.LinearRec2020 => "Linear Rec.2020",
		OcioColorSpace.Rec2020 => "Rec.2020",
		OcioColorSpace.LinearP3D65 => "Linear P3 D65",
		OcioColorSpace.DisplayP3 => "Display P3",
		OcioColorSpace.Custom when !string.IsNullOrWhiteSpace( custom ) => custom.Trim(),
		OcioColorSpace.Custom => throw new InvalidOperationException( "Select a destination space." ),
		_ => throw new ArgumentOutOfRangeException( nameof( colorSpace ), colorSpace, null )
	};

	private static string GetOcioConverterPath()
	{
		// A missing converter throws before any conversion starts, and the exception passes
		// through ApplyOcio's OcioException handler.
		string converter = Path.Combine( Paths.Root, "OCIO", "ocioconvert.exe" );
		if ( !File.Exists( converter ) )
			throw new FileNotFoundException( "OCIO converter was not found.", converter );

		return converter;
	}

	private string GetOcioConfig()
	{
		// A Custom source uses the trimmed CustomConfig text, throwing when it is blank.
		return ConfigSource switch
		{
			OcioConfigSource.GaeaDefault => DefaultOcioConfig,
			OcioConfigSource.Custom when !string.IsNullOrWhiteSpace( CustomConfig ) => CustomConfig.Trim(),
			OcioConfigSource.Custom => throw new InvalidOperationException( $"Provide the .ocio config pth" ),
			_ => throw new ArgumentOutOfRangeException( nameof( ConfigSource ), ConfigSource, null )
		};
	}

	/// <summary>
	/// Swallows every error so cleanup in ApplyOcio's finally block can't replace an exception that
	/// is already leaving it.
	/// </summary>
	private static void TryDelete( string path )
	{
		try
		{
			if ( File.Exists( path ) )
				File.Delete( path );
		}
		catch
		{
			// Cache cleanup is best effort.
		}
	}

	/// <summary>
	/// True when a variable binding targets this node's OutputPath property.
	/// </summary>
	private bool IsOutputPathBinding( VarBinding x )
	{
		return x.Node == Id && x.Property == nameof( OutputPath );
	}
}
