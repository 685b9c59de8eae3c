/*
 * Terrain variant for 2D viewports that keeps its TerrainData. It draws in DepthPrepass, ahead of
 * the scene-depth cache update and the opaque stage.
 */
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering.Terrain;

public sealed class TerrainQuadObject : SceneObject
{
	private readonly TerrainData _data;

	public TerrainData Data => _data;

	public TerrainQuadObject(string name, TerrainData data)
		: base(name)
	{
		_data = data;
		base.VisibilityMask = ViewportVisibility.View2D;
		base.RenderStage = WorldStage.DepthPrepass;
	}

	internal override global::ObjectRenderer CreateRenderer(RenderDevice device)
	{
		return new TerrainQuadRenderer(device, this);
	}
}
