/*
 * Converts the input map's colors with an external OpenColorIO converter program. Build writes the
 * map to a temporary EXR in the cache, and ProcessOcio runs the converter in either color-space or
 * display/view mode. Build then reads the converted EXR back as a four-channel color map. Resolver
 * methods turn each enum parameter into an OCIO name string, and each Custom option uses a typed
 * string that must not be blank. UpdateUI hides the parameters the current mode ignores, and Build
 * deletes both temporary files whether or not the conversion succeeds.
 */
using System;
using System.IO;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing.OCIO;
using TinyEXR;

namespace DalsaTec.Gaea.Nodes
{
	[ShortCode("cg")]
	[Classification(Classification.Experimental)]
	[Family("Color")]
	[Name("ColorGrade")]
	[Toolbox(NodeCategory.Color)]
	public class ColorGrade : Node
	{
		/// <summary>
		/// Selects which converter call ProcessOcio makes and which parameters UpdateUI shows.
		/// </summary>
		private ColorGradeMode mode;

		private OcioConfigSource configSource;

		private string customConfig = "";

		private OcioColorSpace sourceSpace = OcioColorSpace.SceneLinear;

		private string customSourceSpace = "";

		private OcioColorSpace destinationSpace = OcioColorSpace.ACEScg;

		private string customDestinationSpace = "";

		private OcioDisplay display = OcioDisplay.SRGB;

		private string customDisplay = "";

		private OcioView view = OcioView.ACES;

		private string customView = "";

		private const string DefaultOcioConfig = "ocio://cg-config-v4.0.0_aces-v2.0_ocio-v2.5";

		[Group("Color Management"), Parameter(DalsaTec.Gaea.Engine.Fx.Parameters.Enum, ColorGradeMode.ColorSpace, 0f, 1f)]
		public ColorGradeMode Mode
		{
			get
			{
				return this.mode;
			}
			set
			{
				this.mode = value;
			}
		}

		[Group("OpenColorIO"), Parameter(DalsaTec.Gaea.Engine.Fx.Parameters.Enum, OcioConfigSource.GaeaDefault, 0f, 1f)]
		public OcioConfigSource ConfigSource
		{
			get
			{
				return this.configSource;
			}
			set
			{
				this.configSource = value;
			}
		}

		[Parameter("", 0f, 1f)]
		public string CustomConfig
		{
			get
			{
				return this.customConfig;
			}
			set
			{
				this.customConfig = value;
			}
		}

		[Parameter(DalsaTec.Gaea.Engine.Fx.Parameters.String, OcioColorSpace.SceneLinear, 0f, 1f)]
		public OcioColorSpace SourceSpace
		{
			get
			{
				return this.sourceSpace;
			}
			set
			{
				this.sourceSpace = value;
			}
		}

		[Parameter(DalsaTec.Gaea.Engine.Fx.Parameters.Custom)]
		public string CustomSourceSpace
		{
			get
			{
				return this.customSourceSpace;
			}
			set
			{
				this.customSourceSpace = value;
			}
		}

		[Parameter(DalsaTec.Gaea.Engine.Fx.Parameters.String, OcioColorSpace.ACEScg, 0f, 1f)]
		public OcioColorSpace DestinationSpace
		{
			get
			{
				return this.destinationSpace;
			}
			set
			{
				this.destinationSpace = value;
			}
		}

		[Parameter(DalsaTec.Gaea.Engine.Fx.Parameters.Custom)]
		public string CustomDestinationSpace
		{
			get
			{
				return this.customDestinationSpace;
			}
			set
			{
				this.customDestinationSpace = value;
			}
		}

		[Group("Display"), Parameter(DalsaTec.Gaea.Engine.Fx.Parameters.String, OcioDisplay.SRGB, 0f, 1f)]
		public OcioDisplay Display
		{
			get
			{
				return this.display;
			}
			set
			{
				this.display = value;
			}
		}

		[Parameter(DalsaTec.Gaea.Engine.Fx.Parameters.Custom)]
		public string CustomDisplay
		{
			get
			{
				return this.customDisplay;
			}
			set
			{
				this.customDisplay = value;
			}
		}

		[Parameter(DalsaTec.Gaea.Engine.Fx.Parameters.String, OcioView.ACES, 0f, 1f)]
		public OcioView View
		{
			get
			{
				return this.view;
			}
			set
			{
				this.view = value;
			}
		}

		[Parameter(DalsaTec.Gaea.Engine.Fx.Parameters.Custom)]
		public string CustomView
		{
			get
			{
				return this.customView;
			}
			set
			{
				this.customView = value;
			}
		}

		public ColorGrade()
		{
			this.Name = "ColorGrade";
		}

		internal override void Build()
		{
			Map map = this.In;
			if (map == null)
			{
				throw ExHelper.RequiredNotConnected("In");
			}
			string path = Path.Combine(Paths.Cache, "Ocio");
			Directory.CreateDirectory(path);
			// The "N" format gives 32 hex digits with no dashes, so builds sharing the Ocio cache
			// folder get distinct file names; the output file reuses the same id with a
			// "_converted" suffix.
			string fileId = Guid.NewGuid().ToString("N");
			string inputPath = Path.Combine(path, fileId + ".exr");
			string outputPath = Path.Combine(path, fileId + "_converted.exr");
			try
			{
				// The map is written with its own channel count; any nonzero ResultCode counts as
				// failure and stops the build before the converter runs.
				ResultCode saveResult = Exr.SaveEXR(map.Data, map.Width, map.Height, map.NumberOfChannels, false, inputPath);
				if (saveResult != 0)
				{
					throw new InvalidOperationException($"Failed to save OCIO input EXR. ResultCode={saveResult}");
				}
				// ProcessOcio blocks until the converter has written outputPath, so the load below
				// sees the finished file.
				this.ProcessOcio(inputPath, outputPath);
				ResultCode res = Exr.LoadEXR(outputPath, out var out_rgba, out var width, out var height);
				if (res != 0)
				{
					throw new InvalidOperationException($"Failed to load OCIO output EXR. ResultCode={res}");
				}
				// The loaded pixels are wrapped as a 4-channel map of the returned width, whatever
				// the channel count of the input map was.
				Map result = out_rgba.AsMap(width, 4);
				// The intent is set before Commit so the committed result is treated as color.
				base.SetIntent(RenderIntent.Color, true);
				base.Commit(result, true, true);
			}
			catch (OcioException ex)
			{
				// Only OcioException becomes a node failure here; the InvalidOperationException
				// and FileNotFoundException thrown by this class propagate unchanged.
				throw ExHelper.NodeFailed(ex.Message);
			}
			finally
			{
				// Runs on success and failure alike; if the save failed, the output file never
				// existed and TryDelete skips it.
				TryDelete(inputPath);
				TryDelete(outputPath);
			}
		}

		private void ProcessOcio(string inputPath, string outputPath)
		{
			// Settings are rebuilt on every build, so a missing converter or a blank custom config
			// throws before any conversion starts.
			OcioCli ocioCli = new OcioCli(new OcioSettings
			{
				ConverterPath = GetOcioConverterPath(),
				Config = GetOcioConfig(),
				Verbose = false
			});
			// The source space is resolved ahead of the switch because both modes need it.
			string inputColorSpace = ResolveColorSpace(this.SourceSpace, this.CustomSourceSpace);
			switch (this.Mode)
			{
			case ColorGradeMode.ColorSpace:
			{
				string outputColorSpace = ResolveColorSpace(this.DestinationSpace, this.CustomDestinationSpace);
				// The async call is waited on synchronously, so Build blocks until the converter
				// finishes; output is written as 16-bit float.
				OcioProcessResult ocioProcessResult = ocioCli.ConvertColorSpaceAsync(new OcioColorSpaceRequest(inputPath, inputColorSpace, outputPath, outputColorSpace, OcioOutputBitDepth.Float16)).GetAwaiter().GetResult();
				break;
			}
			case ColorGradeMode.DisplayView:
			{
				string display = ResolveDisplay(this.Display, this.CustomDisplay);
				string view = ResolveView(this.View, this.CustomView);
				// Display and view replace the destination space in this mode, so DestinationSpace
				// is ignored here.
				OcioProcessResult ocioProcessResult = ocioCli.ConvertDisplayViewAsync(new OcioDisplayViewRequest(inputPath, inputColorSpace, outputPath, display, view, OcioOutputBitDepth.Float16)).GetAwaiter().GetResult();
				break;
			}
			default:
				throw new ArgumentOutOfRangeException("Mode", this.Mode, null);
			}
		}

		internal override void UpdateUI()
		{
			base.UpdateUI();
			// CustomSourceSpace depends only on SourceSpace because both modes use the source;
			// every other mode-specific field needs both its mode and its Custom choice to be
			// visible.
			bool colorSpaceMode = this.Mode == ColorGradeMode.ColorSpace;
			bool displayViewMode = this.Mode == ColorGradeMode.DisplayView;
			base.VisibilityTable["CustomSourceSpace"] = (this.SourceSpace == OcioColorSpace.Custom);
			base.VisibilityTable["DestinationSpace"] = colorSpaceMode;
			base.VisibilityTable["CustomDestinationSpace"] = (colorSpaceMode && this.DestinationSpace == OcioColorSpace.Custom);
			base.VisibilityTable["Display"] = displayViewMode;
			base.VisibilityTable["CustomDisplay"] = (displayViewMode && this.Display == OcioDisplay.Custom);
			base.VisibilityTable["View"] = displayViewMode;
			base.VisibilityTable["CustomView"] = (displayViewMode && this.View == OcioView.Custom);
			base.VisibilityTable["CustomConfig"] = (this.ConfigSource == OcioConfigSource.Custom);
		}

		/// <summary>
		/// Maps each enum value to the color space name passed to the converter, e.g. LinearP3D65
		/// becomes "Linear P3-D65"; these names must exist in the chosen config, and Custom returns
		/// the trimmed typed string.
		/// </summary>
		private static string ResolveColorSpace(OcioColorSpace colorSpace, string custom)
		{
			switch (colorSpace)
			{
			case OcioColorSpace.SceneLinear:
				return "scene_linear";
			case OcioColorSpace.Raw:
				return "Raw";
			case OcioColorSpace.ACEScg:
				return "ACEScg";
			case OcioColorSpace.ACES2065_1:
				return "ACES2065-1";
			case OcioColorSpace.LinearSRGB:
				return "Linear sRGB";
			case OcioColorSpace.SRGB:
				return "sRGB";
			case OcioColorSpace.LinearRec709:
				return "Linear Rec.709";
			case OcioColorSpace.Rec709:
				return "Rec.709";
			case OcioColorSpace.LinearRec2020:
				return "Linear Rec.2020";
			case OcioColorSpace.Rec2020:
				return "Rec.2020";
			case OcioColorSpace.LinearP3D65:
				return "Linear P3-D65";
			case OcioColorSpace.DisplayP3:
				return "Display P3";
			case OcioColorSpace.Custom:
				return RequireCustom(custom, "Custom source color space");
			default:
				throw new ArgumentOutOfRangeException("sourceSpace", colorSpace, null);
			}
		}

		/// <summary>
		/// Same pattern as ResolveColorSpace, for the display name used in DisplayView mode.
		/// </summary>
		private static string ResolveDisplay(OcioDisplay display, string custom)
		{
			switch (display)
			{
			case OcioDisplay.SRGB:
				return "sRGB";
			case OcioDisplay.Rec709:
				return "Rec.709";
			case OcioDisplay.DisplayP3:
				return "Display P3";
			case OcioDisplay.Rec2020:
				return "Rec.2020";
			case OcioDisplay.Custom:
				return RequireCustom(custom, "Custom display");
			default:
				throw new ArgumentOutOfRangeException("display", display, null);
			}
		}

		/// <summary>
		/// Same pattern for the view name; DisplayView mode passes it alongside the display.
		/// </summary>
		private static string ResolveView(OcioView view, string custom)
		{
			switch (view)
			{
			case OcioView.ACES:
				return "ACES";
			case OcioView.ACES_SDR:
				return "ACES SDR";
			case OcioView.ACES_HDR1000:
				return "ACES HDR 1000";
			case OcioView.Raw:
				return "Raw";
			case OcioView.Custom:
				return RequireCustom(custom, "Custom view");
			default:
				throw new ArgumentOutOfRangeException("view", view, null);
			}
		}

		/// <summary>
		/// A null, empty or whitespace-only value throws with the given description; anything else
		/// comes back trimmed, e.g. "  ACEScct " becomes "ACEScct".
		/// </summary>
		private static string RequireCustom(string value, string description)
		{
			if (!string.IsNullOrWhiteSpace(value))
			{
				return value.Trim();
			}
			throw new InvalidOperationException(description + " is required.");
		}

		private static string GetOcioConverterPath()
		{
			// The converter is looked up only under Paths.Root in the Plugins folder; when it is
			// absent, the missing path travels with the exception.
			string text = Path.Combine(Paths.Root, "Plugins", "OpenColorIO.exe");
			if (!File.Exists(text))
			{
				throw new FileNotFoundException("OpenColorIO converter was not found.", text);
			}
			return text;
		}

		private string GetOcioConfig()
		{
			switch (this.ConfigSource)
			{
			case OcioConfigSource.GaeaDefault: 
				return "ocio://cg-config-v4.0.0_aces-v2.0_ocio-v2.5";
			case OcioConfigSource.Custom: 
				if (!string.IsNullOrWhiteSpace(this.CustomConfig))
				{
					return this.CustomConfig.Trim();
				}
				throw new InvalidOperationException("Custom OCIO config is required when Config Source is Custom.");
			default: 
				throw new ArgumentOutOfRangeException("ConfigSource", this.ConfigSource, null);
			}
		}

		/// <summary>
		/// Swallows every exception so that cleanup inside Build's finally block cannot replace an
		/// exception already being thrown.
		/// </summary>
		private static void TryDelete(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					File.Delete(path);
				}
			}
			catch
			{
			}
		}
	}
}
