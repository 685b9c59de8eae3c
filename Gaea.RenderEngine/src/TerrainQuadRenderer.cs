/*
 * Draws a terrain object as a single 2 by 2 grid mesh textured with the albedo and scaled by the
 * terrain's width, length and height. EnsureResources creates the program and mesh once and
 * re-uploads only the albedo texture when the data version changes; no heightmap is needed.
 */
using System.Numerics;

using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;
using DalsaTec.Gaea.RenderEngine.Rendering.Terrain;

using DalsaTec.Gaea.Engine;

internal sealed class TerrainQuadRenderer : ObjectRendererBase<TerrainQuadObject>
{
	private ShaderProgram? _program;
	private Mesh? _mesh;

	private Texture2D? _albedoTex;
	private int _version = -1;

	public TerrainQuadRenderer(RenderDevice device, TerrainQuadObject renderable)
		: base(device, renderable)
	{
	}

	public override void Draw(in DrawContext ctx)
	{
		var t = sceneObject.Data;
		if (t.Albedo is null)
			return;

		EnsureResources(t);
		if (_program is null || _mesh is null || _albedoTex is null)
			return;

		_program.Bind();
		Matrix4x4 world = WorldMatrix;
		_program.SetWorldViewProj(in ctx, in world);

		var scale = new Vector3(t.Definition.WidthMeters, t.Definition.LengthMeters, t.Definition.HeightMeters);
		_program.SetUniform("uTerrainScale", scale);
		_program.SetTexture("uAlbedoTex", 0, _albedoTex);

		ctx.DrawMesh(_program, _mesh);
	}

	/// <summary>
	/// Each field is nulled, so a later Draw would rebuild them through EnsureResources.
	/// </summary>
	public override void Dispose()
	{
		_program?.Dispose();
		_program = null;

		_mesh?.Dispose();
		_mesh = null;

		_albedoTex?.Dispose();
		_albedoTex = null;
	}

	private void EnsureResources(TerrainData t)
	{
		if (_program is null)
			_program = device.CreateProgram(ShaderIncluder.ExpandIncludes("TerrainQuad.vert"), ShaderIncluder.ExpandIncludes("TerrainQuad.frag"));

		if (_mesh is null)
			_mesh = device.CreateGridMesh(new Resolution(2, 2));

		// Only the albedo depends on the data, so the mesh and program survive version changes.
		if (_version != t.Version)
		{
			_albedoTex?.Dispose();
			_albedoTex = device.CreateTextureRgb(t.Albedo.Resolution, t.Albedo.Rgb);
			_version = t.Version;
		}
	}
}
