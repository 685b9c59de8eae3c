/*
 * Gathers the engine's file helpers: extension tables for heightmap, mesh and point-cloud formats,
 * three Newtonsoft.Json settings profiles, and static methods for paths, folders, swatch files,
 * compressed strings, image loading and JSON persistence. The methods share no state beyond these
 * static fields, the Paths values and the current project session, which supplies the project file
 * and folder for path resolution and the overwrite mode for output naming. InitializePaths chooses
 * Paths.Data and creates the standard folders, and code that writes into them depends on it having
 * run. LoadMap turns a file into a Map by extension, using raw readers for the raw and terrain
 * formats and ImageMagick for everything else.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ImageMagick;
using Microsoft.VisualBasic.FileIO;
using MessagePack;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace DalsaTec.Gaea.Engine.IO;

using Fx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Utilities;
using Serilog;
using Nodes;
using Session = global::ProjectSession;
using Build = global::BuildOrchestrator;

internal static class FileService
{
	internal static bool UndoCache = false;

	internal static string DialogFilterTor = "Tor files (*.tor)|*.tor";

	/// <summary>
	/// Several formats share one extension: both terrain formats map to ".ter", the three TIFF
	/// variants to ".tif", and both PNG variants to ".png". An extension alone therefore cannot
	/// identify a single format. LoadMap compares these values against a lowercased extension.
	/// </summary>
	internal static Dictionary<FileFormats, string> Extensions = new()
	{
		{FileFormats.Raw, ".r16"},
		{FileFormats.Terrain, ".ter"},
		{FileFormats.RawF32, ".r32"},
		{FileFormats.Terrain32, ".ter"},
		{FileFormats.R16, ".R16"},
		{FileFormats.Ter16, ".ter16"},
		{FileFormats.Exr, ".exr"},
		{FileFormats.Tiff, ".tif"},
		{FileFormats.Tiff16, ".tif"},
		{FileFormats.Tiff32, ".tif"},
		{FileFormats.Bmp, ".bmp"},
		{FileFormats.Jpg, ".jpg"},
		{FileFormats.Png, ".png"},
		{FileFormats.MacPng, ".png"},
		{FileFormats.Psd, ".psd"},
	};

	internal static Dictionary<MesherFormats, string> MeshExtensions = new()
	{
		{MesherFormats.Stl, ".stl"},
		{MesherFormats.Obj, ".obj"},
		{MesherFormats.Fbx, ".fbx"},
		{MesherFormats.X, ".x"},
		{MesherFormats.Ply, ".ply"},
	};

	internal static Dictionary<PointCloudFormats, string> PointCloudExtensions =
		new()
		{
			{PointCloudFormats.Las12, ".las"}, {PointCloudFormats.Laz13, ".laz"}, {PointCloudFormats.Csv, ".csv"},
		};

	/// <summary>
	/// Built from Extensions during static initialization, which runs in textual order. Extensions
	/// must stay declared above this field, or the lookups would run against a null dictionary. The
	/// last entry is the dialog filter string, not a bare extension.
	/// </summary>
	internal static string[] DroppableFormats =
	{
		Extensions[FileFormats.Ter16],
		Extensions[FileFormats.Raw],
		Extensions[FileFormats.R16],
		Extensions[FileFormats.Exr],
		Extensions[FileFormats.Tiff],
		Extensions[FileFormats.Terrain],
		Extensions[FileFormats.Png],
		Extensions[FileFormats.Tiff32],
		Extensions[FileFormats.RawF32],
		Extensions[FileFormats.RawF32],
		Extensions[FileFormats.Bmp],
		Extensions[FileFormats.Tiff16],
		Extensions[FileFormats.Jpg],
		Extensions[FileFormats.Psd],
		Extensions[FileFormats.Terrain32],
		Extensions[FileFormats.Terrain32],
		FileService.DialogFilterTor
	};

	/// <summary>
	/// Used by ToJson, SaveJson and LoadJson. With TypeNameHandling.Auto, type names are written
	/// only where the runtime type differs from the declared one. References are preserved with
	/// ids, and nulls and default-valued members are left out on write. On read, those defaults are
	/// filled back in. Enums are written as names, and integer enum values are rejected on read.
	/// </summary>
	internal static JsonSerializerSettings JsonSettings = new()
	{
		Formatting = Formatting.Indented,
		ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
		DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
		FloatParseHandling = FloatParseHandling.Double,
		MissingMemberHandling = MissingMemberHandling.Ignore,
		NullValueHandling = NullValueHandling.Ignore,
		ObjectCreationHandling = ObjectCreationHandling.Replace,
		PreserveReferencesHandling = PreserveReferencesHandling.All,
		StringEscapeHandling = StringEscapeHandling.Default,
		TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
		TypeNameHandling = TypeNameHandling.Auto,
		Converters = new List<JsonConverter>
		{
			new StringEnumConverter {AllowIntegerValues = false},
			new VersionConverter(),
			new KeyValuePairConverter()
		},
		ContractResolver = new ParameterAwareContractResolver()
	};

	/// <summary>
	/// Used by ToJsonFull and SaveJsonFull. Nulls and defaults are written and no reference ids are
	/// emitted, so the output lists every member.
	/// </summary>
	internal static JsonSerializerSettings JsonSettings2 = new()
	{
		Formatting = Formatting.Indented,
		FloatParseHandling = FloatParseHandling.Double,
		TypeNameHandling = TypeNameHandling.Auto,
		ObjectCreationHandling = ObjectCreationHandling.Auto,
		ConstructorHandling = ConstructorHandling.Default,
		TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
		NullValueHandling = NullValueHandling.Include,
		PreserveReferencesHandling = PreserveReferencesHandling.None,
		DefaultValueHandling = DefaultValueHandling.Populate,
		Converters = new List<JsonConverter>
		{
			new StringEnumConverter {AllowIntegerValues = false},
			new VersionConverter(),
			new KeyValuePairConverter()
		},
		ContractResolver = new ParameterAwareContractResolver()
	};

	/// <summary>
	/// Produces single-line output that omits nulls and default values. It has no
	/// ParameterAwareContractResolver, so members are resolved the default way, unlike the other
	/// two profiles.
	/// </summary>
	internal static JsonSerializerSettings JsonSettings3 = new()
	{
		Formatting = Formatting.None,
		FloatParseHandling = FloatParseHandling.Double,
		TypeNameHandling = TypeNameHandling.Auto,
		ObjectCreationHandling = ObjectCreationHandling.Auto,
		ConstructorHandling = ConstructorHandling.Default,
		TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
		NullValueHandling = NullValueHandling.Ignore,
		PreserveReferencesHandling = PreserveReferencesHandling.None,
		DefaultValueHandling = DefaultValueHandling.Ignore,
		Converters = new List<JsonConverter>
		{
			new StringEnumConverter {AllowIntegerValues = false},
			new VersionConverter(),
			new KeyValuePairConverter()
		}
	};

	/// <summary>
	/// Probes write access by creating and then deleting a randomly named file. Any exception
	/// returns false, including a missing directory or a failed delete after a successful create.
	/// </summary>
	internal static bool CanWrite(string directory)
	{
		try
		{
			string path = Path.Combine(directory, Path.GetRandomFileName());
			using (FileStream stream = File.Create(path))
			{
			}

			File.Delete(path);
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// If Root cannot be written, Data goes under LocalApplicationData, nested by the session's
	/// Company, then Product, then Build.app_config. Otherwise Data is a "data" folder inside Root.
	/// </summary>
	internal static void InitializePaths()
	{
		if (!CanWrite(Paths.Root))
		{
			Paths.Data =
				$"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}{FileHelper.PathSeparator}{Session.Company}{FileHelper.PathSeparator}{Session.Product}{FileHelper.PathSeparator}{Build.app_config}";
		}
		else
		{
			Paths.Data = $"{Paths.Root}{FileHelper.PathSeparator}data";
		}

		// CreateDirectory does nothing for folders that already exist. The first failure is logged
		// rather than thrown, and it skips the folders after it in this list.
		try
		{
			Directory.CreateDirectory(Paths.Docs);
			Directory.CreateDirectory(Paths.AppData);
			Directory.CreateDirectory(Paths.Settings);
			Directory.CreateDirectory(Paths.Logs);
			Directory.CreateDirectory(Paths.Autosaves);
		}
		catch (Exception ex)
		{
			Log.Error(ex, "error creating directories {msg}", ex.Message);
		}
	}

	/// <summary>
	/// Fully qualified paths get no prefix. Relative paths are prefixed with the given folder, or
	/// with app_config plus a separator when none is given. The folder is concatenated directly, so
	/// a caller-supplied folder needs its own trailing separator. In Rename mode, IncrementName
	/// then picks a name not yet on disk.
	/// </summary>
	internal static string ToOutputPath(this string path, string folder = null)
	{
		if (Path.IsPathFullyQualified(path))
		{
			folder = "";
		}
		else if (folder == null)
		{
			folder = $"{Build.app_config}{FileHelper.PathSeparator}";
		}

		if (Session.Options.OverwriteMode != OverwriteActions.Rename)
		{
			return $"{folder}{path}";
		}

		return IncrementName($"{folder}{path}", true);
	}

	/// <summary>
	/// Creates the target, then mirrors every subdirectory, then copies every file, overwriting
	/// existing ones. Replace swaps every occurrence of the source string in each path, not only
	/// the leading one.
	/// </summary>
	internal static void CopyDirectory(string source, string target)
	{
		Directory.CreateDirectory(target);
		string[] directories = Directory.GetDirectories(source, "*", SearchOption.AllDirectories);
		for (int i = 0; i < directories.Length; i++)
		{
			Directory.CreateDirectory(directories[i].Replace(source, target));
		}

		string[] files = Directory.GetFiles(source, "*.*", SearchOption.AllDirectories);
		for (int i = 0; i < files.Length; i++)
		{
			string file = files[i];
			File.Copy(file, file.Replace(source, target), true);
		}
	}

	/// <summary>
	/// In file mode, a path that does not exist is returned unchanged. Otherwise a trailing
	/// three-digit counter is stripped from the base name and the counter rises until a free name
	/// is found. For example, with "tile007.png" existing, it parses 7, finds "tile007.png" taken
	/// and returns "tile008.png". With "map.png" existing, it tries "map001.png" first.
	/// </summary>
	internal static string IncrementName(string name, bool asFilePath = false)
	{
		if (asFilePath)
		{
            int index;
            string filename = Path.GetFileName(name);
			string root = $"{name.Replace(filename, string.Empty) ?? string.Empty}";
			string fullPath = root + filename;
			string fileExtension = Path.GetExtension(filename);
			if (File.Exists(fullPath))
			{
				filename = Path.GetFileNameWithoutExtension(filename);
				// Only names longer than three characters are checked, so a counter is recognised
				// only when something precedes it.
				string test = filename.Length > 3 ? filename[^3..filename.Length] : string.Empty;
				if (int.TryParse(test, out index))
				{
					filename = filename[..^3];
				}

				// A failed parse leaves index at 0, as does a "000" suffix, and both start
				// counting at 1.
				if (index == 0)
                {
                    index = 1;
                }

                string keep = filename + $"{index:000}";
				while (File.Exists(root + keep + fileExtension))
				{
					index++;
					keep = filename + $"{index:000}";
				}

				filename = root + keep + fileExtension;
			}
			else
			{
				filename = fullPath;
			}

			return filename;
		}

		// String mode never touches the disk; it only bumps the last three characters if they
		// parse as a number. For example, "Node" gives "Node001" and "Node009" gives "Node010". A
		// name shorter than three characters is replaced entirely, so "ab" becomes "001". Counters
		// past 999 widen, so "x999" gives "x1000".
		int result;
		string text;
		if (name.Length >= 3)
		{
			text = name[^3..name.Length];
		}
		else
		{
			text = $"{0:000}";
			name = text;
		}

		if (int.TryParse(text, out result))
		{
			name = name[..^3];
		}

		result++;
		return $"{name}{result:000}";
	}

	/// <summary>
	/// Checks only Path.GetInvalidPathChars, not the extra characters barred from file names. A
	/// null path throws.
	/// </summary>
	public static bool IsValidPath(string path)
	{
		char[] invalidPathChars = Path.GetInvalidPathChars();
		for (var j = 0; j < invalidPathChars.Length; j++)
		{
			char invalidChar = invalidPathChars[j];
			if (path.Contains(invalidChar))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// The layout is an Int32 swatch count followed by R, G, B bytes for each colour. No per-swatch
	/// length is written, and LoadSwatches reads exactly 13 colours per swatch. A file therefore
	/// reads back as written only when every array holds 13 entries.
	/// </summary>
	internal static void SaveSwatches(string path, List<Byte3[]> swatches)
	{
		using (FileStream fileStream = new FileStream(path, FileMode.Create))
		{
			using (BinaryWriter writer = new BinaryWriter(fileStream))
			{
				writer.Write(swatches.Count);
				foreach (Byte3[] circle in swatches)
				{
					for (var idx = 0; idx < circle.Length; idx++)
					{
						Byte3 color = circle[idx];
						writer.Write(color.R);
						writer.Write(color.G);
						writer.Write(color.B);
					}
				}
			}
		}
	}

	internal static List<Byte3[]> LoadSwatches(string path)
	{
		List<Byte3[]> list = new List<Byte3[]>();
		using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
		{
			using (BinaryReader reader = new BinaryReader(fileStream))
			{
				int num = reader.ReadInt32();
				for (var idx = 0; idx < num; idx++)
				{
					Byte3[] item = new Byte3[13];
					for (var idx2 = 0; idx2 < 13; idx2++)
					{
						byte r = reader.ReadByte();
						byte g = reader.ReadByte();
						byte b = reader.ReadByte();
						item[idx2] = new Byte3(r, g, b);
					}

					list.Add(item);
				}

				return list;
			}
		}
	}

	/// <summary>
	/// The result is base64 of a 4-byte prefix (the uncompressed UTF-8 length, in machine byte
	/// order) followed by the gzip data. The gzip stream is disposed before ToArray so its footer
	/// is flushed. leaveOpen keeps the memory stream usable after that.
	/// </summary>
	internal static string Compress(string text)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(text);
		using (MemoryStream stream = new MemoryStream())
		{
			using (GZipStream gZipStream = new GZipStream(stream, CompressionMode.Compress, true))
			{
				gZipStream.Write(bytes, 0, bytes.Length);
			}

			stream.Position = 0L;
			byte[] array = stream.ToArray();
			byte[] array2 = new byte[array.Length + 4];
			Buffer.BlockCopy(BitConverter.GetBytes(bytes.Length), 0, array2, 0, 4);
			Buffer.BlockCopy(array, 0, array2, 4, array.Length);
			return Convert.ToBase64String(array2);
		}
	}

	/// <summary>
	/// Skips the 4-byte prefix written by Compress. The length read at the next line is discarded,
	/// and the output size comes from the gzip data itself.
	/// </summary>
	internal static string Decompress(string data)
	{
		byte[] array = Convert.FromBase64String(data);
		using (MemoryStream memoryStream = new MemoryStream())
		{
			BitConverter.ToInt32(array, 0);
			memoryStream.Write(array, 4, array.Length - 4);
			memoryStream.Position = 0L;
			using (GZipStream gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
			{
				using (MemoryStream memoryStream2 = new MemoryStream())
				{
					gzipStream.CopyTo(memoryStream2);
					byte[] bytes = memoryStream2.ToArray();
					return Encoding.UTF8.GetString(bytes);
				}
			}
		}
	}

	/// <summary>
	/// Chooses a reader by lowercased extension. Colour raw data is taken as three interleaved
	/// channels on a square grid. For example, 786432 values give a side of sqrt(786432 / 3) = 512.
	/// </summary>
	internal static Map LoadMap(string path, bool color, bool linearize)
	{
		string extension = Path.GetExtension(path).ToLower();
		Map map;
		if (extension == Extensions[FileFormats.Raw])
		{
			float[] array = ExportService.ReadRaw<float>(path);
			map = (color
				? Map.FromInterleavedArray(array, new Resolution((int)Math.Sqrt(array.Length / 3.0)), 3)
				: array.ToMap());
		}
		else if (extension == Extensions[FileFormats.Terrain])
		{
			// Unsigned 16-bit samples are scaled by 1/32768, so 32768 becomes 1.0 and 65535
			// becomes about 2.0.
			ushort[] data = ExportService.ReadRaw<ushort>(path);
			var converted = new float[data.Length];
			Parallel.For(0, data.Length, a => converted[a] = data[a] / 32768f);
			map = (color
				? Map.FromInterleavedArray(converted, new Resolution((int)Math.Sqrt(data.Length / 3.0)), 3)
				: converted.ToMap());
		}
		else if (extension == Extensions[FileFormats.Ter16])
		{
			Half[] data = ExportService.ReadRaw<Half>(path);
			var converted = new float[data.Length];
			Parallel.For(0, data.Length, a => converted[a] = (float)data[a]);
			map = (color
				? Map.FromInterleavedArray(converted, new Resolution((int)Math.Sqrt(data.Length / 3.0)), 3)
				: converted.ToMap());
		}
		else if (extension == Extensions[FileFormats.RawF32])
		{
			// The raw float reader supplies its own map, and the color flag is not applied on this
			// branch.
			map = Raw.Read(path).Item1;
		}
		else
		{
			using var magickImage = new MagickImage();
			// The PSD define and density are set before Read because they affect how the file is
			// decoded.
			if (extension == ".psd")
			{
				magickImage.Settings.SetDefine(MagickFormat.Psb, "psd:preserve-opacity-mask", "true");
				magickImage.Settings.Density = new Density(300.0);
			}

			magickImage.Read(path);

			// Only a gamma outside 0.99 to 1.01 is corrected. Below 0.99 the image gamma itself is
			// applied, and above 1.01 its reciprocal is. For example, 2.2 gives GammaCorrect(1 /
			// 2.2).
			if (linearize)
			{
				double gamma = magickImage.Gamma;
				if (gamma < 0.99)
				{
					magickImage.GammaCorrect(gamma);
				}
				else if (gamma > 1.01)
				{
					magickImage.GammaCorrect(1 / gamma);
				}

				magickImage.ColorSpace = ColorSpace.sRGB;
			}

			map = magickImage.ToMap();
			// Reconciles channels with the request: grayscale keeps only the first channel's data,
			// while colour from a single channel is expanded by ToColor.
			if (!color && map.NumberOfChannels > 1)
			{
				map = new Map(map.Resolution, map[0].Data);
			}
			else if (color && map.NumberOfChannels == 1)
			{
				map = (map.ToColor());
			}
		}

		return map;
	}

	/// <summary>
	/// Applies the same PSD settings as LoadMap. The caller owns the returned image and must
	/// dispose it.
	/// </summary>
	internal static MagickImage LoadImage(string path)
	{
		var mi = new MagickImage();
		if (Path.GetExtension(path).ToLower() == ".psd")
		{
			mi.Settings.SetDefine(MagickFormat.Psb, "psd:preserve-opacity-mask", "true");
			mi.Settings.Density = new Density(300.0);
		}

		mi.Read(path);
		return mi;
	}

	/// <summary>
	/// Resolves against the project folder only when the project file exists on disk and resolve is
	/// true; absolute inputs come back normalised. Otherwise the path is returned untouched.
	/// </summary>
	internal static string ToAbsolutePath(string path, bool resolve = true)
	{
		if (File.Exists(Session.ProjectFile) && resolve)
		{
			return Path.GetFullPath(path, Session.ProjectFolder);
		}

		return path;
	}

	/// <summary>
	/// Mirrors ToAbsolutePath. Without a saved project file, the path is returned as given.
	/// </summary>
	internal static string ToRelativePath(string path)
	{
		if (File.Exists(Session.ProjectFile))
		{
			return Path.GetRelativePath(Session.ProjectFolder, path);
		}

		return path;
	}

	/// <summary>
	/// Same copy as CopyDirectory, but the target itself is not created first. It exists afterwards
	/// only if it already did, or if creating a subdirectory inside it created it.
	/// </summary>
	internal static void CopyDirectoryContents(string source, string target)
	{
		string[] directories = Directory.GetDirectories(source, "*", SearchOption.AllDirectories);
		for (var i = 0; i < directories.Length; i++)
		{
			Directory.CreateDirectory(directories[i].Replace(source, target));
		}

		string[] files = Directory.GetFiles(source, "*.*", SearchOption.AllDirectories);
		for (var i = 0; i < files.Length; i++)
		{
			string file = files[i];
			File.Copy(file, file.Replace(source, target), true);
		}
	}

	/// <summary>
	/// Returns whether a file was deleted. A directory at the path counts as absent.
	/// </summary>
	public static bool DeleteIfExists(string path)
	{
		if (File.Exists(path))
		{
			File.Delete(path);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Sums file sizes recursively. A missing folder gives 0, and an exception during the walk
	/// returns the total reached so far, or 0 if listing fails.
	/// </summary>
	public static long GetDirectorySize(string folder)
	{
		long num = 0L;
		if (!Directory.Exists(folder))
		{
			return 0L;
		}

		try
		{
			string[] array = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories);
			for (var i = 0; i < array.Length; i++)
			{
				string file = array[i];
				num += new FileInfo(file).Length;
			}
		}
		catch (Exception)
		{
		}

		return num;
	}

	/// <summary>
	/// Removes only "*.tor-history" files last written more than the given number of days before
	/// now, in local time. Per-file IOExceptions are skipped. Any other exception, such as a
	/// cancelled recycle under UICancelOption.ThrowException, stops the loop and is logged.
	/// </summary>
	public static void DeleteOldHistory(string folder, int days = 45, bool recycle = false)
	{
		if (!Directory.Exists(folder))
		{
			return;
		}

		try
		{
			string[] array = Directory.GetFiles(folder, "*.tor-history", SearchOption.AllDirectories);
			for (var i = 0; i < array.Length; i++)
			{
				string file = array[i];
				try
				{
					if (File.GetLastWriteTime(file) >= DateTime.Now.AddDays(-days))
					{
						continue;
					}

					if (recycle)
					{
						FileSystem.DeleteFile(file, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin,
							UICancelOption.ThrowException);
					}
					else
					{
						File.Delete(file);
					}
				}
				catch (IOException)
				{
				}
			}
		}
		catch (Exception exception)
		{
			Log.Error(
				"Error deleting old cache files. This is not a technical issue, but it will not auto-clear the files like it should.");
			Log.Error(FileHelper.Anonymize(exception.ToString()));
		}
	}

	/// <summary>
	/// The list is walked in reverse so that, with parents listed before their subdirectories,
	/// children are checked first. A parent emptied by those deletions can then be removed too. The
	/// starting folder itself is never deleted.
	/// </summary>
	public static void DeleteEmptyDirectories(string folder)
	{
		if (!Directory.Exists(folder))
		{
			return;
		}

		string[] array = Directory.GetDirectories(folder, "*.*", SearchOption.AllDirectories);
		for (var i = array.Length - 1; i >= 0; i--)
		{
			string directory = array[i];
			if (Directory.GetFileSystemEntries(directory).Length == 0)
			{
				Directory.Delete(directory);
			}
		}
	}

	/// <summary>
	/// Returns the MD5 digest as 32 lowercase hex characters without dashes. Equal text always
	/// gives an equal hash.
	/// </summary>
	public static string GetHash(string text)
	{
		using (MD5 mD = MD5.Create())
		{
			byte[] bytes = Encoding.Default.GetBytes(text);
			return BitConverter.ToString(mD.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
		}
	}

	/// <summary>
	/// Null and empty paths count as missing, so ExistingDirectoryOr returns the fallback for them.
	/// </summary>
	public static bool IsMissingDirectory(string path)
	{
		if (!string.IsNullOrEmpty(path))
		{
			return !Directory.Exists(path);
		}

		return true;
	}

	public static string ExistingDirectoryOr(this string path, string fallback)
	{
		if (!IsMissingDirectory(path))
		{
			return path;
		}

		return fallback;
	}

	public static string WithoutExtension(this string s)
	{
		return Path.GetFileNameWithoutExtension(s);
	}

	/// <summary>
	/// Uses local time. "hh" is the 12-hour clock, and "tt" appends the culture's AM/PM designator.
	/// </summary>
	public static string GetTimestamp()
	{
		return DateTime.Now.ToString("yyyyMMdd-hhmmsstt");
	}

	/// <summary>
	/// If serialization fails, ToJson returns null and nothing is written. IO errors are logged as
	/// fatal and rethrown. Any other error, such as denied access, is logged and swallowed.
	/// </summary>
	internal static void SaveJson(string path, object obj)
	{
		try
		{
			string json = ToJson(obj);
			if (json != null)
			{
				File.WriteAllText(path, json);
			}
		}
		catch (IOException ex)
		{
			Log.Fatal(FileHelper.Anonymize(ex.ToString()));
			throw;
		}
		catch (Exception ex)
		{
			Log.Error(FileHelper.Anonymize(ex.ToString()));
		}
	}

	/// <summary>
	/// Returns null instead of throwing, so callers must check for it.
	/// </summary>
	internal static string ToJson(object obj)
	{
		try
		{
			return JsonConvert.SerializeObject(obj, JsonSettings);
		}
		catch (Exception ex)
		{
			Log.Error(ex.Message);
		}

		return null;
	}

	/// <summary>
	/// Has no error handling, so serialization and IO exceptions reach the caller.
	/// </summary>
	internal static void SaveJsonFull(string path, object obj)
	{
		File.WriteAllText(path, ToJsonFull(obj));
	}

	internal static string ToJsonFull(object obj)
	{
		return JsonConvert.SerializeObject(obj, JsonSettings2);
	}

	internal static string ToJsonCompact(object obj)
	{
		return JsonConvert.SerializeObject(obj, JsonSettings3);
	}

	/// <summary>
	/// Returns the result boxed as object, so callers cast it. The null-forgiving operator does not
	/// stop a null result.
	/// </summary>
	internal static object FromJsonCompact<T>(string json)
	{
		return JsonConvert.DeserializeObject<T>(json, JsonSettings3)!;
	}

	/// <summary>
	/// The source may be JSON text or a file path. It is parsed as text when it looks like JSON, is
	/// 260 or more characters long, or names no existing path; otherwise the file is read. A null
	/// result is thrown so that it lands in the general catch. Any failure returns the fallback.
	/// </summary>
	internal static object LoadJson<T>(string source, T fallback)
	{
		try
		{
			var obj = JsonConvert.DeserializeObject<T>(LooksLikeJson(source) || source.Length >= 260 || !System.IO.Path.Exists(source) ?  source :  File.ReadAllText(source), JsonSettings);
			if (obj is null)
			{
				throw new NullReferenceException();
			}

			return obj;
		}
		catch (PathTooLongException)
		{
			var obj = JsonConvert.DeserializeObject<T>(source, JsonSettings);
			if (obj is null)
			{
				throw new NullReferenceException();
			}

			return obj;
		}
		catch (Exception ex)
		{
			Log.Debug($"Error reading the following file, file deserialization canceled for:\r\n{(File.Exists(source) ? source : "null")}");
			Log.Error(FileHelper.Anonymize(ex.ToString()));
			Log.Debug("Falling back to supplied object.");
		}

		return fallback;
	}

	/// <summary>
	/// Looks only at the first non-whitespace token. For example, "  [1,2]" is accepted and
	/// "C:\maps\a.json" is not. A leading digit or "-" counts as a JSON number, so a relative path
	/// starting with a digit is also accepted.
	/// </summary>
	private static bool LooksLikeJson(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return false;
		}

		text = text.TrimStart();
		if (!text.StartsWith("{") && !text.StartsWith("[") && !text.StartsWith("\"") &&
		    !text.StartsWith("-") && !char.IsDigit(text[0]) && !text.StartsWith("true") &&
		    !text.StartsWith("false") && !text.StartsWith("null"))
		{
			return false;
		}

		return true;
	}
}
