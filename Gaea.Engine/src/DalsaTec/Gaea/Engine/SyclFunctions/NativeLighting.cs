/*
 * Parameter structs for native lighting; no call is made here. C# structs use sequential layout by
 * default, so field order and types fix the memory the native side reads. NativeLightingX repeats
 * NativeLighting's fields with GIIntensity, GIResolution and GIRayQuality inserted after
 * AirDensity and UseGI inserted before AoCached.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class NativeLighting
{
    public struct Parameters
    {
        public Resolution Resolution;
        public float TerrainWidth;
        public float TerrainHeight;
        public Vector3 SunDirection;
        public int ShadowQuality;
        public float SunAngularDiameter;
        /// <summary>
        /// Held as the enum's underlying int, so its value is the member's position in
        /// LightingAmbientOcclusionModel.
        /// </summary>
        public LightingAmbientOcclusionModel AOModel;
        public int RaytracedAOQuality;
        public int HybridAOQuality;
        public int HybridAOOctaves;
        public float Exposure;
        public float SunIntensity;
        public float AmbientIntensity;
        public Vector3 SunColor;
        public Vector3 AmbientColor;
        public float DefaultColor;
        public int DayBegin;
        public int DayEnd;
        public float Latitude;
        public float NorthDirection;
        public float AirDensity;
        /// <summary>
        /// MarshalAs I1 sends each bool as one byte instead of the four-byte default for a
        /// marshalled bool.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool UseDirectLighting;
        [MarshalAs(UnmanagedType.I1)]
        public bool UseAmbientLighting;
        [MarshalAs(UnmanagedType.I1)]
        public bool UseShadows;
        [MarshalAs(UnmanagedType.I1)]
        public bool UseAmbientOcclusion;
        [MarshalAs(UnmanagedType.I1)]
        public bool AoCached;
    }
}

/// <summary>
/// Matches NativeLighting.Parameters field for field up to AirDensity; after that the GI fields
/// shift everything, so the two structs are not interchangeable in memory.
/// </summary>
public static class NativeLightingX
{
    public struct Parameters
    {
        public Resolution Resolution;
        public float TerrainWidth;
        public float TerrainHeight;
        public Vector3 SunDirection;
        public int ShadowQuality;
        public float SunAngularDiameter;
        public LightingAmbientOcclusionModel AOModel;
        public int RaytracedAOQuality;
        public int HybridAOQuality;
        public int HybridAOOctaves;
        public float Exposure;
        public float SunIntensity;
        public float AmbientIntensity;
        public Vector3 SunColor;
        public Vector3 AmbientColor;
        public float DefaultColor;
        public int DayBegin;
        public int DayEnd;
        public float Latitude;
        public float NorthDirection;
        public float AirDensity;
        public float GIIntensity;
        public int GIResolution;
        public int GIRayQuality;
        [MarshalAs(UnmanagedType.I1)]
        public bool UseDirectLighting;
        [MarshalAs(UnmanagedType.I1)]
        public bool UseAmbientLighting;
        [MarshalAs(UnmanagedType.I1)]
        public bool UseShadows;
        [MarshalAs(UnmanagedType.I1)]
        public bool UseAmbientOcclusion;
        [MarshalAs(UnmanagedType.I1)]
        public bool UseGI;
        [MarshalAs(UnmanagedType.I1)]
        public bool AoCached;
    }
}
