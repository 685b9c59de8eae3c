/*
 * Draws terrain as a grid mesh that the shader displaces with a heightmap texture and colors with
 * an albedo texture. Each frame, Draw calls EnsureResources. That call builds the shader once and
 * fetches or creates a grid mesh for the clamped heightmap resolution. It also re-uploads both
 * textures whenever the terrain data's Version changes. Draw then sets the uniforms and submits
 * the mesh. Meshes are cached per resolution and stay alive until Dispose.
 */
using System.Buffers;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering.Helpers;
using DalsaTec.Gaea.RenderEngine.Rendering.Terrain;

namespace DalsaTec.Gaea.RenderEngine.Rendering.Terrain;

/// <summary>
/// Renders the terrain as a heightmap-displaced grid mesh with an albedo texture.
/// </summary>
internal sealed class TerrainGridRenderer(RenderDevice device, TerrainGridObject owner) : SceneObjectRenderer<TerrainGridObject>(device, owner)
{
#nullable disable
    /// <summary>
    /// Read only when the shader program is first created in EnsureResources, so changing it
    /// afterwards does not swap the program already built; true selects the BasicTerrainGrid shader
    /// pair.
    /// </summary>
    public bool UseAlternateShader
    {
        get => _useAlternateShader;
        set => _useAlternateShader = value;
    }
    
    /// <summary>
    /// Cache of grid meshes keyed by clamped resolution; a non-null _gridMesh is always one of its
    /// entries, so Dispose frees meshes only through this dictionary and just clears _gridMesh.
    /// </summary>
    private Dictionary<Resolution, Mesh> _lodMeshes = new();
    private ShaderProgram _shader;
    
    private Mesh _gridMesh;
    private Texture2D _heightmap;
    private Texture2D _albedo;
    private bool _useAlternateShader = true;
    /// <summary>
    /// Starts at -1 so the first EnsureResources call uploads textures for any other data version.
    /// </summary>
    private int _dataVersion = -1;
    
    public override void Draw(in DrawContext draw)
    {
        TerrainData? data = sceneObject.Data;
        if (data.Heightmap is null || data.Albedo is null)
        {
            return;
        }
        
        EnsureResources(data);

        if (_shader is null || _gridMesh is null || _heightmap is null || _albedo is null)
        {
            return;
        }

        // Pick passes skip all uniform and texture setup, but the mesh is still submitted through
        // DrawMesh below.
        if (!draw.IsPicking)
        {
            _shader.Bind();
            _shader.SetWorldViewProj(in draw, WorldMatrix);
            _shader.SetUniform(ShaderUniforms.TerrainDimension,
                new Vector3(data.Definition.WidthMeters, data.Definition.LengthMeters,
                    data.Definition.HeightMeters));
            _shader.SetUniform(ShaderUniforms.TerrainClipFloor, data.ClipFloor);

            _shader.SetUniform(ShaderUniforms.CameraPosition, draw.Camera.Position);
            _shader.SetUniform(ShaderUniforms.SunDirection, Vector3.Normalize(draw.LightingSettings.SunDirection));
            // The sun color is passed as is, so its length carries the sun's brightness.
            _shader.SetUniform(ShaderUniforms.SunColor, draw.LightingSettings.SunColor);
            _shader.SetUniform(ShaderUniforms.EnableContours, draw.ContourSettings.EnableContours ? 1 : 0);

            // Bind textures
            _shader.SetTexture(ShaderUniforms.Heightmap, 0, _heightmap); // Heightmap
            // The heightmap uses texture unit 0 and the albedo uses unit 1; the two units must
            // differ, or one sampler binding would replace the other.
            _shader.SetTexture(ShaderUniforms.Albedo, 1, _albedo); // Albedo texture
        }

        draw.DrawMesh(_shader, _gridMesh);
    }

    public override void Dispose()
    {
        foreach (Mesh? mesh in _lodMeshes.Values)
        {
            mesh.Dispose();
        }

        _gridMesh = null;

        _shader?.Dispose();
        _shader = null;

        _heightmap?.Dispose();
        _heightmap = null;
        _albedo?.Dispose();
        _albedo = null;
    }

    private void EnsureResources(TerrainData data)
    {
        if (_shader is null)
        {
            _shader = _useAlternateShader
                ? device.CreateProgram(ShaderIncludeResolver.Resolve("BasicTerrainGrid.vert"),
                    ShaderIncludeResolver.Resolve("BasicTerrainGrid.frag"))
                : device.CreateProgram(ShaderIncludeResolver.Resolve("TerrainGrid.vert"), ShaderIncludeResolver.Resolve("TerrainGrid.frag"));
        }

        // Rebuild mesh only if needed.
        Resolution res = data.Heightmap.Resolution;

        // Each axis is capped at 2048, so a 4096 × 1024 heightmap gets a 2048 × 1024 mesh and
        // shares that cache entry with any heightmap that is 1024 in Y and wider than 2048 in X.
        res.X = Math.Min(res.X, 2048);
        res.Y = Math.Min(res.Y, 2048);
        
        if (!_lodMeshes.TryGetValue(res, out _gridMesh))
        {
            _gridMesh = device.CreateGridMesh(res);
            // A failed creation is not cached, which leaves _gridMesh null; Draw then returns
            // without drawing, and the next frame tries to create the mesh again.
            if (_gridMesh != null) _lodMeshes[res] = _gridMesh;
        }

        if (_dataVersion != data.Version)
        {
            // The old textures are disposed before their replacements are created, so only one set
            // of heightmap and albedo textures is held at a time.
            _heightmap?.Dispose();
            _albedo?.Dispose();

            _heightmap = device.CreateHeightmapTexture(data.Heightmap);
            _albedo = device.CreateTextureRgb(data.Albedo.Resolution, data.Albedo.Rgb);

            _dataVersion = data.Version;
        }
    }
}
