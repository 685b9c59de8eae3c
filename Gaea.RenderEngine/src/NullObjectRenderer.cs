/*
 * Renderer that draws and disposes nothing; the explicit ObjectRenderer.Draw just forwards to
 * DrawNothing.
 */
using System;
using DalsaTec.Gaea.RenderEngine.Rendering;

internal sealed class NullObjectRenderer : ObjectRenderer, IDisposable
{
	public void DrawNothing(in DrawContext dc)
	{
		// noop
	}

	public void Dispose()
	{
		// noop
	}

	void ObjectRenderer.Draw(in DrawContext dc)
	{
		DrawNothing(in dc);
	}
}
