/*
 * Terrain variant for 3D viewports that keeps its TerrainData. It draws in DepthPrepass, so its
 * depth is cached before opaque objects draw.
 */
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering.Terrain;

public sealed class TerrainGridObject : SceneObject
{
	private readonly TerrainData _data;

	public TerrainData Data => _data;

	public TerrainGridObject(string name, TerrainData data)
		: base(name)
	{
		_data = data;
		base.VisibilityMask = ViewportVisibility.View3D;
		base.RenderStage = WorldStage.DepthPrepass;
	}

	internal override global::ObjectRenderer CreateRenderer(RenderDevice device)
	{
		return new TerrainGridRenderer(device, this);
	}
}
