/*
 * Bit flags for gizmo abilities. TranslateXY is 3 and TranslateXYZ is 7; neither includes Scale
 * (8) or Rotate (16).
 */
using System;

namespace DalsaTec.Gaea.Controls.Gizmos;

[Flags]
public enum GizmoCapabilities
{
    None = 0,
    TranslateX = 1,
    TranslateY = 2,
    TranslateZ = 4,
    Scale = 8,
    Rotate = 16,
    TranslateXY = TranslateX | TranslateY,
    TranslateXYZ = TranslateX | TranslateY | TranslateZ
}
