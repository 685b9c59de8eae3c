/*
 * Builds an embedded resource name from a shader path and returns that resource's full text,
 * reading from the assembly that defines the provider.
 */
using System.IO;

namespace Gaea.RenderEngine.Rendering;

/// <summary>
/// Loads shader source text from an embedded resource root.
/// </summary>
public sealed class EmbeddedShaderSourceProvider
{
    private readonly System.Reflection.Assembly _assembly;
    private readonly string _resourceRoot;

    /// <summary>Creates a provider bound to a resource root.</summary>
    public EmbeddedShaderSourceProvider(string resourceRoot)
    {
        _assembly = typeof(EmbeddedShaderSourceProvider).Assembly;
        _resourceRoot = resourceRoot;
    }

    /// <summary>
    /// Loads the source text for a normalized shader path.
    /// </summary>
    public string LoadText(string shaderPath)
    {
        // Both slash kinds become dots, so the root "Gaea.Viewport.Shader." with
        // "terrain/noise.glsl" gives "Gaea.Viewport.Shader.terrain.noise.glsl"; the root must
        // carry its own trailing dot.
        string resourceName = _resourceRoot + shaderPath.Replace('\\', '.').Replace('/', '.');
        using Stream? stream = _assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            // Lists every resource in the assembly so a mismatched name can be compared by eye in
            // the error message.
            string available = string.Join(Environment.NewLine, _assembly.GetManifestResourceNames());
            throw new InvalidOperationException(
                "Embedded shader was not found." + Environment.NewLine +
                "Requested path: " + shaderPath + Environment.NewLine +
                "Resource name: " + resourceName + Environment.NewLine +
                "Available resources:" + Environment.NewLine + available);
        }

        using StreamReader reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
