/*
 * Holds viewport render settings for sun, air, fog, exposure, ground and global illumination as
 * settable properties with starting values.
 */
using DalsaTec.Gaea.Definitions;
using System.ComponentModel;
namespace DalsaTec.Gaea.Engine.Fx
{
	// Data Contract for viewport rendering settings
	public class ViewportRenderSettings
	{
        public RenderMode RenderMode { get; set; } = RenderMode.PBR_Basic;

        /// <summary>
        /// DefaultValue attributes are only metadata for serializers and designers; the property
        /// initializers set what a new instance actually holds.
        /// </summary>
        [DefaultValue(33f)]
        public float SunAltitude { get; set; } = 33.0f;

        [DefaultValue(45f)]
        public float SunAzimuth { get; set; } = 45.0f;

        [DefaultValue(1f)]
        public float SunIntensity { get; set; } = 1f;

        [DefaultValue(1f)]
        public float AirDensity { get; set; } = 1f;

        [DefaultValue(1f)]
        public float AmbientIntensity { get; set; } = 1f;

        [DefaultValue(1f)]
        public float Exposure { get; set; } = 1.7f;

        /// <summary>
        /// No initializer, so FogMode starts at 0, as GI below starts at false.
        /// </summary>
        [DefaultValue(0)]
        public int FogMode { get; set; }

        [DefaultValue(0.2f)]
        public float FogDensity { get; set; } = 0.15f;

        /// <summary>
        /// FogColor is built from a hex string on each construction and carries no DefaultValue
        /// attribute.
        /// </summary>
        public Color FogColor { get; set; } = new Color("#8ea0b4");
        [DefaultValue(0.8f)]
        public float GroundBrightness { get; set; } = 1.2f;

        [DefaultValue(1f)]
        public float Haze { get; set; } = 1f;

        [DefaultValue(1f)]
        public float Ozone { get; set; } = 1f;

        [DefaultValue(false)]
        public bool GI { get; set; }

        [DefaultValue(3)]
        public int Quality { get; set; } = 3;

        [DefaultValue(32)]
        public int GIQuality { get; set; } = 32;
	}
}
