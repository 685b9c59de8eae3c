using Gaea.RenderEngine.Rendering;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;

internal static class ShaderIncluder
{
    private static EmbeddedShaderSourceProvider shaderSource =
        new("Gaea.Viewport.Shaders.");

    /// <summary>
    /// Only a line holding nothing but the directive and optional whitespace matches, and the
    /// quoted path cannot contain a quote.
    /// </summary>
    private static readonly Regex includeRegex = new(
        "^\\s*#pragma include \"(?<path>[^\"]+)\"\\s*$",
        RegexOptions.Compiled);

    internal static string ExpandIncludes(string path)
    {
        string normalizedPath = Normalize(path);

        ExpansionState state = new();

        return ExpandIncludes(
            normalizedPath,
            state,
            isRootFile: true);
    }

    private static string ExpandIncludes(
        string path,
        ExpansionState state,
        bool isRootFile)
    {
        if (!isRootFile)
        {
            // The cycle check must come before the visited check, because a file still open is
            // also visited and would otherwise be skipped silently instead of reported.
            if (state.ActiveFiles.Contains(path))
            {
                throw new InvalidOperationException(
                    "Shader include cycle detected." +
                    Environment.NewLine +
                    BuildIncludeChain(state.IncludeStack, path));
            }

            // Once a file has been expanded anywhere in this tree, later includes of it add
            // nothing, which works like an include guard. Comparisons ignore case.
            if (state.VisitedFiles.Contains(path))
            {
                return string.Empty;
            }

            state.VisitedFiles.Add(path);
        }
        else
        {
            if (state.ActiveFiles.Contains(path))
            {
                throw new InvalidOperationException(
                    "Shader include cycle detected." +
                    Environment.NewLine +
                    BuildIncludeChain(state.IncludeStack, path));
            }
        }

        // These entries are undone in finally, so both collections reflect only the current
        // nesting path, even after a throw.
        state.ActiveFiles.Add(path);
        state.IncludeStack.Add(path);

        try
        {
            string source = shaderSource.LoadText(path);

            // Only included files are checked, so the root file keeps its own #version line.
            if (!isRootFile && ContainsVersionDirective(source))
            {
                throw new InvalidOperationException(
                    "Included GLSL files must not contain #version: " + path);
            }

            StringBuilder result = new();

            using StringReader reader = new(source);

            while (true)
            {
                string? line = reader.ReadLine();

                if (line == null)
                {
                    break;
                }

                Match match = includeRegex.Match(line);

                if (!match.Success)
                {
                    result.AppendLine(line);
                    continue;
                }

                string includePath = match.Groups[1].Value;

                string resolvedIncludePath =
                    ResolveIncludePath(path, includePath);

                string included = ExpandIncludes(
                    resolvedIncludePath,
                    state,
                    isRootFile: false);

                // The included text already ends with a line break from its own AppendLine calls,
                // and the directive line itself is dropped.
                result.Append(included);
            }

            return result.ToString();
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            throw new InvalidOperationException(
                "Failed while loading shader file: " +
                path +
                Environment.NewLine +
                ex.Message,
                ex);
        }
        finally
        {
            state.ActiveFiles.Remove(path);
            state.IncludeStack.RemoveAt(state.IncludeStack.Count - 1);
        }
    }

    private static bool ContainsVersionDirective(string source)
    {
        using StringReader reader = new(source);

        while (true)
        {
            string? line = reader.ReadLine();

            if (line == null)
            {
                return false;
            }

            // The \b stops a line like "#versionX" from matching, while leading whitespace is
            // still allowed.
            if (Regex.IsMatch(line, @"^\s*#version\b"))
            {
                return true;
            }
        }
    }

    private static string ResolveIncludePath(
        string currentPath,
        string includePath)
    {
        // For example, "fx/main.frag" including "../common/util.glsl" combines to
        // "fx/../common/util.glsl", which normalizes to "common/util.glsl".
        string currentDirectory = GetDirectory(currentPath);

        string combinedPath;

        if (string.IsNullOrEmpty(currentDirectory))
        {
            combinedPath = includePath;
        }
        else
        {
            combinedPath = currentDirectory + "/" + includePath;
        }

        return Normalize(combinedPath);
    }

    private static string GetDirectory(string path)
    {
        path = path.Replace('\\', '/');

        int lastSlash = path.LastIndexOf('/');

        if (lastSlash < 0)
        {
            return string.Empty;
        }

        return path.Substring(0, lastSlash);
    }

    private static string Normalize(string path)
    {
        string[] rawParts = path
            .Replace('\\', '/')
            .Split('/');

        List<string> parts = new();

        foreach (string rawPart in rawParts)
        {
            // Empty and "." segments drop out, so "/a//./b/" becomes "a/b".
            if (string.IsNullOrEmpty(rawPart) || rawPart == ".")
            {
                continue;
            }

            if (rawPart == "..")
            {
                // ".." removes the previous segment; with none left, the path would climb above
                // the root, so "a/../../x" throws.
                if (parts.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Shader path escapes shader root: " + path);
                }

                parts.RemoveAt(parts.Count - 1);
                continue;
            }

            parts.Add(rawPart);
        }

        return string.Join("/", parts);
    }

    private static string BuildIncludeChain(
        List<string> chain,
        string repeatedPath)
    {
        StringBuilder builder = new();

        // With stack [main, a, b] and repeated path "a", the message lists a, b, then a again. If
        // the path is not on the stack, the whole stack is printed.
        int start = chain.IndexOf(repeatedPath);

        if (start < 0)
        {
            start = 0;
        }

        for (int i = start; i < chain.Count; i++)
        {
            builder.Append("  -> ");
            builder.AppendLine(chain[i]);
        }

        builder.Append("  -> ");
        builder.AppendLine(repeatedPath);

        return builder.ToString();
    }

    private sealed class ExpansionState
    {
        public HashSet<string> VisitedFiles { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> ActiveFiles { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public List<string> IncludeStack { get; } = new();
    }
}
