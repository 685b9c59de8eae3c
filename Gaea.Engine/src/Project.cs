/*
 * Provides the sanitizer's entry point, message output and shared identity names, plus path
 * helpers that find an unused file or folder name by repeatedly bumping a number in the name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal static partial class JsonReferenceSanitizer
{
   /// <summary>
   /// Receives progress and recovery messages, and Write discards them while it is unset. Being
   /// static, it is shared by every cleaning run.
   /// </summary>
   public static Action<string> MessageSink { get; set; }

   internal static void CleanDocument(JToken metadataToken)
   {
      // Non-object tokens are left untouched.
      if (metadataToken is not JObject metadata)
         return;

      // A fresh flattener per call keeps caches and recovery lists from leaking between documents.
      ReferenceFlattener builder = new(metadata);
      builder.Flatten();
   }

   internal static bool IsBlank(string typeName)
   {
      // Empty, whitespace-only and the dummy type name all count as blank. The dummy comparison is
      // exact and case-sensitive.
      return string.IsNullOrWhiteSpace(typeName) || typeName == DummyTypeName;
   }

   internal static string FormatJson(string jsonText)
   {
      if (string.IsNullOrWhiteSpace(jsonText))
         return string.Empty;

      // Text that fails to parse is returned unchanged instead of throwing.
      try
      {
         return JToken.Parse(jsonText).ToString(Formatting.Indented);
      }
      catch
      {
         return jsonText;
      }
   }

   private static void Write(string message)
   {
      MessageSink?.Invoke(message);
   }

   private const string RecoveredDataFieldName = "RecoveredData";
   private const string DummyTypeName = "DalsaTec.Gaea.Nodes.Dummy, Gaea.Nodes";
   /// <summary>
   /// Matched case-insensitively by IsProtected and ReplaceSourcedData.
   /// </summary>
   private static readonly HashSet<string> RuntimeIdentityNames = new(StringComparer.OrdinalIgnoreCase)
   {
      ResourceStrings.LookupString(17894),
      ResourceStrings.LookupString(18484),
      ResourceStrings.LookupString(20337),
      ResourceStrings.LookupString(20328),
      ResourceStrings.LookupString(20327),
      ResourceStrings.LookupString(20638),
      ResourceStrings.LookupString(20628),
      ResourceStrings.LookupString(21512),
      ResourceStrings.LookupString(21504)
   };
}

internal static class UniqueFilePathNamer
{
   internal static string GetUniquePath(string path, bool isFile = false)
   {
      if (isFile)
      {
         return GetUniqueFilePath(path);
      }

      return GetUniqueDirectoryPath(path);
   }

   internal static string GetUniqueFilePath(string file)
   {
      if (!File.Exists(file))
         return file;

      string dir = Path.GetDirectoryName(file);
      string ext = Path.GetExtension(file);
      string name = Path.GetFileNameWithoutExtension(file);
      string path;

      // Each iteration bumps the previous candidate, so the number keeps rising until no file
      // exists at that path. A null directory, as for a root path, is treated as empty.
      do
      {
         name = BumpNumericSuffix(name);
         path = Path.Combine(dir ?? "", $"{name}{ext}");
      } while (File.Exists(path));

      return path;
   }

   internal static string GetUniqueDirectoryPath(string folder)
   {
      if (!Directory.Exists(folder))
         return folder;

      // The trailing separator is trimmed so that GetFileName returns the last folder name rather
      // than an empty string.
      string path = Path.TrimEndingDirectorySeparator(folder);
      string folderDir = Path.GetDirectoryName(path);
      string folderName = Path.GetFileName(path);
      string curPath;

      do
      {
         folderName = BumpNumericSuffix(folderName);
         curPath = Path.Combine(folderDir ?? "", folderName);
      } while (Directory.Exists(curPath));

      return curPath;
   }

   internal static string BumpNumericSuffix(string file)
   {
      Match match = LastNumberRegex.Match(file);

      // With no match, a fixed looked-up suffix is appended instead of incrementing.
      if (!match.Success)
         return file + ResourceStrings.LookupString(18572);

      string numberStr = match.Value;
      // Only the text before the match is kept as the prefix, so anything after the matched text
      // is dropped. A match that does not parse as a long, such as one beyond its range, also
      // falls back to the suffix.
      string beginning = file[..match.Index];

      if (!long.TryParse(numberStr, out long number))
         return file + ResourceStrings.LookupString(18572);

      number++;

      return beginning + number.ToString($"{ResourceStrings.LookupString(18608)}{numberStr.Length}");
   }

   private static readonly Regex LastNumberRegex = new(ResourceStrings.LookupString(19464), RegexOptions.Compiled);
}
