/*
 * Adds one helper that takes the world-view-projection matrix for a world transform from the
 * DrawContext and uploads it as the uMvp uniform, so a renderer sets it in one call.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using DalsaTec.Gaea;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public static class ShaderProgramExtensions
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetWorldViewProj(this ShaderProgram program, in DrawContext dc, in Matrix4x4 world)
    {
        var v = dc.WorldViewProj(in world);
        program.SetUniform("uMvp", in v);
    }
}
