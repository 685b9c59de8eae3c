// Hidden tables of the obfuscated node library: their data is an embedded resource that is not shipped, and no decoder exists, so every read stops here.
using System.Resources;

internal static class NodeHiddenTable
{
    /// <summary>
    /// The exception a read of a hidden table ends in: the table's embedded resource is not in this assembly.
    /// </summary>
    internal static MissingManifestResourceException Missing(string table, int index) =>
        new($"{table}: embedded resource '{table}' of {typeof(NodeHiddenTable).Assembly.GetName().Name} is not shipped (index {index}).");
}

internal static class oa
{
    internal static int edr(int index) => throw NodeHiddenTable.Missing(nameof(oa), index);
    internal static float edt(int index) => throw NodeHiddenTable.Missing(nameof(oa), index);
    internal static double edu(int index) => throw NodeHiddenTable.Missing(nameof(oa), index);
}

internal static class nv
{
    internal static int ebp(int index) => throw NodeHiddenTable.Missing(nameof(nv), index);
    internal static float ebr(int index) => throw NodeHiddenTable.Missing(nameof(nv), index);
    internal static string edl(int offset) => throw NodeHiddenTable.Missing(nameof(nv), offset);
}

internal static class ns
{
    internal static string ebj(int offset) => throw NodeHiddenTable.Missing(nameof(ns), offset);
}

internal static class StringTable
{
    internal static string Get(int offset) => throw NodeHiddenTable.Missing(nameof(StringTable), offset);
}

internal static class StringPool
{
    internal static string Get(int offset) => throw NodeHiddenTable.Missing(nameof(StringPool), offset);
}

internal static class IntTable
{
    internal static int Get(int index) => throw NodeHiddenTable.Missing(nameof(IntTable), index);
}

internal static class ConstantPool
{
    internal static int Int(int index) => throw NodeHiddenTable.Missing(nameof(ConstantPool), index);
    internal static float Float(int index) => throw NodeHiddenTable.Missing(nameof(ConstantPool), index);
}

internal static class ConstantTable
{
    internal static int Int(int index) => throw NodeHiddenTable.Missing(nameof(ConstantTable), index);
    internal static float Float(int index) => throw NodeHiddenTable.Missing(nameof(ConstantTable), index);
}

internal static class NumberTable
{
    internal static int Int(int index) => throw NodeHiddenTable.Missing(nameof(NumberTable), index);
    internal static float Float(int index) => throw NodeHiddenTable.Missing(nameof(NumberTable), index);
}

/// <summary>
/// The obfuscated noise generator the Core jobs drive: its tables are hidden like the others, so
/// creating one stops there.
/// </summary>
internal sealed class kl : IDisposable
{
    internal enum km { chapter }
    internal enum kn { _base }
    internal enum ko { }
    internal enum kp { }
    internal enum kq { }

    internal sealed class kr
    {
        internal kr(System.Numerics.Vector3[] positions, int resolution, int a, int b, int c) => throw NodeHiddenTable.Missing(nameof(kl), resolution);
    }

    internal kl(int seed) => throw NodeHiddenTable.Missing(nameof(kl), seed);

    internal void dgz(int seed) { }
    internal void dha(float frequency) { }
    internal void dhb(km value) { }
    internal void dhc(float x, float y, float z) { }
    internal void dhd(int octaves) { }
    internal void dhf(float gain) { }
    internal void dhg(kn value) { }
    internal void dhh(kp value) { }
    internal void dhi(ko value) { }
    internal void dhj(km value) { }
    internal void dhk(float value) { }
    internal void dhm(float value) { }
    internal void dhn(kq value) { }
    internal void dho(float value) { }
    internal void dhp(float value) { }
    internal void dhq(int octaves) { }
    internal void dhx(float[] values, kr vectors, float x, float y, float z) { }
    internal void dhu(float[] output, int a, int b, int c, int d, int e, int f, float g) { }
    public void Dispose() { }
}

/// <summary>The erosion nodes' hidden string table (port and node names).</summary>
internal static class Nv
{
    internal static string Erosion10__n5824dc47d4d663a36797cfac => throw NodeHiddenTable.Missing(nameof(Nv), 0);
    internal static string Erosion11__n5824dc47d4d663a36797cfac => throw NodeHiddenTable.Missing(nameof(Nv), 1);
    internal static string Erosion12__n5824dc47d4d663a36797cfac => throw NodeHiddenTable.Missing(nameof(Nv), 2);
    internal static string Erosion2__d8cdefd3e8a19037ebb5be4d => throw NodeHiddenTable.Missing(nameof(Nv), 3);
    internal static string Erosion30__n5824dc47d4d663a36797cfac => throw NodeHiddenTable.Missing(nameof(Nv), 4);
    internal static string Erosion31__n5824dc47d4d663a36797cfac => throw NodeHiddenTable.Missing(nameof(Nv), 5);
    internal static string Erosion32__n5824dc47d4d663a36797cfac => throw NodeHiddenTable.Missing(nameof(Nv), 6);
    internal static string Erosion33__n5824dc47d4d663a36797cfac => throw NodeHiddenTable.Missing(nameof(Nv), 7);
    internal static string Erosion34__n5824dc47d4d663a36797cfac => throw NodeHiddenTable.Missing(nameof(Nv), 8);
    internal static string Erosion36__n9218c117f748d16694becb23 => throw NodeHiddenTable.Missing(nameof(Nv), 9);
    internal static string Erosion39__n9218c117f748d16694becb23 => throw NodeHiddenTable.Missing(nameof(Nv), 10);
    internal static string Erosion3__d8cdefd3e8a19037ebb5be4d => throw NodeHiddenTable.Missing(nameof(Nv), 11);
    internal static string Erosion40__n9218c117f748d16694becb23 => throw NodeHiddenTable.Missing(nameof(Nv), 12);
    internal static string Erosion41__n9218c117f748d16694becb23 => throw NodeHiddenTable.Missing(nameof(Nv), 13);
    internal static string Erosion4__d8cdefd3e8a19037ebb5be4d => throw NodeHiddenTable.Missing(nameof(Nv), 14);
    internal static string Erosion5__d8cdefd3e8a19037ebb5be4d => throw NodeHiddenTable.Missing(nameof(Nv), 15);
    internal static string Erosion6__d8cdefd3e8a19037ebb5be4d => throw NodeHiddenTable.Missing(nameof(Nv), 16);
    internal static string Erosion7__d8cdefd3e8a19037ebb5be4d => throw NodeHiddenTable.Missing(nameof(Nv), 17);
    internal static string Erosion8__d8cdefd3e8a19037ebb5be4d => throw NodeHiddenTable.Missing(nameof(Nv), 18);
    internal static string Erosion8__n5824dc47d4d663a36797cfac => throw NodeHiddenTable.Missing(nameof(Nv), 19);
    internal static string Erosion9__n5824dc47d4d663a36797cfac => throw NodeHiddenTable.Missing(nameof(Nv), 20);
    internal static string ErosionFeatureScale__d8cdefd3e8a19037ebb5be4d => throw NodeHiddenTable.Missing(nameof(Nv), 21);
    internal static string ErosionName__n5824dc47d4d663a36797cfac => throw NodeHiddenTable.Missing(nameof(Nv), 22);
}

/// <summary>The erosion nodes' hidden number table (rain-shadow lighting settings).</summary>
internal static class Dc
{
    internal static float ErosionDescriptionacoarsesediments__n9218c117f748d16694becb23 => throw NodeHiddenTable.Missing(nameof(Dc), 0);
    internal static float ErosionHornconcentration__n9218c117f748d16694becb23 => throw NodeHiddenTable.Missing(nameof(Dc), 1);
}

internal static class AriaSV
{
    internal static float Talus => throw NodeHiddenTable.Missing(nameof(AriaSV), 0);
    internal static float Clamp => throw NodeHiddenTable.Missing(nameof(AriaSV), 1);
    internal static float CatchmentArea => throw NodeHiddenTable.Missing(nameof(AriaSV), 2);
}
