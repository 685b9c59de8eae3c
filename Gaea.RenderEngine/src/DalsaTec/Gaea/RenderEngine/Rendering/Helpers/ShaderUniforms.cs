// Uniform names of the terrain shaders, as the other terrain renderers of the tree set them.
namespace DalsaTec.Gaea.RenderEngine.Rendering.Helpers;

internal static class ShaderUniforms
{
    public const string TerrainDimension = "uTerrainScale";
    public const string TerrainClipFloor = "uClipFloor";
    public const string CameraPosition = "uCameraPos";
    public const string SunDirection = "uSunDir";
    public const string SunColor = "uSunColor";
    public const string EnableContours = "uEnableContours";
    public const string Heightmap = "uHeightTex";
    public const string Albedo = "uAlbedoTex";
}
