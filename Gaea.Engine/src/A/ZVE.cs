/*
 * Builds the fixed list of layer types that the plugin loader works from, and beside it one live
 * instance of each. The constructor first appends every type with Add, then walks the list and
 * creates one object per entry, so C ends up parallel to the list: C[i] is the instance of
 * this[i]. Because the instances are made in the constructor, every new ZVE runs each listed
 * layer's parameterless constructor once and holds its own separate set of objects.
 */
using System;
using System.Collections.Generic;

namespace A
{
    /// <summary>
    /// List of Layers to be loaded in the plugin loader
    /// </summary>
    internal class ZVE : List<Type>
    {
        // One instance of each listed layer type
        internal List<Gaea.Engine.Core.Layer.LayerBase> C = new List<Gaea.Engine.Core.Layer.LayerBase>();

        /// <summary>
        /// Adding a line below both registers a type and instantiates it, so any type added here
        /// needs a public parameterless constructor; otherwise Activator.CreateInstance throws
        /// MissingMethodException and no ZVE can be constructed.
        /// </summary>
        internal ZVE()
        {
            // Entries from here through ZeroBorders are in alphabetical order of class name,
            // ignoring case and namespace; List<Type> keeps insertion order, so this is also the
            // order of the instances in C.
            Add(typeof(Gaea.Layers.Utility.Abs));
            Add(typeof(Gaea.Layers.Selectors.Angle));
            Add(typeof(Gaea.Layers.Filter.Aperture));
            Add(typeof(Gaea.Layers.Filter.Apex));
            Add(typeof(Gaea.Layers.Utility.AutoLevel));
            Add(typeof(Gaea.Layers.Utility.Blur));
            Add(typeof(Gaea.Layers.Primitives.Bomber));
            Add(typeof(Gaea.Layers.Erosion.Breaker));
            Add(typeof(Gaea.Layers.Color.BrightnessContrast));
            Add(typeof(Gaea.Layers.Erosion.Buildup));
            // CE1, Cells and CEt sit in this order because the sort ignores case: compared as ce1,
            // cells and cet, the third letters 1, l and t decide it.
            Add(typeof(Gaea.Layers.Erosion.CE1));
            Add(typeof(Gaea.Layers.Filter.Cells));
            Add(typeof(Gaea.Layers.Erosion.CEt));
            Add(typeof(Gaea.Layers.Utility.Clamp));
            Add(typeof(Gaea.Layers.Color.CLUTer));
            Add(typeof(Gaea.Layers.Color.ColorFx));
            Add(typeof(Gaea.Layers.Utility.Combine));
            Add(typeof(Gaea.Layers.Primitives.Constant));
            Add(typeof(Gaea.Layers.Primitives.Cracks));
            Add(typeof(Gaea.Layers.Primitives.Crater));
            Add(typeof(Gaea.Layers.Selectors.Curvature));
            Add(typeof(Gaea.Layers.Utility.Denoise));
            Add(typeof(Gaea.Layers.Filter.Details));
            Add(typeof(Gaea.Layers.Utility.Displace));
            Add(typeof(Gaea.Layers.Filter.Distribution));
            Add(typeof(Gaea.Layers.DataMaps.Dither));
            Add(typeof(Gaea.Layers.Primitives.Draw));
            Add(typeof(Gaea.Layers.Primitives.Dunes));
            Add(typeof(Gaea.Layers.Erosion.E4Erosion));
            Add(typeof(Gaea.Layers.Erosion.E5Erosion));
            Add(typeof(Gaea.Layers.Erosion.Fault));
            Add(typeof(Gaea.Layers.Primitives.FileInput));
            Add(typeof(Gaea.Layers.Utility.Flip));
            Add(typeof(Gaea.Layers.DataMaps.FlowMap));
            Add(typeof(Gaea.Layers.Erosion.Fold));
            Add(typeof(Gaea.Layers.Utility.Gamma));
            Add(typeof(Gaea.Layers.Primitives.Gradient));
            Add(typeof(Gaea.Layers.Erosion.Grooves));
            Add(typeof(Gaea.Layers.DataMaps.GrowthMap));
            Add(typeof(Gaea.Layers.Selectors.Height));
            Add(typeof(Gaea.Layers.Erosion.Hydro));
            Add(typeof(Gaea.Layers.Primitives.Igneous));
            Add(typeof(Gaea.Layers.Primitives.Island));
            Add(typeof(Gaea.Layers.Erosion.JaggedErosion));
            Add(typeof(Gaea.Layers.Erosion.Landform));
            Add(typeof(Gaea.Layers.Primitives.LineNoise));
            Add(typeof(Gaea.Layers.Primitives.Mask));
            Add(typeof(Gaea.Layers.Output.MeshOutput));
            Add(typeof(Gaea.Layers.Primitives.Mountain));
            Add(typeof(Gaea.Layers.Filter.Noise));
            Add(typeof(Gaea.Layers.Color.NormalMap));
            Add(typeof(Gaea.Layers.DataMaps.Occlusion));
            Add(typeof(Gaea.Layers.Filter.Origami));
            Add(typeof(Gaea.Layers.Primitives.Perlin));
            Add(typeof(Gaea.Layers.Utility.Placer));
            Add(typeof(Gaea.Layers.Primitives.Plates));
            Add(typeof(Gaea.Layers.Filter.Polar));
            Add(typeof(Gaea.Layers.Portals.Portal));
            Add(typeof(Gaea.Layers.DataMaps.Protrusion));
            Add(typeof(Gaea.Layers.Color.QuickColor));
            Add(typeof(Gaea.Layers.Primitives.Range));
            Add(typeof(Gaea.Layers.Utility.Reconstruct));
            Add(typeof(Gaea.Layers.Filter.Recurve));
            Add(typeof(Gaea.Layers.Filter.Repulse));
            Add(typeof(Gaea.Layers.Primitives.Resource));
            // RGBExtractor and RGBMixer fall between Resource and Route by the same
            // case-insensitive ordering.
            Add(typeof(Gaea.Layers.Color.RGBExtractor));
            Add(typeof(Gaea.Layers.Color.RGBMixer));
            Add(typeof(Gaea.Layers.Logic.Route));
            Add(typeof(Gaea.Layers.Color.SatMaps));
            Add(typeof(Gaea.Layers.Output.SaveOutput));
            Add(typeof(Gaea.Layers.Erosion.Sediment));
            Add(typeof(Gaea.Layers.Utility.Sharpen));
            Add(typeof(Gaea.Layers.Filter.Sine));
            Add(typeof(Gaea.Layers.Selectors.Slope));
            Add(typeof(Gaea.Layers.Primitives.SlopeNoise));
            Add(typeof(Gaea.Layers.Snow.Snow));
            Add(typeof(Gaea.Layers.DataMaps.SoilMap));
            Add(typeof(Gaea.Layers.Color.Splat));
            Add(typeof(Gaea.Layers.Erosion.Stratify));
            Add(typeof(Gaea.Layers.DataMaps.Surfacer));
            Add(typeof(Gaea.Layers.Filter.Swirl));
            Add(typeof(Gaea.Layers.Logic.Switch));
            Add(typeof(Gaea.Layers.Color.Synthesizer));
            Add(typeof(Gaea.Layers.Erosion.Talus));
            Add(typeof(Gaea.Layers.DataMaps.Texture));
            Add(typeof(Gaea.Layers.Erosion.Thermal));
            Add(typeof(Gaea.Layers.Utility.Threshold));
            Add(typeof(Gaea.Layers.Color.Vegetation));
            Add(typeof(Gaea.Layers.DataMaps.VelocityMap));
            Add(typeof(Gaea.Layers.Primitives.Voronoi));
            Add(typeof(Gaea.Layers.Primitives.VoronoiPlus));
            Add(typeof(Gaea.Layers.Filter.Whorl));
            // ZeroBorders closes the alphabetical block; entries after it are appended without
            // regard to name.
            Add(typeof(Gaea.Layers.Erosion.ZeroBorders));
            // Appending at the end leaves every existing index in this list and in C where it was,
            // whereas inserting in the middle would shift all later positions.
            Add(typeof(Gaea.Layers.Filter.Shaper));
            Add(typeof(Gaea.Layers.Color.LightX));
            Add(typeof(Gaea.Layers.Water.Lake));
            Add(typeof(Gaea.Layers.Utility.Curve));
            Add(typeof(Gaea.Layers.DataMaps.Cartography));
            Add(typeof(Gaea.Layers.Erosion.StackedErosion));
            Add(typeof(Gaea.Layers.Filter.FractalTerraces));
            Add(typeof(Gaea.Layers.Selectors.RockMap));
            Add(typeof(Gaea.Layers.Erosion.Shatter));
            Add(typeof(Gaea.Layers.Snow.IceFloe));
            Add(typeof(Gaea.Layers.LookDev.Surface));
            Add(typeof(Gaea.Layers.Logic.Chokepoint));
            Add(typeof(Gaea.Layers.Utility.FractalWarp));
            Add(typeof(Gaea.Layers.Primitives.MultiFractal));
            Add(typeof(Gaea.Layers.Primitives.Sand));
            Add(typeof(Gaea.Layers.Utility.DirectionWarp));
            // Types from nested namespaces such as Primitives.Variant are listed by full name like
            // any other; the list stores Type values, so the namespace has no effect on how an
            // entry is stored or instantiated.
            Add(typeof(Gaea.Layers.Primitives.Variant.Badlands));
            Add(typeof(Gaea.Layers.Primitives.Variant.Worselands));
            Add(typeof(Gaea.Layers.LookDev.Canyonizer));
            Add(typeof(Gaea.Layers.LookDev.Anastomosis));
            Add(typeof(Gaea.Layers.LookDev.Shear));
            Add(typeof(Gaea.Layers.Primitives.Ridge));
            Add(typeof(Gaea.Layers.Utility.MultiCombine));
            Add(typeof(Gaea.Layers.Utility.Fx));
            Add(typeof(Gaea.Layers.DataMaps.SunlightIntegral));
            Add(typeof(Gaea.Layers.Primitives.Gabor));
            Add(typeof(Gaea.Layers.Primitives.Rocky));
            Add(typeof(Gaea.Layers.LookDev.Valley));
            Add(typeof(Gaea.Layers.Erosion.Wizard));
            // LooperA and LooperB are distinct types, so each gets its own entry and its own
            // instance in C.
            Add(typeof(Gaea.Layers.Logic.LooperA));
            Add(typeof(Gaea.Layers.Logic.LooperB));
            Add(typeof(Gaea.Layers.Primitives.CraterField));
            Add(typeof(Gaea.Layers.LookDev.Rugged));
            Add(typeof(Gaea.Layers.Primitives.Variant.Hill));
            Add(typeof(Gaea.Layers.Water.Sea));
            Add(typeof(Gaea.Layers.Primitives.Variant.Canyon));
            Add(typeof(Gaea.Layers.Filter.SoftClip));
            Add(typeof(Gaea.Layers.Filter.Terrace));
            Add(typeof(Gaea.Layers.Filter.Distance));
            Add(typeof(Gaea.Layers.Filter.Seamless));
            Add(typeof(Gaea.Layers.Primitives.Shelves));
            Add(typeof(Gaea.Layers.Utility.Insert));
            Add(typeof(Gaea.Layers.Primitives.Slump));
            Add(typeof(Gaea.Layers.Filter.Repeat));
            Add(typeof(Gaea.Layers.Color.Biome));
            Add(typeof(Gaea.Layers.Utility.Contrast));
            Add(typeof(Gaea.Layers.Color.HSL));
            Add(typeof(Gaea.Layers.Utility.IntensityBias));
            Add(typeof(Gaea.Layers.Utility.Invert));
            Add(typeof(Gaea.Layers.Utility.Mixer));
            Add(typeof(Gaea.Layers.Water.CoastErosion));
            Add(typeof(Gaea.Layers.Filter.Tau));
            Add(typeof(Gaea.Layers.Logic.TileGate));
            Add(typeof(Gaea.Layers.Erosion.HydrologicalCorrection));
            Add(typeof(Gaea.Layers.Water.Rivers));
            Add(typeof(Gaea.Layers.Filter.TS));
            Add(typeof(Gaea.Layers.Primitives.ShinyWaves));
            Add(typeof(Gaea.Layers.Filter.SlopeBlurNode));
            Add(typeof(Gaea.Layers.Primitives.TileInput));
            Add(typeof(Gaea.Layers.LookDev.Stone));
            Add(typeof(Gaea.Layers.Erosion.Crumble));
            Add(typeof(Gaea.Layers.LookDev.Arboreal));
            // List<Type> does not reject duplicates, so a type added twice here would be
            // instantiated twice and take two slots in C.
            Add(typeof(Gaea.Layers.Primitives.RockNoise));

            // This loop starts only after all Add calls, so it creates exactly one instance per
            // entry, in list order.
            foreach (Type t in this)
            {
                // The as cast stores null for a listed type that isn't a LayerBase instead of
                // throwing, which keeps C the same length as the list; a layer constructor that
                // throws propagates, wrapped in TargetInvocationException, and aborts the whole
                // ZVE constructor.
                C.Add(Activator.CreateInstance(t) as Gaea.Engine.Core.Layer.LayerBase);
            }
        }
    }
}
