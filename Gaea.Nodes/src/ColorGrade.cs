/*
 * Converts a map's colors with an external OpenColorIO command-line tool, exchanging data through
 * EXR files. Build writes the input samples to a uniquely named EXR in the cache folder and calls
 * ProcessOcio. ProcessOcio resolves the chosen config, source space and either a destination space
 * or a display/view pair, then waits for OcioCli to finish. The converted EXR is read back as a
 * four-channel color map and committed. The Resolve helpers turn each enum choice into the name
 * passed to the tool, and every Custom choice needs non-blank text. UpdateUI shows only the fields
 * that the current Mode and choices use.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing.OCIO;

namespace DalsaTec.Gaea.Nodes;

[Toolbox(NodeCategory.Color)]
[Family("Color")]
[Name("ColorGrade")]
[Classification(Classification.Terminal)]
[ShortCode("cg")]
public class ColorGrade : Node
{
	private const string DefaultOcioConfig = "ocio://cg-config-v4.0.0_aces-v2.0_ocio-v2.5";

	private ColorGradeMode _mode;

	private OcioConfigSource _configSource;

	private string _customConfig = "";

	/// <summary>
	/// The source and destination defaults make a fresh node convert scene-linear data to ACEScg.
	/// </summary>
	private OcioColorSpace _sourceSpace = OcioColorSpace.SceneLinear;

	private string _customSourceSpace = "";

	private OcioColorSpace _destinationSpace = OcioColorSpace.ACEScg;

	private string _customDestinationSpace = "";

	private OcioDisplay _display;

	private string _customDisplay = "";

	private OcioView _view;

	private string _customView = "";

	[Group("Color Management", GroupType.Box, false)]
	[Parameter(Parameters.EnumCombo, ColorGradeMode.ColorSpace, 0f, 1f)]
	public ColorGradeMode Mode
	{
		get
		{
			return _mode;
		}
		set
		{
			_mode = value;
		}
	}

	[Group("OpenColorIO", GroupType.Box, false)]
	[Parameter(Parameters.EnumCombo, OcioConfigSource.GaeaDefault, 0f, 1f)]
	public OcioConfigSource ConfigSource
	{
		get
		{
			return _configSource;
		}
		set
		{
			_configSource = value;
		}
	}

	[Parameter("", 0f, 1f)]
	public string CustomConfig
	{
		get
		{
			return _customConfig;
		}
		set
		{
			_customConfig = value;
		}
	}

	[Parameter(Parameters.Combo, OcioColorSpace.SceneLinear, 0f, 1f)]
	public OcioColorSpace SourceSpace
	{
		get
		{
			return _sourceSpace;
		}
		set
		{
			_sourceSpace = value;
		}
	}

	[Parameter(Parameters.String)]
	public string CustomSourceSpace
	{
		get
		{
			return _customSourceSpace;
		}
		set
		{
			_customSourceSpace = value;
		}
	}

	[Parameter(Parameters.Combo, OcioColorSpace.ACEScg, 0f, 1f)]
	public OcioColorSpace DestinationSpace
	{
		get
		{
			return _destinationSpace;
		}
		set
		{
			_destinationSpace = value;
		}
	}

	[Parameter(Parameters.String)]
	public string CustomDestinationSpace
	{
		get
		{
			return _customDestinationSpace;
		}
		set
		{
			_customDestinationSpace = value;
		}
	}

	[Group("Display", GroupType.Box, false)]
	[Parameter(Parameters.Combo, OcioDisplay.SRGB, 0f, 1f)]
	public OcioDisplay Display
	{
		get
		{
			return _display;
		}
		set
		{
			_display = value;
		}
	}

	[Parameter(Parameters.String)]
	public string CustomDisplay
	{
		get
		{
			return _customDisplay;
		}
		set
		{
			_customDisplay = value;
		}
	}

	[Parameter(Parameters.Combo, OcioView.ACES, 0f, 1f)]
	public OcioView View
	{
		get
		{
			return _view;
		}
		set
		{
			_view = value;
		}
	}

	[Parameter(Parameters.String)]
	public string CustomView
	{
		get
		{
			return _customView;
		}
		set
		{
			_customView = value;
		}
	}

	public ColorGrade()
	{
		Name = "";
	}

	internal override void Build()
	{
		Map map = base.In.As<Map>();
		if (map == null)
		{
			throw ExHelper.RequiredNotConnected("");
		}
		string path = System.IO.Path.Combine(Paths.Cache, "");
		System.IO.Directory.CreateDirectory(path);
		// A fresh GUID per build keeps the input and output file names of concurrent or repeated
		// builds from colliding.
		string text = Guid.NewGuid().ToString("");
		string text2 = System.IO.Path.Combine(path, text + "");
		string text3 = System.IO.Path.Combine(path, text + "");
		try
		{
			// The samples are written uncompressed, keeping the map's own channel count. A
			// non-zero TinyEXR result code means the write failed.
			TinyEXR.ResultCode resultCode = TinyEXR.Exr.SaveEXR(map.GetSamples().AsSpan(), map.Width, map.Height, map.NumberOfChannels, useZip: false, text2);
		
			if (resultCode != 0)
			{
				throw new InvalidOperationException("" + resultCode);
			}
			// This blocks until the tool has written the output file, so the load below always
			// sees a finished file.
			ProcessOcio(text2, text3);
			TinyEXR.ResultCode resultCode2 = TinyEXR.Exr.LoadEXR(text3, out var output, out var width, out var height);
			if (resultCode2 != 0)
			{
				throw new InvalidOperationException("" + resultCode2);
			}
			// The result is always treated as four channels, so a one-channel input comes back as
			// a color map.
			Map map2 = Map.FromArray(output, width, 4);
			// The color intent is set across the full chain before committing, so downstream
			// previews render the result in color.
			SetIntent(RenderIntent.Color, fullChain: true);
			Commit(map2, commitAll: true);
		}
		catch (OcioException ex)
		{
			throw ExHelper.NodeFailed(ex.Message);
		}
		finally
		{
			// Both temporary files are removed on success or failure. TryDelete swallows its own
			// errors, so cleanup never replaces an exception already in flight.
			TryDelete(text2);
			TryDelete(text3);
		}
	}

	private void ProcessOcio(string inputPath, string outputPath)
	{
		OcioCli ociocli = new OcioCli(new OcioSettings
		{
			ConverterPath = GetOcioConverterPath(),
			Config = GetOcioConfig(),
			Verbose = false
		});
		// The source space is needed in both modes; only the target side depends on Mode.
		string text = ResolveColorSpace(SourceSpace, CustomSourceSpace);
		switch (Mode)
		{
			case ColorGradeMode.ColorSpace:
				{
					string outputColorSpace = ResolveColorSpace(DestinationSpace, CustomDestinationSpace);
					// GetAwaiter().GetResult() waits synchronously because Build is not async, and
					// it rethrows the tool's exception directly rather than wrapped in an
					// AggregateException.
					ociocli.ConvertColorSpaceAsync(new OcioColorSpaceRequest(inputPath, text, outputPath, outputColorSpace, OcioOutputBitDepth.Float32)).GetAwaiter().GetResult();
					break;
				}
			case ColorGradeMode.DisplayView:
				{
					string displayName = ResolveDisplay(Display, CustomDisplay);
					string viewName = ResolveView(View, CustomView);
					ociocli.ConvertDisplayViewAsync(new OcioDisplayViewRequest(inputPath, text, outputPath, displayName, viewName, OcioOutputBitDepth.Float32)).GetAwaiter().GetResult();
					break;
				}
			default:
				// Reached only by an enum value with no case here, such as one cast from stored
				// data.
				throw new ArgumentOutOfRangeException("", Mode, null);
		}
	}

	internal override void UpdateUI()
	{
		base.UpdateUI();
		// The source fields apply in both modes, the destination fields only in ColorSpace mode,
		// and the display and view fields only in DisplayView mode. Each Custom text field appears
		// only when its combo is set to Custom.
		bool flag = Mode == ColorGradeMode.ColorSpace;
		bool visible = Mode == ColorGradeMode.DisplayView;
		VisibilityTable[""] = SourceSpace == OcioColorSpace.Custom;
		VisibilityTable[""] = flag;
		VisibilityTable[""] = flag && DestinationSpace == OcioColorSpace.Custom;
		VisibilityTable[""] = visible;
		VisibilityTable[""] = visible && Display == OcioDisplay.Custom;
		VisibilityTable[""] = visible;
		VisibilityTable[""] = visible && View == OcioView.Custom;
		VisibilityTable[""] = ConfigSource == OcioConfigSource.Custom;
	}

	/// <summary>
	/// Each built-in choice maps to a fixed name that the config must define. Custom defers to the
	/// user's text through RequireCustom.
	/// </summary>
	private static string ResolveColorSpace(OcioColorSpace colorSpace, string custom)
	{
		string result = colorSpace switch
		{
			OcioColorSpace.SceneLinear => "", 
			OcioColorSpace.Raw => "", 
			OcioColorSpace.ACEScg => "", 
			OcioColorSpace.ACES2065_1 => "", 
			OcioColorSpace.LinearSRGB => "", 
			OcioColorSpace.SRGB => "", 
			OcioColorSpace.LinearRec709 => "", 
			OcioColorSpace.Rec709 => "", 
			OcioColorSpace.LinearRec2020 => "", 
			OcioColorSpace.Rec2020 => "", 
			OcioColorSpace.LinearP3D65 => "", 
			OcioColorSpace.DisplayP3 => "", 
			OcioColorSpace.Custom => RequireCustom(custom, ""), 
			_ => throw new ArgumentOutOfRangeException("", colorSpace, null), 
		};
		return result;
	}

	private static string ResolveDisplay(OcioDisplay display, string custom)
	{
		string result = display switch
		{
			OcioDisplay.SRGB => "", 
			OcioDisplay.Rec709 => "", 
			OcioDisplay.DisplayP3 => "", 
			OcioDisplay.Rec2020 => "", 
			OcioDisplay.Custom => RequireCustom(custom, ""), 
			_ => throw new ArgumentOutOfRangeException("", display, null), 
		};
		return result;
	}

	private static string ResolveView(OcioView view, string custom)
	{
		string result = view switch
		{
			OcioView.ACES => "", 
			OcioView.ACES_SDR => "", 
			OcioView.ACES_HDR1000 => "", 
			OcioView.Raw => "", 
			OcioView.Custom => RequireCustom(custom, ""), 
			_ => throw new ArgumentOutOfRangeException("", view, null), 
		};
		return result;
	}

	/// <summary>
	/// Null, empty or whitespace-only text throws, naming the setting in the message. Any other
	/// text is trimmed, so "  My Space  " becomes "My Space".
	/// </summary>
	private static string RequireCustom(string? value, string description)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			throw new InvalidOperationException("" + description + "");
		}
		return value.Trim();
	}

	private static string GetOcioConverterPath()
	{
		// The converter's existence is checked up front, so a missing tool fails with a
		// FileNotFoundException that names the expected path instead of failing inside the tool
		// launch.
		string text = System.IO.Path.Combine(Paths.Root, "", "");
		if (!System.IO.File.Exists(text))
		{
			throw new System.IO.FileNotFoundException("", text);
		}
		return text;
	}

	private string GetOcioConfig()
	{
		OcioConfigSource configSource = ConfigSource;
		// GaeaDefault yields a fixed value, and Custom requires non-blank text, returned trimmed.
		// Any other source throws.
		string result = ((configSource == OcioConfigSource.GaeaDefault) ? "" : ((configSource != OcioConfigSource.Custom) ? throw new ArgumentOutOfRangeException("", ConfigSource, null) : (string.IsNullOrWhiteSpace(CustomConfig) ? throw new InvalidOperationException("") : CustomConfig.Trim())));
		return result;
	}

	/// <summary>
	/// Cleanup is best effort: a locked or already removed file is ignored.
	/// </summary>
	private static void TryDelete(string path)
	{
		try
		{
			if (System.IO.File.Exists(path))
			{
				System.IO.File.Delete(path);
			}
		}
		catch
		{
		}
	}
}
