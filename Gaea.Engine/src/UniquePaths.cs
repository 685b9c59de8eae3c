/*
 * Finds a free file or folder path by applying AppendCounter to the name part again and again,
 * checking the file system after each attempt until nothing exists at the candidate. A path that
 * is already free comes back unchanged.
 */
using System.IO;
using System.Text.RegularExpressions;

/// <summary> Utility functions to find file and directory paths that are not taken yet </summary>
internal static class UniquePaths
{
	/// <summary>
	/// If the path already exists, add or increment a counter in its name until it is free.
	/// </summary>
	/// <param name="path">Path to the file or directory</param>
	/// <param name="isFile">If true, the path is a file; otherwise it is a directory and is stripped of trailing separators</param>
	/// <returns>The new path or the original path</returns>
	internal static string GetUniquePath(string path, bool isFile = false)
	{
		if (!isFile)
		{
			return GetUniqueDirectoryPath(path);
		}
		return GetUniqueFilePath(path);
	}
	/// <summary>
	/// If the file already exists, add or increment a counter in its name until it is free.
	/// </summary>
	/// <param name="path">Path to the file</param>
	/// <returns>The new file path or the original file path</returns>
	internal static string GetUniqueFilePath(string path)
	{
		if (!File.Exists(path))
		{
			return path;
		}
		string? directoryName = Path.GetDirectoryName(path);
		// The extension is kept apart, so the counter goes into the name before it and the
		// extension is added back after.
		string extension = Path.GetExtension(path);
		string text = Path.GetFileNameWithoutExtension(path);
		string path2;
		do
		{
			// Each attempt builds on the previous one, so the counter keeps increasing rather than
			// repeating.
			text = AppendCounter(text);
			// A path with no directory part is combined with an empty string, giving a bare name.
			string path3 = directoryName ?? "";
			path2 = Path.Combine(path3, text + extension);
		}
		while (File.Exists(path2));
		return path2;
	}
	/// <summary>
	/// If the directory already exists, add or increment a counter in its name until it is free.
	/// </summary>
	/// <param name="path">Path to the Directory</param>
	/// <returns>The new dir path or the original dir path</returns>
	internal static string GetUniqueDirectoryPath(string path)
	{
		if (!Directory.Exists(path))
		{
			return path;
		}
		// The trailing separator is trimmed so GetFileName returns the folder name instead of an
		// empty string.
		string text = Path.TrimEndingDirectorySeparator(path);
		string? directoryName = Path.GetDirectoryName(text);
		string fileName = Path.GetFileName(text);
		string path2;
		do
		{
			fileName = AppendCounter(fileName);
			string path3 = directoryName ?? "";
			path2 = Path.Combine(path3, fileName);
		}
		while (Directory.Exists(path2));
		return path2;
	}
	/// <summary>
	/// Increments the counter in a file or directory name, or adds one if there is none.
	/// </summary>
	/// <param name="fileName">The file or directory name.</param>
	/// <returns>The name with the counter incremented or added to it.</returns>
	internal static string AppendCounter(string fileName)
	{
		// Whatever the pattern matches is treated as the counter's digits.
		Match match = CounterPattern.Match(fileName);
		if (!match.Success)
		{
			return fileName + StringTable.Lookup(32522);
		}
		string value = match.Value;
		string text = fileName.Substring(0, match.Index);
		long result;
		// A match that does not fit in a long falls back to plain appending.
		if (!long.TryParse(value, out result))
		{
			return fileName + StringTable.Lookup(32522);
		}
		result += 1;
		string str = text;
		// Only the text before the match is kept, so anything after the matched counter is
		// dropped. The incremented number is formatted using the matched text's length.
		return str + result.ToString($"{StringTable.Lookup(32574)}{value.Length}");
	}
	private static readonly Regex CounterPattern = new Regex(StringTable.Lookup(32576), (RegexOptions)NumericConstants.gnd(29));
}
