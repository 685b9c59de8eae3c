/*
 * Turns a raw export path into a concrete folder path. ReplaceTokens fills looked-up tokens,
 * matched ignoring case, from the shared ExportContext and the environment, and
 * ResolveBuildsRelativePath roots paths led by '|' or ';' under the builds folder.
 * ResolveNumberToken and ResolveUniqueFolder pick a folder name not yet on disk, so earlier output
 * is kept, and the static BuildOutputPath adds node and port subfolders. Only those first two
 * methods read the context.
 */
using EngineSession = global::ProjectSession;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

internal sealed class OutputPathResolver
{
    private ExportContext context;

    /// <summary>
    /// Eight strings from the string table, filled once by the static constructor.
    /// </summary>
    internal static string[] ReservedNames;

    private bool isPrepared;

    public OutputPathResolver(ExportContext context)
    {
        this.context = context;
    }

    /// <summary>
    /// Turns the context's output name into the output folder, in the order the header gives:
    /// builds-relative rooting, tokens, then a numbered and a unique folder name. Marks the
    /// resolver prepared.
    /// </summary>
    public string ResolveOutputFolder()
    {
        var path = ResolveUniqueFolder(ResolveNumberToken(ReplaceTokens(ResolveBuildsRelativePath(context.OutputName))));
        IsPrepared = true;
        return path;
    }

    public bool IsPrepared
    {
        get
        {
            return isPrepared;
        }
        private set
        {
            isPrepared = value;
        }
    }

    /// <summary>
    /// A path beginning with the looked-up prefix is returned as is, whatever its first character.
    /// So is one not starting with '|' or ';'. Otherwise all leading '|' and ';' are trimmed and
    /// the rest goes under the builds directory, so ";;out" becomes Path.Combine(buildsDir, "out").
    /// </summary>
    string ResolveBuildsRelativePath(string path)
    {
        char[] dir = { '|', ';' };
        string result;
        if (path.StartsWith(StringTable.Lookup(14589), StringComparison.OrdinalIgnoreCase))
        {
            result = path;
        }
        else if (!path.StartsWith('|') && !path.StartsWith(';'))
        {
            result = path;
        }
        else
        {
            // Directory.Exists is false for a missing or null directory, so such a context falls
            // back to the global builds path.
            result = Path.Combine((!Directory.Exists(context.BuildsDirectory)) ? DalsaTec.Gaea.Paths.Builds : context.BuildsDirectory, path.TrimStart(dir));
        }
        return result;
    }

    string ReplaceTokens(string path)
    {
        // Values are taken once per call, with fallbacks for a non-Region portion and a null
        // directory name. StartTime is fixed in the context, while the timestamp comes from
        // FileUtils each call. Replacements run in turn on the running text, so text inserted by
        // one key is scanned for later keys.
        Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.Lookup(14437)] = Path.GetDirectoryName(context.SourceFilePath) ?? string.Empty,
            [StringTable.Lookup(14734)] = DalsaTec.Gaea.Paths.Builds,
            [StringTable.Lookup(14727)] = ((object)context.Portion as Region)?.Name ?? StringTable.Lookup(14901),
            [StringTable.Lookup(14926)] = context.Seed.ToString(StringTable.Lookup(14962)),
            [StringTable.Lookup(15852)] = FileUtils.GetTimestampString(),
            [StringTable.Lookup(15632)] = Path.GetFileNameWithoutExtension(context.SourceFilePath),
            [StringTable.Lookup(15675)] = Environment.UserName,
            [StringTable.Lookup(15670)] = Environment.UserDomainName,
            [StringTable.Lookup(15708)] = Environment.MachineName,
            [StringTable.Lookup(15690)] = context.StartTime.ToString(StringTable.Lookup(15681)),
            [StringTable.Lookup(15742)] = context.StartTime.ToString(StringTable.Lookup(15724)),
            [StringTable.Lookup(16025)] = context.TargetResolution.X.ToString(StringTable.Lookup(16039))
        };
        string result = path;
        foreach (var item in dictionary)
        {
            string key = item.Key;
            string value = item.Value;
            result = result.Replace(key, value, StringComparison.OrdinalIgnoreCase);
        }
        return result;
    }

    /// <summary>
    /// Only the segment holding the token, bounded by the nearest '|' or ';' on each side, is
    /// numbered. The prefix is joined to it, and the tail, separator included, is appended after
    /// the existence check. If the folders for 0 and 1 exist and 2 does not, the candidate for 2 is
    /// returned. No token leaves the path unchanged, and a second token throws.
    /// </summary>
    static string ResolveNumberToken(string path)
    {
        int tokenIndex = path.IndexOf(StringTable.Lookup(15982), StringComparison.OrdinalIgnoreCase);
        if (tokenIndex < 0)
        {
            return path;
        }
        if (path.IndexOf(StringTable.Lookup(15982), tokenIndex + StringTable.Lookup(15982).Length, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            throw new InvalidOperationException($"Path {path} contains multiple {StringTable.Lookup(15982)} tokens.");
        }
        int separatorBefore = path.LastIndexOfAny(new char[] { '|', ';' }, tokenIndex);
        int separatorAfter = path.IndexOfAny(new char[] { '|', ';' }, tokenIndex + StringTable.Lookup(15982).Length);
        string prefix = ((separatorBefore < 0) ? string.Empty : path[..separatorBefore]);
        string segment;
        string tail;
        if (separatorAfter < 0)
        {
            segment = path[(separatorBefore + 1)..];
            tail = string.Empty;
        }
        else
        {
            segment = path[(separatorBefore + 1)..separatorAfter];
            tail = path[separatorAfter..];
        }
        // Stops after 2620 tries, 0 through 2619, then throws an IOException.
        for (int i = 0; i <= 2619; i++)
        {
            string numbered = segment.Replace(StringTable.Lookup(15982), i.ToString(StringTable.Lookup(228)), StringComparison.OrdinalIgnoreCase);
            string candidate = (string.IsNullOrEmpty(prefix) ? numbered : Path.Combine(prefix, numbered));
            if (!Directory.Exists(candidate))
            {
                return candidate + tail;
            }
        }
        throw new IOException(StringTable.Lookup(452) + path + StringTable.Lookup(267));
    }

    /// <summary>
    /// Runs only when the looked-up marker is present. Three looked-up strings are stripped and
    /// trailing '|' and ';' trimmed. A looked-up name is then joined on, and that name is passed
    /// through FileUtils.ResolveFilePath until the folder does not exist.
    /// </summary>
    static string ResolveUniqueFolder(string path)
    {
        if (!path.Contains(StringTable.Lookup(365), StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }
        string folder = path.Replace(StringTable.Lookup(357), string.Empty, StringComparison.OrdinalIgnoreCase).Replace(StringTable.Lookup(607), string.Empty, StringComparison.OrdinalIgnoreCase).Replace(StringTable.Lookup(365), string.Empty, StringComparison.OrdinalIgnoreCase)
            .TrimEnd(new char[] { '|', ';' });
        string name = StringTable.Lookup(45563);
        string candidate = Path.Combine(folder, name);
        while (Directory.Exists(candidate))
        {
            name = FileUtils.ResolveFilePath(name, false);
            candidate = Path.Combine(folder, name);
        }
        return candidate;
    }

    /// <summary>
    /// Both names are sanitized, then the layout follows the current build's OrganizeFiles, and an
    /// unknown value gets one node subfolder. With NodeAndPortSubFolder on Windows, node
    /// "Erosion:1" gives path/Erosion_1/port.
    /// </summary>
    public static string BuildOutputPath(string path, string modifierName, string portName)
    {
        modifierName = SanitizeName(modifierName);
        portName = SanitizeName(portName);
        var output = EngineSession.CurrentBuildDefinition.Output;
        return (output.OrganizeFiles switch
        {
            OrganizeFiles.None => path, 
            OrganizeFiles.NodeSubFolder => Path.Combine(path, modifierName), 
            OrganizeFiles.NodeAndPortSubFolder => Path.Combine(path, modifierName, portName), 
            _ => Path.Combine(path, modifierName), 
        });
        static string SanitizeName(string input)
        {
            // Blank names get a looked-up default; Trim runs after replacement, so surrounding
            // spaces go but '_' stays.
            if (string.IsNullOrWhiteSpace(input))
            {
                return StringTable.Lookup(781);
            }
            char[] invalidChars = Path.GetInvalidFileNameChars();
            return new string(input.Select((char c) => (!invalidChars.Contains(c)) ? c : '_').ToArray()).Trim();
        }
    }

    static OutputPathResolver()
    {
        ReservedNames = new string[8]
        {
            StringTable.Lookup(831),
            StringTable.Lookup(1217),
            StringTable.Lookup(1076),
            StringTable.Lookup(1150),
            StringTable.Lookup(1438),
            StringTable.Lookup(1442),
            StringTable.Lookup(1326),
            StringTable.Lookup(1732)
        };
    }
}
