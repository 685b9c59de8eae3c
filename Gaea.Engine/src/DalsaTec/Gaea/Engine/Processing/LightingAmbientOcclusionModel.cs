/*
 * Ambient occlusion models numbered by position, Raytraced at 0; the NativeLighting parameter
 * structs carry one as their AOModel field.
 */
namespace DalsaTec.Gaea.Engine.Processing;

public enum LightingAmbientOcclusionModel
{
    Raytraced,
    Hybrid,
    Local,
    EncodeAmbientOcclusionInVertices,
    Gaea,
    RaytracedHybrid,
    ambientOcclusionRaytraced,
    Horizon,
    Soft,
    Accumulation,
    Directional,
}
