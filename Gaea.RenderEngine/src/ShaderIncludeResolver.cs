/*
 * Expands a shader's quoted include lines recursively into one source string, loaded through a
 * shared embedded-resource provider. Resolve normalizes the root path and creates per-call state,
 * then ExpandText reads line by line, resolves each include against the including file's directory
 * and recurses. The state records headers already expanded, so one reached twice contributes text
 * once. It also records the files on the current recursion path, so a cycle is reported with its
 * chain.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Gaea.RenderEngine.Rendering;

/// <summary>
/// Expands shader include directives before GLSL compilation.
/// </summary>
internal static class ShaderIncludeResolver
{
    private static readonly EmbeddedShaderSourceProvider _sources =
        new EmbeddedShaderSourceProvider("Gaea.Viewport.Shader.");

    /// <summary>
    /// Only whole lines with a double-quoted target match; angle-bracket includes or lines with
    /// trailing text are copied through unchanged as ordinary lines.
    /// </summary>
    private static readonly Regex _includePattern =
        new Regex(@"^\s*#include\s+""([^""]+)""\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Loads a shader and expands all nested include directives.
    /// </summary>
    internal static string Resolve(string shaderPath)
    {
        string normalizedRoot = NormalizePath(shaderPath);
        IncludeState context = new IncludeState();
        return ExpandText(normalizedRoot, context, true);
    }

    /// <summary>
    /// Expands one shader source; included shaders are expanded at most once.
    /// </summary>
    private static string ExpandText(string shaderPath, IncludeState context, bool isRootShader)
    {
        // The root is never added to SeenFiles, so a header that includes it back is caught by the
        // active-path check instead of being silently skipped.
        if (!isRootShader)
        {
            if (context.ActiveFiles.Contains(shaderPath))
            {
                throw new InvalidOperationException(
                    "Circular shader include detected." +
                    Environment.NewLine +
                    BuildIncludeChain(context.IncludeStack, shaderPath));
            }

            // A header already expanded anywhere earlier in this call yields empty text, so its
            // declarations appear once.
            if (context.SeenFiles.Contains(shaderPath))
            {
                return string.Empty;
            }

            context.SeenFiles.Add(shaderPath);
        }
        else if (context.ActiveFiles.Contains(shaderPath))
        {
            throw new InvalidOperationException(
                "Circular shader include detected." +
                Environment.NewLine +
                BuildIncludeChain(context.IncludeStack, shaderPath));
        }

        context.ActiveFiles.Add(shaderPath);
        context.IncludeStack.Add(shaderPath);

        try
        {
            string text = _sources.LoadText(shaderPath);
            if (isRootShader && ContainsPragmaOnce(text))
            {
                throw new InvalidOperationException(
                    "#pragma once is supported only in headers included by another shader: " +
                    shaderPath);
            }

            StringBuilder builder = new StringBuilder();
            using StringReader reader = new StringReader(text);

            while (true)
            {
                string? line = reader.ReadLine();
                if (line == null)
                {
                    break;
                }

                Match match = _includePattern.Match(line);
                if (!match.Success)
                {
                    builder.AppendLine(line);
                    continue;
                }

                string includeTarget = match.Groups[1].Value;
                string includePath =
                    ResolveIncludePath(shaderPath, includeTarget);

                string expanded =
                    ExpandText(includePath, context, false);

                // Each expanded line ends with a line break from AppendLine, so the include line
                // is replaced cleanly; a skipped header adds nothing.
                builder.Append(expanded);
            }

            return builder.ToString();
        }
        catch (Exception exception)
            when (!(exception is InvalidOperationException))
        {
            // InvalidOperationException passes through untouched, so cycle, missing-file and inner
            // wrapped errors keep their original message; other failures are wrapped once with the
            // path being expanded.
            throw new InvalidOperationException(
                "Failed to expand shader: " + shaderPath +
                " -> " + exception.Message,
                exception);
        }
        finally
        {
            // Popping in finally keeps the active set and stack matched even when expansion
            // throws, and lets a sibling include the same file without a false cycle; SeenFiles is
            // left as is.
            context.ActiveFiles.Remove(shaderPath);
            context.IncludeStack.RemoveAt(
                context.IncludeStack.Count - 1);
        }
    }

    /// <summary>
    /// Detects the include guard directive.
    /// </summary>
    private static bool ContainsPragmaOnce(string text)
    {
        using StringReader reader = new StringReader(text);

        while (true)
        {
            string? line = reader.ReadLine();
            if (line == null)
            {
                return false;
            }

            if (Regex.IsMatch(line, @"^\s*#pragma\s+once\s*$"))
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Resolves an include path relative to the shader that contains it.
    /// </summary>
    private static string ResolveIncludePath(string includingShader, string includeTarget)
    {
        string includingDirectory = GetDirectoryPath(includingShader);
        string combinedPath;

        // A file at the top level has no directory, so the target is used as is; e.g.
        // "terrain/main.frag" with "../common/noise.glsl" combines to
        // "terrain/../common/noise.glsl" and normalizes to "common/noise.glsl".
        if (string.IsNullOrEmpty(includingDirectory))
        {
            combinedPath = includeTarget;
        }
        else
        {
            combinedPath = includingDirectory + "/" + includeTarget;
        }

        return NormalizePath(combinedPath);
    }

    /// <summary>
    /// Returns the directory portion of a normalized shader path.
    /// </summary>
    private static string GetDirectoryPath(string shaderPath)
    {
        string normalized = shaderPath.Replace('\\', '/');
        int index = normalized.LastIndexOf('/');

        if (index < 0)
        {
            return string.Empty;
        }

        return normalized.Substring(0, index);
    }

    /// <summary>
    /// Normalizes embedded shader paths using forward slashes.
    /// </summary>
    private static string NormalizePath(string shaderPath)
    {
        string[] parts = shaderPath
            .Replace('\\', '/')
            .Split('/');

        List<string> normalizedParts = new List<string>();

        foreach (string part in parts)
        {
            // Empty segments are dropped, so "a//b" and a leading slash both collapse, which keeps
            // a target such as "/x.glsl" relative to the including directory.
            if (string.IsNullOrEmpty(part) || part == ".")
            {
                continue;
            }

            if (part == "..")
            {
                // A ".." with nothing left to pop would leave the root, e.g. "../x.glsl" from a
                // top-level shader.
                if (normalizedParts.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Shader path escapes the project root: " + shaderPath);
                }

                normalizedParts.RemoveAt(normalizedParts.Count - 1);
                continue;
            }

            normalizedParts.Add(part);
        }

        return string.Join("/", normalizedParts);
    }

    /// <summary>
    /// Formats a readable include chain for diagnostics.
    /// </summary>
    private static string BuildIncludeChain(List<string> activeChain, string currentShader)
    {
        StringBuilder builder = new StringBuilder();
        // Starting at the repeated file shows only the loop: stack [main, a, b] with current "a"
        // prints a, b, a.
        int start = activeChain.IndexOf(currentShader);

        if (start < 0)
        {
            start = 0;
        }

        for (int index = start; index < activeChain.Count; index++)
        {
            builder.Append("  ");
            builder.AppendLine(activeChain[index]);
        }

        builder.Append("  ");
        builder.AppendLine(currentShader);

        return builder.ToString();
    }

    /// <summary>
    /// Tracks include state for one shader expansion operation.
    /// </summary>
    private sealed class IncludeState
    {
        /// <summary>
        /// SeenFiles holds every header expanded so far in this call; ActiveFiles and IncludeStack
        /// hold the current recursion path, the set for lookup and the list for ordered
        /// diagnostics.
        /// </summary>
        public HashSet<string> SeenFiles
        {
            get { return _seenFiles; }
        }

        public HashSet<string> ActiveFiles
        {
            get { return _activeFiles; }
        }

        public List<string> IncludeStack
        {
            get { return _includeStack; }
        }

        /// <summary>
        /// Both sets ignore case, so paths differing only in letter case count as the same file for
        /// deduplication and cycle checks.
        /// </summary>
        private readonly HashSet<string> _seenFiles =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly HashSet<string> _activeFiles =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly List<string> _includeStack = new List<string>();
    }
}
