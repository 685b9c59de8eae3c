/*
 * Stores the viewport size in pixels. SetSize bumps Revision only on an actual change, and
 * assigning ViewportType leaves Revision untouched.
 */
namespace DalsaTec.Gaea.RenderEngine.Core;

public sealed class ViewportState
{
    public int Width { get; private set; }
    public int Height { get; private set; }

    public int Revision { get; private set; }

    public void SetSize(int w, int h)
    {
        if (w == Width && h == Height) return;
        Width = w;
        Height = h;
        Revision++;
    }

    public ViewportType ViewportType;
}
