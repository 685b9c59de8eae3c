/*
 * Holds the saved state of a 3D preview. A Viewport groups the reference-object list, a camera
 * preset and a ViewportRenderSettings block with the overlay choices, and each part starts filled
 * with defaults from field initializers or a constructor. After deserialization, a hook replaces a
 * missing camera or render-settings object with a new one, so code that reads Viewport.Camera or
 * Viewport.Settings gets non-null objects. ViewportRenderSettings is a flat set of lighting,
 * atmosphere, fog and quality values with no logic linking them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;


namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// Viewport settings for rendering a 3D preview.
    /// </summary>
    public class Viewport
    {
        /// <summary>
        /// Set inline so that a Viewport made with new, or by a deserializer that runs the default
        /// constructor, starts with an empty list rather than null.
        /// </summary>
        private List<ViewportReferenceObject> referenceObjects = new List<ViewportReferenceObject>();
        /// <summary>
        /// Camera and render settings start as new instances; the deserialization hook below
        /// rebuilds them if stored data set them to null.
        /// </summary>
        private CameraPreset camera = new CameraPreset();
        private ViewportRenderSettings settings = new ViewportRenderSettings();
        /// <summary>
        /// Starts at 2, the same value given by the DefaultValue attribute on OverlayOpacity.
        /// </summary>
        private int overlayOpacity = 2;
        /// <summary>
        /// Left at 0, which matches the DefaultValue attribute on OverlayImage.
        /// </summary>
        private int overlayImage;
        
        /// <summary>
        /// List of reference objects to be rendered in viewport.
        /// </summary>
        public List<ViewportReferenceObject> ReferenceObjects { get => referenceObjects; set => referenceObjects = value; }
         
        /// <summary>
        /// Camera settings for preview.
        /// </summary>
        public CameraPreset Camera { get => camera; set => camera = value; }
        
        /// <summary>
        /// Viewport settings for rendering preview.
        /// </summary>
        public ViewportRenderSettings Settings { get => settings; set => settings = value; }
        
        /// <summary>
        /// The opacity of the overlay.
        /// </summary>
        [DefaultValue(2)]
        public int OverlayOpacity { get => overlayOpacity; set => overlayOpacity = value; }
        
        /// <summary>
        /// The reference image.
        /// </summary>
        [DefaultValue(0)]
        public int OverlayImage { get => overlayImage; set => overlayImage = value; }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string overlayFile = "";
        /// <summary>
        /// Custom overlay file.
        /// </summary>
        public string CustomOverlayFile { get => overlayFile; set => overlayFile = value; }

        /// <summary>
        /// Invoked when deserialized.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            // Newtonsoft.Json calls this method after it fills in the object. An explicit null in
            // the stored JSON overwrites the field initializer, so both references are rebuilt
            // here before any caller reads them.
            if (Camera == null)
                Camera = new CameraPreset();
            if (Settings == null)
                Settings = new ViewportRenderSettings();
        }
    }

    /// <summary>
    /// Settings specific to rendering a viewport.
    /// </summary>
    public class ViewportRenderSettings
    {
        /// <summary>
        /// These fields hold the live values. Their starting values come from the constructor
        /// below, not from the DefaultValue attributes, because DefaultValueAttribute is metadata
        /// and never assigns a value itself.
        /// </summary>
        private RenderMode renderMode;
        private float sunAltitude;
        private float sunAzimuth;
        private float sunIntensity;
        private float airDensity;
        private float ambientIntensity;
        private float exposure;
        /// <summary>
        /// Fog mode is a plain int, not an enum, and the constructor leaves it at 0.
        /// </summary>
        private int fogMode;
        private float fogDensity;
        private Color fogColor;
        private float groundBrightness;
        private float haze;
        private float ozone;
        /// <summary>
        /// The constructor never sets gi, so it stays false until it is assigned.
        /// </summary>
        private bool gi;
        private int quality;
        private int giQuality;

        /// <summary>
        /// Every new instance starts with these numbers, including one a deserializer creates
        /// before it reads stored values. A field that is missing from stored data keeps the value
        /// assigned here.
        /// </summary>
        public ViewportRenderSettings()
        {
            renderMode = RenderMode.Beauty;
            sunAltitude = 16;
            sunAzimuth = 176;
            sunIntensity = 1;
            airDensity = 1;
            ambientIntensity = 1;
            exposure = 1;
            fogDensity = 15;
            // The fog color is built by passing a hex string to the Color string constructor.
            fogColor = new Color("#fdeed0");
            groundBrightness = 12;
            haze = 1;
            ozone = 1;
            // Quality and GI quality are integer levels, and nothing in this class limits their
            // range.
            quality = 5;
            giQuality = 28;
        }
        
        /// <summary>
        /// Render mode.
        /// </summary>
        public RenderMode RenderMode { get => renderMode; set => renderMode = value; }
        
        /// <summary>
        /// Sun altitude.
        /// </summary>
        [DefaultValue(33f)]
        public float SunAltitude { get => sunAltitude; set => sunAltitude = value; }
        
        /// <summary>
        /// Sun azimuth.
        /// </summary>
        [DefaultValue(45f)]
        public float SunAzimuth { get => sunAzimuth; set => sunAzimuth = value; }
        
        /// <summary>
        /// The intensity of the sun.
        /// </summary>
        [DefaultValue(1f)]
        public float SunIntensity { get => sunIntensity; set => sunIntensity = value; }
        
        /// <summary>
        /// Density of the atmosphere.
        /// </summary>
        [DefaultValue(1f)]
        public float AirDensity { get => airDensity; set => airDensity = value; }
        
        /// <summary>
        /// Intensity of ambient lighting.
        /// </summary>
        [DefaultValue(1f)]
        public float AmbientIntensity { get => ambientIntensity; set => ambientIntensity = value; }
        
        /// <summary>
        /// Adjusts the exposure level of the render.
        /// </summary>
        [DefaultValue(1f)]
        public float Exposure { get => exposure; set => exposure = value; }
        
        /// <summary>
        /// Fog mode.
        /// </summary>
        [DefaultValue(0)]
        public int FogMode { get => fogMode; set => fogMode = value; }
        
        /// <summary>
        /// Fog density.
        /// </summary>
        [DefaultValue(0.2f)]
        public float FogDensity { get => fogDensity; set => fogDensity = value; }
        
        /// <summary>
        /// Fog coloring.
        /// </summary>
        public Color FogColor { get => fogColor; set => fogColor = value; }
        
        /// <summary>
        /// Overall brightness of the ground.
        /// </summary>
        [DefaultValue(0.8f)]
        public float GroundBrightness { get => groundBrightness; set => groundBrightness = value; }
        
        /// <summary>
        /// Haze of the atmosphere.
        /// </summary>
        [DefaultValue(1f)]
        public float Haze { get => haze; set => haze = value; }
        
        /// <summary>
        /// Amount of ozone in the atmosphere.
        /// </summary>
        [DefaultValue(1f)]
        public float Ozone { get => ozone; set => ozone = value; }
        
        /// <summary>
        /// Global Illumination.
        /// </summary>
        [DefaultValue(false)]
        public bool GI { get => gi; set => gi = value; }
        
        /// <summary>
        /// Overall rendering quality.
        /// </summary>
        [DefaultValue(3)]
        public int Quality { get => quality; set => quality = value; }
        
        /// <summary>
        /// Global illumination quality.
        /// </summary>
        [DefaultValue(32)]
        public int GIQuality { get => giQuality; set => giQuality = value; }
    }
}
