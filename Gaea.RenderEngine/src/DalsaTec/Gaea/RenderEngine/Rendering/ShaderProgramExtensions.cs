/*
 * Computes world-view-projection for one world matrix through dc and sets it as a matrix uniform
 * on the program.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public static class ShaderProgramExtensions
{
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void SetWorldViewProj(this ShaderProgram program, in DrawContext dc, in Matrix4x4 world)
	{
		Matrix4x4 wvp = dc.WorldViewProj(in world);
		string name = StringTable.a(29051);
		program.SetUniform(name, in wvp);
	}
}
