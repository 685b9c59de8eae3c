/*
 * Maps each gizmo type to the transform capabilities it enables, and picks the horizontal axis
 * guide instead of the transform control for Y1 only.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls.Gizmos
{
    public static class GizmoTypeExtensions
    {
        /// <summary>
        /// TS and SRT combine single-axis flags; any unlisted type, including None, gets no
        /// capabilities.
        /// </summary>
        public static GizmoCapabilities GetCapabilities( this GizmoType type ) => type switch
        {
            GizmoType.XY => GizmoCapabilities.TranslateXY,
            GizmoType.XYZ => GizmoCapabilities.TranslateXYZ,
            GizmoType.TS => GizmoCapabilities.TranslateX | GizmoCapabilities.TranslateY | GizmoCapabilities.Scale,
            GizmoType.SRT => GizmoCapabilities.TranslateX | GizmoCapabilities.TranslateY | GizmoCapabilities.Scale | GizmoCapabilities.Rotate,
            GizmoType.Y1 => GizmoCapabilities.TranslateY,
            _ => GizmoCapabilities.None
        };

        /// <summary>
        /// Only the height type Y1 uses the horizontal axis guide instead of the transform control.
        /// </summary>
        public static bool UsesAxisGuide( this GizmoType type ) => type == GizmoType.Y1;
    }
}
