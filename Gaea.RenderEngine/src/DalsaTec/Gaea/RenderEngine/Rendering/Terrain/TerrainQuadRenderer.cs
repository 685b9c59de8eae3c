/*
 * Draws the terrain as a flat grid mesh of resolution 2 × 2, textured with the albedo image and
 * without using the heightmap. EnsureResources creates the shader and the mesh on first use and
 * re-uploads the albedo whenever the terrain data's Version changes. Draw then binds the shader,
 * sets the world-view-projection and terrain dimension uniforms, and submits the mesh.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering.Helpers;
using DalsaTec.Gaea.RenderEngine.Rendering.Terrain;

namespace DalsaTec.Gaea.RenderEngine.Rendering.Terrain;

internal sealed class TerrainQuadRenderer : SceneObjectRenderer<TerrainQuadObject>
{
    public TerrainQuadRenderer(RenderDevice device, TerrainQuadObject owner) : base(device, owner)
    {
    }
    
    public override void Draw(in DrawContext draw)
    {
        
        TerrainData? data = sceneObject.Data;
        if (data.Albedo is null)
        {
            return;
        }

        EnsureResources(data);
        if (_shader is null || _mesh is null || _albedo is null)
        {
            return;
        }
        
        // Uniforms are set on every pass, including pick passes, unlike the grid renderer, which
        // skips them when picking.
        _shader.Bind();
        _shader.SetWorldViewProj(in draw, WorldMatrix);
        _shader.SetUniform(ShaderUniforms.TerrainDimension,
            new Vector3(data.Definition.WidthMeters, data.Definition.LengthMeters, data.Definition.HeightMeters));

        // The albedo sits on texture unit 0 here because no heightmap texture is bound.
        _shader.SetTexture(ShaderUniforms.Albedo, 0, _albedo);

        draw.DrawMesh(_shader, _mesh);
    }

    public override void Dispose()
    {
        _shader?.Dispose();
        _shader = null;

        _mesh?.Dispose();
        _mesh = null;

        _albedo?.Dispose();
        _albedo = null;
    }

    private void EnsureResources(TerrainData data)
    {
        if (_shader is null)
        {
            _shader = device.CreateProgram(ShaderIncludeResolver.Resolve("BasicTerrainQuad.vert"), ShaderIncludeResolver.Resolve("BasicTerrainQuad.frag"));
        }

        if (_mesh is null)
        {
            _mesh = device.CreateGridMesh(new Resolution(2,2));
        }

        if (_dataVersion != data.Version)
        {
            _albedo?.Dispose();
            _albedo = device.CreateTextureRgb(data.Albedo.Resolution, data.Albedo.Rgb);

            _dataVersion = data.Version;
        }
    }

    private ShaderProgram? _shader;
    private Mesh? _mesh;
    private Texture2D? _albedo;
    /// <summary>
    /// Starts at -1 so the first draw uploads the albedo for any other data version.
    /// </summary>
    private int _dataVersion = -1;
}
