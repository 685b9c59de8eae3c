/*
 * Loads a heightfield or picture from disk and writes it to the "Output" port, choosing a decoder
 * by file extension. YC first settles the path, going through GetRelativePath when "Save as
 * relative path" is set, and returns false if no file is found there. RAW/R16/R32 files, EXR files
 * with "32-bit EXR" set, and .bdt files are read as float arrays. Every other extension is read
 * through Magick.NET, which applies gamma, resizing, levelling and grayscale conversion before the
 * pixels are taken out. The "Scale" choice is applied in each branch, and only a successful load
 * sets the display format from the "RGB" flag.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using ImageMagick;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Core;
using A;
using System.Runtime.Serialization.Formatters.Binary;

namespace Gaea.Layers.Primitives
{
	/// <summary>
	/// Loads an image from a file and sends it to the output for further processing.
	/// </summary>
	[Serializable]
	public class FileInput : LayerBase
	{
		public FileInput()
		{
			Name = "File";
			NodeType = NodeClass.Primitive;
			IsCancellable = true;
			Editor = "Gaea.UI.Editors.FileInputEditor";
		}

		/// <summary>
		/// Sets all the parameters and their various modules including the outputs.
		/// You normally do not need it as the default provides all needed functionality.
		/// </summary>
		public override void DC()
		{
			// Parameters are later looked up by these exact names ("File", "Scale", "RGB", ...),
			// so renaming one means updating every string lookup in YC and GetRelativePath. The
			// "Scale" indices 0/1/2 (Raw, Normalize, Remap) are the case numbers of the switches
			// below.
			Parameters = new ParamList
			{
				new PTitle("File Processing", false) { IsOpen = true },
				new PString("File", "")
				{
					Type = OpenDialogType.Open,
					Filter =
						"All image files|*.r32;*.pfm;*.raw;*.r16;*.exr;*.png;*.tif;*.tiff;*.bmp;*.jpg;*.jpeg;*.psd;*.hdr;*.svg|RAW 32-bit (.r32)|*.r32|RAW 16-bit (.raw)|*.raw,*.r16|Portable Float Map (.pfm)|*.pfm|OpenEXR (.exr)|*.exr|PNG (.png)|*.png|TIFF (.tiff, .tiff)|*.tif;*.tiff|Photoshop (.psd)|*.psd|Radiance HDR (.hdr)|*.hdr|Bitmap (.bmp)|*.bmp|JPEG (.jpg)|*.jpg;*.jpeg|SVG (simplified only) (.svg)|*.svg"
				},
				new PBoolean("Save as relative path", false),
				new PChoice("Scale", 0, new[] { "Raw", "Normalize", "Remap" }),
				new PBoolean("Adaptive Scaling", false)
				{
					DisplayName = "High Quality Scaling"
				},
				new PBoolean("RGB", false)
				{
					DisplayName = "Treat as RGB"
				},
				new PBoolean("Linear Gamma", false)
				{
					DisplayName = "Enforce Linear Gamma"
				},
				new PBoolean("Gaea produced EXR", false)
				{
					DisplayName = "32-bit EXR"
				}
			};

			Ports.U(true);
			base.DC();
		}

		public override void HC()
		{
			base.HC();

			// The check runs when the relative option is on but JAA.VS is null or empty, because
			// GetRelativePath needs a directory taken from that path.
			if (QM("Save as relative path", false) && string.IsNullOrEmpty(JAA.VS))
				MM("The current terrain must be saved before a relative path can be recognized.");
		}

		public override bool YC(FZA context, ref Heightfield[] sources, ref Heightfield globalMap)
		{
			// Lowercasing the path makes the EndsWith extension tests below match regardless of
			// letter case.
			var filePath = Parameters.N("File").Value.ToLower();
			if (!QM("Save as relative path", false) && !File.Exists(filePath))
			{
				return false;
			}

			var scale = XM("Scale", 0);
			var isColor = QM("RGB", false);

			if (QM("Save as relative path", false))
			{
				// If the stored path exists as given, GetRelativePath rewrites the "File"
				// parameter to a relative form but still returns the full path. Otherwise it
				// resolves the relative value against the directory of JAA.VS.
				var relativePath = GetRelativePath(filePath);

				if (File.Exists(relativePath))
					filePath = relativePath;
				else
					return false;
			}
			else if (!File.Exists(filePath))
				return false;

			try
			{
				// Extensions are matched with EndsWith, so only a file ending in one of these
				// extensions routes here.
				if (filePath.EndsWith(".raw") || filePath.EndsWith(".r16") || filePath.EndsWith(".r32"))
				{
					var raw = HQE.FC(filePath);
					switch (scale)
					{
						// Raw
						case 0:
							// Only in Raw mode, and only when the process command line contains
							// "--houdini", every sample is offset by 0.5. For example, -0.2
							// becomes 0.3.
							if (Environment.CommandLine.Contains("--houdini"))
								for (var i = 0; i < raw.Length; i++)
									raw[i] += 0.5f;
							break;

						// Normalize
						case 1:
							// The grid width is taken as the square root of the sample count,
							// assuming square data. For example, 1,048,576 floats gives a width of
							// 1024.
							raw = TNE.S(raw, (int)Math.Sqrt(raw.Length));
							break;

						// Remap
						case 2:
							raw = TNE.N(raw, TVE.QC.Build.Range.Min, TVE.QC.Build.Range.Max);
							break;
					}

					// When the square side of the data differs from the target width (e.g. 2048 vs
					// 1024), the array is handed to TVE.LC together with context.Size.
					if ((int)Math.Sqrt(raw.Length) != context.Size.X)
						TVE.LC(ref raw, context.Size);

					RM(context, "Output", null, new Heightfield(raw), null, true);
				}
				else if (filePath.EndsWith(".exr") && QM("Gaea produced EXR", false))
				{
					// One channel is requested for height data and three when "RGB" is set, so the
					// array length depends on that flag.
					TinyEXR.TinyEXR.Load(filePath, isColor ? 3 : 1, out var exr, out var exrSize, out var exrChannels);

					switch (scale)
					{
						// Raw
						case 0:
							if (Environment.CommandLine.Contains("--houdini"))
								for (var i = 0; i < exr.Length; i++)
									exr[i] += 0.5f;
							break;

						// Normalize
						case 1:
							exr = TNE.S(exr, exrSize);
							break;

						// Remap
						case 2:
							exr = TNE.N(exr, TVE.QC.Build.Range.Min, TVE.QC.Build.Range.Max);
							break;
					}

					exr = TVE.LC(exr, context.Size.X, isColor);

					RM(context, "Output", null, new Heightfield(exr), null, true);
				}
				else if (filePath.EndsWith(".bdt"))
				{
					float[] raw;
					using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
					{
						// The binder lets only float[] through. Any other type in the stream
						// throws, and the catch below turns that into a false return.
						var formatter = new BinaryFormatter { Binder = new HeightDataBinder() };
						raw = formatter.Deserialize(stream) as float[];
					}

					TVE.LC(ref raw, context.Size);

					RM(context, "Output", null, new Heightfield(raw), null, true);
				}
				else
				{
					using (var image = new MagickImage())
					{
						image.VirtualPixelMethod = VirtualPixelMethod.Transparent;
						image.FilterType = FilterType.Hermite;

						image.Progress += LayerBase.TM;
						image.Read(filePath);

						if (QM("Linear Gamma", false))
						{
							// Images with gamma below 0.5 are corrected by 2.2, and those above 2
							// by its reciprocal. Values from 0.5 to 2 are left alone before the
							// switch to linear gray.
							if (image.Gamma < 0.5)
								image.GammaCorrect(2.2);
							else if (image.Gamma > 2)
								image.GammaCorrect(0.454545454545455);

							image.ColorSpace = ColorSpace.LinearGray;
						}

						// Make sure if we are loading a non-square, non-Gaea image... it's not going to cause issues
						if (image.Width != image.Height)
						{
							var size = context.Size.X;
							// A non-square image is stretched to a square at the target width,
							// ignoring aspect. For example, 2048×1024 with a 1024 target becomes
							// 1024×1024, so the next size check is then skipped.
							image.Resize(new MagickGeometry(size, size) { IgnoreAspectRatio = true });
							image.Alpha(AlphaOption.Off);
						}

						// If we are dealing with a different size, resize
						if (image.Width != context.Size.X)
						{
							if (QM("Adaptive Scaling", false))
								image.AdaptiveResize(context.Size.X, context.Size.Y);
							else
								image.Resize(context.Size.X, context.Size.Y);

							image.Alpha(AlphaOption.Off);
						}

						// Normalize and Remap both stretch the levels here. Remap then also passes
						// the pixel data through TNE.E with bounds 0 and TVE.E.
						if (scale == 1 || scale == 2)
						{
							image.AutoLevel();
						}

						image.Alpha(AlphaOption.Remove);

						if (!isColor)
						{
							image.ColorType = ColorType.Grayscale;
							image.ColorSpace = ColorSpace.LinearGray;
						}

						// Color output is sent without globalMap, and the last argument is false
						// for color, so only grayscale loads pass both.
						if (scale == 2)
							RM(context, "Output", null, new Heightfield(TNE.E(TVE.MS(image), 0f, TVE.E)), isColor ? null : globalMap, !isColor);
						else
							RM(context, "Output", null, new Heightfield(TVE.MS(image)), isColor ? null : globalMap, !isColor);

						image.Progress -= LayerBase.TM;
					}
				}
			}
			catch (Exception e)
			{
				// Any failure while decoding is logged and makes YC return false. In that case the
				// display format below is left unchanged.
				LayerBase.CC.Error(e);
				return false;
			}

			if (isColor)
			{
				DisplayOverride = DisplayFormat.Bitmap;
				Ports.S().DisplayFormat = DisplayFormat.Bitmap;
			}
			else
			{
				DisplayOverride = DisplayFormat.Terrain;
				Ports.S().DisplayFormat = DisplayFormat.Terrain;
			}

			return true;
		}

		private string GetRelativePath(string filePath)
		{
			// If the file at JAA.VS does not exist, or the option is off, the path is returned
			// untouched.
			if (File.Exists(JAA.VS) && QM("Save as relative path", false))
			{
				// Get the terrain's directory:
				var currentDirectory = new Uri(Path.GetDirectoryName(JAA.VS));

				if (File.Exists(filePath))
				{
					// Convert the full file path to a relative path
					Parameters.N("File").Value = Uri.UnescapeDataString(currentDirectory.MakeRelativeUri(new Uri(filePath)).ToString());
				}
				else
				{
					// Resolve the path relative to the terrain's directory
					filePath = Uri.UnescapeDataString(new Uri(new Uri(Path.GetDirectoryName(JAA.VS), UriKind.Absolute), new Uri(filePath, UriKind.Relative)).LocalPath);
				}
			}

			return filePath;
		}

		/// <summary>
		/// The match is on the type name only; the assembly name is ignored.
		/// </summary>
		private sealed class HeightDataBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(float[]).FullName)
					return typeof(float[]);

				throw new SerializationException("Unexpected type in height data: " + typeName);
			}
		}
	}
}
