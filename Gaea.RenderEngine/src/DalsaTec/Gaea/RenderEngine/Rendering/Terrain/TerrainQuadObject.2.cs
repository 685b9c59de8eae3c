using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Rendering.Terrain
{
	/// <summary>
	/// Fullscreen quad terrain renderable (preview / proof-of-life).
	/// </summary>
	public sealed class TerrainQuadObject : SceneObject
	{
		/// <summary>
		/// Only Albedo and Version are read by the renderer; the heightmap is not used for this
		/// preview.
		/// </summary>
		private readonly TerrainData _data;

		/// <summary>
		/// Gets the terrain data.
		/// </summary>
		public TerrainData Data => _data;

		/// <summary>
		/// Initializes a new instance of <see cref="TerrainQuadObject"/>.
		/// </summary>
		/// <param name="name">Debug name.</param>
		/// <param name="data">Terrain data.</param>
		public TerrainQuadObject(string name, TerrainData data)
			: base(name)
		{
			_data = data;
			VisibilityMask = ViewportVisibility.View3D;
			// Drawn in the depth prepass stage, like the grid and tessellation objects.
			RenderStage = WorldStage.DepthPrepass;
		}

		/// <summary>
		/// Creates the renderer for this object.
		/// </summary>
		/// <param name="device">Render device.</param>
		/// <returns>Renderer.</returns>
		internal override GizmoRenderable CreateGpuResources(RenderDevice device)
		{
			return new TerrainQuadRenderer(device, this);
		}
	}
}
