/*
 * Places height-field stamps onto destination maps and resizes maps, working on float channels row
 * by row with Parallel.For. Stamping has three forms. ConstructionTransform walks a clipped
 * bounding box, stepping the inverse rotation incrementally, and can first area-reduce the source.
 * MultiTransform maps each destination pixel back through translation, rotation and scale, and can
 * first crop and reduce the source. Insert copies or blends an unrotated stamp. Resizing
 * dispatches to bilinear, separable kernel-filtered or multi-step paths; the multi-step paths
 * chain box reductions, monotone enlargements refined against a reference copy, and a final
 * bilinear fit. Every parallel job is a worker object whose fields are filled before the loop
 * starts and only read by rows, each row writes a disjoint slice of its output, and intermediate
 * maps are created and disposed inside these chains, so map ownership matters when editing them.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Utilities;

public static partial class Transformer
{
  /// <summary>
  /// Bundles a precomputed kernel table with its support radius. SampleFiltered and
  /// SampleFilteredClamped read the table by normalised distance, and ResizeSeparable uses
  /// useFloatScale to choose between ResizeAxisScaled and ResizeAxis for both of its axis passes.
  /// </summary>
  private class ResampleFilter
  {
    public bool useFloatScale;
    /// <summary>
    /// Kernel radius at unit scale. SampleFiltered multiplies the window radius by it and divides
    /// the table step by it, so a wider support both widens the sample window and stretches the
    /// table across that wider window.
    /// </summary>
    public float support;
    /// <summary>
    /// Weights sampled at evenly spaced distances, or null when the factory returns none; in that
    /// case SampleFiltered falls back to a weight that falls linearly with the scaled distance.
    /// </summary>
    public float[] kernelTable;

    /// <summary>
    /// The factory runs once here, so each filter's table is built a single time during static
    /// construction and is then shared by every resize call that uses the filter.
    /// </summary>
    public ResampleFilter(KernelFactory factory, float support, bool useFloatScale = false)
    {
      kernelTable = factory();
      this.support = support;
      this.useFloatScale = useFloatScale;
    }
  }

  /// <summary>
  /// Sets what the stamp position refers to. Insert shifts the stamp back by a fixed multiple of
  /// its size for Center, while MultiTransform renders around the position and shifts by a multiple
  /// of the scaled size for TopLeft instead.
  /// </summary>
  public enum AnchorPosition
  {
    TopLeft,
    Center
  }

  /// <summary>
  /// None and Blend are handled directly by Insert and MultiTransform: None also drops any mask,
  /// and Blend keeps the mask as a per-pixel weight. Every other mode is turned into a cached
  /// two-argument delegate and routed to the delegate overload.
  /// </summary>
  public enum BlendMode
  {
    None,
    Blend,
    Add,
    Subtract,
    Difference,
    Multiply,
    Screen,
    Max,
    Min,
    // Members the nodes name
    Over
  }

  /// <summary>
  /// Resize maps LinearFast to ResizeBilinear, HighQuality to ResizeMultiStep and OverSmooth to
  /// ResizeSoft; any other value cast into this enum makes Resize throw.
  /// </summary>
  public enum ResizeMethod
  {
    LinearFast,
    HighQuality,
    OverSmooth,
    // Names the nodes use, each on the method that serves it
    Bilinear = LinearFast,
    NearestNeighbor = LinearFast,
    Internal = LinearFast,
    BiCubic = HighQuality,
    Bicubic = HighQuality,
    Fit = HighQuality,
    MidPoint = HighQuality, // ResizeMultiStep halves step by step
    BSpline = OverSmooth // ResizeSoft filters with a cubic B-spline
  }

  /// <summary>
  /// Draft always samples a single source cell. In ConstructionTransform, High uses bicubic
  /// sampling on an area-reduced copy and Medium uses bilinear sampling; in MultiTransform, High
  /// pre-resamples source and mask before bilinear sampling.
  /// </summary>
  public enum TransformQuality
  {
    Draft,
    Medium,
    High
  }

  /// <summary>
  /// Describes the span of source cells that feed one output cell in ResampleArea: indices from
  /// StartIndex up to but excluding EndIndex, partial weights for the two end cells, and the span
  /// length that normalises the weighted sum.
  /// </summary>
  private readonly record struct PixelWeights(
    int StartIndex,
    int EndIndex,
    double FirstWeight,
    double LastWeight,
    double TotalWeight)
  {
    /// <summary>
    /// StartIndex is tested first, so a span that begins and ends in the same cell is weighted by
    /// FirstWeight alone. The closing cell gets LastWeight, and every interior cell gets the same
    /// fixed weight.
    /// </summary>
    public double WeightAt(int index)
    {
      if (index != StartIndex)
        return index != EndIndex - NumericConstants.GetInt(0) ? NumericConstants.GetDouble(2) : LastWeight;
      return FirstWeight;
    }
  }

  /// <summary>
  /// Holds the blend operators and kernel factories as instance methods on one shared Instance.
  /// Static fields cache delegates to the operators; Insert and MultiTransform fill them lazily
  /// with ??=, so repeated calls reuse one delegate instead of allocating a new one each time.
  /// </summary>
  private sealed class BlendFunctions
  {
    /// <summary>
    /// Delegates used by the BlendMode overload of Insert; each stays null until the first call
    /// that needs it. Concurrent first calls can each assign an equivalent delegate to the same
    /// method.
    /// </summary>
    public static System.Func<float, float, float> AddOperator;
    public static System.Func<float, float, float> SubtractOperator;
    public static System.Func<float, float, float> DifferenceOperator;
    public static System.Func<float, float, float> MultiplyOperator;
    public static System.Func<float, float, float> ScreenOperator;
    public static System.Func<float, float, float> MaxOperator;
    public static System.Func<float, float, float> MinOperator;
    /// <summary>
    /// Delegates used by the BlendMode overload of MultiTransform. Their methods have the same
    /// bodies as the Insert set but are cached in separate fields.
    /// </summary>
    public static System.Func<float, float, float> MultiAddOperator;
    public static System.Func<float, float, float> MultiSubtractOperator;
    public static System.Func<float, float, float> MultiDifferenceOperator;
    public static System.Func<float, float, float> MultiMultiplyOperator;
    public static System.Func<float, float, float> MultiScreenOperator;
    public static System.Func<float, float, float> MultiMaxOperator;
    public static System.Func<float, float, float> MultiMinOperator;
    /// <summary>
    /// The single instance behind every cached delegate and behind the kernel factories passed to
    /// ResampleFilter in the static constructor.
    /// </summary>
    public static readonly BlendFunctions Instance = new();

    internal float Add2(float left, float right)
    {
      return left + right;
    }

    internal float Subtract2(float left, float right)
    {
      return left - right;
    }

    /// <summary>
    /// Absolute difference, so the result does not depend on which operand is the destination
    /// value.
    /// </summary>
    internal float Difference2(float left, float right)
    {
      return System.Math.Abs(left - right);
    }

    internal float Multiply2(float left, float right)
    {
      return left * right;
    }

    /// <summary>
    /// Screen blend: each input is subtracted from a fixed constant, the two results are
    /// multiplied, and that product is subtracted from the same constant again.
    /// </summary>
    internal float Screen2(float left, float right)
    {
      return NumericConstants.GetFloat(1) - ((NumericConstants.GetFloat(1) - left) * (NumericConstants.GetFloat(1) - right));
    }

    /// <summary>
    /// Written as a negated comparison, so a tie or a NaN left operand returns right. A NaN right
    /// operand is also returned, because any comparison with NaN is false.
    /// </summary>
    internal float Max2(float left, float right)
    {
      if (!(left > right)) return right;
      return left;
    }

    /// <summary>
    /// Same negated form as Max2: ties return right, and a NaN on either side yields right.
    /// </summary>
    internal float Min2(float left, float right)
    {
      if (!(left < right)) return right;
      return left;
    }

    internal float AddPixels(float left, float right)
    {
      return left + right;
    }

    internal float SubtractPixels(float left, float right)
    {
      return left - right;
    }

    internal float DifferencePixels(float left, float right)
    {
      return System.Math.Abs(left - right);
    }

    internal float MultiplyPixels(float left, float right)
    {
      return left * right;
    }

    internal float ScreenPixels(float left, float right)
    {
      return NumericConstants.GetFloat(1) - ((NumericConstants.GetFloat(1) - left) * (NumericConstants.GetFloat(1) - right));
    }

    /// <summary>
    /// Same body and the same tie and NaN behaviour as Max2.
    /// </summary>
    internal float MaxPixels(float left, float right)
    {
      if (!(left > right)) return right;
      return left;
    }

    /// <summary>
    /// Same body and the same tie and NaN behaviour as Min2.
    /// </summary>
    internal float MinPixels(float left, float right)
    {
      if (!(left < right)) return right;
      return left;
    }

    /// <summary>
    /// Cubic table for cubicFilter; the two constants passed are the b and c shape parameters of
    /// CubicWeight.
    /// </summary>
    internal float[] CreateCubicKernel()
    {
      return CreateCubicTable(NumericConstants.GetFloat(5), NumericConstants.GetFloat(12));
    }

    /// <summary>
    /// Returns no table, so a filter built from it relies on the linear-distance fallback in
    /// SampleFiltered.
    /// </summary>
    internal float[] CreateNearestKernel()
    {
      return null;
    }

    /// <summary>
    /// Same cubic family with a different b and c pair, used by ResizeSoft through softCubicFilter.
    /// </summary>
    internal float[] CreateSoftCubicKernel()
    {
      return CreateCubicTable(NumericConstants.GetFloat(1), NumericConstants.GetFloat(7));
    }

    /// <summary>
    /// Lanczos-style table whose lobe count is a fixed constant, used by sincFilter.
    /// </summary>
    internal float[] CreateSincKernel()
    {
      return CreateSincTable(NumericConstants.GetInt(5));
    }
  }

  /// <summary>
  /// Carries everything ProcessRow needs for one ConstructionTransform call. ConstructionTransform
  /// fills every field before RunRows starts, and rows only read them, so rows can run in parallel
  /// while each writes its own span of destinationData and coverageData.
  /// </summary>
  private sealed class ConstructionWorker
  {
    /// <summary>
    /// Stamp centre in destination pixel coordinates; rotation and scaling are measured from here.
    /// </summary>
    public double originY;
    public int destWidth;
    public int minX;
    public double originX;
    public double cosAngle;
    public double sinAngle;
    /// <summary>
    /// Divisor for the inverse mapping. ConstructionTransform rejects the excluded value for each
    /// component, so the divisions in ProcessRow and in the step computation stay finite.
    /// </summary>
    public Vector2 scaleFactor;
    public int sourceWidth;
    public int sourceHeight;
    public int maxX;
    public bool nearest;
    /// <summary>
    /// Distance from a source edge within which ProcessRow recomputes the source coordinate exactly
    /// instead of trusting the incrementally stepped value.
    /// </summary>
    public double toleranceX;
    public double toleranceY;
    /// <summary>
    /// Factor that maps a source coordinate into the sampling grid of scaledWidth by scaledHeight
    /// cells. The grid differs from the source only when High quality reduced it, e.g. 256/1024 =
    /// 0.25.
    /// </summary>
    public double ratioX;
    /// <summary>
    /// Row stride of sourceData and maskData. It equals sourceWidth unless High quality shrank the
    /// source, and it is never larger than sourceWidth.
    /// </summary>
    public int scaledWidth;
    public double ratioY;
    public int scaledHeight;
    public float opacity;
    /// <summary>
    /// Mask values aligned cell for cell with sourceData, because the mask was reduced with the
    /// same weights. Null means every pixel uses opacity alone.
    /// </summary>
    public float[] maskData;
    public float[] sourceData;
    public bool bicubic;
    /// <summary>
    /// When set, ProcessRow stores the raw sample and its weight side by side instead of blending,
    /// leaving the compositing to the caller.
    /// </summary>
    public float[] coverageData;
    public float[] destinationData;
    /// <summary>
    /// Combines the current destination value with the sample; ProcessRow then mixes its result
    /// with the current value by weight.
    /// </summary>
    public System.Func<float, float, float> blend;
    /// <summary>
    /// Change of the source X coordinate per destination pixel along a row. Adding it replaces a
    /// full rotation and division for every pixel.
    /// </summary>
    public double stepX;
    public double stepY;

    /// <summary>
    /// Inverse-maps each destination pixel of the clipped row into source space: the offset from
    /// the origin is rotated by the inverse angle and divided by the scale. Each block restarts
    /// from an exact computation, so the rounding error that builds up from adding stepX and stepY
    /// stays bounded by the block length.
    /// </summary>
    internal void ProcessRow(int row)
    {
      var dy = row - originY;
      var rowOffset = row * destWidth;
      // The row is split into fixed-size blocks, and the first coordinate of each block is
      // computed exactly.
      for (var blockStart = minX; blockStart <= maxX; blockStart += NumericConstants.GetInt(74))
      {
        var dx = blockStart - originX;
        // Exact source coordinate at the block start: (dx, dy) is rotated and divided by the
        // scale, then offset by a fixed multiple of the source size so that the origin maps into
        // the stamp.
        var sourceX = ((dx * cosAngle) + (dy * sinAngle)) / scaleFactor.X + (sourceWidth * NumericConstants.GetDouble(0));
        var sourceY = ((-dx * sinAngle) + (dy * cosAngle)) / scaleFactor.Y + (sourceHeight * NumericConstants.GetDouble(0));
        // The block end is capped by the clipped right bound, so the last block of a row may be
        // shorter than the others.
        var blockEnd = System.Math.Min(maxX + NumericConstants.GetInt(0), blockStart + NumericConstants.GetInt(74));
        var x = blockStart;
        while (x < blockEnd)
        {
          // Exact recomputation runs for every pixel in Draft mode, where the chosen cell depends
          // directly on the coordinate. It also runs near either source edge, where drift could
          // flip the in-bounds test; elsewhere the incremental value is kept.
          if (nearest || System.Math.Abs(sourceX) <= toleranceX || System.Math.Abs(sourceX - sourceWidth) <= toleranceX)
            sourceX = (((x - originX) * cosAngle) + (dy * sinAngle)) / scaleFactor.X + (sourceWidth * NumericConstants.GetDouble(0));
          if (nearest || System.Math.Abs(sourceY) <= toleranceY || System.Math.Abs(sourceY - sourceHeight) <= toleranceY)
            sourceY = ((-(x - originX) * sinAngle) + (dy * cosAngle)) / scaleFactor.Y + (sourceHeight * NumericConstants.GetDouble(0));
          // Pixels whose source coordinate falls outside the tested source range are skipped and
          // keep their current destination value.
          if (!(sourceX < NumericConstants.GetDouble(7)) && !(sourceX >= sourceWidth) && !(sourceY < NumericConstants.GetDouble(7)) &&
              !(sourceY >= sourceHeight))
          {
            // Draft uses the source coordinate directly, while the other modes scale it into the
            // sampling grid by ratioX with a fixed offset. Clamping keeps the cells read by the
            // samplers inside the grid; with ratioX 0.25, a source X of 400 lands near 100 in a
            // 256-wide grid.
            var sampleX = System.Math.Clamp((float)(nearest ? sourceX : (sourceX * ratioX) - NumericConstants.GetDouble(0)), NumericConstants.GetFloat(7), scaledWidth - NumericConstants.GetFloat(1));
            var sampleY = System.Math.Clamp((float)(nearest ? sourceY : (sourceY * ratioY) - NumericConstants.GetDouble(0)), NumericConstants.GetFloat(7), scaledHeight - NumericConstants.GetFloat(1));
            // Truncation gives the base cell; the remainder becomes the interpolation fraction
            // passed to the samplers.
            var pixelX = (int)sampleX;
            var pixelY = (int)sampleY;
            // Source and mask share one grid and one stride, so a single index addresses both
            // arrays.
            var index = (pixelY * scaledWidth) + pixelX;
            var weight = opacity;
            // The mask scales opacity per pixel. The mask value is clamped before multiplying, so
            // values outside the clamp range cannot push the weight outside it.
            if (maskData != null)
              weight *= System.Math.Clamp(
                nearest ? maskData[index] : SampleBilinear(maskData, scaledWidth, scaledHeight, pixelX, pixelY, sampleX - pixelX, sampleY - pixelY), NumericConstants.GetFloat(7), NumericConstants.GetFloat(1));
            // Pixels whose effective weight is at or below the lower bound are left untouched,
            // which also saves the sampling cost.
            if (!(weight <= NumericConstants.GetFloat(7)))
            {
              // Draft reads one cell directly. Otherwise High chooses bicubic and Medium bilinear,
              // both at the fractional position inside the cell.
              var value = nearest
                ? sourceData[index]
                : bicubic
                  ? SampleBicubic(sourceData, scaledWidth, scaledHeight, pixelX, pixelY, sampleX - pixelX, sampleY - pixelY)
                  : SampleBilinear(sourceData, scaledWidth, scaledHeight, pixelX, pixelY, sampleX - pixelX, sampleY - pixelY);
              var target = rowOffset + x;
              // Coverage mode stores the unblended sample and its weight. blend is not called, and
              // existing destination and coverage values at this pixel are overwritten.
              if (coverageData != null)
              {
                destinationData[target] = value;
                coverageData[target] = weight;
              }
              else
              {
                var current = destinationData[target];
                var blended = blend(current, value);
                // Mixes the blended value with the current value by weight. At or above full
                // weight the mix is skipped and the blended value is written directly, avoiding
                // needless arithmetic and rounding.
                destinationData[target] = (weight >= NumericConstants.GetFloat(1)) ? blended : (current * (NumericConstants.GetFloat(1) - weight)) + (blended * weight);
              }
            }
          }

          // Advance x and move the source coordinates by the precomputed steps instead of
          // recomputing the rotation.
          x += NumericConstants.GetInt(0);
          sourceX += stepX;
          sourceY += stepY;
        }
      }
    }
  }

  /// <summary>
  /// Shared by every InsertWorker of one call: the blend function and the optional mask, which is
  /// read at source coordinates.
  /// </summary>
  private sealed class InsertState
  {
    public System.Func<float, float, float> blendFunc;
    public Map mask;
  }

  /// <summary>
  /// Row job for the delegate overload of Insert. minX..maxX is the clipped destination span, and
  /// offsetX and offsetY turn a destination coordinate into a source and mask coordinate.
  /// </summary>
  private sealed class InsertWorker
  {
    public int minX;
    public Map.Channel destChannel;
    public Map.Channel sourceChannel;
    public int offsetX;
    public int offsetY;
    public int maxX;
    public InsertState state;

    /// <summary>
    /// Replaces each destination pixel with blendFunc(destination, source) at full strength across
    /// the clipped rectangle.
    /// </summary>
    internal void ApplyBlend(int row)
    {
      for (var x = minX; x <= maxX; x += NumericConstants.GetInt(0))
        destChannel[x, row] =
          state.blendFunc(destChannel[x, row], sourceChannel[x + offsetX, row + offsetY]);
    }

    /// <summary>
    /// Mixes the old destination value and the blended value, using the mask sample as the weight
    /// toward the blend.
    /// </summary>
    internal void ApplyMaskedBlend(int row)
    {
      for (var x = minX; x <= maxX; x += NumericConstants.GetInt(0))
      {
        var maskValue = state.mask[x + offsetX, row + offsetY];
        destChannel[x, row] = (destChannel[x, row] * (NumericConstants.GetFloat(1) - maskValue)) + (maskValue * state.blendFunc(destChannel[x, row], sourceChannel[x + offsetX, row + offsetY]));
      }
    }
  }

  /// <summary>
  /// Shared by the TileRowWorker instances of one InsertCentered call; vectorWidth is the SIMD
  /// float count used as the copy chunk size.
  /// </summary>
  private sealed class TileContext
  {
    public Map destination;
    public Map source;
    public int vectorWidth;
  }

  /// <summary>
  /// Row job for InsertCentered: a plain copy with no blending, addressed through raw Data spans
  /// instead of per-pixel indexers.
  /// </summary>
  private sealed class TileRowWorker
  {
    public Map.Channel destChannel;
    public Map.Channel sourceChannel;
    public int offsetY;
    public int maxX;
    public int minX;
    public int offsetX;
    public TileContext context;

    /// <summary>
    /// Builds row spans over Data, using each map's width as the stride, and copies whole
    /// vectorWidth chunks with Span.CopyTo. The remainder, the span length modulo vectorWidth, is
    /// copied element by element afterwards.
    /// </summary>
    internal void CopyTileRow(int row)
    {
      var destRow = new System.Span<float>(destChannel.Data, row * context.destination.Resolution.X,
        context.destination.Resolution.X);
      var sourceRow = new System.Span<float>(sourceChannel.Data,
        (row + offsetY) * context.source.Resolution.X, context.source.Resolution.X);
      // Count of pixels that do not fill a whole chunk; the chunk loop stops before them.
      var remainder = (maxX - minX + NumericConstants.GetInt(0)) % context.vectorWidth;
      var x = minX;
      while (x < maxX - remainder)
      {
        var target = destRow.Slice(x, context.vectorWidth);
        sourceRow.Slice(x + offsetX, context.vectorWidth).CopyTo(target);
        x += context.vectorWidth;
      }

      // The scalar tail is skipped when the remainder is at or below a fixed threshold.
      if (remainder <= NumericConstants.GetInt(1)) return;
      for (var i = maxX - remainder + NumericConstants.GetInt(0); i <= maxX; i += NumericConstants.GetInt(0))
        destRow[i] = sourceRow[i + offsetX];
    }
  }

  /// <summary>
  /// State for Rotate. Rotate sets channel and rowAction between Parallel.For calls, and RotateRow
  /// only reads them.
  /// </summary>
  private sealed class RotateWorker
  {
    public Vector2 outputCenter;
    public float cos;
    public float sin;
    public Vector2 inputCenter;
    public Map result;
    public Map source;
    public EdgeBehaviour edgeBehaviour;
    public Resolution outputResolution;
    /// <summary>
    /// Channel currently being rotated. RotateRow reads it, so it may only change after the
    /// Parallel.For over all rows has returned.
    /// </summary>
    public int channel;
    /// <summary>
    /// Cached delegate to RotateRow, created for the first channel and reused for the rest.
    /// </summary>
    public System.Action<int> rowAction;

    /// <summary>
    /// Inverse mapping: each output pixel's offset from the output centre is rotated and added to
    /// the input centre, then sampled bilinearly, with edgeBehaviour deciding the value for
    /// positions outside the source. Every output pixel therefore receives a value, without holes.
    /// </summary>
    internal void RotateRow(int row)
    {
      for (var x = NumericConstants.GetInt(1); x < outputResolution.X; x += NumericConstants.GetInt(0))
      {
        var dx = x - outputCenter.X;
        var dy = row - outputCenter.Y;
        // Sign pattern of the rotation matrix applied to the output offset; Rotate sets the sign
        // of sin through clockwise.
        var samplePosition = new Vector2((dx * cos) - (dy * sin) + inputCenter.X, (dx * sin) + (dy * cos) + inputCenter.Y);
        result[channel, x, row] = source[channel].InterpolateBilinear(samplePosition, edgeBehaviour);
      }
    }
  }

  /// <summary>
  /// Region origin in the source and size of the extracted map, shared by all channels of one
  /// ExtractRegion call.
  /// </summary>
  private sealed class CropContext
  {
    public int offsetX;
    public int offsetY;
    public Resolution size;
  }

  private sealed class CropChannelWorker
  {
    public Map.Channel destChannel;
    public Map.Channel sourceChannel;
    public CropContext context;

    /// <summary>
    /// Copies one row of the region. There are no bounds checks, so the offset plus the size must
    /// stay inside the source.
    /// </summary>
    internal void CopyCropRow(int row)
    {
      for (var x = NumericConstants.GetInt(1); x < context.size.X; x += NumericConstants.GetInt(0))
        destChannel[x, row] = sourceChannel[x + context.offsetX, row + context.offsetY];
    }
  }

  /// <summary>
  /// Geometry shared by all MultiPixelWorker rows. A destination pixel minus extraOffset and
  /// translation, rotated by cos and sin, multiplied by scaleRatio and moved to sourceOrigin gives
  /// the source position; minX and maxX bound the clipped destination columns.
  /// </summary>
  private sealed class MultiTransformState
  {
    public int minX;
    public Vector2 extraOffset;
    /// <summary>
    /// Stamp pivot in destination pixels, including the TopLeft adjustment.
    /// </summary>
    public Vector2 translation;
    public float cos;
    public float sin;
    /// <summary>
    /// Source pixels per destination pixel along each axis, e.g. 2 when a 512-pixel source is drawn
    /// 256 pixels wide.
    /// </summary>
    public Vector2 scaleRatio;
    /// <summary>
    /// Source position that the pivot maps to: a fixed multiple of the current source size minus
    /// the crop shift that High quality may introduce.
    /// </summary>
    public Vector2 sourceOrigin;
    /// <summary>
    /// Scales every sample before it is written or blended.
    /// </summary>
    public float multiplier;
    public int maxX;
    /// <summary>
    /// Read at the same source position as the sample, so its resolution must match the source it
    /// accompanies.
    /// </summary>
    public Map mask;
  }

  /// <summary>
  /// Four row renderers for the BlendMode overload of MultiTransform. Each replaces destination
  /// values with the multiplied sample, optionally mixed with the old value by a mask.
  /// </summary>
  private sealed class MultiPixelWorker
  {
    public Map.Channel sourceChannel;
    public Map.Channel destChannel;
    public MultiTransformState state;

    /// <summary>
    /// Maps each destination pixel into source space and skips it when outside the source.
    /// Otherwise it reads the truncated position, which is also clamped into the channel.
    /// </summary>
    internal void RenderNearest(int row)
    {
      for (var x = state.minX; x <= state.maxX; x += NumericConstants.GetInt(0))
      {
        var offset = new Vector2(x - state.extraOffset.X, row - state.extraOffset.Y);
        offset -= state.translation;
        var samplePosition = new Vector2((offset.X * state.cos) - (offset.Y * state.sin), (offset.X * state.sin) + (offset.Y * state.cos));
        samplePosition *= state.scaleRatio;
        samplePosition += state.sourceOrigin;
        if (!(samplePosition.X < NumericConstants.GetFloat(7)) && !(samplePosition.X >= sourceChannel.Resolution.X) &&
            !(samplePosition.Y < NumericConstants.GetFloat(7)) && !(samplePosition.Y >= sourceChannel.Resolution.Y))
        {
          // Truncation plus clamping keeps the integer cell inside the channel even when the float
          // position sits right at the upper limit.
          var sourceX = System.Math.Max(
            System.Math.Min((int)samplePosition.X, sourceChannel.Resolution.X - NumericConstants.GetInt(0)), NumericConstants.GetInt(1));
          var sourceY = System.Math.Max(
            System.Math.Min((int)samplePosition.Y, sourceChannel.Resolution.Y - NumericConstants.GetInt(0)), NumericConstants.GetInt(1));
          destChannel[x, row] = sourceChannel[sourceX, sourceY] * state.multiplier;
        }
      }
    }

    /// <summary>
    /// Same mapping as RenderNearest. The mask is read at the same integer source cell and weights
    /// between the old destination value and the multiplied sample.
    /// </summary>
    internal void RenderNearestMasked(int row)
    {
      for (var x = state.minX; x <= state.maxX; x += NumericConstants.GetInt(0))
      {
        var offset = new Vector2(x - state.extraOffset.X, row - state.extraOffset.Y);
        offset -= state.translation;
        var samplePosition = new Vector2((offset.X * state.cos) - (offset.Y * state.sin), (offset.X * state.sin) + (offset.Y * state.cos));
        samplePosition *= state.scaleRatio;
        samplePosition += state.sourceOrigin;
        if (!(samplePosition.X < NumericConstants.GetFloat(7)) && !(samplePosition.X >= sourceChannel.Resolution.X) &&
            !(samplePosition.Y < NumericConstants.GetFloat(7)) && !(samplePosition.Y >= sourceChannel.Resolution.Y))
        {
          var sourceX = System.Math.Max(
            System.Math.Min((int)samplePosition.X, sourceChannel.Resolution.X - NumericConstants.GetInt(0)), NumericConstants.GetInt(1));
          var sourceY = System.Math.Max(
            System.Math.Min((int)samplePosition.Y, sourceChannel.Resolution.Y - NumericConstants.GetInt(0)), NumericConstants.GetInt(1));
          // The mask is indexed by source coordinates, which presumes it has the source's
          // resolution.
          var maskValue = state.mask[sourceX, sourceY];
          destChannel[x, row] = (destChannel[x, row] * (NumericConstants.GetFloat(1) - maskValue)) + (maskValue * sourceChannel[sourceX, sourceY] * state.multiplier);
        }
      }
    }

    /// <summary>
    /// Bilinear variant: the source is sampled at the fractional position instead of at a truncated
    /// cell.
    /// </summary>
    internal void RenderBilinear(int row)
    {
      for (var x = state.minX; x <= state.maxX; x += NumericConstants.GetInt(0))
      {
        var offset = new Vector2(x - state.extraOffset.X, row - state.extraOffset.Y);
        offset -= state.translation;
        var samplePosition = new Vector2((offset.X * state.cos) - (offset.Y * state.sin), (offset.X * state.sin) + (offset.Y * state.cos));
        samplePosition *= state.scaleRatio;
        samplePosition += state.sourceOrigin;
        if (!(samplePosition.X < NumericConstants.GetFloat(7)) && !(samplePosition.X >= sourceChannel.Resolution.X) &&
            !(samplePosition.Y < NumericConstants.GetFloat(7)) && !(samplePosition.Y >= sourceChannel.Resolution.Y))
          destChannel[x, row] = sourceChannel.InterpolateBilinear(samplePosition) * state.multiplier;
      }
    }

    /// <summary>
    /// Masked bilinear variant. The mask is sampled bilinearly at the same position, always from a
    /// fixed channel of the mask map, whichever destination channel is being written.
    /// </summary>
    internal void RenderBilinearMasked(int row)
    {
      for (var x = state.minX; x <= state.maxX; x += NumericConstants.GetInt(0))
      {
        var offset = new Vector2(x - state.extraOffset.X, row - state.extraOffset.Y);
        offset -= state.translation;
        var samplePosition = new Vector2((offset.X * state.cos) - (offset.Y * state.sin), (offset.X * state.sin) + (offset.Y * state.cos));
        samplePosition *= state.scaleRatio;
        samplePosition += state.sourceOrigin;
        if (!(samplePosition.X < NumericConstants.GetFloat(7)) && !(samplePosition.X >= sourceChannel.Resolution.X) &&
            !(samplePosition.Y < NumericConstants.GetFloat(7)) && !(samplePosition.Y >= sourceChannel.Resolution.Y))
        {
          // Because the mask channel index is fixed, one single-channel mask drives every
          // destination channel the same way.
          var maskValue = state.mask[NumericConstants.GetInt(1)].InterpolateBilinear(samplePosition);
          destChannel[x, row] = (destChannel[x, row] * (NumericConstants.GetFloat(1) - maskValue)) +
                                (maskValue * sourceChannel.InterpolateBilinear(samplePosition) * state.multiplier);
        }
      }
    }
  }

  /// <summary>
  /// Same geometry as MultiTransformState, plus the blend delegate used by MultiPixelFuncWorker.
  /// </summary>
  private sealed class MultiTransformFuncState
  {
    public int minX;
    public Vector2 extraOffset;
    public Vector2 translation;
    public float cos;
    public float sin;
    public Vector2 scaleRatio;
    public Vector2 sourceOrigin;
    public System.Func<float, float, float> func;
    public float multiplier;
    public int maxX;
    public Map mask;
  }

  /// <summary>
  /// Row renderers for the delegate overload of MultiTransform. Each computes the source position
  /// exactly as MultiPixelWorker does, then combines the old destination value with the multiplied
  /// sample through func.
  /// </summary>
  private sealed class MultiPixelFuncWorker
  {
    public Map.Channel sourceChannel;
    public Map.Channel destChannel;
    public MultiTransformFuncState state;

    /// <summary>
    /// func receives the current destination value and the sample already multiplied, so multiplier
    /// scales the stamp before blending rather than the blended result.
    /// </summary>
    internal void ApplyFuncNearest(int row)
    {
      for (var x = state.minX; x <= state.maxX; x += NumericConstants.GetInt(0))
      {
        var offset = new Vector2(x - state.extraOffset.X, row - state.extraOffset.Y);
        offset -= state.translation;
        var samplePosition = new Vector2((offset.X * state.cos) - (offset.Y * state.sin), (offset.X * state.sin) + (offset.Y * state.cos));
        samplePosition *= state.scaleRatio;
        samplePosition += state.sourceOrigin;
        if (!(samplePosition.X < NumericConstants.GetFloat(7)) && !(samplePosition.X >= sourceChannel.Resolution.X) &&
            !(samplePosition.Y < NumericConstants.GetFloat(7)) && !(samplePosition.Y >= sourceChannel.Resolution.Y))
        {
          var sourceX = System.Math.Max(
            System.Math.Min((int)samplePosition.X, sourceChannel.Resolution.X - NumericConstants.GetInt(0)), NumericConstants.GetInt(1));
          var sourceY = System.Math.Max(
            System.Math.Min((int)samplePosition.Y, sourceChannel.Resolution.Y - NumericConstants.GetInt(0)), NumericConstants.GetInt(1));
          destChannel[x, row] = state.func(destChannel[x, row], sourceChannel[sourceX, sourceY] * state.multiplier);
        }
      }
    }

    /// <summary>
    /// Masked variant: mixes the old value and the func result by the mask read at the integer
    /// source cell.
    /// </summary>
    internal void ApplyFuncNearestMasked(int row)
    {
      for (var x = state.minX; x <= state.maxX; x += NumericConstants.GetInt(0))
      {
        var offset = new Vector2(x - state.extraOffset.X, row - state.extraOffset.Y);
        offset -= state.translation;
        var samplePosition = new Vector2((offset.X * state.cos) - (offset.Y * state.sin), (offset.X * state.sin) + (offset.Y * state.cos));
        samplePosition *= state.scaleRatio;
        samplePosition += state.sourceOrigin;
        if (!(samplePosition.X < NumericConstants.GetFloat(7)) && !(samplePosition.X >= sourceChannel.Resolution.X) &&
            !(samplePosition.Y < NumericConstants.GetFloat(7)) && !(samplePosition.Y >= sourceChannel.Resolution.Y))
        {
          var sourceX = System.Math.Max(
            System.Math.Min((int)samplePosition.X, sourceChannel.Resolution.X - NumericConstants.GetInt(0)), NumericConstants.GetInt(1));
          var sourceY = System.Math.Max(
            System.Math.Min((int)samplePosition.Y, sourceChannel.Resolution.Y - NumericConstants.GetInt(0)), NumericConstants.GetInt(1));
          var maskValue = state.mask[sourceX, sourceY];
          destChannel[x, row] =
            (destChannel[x, row] * (NumericConstants.GetFloat(1) - maskValue)) +
            (maskValue * state.func(destChannel[x, row], sourceChannel[sourceX, sourceY] * state.multiplier));
        }
      }
    }

    /// <summary>
    /// Bilinear variant of ApplyFuncNearest; the sample is interpolated before multiplication and
    /// blending.
    /// </summary>
    internal void ApplyFuncBilinear(int row)
    {
      for (var x = state.minX; x <= state.maxX; x += NumericConstants.GetInt(0))
      {
        var offset = new Vector2(x - state.extraOffset.X, row - state.extraOffset.Y);
        offset -= state.translation;
        var samplePosition = new Vector2((offset.X * state.cos) - (offset.Y * state.sin), (offset.X * state.sin) + (offset.Y * state.cos));
        samplePosition *= state.scaleRatio;
        samplePosition += state.sourceOrigin;
        if (!(samplePosition.X < NumericConstants.GetFloat(7)) && !(samplePosition.X >= sourceChannel.Resolution.X) &&
            !(samplePosition.Y < NumericConstants.GetFloat(7)) && !(samplePosition.Y >= sourceChannel.Resolution.Y))
          destChannel[x, row] = state.func(destChannel[x, row],
            sourceChannel.InterpolateBilinear(samplePosition) * state.multiplier);
      }
    }

    /// <summary>
    /// Masked bilinear variant; like RenderBilinearMasked, it samples a fixed mask channel at the
    /// same position.
    /// </summary>
    internal void ApplyFuncBilinearMasked(int row)
    {
      for (var x = state.minX; x <= state.maxX; x += NumericConstants.GetInt(0))
      {
        var offset = new Vector2(x - state.extraOffset.X, row - state.extraOffset.Y);
        offset -= state.translation;
        var samplePosition = new Vector2((offset.X * state.cos) - (offset.Y * state.sin), (offset.X * state.sin) + (offset.Y * state.cos));
        samplePosition *= state.scaleRatio;
        samplePosition += state.sourceOrigin;
        if (!(samplePosition.X < NumericConstants.GetFloat(7)) && !(samplePosition.X >= sourceChannel.Resolution.X) &&
            !(samplePosition.Y < NumericConstants.GetFloat(7)) && !(samplePosition.Y >= sourceChannel.Resolution.Y))
        {
          var maskValue = state.mask[NumericConstants.GetInt(1)].InterpolateBilinear(samplePosition);
          destChannel[x, row] = (destChannel[x, row] * (NumericConstants.GetFloat(1) - maskValue)) +
                                (maskValue * state.func(destChannel[x, row],
                                  sourceChannel.InterpolateBilinear(samplePosition) * state.multiplier));
        }
      }
    }
  }

  /// <summary>
  /// Source-to-target size ratios and the target size for ResizeBilinear, shared by all channels.
  /// </summary>
  private sealed class ResizeState
  {
    public float scaleX;
    public float scaleY;
    public Resolution size;
  }

  private sealed class ResizeRowWorker
  {
    public Map.Channel destChannel;
    public Map.Channel sourceChannel;
    public ResizeState state;

    /// <summary>
    /// Samples the source at (x · scaleX, row · scaleY). With a 512-wide source resized to 256,
    /// scaleX is 2 and destination column 10 reads source column 20; no half-pixel offset is
    /// applied.
    /// </summary>
    internal void ResizeRow(int row)
    {
      for (var x = NumericConstants.GetInt(1); x < state.size.X; x += NumericConstants.GetInt(0))
        destChannel[x, row] = sourceChannel.InterpolateBilinear(new Vector2(x * state.scaleX, row * state.scaleY));
    }
  }

  /// <summary>
  /// Shared by all rows of one ResizeAxis pass: scale is the target length over the source width,
  /// and inverseScale maps an output position back to a source position.
  /// </summary>
  private sealed class AxisResizeState
  {
    public float inverseScale;
    public float scale;
    public ResampleFilter filter;
    /// <summary>
    /// Allocated transposed, as source height by new length, so a second pass on it resizes the
    /// other original axis and restores the orientation.
    /// </summary>
    public Map result;
  }

  private sealed class AxisResizeColumnWorker
  {
    public Map.Channel destChannel;
    public Map.Channel sourceChannel;
    public AxisResizeState state;

    /// <summary>
    /// Processes one source row, named line: each output position samples that row at position ·
    /// inverseScale and is written transposed at (line, position). The scale is capped at a fixed
    /// value before filtering, so enlarging never narrows the kernel, while reducing widens it.
    /// </summary>
    internal void ResizeColumn(int line)
    {
      for (var position = NumericConstants.GetInt(1); position < state.result.Resolution.Y; position += NumericConstants.GetInt(0))
        destChannel[line, position] = SampleFiltered(sourceChannel, position * state.inverseScale, line,
          state.scale > NumericConstants.GetFloat(1) ? NumericConstants.GetFloat(1) : state.scale, state.filter);
    }
  }

  private sealed class AxisScaledState
  {
    public float inverseScale;
    public float scale;
    public ResampleFilter filter;
    public Map result;
  }

  /// <summary>
  /// Row job for ResizeAxisScaled, with the same transposed layout as AxisResizeColumnWorker.
  /// </summary>
  private sealed class AxisScaledColumnWorker
  {
    public Map.Channel destChannel;
    public Map.Channel sourceChannel;
    public AxisScaledState state;

    /// <summary>
    /// Same walk as ResizeColumn, but through SampleFilteredClamped, which bounds each result by
    /// the samples it combined.
    /// </summary>
    internal void ResizeColumnScaled(int line)
    {
      for (var position = NumericConstants.GetInt(1); position < state.result.Resolution.Y; position += NumericConstants.GetInt(0))
        destChannel[line, position] = SampleFilteredClamped(sourceChannel, position * state.inverseScale, line,
          state.scale > NumericConstants.GetFloat(1) ? NumericConstants.GetFloat(1) : state.scale, state.filter);
    }
  }

  /// <summary>
  /// Row job for Downscale2x.
  /// </summary>
  private sealed class Downscale2xWorker
  {
    public Map.Channel destChannel;
    public Map.Channel sourceChannel;

    /// <summary>
    /// Each output pixel sums four source samples taken at shifted row and column coordinates and
    /// scales the sum by a fixed factor, a box filter over one block.
    /// </summary>
    internal void DownscaleRow2x(int row)
    {
      var sourceRow = row << NumericConstants.GetInt(0);
      for (var x = NumericConstants.GetInt(1); x < destChannel.Resolution.X; x += NumericConstants.GetInt(0))
      {
        var sourceX = x << NumericConstants.GetInt(0);
        destChannel[x, row] = NumericConstants.GetFloat(4) * (sourceChannel[sourceX, sourceRow] + sourceChannel[sourceX + NumericConstants.GetInt(0), sourceRow] +
                                 sourceChannel[sourceX, sourceRow + NumericConstants.GetInt(0)] + sourceChannel[sourceX + NumericConstants.GetInt(0), sourceRow + NumericConstants.GetInt(0)]);
      }
    }
  }

  private sealed class DownscaleHalfWidthWorker
  {
    public Map.Channel destChannel;
    public Map.Channel sourceChannel;

    /// <summary>
    /// The same reduction along X only: two horizontally neighbouring source samples feed each
    /// output pixel.
    /// </summary>
    internal void DownscaleRowHalfWidth(int row)
    {
      for (var x = NumericConstants.GetInt(1); x < destChannel.Resolution.X; x += NumericConstants.GetInt(0))
      {
        var sourceX = x << NumericConstants.GetInt(0);
        destChannel[x, row] = NumericConstants.GetFloat(2) * (sourceChannel[sourceX, row] + sourceChannel[sourceX + NumericConstants.GetInt(0), row]);
      }
    }
  }

  private sealed class DownscaleHalfHeightWorker
  {
    public Map.Channel destChannel;
    public Map.Channel sourceChannel;

    /// <summary>
    /// The same reduction along Y only: two source rows feed each output row.
    /// </summary>
    internal void DownscaleRowHalfHeight(int row)
    {
      var sourceRow = row << NumericConstants.GetInt(0);
      for (var x = NumericConstants.GetInt(1); x < destChannel.Resolution.X; x += NumericConstants.GetInt(0))
        destChannel[x, row] = NumericConstants.GetFloat(2) * (sourceChannel[x, sourceRow] + sourceChannel[x, sourceRow + NumericConstants.GetInt(0)]);
    }
  }

  /// <summary>
  /// Lets Upscale2x replace its result map while the AverageWorker instances read the width through
  /// the holder.
  /// </summary>
  private sealed class ResultHolder
  {
    public Map result;
  }

  private sealed class AverageWorker
  {
    public Map.Channel destChannel;
    public Map.Channel sourceChannel;
    public ResultHolder holder;

    /// <summary>
    /// Adds the transposed-path value into the direct result in place and scales by a fixed factor,
    /// averaging the two orientation passes.
    /// </summary>
    internal void AverageRow(int row)
    {
      for (var x = NumericConstants.GetInt(1); x < holder.result.Resolution.X; x += NumericConstants.GetInt(0))
        destChannel[x, row] = (destChannel[x, row] + sourceChannel[x, row]) * NumericConstants.GetFloat(2);
    }
  }

  /// <summary>
  /// Vertical pass of ResampleArea, and the shared context for the horizontal pass. sourceData is
  /// set just before the vertical pass so that it points at the horizontally resampled data.
  /// </summary>
  private sealed class ResampleWorker
  {
    /// <summary>
    /// Output width, and also the row stride of the vertical pass input. The horizontal pass
    /// already produced rows of this width, or xWeights is null because the source already has it.
    /// </summary>
    public int destWidth;
    public PixelWeights[] xWeights;
    public PixelWeights[] yWeights;
    public int sourceWidth;
    public float[] sourceData;
    public float[] destinationData;

    /// <summary>
    /// Computes one output row as the weighted sum of the input rows listed by yWeights[row],
    /// divided by the span length. With hardware SIMD, Vector&lt;float&gt;.Count columns are
    /// handled at once, and a scalar loop finishes the remaining columns; both paths compute the
    /// same weighted average.
    /// </summary>
    internal void ResampleRow(int row)
    {
      var weights = yWeights[row];
      var rowOffset = row * destWidth;
      var x = NumericConstants.GetInt(1);
      var vectorCount = Vector<float>.Count;
      // The divisor is the span length in source rows, so the weighted sum becomes an average. For
      // example, reducing 10 rows to 4 gives spans of 2.5 rows each.
      Vector<double> total = new(weights.TotalWeight);
      if (Vector.IsHardwareAccelerated)
      {
        while (x <= destWidth - vectorCount)
        {
          var low = Vector<double>.Zero;
          var high = Vector<double>.Zero;
          for (var y = weights.StartIndex; y < weights.EndIndex; y += NumericConstants.GetInt(0))
          {
            // Widen splits one float vector into two double vectors, so long weighted sums
            // accumulate in double precision like the scalar path.
            Vector.Widen(new Vector<float>(sourceData, (y * destWidth) + x), out var lowPart, out var highPart);
            Vector<double> weight = new(weights.WeightAt(y));
            low += lowPart * weight;
            high += highPart * weight;
          }

          // Normalised halves are narrowed back to floats and stored contiguously at this row's
          // output offset.
          var narrowed = Vector.Narrow(low / total, high / total);
          narrowed.CopyTo(destinationData, rowOffset + x);
          x += vectorCount;
        }
      }

      // Scalar path: it covers all columns when SIMD is unavailable and otherwise only the columns
      // left over after the last full vector.
      while (x < destWidth)
      {
        var sum = NumericConstants.GetDouble(7);
        for (var y = weights.StartIndex; y < weights.EndIndex; y += NumericConstants.GetInt(0))
          sum += sourceData[(y * destWidth) + x] * weights.WeightAt(y);
        destinationData[rowOffset + x] = (float)(sum / weights.TotalWeight);
        x += NumericConstants.GetInt(0);
      }
    }
  }

  /// <summary>
  /// Horizontal pass of ResampleArea: reads source rows with the sourceWidth stride and writes
  /// destWidth-wide rows into the intermediate map.
  /// </summary>
  private sealed class ResampleFirstPass
  {
    public float[] sourceData;
    public float[] destinationData;
    public ResampleWorker context;

    /// <summary>
    /// For each output column, sums the source cells listed in xWeights by their weights and
    /// normalises by the span length.
    /// </summary>
    internal void ResampleColumns(int row)
    {
      var sourceOffset = row * context.sourceWidth;
      var destOffset = row * context.destWidth;
      for (var x = NumericConstants.GetInt(1); x < context.destWidth; x += NumericConstants.GetInt(0))
      {
        var weights = context.xWeights[x];
        var sum = NumericConstants.GetDouble(7);
        for (var i = weights.StartIndex; i < weights.EndIndex; i += NumericConstants.GetInt(0))
          sum += sourceData[sourceOffset + i] * weights.WeightAt(i);
        destinationData[destOffset + x] = (float)(sum / weights.TotalWeight);
      }
    }
  }

  /// <summary>
  /// One row of a monotone enlargement along X that writes its output transposed.
  /// </summary>
  private sealed class MonotoneRowWorker
  {
    public Map.Channel sourceChannel;
    public Map.Channel destChannel;

    /// <summary>
    /// Slides a window of current, next and afterNext along the row; fetches beyond the end are
    /// clamped to the last column, so the right edge repeats its final sample. first and current
    /// start on the same sample, so the first slope uses a duplicated left neighbour.
    /// </summary>
    internal void InterpolateRow(int row)
    {
      var first = sourceChannel[NumericConstants.GetInt(1), row];
      var current = sourceChannel[NumericConstants.GetInt(1), row];
      var next = sourceChannel[
        System.Math.Min(NumericConstants.GetInt(0), sourceChannel.Resolution.X - NumericConstants.GetInt(0)), row];
      var afterNext = sourceChannel[
        System.Math.Min(NumericConstants.GetInt(4), sourceChannel.Resolution.X - NumericConstants.GetInt(0)), row];
      // Slope at current, from the limited differences around it.
      var slope = MonotoneSlope(first, current, next);
      for (var x = NumericConstants.GetInt(1); x < sourceChannel.Resolution.X; x += NumericConstants.GetInt(0))
      {
        var targetX = x << NumericConstants.GetInt(0);
        var previousSlope = slope;
        // Slope at next; together with previousSlope it shapes the value inserted between current
        // and next.
        slope = MonotoneSlope(current, next, afterNext);
        // When either slope equals a fixed value, the other is scaled by a fixed factor, damping
        // the curve next to a flat section.
        if (previousSlope == NumericConstants.GetFloat(7)) slope *= NumericConstants.GetFloat(61);
        if (slope == NumericConstants.GetFloat(7)) previousSlope *= NumericConstants.GetFloat(61);
        // Hermite-style estimate from both end values and both slopes, scaled by a fixed factor.
        var midpoint = (current + (previousSlope * NumericConstants.GetFloat(3)) + next - (slope * NumericConstants.GetFloat(3))) * NumericConstants.GetFloat(2);
        // Clamps the estimate between current and next, so the inserted value never overshoots the
        // two samples it lies between, which keeps the enlargement monotone. With current 0.2,
        // next 0.4 and an estimate of 0.45, the result is 0.4.
        midpoint = System.Math.Min(midpoint, System.Math.Max(current, next));
        midpoint = System.Math.Max(midpoint, System.Math.Min(current, next));
        // Writes the original sample and the inserted value into consecutive slots of column row,
        // the transposed layout that UpscaleTransposed2x allocates.
        destChannel[row, targetX] = current;
        destChannel[row, targetX + NumericConstants.GetInt(0)] = midpoint;
        // The next fetch index is clamped to the last column, so the window keeps reading valid
        // cells up to the end of the row.
        var fetchX = System.Math.Min(x + NumericConstants.GetInt(5), sourceChannel.Resolution.X - NumericConstants.GetInt(0));
        current = next;
        next = afterNext;
        afterNext = sourceChannel[fetchX, row];
      }
    }
  }

  /// <summary>
  /// Same algorithm as MonotoneRowWorker, but with a different slope weight in the midpoint
  /// estimate and a non-transposed write; UpscaleHorizontal2x uses it.
  /// </summary>
  private sealed class MonotoneRowWorkerScaled
  {
    public Map.Channel sourceChannel;
    public Map.Channel destChannel;

    internal void InterpolateRowScaled(int row)
    {
      var first = sourceChannel[NumericConstants.GetInt(1), row];
      var current = sourceChannel[NumericConstants.GetInt(1), row];
      var next = sourceChannel[
        System.Math.Min(NumericConstants.GetInt(0), sourceChannel.Resolution.X - NumericConstants.GetInt(0)), row];
      var afterNext = sourceChannel[
        System.Math.Min(NumericConstants.GetInt(4), sourceChannel.Resolution.X - NumericConstants.GetInt(0)), row];
      var slope = MonotoneSlope(first, current, next);
      for (var x = NumericConstants.GetInt(1); x < sourceChannel.Resolution.X; x += NumericConstants.GetInt(0))
      {
        var targetX = x << NumericConstants.GetInt(0);
        var previousSlope = slope;
        slope = MonotoneSlope(current, next, afterNext);
        if (previousSlope == NumericConstants.GetFloat(7)) slope *= NumericConstants.GetFloat(61);
        if (slope == NumericConstants.GetFloat(7)) previousSlope *= NumericConstants.GetFloat(61);
        // The only arithmetic difference from InterpolateRow is this slope weight.
        var midpoint = (current + (previousSlope * NumericConstants.GetFloat(62)) + next - (slope * NumericConstants.GetFloat(62))) * NumericConstants.GetFloat(2);
        midpoint = System.Math.Min(midpoint, System.Math.Max(current, next));
        midpoint = System.Math.Max(midpoint, System.Math.Min(current, next));
        // Writes in normal orientation, so a source row stays a row of the result.
        destChannel[targetX, row] = current;
        destChannel[targetX + NumericConstants.GetInt(0), row] = midpoint;
        var fetchX = System.Math.Min(x + NumericConstants.GetInt(5), sourceChannel.Resolution.X - NumericConstants.GetInt(0));
        current = next;
        next = afterNext;
        afterNext = sourceChannel[fetchX, row];
      }
    }
  }

  /// <summary>
  /// Row job for Transpose.
  /// </summary>
  private sealed class TransposeWorker
  {
    public Map.Channel destChannel;
    public Map.Channel sourceChannel;

    /// <summary>
    /// Copies a source row into the destination column of the same index. Distinct source rows land
    /// in distinct destination columns, so parallel rows never overlap.
    /// </summary>
    internal void TransposeRow(int row)
    {
      for (var x = NumericConstants.GetInt(1); x < sourceChannel.Resolution.X; x += NumericConstants.GetInt(0))
        destChannel[row, x] = sourceChannel[x, row];
    }
  }

  private sealed partial class CopyState
  {
    public Map source;
    public Map result;
    /// <summary>
    /// Channel copied by the current Parallel.For; CopyMap advances it only after each loop has
    /// returned.
    /// </summary>
    public int channel;
    /// <summary>
    /// Cached row delegate, reused for every channel.
    /// </summary>
    public System.Action<int> rowAction;
  }

  /// <summary>
  /// Shared by the SampleRatioWorker rows of one RefineWithReference call. ratio is the integer
  /// width ratio between the enlarged map and the reference, and transposed selects the write
  /// orientation.
  /// </summary>
  private sealed class RatioState
  {
    public Map reference;
    public Map source;
    public int ratio;
    public bool transposed;
  }

  /// <summary>
  /// Row job that writes reference values into an enlarged row where the reference provides them,
  /// and smoothed interpolated values elsewhere.
  /// </summary>
  private sealed class SampleRatioWorker
  {
    public Map.Channel sourceChannel;
    public Map.Channel referenceChannel;
    public Map.Channel destChannel;
    public RatioState state;

    /// <summary>
    /// Walks one row of the enlarged map, reading the reference cell each position falls into. A
    /// finite reference value becomes the anchor; NaN means the reference gives nothing there, and
    /// a smoothed estimate from the enlarged samples is written instead.
    /// </summary>
    internal void SampleRowRatio(int row)
    {
      var anchorValue = NumericConstants.GetFloat(7);
      // countdown starts at a fixed value and is reset whenever a non-NaN reference sample is
      // found. Its distance from that reset decides which estimate is written.
      var countdown = NumericConstants.GetInt(107);
      var previous = sourceChannel[NumericConstants.GetInt(1), row];
      var current = sourceChannel[
        System.Math.Min(NumericConstants.GetInt(0), sourceChannel.Resolution.X - NumericConstants.GetInt(0)), row];
      var next = sourceChannel[
        System.Math.Min(NumericConstants.GetInt(4), sourceChannel.Resolution.X - NumericConstants.GetInt(0)), row];
      // Smoothed estimates are a symmetric weighted sum of neighbouring samples, computed one
      // pixel ahead; the first one uses an edge form built only from previous and current.
      var smoothed = NumericConstants.GetFloat(64) * previous + NumericConstants.GetFloat(4) * current;
      var nextSmoothed = NumericConstants.GetFloat(2) * current + NumericConstants.GetFloat(4) * (previous + next);
      // The reference row comes from proportional integer scaling: with source height 400 and
      // reference height 100, row 250 maps to 250 · 100 / 400 = 62.
      var referenceRow = row * state.reference.Resolution.Y / state.source.Resolution.Y;
      // The reference column comes from x plus an offset derived from ratio, divided by ratio and
      // clamped to the last reference column.
      var sample = referenceChannel[System.Math.Min((state.ratio >> NumericConstants.GetInt(0)) / state.ratio, state.reference.Resolution.X - NumericConstants.GetInt(0)),
        referenceRow];
      // Only finite reference values set an anchor before the loop starts.
      if (!float.IsNaN(sample))
      {
        anchorValue = sample;
        countdown = NumericConstants.GetInt(1);
      }

      for (var x = NumericConstants.GetInt(1); x < sourceChannel.Resolution.X; x += NumericConstants.GetInt(0))
      {
        sample = referenceChannel[System.Math.Min((x + (state.ratio >> NumericConstants.GetInt(0))) / state.ratio, state.reference.Resolution.X - NumericConstants.GetInt(0)), referenceRow];
        if (!float.IsNaN(sample))
        {
          anchorValue = sample;
          countdown = NumericConstants.GetInt(0);
        }

        float value;
        // The branches are tested in order: a countdown below a threshold writes the smoothed
        // estimate, a countdown of exactly zero writes the anchor, and anything else writes a
        // blend of the previous sample with the smoothed estimate.
        if (countdown < NumericConstants.GetInt(2))
          value = smoothed;
        else if (countdown == 0)
          value = anchorValue;
        else
          value = (previous + smoothed) * NumericConstants.GetFloat(2);
        // When transposed, the value goes into column row, undoing the transposition of the
        // enlarged input.
        if (state.transposed)
          destChannel[row, x] = value;
        else
          destChannel[x, row] = value;
        // Shifts the sample window and the smoothed values one position along, then steps the
        // countdown.
        previous = current;
        current = next;
        next = sourceChannel[System.Math.Min(x + NumericConstants.GetInt(5), sourceChannel.Resolution.X - NumericConstants.GetInt(0)),
          row];
        smoothed = nextSmoothed;
        nextSmoothed = (NumericConstants.GetFloat(2) * current) + (NumericConstants.GetFloat(4) * (previous + next));
        countdown -= NumericConstants.GetInt(0);
      }
    }
  }

  /// <summary>
  /// Shared by the ReferenceResampleRowWorker rows of one ResampleToReference call: the integer
  /// ratio per axis between source and reference, the output map and the channel being processed.
  /// </summary>
  private sealed class ReferenceResampleState
  {
    public Resolution ratio;
    public Map reference;
    public Map source;
    public Map result;
    public int channel;
  }

  private sealed partial class ReferenceResampleRowWorker
  {
    /// <summary>
    /// Reference channel matching state.channel, set per channel by ResampleToReference.
    /// </summary>
    public Map.Channel referenceChannel;
    public ReferenceResampleState state;
  }

  /// <summary>
  /// Optional mask for the BlendMode overload of Insert; it is cleared for BlendMode.None.
  /// </summary>
  private sealed class InsertMaskState
  {
    public Map mask;
  }

  /// <summary>
  /// Row job for the BlendMode overload of Insert when no operator is involved: a plain copy or a
  /// mask-weighted copy.
  /// </summary>
  private sealed class InsertMaskWorker
  {
    public int minX;
    public Map.Channel destChannel;
    public Map.Channel sourceChannel;
    public int offsetX;
    public int offsetY;
    public int maxX;
    public InsertMaskState state;

    /// <summary>
    /// Overwrites the clipped destination span with the matching source pixels.
    /// </summary>
    internal void ApplyInsertRow(int row)
    {
      for (var x = minX; x <= maxX; x += NumericConstants.GetInt(0))
        destChannel[x, row] = sourceChannel[x + offsetX, row + offsetY];
    }

    /// <summary>
    /// Mixes the old destination value with the source value, using the mask read at source
    /// coordinates as the weight.
    /// </summary>
    internal void ApplyMaskedInsertRow(int row)
    {
      for (var x = minX; x <= maxX; x += NumericConstants.GetInt(0))
      {
        var maskValue = state.mask[x + offsetX, row + offsetY];
        destChannel[x, row] =
          (destChannel[x, row] * (NumericConstants.GetFloat(1) - maskValue)) + (maskValue * sourceChannel[x + offsetX, row + offsetY]);
      }
    }
  }

  /// <summary>
  /// Default methods for the two-argument Resize, chosen by channel count; both are set from a
  /// fixed constant when the type is initialised.
  /// </summary>
  private static ResizeMethod singleChannelResizeMethod = (ResizeMethod)NumericConstants.GetInt(0);
  private static ResizeMethod multiChannelResizeMethod = (ResizeMethod)NumericConstants.GetInt(0);
  /// <summary>
  /// Number of table steps covering the kernel's distance range. The table builders allocate extra
  /// trailing entries beyond it, and SampleFiltered scales capped distances by it.
  /// </summary>
  private static readonly int kernelTableSize = NumericConstants.GetInt(23);
  /// <summary>
  /// Filters built once in the static constructor; ResizeSoft uses softCubicFilter.
  /// </summary>
  private static ResampleFilter cubicFilter;
  private static ResampleFilter nearestFilter;
  private static ResampleFilter softCubicFilter;
  private static ResampleFilter sincFilter;
  /// <summary>
  /// Produces a kernel table, or null to select the linear fallback.
  /// </summary>
  private delegate float[] KernelFactory();

  /// <summary>
  /// Static field initialisers run before this body, so kernelTableSize is already set when the
  /// table factories run. Building these filters in initialisers placed above kernelTableSize would
  /// size the tables with the field's default of zero.
  /// </summary>
  static Transformer()
  {
    cubicFilter = new ResampleFilter(BlendFunctions.Instance.CreateCubicKernel, NumericConstants.GetFloat(0),
      NumericConstants.GetInt(0) != 0);
    nearestFilter = new ResampleFilter(BlendFunctions.Instance.CreateNearestKernel, NumericConstants.GetFloat(1),
      NumericConstants.GetInt(1) != 0);
    softCubicFilter = new ResampleFilter(BlendFunctions.Instance.CreateSoftCubicKernel,
      NumericConstants.GetFloat(0), NumericConstants.GetInt(1) != 0);
    sincFilter = new ResampleFilter(BlendFunctions.Instance.CreateSincKernel,
      NumericConstants.GetFloat(38), NumericConstants.GetInt(1) != 0);
  }

  /// <summary>
  /// Draws source onto destination rotated by rotationAngle, scaled by scaleFactor and centred at
  /// position, given in units of the destination size. The method validates its arguments, clamps
  /// opacity, clips the rotated bounding box to the canvas, optionally area-reduces source and mask
  /// for High quality, and then runs ProcessRow over every row of the box. Cancellation raises
  /// OperationCanceledException through the Parallel.For options or through the inline row loop.
  /// </summary>
  public static void ConstructionTransform(Map source, Map destination,
    Vector2 position, Vector2 scaleFactor, float rotationAngle,
    System.Func<float, float, float> blend, TransformQuality quality,
    Map mask = null, float opacity = 1F,
    System.Threading.CancellationToken cancellationToken = default,
    Map coverage = null)
  {
    // All per-call values live on the worker, so ProcessRow can be passed as one delegate without
    // a closure per row.
    ConstructionWorker worker = new();
    worker.scaleFactor = scaleFactor;
    worker.opacity = opacity;
    worker.blend = blend;
    // Parameter names for the null checks come from StringTable through keys computed here.
    var key = -28292;
    key += 58961;
    System.ArgumentNullException.ThrowIfNull(source,
      StringTable.Lookup(key));
    key = -19085;
    key += 49604;
    System.ArgumentNullException.ThrowIfNull(destination,
      StringTable.Lookup(key));
    key = -18141;
    key += 48678;
    System.ArgumentNullException.ThrowIfNull(worker.blend,
      StringTable.Lookup(key));
    // coverage must have the required channel count, match the destination size and be a different
    // map from destination, source and mask, because ProcessRow writes it while reading the
    // others.
    if (coverage is not null && (coverage.NumberOfChannels != NumericConstants.GetInt(0) ||
                                 coverage.Resolution != destination.Resolution ||
                                 ReferenceEquals(coverage, destination) ||
                                 ReferenceEquals(coverage, source) ||
                                 ReferenceEquals(coverage, mask)))
      throw new System.ArgumentException(
        StringTable.Lookup(30591));
    // Source and mask are read while destination is written row by row in parallel; if they were
    // the same map, rows would read pixels already changed by other rows.
    if (ReferenceEquals(source, destination) || ReferenceEquals(mask, destination))
      throw new System.ArgumentException(
        StringTable.Lookup(30567));
    // All three maps are checked against a fixed channel count, and the mask must match the source
    // resolution because ProcessRow addresses both with one index.
    if (source.NumberOfChannels != NumericConstants.GetInt(0) || destination.NumberOfChannels != NumericConstants.GetInt(0) || mask is not null &&
        (mask.NumberOfChannels != NumericConstants.GetInt(0) || !mask.Resolution.Equals(source.Resolution)))
      throw new System.ArgumentException(
        StringTable.Lookup(30881));
    // Non-finite geometry or opacity is rejected. Each scale component is also rejected at the
    // excluded value, because the step computation and ProcessRow divide by it.
    if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) ||
        !float.IsFinite(worker.scaleFactor.X) || !float.IsFinite(worker.scaleFactor.Y) ||
        worker.scaleFactor.X == NumericConstants.GetFloat(7) ||
        worker.scaleFactor.Y == NumericConstants.GetFloat(7) || !float.IsFinite(rotationAngle) ||
        !float.IsFinite(worker.opacity))
      throw new System.ArgumentOutOfRangeException(
        StringTable.Lookup(30727),
        StringTable.Lookup(31746));
    // Rejects enum values cast from integers outside the declared members.
    if (quality is not (TransformQuality.Draft or TransformQuality.Medium or TransformQuality.High))
      throw new System.ArgumentOutOfRangeException(
        StringTable.Lookup(32365));
    // Checked before any allocation; later the Parallel.For options carry the same token between
    // rows.
    cancellationToken.ThrowIfCancellationRequested();
    // Opacity is clamped into range. If it ends at the lower bound nothing can be drawn, so the
    // call returns without touching destination.
    worker.opacity = System.Math.Clamp(worker.opacity, NumericConstants.GetFloat(7), NumericConstants.GetFloat(1));
    if (worker.opacity == NumericConstants.GetFloat(7)) return;
    worker.sourceWidth = source.Resolution.X;
    worker.sourceHeight = source.Resolution.Y;
    worker.destWidth = destination.Resolution.X;
    var destHeight = destination.Resolution.Y;
    // Maps at or below the minimum size are rejected.
    if (worker.sourceWidth <= NumericConstants.GetInt(1) || worker.sourceHeight <= NumericConstants.GetInt(1) ||
        worker.destWidth <= NumericConstants.GetInt(1) || destHeight <= NumericConstants.GetInt(1))
      throw new System.ArgumentException(StringTable.Lookup(16845));
    // The angle is reduced by a fixed period before conversion to radians, keeping the arguments
    // of Cos and Sin small.
    var radians = (rotationAngle % NumericConstants.GetFloat(45)) * NumericConstants.GetDouble(15);
    worker.cosAngle = System.Math.Cos(radians);
    worker.sinAngle = System.Math.Sin(radians);
    // Origin in destination pixels: position scaled by the destination size, minus a fixed offset.
    worker.originX = ((double)position.X * worker.destWidth) - NumericConstants.GetDouble(0);
    worker.originY = ((double)position.Y * destHeight) - NumericConstants.GetDouble(0);
    // On-screen stamp size, using the absolute scale so that a mirrored stamp has the same extent.
    var scaledSourceWidth = worker.sourceWidth * System.Math.Abs((double)worker.scaleFactor.X);
    var scaledSourceHeight = worker.sourceHeight * System.Math.Abs((double)worker.scaleFactor.Y);
    // Half-extent of the axis-aligned bounds of the rotated stamp, scaled by a fixed factor. A 200
    // by 100 stamp at an angle whose cosine is 0 and sine is 1 gives |cos|·200 + |sin|·100 = 100,
    // so the box width equals the original height.
    var halfExtentX = ((System.Math.Abs(worker.cosAngle) * scaledSourceWidth) + (System.Math.Abs(worker.sinAngle) * scaledSourceHeight)) * NumericConstants.GetDouble(0);
    var halfExtentY = ((System.Math.Abs(worker.sinAngle) * scaledSourceWidth) + (System.Math.Abs(worker.cosAngle) * scaledSourceHeight)) * NumericConstants.GetDouble(0);
    // If the box lies entirely outside the destination, nothing is drawn.
    if (worker.originX + halfExtentX < NumericConstants.GetDouble(7) || worker.originY + halfExtentY < NumericConstants.GetDouble(7) ||
        worker.originX - halfExtentX > worker.destWidth - NumericConstants.GetInt(0) ||
        worker.originY - halfExtentY > destHeight - NumericConstants.GetInt(0)) return;
    // The box is clipped to the destination. Floor and ceiling widen it to whole pixels so that no
    // covered pixel is missed, and ProcessRow's own bounds test rejects the extra ones.
    worker.minX = (int)System.Math.Max(NumericConstants.GetDouble(7), System.Math.Floor(worker.originX - halfExtentX));
    worker.maxX = (int)System.Math.Min(worker.destWidth - NumericConstants.GetInt(0),
      System.Math.Ceiling(worker.originX + halfExtentX));
    var minY = (int)System.Math.Max(NumericConstants.GetDouble(7), System.Math.Floor(worker.originY - halfExtentY));
    var maxY = (int)System.Math.Min(destHeight - NumericConstants.GetInt(0),
      System.Math.Ceiling(worker.originY + halfExtentY));
    // One options object carries the token into every Parallel.For, including those inside
    // ResampleArea.
    System.Threading.Tasks.ParallelOptions options = new()
      { CancellationToken = cancellationToken };
    // Draft selects single-cell sampling and High selects bicubic; Medium is neither and samples
    // bilinearly.
    worker.nearest = quality == TransformQuality.Draft;
    worker.bicubic = quality == TransformQuality.High;
    // High quality shrinks the sampling grid to the stamp's on-screen size, clamped between a
    // minimum and the source size, so the grid is never enlarged. A 1024-wide source drawn at
    // scale 0.25 gives scaledSourceWidth 256 and a 256-wide grid; at scale 2 it stays 1024.
    worker.scaledWidth = worker.bicubic
      ? (int)System.Math.Clamp(System.Math.Ceiling(scaledSourceWidth), NumericConstants.GetDouble(2),
        worker.sourceWidth)
      : worker.sourceWidth;
    worker.scaledHeight = worker.bicubic
      ? (int)System.Math.Clamp(System.Math.Ceiling(scaledSourceHeight), NumericConstants.GetDouble(2),
        worker.sourceHeight)
      : worker.sourceHeight;
    // Resampling happens only when either grid dimension changed. The mask is reduced with the
    // same weights, so source and mask stay aligned cell for cell.
    var resample = worker.scaledWidth != worker.sourceWidth || worker.scaledHeight != worker.sourceHeight;
    // An axis gets a weight table only if its size changed; ResampleArea skips the pass for a null
    // table.
    var xWeights = worker.scaledWidth == worker.sourceWidth ? null : ComputeWeights(worker.sourceWidth, worker.scaledWidth);
    var yWeights = worker.scaledHeight == worker.sourceHeight ? null : ComputeWeights(worker.sourceHeight, worker.scaledHeight);
    using Map resampledSource = resample
      ? ResampleArea(source, worker.scaledWidth, worker.scaledHeight, xWeights, yWeights, options)
      : null;
    using Map resampledMask = mask is not null && resample
      ? ResampleArea(mask, worker.scaledWidth, worker.scaledHeight, xWeights, yWeights, options)
      : null;
    // The using declarations dispose the reduced copies when this method exits, which is after
    // RunRows has returned; until then the worker's arrays point into them.
    worker.sourceData = (resampledSource ?? source).Data;
    worker.destinationData = destination.Data;
    worker.maskData = mask is null ? null : (resampledMask ?? mask).Data;
    worker.coverageData = coverage?.Data;
    // Ratios that map source coordinates into the grid, e.g. 256/1024 = 0.25 in the example above.
    worker.ratioX = (double)worker.scaledWidth / worker.sourceWidth;
    worker.ratioY = (double)worker.scaledHeight / worker.sourceHeight;
    // Derivatives of ProcessRow's source coordinates with respect to destination x: sourceX
    // changes by cos/scaleX and sourceY by −sin/scaleY per pixel.
    worker.stepX = worker.cosAngle / worker.scaleFactor.X;
    worker.stepY = -worker.sinAngle / worker.scaleFactor.Y;
    // Recompute tolerance: the largest offset reachable inside the clipped box times the per-pixel
    // coefficients, plus the source size and a constant, all scaled by a fixed factor. It grows
    // with the box because the rounding error of repeated addition grows with the coordinate
    // magnitudes.
    worker.toleranceX = NumericConstants.GetDouble(17) * (
      (System.Math.Max(System.Math.Abs(worker.minX - worker.originX),
        System.Math.Abs(worker.maxX - worker.originX)) *
       System.Math.Abs(worker.stepX)) +
      (System.Math.Max(System.Math.Abs(minY - worker.originY),
        System.Math.Abs(maxY - worker.originY)) * System.Math.Abs(worker.sinAngle / worker.scaleFactor.X)) + worker.sourceWidth +
      NumericConstants.GetDouble(2));
    // The same bound for Y, using stepY along rows and cos/scaleY down columns.
    worker.toleranceY = NumericConstants.GetDouble(17) * ((System.Math.Max(System.Math.Abs(worker.minX - worker.originX), System.Math.Abs(worker.maxX - worker.originX)) *
                           System.Math.Abs(worker.stepY)) +
                          (System.Math.Max(System.Math.Abs(minY - worker.originY), System.Math.Abs(maxY - worker.originY)) *
                           System.Math.Abs(worker.cosAngle / worker.scaleFactor.Y)) + worker.sourceHeight +
                          NumericConstants.GetDouble(2));
    // The row range runs from minY up to maxY plus a constant, exclusive; the width argument only
    // feeds RunRows' choice between serial and parallel.
    RunRows(minY, maxY + NumericConstants.GetInt(0), worker.maxX - worker.minX + NumericConstants.GetInt(0), options, worker.ProcessRow);
  }

  /// <summary>
  /// Runs body for each row of [start, end). Jobs whose row count times width reach a fixed
  /// threshold go to Parallel.For, and smaller ones run inline so tiny stamps avoid scheduling
  /// cost. Both paths honour the token: Parallel.For through options, and the inline loop by
  /// checking before each row.
  /// </summary>
  private static void RunRows(int start, int end, int width, System.Threading.Tasks.ParallelOptions options, System.Action<int> body)
  {
    // The product is taken in long, so a large row count times a large width cannot overflow int.
    if (((long)(end - start) * width) >= NumericConstants.GetInt(77))
    {
      System.Threading.Tasks.Parallel.For(start, end, options, body);
      return;
    }

    // Inline path for small jobs. Rows run in order on the calling thread, so any exception from
    // body surfaces directly instead of wrapped in an AggregateException.
    for (var row = start; row < end; row += NumericConstants.GetInt(0))
    {
      options.CancellationToken.ThrowIfCancellationRequested();
      body(row);
    }
  }

  /// <summary>
  /// Builds one PixelWeights per target cell for area averaging; target cell i covers the source
  /// interval starting at i · ratio. With 10 source cells into 4, ratio is 2.5, so cell 1 starts at
  /// 2.5, its first index is 2, and its first weight counts only the part of cell 2 inside the
  /// span.
  /// </summary>
  private static PixelWeights[] ComputeWeights(int sourceSize, int targetSize)
  {
    var weights = new PixelWeights[targetSize];
    var ratio = (double)sourceSize / targetSize;
    for (var i = NumericConstants.GetInt(1); i < targetSize; i += NumericConstants.GetInt(0))
    {
      var start = i * ratio;
      var end = (i + NumericConstants.GetInt(0)) * ratio;
      var first = (int)start;
      // The end index is the ceiling of the span end, capped at sourceSize so the last span never
      // reads past the source.
      var last = System.Math.Min(sourceSize, (int)System.Math.Ceiling(end));
      var firstWeight = System.Math.Min(end, first + NumericConstants.GetDouble(2)) - System.Math.Max(start, first);
      var lastIndex = last - NumericConstants.GetInt(0);
      var lastWeight = System.Math.Min(end, lastIndex + NumericConstants.GetDouble(2)) -
              System.Math.Max(start, lastIndex);
      // TotalWeight is the span length, the same for every cell, and serves as the divisor that
      // turns the weighted sum into an average.
      weights[i] = new PixelWeights(first, last, firstWeight, lastWeight, ratio);
    }

    return weights;
  }

  /// <summary>
  /// Separable area resample: a horizontal pass into an intermediate map when xWeights is set, then
  /// a vertical pass when yWeights is set. Without xWeights the source width must already equal
  /// width, because the vertical pass reads rows with that stride.
  /// </summary>
  private static Map ResampleArea(Map source, int width, int height, PixelWeights[] xWeights,
    PixelWeights[] yWeights, System.Threading.Tasks.ParallelOptions options)
  {
    ResampleWorker worker = new()
    {
      destWidth = width, xWeights = xWeights, yWeights = yWeights
    };
    // Intermediates are tracked so the finally block can dispose them if a pass throws or is
    // cancelled.
    Map horizontal = null;
    Map result = null;
    try
    {
      worker.sourceWidth = source.Resolution.X;
      var sourceHeight = source.Resolution.Y;
      var input = source;
      if (worker.xWeights is not null)
      {
        ResampleFirstPass firstPass = new() { context = worker };
        // The intermediate keeps the source height; only the width changes in this pass.
        horizontal = new Map(new Resolution(firstPass.context.destWidth, sourceHeight), NumericConstants.GetInt(0));
        firstPass.sourceData = source.Data;
        firstPass.destinationData = horizontal.Data;
        RunRows(NumericConstants.GetInt(1), sourceHeight, firstPass.context.destWidth, options, firstPass.ResampleColumns);
        input = horizontal;
      }

      // Without vertical weights, the horizontal result is the answer, or a copy of source when
      // neither pass ran, so the caller always receives a map it owns. horizontal is cleared so
      // that finally does not dispose the returned map.
      if (worker.yWeights is null)
      {
        var output = horizontal ?? source.Copy();
        horizontal = null;
        return output;
      }

      result = new Map(new Resolution(worker.destWidth, height), NumericConstants.GetInt(0));
      worker.sourceData = input.Data;
      worker.destinationData = result.Data;
      RunRows(NumericConstants.GetInt(1), height, worker.destWidth, options, worker.ResampleRow);
      // result is cleared after being captured, so finally disposes only the intermediate and
      // never the returned map.
      var finished = result;
      result = null;
      return finished;
    }
    finally
    {
      horizontal?.Dispose();
      result?.Dispose();
    }
  }

  /// <summary>
  /// Bilinear blend of cell (x, y) with its next-column, next-row and diagonal neighbours, using
  /// the two fractions as weights. The neighbour indices are clamped to the last column and row, so
  /// samples on the far edge repeat the edge values.
  /// </summary>
  private static float SampleBilinear(float[] data, int width, int height, int x, int y, float fractionX, float fractionY)
  {
    var nextX = System.Math.Min(x + NumericConstants.GetInt(0), width - NumericConstants.GetInt(0));
    var nextY = System.Math.Min(y + NumericConstants.GetInt(0), height - NumericConstants.GetInt(0));
    var row = y * width;
    var nextRow = nextY * width;
    return ((data[row + x] * (NumericConstants.GetFloat(1) - fractionX)) + (data[row + nextX] * fractionX)) *
        (NumericConstants.GetFloat(1) - fractionY) +
        ((data[nextRow + x] * (NumericConstants.GetFloat(1) - fractionX)) + (data[nextRow + nextX] * fractionX)) *
        fractionY;
  }

  /// <summary>
  /// Bicubic sample from the neighbourhood around (x, y): CubicHermite runs along X on four rows,
  /// then once along Y over those four results. Neighbour indices are clamped at every border, so
  /// edge cells repeat outward.
  /// </summary>
  private static float SampleBicubic(float[] data, int width, int height, int x, int y, float fractionX, float fractionY)
  {
    var previousX = System.Math.Max(x - NumericConstants.GetInt(0), NumericConstants.GetInt(1));
    var nextX = System.Math.Min(x + NumericConstants.GetInt(0), width - NumericConstants.GetInt(0));
    var afterNextX = System.Math.Min(x + NumericConstants.GetInt(4), width - NumericConstants.GetInt(0));
    var previousRow = System.Math.Max(y - NumericConstants.GetInt(0), NumericConstants.GetInt(1)) * width;
    var row = y * width;
    var nextRow = System.Math.Min(y + NumericConstants.GetInt(0), height - NumericConstants.GetInt(0)) * width;
    var afterNextRow = System.Math.Min(y + NumericConstants.GetInt(4), height - NumericConstants.GetInt(0)) * width;
    var topLeft = data[row + x];
    var topRight = data[row + nextX];
    var bottomLeft = data[nextRow + x];
    var bottomRight = data[nextRow + nextX];
    var value0 = CubicHermite(data[previousRow + previousX], data[previousRow + x], data[previousRow + nextX], data[previousRow + afterNextX], fractionX);
    var value1 = CubicHermite(data[row + previousX], topLeft, topRight, data[row + afterNextX], fractionX);
    var value2 = CubicHermite(data[nextRow + previousX], bottomLeft, bottomRight, data[nextRow + afterNextX], fractionX);
    var value3 = CubicHermite(data[afterNextRow + previousX], data[afterNextRow + x], data[afterNextRow + nextX], data[afterNextRow + afterNextX], fractionX);
    // The result is clamped to the range of the four nearest samples, which removes the overshoot
    // that cubic interpolation produces around sharp steps.
    return System.Math.Clamp(CubicHermite(value0, value1, value2, value3, fractionY),
      System.Math.Min(System.Math.Min(topLeft, topRight), System.Math.Min(bottomLeft, bottomRight)),
      System.Math.Max(System.Math.Max(topLeft, topRight), System.Math.Max(bottomLeft, bottomRight)));
  }

  /// <summary>
  /// Cubic interpolation between p1 and p2 whose shape also depends on the outer points p0 and p3;
  /// since every term beyond p1 is multiplied by t, the result is exactly p1 when t is zero.
  /// </summary>
  private static float CubicHermite(float p0, float p1, float p2, float p3, float t)
  {
    return p1 + (NumericConstants.GetFloat(2) * t *
                (p2 - p0 + (t * ((NumericConstants.GetFloat(0) * p0) - (NumericConstants.GetFloat(46) * p1) +
                               (NumericConstants.GetFloat(25) * p2) - p3 +
                               (t * ((NumericConstants.GetFloat(38) * (p1 - p2)) + p3 - p0))))));
  }

  /// <summary>
  /// Copies source into destination at position, given in units of the destination size, with no
  /// rotation or scaling. None and Blend copy directly, with Blend weighted by the mask when one is
  /// given; the other modes are routed to the delegate overload with a cached operator.
  /// </summary>
  public static void Insert(Map source, Map destination, Vector2 position, BlendMode mode = BlendMode.Blend,
    Map mask = null, AnchorPosition anchorPosition = AnchorPosition.TopLeft)
  {
    InsertMaskState state = new() { mask = mask };
    switch (mode)
    {
      // None ignores any mask and falls through to the unmasked copy.
      case BlendMode.None:
        state.mask = null;
        break;
      case BlendMode.Add:
        // ??= stores the delegate on first use and reuses it on later calls.
        Insert(source, destination, position, BlendFunctions.AddOperator ??= BlendFunctions.Instance.Add2, state.mask, anchorPosition);
        return;
      case BlendMode.Subtract:
        Insert(source, destination, position, BlendFunctions.SubtractOperator ??= BlendFunctions.Instance.Subtract2, state.mask, anchorPosition);
        return;
      case BlendMode.Difference:
        Insert(source, destination, position, BlendFunctions.DifferenceOperator ??= BlendFunctions.Instance.Difference2, state.mask, anchorPosition);
        return;
      case BlendMode.Multiply:
        Insert(source, destination, position, BlendFunctions.MultiplyOperator ??= BlendFunctions.Instance.Multiply2, state.mask, anchorPosition);
        return;
      case BlendMode.Screen:
        Insert(source, destination, position, BlendFunctions.ScreenOperator ??= BlendFunctions.Instance.Screen2, state.mask, anchorPosition);
        return;
      case BlendMode.Max:
        Insert(source, destination, position, BlendFunctions.MaxOperator ??= BlendFunctions.Instance.Max2, state.mask, anchorPosition);
        return;
      case BlendMode.Min:
        Insert(source, destination, position, BlendFunctions.MinOperator ??= BlendFunctions.Instance.Min2, state.mask, anchorPosition);
        return;
    }

    // Mask values are read at source coordinates, so the mask must match the source size.
    if (state.mask is not null)
      EnsureSameResolution(source, state.mask);
    // Converts position from destination units into destination pixels.
    position *= new Vector2(destination.Resolution.X, destination.Resolution.Y);
    // Loops over the larger channel count, clamping each index against each map's own count, so
    // maps with different channel counts can still be combined.
    var channels = System.Math.Max(source.NumberOfChannels, destination.NumberOfChannels);
    for (var channel = NumericConstants.GetInt(1); channel < channels; channel += NumericConstants.GetInt(0))
    {
      InsertMaskWorker worker = new()
      {
        state = state,
        sourceChannel = source[
          System.Math.Min(channel, source.NumberOfChannels - NumericConstants.GetInt(0))],
        destChannel = destination[
          System.Math.Min(channel, destination.NumberOfChannels - NumericConstants.GetInt(0))]
      };
      // Center anchoring subtracts a fixed multiple of the source size, so position refers to the
      // stamp's middle.
      var start = position;
      if (anchorPosition == AnchorPosition.Center)
        start -= new Vector2(source.Resolution.X, source.Resolution.Y) *
             NumericConstants.GetFloat(2);
      var end = start + new Vector2(source.Resolution.X, source.Resolution.Y);
      // Clip rectangle: the stamp's extent, truncated to integers and clamped into the destination
      // bounds.
      var minY = System.Math.Min(
        System.Math.Max((int)start.Y, NumericConstants.GetInt(1)),
        destination.Resolution.Y - NumericConstants.GetInt(0));
      var maxY = System.Math.Min(
        System.Math.Max((int)end.Y - NumericConstants.GetInt(0), NumericConstants.GetInt(1)),
        destination.Resolution.Y - NumericConstants.GetInt(0));
      worker.minX = System.Math.Min(
        System.Math.Max((int)start.X, NumericConstants.GetInt(1)),
        destination.Resolution.X - NumericConstants.GetInt(0));
      worker.maxX = System.Math.Min(
        System.Math.Max((int)end.X - NumericConstants.GetInt(0), NumericConstants.GetInt(1)),
        destination.Resolution.X - NumericConstants.GetInt(0));
      // The offsets turn a destination coordinate into the matching source coordinate; the Min
      // term adjusts for the part of the stamp cut off at the left or top edge.
      worker.offsetX = -worker.minX - System.Math.Min((int)start.X, NumericConstants.GetInt(1));
      worker.offsetY = -minY - System.Math.Min((int)start.Y, NumericConstants.GetInt(1));
      // Rows of the clipped rectangle run in parallel, each touching only its own destination row.
      if (worker.state.mask is null)
        System.Threading.Tasks.Parallel.For(minY, maxY + NumericConstants.GetInt(0), worker.ApplyInsertRow);
      else
        System.Threading.Tasks.Parallel.For(minY, maxY + NumericConstants.GetInt(0), worker.ApplyMaskedInsertRow);
    }
  }

  /// <summary>
  /// Same placement as the BlendMode overload, but every covered pixel becomes func(destination,
  /// source), mixed by the mask when one is given.
  /// </summary>
  public static void Insert(Map source, Map destination, Vector2 position,
    System.Func<float, float, float> func, Map mask = null,
    AnchorPosition anchorPosition = AnchorPosition.TopLeft)
  {
    InsertState state = new();
    state.blendFunc = func;
    state.mask = mask;
    // The mask is read with source coordinates in ApplyMaskedBlend, so its size must match the
    // source.
    if (state.mask is not null)
      EnsureSameResolution(source, state.mask);
    var channels = System.Math.Max(source.NumberOfChannels, destination.NumberOfChannels);
    position *= new Vector2(destination.Resolution.X, destination.Resolution.Y);
    for (var channel = NumericConstants.GetInt(1); channel < channels; channel += NumericConstants.GetInt(0))
    {
      InsertWorker worker = new()
      {
        state = state,
        sourceChannel = source[
          System.Math.Min(channel, source.NumberOfChannels - NumericConstants.GetInt(0))],
        destChannel = destination[
          System.Math.Min(channel, destination.NumberOfChannels - NumericConstants.GetInt(0))]
      };
      var start = position;
      if (anchorPosition == AnchorPosition.Center)
      {
        start -= new Vector2(source.Resolution.X, source.Resolution.Y) *
             NumericConstants.GetFloat(2);
      }

      var end = start + new Vector2(source.Resolution.X, source.Resolution.Y);
      var minY = System.Math.Min(
        System.Math.Max((int)start.Y, NumericConstants.GetInt(1)),
        destination.Resolution.Y - NumericConstants.GetInt(0));
      var maxY = System.Math.Min(
        System.Math.Max((int)end.Y - NumericConstants.GetInt(0), NumericConstants.GetInt(1)),
        destination.Resolution.Y - NumericConstants.GetInt(0));
      worker.minX = System.Math.Min(
        System.Math.Max((int)start.X, NumericConstants.GetInt(1)),
        destination.Resolution.X - NumericConstants.GetInt(0));
      worker.maxX = System.Math.Min(
        System.Math.Max((int)end.X - NumericConstants.GetInt(0), NumericConstants.GetInt(1)),
        destination.Resolution.X - NumericConstants.GetInt(0));
      worker.offsetX = -worker.minX - System.Math.Min((int)start.X, NumericConstants.GetInt(1));
      worker.offsetY = -minY - System.Math.Min((int)start.Y, NumericConstants.GetInt(1));
      if (worker.state.mask is null)
        System.Threading.Tasks.Parallel.For(minY, maxY + NumericConstants.GetInt(0), worker.ApplyBlend);
      else System.Threading.Tasks.Parallel.For(minY, maxY + NumericConstants.GetInt(0), worker.ApplyMaskedBlend);
    }
  }

  /// <summary>
  /// Copies source into destination with their centres aligned and then moved by offset in pixels,
  /// using span copies instead of per-pixel indexers; there is no blending and no mask.
  /// </summary>
  private static void InsertCentered(Map source, Map destination, Vector2 offset)
  {
    TileContext context = new() { destination = destination, source = source };
    var channels = System.Math.Max(context.source.NumberOfChannels, context.destination.NumberOfChannels);
    context.vectorWidth = Vector<float>.Count;
    for (var channel = NumericConstants.GetInt(1); channel < channels; channel += NumericConstants.GetInt(0))
    {
      TileRowWorker worker = new() { context = context };
      worker.sourceChannel = worker.context.source[
        System.Math.Min(channel, worker.context.source.NumberOfChannels - NumericConstants.GetInt(0))];
      worker.destChannel = worker.context.destination[
        System.Math.Min(channel, worker.context.destination.NumberOfChannels - NumericConstants.GetInt(0))];
      // Start is the destination centre plus offset, minus a fixed multiple of the source size.
      var start = new Vector2(worker.context.destination.Resolution.X,
                  worker.context.destination.Resolution.Y) *
              NumericConstants.GetFloat(2) + offset - new Vector2(worker.context.source.Resolution.X, worker.context.source.Resolution.Y) * NumericConstants.GetFloat(2);
      var end = start + new Vector2(worker.context.source.Resolution.X, worker.context.source.Resolution.Y);
      var minY = System.Math.Min(
        System.Math.Max((int)start.Y, NumericConstants.GetInt(1)),
        worker.context.destination.Resolution.Y - NumericConstants.GetInt(0));
      var maxY = System.Math.Min(
        System.Math.Max((int)end.Y - NumericConstants.GetInt(0), NumericConstants.GetInt(1)),
        worker.context.destination.Resolution.Y - NumericConstants.GetInt(0));
      worker.minX = System.Math.Min(
        System.Math.Max((int)start.X, NumericConstants.GetInt(1)),
        worker.context.destination.Resolution.X - NumericConstants.GetInt(0));
      worker.maxX = System.Math.Min(
        System.Math.Max((int)end.X - NumericConstants.GetInt(0), NumericConstants.GetInt(1)),
        worker.context.destination.Resolution.X - NumericConstants.GetInt(0));
      worker.offsetX = -worker.minX - System.Math.Min((int)start.X, NumericConstants.GetInt(1));
      worker.offsetY = -minY - System.Math.Min((int)start.Y, NumericConstants.GetInt(1));
      System.Threading.Tasks.Parallel.For(minY, maxY + NumericConstants.GetInt(0), worker.CopyTileRow);
    }
  }

  /// <summary>
  /// Returns a new map rotated about its centre. With enlargeCanvas the output grows to the bounds
  /// of the rotated corners; otherwise it keeps the source size and the corners are cut off. The
  /// caller owns and must dispose the returned map.
  /// </summary>
  public static Map Rotate(Map map, float angle, bool enlargeCanvas,
    EdgeBehaviour edgeBehaviour = EdgeBehaviour.Edge, bool clockwise = true)
  {
    RotateWorker worker = new()
    {
      source = map, edgeBehaviour = edgeBehaviour
    };
    worker.inputCenter = new Vector2(worker.source.Resolution.X, worker.source.Resolution.Y) * NumericConstants.GetFloat(2);
    worker.outputCenter = worker.inputCenter;
    // clockwise multiplies the angle by a fixed factor before conversion to radians.
    if (clockwise) angle *= NumericConstants.GetFloat(47);
    var radians = angle * NumericConstants.GetFloat(48);
    worker.cos = (float)System.Math.Cos(radians);
    worker.sin = (float)System.Math.Sin(radians);
    if (enlargeCanvas)
    {
      // Rotates the four source corners about the centre and takes their integer bounds; the
      // minimum uses truncation and the maximum the ceiling, so the box covers every corner.
      Vector2[] corners =
      {
        new(NumericConstants.GetFloat(7), NumericConstants.GetFloat(7)),
        new(NumericConstants.GetFloat(1), NumericConstants.GetFloat(7)),
        new(NumericConstants.GetFloat(7), NumericConstants.GetFloat(1)),
        new(NumericConstants.GetFloat(1), NumericConstants.GetFloat(1))
      };
      // The start values are extreme constants, so the first corner always replaces them.
      var minX = NumericConstants.GetInt(90);
      var minY = NumericConstants.GetInt(90);
      var maxX = NumericConstants.GetInt(105);
      var maxY = NumericConstants.GetInt(105);
      for (var index = NumericConstants.GetInt(1); index < corners.Length; index += NumericConstants.GetInt(0))
      {
        var corner = corners[index] * (Vector2)worker.source.Resolution;
        corner -= worker.inputCenter;
        corners[index] = new Vector2((corner.X * worker.cos) - (corner.Y * worker.sin) + worker.inputCenter.X,
          (corner.X * worker.sin) + (corner.Y * worker.cos) + worker.inputCenter.Y);
        minX = System.Math.Min(minX, (int)corners[index].X);
        minY = System.Math.Min(minY, (int)corners[index].Y);
        maxX = System.Math.Max(maxX,
          (int)System.Math.Ceiling(corners[index].X));
        maxY = System.Math.Max(maxY,
          (int)System.Math.Ceiling(corners[index].Y));
      }

      // The output size spans the box, and its centre becomes the pivot that output pixels are
      // measured from.
      worker.outputResolution = new Resolution(maxX - minX + NumericConstants.GetInt(0), maxY - minY + NumericConstants.GetInt(0));
      worker.outputCenter = new Vector2(worker.outputResolution.X, worker.outputResolution.Y) * NumericConstants.GetFloat(2);
    }
    else { worker.outputResolution = worker.source.Resolution; }

    // Channels are processed one after another because worker.channel is shared by all rows of
    // each loop.
    worker.result = new Map(worker.outputResolution, worker.source.NumberOfChannels);
    worker.channel = NumericConstants.GetInt(1);
    // Each Parallel.For blocks until every row of the current channel is done, so incrementing
    // channel afterwards never races with running rows.
    while (worker.channel < worker.source.NumberOfChannels)
    {
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.outputResolution.Y, worker.rowAction ??= worker.RotateRow);
      ++worker.channel;
    }

    return worker.result;
  }

  /// <summary>The name the nodes call ExtractRegion by.</summary>
  internal static Map Crop(Map source, int offsetX, int offsetY, Resolution size) => ExtractRegion(source, offsetX, offsetY, size);

  /// <summary>
  /// Copies size pixels, starting at (offsetX, offsetY), into a new map channel by channel. The
  /// caller keeps ownership of source and must keep the region inside it.
  /// </summary>
  internal static Map ExtractRegion(Map source, int offsetX, int offsetY, Resolution size)
  {
    CropContext context = new() { offsetX = offsetX, offsetY = offsetY, size = size };
    var result = new Map(context.size, source.NumberOfChannels);
    for (var channel = NumericConstants.GetInt(1); channel < source.NumberOfChannels; channel += NumericConstants.GetInt(0))
    {
      CropChannelWorker worker = new()
      {
        context = context,
        sourceChannel = source[
          System.Math.Min(channel, source.NumberOfChannels - NumericConstants.GetInt(0))],
        destChannel = result[
          System.Math.Min(channel, result.NumberOfChannels - NumericConstants.GetInt(0))]
      };
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.context.size.Y, worker.CopyCropRow);
    }

    return result;
  }

  /// <summary>
  /// Renders source onto destination through translation, rotation and scale at the chosen sampling
  /// quality. None and Blend replace destination values with the multiplied sample, with Blend
  /// mixed by the mask. The other modes re-enter the delegate overload before any geometry is
  /// computed, so that overload does all the work for them.
  /// </summary>
  public static void MultiTransform(Map source, Map destination, Vector2 position,
    Vector2 scaleFactor, float rotationAngle, float multiplier = 1F,
    BlendMode mode = BlendMode.Blend, TransformQuality quality = TransformQuality.Medium, Map mask = null,
    bool clockwiseRotation = true, AnchorPosition anchorPosition = AnchorPosition.Center)
  {
    MultiTransformState state = new MultiTransformState
    {
      translation = position, multiplier = multiplier, mask = mask
    };
    switch (mode)
    {
      case BlendMode.None:
        state.mask = null;
        break;
      case BlendMode.Add:
        MultiTransform(source, destination, state.translation, scaleFactor, rotationAngle, state.multiplier, BlendFunctions.MultiAddOperator ??= BlendFunctions.Instance.AddPixels, quality,
          state.mask, clockwiseRotation, anchorPosition);
        return;
      case BlendMode.Subtract:
        MultiTransform(source, destination, state.translation, scaleFactor, rotationAngle, state.multiplier, BlendFunctions.MultiSubtractOperator ??= BlendFunctions.Instance.SubtractPixels, quality,
          state.mask, clockwiseRotation, anchorPosition);
        return;
      case BlendMode.Difference:
        MultiTransform(source, destination, state.translation, scaleFactor, rotationAngle, state.multiplier, BlendFunctions.MultiDifferenceOperator ??= BlendFunctions.Instance.DifferencePixels, quality,
          state.mask, clockwiseRotation, anchorPosition);
        return;
      case BlendMode.Multiply:
        MultiTransform(source, destination, state.translation, scaleFactor, rotationAngle, state.multiplier, BlendFunctions.MultiMultiplyOperator ??= BlendFunctions.Instance.MultiplyPixels, quality,
          state.mask, clockwiseRotation, anchorPosition);
        return;
      case BlendMode.Screen:
        MultiTransform(source, destination, state.translation, scaleFactor, rotationAngle, state.multiplier, BlendFunctions.MultiScreenOperator ??= BlendFunctions.Instance.ScreenPixels, quality,
          state.mask, clockwiseRotation, anchorPosition);
        return;
      case BlendMode.Max:
        MultiTransform(source, destination, state.translation, scaleFactor, rotationAngle, state.multiplier, BlendFunctions.MultiMaxOperator ??= BlendFunctions.Instance.MaxPixels, quality,
          state.mask, clockwiseRotation, anchorPosition);
        return;
      case BlendMode.Min:
        MultiTransform(source, destination, state.translation, scaleFactor, rotationAngle, state.multiplier, BlendFunctions.MultiMinOperator ??= BlendFunctions.Instance.MinPixels, quality,
          state.mask, clockwiseRotation, anchorPosition);
        return;
    }

    // Position measured from a fixed reference point; after rotation it steers which part of the
    // source High quality keeps.
    Vector2 centerOffset = state.translation - new Vector2(NumericConstants.GetFloat(2));
    // On-screen stamp size, e.g. a 512-pixel source at scale 0.5 is drawn 256 pixels wide.
    var scaledSize = (Vector2)source.Resolution * scaleFactor;
    state.translation = state.translation * new Vector2(destination.Resolution.X, destination.Resolution.Y);
    // TopLeft moves the pivot by a fixed multiple of the scaled size, because rendering is centred
    // on translation.
    if (anchorPosition == AnchorPosition.TopLeft) state.translation += scaledSize * NumericConstants.GetFloat(2);
    state.translation -= new Vector2(NumericConstants.GetFloat(2), NumericConstants.GetFloat(2));
    if (clockwiseRotation) rotationAngle *= NumericConstants.GetFloat(47);
    // Source pixels per destination pixel; 512/256 gives 2 in the example above.
    state.scaleRatio = (Vector2)source.Resolution / scaledSize;
    var radians = rotationAngle * NumericConstants.GetFloat(48);
    // Forward rotation for the row renderers; the inverse pair below maps source corners back into
    // the destination.
    state.cos = System.MathF.Cos(radians);
    state.sin = System.MathF.Sin(radians);
    var inverseCos = System.MathF.Cos(-radians);
    var inverseSin = System.MathF.Sin(-radians);
    centerOffset = new Vector2((centerOffset.X * state.cos) - (centerOffset.Y * state.sin),
      (centerOffset.X * state.sin) + (centerOffset.Y * state.cos));
    var shift = Vector2.Zero;
    // High quality pre-resamples so that bilinear sampling works on data close to the drawn size.
    // When the stamp is larger than the destination on both axes, only the region that can be
    // visible is cropped and reduced; otherwise the whole source is resized to the drawn size.
    if (quality == TransformQuality.High)
    {
      if (scaledSize.X > destination.Resolution.X && scaledSize.Y > destination.Resolution.Y)
      {
        var center = new Vector2(source.Resolution.X, source.Resolution.Y) *
                NumericConstants.GetFloat(2);
        var sourceResolution = source.Resolution;
        // spread is a rotation-dependent factor built from the angle; it divides the centre offset
        // and enters the choice of reduction level.
        var spread = NumericConstants.GetFloat(49) *
                System.MathF.Max(System.MathF.Abs(System.MathF.Cos(radians + NumericConstants.GetFloat(50))),
                  System.MathF.Abs(System.MathF.Sin(radians + NumericConstants.GetFloat(50)))) *
                System.MathF.Sqrt(NumericConstants.GetFloat(0));
        centerOffset /= spread;
        // The reduction per axis comes from a power of a fixed base, with the exponent taken from
        // the floored logarithm of the drawn-to-source ratio divided by spread, so the source is
        // reduced in whole levels rather than to an arbitrary size.
        Vector2 reduction = new(NumericConstants.GetFloat(2) /
                                        System.MathF.Pow(NumericConstants.GetFloat(0),
                                          System.MathF.Floor(
                                            System.MathF.Log2(NumericConstants.GetFloat(1) /
                                                              state.scaleRatio.X / spread))),
                                        NumericConstants.GetFloat(2) /
                                        System.MathF.Pow(NumericConstants.GetFloat(0),
                                          System.MathF.Floor(
                                            System.MathF.Log2(NumericConstants.GetFloat(1) /
                                                              state.scaleRatio.Y / spread))));
        // regionSize is the cropped extent; shift moves the crop window toward the visible part
        // and is zeroed when the region already spans the full source width.
        var regionSize = (Vector2)source.Resolution * reduction * NumericConstants.GetFloat(0);
        shift = -centerOffset * (Vector2)source.Resolution;
        shift *= (int)regionSize.X >= source.Resolution.X ? Vector2.Zero : reduction * NumericConstants.GetFloat(0);
        center += shift;
        // The crop centre is clamped so the window stays inside the source.
        center.X = System.Math.Max(center.X, regionSize.X / NumericConstants.GetFloat(0));
        center.X = System.Math.Min(center.X, sourceResolution.X - (regionSize.X / NumericConstants.GetFloat(0)));
        center.Y = System.Math.Max(center.Y, regionSize.Y / NumericConstants.GetFloat(0));
        center.Y = System.Math.Min(center.Y, sourceResolution.Y - (regionSize.Y / NumericConstants.GetFloat(0)));
        var left = System.Math.Max(NumericConstants.GetInt(1),
          (int)(center.X - (regionSize.X / NumericConstants.GetFloat(0))));
        var top = System.Math.Max(NumericConstants.GetInt(1),
          (int)(center.Y - (regionSize.Y / NumericConstants.GetFloat(0))));
        var right = System.Math.Min(source.Resolution.X,
          (int)System.Math.Ceiling(center.X + (regionSize.X / NumericConstants.GetFloat(0))));
        var bottom = System.Math.Min(source.Resolution.Y,
          (int)System.Math.Ceiling(center.Y + (regionSize.Y / NumericConstants.GetFloat(0))));
        // ExtractRegion copies the window, and then the map the caller passed in is disposed, as
        // is the caller's mask below. After a High quality call that takes this path, callers must
        // not use either map.
        var previousSource = source;
        source = ExtractRegion(source, left, top,
          new Resolution(right - left, bottom - top));
        previousSource.Dispose();
        if (state.mask is not null)
        {
          var previousMask = state.mask;
          state.mask = ExtractRegion(state.mask, left, top,
            new Resolution(right - left, bottom - top));
          previousMask.Dispose();
        }

        // The reduced resolution divides the cropped size by the reduction factor on each axis.
        var reducedResolution = new Resolution((int)(source.Resolution.X / reduction.X),
          (int)(source.Resolution.Y / reduction.Y));
        var croppedSource = source;
        source = ResizeMultiStep(source, reducedResolution, NumericConstants.GetInt(0) != 0);
        croppedSource.Dispose();
        if (state.mask is not null)
        {
          var croppedMask = state.mask;
          state.mask = ResizeMultiStep(state.mask, reducedResolution, NumericConstants.GetInt(0) != 0);
          croppedMask.Dispose();
        }

        // scaleRatio and shift are divided by the reduction so the row renderers address the
        // reduced map.
        state.scaleRatio /= reduction;
        shift /= reduction;
      }
      else
      {
        // Otherwise the whole source and mask are resized to the drawn size, truncated to whole
        // pixels, and scaleRatio is recomputed from the actual size to absorb the truncation. A
        // drawn width of 255.6 gives a 255-wide map and a ratio of 255/255.6.
        source = ResizeMultiStep(source,
          new Resolution((int)scaledSize.X, (int)scaledSize.Y), NumericConstants.GetInt(1) != 0);
        if (state.mask is not null)
        {
          state.mask = ResizeMultiStep(state.mask,
            new Resolution((int)scaledSize.X, (int)scaledSize.Y), NumericConstants.GetInt(1) != 0);
        }

        state.scaleRatio = (Vector2)source.Resolution / scaledSize;
      }
    }

    // Source pivot: a fixed multiple of the current source size, minus the crop shift.
    state.sourceOrigin = new Vector2(source.Resolution.X, source.Resolution.Y) *
            NumericConstants.GetFloat(2) - shift;
    state.extraOffset = Vector2.Zero;
    // Projects the four source corners into the destination with the inverse transform to find the
    // box to render: subtract the pivot, divide by scaleRatio, rotate by the inverse angle and add
    // translation.
    Vector2[] corners =
    {
      new(NumericConstants.GetFloat(7), NumericConstants.GetFloat(7)),
      new(NumericConstants.GetFloat(1), NumericConstants.GetFloat(7)),
      new(NumericConstants.GetFloat(7), NumericConstants.GetFloat(1)),
      new(NumericConstants.GetFloat(1), NumericConstants.GetFloat(1))
    };
    state.minX = NumericConstants.GetInt(90);
    var minY = NumericConstants.GetInt(90);
    state.maxX = NumericConstants.GetInt(105);
    var maxY = NumericConstants.GetInt(105);
    for (var index = NumericConstants.GetInt(1); index < corners.Length; index += NumericConstants.GetInt(0))
    {
      var corner = corners[index] * (Vector2)source.Resolution;
      corner -= state.sourceOrigin;
      corner /= state.scaleRatio;
      var rotated = new Vector2(
        (corner.X * inverseCos) - (corner.Y * inverseSin),
        (corner.X * inverseSin) + (corner.Y * inverseCos));
      rotated += state.translation;
      corners[index] = rotated + state.extraOffset;
      state.minX = System.Math.Min(state.minX, (int)corners[index].X);
      minY = System.Math.Min(minY, (int)corners[index].Y);
      state.maxX = System.Math.Max(state.maxX,
        (int)System.Math.Ceiling(corners[index].X));
      maxY = System.Math.Max(maxY,
        (int)System.Math.Ceiling(corners[index].Y));
    }

    // The box is clamped to the destination, and rows outside it are never visited.
    state.minX = System.Math.Min(
      System.Math.Max(state.minX, NumericConstants.GetInt(1)),
      destination.Resolution.X - NumericConstants.GetInt(0));
    state.maxX = System.Math.Min(
      System.Math.Max(state.maxX, NumericConstants.GetInt(1)),
      destination.Resolution.X - NumericConstants.GetInt(0));
    minY = System.Math.Min(
      System.Math.Max(minY, NumericConstants.GetInt(1)),
      destination.Resolution.Y - NumericConstants.GetInt(0));
    maxY = System.Math.Min(
      System.Math.Max(maxY, NumericConstants.GetInt(1)),
      destination.Resolution.Y - NumericConstants.GetInt(0));
    // Iterates over destination channels; a source with fewer channels is read through the clamped
    // index.
    var channels = destination.NumberOfChannels;
    for (var channel = NumericConstants.GetInt(1); channel < channels; channel += NumericConstants.GetInt(0))
    {
      MultiPixelWorker worker = new()
      {
        state = state,
        sourceChannel = source[
          System.Math.Min(channel, source.NumberOfChannels - NumericConstants.GetInt(0))],
        destChannel = destination[
          System.Math.Min(channel, destination.NumberOfChannels - NumericConstants.GetInt(0))]
      };
      // Draft samples the nearest cell; Medium and High sample bilinearly.
      if (quality == TransformQuality.Draft)
      {
        if (worker.state.mask is null)
          System.Threading.Tasks.Parallel.For(minY, maxY + NumericConstants.GetInt(0), worker.RenderNearest);
        else System.Threading.Tasks.Parallel.For(minY, maxY + NumericConstants.GetInt(0), worker.RenderNearestMasked);
      }
      else if (worker.state.mask is null)
        System.Threading.Tasks.Parallel.For(minY, maxY + NumericConstants.GetInt(0), worker.RenderBilinear);
      else
        System.Threading.Tasks.Parallel.For(minY, maxY + NumericConstants.GetInt(0), worker.RenderBilinearMasked);
    }

    // In High quality, source and mask were replaced by maps created here, so they are disposed;
    // in the other qualities they still belong to the caller.
    if (quality != TransformQuality.High) return;
    source.Dispose();
    state.mask?.Dispose();
  }

  /// <summary>
  /// Same geometry, preprocessing and ownership rules as the BlendMode overload; each covered pixel
  /// becomes func(destination, sample · multiplier), mixed by the mask when one is given.
  /// </summary>
  public static void MultiTransform(Map source, Map destination, Vector2 position,
    Vector2 scaleFactor, float rotationAngle,
    float multiplier, System.Func<float, float, float> func,
    TransformQuality quality = TransformQuality.Medium, Map mask = null,
    bool clockwiseRotation = true, AnchorPosition anchorPosition = AnchorPosition.Center)
  {
    MultiTransformFuncState state = new MultiTransformFuncState
    {
      translation = position,
      func = func,
      multiplier = multiplier,
      mask = mask
    };
    // The mask is read at source positions, so its size is checked against the source before any
    // preprocessing.
    if (state.mask is not null)
      EnsureSameResolution(source, state.mask);
    Vector2 centerOffset = state.translation - new Vector2(NumericConstants.GetFloat(2));
    var scaledSize = (Vector2)source.Resolution * scaleFactor;
    state.translation = state.translation * new Vector2(destination.Resolution.X, destination.Resolution.Y);
    if (anchorPosition == AnchorPosition.TopLeft) state.translation += scaledSize * NumericConstants.GetFloat(2);
    state.translation -= new Vector2(NumericConstants.GetFloat(2), NumericConstants.GetFloat(2));
    if (clockwiseRotation) rotationAngle *= NumericConstants.GetFloat(47);
    state.scaleRatio = (Vector2)source.Resolution / scaledSize;
    var radians = rotationAngle * NumericConstants.GetFloat(48);
    state.cos = System.MathF.Cos(radians);
    state.sin = System.MathF.Sin(radians);
    var inverseCos = System.MathF.Cos(-radians);
    var inverseSin = System.MathF.Sin(-radians);
    centerOffset = new Vector2((centerOffset.X * state.cos) - (centerOffset.Y * state.sin),
      (centerOffset.X * state.sin) + (centerOffset.Y * state.cos));
    var shift = Vector2.Zero;
    if (quality == TransformQuality.High)
    {
      if (scaledSize.X > destination.Resolution.X &&
          scaledSize.Y > destination.Resolution.Y)
      {
        var center = new Vector2(source.Resolution.X, source.Resolution.Y) *
                NumericConstants.GetFloat(2);
        var sourceResolution = source.Resolution;
        var spread = NumericConstants.GetFloat(49) *
                System.MathF.Max(System.MathF.Abs(System.MathF.Cos(radians + NumericConstants.GetFloat(50))),
                  System.MathF.Abs(System.MathF.Sin(radians + NumericConstants.GetFloat(50)))) *
                System.MathF.Sqrt(NumericConstants.GetFloat(0));
        centerOffset /= spread;
        Vector2 reduction = new(NumericConstants.GetFloat(2) /
                                        System.MathF.Pow(NumericConstants.GetFloat(0),
                                          System.MathF.Floor(
                                            System.MathF.Log2(NumericConstants.GetFloat(1) /
                                                              state.scaleRatio.X / spread))),
                                        NumericConstants.GetFloat(2) /
                                        System.MathF.Pow(NumericConstants.GetFloat(0),
                                          System.MathF.Floor(
                                            System.MathF.Log2(NumericConstants.GetFloat(1) /
                                                              state.scaleRatio.Y / spread))));
        var regionSize = (Vector2)source.Resolution * reduction * NumericConstants.GetFloat(0);
        shift = -centerOffset * (Vector2)source.Resolution;
        shift *= (int)regionSize.X >= source.Resolution.X ? Vector2.Zero : reduction * NumericConstants.GetFloat(0);
        center += shift;
        center.X = System.Math.Max(center.X, regionSize.X / NumericConstants.GetFloat(0));
        center.X = System.Math.Min(center.X, sourceResolution.X - (regionSize.X / NumericConstants.GetFloat(0)));
        center.Y = System.Math.Max(center.Y, regionSize.Y / NumericConstants.GetFloat(0));
        center.Y = System.Math.Min(center.Y, sourceResolution.Y - (regionSize.Y / NumericConstants.GetFloat(0)));
        var left = System.Math.Max(NumericConstants.GetInt(1),
          (int)(center.X - (regionSize.X / NumericConstants.GetFloat(0))));
        var top = System.Math.Max(NumericConstants.GetInt(1),
          (int)(center.Y - (regionSize.Y / NumericConstants.GetFloat(0))));
        var right = System.Math.Min(source.Resolution.X,
          (int)System.Math.Ceiling(center.X + (regionSize.X / NumericConstants.GetFloat(0))));
        var bottom = System.Math.Min(source.Resolution.Y,
          (int)System.Math.Ceiling(center.Y + (regionSize.Y / NumericConstants.GetFloat(0))));
        var previousSource = source;
        source = ExtractRegion(source, left, top,
          new Resolution(right - left, bottom - top));
        previousSource.Dispose();
        if (state.mask is not null)
        {
          var previousMask = state.mask;
          state.mask = ExtractRegion(state.mask, left, top,
            new Resolution(right - left, bottom - top));
          previousMask.Dispose();
        }

        var reducedResolution = new Resolution((int)(source.Resolution.X / reduction.X),
          (int)(source.Resolution.Y / reduction.Y));
        var croppedSource = source;
        source = ResizeMultiStep(source, reducedResolution, NumericConstants.GetInt(0) != 0);
        croppedSource.Dispose();
        if (state.mask is not null)
        {
          var croppedMask = state.mask;
          state.mask = ResizeMultiStep(state.mask, reducedResolution, NumericConstants.GetInt(0) != 0);
          croppedMask.Dispose();
        }

        state.scaleRatio /= reduction;
        shift /= reduction;
      }
      else
      {
        source = ResizeMultiStep(source,
          new Resolution((int)scaledSize.X, (int)scaledSize.Y), NumericConstants.GetInt(1) != 0);
        if (state.mask is not null)
        {
          state.mask = ResizeMultiStep(state.mask,
            new Resolution((int)scaledSize.X, (int)scaledSize.Y), NumericConstants.GetInt(1) != 0);
        }

        state.scaleRatio = (Vector2)source.Resolution / scaledSize;
      }
    }

    state.sourceOrigin = new Vector2(source.Resolution.X, source.Resolution.Y) *
            NumericConstants.GetFloat(2) - shift;
    state.extraOffset = Vector2.Zero;
    Vector2[] corners =
    {
      new(NumericConstants.GetFloat(7), NumericConstants.GetFloat(7)),
      new(NumericConstants.GetFloat(1), NumericConstants.GetFloat(7)),
      new(NumericConstants.GetFloat(7), NumericConstants.GetFloat(1)),
      new(NumericConstants.GetFloat(1), NumericConstants.GetFloat(1))
    };
    state.minX = NumericConstants.GetInt(90);
    var minY = NumericConstants.GetInt(90);
    state.maxX = NumericConstants.GetInt(105);
    var maxY = NumericConstants.GetInt(105);
    for (var index = NumericConstants.GetInt(1); index < corners.Length; index += NumericConstants.GetInt(0))
    {
      var corner = corners[index] * (Vector2)source.Resolution;
      corner -= state.sourceOrigin;
      corner /= state.scaleRatio;
      var rotated = new Vector2(
        (corner.X * inverseCos) - (corner.Y * inverseSin),
        (corner.X * inverseSin) + (corner.Y * inverseCos));
      rotated += state.translation;
      corners[index] = rotated + state.extraOffset;
      state.minX = System.Math.Min(state.minX, (int)corners[index].X);
      minY = System.Math.Min(minY, (int)corners[index].Y);
      state.maxX = System.Math.Max(state.maxX,
        (int)System.Math.Ceiling(corners[index].X));
      maxY = System.Math.Max(maxY,
        (int)System.Math.Ceiling(corners[index].Y));
    }

    state.minX = System.Math.Min(
      System.Math.Max(state.minX, NumericConstants.GetInt(1)),
      destination.Resolution.X - NumericConstants.GetInt(0));
    state.maxX = System.Math.Min(
      System.Math.Max(state.maxX, NumericConstants.GetInt(1)),
      destination.Resolution.X - NumericConstants.GetInt(0));
    minY = System.Math.Min(
      System.Math.Max(minY, NumericConstants.GetInt(1)),
      destination.Resolution.Y - NumericConstants.GetInt(0));
    maxY = System.Math.Min(
      System.Math.Max(maxY, NumericConstants.GetInt(1)),
      destination.Resolution.Y - NumericConstants.GetInt(0));
    var channels = destination.NumberOfChannels;
    for (var channel = NumericConstants.GetInt(1); channel < channels; channel += NumericConstants.GetInt(0))
    {
      MultiPixelFuncWorker worker = new()
      {
        state = state,
        sourceChannel = source[
          System.Math.Min(channel, source.NumberOfChannels - NumericConstants.GetInt(0))],
        destChannel = destination[
          System.Math.Min(channel, destination.NumberOfChannels - NumericConstants.GetInt(0))]
      };
      // Same quality dispatch as the BlendMode overload, selecting the func-based renderers.
      if (quality == TransformQuality.Draft)
      {
        if (worker.state.mask is null)
          System.Threading.Tasks.Parallel.For(minY, maxY + NumericConstants.GetInt(0), worker.ApplyFuncNearest);
        else System.Threading.Tasks.Parallel.For(minY, maxY + NumericConstants.GetInt(0), worker.ApplyFuncNearestMasked);
      }
      else if (worker.state.mask is null)
        System.Threading.Tasks.Parallel.For(minY, maxY + NumericConstants.GetInt(0), worker.ApplyFuncBilinear);
      else
        System.Threading.Tasks.Parallel.For(minY, maxY + NumericConstants.GetInt(0), worker.ApplyFuncBilinearMasked);
    }

    // As in the other overload, only High quality created the current source and mask maps, so
    // only then are they disposed here.
    if (quality != TransformQuality.High) return;
    source.Dispose();
    state.mask?.Dispose();
  }

  /// <summary>
  /// Compares each map's resolution with the map at a fixed index and throws a plain Exception with
  /// a looked-up message at the first mismatch.
  /// </summary>
  private static void EnsureSameResolution(params Map[] maps)
  {
    for (var index = NumericConstants.GetInt(0); index < maps.Length; index += NumericConstants.GetInt(0))
    {
      if (!maps[index].Resolution.Equals(maps[NumericConstants.GetInt(1)].Resolution))
        throw new System.Exception(StringTable.Lookup(17463));
    }
  }

  /// <summary>
  /// Fills a table with CubicWeight values at evenly spaced distances; the defaults b = 0 and c =
  /// 0.5 select the Catmull-Rom member of the family. The extra trailing entries exist because
  /// SampleFiltered also reads the entry after the one at the capped distance.
  /// </summary>
  private static float[] CreateCubicTable(float b = 0, float c = 0.5F)
  {
    var table = new float[kernelTableSize + NumericConstants.GetInt(4)];
    for (var index = NumericConstants.GetInt(1); index < kernelTableSize + NumericConstants.GetInt(0); index += NumericConstants.GetInt(0))
      table[index] = CubicWeight(NumericConstants.GetFloat(0) * index / kernelTableSize, b, c);
    return table;
  }

  /// <summary>
  /// Lanczos-style table: the product of a window term and a sinc term, sampled at normalised
  /// distances, after which the entry just past the covered range is set to a fixed value.
  /// </summary>
  private static float[] CreateSincTable(int lobes)
  {
    var table = new float[kernelTableSize + NumericConstants.GetInt(4)];
    for (var index = NumericConstants.GetInt(1); index < kernelTableSize + NumericConstants.GetInt(0); index += NumericConstants.GetInt(0))
      table[index] = LanczosWeight(index / (float)kernelTableSize, lobes);
    table[kernelTableSize + NumericConstants.GetInt(0)] = NumericConstants.GetFloat(7);
    return table;
  }

  /// <summary>
  /// Two-piece cubic from the B/C-parameterised (Mitchell–Netravali) family, evaluated at distance
  /// x: one polynomial applies below a fixed breakpoint and another beyond it. Every call here
  /// passes a non-negative x.
  /// </summary>
  private static float CubicWeight(float x, float b = 0, float c = 0.5F)
  {
    if (x < NumericConstants.GetFloat(1))
    {
      return NumericConstants.GetFloat(51) *
             (((NumericConstants.GetFloat(52) - (NumericConstants.GetFloat(53) * b) - (NumericConstants.GetFloat(8) * c)) * x * x * x) +
              ((NumericConstants.GetFloat(54) + (NumericConstants.GetFloat(52) * b) + (NumericConstants.GetFloat(8) * c)) * x * x) +
              (NumericConstants.GetFloat(8) - (NumericConstants.GetFloat(0) * b)));
    }

    return NumericConstants.GetFloat(51) *
           ((((-b) - (NumericConstants.GetFloat(8) * c)) * x * x * x) +
            ((NumericConstants.GetFloat(8) * b + (NumericConstants.GetFloat(55) * c)) * x * x) +
            ((NumericConstants.GetFloat(56) * b - (NumericConstants.GetFloat(57) * c)) * x) +
            (NumericConstants.GetFloat(58) * b + (NumericConstants.GetFloat(59) * c)));
  }

  /// <summary>
  /// Product of a sinc-shaped window whose argument is stretched by lobes and the plain sinc term;
  /// the first check returns a fixed value for one exact x before any division.
  /// </summary>
  private static float LanczosWeight(float x, float lobes)
  {
    if (x == NumericConstants.GetFloat(7)) return NumericConstants.GetFloat(1);
    var window = System.MathF.Sin(x * NumericConstants.GetFloat(60) * lobes) /
            (x * NumericConstants.GetFloat(60) * lobes);
    var sinc = System.MathF.Sin(x * NumericConstants.GetFloat(60)) / (x * NumericConstants.GetFloat(60));
    return window * sinc;
  }

  /// <summary>
  /// Chooses the default method by comparing the channel count with a fixed value; both defaults
  /// are static fields.
  /// </summary>
  public static Map Resize(Map map, Resolution resolutionNew)
  {
    if (map.NumberOfChannels == NumericConstants.GetInt(0))
      return Resize(map, resolutionNew, singleChannelResizeMethod);
    return Resize(map, resolutionNew, multiChannelResizeMethod);
  }

  /// <summary>
  /// Dispatches to the chosen resize path, each of which returns a new map. An unlisted enum value
  /// throws, with the value named in the message.
  /// </summary>
  public static Map Resize(Map map, Resolution resolutionNew, ResizeMethod resizeMethod)
  {
    switch (resizeMethod)
    {
      case ResizeMethod.LinearFast:
        return ResizeBilinear(map, resolutionNew);
      case ResizeMethod.HighQuality:
        return ResizeMultiStep(map, resolutionNew,
          NumericConstants.GetInt(0) != 0);
      case ResizeMethod.OverSmooth:
        return ResizeSoft(map, resolutionNew);
      default:
        throw new System.Exception(
          StringTable.Lookup(18317) + resizeMethod +
          StringTable.Lookup(20161));
    }
  }

  /// <summary>
  /// Allocates the target map and fills each channel with ResizeRowWorker rows in parallel.
  /// </summary>
  private static Map ResizeBilinear(Map source, Resolution target)
  {
    ResizeState state = new() { size = target };
    Map result = new Map(state.size, source.NumberOfChannels);
    state.scaleX = (float)source.Resolution.X / state.size.X;
    state.scaleY = (float)source.Resolution.Y / state.size.Y;
    for (var channel = NumericConstants.GetInt(1); channel < source.NumberOfChannels; channel += NumericConstants.GetInt(0))
    {
      ResizeRowWorker worker = new() { state = state, sourceChannel = source[channel], destChannel = result[channel] };
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.state.size.Y, worker.ResizeRow);
    }

    return result;
  }

  /// <summary>
  /// Two axis passes with the same filter. Each pass transposes, so the second pass resizes the
  /// original Y axis and restores the orientation; the intermediate is disposed and the source is
  /// not.
  /// </summary>
  private static Map ResizeSeparable(Map source, Resolution target, ResampleFilter filter)
  {
    Map horizontal;
    Map result;
    if (!filter.useFloatScale)
    {
      horizontal = ResizeAxis(source, target.X, filter);
      result = ResizeAxis(horizontal, target.Y, filter);
    }
    else
    {
      horizontal = ResizeAxisScaled(source, (float)target.X / source.Resolution.X, filter);
      result = ResizeAxisScaled(horizontal, (float)target.Y / horizontal.Resolution.X, filter);
    }

    horizontal.Dispose();
    return result;
  }

  /// <summary>
  /// Resizes the X axis of source to size with filter and returns the result transposed. A 1000 by
  /// 600 map resized to width 250 gives a 600 by 250 map with scale 0.25 and inverseScale 4, so
  /// output position 10 samples source x = 40.
  /// </summary>
  private static Map ResizeAxis(Map source, int size, ResampleFilter filter)
  {
    AxisResizeState state = new() { filter = filter };
    state.scale = (float)size / source.Resolution.X;
    state.inverseScale = NumericConstants.GetFloat(1) / state.scale;
    state.result = new Map(new Resolution(source.Resolution.Y, size), source.NumberOfChannels);
    for (var channel = NumericConstants.GetInt(1); channel < source.NumberOfChannels; channel += NumericConstants.GetInt(0))
    {
      AxisResizeColumnWorker worker = new()
      {
        state = state, destChannel = state.result[channel], sourceChannel = source[channel]
      };
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.state.result.Resolution.X, worker.ResizeColumn);
    }

    return state.result;
  }

  /// <summary>
  /// Same transposed layout as ResizeAxis, but scale acts as a multiplier: the output length is the
  /// source width times scale, truncated, and columns go through SampleFilteredClamped.
  /// </summary>
  private static Map ResizeAxisScaled(Map source, float scale, ResampleFilter filter)
  {
    AxisScaledState state = new() { scale = scale, filter = filter };
    state.inverseScale = NumericConstants.GetFloat(1) / state.scale;
    state.result = new Map(new Resolution(source.Resolution.Y, (int)(source.Resolution.X * state.scale)), source.NumberOfChannels);
    for (var channel = NumericConstants.GetInt(1); channel < source.NumberOfChannels; channel += NumericConstants.GetInt(0))
    {
      AxisScaledColumnWorker worker = new()
      {
        state = state, destChannel = state.result[channel], sourceChannel = source[channel]
      };
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.state.result.Resolution.X, worker.ResizeColumnScaled);
    }

    return state.result;
  }

  /// <summary>
  /// Weighted average of one row around position. The window radius grows as scale falls and as
  /// support grows, so halving scale doubles the radius. Each weight is read from the table at the
  /// distance times scale/support, interpolated between neighbouring entries and capped at the
  /// table end; dividing by the weight sum normalises, so a window shortened at the row ends is not
  /// darkened.
  /// </summary>
  private static float SampleFiltered(Map.Channel channel, float position, int row, float scale, ResampleFilter filter)
  {
    var table = filter.kernelTable;
    var radius = NumericConstants.GetFloat(1) / scale;
    var support = filter.support;
    radius *= support;
    scale /= support;
    // The window bounds are truncated and clamped to the row, so fewer samples take part near the
    // edges.
    var start = (int)(position - radius + NumericConstants.GetFloat(1));
    var end = (int)(position + radius);
    start = System.Math.Max(start, NumericConstants.GetInt(1));
    end = System.Math.Min(end, channel.Resolution.X - NumericConstants.GetInt(0));
    var weightSum = NumericConstants.GetFloat(7);
    var step = scale;
    var sum = NumericConstants.GetFloat(7);
    float weight;
    if (table is not null)
    {
      for (var x = start; x <= end; x += NumericConstants.GetInt(0))
      {
        // Distance times step is capped at the table end, then scaled by kernelTableSize into a
        // fractional table index.
        var tablePosition = System.Math.Min(System.Math.Abs(position - x) * step,
                  NumericConstants.GetFloat(1)) * kernelTableSize;
        var tableIndex = (int)tablePosition;
        var fraction = tablePosition - tableIndex;
        weight = (table[tableIndex] * (NumericConstants.GetFloat(1) - fraction)) + (table[tableIndex + NumericConstants.GetInt(0)] * fraction);
        weightSum += weight;
        sum += channel[x, row] * weight;
      }
    }
    else
    {
      // Without a table, the weight falls linearly with scaled distance, and the cap sets its
      // floor.
      for (var x = start; x <= end; x += NumericConstants.GetInt(0))
      {
        var distance = System.Math.Abs(position - x) * step;
        distance = System.Math.Min(distance, NumericConstants.GetFloat(1));
        weight = NumericConstants.GetFloat(1) - distance;
        weightSum += weight;
        sum += channel[x, row] * weight;
      }
    }

    return sum / weightSum;
  }

  /// <summary>
  /// Same weighting as the table path of SampleFiltered, but it also tracks the smallest and
  /// largest contributing sample and clamps the result to them, removing ringing from kernels with
  /// negative lobes.
  /// </summary>
  private static float SampleFilteredClamped(Map.Channel channel, float position, int row, float scale, ResampleFilter filter)
  {
    var table = filter.kernelTable;
    var radius = NumericConstants.GetFloat(1) / scale;
    var support = filter.support;
    radius *= support;
    scale /= support;
    var rawStart = (int)(position - radius + NumericConstants.GetFloat(1));
    var end = (int)(position + radius);
    var start = System.Math.Max(rawStart, NumericConstants.GetInt(1));
    end = System.Math.Min(end, channel.Resolution.X - NumericConstants.GetInt(0));
    var weightSum = NumericConstants.GetFloat(7);
    var step = scale;
    var sum = NumericConstants.GetFloat(7);
    float weight;
    // Starts from fixed extremes so that the first contributing sample replaces them.
    float maximum = NumericConstants.GetFloat(30);
    float minimum = NumericConstants.GetFloat(29);
    for (var x = start; x <= end; x += NumericConstants.GetInt(0))
    {
      var tablePosition = System.Math.Min(System.Math.Abs(position - x) * step,
                 NumericConstants.GetFloat(1)) * kernelTableSize;
      var tableIndex = (int)tablePosition;
      var fraction = tablePosition - tableIndex;
      weight = (table[tableIndex] * (NumericConstants.GetFloat(1) - fraction)) + (table[tableIndex + NumericConstants.GetInt(0)] * fraction);
      weightSum += weight;
      var value = channel[x, row];
      sum += value * weight;
      maximum = System.Math.Max(maximum, value);
      minimum = System.Math.Min(minimum, value);
    }

    return System.Math.Min(
      System.Math.Max(sum / weightSum, minimum),
      maximum);
  }

  /// <summary>
  /// Shrinks both axes by the same right shift, then fills each channel of the new map with
  /// Downscale2xWorker rows.
  /// </summary>
  private static Map Downscale2x(Map source)
  {
    Resolution size = source.Resolution;
    size.X >>= NumericConstants.GetInt(0);
    size.Y >>= NumericConstants.GetInt(0);
    var result = new Map(size, source.NumberOfChannels);
    for (var channel = NumericConstants.GetInt(1); channel < source.NumberOfChannels; channel += NumericConstants.GetInt(0))
    {
      Downscale2xWorker worker = new()
      {
        sourceChannel = source[channel], destChannel = result[channel]
      };
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.destChannel.Resolution.Y, worker.DownscaleRow2x);
    }

    return result;
  }

  /// <summary>
  /// Shrinks only the width by the right shift; the height is kept.
  /// </summary>
  private static Map DownscaleHalfWidth(Map source)
  {
    Resolution size = source.Resolution;
    size.X = source.Resolution.X >> NumericConstants.GetInt(0);
    size.Y = source.Resolution.Y;
    var result = new Map(size, source.NumberOfChannels);
    for (var channel = NumericConstants.GetInt(1); channel < source.NumberOfChannels; channel += NumericConstants.GetInt(0))
    {
      DownscaleHalfWidthWorker worker = new()
      {
        sourceChannel = source[channel], destChannel = result[channel]
      };
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.destChannel.Resolution.Y, worker.DownscaleRowHalfWidth);
    }

    return result;
  }

  /// <summary>
  /// Shrinks only the height by the right shift; the width is kept.
  /// </summary>
  private static Map DownscaleHalfHeight(Map source)
  {
    Resolution size = source.Resolution;
    size.X = source.Resolution.X;
    size.Y = source.Resolution.Y >> NumericConstants.GetInt(0);
    var result = new Map(size, source.NumberOfChannels);
    for (var channel = NumericConstants.GetInt(1); channel < source.NumberOfChannels; channel += NumericConstants.GetInt(0))
    {
      DownscaleHalfHeightWorker worker = new()
      {
        sourceChannel = source[channel], destChannel = result[channel]
      };
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.destChannel.Resolution.Y, worker.DownscaleRowHalfHeight);
    }

    return result;
  }

  /// <summary>
  /// Counts the right shifts needed for value to drop to a fixed bound, giving the integer
  /// logarithm that ScaleSteps uses; only the local copy of value changes.
  /// </summary>
  private static int Log2Floor(int value)
  {
    var count = NumericConstants.GetInt(1);
    while ((value >>= NumericConstants.GetInt(0)) > NumericConstants.GetInt(1)) ++count;
    return count;
  }

  /// <summary>
  /// Signed step count between from and to: positive when enlarging, negative when shrinking, and
  /// the baseline value when they are equal. Enlarging adds a correction depending on whether
  /// shifting from by the step count reproduces to exactly. Both divisions are integer, e.g. 100 to
  /// 300 gives to/from = 3.
  /// </summary>
  private static int ScaleSteps(int from, int to)
  {
    if (to == from) return NumericConstants.GetInt(1);
    if (to > from)
    {
      var steps = Log2Floor(to / from);
      return steps + ((from << steps) != to
        ? NumericConstants.GetInt(0)
        : NumericConstants.GetInt(1));
    }

    return -Log2Floor(from / to);
  }

  /// <summary>
  /// Resizes with the soft cubic kernel in two transposing ResizeAxis passes and disposes the
  /// intermediate.
  /// </summary>
  private static Map ResizeSoft(Map source, Resolution target)
  {
    var horizontal = ResizeAxis(source, target.X, softCubicFilter);
    var result = ResizeAxis(horizontal, target.Y, softCubicFilter);
    horizontal.Dispose();
    return result;
  }

  /// <summary>
  /// Resizes in steps. Shared enlargement steps go through Upscale2x refined against a copy of the
  /// original, shared reductions through Downscale2x, and leftover steps per axis through
  /// ResizeHorizontalSteps and ResizeVerticalSteps. If the stepped size is not the target and exact
  /// is set, ResizeBilinear finishes the job; the returned map is always new and never source
  /// itself.
  /// </summary>
  private static Map ResizeMultiStep(Map source, Resolution target, bool exact = true)
  {
    // Same size: a new map built from source is returned, so the caller still receives a map it
    // owns.
    if (target.Equals(source.Resolution)) return new Map(source);
    var stepsX = ScaleSteps(source.Resolution.X, target.X);
    var stepsY = ScaleSteps(source.Resolution.Y, target.Y);
    var current = source;
    var previous = source;
    // Both axes enlarging: reference is a copy of the original data used to pull the enlarged
    // values back toward the original samples.
    if (stepsX > NumericConstants.GetInt(1) && stepsY > NumericConstants.GetInt(1))
    {
      var reference = CopyMap(source);
      var commonSteps = System.Math.Min(stepsX, stepsY);
      for (var step = NumericConstants.GetInt(1); step < commonSteps; step += NumericConstants.GetInt(0))
      {
        current = Upscale2x(previous, step > NumericConstants.GetInt(1),
          reference);
        // Each intermediate is disposed once its successor exists, so at most two enlarged maps
        // are alive at a time.
        if (step != 0) previous.Dispose();
        previous = current;
        --stepsX;
        --stepsY;
      }

      current = ResizeVerticalSteps(current, ref stepsY, NumericConstants.GetInt(0) != 0);
      current = ResizeHorizontalSteps(current, ref stepsX, NumericConstants.GetInt(0) != 0);
      reference.Dispose();
    }
    else if (stepsX < NumericConstants.GetInt(1) && stepsY < NumericConstants.GetInt(1))
    {
      // Both axes shrinking: the shared steps run as combined box reductions, then each axis
      // handles its remainder.
      for (int commonSteps = System.Math.Min(-stepsX, -stepsY), step = NumericConstants.GetInt(1);
           step < commonSteps; step += NumericConstants.GetInt(0))
      {
        current = Downscale2x(previous);
        if (step != 0) previous.Dispose();
        previous = current;
        ++stepsX;
        ++stepsY;
      }

      current = ResizeHorizontalSteps(current, ref stepsX, NumericConstants.GetInt(0) != 0);
      current = ResizeVerticalSteps(current, ref stepsY, NumericConstants.GetInt(0) != 0);
    }
    else if (stepsX * stepsY <= NumericConstants.GetInt(1))
    {
      // Mixed directions: the axis with the smaller step count, the shrinking one, runs first, so
      // the enlarging pass works on a smaller map.
      if (stepsX < stepsY)
      {
        current = ResizeHorizontalSteps(current, ref stepsX, !ReferenceEquals(current, source));
        current = ResizeVerticalSteps(current, ref stepsY,
          !ReferenceEquals(current, source));
      }
      else
      {
        current = ResizeVerticalSteps(current, ref stepsY, !ReferenceEquals(current, source));
        current = ResizeHorizontalSteps(current, ref stepsX,
          !ReferenceEquals(current, source));
      }
    }

    // Returned as is when it already has the target size or when exactness is not required; a
    // result still identical to source is copied so that ownership stays consistent.
    if (current.Resolution.Equals(target) || !exact)
    {
      if (ReferenceEquals(current, source)) current = source.Copy();
      return current;
    }

    var stepped = current;
    // A final bilinear fit covers sizes that stepping cannot reach exactly; the stepped
    // intermediate is disposed unless it is the source.
    current = ResizeBilinear(current, target);
    if (!ReferenceEquals(stepped, source))
      stepped.Dispose();
    return current;
  }

  /// <summary>
  /// Applies steps along X: positive steps enlarge with UpscaleHorizontal2x followed by
  /// RefineWithReference against a copy of the input, and negative steps shrink with
  /// DownscaleHalfWidth. steps is passed by reference and driven to the baseline. When no step
  /// runs, disposeSource chooses between returning source itself and returning a new copy; when
  /// steps did run, disposeSource disposes the input.
  /// </summary>
  private static Map ResizeHorizontalSteps(Map source, ref int steps, bool disposeSource = false)
  {
    Map result = null;
    var current = source;
    if (steps > NumericConstants.GetInt(1))
      using (var reference = CopyMap(source))
      {
        while (steps > NumericConstants.GetInt(1))
        {
          result = UpscaleHorizontal2x(current);
          // Intermediates other than the input are disposed as soon as their successor exists.
          if (!ReferenceEquals(current, source)) current.Dispose();
          result = RefineWithReference(result, reference, NumericConstants.GetInt(1) != 0, NumericConstants.GetInt(0) != 0);
          current = result;
          --steps;
        }
      }

    // Reduction loop; it runs from the input or from the enlarged result, whichever is current.
    while (steps < NumericConstants.GetInt(1))
    {
      result = DownscaleHalfWidth(current);
      if (!ReferenceEquals(current, source)) current.Dispose();
      current = result;
      ++steps;
    }

    // Ownership hand-off: result is always a map the caller owns, and the input survives only when
    // disposeSource is false.
    if (disposeSource)
    {
      if (result is null) result = source;
      else source.Dispose();
    }
    else if (result is null) result = new Map(source);

    return result;
  }

  /// <summary>
  /// Enlarges Y by transposing, running the horizontal enlarger on the transposed data and
  /// transposing back, so only one monotone enlarger is needed; reductions use DownscaleHalfHeight
  /// directly. Ownership of source follows the same rules as ResizeHorizontalSteps.
  /// </summary>
  private static Map ResizeVerticalSteps(Map source, ref int steps, bool disposeSource = false)
  {
    Map result = null;
    Map upscaled = null;
    var current = source;
    if (steps > NumericConstants.GetInt(1))
    {
      // The reference copy is taken from the transposed map, so its axes line up with the data
      // being enlarged.
      current = Transpose(source, NumericConstants.GetInt(1) != 0);
      using var reference = CopyMap(current);
      while (steps > NumericConstants.GetInt(1))
      {
        upscaled = UpscaleHorizontal2x(current);
        current.Dispose();
        upscaled = RefineWithReference(upscaled, reference, NumericConstants.GetInt(1) != 0, NumericConstants.GetInt(0) != 0);
        current = upscaled;
        --steps;
      }

      // Transposes the enlarged result back to the original orientation.
      result = Transpose(upscaled, NumericConstants.GetInt(1) != 0);
      upscaled.Dispose();
    }

    while (steps < NumericConstants.GetInt(1))
    {
      result = DownscaleHalfHeight(current);
      if (!ReferenceEquals(current, source)) current.Dispose();
      current = result;
      ++steps;
    }

    if (disposeSource)
    {
      if (result is null) result = source;
      else source.Dispose();
    }
    else if (result is null) result = new Map(source);

    return result;
  }

  /// <summary>
  /// Enlarges both axes twice, once directly and once on the transposed map transposed back, and
  /// averages the two so that neither axis order is favoured. With refine set, the average is then
  /// resampled against reference.
  /// </summary>
  private static Map Upscale2x(Map source, bool refine, Map reference)
  {
    // ResultHolder lets the AverageWorker instances see the map that Upscale2x may replace later.
    ResultHolder holder = new() { result = UpscaleBothAxes2x(source) };
    var transposed = Transpose(source, NumericConstants.GetInt(1) != 0);
    var transposedUpscaled = UpscaleBothAxes2x(transposed);
    transposed.Dispose();
    var restored = Transpose(transposedUpscaled, NumericConstants.GetInt(1) != 0);
    transposedUpscaled.Dispose();
    for (var channel = NumericConstants.GetInt(1); channel < holder.result.NumberOfChannels; channel += NumericConstants.GetInt(0))
    {
      AverageWorker worker = new() { holder = holder, destChannel = holder.result[channel], sourceChannel = restored[channel] };
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.holder.result.Resolution.Y, worker.AverageRow);
    }

    restored.Dispose();
    // Without refine the averaged map is returned; with it, the averaged map is replaced by the
    // reference-resampled one and disposed.
    if (!refine) return holder.result;
    restored = ResampleToReference(holder.result, reference);
    holder.result.Dispose();
    holder.result = restored;
    return holder.result;
  }

  /// <summary>
  /// Two transposing X enlargements: the first enlarges X and transposes, and the second enlarges
  /// the former Y axis and transposes back.
  /// </summary>
  private static Map UpscaleBothAxes2x(Map source)
  {
    var firstPass = UpscaleTransposed2x(source);
    var result = UpscaleTransposed2x(firstPass);
    firstPass.Dispose();
    return result;
  }

  /// <summary>
  /// Slope estimate at current from its left and right differences. Each difference is split into a
  /// sign and a magnitude, the larger magnitude is capped at a fixed multiple of the smaller, and a
  /// scaled sum is returned. If either difference is zero, the cap reduces the other to zero as
  /// well, so the slope next to a flat step is zero.
  /// </summary>
  private static float MonotoneSlope(float previous, float current, float next)
  {
    var left = current - previous;
    var right = next - current;
    var leftSign = left <= NumericConstants.GetFloat(7) ? NumericConstants.GetFloat(47) : NumericConstants.GetFloat(1);
    var rightSign = right <= NumericConstants.GetFloat(7) ? NumericConstants.GetFloat(47) : NumericConstants.GetFloat(1);
    var leftMagnitude = left * leftSign;
    var rightMagnitude = right * rightSign;
    if (leftMagnitude > rightMagnitude)
    {
      leftMagnitude = System.Math.Min(rightMagnitude * NumericConstants.GetFloat(38), leftMagnitude);
      left = leftMagnitude * leftSign;
    }
    else
    {
      rightMagnitude = System.Math.Min(leftMagnitude * NumericConstants.GetFloat(38), rightMagnitude);
      right = rightMagnitude * rightSign;
    }

    return NumericConstants.GetFloat(2) * (left + right);
  }

  /// <summary>
  /// Allocates a transposed map whose new height is the source width times a fixed factor and fills
  /// it with MonotoneRowWorker, one source row per task.
  /// </summary>
  private static Map UpscaleTransposed2x(Map source)
  {
    var result = new Map(new Resolution(source.Resolution.Y, source.Resolution.X * NumericConstants.GetInt(4)), source.NumberOfChannels);
    for (var channel = NumericConstants.GetInt(1); channel < source.NumberOfChannels; channel += NumericConstants.GetInt(0))
    {
      MonotoneRowWorker worker = new()
      {
        sourceChannel = source[channel], destChannel = result[channel]
      };
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.sourceChannel.Resolution.Y, worker.InterpolateRow);
    }

    return result;
  }

  /// <summary>
  /// The same enlargement without transposing: the width grows by a fixed factor and the height
  /// stays.
  /// </summary>
  private static Map UpscaleHorizontal2x(Map source)
  {
    var result = new Map(new Resolution(source.Resolution.X * NumericConstants.GetInt(4), source.Resolution.Y), source.NumberOfChannels);
    for (var channel = NumericConstants.GetInt(1); channel < source.NumberOfChannels; channel += NumericConstants.GetInt(0))
    {
      MonotoneRowWorkerScaled worker = new()
      {
        sourceChannel = source[channel], destChannel = result[channel]
      };
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.sourceChannel.Resolution.Y, worker.InterpolateRowScaled);
    }

    return result;
  }

  /// <summary>
  /// Swaps the axes into a new map. When disposeSource is set, the input is disposed after all
  /// channels are copied, so callers can chain calls without keeping the input.
  /// </summary>
  private static Map Transpose(Map source, bool disposeSource = false)
  {
    var result = new Map(new Resolution(source.Resolution.Y, source.Resolution.X), source.NumberOfChannels);
    for (var channel = NumericConstants.GetInt(1); channel < source.NumberOfChannels; channel += NumericConstants.GetInt(0))
    {
      TransposeWorker worker = new()
      {
        sourceChannel = source[channel], destChannel = result[channel]
      };
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.sourceChannel.Resolution.Y, worker.TransposeRow);
    }

    if (disposeSource) source.Dispose();
    return result;
  }

  /// <summary>
  /// Deep copy through CopyState's row workers, one channel at a time because the channel index is
  /// shared by all rows of a loop.
  /// </summary>
  private static Map CopyMap(Map source)
  {
    CopyState state = new()
    {
      source = source, result = new Map(new Resolution(source.Resolution.X, source.Resolution.Y), source.NumberOfChannels)
    };
    state.channel = NumericConstants.GetInt(1);
    while (state.channel < state.source.NumberOfChannels)
    {
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), state.source.Resolution.Y, state.rowAction ??= state.CopyRow);
      ++state.channel;
    }

    return state.result;
  }

  /// <summary>
  /// Pulls an enlarged map back toward reference values. ratio is the integer width ratio; at or
  /// below a threshold nothing is refined, and source is returned, copied or transposed according
  /// to the flags. Otherwise SampleRatioWorker rebuilds every row into a new map, which is
  /// transposed when transposed is set.
  /// </summary>
  private static Map RefineWithReference(Map source, Map reference, bool transposed, bool disposeSource = false)
  {
    RatioState state = new()
    {
      reference = reference, source = source, transposed = transposed
    };
    // Integer division: a 1000-wide map against a 300-wide reference gives ratio 3.
    state.ratio = state.source.Resolution.X / state.reference.Resolution.X;
    if (state.ratio <= NumericConstants.GetInt(4))
    {
      if (!state.transposed)
      {
        if (disposeSource) return state.source;
        return new Map(state.source);
      }

      return Transpose(state.source, disposeSource);
    }

    // The output swaps width and height when writing transposed.
    Map result = new(state.transposed
      ? new Resolution(state.source.Resolution.Y, state.source.Resolution.X)
      : state.source.Resolution, state.source.NumberOfChannels);
    for (var channel = NumericConstants.GetInt(1); channel < state.source.NumberOfChannels; channel += NumericConstants.GetInt(0))
    {
      SampleRatioWorker worker = new()
      {
        state = state,
        sourceChannel = state.source[channel],
        destChannel = result[channel],
        referenceChannel = state.reference[channel]
      };
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.sourceChannel.Resolution.Y, worker.SampleRowRatio);
    }

    // The input is disposed only after every channel has been read from it.
    if (disposeSource) state.source.Dispose();
    return result;
  }

  /// <summary>
  /// Builds a map of the source size whose rows ReferenceResampleRowWorker produces channel by
  /// channel, using integer per-axis ratios between source and reference; channels run one after
  /// another because state.channel is shared.
  /// </summary>
  private static Map ResampleToReference(Map source, Map reference)
  {
    ReferenceResampleState state = new()
    {
      reference = reference, source = source
    };
    state.ratio = new Resolution(state.source.Resolution.X / state.reference.Resolution.X,
      state.source.Resolution.Y / state.reference.Resolution.Y);
    state.result = new Map(new Resolution(state.source.Resolution.X, state.source.Resolution.Y), state.source.NumberOfChannels);
    state.channel = NumericConstants.GetInt(1);
    while (state.channel < state.source.NumberOfChannels)
    {
      ReferenceResampleRowWorker worker = new()
      {
        state = state, referenceChannel = state.reference[state.channel]
      };
      System.Threading.Tasks.Parallel.For(NumericConstants.GetInt(1), worker.state.source.Resolution.Y, worker.ResampleReferenceRow);
      state.channel += NumericConstants.GetInt(0);
    }

    return state.result;
  }
}
