/* Small helpers the node files call by their own names: the input of a port as a type, progress lines, curves and display names. */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

internal static class NodeInputs
{
    /// <summary>The port's connected input as T (null when unconnected or of another kind).</summary>
    internal static T? Check<T>(Port port) where T : class => port.GetMap() as T;
}

internal static class Logger
{
    internal static void SetProgress(float progress) => Serilog.Log.Verbose("Progress {Progress:P0}", progress);
    internal static void SetProgress(string status) => Serilog.Log.Debug(status);
    internal static void SetStatus(string status) => Serilog.Log.Debug(status);
}

internal static class MathVPerlinNoise
{
    /// <summary>The smooth 0..1 fade 3t² - 2t³.</summary>
    internal static float HermiteInterpolate(float t) => t * t * (3f - 2f * t);

    internal static System.Numerics.Vector<float> HermiteInterpolate(System.Numerics.Vector<float> t) => t * t * (new System.Numerics.Vector<float>(3f) - t * 2f);
}

internal static class PMath
{
    /// <summary>An S-curve contrast applied the given number of times.</summary>
    internal static Map SCurve(Map map, int times = 1)
    {
        for (int i = 0; i < times; i++) map.Each(v => { float x = Math.Clamp(v, 0f, 1f); return x * x * (3f - 2f * x); });
        return map;
    }

    internal static Map Clamp(Map map) => map.Clamp();

    internal static Map Gamma(Map map, float gamma) => map.Gamma(gamma);

    internal static Map Reverse(Map map) => map.Invert();
}

// Node and port names, as written.
internal static class LanguageStrings
{
    internal const string Construction = "Construction", CutNoise = "CutNoise", Wizard = "Wizard";
    internal const string InPortName = "In", OutPortName = "Out", FlowPortName = "Flow";
}

internal static class FileUtilities
{
    /// <summary>The file extension of an export format, read from its description ("PNG 8-bit (.png)"), else its name.</summary>
    internal static readonly FormatNames ExportFormatNames = new();

    internal sealed class FormatNames
    {
        internal string this[Enum format]
        {
            get
            {
                var field = format.GetType().GetField(format.ToString());
                var text = (field?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false).FirstOrDefault() as System.ComponentModel.DescriptionAttribute)?.Description ?? "";
                int open = text.LastIndexOf("(.", StringComparison.Ordinal), close = text.LastIndexOf(')');
                return open >= 0 && close > open ? text[(open + 1)..close] : "." + format.ToString().ToLowerInvariant();
            }
        }
    }

    /// <summary>The name with every character a file name may not hold replaced by '_'.</summary>
    internal static string SanitizeFilename(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}

internal static class Globals
{
    /// <summary>The name of the mask port.</summary>
    internal const string Mask = "Mask";

    internal static void PrintInfo(string text) => Serilog.Log.Information(text);
}

/// <summary>Reading image files into maps, and project-relative paths (the engine's file service).</summary>
internal static class FileIO
{
    internal static Map ReadMap(string path, bool color, bool linearize) => FileUtils.LoadHeightmap(path, color, linearize);

    internal static string MakeRelative(string path) => FileUtils.MakeRelativePath(path);

    internal static string ResolvePath(string path, bool resolve) => FileUtils.ResolveFullPath(path, resolve);
}

internal static class HeightCurve
{
    internal static Map GetCurvature(Map map, float min, float max, float falloff, CurvatureType type) => Core.SurfaceMasks.GetCurvature(map, min, max, falloff, type);
}

internal static class MathEx
{
    internal static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

    /// <summary>A 0..1 value onto [a, b].</summary>
    internal static float Remap(float t, float a, float b) => a + (b - a) * t;
}

/// <summary>Zero-filled and one-filled maps at the running build's resolution.</summary>
internal static class MapUtils
{
    internal static Map Empty(bool clear) => MapFactory.CreateEmpty(clear);

    internal static Map Filled(bool clear) => MapFactory.CreateEmpty(clear).Each(_ => 1f);
}

internal static class MapUtility
{
    internal static Map Empty(bool clear) => MapFactory.CreateEmpty(clear);
}

internal static class GaussianBlur
{
    /// <summary>A gaussian blur of a flat square array.</summary>
    internal static float[] Run(float[] data, Resolution resolution, float sigma) =>
        new Map(resolution, (float[])data.Clone()).GaussianBlur(sigma).ToArray();
}

internal static class Common
{
    internal static class Utility
    {
        /// <summary>The file extension of each export format.</summary>
        internal static FileUtilities.FormatNames Txt2Ext => FileUtilities.ExportFormatNames;

        /// <summary>The path, numbered if a file of that name exists.</summary>
        internal static string GetUniqueFilename(string path, bool keepExtension) => FileUtils.ResolveFilePath(path);
    }
}

internal enum PlatformIntegrationContext { Desktop, WebService }

/// <summary>Where the library runs: the desktop programs unless a host sets otherwise.</summary>
internal static class PlatformIntegration
{
    internal static PlatformIntegrationContext Context { get; set; } = PlatformIntegrationContext.Desktop;
}

internal static class ChannelTools
{
    internal static Map ToMap(float[] data) => data.FromFloat();
}
