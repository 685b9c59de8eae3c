/*
 * Renderer paired with tessellation terrain objects; its Draw and Dispose are empty, so it submits
 * no draws and releases nothing.
 */
using DalsaTec.Gaea.RenderEngine.Rendering;
using DalsaTec.Gaea.RenderEngine.Rendering.Terrain;

/// <summary>
/// Tessellation terrain renderer; draws nothing.
/// </summary>
internal sealed class TerrainTessRenderer : ObjectRendererBase<TerrainTessObject>
{
	public TerrainTessRenderer(RenderDevice device, TerrainTessObject renderable)
		: base(device, renderable)
	{
	}

	public override void Draw(in DrawContext ctx)
	{
	}

	public override void Dispose()
	{
	}
}
