using MessagePack;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class ThermalShaper
{
    /// <summary>
    /// Leads with the same six fields as Thermal2, then adds Roughness.
    /// </summary>
    public struct Parameters
    {
        internal Resolution ShapeResolution;
        internal float Duration;
        internal float Strength;
        internal float Anisotropy;
        internal float TalusAngle;
        internal float ErosionScale;
        internal float Roughness;
    }
}
