// Shading and view modes IOnePass carries; no member is named anywhere yet.
namespace DalsaTec.Gaea.RenderEngine.Rendering;

public enum ShadingMode
{
}

public enum ViewMode
{
}
