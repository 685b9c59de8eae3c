/*
 * A disposable drawing contract that receives the DrawContext by readonly reference.
 */
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

internal interface ObjectRenderer : IDisposable
{
    void Draw(in DrawContext dc);
}
