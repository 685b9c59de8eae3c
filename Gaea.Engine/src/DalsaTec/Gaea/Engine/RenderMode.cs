/*
 * Render modes with None at 0 as the default, then Clay through Viewport at 1 to 9.
 */
namespace DalsaTec.Gaea.Engine;

public enum RenderMode
{
    None,
    Clay,
    Realistic,
    Mesh,
    Experimental,
    Beauty,
    Cpu,
    Heightfield,
    Raw,
    Viewport,
}
