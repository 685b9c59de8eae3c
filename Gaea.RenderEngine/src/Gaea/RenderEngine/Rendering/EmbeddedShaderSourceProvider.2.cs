/*
 * Reads text resources embedded in the assembly that defines this class. It turns a shader path
 * into a dotted manifest resource name under a fixed root, and when the lookup misses it fails
 * with a list of every embedded resource name.
 */
using System;
using System.IO;
using System.Reflection;

namespace Gaea.RenderEngine.Rendering
{
    public sealed class EmbeddedShaderSourceProvider
    {
        private readonly Assembly assembly;
        private readonly string resourceRoot;

        public EmbeddedShaderSourceProvider(string resourceRoot)
        {
            assembly = typeof(EmbeddedShaderSourceProvider).Assembly;
            this.resourceRoot = resourceRoot;
        }

        public string LoadText(string shaderPath)
        {
            // Both kinds of separator become dots, so with root "Shaders", "lib/noise.glsl" and
            // "lib\noise.glsl" both map to "Shaders.lib.noise.glsl".
            string normalized = shaderPath.Replace('\\', '.').Replace('/', '.');
            string resourceName = resourceRoot + "." + normalized;

            using Stream? stream = assembly.GetManifestResourceStream(resourceName);

            if (stream == null)
            {
                // Listing every embedded name lets a mismatched path be spotted from the exception
                // message alone.
                string available = string.Join(
                    Environment.NewLine,
                    assembly.GetManifestResourceNames());

                throw new InvalidOperationException(
                    "Missing shader resource." + Environment.NewLine +
                    "Requested path: " + shaderPath + Environment.NewLine +
                    "Resource name: " + resourceName + Environment.NewLine +
                    "Available resources:" + Environment.NewLine +
                    available);
            }

            using StreamReader reader = new(stream);
            return reader.ReadToEnd();
        }
    }
}
