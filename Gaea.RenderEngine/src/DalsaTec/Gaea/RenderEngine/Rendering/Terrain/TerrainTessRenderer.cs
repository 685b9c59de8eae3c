/*
 * Renderer for tessellated terrain objects; its Draw does nothing, and it holds no GPU resources,
 * so Dispose has nothing to free.
 */
using DalsaTec.Gaea.RenderEngine.Rendering.Terrain;

namespace DalsaTec.Gaea.RenderEngine.Rendering.Terrain;

internal sealed class TerrainTessRenderer : SceneObjectRenderer<TerrainTessObject>
{
    public TerrainTessRenderer(RenderDevice device, TerrainTessObject owner) 
        : base(device, owner)
    {
    }

    public override void Draw(in DrawContext draw)
    {
    }

    public override void Dispose()
    {
    }
}
