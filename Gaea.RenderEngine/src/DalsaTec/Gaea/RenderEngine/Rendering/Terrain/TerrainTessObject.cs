/*
 * Terrain variant for 3D viewports, drawn by TerrainTessRenderer from its TerrainData. It is set
 * to DepthPrepass, so RenderScene draws it before caching scene depth.
 */
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering.Terrain;

public sealed class TerrainTessObject : SceneObject
{
	private readonly TerrainData _data;

	public TerrainData Data => _data;

	public TerrainTessObject(string name, TerrainData data)
		: base(name)
	{
		_data = data;
		base.VisibilityMask = ViewportVisibility.View3D;
		base.RenderStage = WorldStage.DepthPrepass;
	}

	internal override global::ObjectRenderer CreateRenderer(RenderDevice device)
	{
		return new TerrainTessRenderer(device, this);
	}
}
