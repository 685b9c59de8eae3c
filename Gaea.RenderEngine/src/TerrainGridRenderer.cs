/*
 * Draws a grid-mesh terrain object by binding a shader, setting terrain scale, camera, sun and
 * contour uniforms, and sampling heightmap and albedo textures. Each Draw first calls
 * EnsureResources, which creates the shader once, finds or builds a grid mesh for the capped
 * heightmap resolution, and re-uploads both textures when the terrain data's version changes. Draw
 * returns without drawing when the data lacks a heightmap or albedo, or when any resource is still
 * null. Dispose releases every cached mesh, the program and the textures.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;
using DalsaTec.Gaea.RenderEngine.Rendering.Terrain;

using DalsaTec.Gaea.Engine;

internal sealed class TerrainGridRenderer : ObjectRendererBase<TerrainGridObject>
{
	private ShaderProgram? _program;

	/// <summary>
	/// Meshes are kept per capped resolution, so returning to an earlier size reuses its mesh
	/// instead of building a new one.
	/// </summary>
	private readonly Dictionary<Resolution, Mesh> _meshCache = new();
	private Mesh? _mesh;

	private Texture2D? _heightTex;
	private Texture2D? _albedoTex;
	private int _version = -1;

	public bool UseLowDetailShader { get; set; } = true;

	public TerrainGridRenderer(RenderDevice device, TerrainGridObject renderable)
		: base(device, renderable)
	{
	}

	public override void Draw(in DrawContext ctx)
	{
		var t = sceneObject.Data;
		if (t.Heightmap is null || t.Albedo is null)
			return;

		EnsureResources(t);
		if (_program is null || _mesh is null || _heightTex is null || _albedoTex is null)
			return;

		// In picking passes no uniforms or textures are set here; the mesh is still submitted
		// through DrawMesh.
		if (ctx.IsPicking == false)
		{
			_program.Bind();
			Matrix4x4 world = WorldMatrix;
			_program.SetWorldViewProj(in ctx, in world);

			var scale = new Vector3(t.Definition.WidthMeters, t.Definition.LengthMeters, t.Definition.HeightMeters);
			_program.SetUniform("uTerrainScale", scale);

			_program.SetUniform("uClipFloor", t.ClipFloor);
			_program.SetUniform("uCameraPos", ctx.Camera.Position);

			_program.SetUniform("uSunDir", Vector3.Normalize(ctx.LightingSettings.SunDirection));
			// The colour is passed as is, so its length carries the sun intensity.
			_program.SetUniform("uSunColor", ctx.LightingSettings.SunColor);

			_program.SetUniform("uEnableContours", ctx.ContourSettings.EnableContours != false ? 1 : 0);

			_program.SetTexture("uHeightTex", 0, _heightTex);
			_program.SetTexture("uAlbedoTex", 1, _albedoTex);
		}

		ctx.DrawMesh(_program, _mesh);
	}

	public override void Dispose()
	{
		foreach (var kv in _meshCache)
		{
			kv.Value.Dispose();
		}

		_mesh = null;

		_program?.Dispose();
		_program = null;

		_heightTex?.Dispose();
		_heightTex = null;

		_albedoTex?.Dispose();
		_albedoTex = null;
	}

	private void EnsureResources(TerrainData t)
	{
		if (_program is null)
		{
			// Read only when the program is first created; later changes to UseLowDetailShader
			// have no effect on an existing renderer.
			if (UseLowDetailShader == true)
				_program = device.CreateProgram(ShaderIncluder.ExpandIncludes("TerrainGridWire.vert"), ShaderIncluder.ExpandIncludes("TerrainGridWire.frag"));
			else
				_program = device.CreateProgram(ShaderIncluder.ExpandIncludes("TerrainGrid.vert"), ShaderIncluder.ExpandIncludes("TerrainGrid.frag"));
		}

		// Cap the mesh density to 2048 per axis. Heightmap/albedo remain full res.
		Resolution terrainMeshRes = t.Heightmap.Resolution;
		// For example, a 4096 by 1024 heightmap gets a 2048 by 1024 mesh while the textures keep
		// 4096 by 1024.
		terrainMeshRes.X = Math.Min(terrainMeshRes.X, 2048);
		terrainMeshRes.Y = Math.Min(terrainMeshRes.Y, 2048);
		// A miss leaves _mesh null; if CreateGridMesh also returns null, nothing is cached, Draw
		// returns early and the next frame tries again.
		if (!_meshCache.TryGetValue(terrainMeshRes, out _mesh))
		{
			_mesh = device.CreateGridMesh(terrainMeshRes);
			if (_mesh is not null)
				_meshCache[terrainMeshRes] = _mesh;
		}


		// _version starts at -1, so the first call uploads the textures unless the data's version
		// is also -1.
		if (_version != t.Version)
		{
			_heightTex?.Dispose();
			_albedoTex?.Dispose();

			_heightTex = device.CreateHeightmapTexture(t.Heightmap);
			_albedoTex = device.CreateTextureRgb(t.Albedo.Resolution, t.Albedo.Rgb);

			_version = t.Version;
		}
	}
}
