using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Rendering;

/// <summary>
/// Picking helpers. The depth buffer stores standard 0..1 depth, so it is remapped to normalized
/// device depth and then unprojected through the render device.
/// </summary>
internal static class ScreenUnprojection
{
    /// <summary>
    /// Maps window depth from 0..1 to NDC -1..1: 0 becomes -1, 0.5 becomes 0, 1 becomes 1.
    /// </summary>
    public static float ToNdcDepth(float depth)
    {
        return depth * 2f - 1f;
    }

    /// <summary>
    /// A far-plane depth of 1 maps to NDC 1; whether that succeeds depends on TryUnproject.
    /// </summary>
    public static bool TryUnprojectScreen(RenderContext context, Vector2 screenPoint, float depth, out Vector3 worldPosition)
    {
        float ndcDepth = ToNdcDepth(depth);
        return context.Device.TryUnproject(in context, in screenPoint, ndcDepth, out worldPosition);
    }
}
