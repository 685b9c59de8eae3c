using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Rendering.Terrain
{
	/// <summary>
	/// Tessellation terrain renderable.
	/// </summary>
	public sealed class TerrainTessObject : SceneObject
	{
		/// <summary>
		/// The same TerrainData instance is held, so edits and Version bumps on it reach the
		/// renderer without rebuilding this object.
		/// </summary>
		private readonly TerrainData _data;

		/// <summary>
		/// Gets the terrain data.
		/// </summary>
		public TerrainData Data => _data;

		/// <summary>
		/// Initializes a new instance of <see cref="TerrainTessObject"/>.
		/// </summary>
		/// <param name="name">Debug name.</param>
		/// <param name="data">Terrain data.</param>
		public TerrainTessObject(string name, TerrainData data)
			: base(name)
		{
			_data = data;
			// Shown only in 3D viewports and drawn in the depth prepass stage.
			VisibilityMask = ViewportVisibility.View3D;
			RenderStage = WorldStage.DepthPrepass;
		}

		/// <summary>
		/// Creates the renderer for this object.
		/// </summary>
		/// <param name="device">Render device.</param>
		/// <returns>Renderer.</returns>
		internal override GizmoRenderable CreateGpuResources(RenderDevice device)
		{
			// The renderer created here draws nothing, so this object only occupies a slot in the
			// scene.
			return new TerrainTessRenderer(device, this);
		}
	}
}
