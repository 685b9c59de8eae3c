/*
 * Provides one-line helpers of three kinds: type-handle getters, array factories and resetters.
 * The getters return the `RuntimeTypeHandle` of one type each; most of those types are layer types
 * under `Gaea.Layers`. The factories allocate an array of a requested length. The resetters
 * overwrite a caller's variable with its type's default value. No helper keeps state or calls
 * another, so they can be called in any order and from any thread. The factories all share the
 * shape `Create(int)`, so each converts to a `Func<int, T[]>` of its element type.
 */
using Gaea.Engine.Core.Types;
using ImageMagick;
using System;
using System.Runtime.InteropServices;

namespace A
{
	/// <summary>
	/// Builds only the outer array of a jagged `bool` array; each row starts as null and must be
	/// allocated before indexing into it. For example, `Create(3)` gives three null rows, and
	/// `Create(3)[0][0]` throws `NullReferenceException`.
	/// </summary>
	internal sealed class BoolJaggedArrayFactory
	{
		/// <summary>
		/// `length` 0 returns an empty array. A negative length makes the array allocation throw
		/// `OverflowException`, so callers need no separate range check to avoid a silently wrong
		/// array.
		/// </summary>
		internal static bool[][] Create(int length)
		{
			return new bool[length][];
		}
	}
	/// <summary>
	/// Each getter in this file follows the same pattern. `typeof` is bound at compile time, so the
	/// handle always refers to the same type, and repeated calls return equal handles.
	/// `Type.GetTypeFromHandle` turns the handle back into a `Type`.
	/// </summary>
	internal sealed class MixerTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			// Because the operand is a compile-time `typeof`, renaming or moving this layer type
			// fails the build here rather than at run time.
			return typeof(Gaea.Layers.Utility.Mixer).TypeHandle;
		}
	}
	internal sealed class DrawTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Draw).TypeHandle;
		}
	}
	internal sealed class SharpenTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Sharpen).TypeHandle;
		}
	}
	internal sealed class BadlandsTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Variant.Badlands).TypeHandle;
		}
	}
	internal sealed class ColorFxTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.ColorFx).TypeHandle;
		}
	}
	internal sealed class ReconstructTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Reconstruct).TypeHandle;
		}
	}
	internal sealed class HeightTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Selectors.Height).TypeHandle;
		}
	}
	/// <summary>
	/// Like the `bool` factory, this gives only the outer array: every inner `Vector3[]` is null
	/// until assigned.
	/// </summary>
	internal sealed class Vector3JaggedArrayFactory
	{
		internal static System.Numerics.Vector3[][] Create(int length)
		{
			return new System.Numerics.Vector3[length][];
		}
	}
	internal sealed class TerraceTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Terrace).TypeHandle;
		}
	}
	internal sealed class DirectionWarpTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.DirectionWarp).TypeHandle;
		}
	}
	internal sealed class CoastErosionTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Water.CoastErosion).TypeHandle;
		}
	}
	internal sealed class RangeTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Range).TypeHandle;
		}
	}
	internal sealed class GrowthMapTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.DataMaps.GrowthMap).TypeHandle;
		}
	}
	/// <summary>
	/// The elements start as null, not as empty strings, so callers that concatenate or measure
	/// them need a null check or must fill the array first.
	/// </summary>
	internal sealed class StringArrayFactory
	{
		internal static string[] Create(int length)
		{
			return new string[length];
		}
	}
	/// <summary>
	/// `Vector2` is a value type, so every element starts at (0, 0) with no further allocation. For
	/// example, `Create(2)` yields two zero vectors.
	/// </summary>
	internal sealed class Vector2ArrayFactory
	{
		internal static System.Numerics.Vector2[] Create(int length)
		{
			return new System.Numerics.Vector2[length];
		}
	}
	internal sealed class TauTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Tau).TypeHandle;
		}
	}
	internal sealed class ShatterTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.Shatter).TypeHandle;
		}
	}
	internal sealed class BrightnessContrastTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.BrightnessContrast).TypeHandle;
		}
	}
	internal sealed class PerlinTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Perlin).TypeHandle;
		}
	}
	internal sealed class FileInputTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.FileInput).TypeHandle;
		}
	}
	internal sealed class SplatTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.Splat).TypeHandle;
		}
	}
	internal sealed class ShaperTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Shaper).TypeHandle;
		}
	}
	internal sealed class AngleTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Selectors.Angle).TypeHandle;
		}
	}
	/// <summary>
	/// `OpCode` is a struct, so the elements are default `OpCode` values rather than null. Each
	/// slot must be assigned an `OpCodes` field before it is used in emitting.
	/// </summary>
	internal sealed class OpCodeArrayFactory
	{
		internal static System.Reflection.Emit.OpCode[] Create(int length)
		{
			return new System.Reflection.Emit.OpCode[length];
		}
	}
	/// <summary>
	/// Takes the variable by `ref`, so the caller's own storage is overwritten, not a copy. Passing
	/// a field or an array element resets it in place.
	/// </summary>
	internal sealed class EngineVector2Resetter
	{
		internal static void Reset(ref Gaea.Engine.Core.Types.Vector2 value)
		{
			value = default;
		}
	}
	internal sealed class MaskTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Selectors.Mask).TypeHandle;
		}
	}
	internal sealed class DistributionTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Distribution).TypeHandle;
		}
	}
	internal sealed class SaveOutputTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Output.SaveOutput).TypeHandle;
		}
	}
	internal sealed class VoronoiTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Voronoi).TypeHandle;
		}
	}
	/// <summary>
	/// Unlike its neighbours, this handle is for `object`, the root of every reference type, not
	/// for a layer.
	/// </summary>
	internal sealed class ObjectTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(object).TypeHandle;
		}
	}
	internal sealed class MultiCombineTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.MultiCombine).TypeHandle;
		}
	}
	internal sealed class IslandTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Island).TypeHandle;
		}
	}
	internal sealed class CurvatureTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Selectors.Curvature).TypeHandle;
		}
	}
	internal sealed class RocksTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Rocks).TypeHandle;
		}
	}
	internal sealed class RockMapTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Selectors.RockMap).TypeHandle;
		}
	}
	internal sealed class BreakerTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.Breaker).TypeHandle;
		}
	}
	/// <summary>
	/// Zeroes every lane of the vector. The lane count is `Vector&lt;float&gt;.Count`, which varies
	/// with the processor, so the number of floats cleared is not fixed.
	/// </summary>
	internal sealed class FloatVectorResetter
	{
		internal static void Reset(ref global::System.Numerics.Vector<float> value)
		{
			value = default;
		}
	}
	internal sealed class OrigamiTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Origami).TypeHandle;
		}
	}
	internal sealed class FaultTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.Fault).TypeHandle;
		}
	}
	/// <summary>
	/// Points outside `Gaea.Layers`, at the preset type in `Gaea.Services`. Moving that service
	/// type breaks this getter as well.
	/// </summary>
	internal sealed class PresetTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Services.Preset.Preset).TypeHandle;
		}
	}
	internal sealed class SoilMapTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.DataMaps.SoilMap).TypeHandle;
		}
	}
	internal sealed class CurveTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Curve).TypeHandle;
		}
	}
	internal sealed class AutoLevelTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.AutoLevel).TypeHandle;
		}
	}
	/// <summary>
	/// The outer array only; each `ushort[]` row is null until allocated.
	/// </summary>
	internal sealed class UShortJaggedArrayFactory
	{
		internal static ushort[][] Create(int length)
		{
			return new ushort[length][];
		}
	}
	internal sealed class MountainTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Mountain).TypeHandle;
		}
	}
	internal sealed class DunesTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Dunes).TypeHandle;
		}
	}
	/// <summary>
	/// The slots hold interface references and start as null, so code that iterates the array
	/// before filling it must skip nulls.
	/// </summary>
	internal sealed class DrawableArrayFactory
	{
		internal static IDrawable[] Create(int length)
		{
			return new IDrawable[length];
		}
	}
	internal sealed class SineTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Sine).TypeHandle;
		}
	}
	internal sealed class LightXTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.LightX).TypeHandle;
		}
	}
	internal sealed class ApertureTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Aperture).TypeHandle;
		}
	}
	/// <summary>
	/// `OpCodes` is a static class, so this handle describes the type only; no instance can be
	/// created from it.
	/// </summary>
	internal sealed class OpCodesTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(System.Reflection.Emit.OpCodes).TypeHandle;
		}
	}
	/// <summary>
	/// Elements start at `CurvePoint`'s default value: null if it is a reference type, zeroed
	/// fields if it is a struct.
	/// </summary>
	internal sealed class CurvePointArrayFactory
	{
		internal static Gaea.Core.Types.CurvePoint[] Create(int length)
		{
			return new Gaea.Core.Types.CurvePoint[length];
		}
	}
	internal sealed class MeshOutputTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Output.MeshOutput).TypeHandle;
		}
	}
	internal sealed class DitherTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.DataMaps.Dither).TypeHandle;
		}
	}
	internal sealed class SedimentTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.Sediment).TypeHandle;
		}
	}
	internal sealed class CanyonizerTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.LookDev.Canyonizer).TypeHandle;
		}
	}
	internal sealed class ConstantTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Constant).TypeHandle;
		}
	}
	/// <summary>
	/// Every slot is null until assigned. The array holds references and does nothing to load
	/// assemblies.
	/// </summary>
	internal sealed class AssemblyArrayFactory
	{
		internal static System.Reflection.Assembly[] Create(int length)
		{
			return new System.Reflection.Assembly[length];
		}
	}
	internal sealed class RepulseTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Repulse).TypeHandle;
		}
	}
	internal sealed class HydroTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.Hydro).TypeHandle;
		}
	}
	/// <summary>
	/// The runtime zero-fills the buffer, so a fresh array from `Create(n)` holds n zero bytes with
	/// no explicit clear needed.
	/// </summary>
	internal sealed class ByteArrayFactory
	{
		internal static byte[] Create(int length)
		{
			return new byte[length];
		}
	}
	internal sealed class DoubleArrayFactory
	{
		internal static double[] Create(int length)
		{
			return new double[length];
		}
	}
	internal sealed class ThermalTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.Thermal).TypeHandle;
		}
	}
	internal sealed class MultiFractalTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.MultiFractal).TypeHandle;
		}
	}
	internal sealed class ClampTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Clamp).TypeHandle;
		}
	}
	internal sealed class ProtrusionTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.DataMaps.Protrusion).TypeHandle;
		}
	}
	internal sealed class GradientTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Gradient).TypeHandle;
		}
	}
	/// <summary>
	/// Each element is an all-zero `Vector&lt;float&gt;`. The total float capacity is `length`
	/// times `Vector&lt;float&gt;.Count`. For example, where `Count` is 8, `Create(4)` holds 32
	/// floats.
	/// </summary>
	internal sealed class FloatVectorArrayFactory
	{
		internal static global::System.Numerics.Vector<float>[] Create(int length)
		{
			return new global::System.Numerics.Vector<float>[length];
		}
	}
	internal sealed class SynthesizerTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.Synthesizer).TypeHandle;
		}
	}
	internal sealed class WhorlTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Whorl).TypeHandle;
		}
	}
	internal sealed class AbsTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Abs).TypeHandle;
		}
	}
	/// <summary>
	/// The slots start null. The array never disposes the images placed in it, so disposing them
	/// stays with whoever owns those images.
	/// </summary>
	internal sealed class MagickImageArrayFactory
	{
		internal static IMagickImage[] Create(int length)
		{
			return new IMagickImage[length];
		}
	}
	internal sealed class LandformTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.Landform).TypeHandle;
		}
	}
	internal sealed class DetailsTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Details).TypeHandle;
		}
	}
	/// <summary>
	/// A second type drawn from `Gaea.Services` rather than `Gaea.Layers`.
	/// </summary>
	internal sealed class StatConnectedTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Services.Statistics.StatConnected).TypeHandle;
		}
	}
	internal sealed class RouteTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Route).TypeHandle;
		}
	}
	internal sealed class CartographyTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.DataMaps.Cartography).TypeHandle;
		}
	}
	internal sealed class BiomeTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.Biome).TypeHandle;
		}
	}
	/// <summary>
	/// Sets the caller's `Guid` to `default(Guid)`, which compares equal to `Guid.Empty`.
	/// </summary>
	internal sealed class GuidResetter
	{
		internal static void Reset(ref Guid value)
		{
			value = default;
		}
	}
	internal sealed class NoiseTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Noise).TypeHandle;
		}
	}
	internal sealed class E4ErosionTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.E4Erosion).TypeHandle;
		}
	}
	internal sealed class IntArrayFactory
	{
		internal static int[] Create(int length)
		{
			return new int[length];
		}
	}
	internal sealed class SlopeTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Selectors.Slope).TypeHandle;
		}
	}
	internal sealed class AnastomosisTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.LookDev.Anastomosis).TypeHandle;
		}
	}
	internal sealed class ContrastTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Contrast).TypeHandle;
		}
	}
	/// <summary>
	/// The class name does not name the type returned here, which is `IDU`, so search for `IDU`
	/// when tracing uses of this handle.
	/// </summary>
	internal sealed class ExternalInterfaceTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(IDU).TypeHandle;
		}
	}
	internal sealed class ResourceTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Resource).TypeHandle;
		}
	}
	internal sealed class IgneousTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Igneous).TypeHandle;
		}
	}
	/// <summary>
	/// Overwrites the variable with `default` for `Fixed`: zeroed fields if it is a struct, null if
	/// it is a class.
	/// </summary>
	internal sealed class FixedResetter
	{
		internal static void Reset(ref Gaea.Processors.Renderer.Fixed value)
		{
			value = default;
		}
	}
	internal sealed class ThresholdTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Threshold).TypeHandle;
		}
	}
	internal sealed class StackedErosionTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.StackedErosion).TypeHandle;
		}
	}
	internal sealed class BlurTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Blur).TypeHandle;
		}
	}
	internal sealed class NormalMapTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.NormalMap).TypeHandle;
		}
	}
	internal sealed class E5ErosionTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.E5Erosion).TypeHandle;
		}
	}
	internal sealed class SlopeNoiseTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.SlopeNoise).TypeHandle;
		}
	}
	internal sealed class VegetationTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.Vegetation).TypeHandle;
		}
	}
	internal sealed class ShearTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.LookDev.Shear).TypeHandle;
		}
	}
	internal sealed class IntensityBiasTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.IntensityBias).TypeHandle;
		}
	}
	internal sealed class CracksTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Cracks).TypeHandle;
		}
	}
	/// <summary>
	/// Allocates only the array of `SharedArray&lt;float&gt;` slots. No shared buffer is created,
	/// and each slot holds its type's default until assigned.
	/// </summary>
	internal sealed class SharedFloatArrayFactory
	{
		internal static SharedMemory.SharedArray<float>[] Create(int length)
		{
			return new SharedMemory.SharedArray<float>[length];
		}
	}
	internal sealed class RGBExtractorTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.RGBExtractor).TypeHandle;
		}
	}
	internal sealed class IceFloeTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Snow.IceFloe).TypeHandle;
		}
	}
	internal sealed class BuildupTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.Buildup).TypeHandle;
		}
	}
	/// <summary>
	/// Same `ref` reset as the other resetters. Afterwards the caller's vector is (0, 0, 0).
	/// </summary>
	internal sealed class Vector3Resetter
	{
		internal static void Reset(ref global::System.Numerics.Vector3 value)
		{
			value = default;
		}
	}
	internal sealed class PlacerTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Placer).TypeHandle;
		}
	}
	internal sealed class FlipTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Flip).TypeHandle;
		}
	}
	/// <summary>
	/// Like the `byte` factory, the runtime zero-fills the array, so every `short` starts at 0.
	/// </summary>
	internal sealed class ShortArrayFactory
	{
		internal static short[] Create(int length)
		{
			return new short[length];
		}
	}
	/// <summary>
	/// The last getter in this file, following the same compile-time `typeof` pattern as the
	/// others.
	/// </summary>
	internal sealed class StratifyTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.Stratify).TypeHandle;
		}
	}
}
