using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Rendering.Terrain
{
	/// <summary>
	/// Grid-mesh terrain renderable.
	/// </summary>
	public sealed class TerrainGridObject : SceneObject
	{
		private readonly TerrainData _data;
		/// <summary>
		/// Defaults to true, so a new grid object asks for the wireframe variant unless the host
		/// turns it off.
		/// </summary>
		private bool _useBarycentricWireframeShader = true;

		/// <summary>
		/// Gets or sets whether the grid terrain shader should request barycentric wireframe.
		/// </summary>
		public bool UseBarycentricWireframeShader
		{
			get => _useBarycentricWireframeShader;
			set => _useBarycentricWireframeShader = value;
		}

		/// <summary>
		/// Gets the terrain data.
		/// </summary>
		public TerrainData Data => _data;

		/// <summary>
		/// Initializes a new instance of <see cref="TerrainGridObject"/>.
		/// </summary>
		/// <param name="name">Debug name.</param>
		/// <param name="data">Terrain data.</param>
		public TerrainGridObject(string name, TerrainData data)
			: base(name)
		{
			// The data is shared by reference; the renderer re-uploads textures whenever its
			// Version changes.
			_data = data;
			VisibilityMask = ViewportVisibility.View3D;
			// Drawn in the depth prepass stage, so the terrain writes scene depth.
			RenderStage = WorldStage.DepthPrepass;
		}

		/// <summary>
		/// Creates the renderer for this object.
		/// </summary>
		/// <param name="device">Render device.</param>
		/// <returns>Renderer.</returns>
		internal override GizmoRenderable CreateGpuResources(RenderDevice device)
		{
			// The renderer builds its GPU resources lazily on the first Draw, not here.
			return new TerrainGridRenderer(device, this);
		}
	}
}
