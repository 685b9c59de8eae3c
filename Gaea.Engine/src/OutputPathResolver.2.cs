/*
 * Turns a configured output path into a concrete folder path for one build, using values from a
 * BuildContext2. ResolveRootedPath re-roots paths that begin with either of two characters under
 * the output directory or Paths.Builds, and ExpandTokens substitutes project, build, user, machine
 * and time values for tokens. ResolveCounterToken and ResolveUniqueFolder choose a folder name not
 * yet on disk, and BuildOutputPath adds node and port subfolders as the current build definition
 * asks. Instance methods read the context given to the constructor; the static ones depend on
 * their arguments, the file system and the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

internal sealed class OutputPathResolver
{
    private BuildContext2 context;

    /// <summary>
    /// Filled once by the static constructor.
    /// </summary>
    internal static string[] ReservedNames;
    private bool isPathResolved;

    public OutputPathResolver(BuildContext2 context)
    {
        this.context = context;
    }

    /// <summary>
    /// Public read, private write: only code inside this class can change the flag.
    /// </summary>
    public bool IsPathResolved
    {
        get
        {
            return isPathResolved;
        }
        private set
        {
            isPathResolved = value;
        }
    }

    /// <summary>
    /// Three outcomes: a path starting with the prefix string at LookupString(5799) is returned
    /// unchanged; a path starting with neither character is returned unchanged; otherwise leading
    /// runs of both characters are trimmed and the rest is joined to the output directory, or to
    /// Paths.Builds when that directory doesn't exist at call time.
    /// </summary>
    private string ResolveRootedPath(string path)
    {
        if (path.StartsWith(ResourceStrings.LookupString(5799), (StringComparison)ResourceArrays.GetInt32(2)))
        {
            return path;
        }
        if (!path.StartsWith((char)ResourceArrays.GetInt32(108)) && !path.StartsWith((char)ResourceArrays.GetInt32(85)))
        {
            return path;
        }
        // Directory.Exists returns false for a null or empty path, so an unset OutputDirectory
        // also falls back to Paths.Builds.
        string root = System.IO.Directory.Exists(context.OutputDirectory) ? context.OutputDirectory : Paths.Builds;
        return System.IO.Path.Combine(root, path.TrimStart(new[] { (char)ResourceArrays.GetInt32(108), (char)ResourceArrays.GetInt32(85) }));
    }

    /// <summary>
    /// Each call builds the token table afresh from the context and environment, then replaces
    /// every token in turn; a Portion that is null or not a Region gets a fallback name.
    /// </summary>
    private string ExpandTokens(string path)
    {
        // Keys match case-insensitively, and indexer-style initialization lets a later entry with
        // an equal key replace an earlier one instead of throwing.
        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [ResourceStrings.LookupString(5855)] = System.IO.Path.GetDirectoryName(context.ProjectPath) ?? string.Empty,
            [ResourceStrings.LookupString(5828)] = Paths.Builds,
            [ResourceStrings.LookupString(5876)] = ((object)context.Portion as Region)?.Name ?? ResourceStrings.LookupString(5860),
            [ResourceStrings.LookupString(5654)] = context.BuildIndex.ToString(ResourceStrings.LookupString(5633)),
            [ResourceStrings.LookupString(5637)] = IoHelpers.GetTimestamp(),
            [ResourceStrings.LookupString(5681)] = System.IO.Path.GetFileNameWithoutExtension(context.ProjectPath),
            [ResourceStrings.LookupString(5727)] = System.Environment.UserName,
            [ResourceStrings.LookupString(5711)] = System.Environment.UserDomainName,
            [ResourceStrings.LookupString(5757)] = System.Environment.MachineName,
            [ResourceStrings.LookupString(5738)] = context.StartTime.ToString(ResourceStrings.LookupString(5735)),
            [ResourceStrings.LookupString(6032)] = context.StartTime.ToString(ResourceStrings.LookupString(6039)),
            [ResourceStrings.LookupString(6061)] = context.TargetResolution.X.ToString(ResourceStrings.LookupString(6098))
        };

        // Replacements run one after another on the same string, so text inserted by one value can
        // itself be matched by a later token.
        foreach (KeyValuePair<string, string> keyValuePair in tokens)
        {
            string token;
            string value;
            (token, value) = (keyValuePair.Key, keyValuePair.Value);
            path = path.Replace(token, value, (StringComparison)ResourceArrays.GetInt32(20));
        }

        return path;
    }

    /// <summary>
    /// Allows exactly one counter token; a second occurrence throws InvalidOperationException. The
    /// path is split around the component holding the token, and counters from 1 up to the limit at
    /// ResourceArrays.GetInt32(2618) are tried until no folder exists for that component. The rest
    /// of the path is appended unchecked, and if every candidate exists an IOException is thrown.
    /// </summary>
    private static string ResolveCounterToken(string path)
    {
        int index = path.IndexOf(ResourceStrings.LookupString(5904), (StringComparison)ResourceArrays.GetInt32(20));
        if (index < 0)
        {
            return path;
        }

        int separatorBefore;
        int separatorAfter;
        string prefix;
        string segment;
        string suffix;
        if (path.IndexOf(ResourceStrings.LookupString(5904), index + ResourceStrings.LookupString(5904).Length, (StringComparison)ResourceArrays.GetInt32(20)) >= 0)
        {
            throw new System.InvalidOperationException($"{ResourceStrings.LookupString(5894)}{path}{ResourceStrings.LookupString(5921)}{ResourceStrings.LookupString(5904)}{ResourceStrings.LookupString(6953)}");
        }

        // LastIndexOfAny searches backward from the token's start; when neither character is found
        // separatorBefore is -1, so prefix is empty and the segment starts at index 0.
        separatorBefore = path.LastIndexOfAny(new[] { (char)ResourceArrays.GetInt32(108), (char)ResourceArrays.GetInt32(85) }, index);
        separatorAfter = path.IndexOfAny(new[] { (char)ResourceArrays.GetInt32(108), (char)ResourceArrays.GetInt32(85) }, index + ResourceStrings.LookupString(5904).Length);
        prefix = separatorBefore >= 0 ? path[..separatorBefore] : string.Empty;
        segment = separatorAfter < 0 ? path[(separatorBefore + 1)..] : path[(separatorBefore + 1)..separatorAfter];
        // suffix keeps the separating character itself, so appending it restores the path.
        // Example: if the folders for counters 1 and 2 exist, the candidate for 3 is returned with
        // the original remainder after it.
        suffix = separatorAfter >= 0 ? path[separatorAfter..] : string.Empty;

        for (int counter = 1; counter <= ResourceArrays.GetInt32(2618); counter += 1)
        {
            string candidateSegment = segment.Replace(ResourceStrings.LookupString(5904), counter.ToString(ResourceStrings.LookupString(7032)), (StringComparison)ResourceArrays.GetInt32(20));
            // Only prefix plus the numbered segment is tested with Directory.Exists, not the full
            // path with suffix.
            string candidate = string.IsNullOrEmpty(prefix) ? candidateSegment : System.IO.Path.Combine(prefix, candidateSegment);
            if (!System.IO.Directory.Exists(candidate))
            {
                return candidate + suffix;
            }
        }

        throw new System.IO.IOException($"{ResourceStrings.LookupString(7038)}{path}{ResourceStrings.LookupString(7301)}");
    }

    /// <summary>
    /// Acts only when the path contains the token at LookupString(7228). It removes that token and
    /// two other strings, trims trailing characters to get a base folder, then appends a fixed
    /// folder name, passing it through IoHelpers.NormalizePath while a folder with that name
    /// exists.
    /// </summary>
    private static string ResolveUniqueFolder(string path)
    {
        if (!path.Contains(ResourceStrings.LookupString(7228), (StringComparison)ResourceArrays.GetInt32(20)))
        {
            return path;
        }

        string baseDirectory = path
            .Replace(ResourceStrings.LookupString(7647), string.Empty, (StringComparison)ResourceArrays.GetInt32(20))
            .Replace(ResourceStrings.LookupString(7630), string.Empty, (StringComparison)ResourceArrays.GetInt32(20))
            .Replace(ResourceStrings.LookupString(7228), string.Empty, (StringComparison)ResourceArrays.GetInt32(20))
            .TrimEnd(new[] { (char)ResourceArrays.GetInt32(108), (char)ResourceArrays.GetInt32(85) });

        string folderName = ResourceStrings.LookupString(7677);
        string candidate = System.IO.Path.Combine(baseDirectory, folderName);

        // The loop ends only when NormalizePath, applied to the previous name, yields a name with
        // no folder on disk.
        while (System.IO.Directory.Exists(candidate))
        {
            folderName = IoHelpers.NormalizePath(folderName, false);
            candidate = System.IO.Path.Combine(baseDirectory, folderName);
        }

        return candidate;
    }

    /// <summary>
    /// Both names are sanitized up front even when the layout uses neither. The layout comes from
    /// ProjectSession.CurrentBuildDefinition.Output, dereferenced without null checks;
    /// OrganizeFiles values not listed get a node subfolder, as NodeSubFolder does.
    /// </summary>
    public static string BuildOutputPath(
        string directory,
        string nodeName,
        string portName)
    {
        nodeName = SanitizeName(nodeName);
        portName = SanitizeName(portName);

        return ProjectSession.CurrentBuildDefinition.Output.OrganizeFiles switch
        {
            OrganizeFiles.None => directory,
            OrganizeFiles.NodeSubFolder => System.IO.Path.Combine(directory, nodeName),
            OrganizeFiles.NodeAndPortSubFolder => System.IO.Path.Combine(directory, nodeName, portName),
            _ => System.IO.Path.Combine(directory, nodeName)
        };
    }

    /// <summary>
    /// Null or blank names become a fallback string. Otherwise each character in
    /// Path.GetInvalidFileNameChars, a set that varies by platform, is swapped for one fixed
    /// character, and the result is trimmed.
    /// </summary>
    private static string SanitizeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return ResourceStrings.LookupString(7449);
        }

        char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();

        return new string(name.Select(c => invalidChars.Contains(c) ? (char)ResourceArrays.GetInt32(17) : c).ToArray()).Trim();
    }

    /// <summary>
    /// The array length and most slot indices come from ResourceArrays; slots not assigned here
    /// keep the default null.
    /// </summary>
    static OutputPathResolver()
    {
        string[] names = new string[ResourceArrays.GetInt32(30)];
        names[0] = ResourceStrings.LookupString(7443);
        names[1] = ResourceStrings.LookupString(7478);
        names[2] = ResourceStrings.LookupString(7488);
        names[ResourceArrays.GetInt32(4)] = ResourceStrings.LookupString(7834);
        names[ResourceArrays.GetInt32(2)] = ResourceStrings.LookupString(8008);
        names[ResourceArrays.GetInt32(20)] = ResourceStrings.LookupString(57503);
        names[ResourceArrays.GetInt32(25)] = ResourceStrings.LookupString(57536);
        names[ResourceArrays.GetInt32(40)] = ResourceStrings.LookupString(57375);
        ReservedNames = names;
    }
}
