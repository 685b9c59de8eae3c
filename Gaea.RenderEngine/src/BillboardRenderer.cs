/*
 * Draws a textured quad centred on a world point and turned toward the camera. The 2×2 grid mesh
 * supplies corners (0,0)..(1,1). The vertex shader recentres them by -0.5 and spans them along
 * right and up axes computed on the CPU, scaled by the sprite size. One vertex shader is shared by
 * a tinted colour program and a picking program that writes the pick id. Both alpha-test, so
 * transparent texels neither show nor pick.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

/// <summary>OpenGL billboard renderer using a camera-facing quad. Supports Cylindrical and Spherical modes.</summary>
internal sealed class BillboardRenderer : IDisposable
{
    private readonly OpenTKRenderDevice _device;
    private readonly PickingShaderPair _shaders;
    private readonly Mesh _quad; // 2×2 normalized quad

    public BillboardRenderer(OpenTKRenderDevice device)
    {
        _device = device;
        const string vert = @"
#version 450
layout(location=0) in vec2 aPos;

uniform mat4 _projection;
uniform vec3 _worldPos;
uniform vec2 _size;
uniform vec3 _quadRight;
uniform vec3 _quadUp;

out vec2 vUV;

void main()
{
    vec3 offset = (aPos.x - 0.5) * _size.x * _quadRight
                + (aPos.y - 0.5) * _size.y * _quadUp;
    vec3 pos = _worldPos + offset;
    vec4 worldPos = vec4(pos, 1.0);
    gl_Position = _projection * worldPos;
    vUV = aPos;
}
";
        const string frag = @"
#version 450
in  vec2 vUV;
out vec4 FragColor;
uniform sampler2D _tex;
uniform vec4 _tintColor;

void main()
{
    vec4 col = texture(_tex, vUV) * _tintColor;
    if (col.a < 0.1) discard;
    FragColor = col;
}
";
        // Writes the id's raw bits, reinterpreted as a float, to every channel, so the exact bit
        // pattern lands in the target instead of a converted number.
        const string pickFrag = @"
#version 450
in  vec2 vUV;
out vec4 FragColor;
uniform sampler2D _tex;
uniform uint _pickId;

void main()
{
    vec4 col = texture(_tex, vUV);
    if (col.a < 0.1) discard;
    FragColor = vec4(uintBitsToFloat(_pickId));
}
";
        string vertex = ShaderIncludeResolver.Resolve(vert);
        ShaderProgram normal = device.CreateProgram(vertex, ShaderIncludeResolver.Resolve(frag));
        ShaderProgram picking = device.CreateProgram(vertex, ShaderIncludeResolver.Resolve(pickFrag));
        _shaders = new PickingShaderPair(normal, picking);
        _quad = device.CreateGridMesh(new Resolution(2, 2));
    }

    /// <summary>Draws a billboarded sprite centred at <paramref name="worldPos"/>.</summary>
    public void Draw(DrawContext ctx, in Vector3 worldPos, float sizeX, float sizeY,
        Texture2D texture, BillboardMode mode, in Vector4 tint)
    {
        // The axes are computed on each call from the current camera, so nothing carries over
        // between frames.
        ComputeOrientation(ctx, in worldPos, mode, out Vector3 right, out Vector3 up);

        ShaderProgram shader = _shaders.SelectProgram(ctx);
        shader.Bind();
        var vp = ctx.WorldToClip();
        shader.SetUniform("_projection", in vp);
        shader.SetUniform("_worldPos",  in worldPos);
        shader.SetUniform("_quadRight", in right);
        shader.SetUniform("_quadUp",    in up);
        var size = new Vector2(sizeX, sizeY);
        shader.SetUniform("_size", in size);
        shader.SetTexture("_tex", 0, texture);
        // Each program receives only the uniform its fragment shader declares.
        if (ctx.IsPicking)
        {
            uint id = ctx.PickId;
            shader.SetUniform("_pickId", id);
        }
        else
            shader.SetUniform("_tintColor", in tint);

        ctx.DrawMesh(shader, _quad);
    }

    private static void ComputeOrientation(DrawContext ctx, in Vector3 pos, BillboardMode mode,
        out Vector3 right, out Vector3 up)
    {
        Camera ctx_camera = ctx.Camera;
        if (mode == BillboardMode.Cylindrical)
        {
            // Only rotate around world-Z; keep quad upright
            Vector3 toBB = ctx_camera.Position - pos;
            // Dropping Z keeps the facing vector horizontal. When the camera is straight above or
            // below, what remains is near zero, and the horizontal part of the camera's reversed
            // view direction is used instead, or of its reversed up axis when that is vertical too.
            toBB.Z = 0f;
            if (toBB.LengthSquared() < 1e-8f)
            {
                toBB = -ctx_camera.Forward;
                toBB.Z = 0f;
                if (toBB.LengthSquared() < 1e-8f)
                {
                    toBB = -ctx_camera.Up;
                    toBB.Z = 0f;
                }
            }
            toBB = Vector3.Normalize(toBB);
            up    = Camera.WorldUp;
            right = Vector3.Normalize(Vector3.Cross(up, toBB));
        }
        else // Spherical
        {
            Vector3 toBB = ctx_camera.Position - pos;
            // A camera sitting on the sprite gives no direction, so the camera's own axes are used
            // as they are.
            if (toBB.LengthSquared() < 1e-8f)
            {
                right = ctx_camera.Right;
                up    = ctx_camera.Up;
                return;
            }
            toBB = Vector3.Normalize(toBB);
            right = Vector3.Cross(Camera.WorldUp, toBB);
            // Looking straight along world up makes this cross product vanish, so the camera's
            // right axis stands in.
            if (right.LengthSquared() < 1e-8f)
                right = ctx_camera.Right;
            else
                right = Vector3.Normalize(right);
            // Up is taken perpendicular to both the facing vector and right, so the quad lies
            // square to the line of sight.
            up    = Vector3.Normalize(Vector3.Cross(toBB, right));
        }
    }

    public void Dispose() { _shaders.Dispose(); _quad.Dispose(); }
}
