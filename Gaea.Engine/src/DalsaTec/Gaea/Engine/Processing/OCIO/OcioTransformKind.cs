/*
 * OCIO transform kind: a colour-space transform (0) or a display-view transform (1).
 */
namespace DalsaTec.Gaea.Engine.Processing.OCIO;

public enum OcioTransformKind
{
    ColorSpace,
    DisplayView
}
