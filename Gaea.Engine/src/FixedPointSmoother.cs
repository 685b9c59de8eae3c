/*
 * Blurs a square float grid with a box filter whose radius may be fractional, keeping the running
 * window sum in a 64-bit fixed-point value. Smooth copies the input, splits falloff into a whole
 * radius and a fractional edge weight, and runs SmoothPass twice per iteration. Each pass slides a
 * window along every row in parallel and writes the results down a column of target, so one pass
 * transposes the grid and two passes restore its orientation. The passes share source and target
 * and swap them at the end of each pass.
 */
using System.Dynamic;
using System.Threading.Tasks;

internal class FixedPointSmoother
{
	private int size;

	private int radius;

	private float fraction;

	private float inverseFraction;

	private FixedPoint fixedFraction;

	private FixedPoint fixedInverseFraction;

	private float[] source;

	private float[] target;

	/// <summary>
	/// Expects input to hold gridSize × gridSize values and leaves it unchanged. For example,
	/// falloff 2.5 gives radius 2 and fraction 0.5. Iterations of zero or less return an unsmoothed
	/// copy.
	/// </summary>
	public float[] Smooth(float[] input, int gridSize, float falloff, int Iterations = 5)
	{
		source = input.Clone() as float[];
		target = new float[gridSize * gridSize];
		size = gridSize;
		radius = (int)falloff;
		fraction = falloff - (float)radius;
		inverseFraction = 1f - fraction;
		fixedFraction = (FixedPoint)fraction;
		// The static constructor builds Zero from 1L, so it holds the value one and this gives 1 −
		// fraction.
		fixedInverseFraction = FixedPoint.Zero - fixedFraction;
		// The first pass of each pair blurs rows while transposing; the second blurs the original
		// columns and transposes back.
		for (int i = 0; i < Iterations; i++)
		{
			SmoothPass();
			SmoothPass();
		}
		target = null;
		return source;
	}

	private void SmoothPass()
	{
		// Window weight is 2·radius + 2·fraction + 1. Radius 2 and fraction 0.5 give 6, so each
		// output is the window sum divided by 6.
		double scale = 1.0 / ((double)(radius + radius) + (double)(fraction + fraction) + 1.0);
		Parallel.For(0, size, delegate(int row)
		{
			int rowStart = row * size;
			// The sum starts as the window centred one step before the row, with out-of-range
			// samples clamped to the first value. That value gets weight radius + 1 + fraction
			// here plus one more from the loop, indices 1 to radius − 1 count fully, and index
			// radius counts by fraction.
			FixedPoint trailing = (FixedPoint)source[rowStart];
			FixedPoint sum = ((long)(radius + 1) + fixedFraction) * trailing;
			for (int j = 0; j < radius; j++)
			{
				sum += (FixedPoint)source[rowStart + j];
			}
			FixedPoint leading = (FixedPoint)source[rowStart + radius];
			sum += leading * fixedFraction;
			// The output index walks down the target column with the same number as this row,
			// which is what transposes the grid.
			int output = row;
			int ahead = rowStart + radius + 1;
			// For the first radius + 1 outputs the trailing edge still lies before the row, so a
			// whole clamped first value is removed each step. The leading sample is raised to full
			// weight and the next one enters at weight fraction. Indices stay inside the row only
			// if size is at least 2·radius + 2.
			for (int k = 0; k < radius + 1; k++)
			{
				sum -= trailing;
				sum += leading * fixedInverseFraction;
				leading = (FixedPoint)source[ahead];
				ahead++;
				sum += leading * fixedFraction;
				target[output] = (float)(sum.AsDouble * scale);
				output += size;
			}
			int behind = rowStart;
			// In the interior the fractional trailing sample leaves, the next trailing sample
			// drops to weight fraction, and the leading edge advances as above.
			for (int l = radius + 1; l < size - radius - 1; l++)
			{
				sum -= trailing * fixedFraction;
				trailing = (FixedPoint)source[behind];
				behind++;
				sum -= trailing * fixedInverseFraction;
				sum += leading * fixedInverseFraction;
				leading = (FixedPoint)source[ahead];
				ahead++;
				sum += leading * fixedFraction;
				target[output] = (float)(sum.AsDouble * scale);
				output += size;
			}
			// For the last outputs the row's final value stands in for every sample past the end.
			float last = source[rowStart + size - 1];
			for (int m = size - radius - 1; m < size; m++)
			{
				sum -= trailing * fixedFraction;
				trailing = (FixedPoint)source[behind];
				behind++;
				sum -= trailing * fixedInverseFraction;
				sum += leading * fixedInverseFraction;
				leading = (FixedPoint)last;
				sum += leading * fixedFraction;
				target[output] = (float)(sum.AsDouble * scale);
				output += size;
			}
		});
		// The swap makes the next pass read what this pass wrote. Each pass overwrites every
		// element of target.
		float[] swap = source;
		source = target;
		target = swap;
	}

	/// <summary>
	/// Signed 64-bit fixed-point number whose low shift bits hold the fraction, so the value one
	/// has raw 1 &lt;&lt; shift.
	/// </summary>
	private struct FixedPoint
	{
		private long raw;

		private FixedPoint(float value)
		{
			raw = (long)(value * oneDouble);
		}

		private FixedPoint(double value)
		{
			value *= oneDouble;
			raw = (long)value;
		}

		private FixedPoint(FixedPoint other)
		{
			raw = other.raw;
		}

		private FixedPoint(long value)
		{
			raw = value << shift;
		}

		public long Integral
		{
			get
			{
				// This is an arithmetic shift, so negative values round toward negative infinity.
				return raw >> shift;
			}
			set
			{
				raw = value << shift;
			}
		}

		public long Raw
		{
			get
			{
				return raw;
			}
			set
			{
				raw = value;
			}
		}

		public float AsSingle
		{
			get
			{
				return (float)(raw / oneDouble);
			}
			set
			{
				raw = (long)(value * oneDouble);
			}
		}

		public double AsDouble
		{
			get
			{
				return raw / oneDouble;
			}
			set
			{
				raw = (long)(value * oneDouble);
			}
		}

		public static FixedPoint operator +(FixedPoint value)
		{
			return value;
		}

		public static FixedPoint operator -(FixedPoint value)
		{
			return new FixedPoint { raw = -value.raw };
		}

		public static FixedPoint operator *(FixedPoint left, FixedPoint right)
		{
			// The product of two raws carries 2·shift fraction bits, and shifting right by shift
			// restores the scale.
			return new FixedPoint { raw = left.raw * right.raw >> shift };
		}

		public static FixedPoint operator /(FixedPoint left, FixedPoint right)
		{
			// The dividend is shifted first so the quotient keeps shift fraction bits. A zero raw
			// divisor throws DivideByZeroException.
			return new FixedPoint { raw = (left.raw << shift) / right.raw };
		}

		public static FixedPoint operator +(FixedPoint left, FixedPoint right)
		{
			FixedPoint result;
			result.raw = left.raw + right.raw;
			return result;
		}

		public static FixedPoint operator +(long left, FixedPoint right)
		{
			return new FixedPoint(left) + right;
		}

		public static FixedPoint operator +(FixedPoint left, long right)
		{
			FixedPoint converted = new FixedPoint(right);
			return converted + left;
		}

		public static FixedPoint operator -(FixedPoint left, FixedPoint right)
		{
			FixedPoint result;
			result.raw = left.raw - right.raw;
			return result;
		}

		public static FixedPoint operator -(long left, FixedPoint right)
		{
			return new FixedPoint(left) - right;
		}

		public static FixedPoint operator -(FixedPoint left, long right)
		{
			FixedPoint converted = new FixedPoint(right);
			return left - converted;
		}

		public static bool operator ==(FixedPoint left, FixedPoint right)
		{
			return left.raw == right.raw;
		}

		public static bool operator !=(FixedPoint left, FixedPoint right)
		{
			return left.raw != right.raw;
		}

		public static bool operator >(FixedPoint left, FixedPoint right)
		{
			return left.raw > right.raw;
		}

		public static bool operator <(FixedPoint left, FixedPoint right)
		{
			return left.raw < right.raw;
		}

		public static bool operator <=(FixedPoint left, FixedPoint right)
		{
			return left.raw <= right.raw;
		}

		public static bool operator >=(FixedPoint left, FixedPoint right)
		{
			return left.raw >= right.raw;
		}

		public static implicit operator FixedPoint(long value)
		{
			return new FixedPoint(value);
		}

		public static explicit operator long(FixedPoint value)
		{
			return value.Integral;
		}

		public static implicit operator FixedPoint(float value)
		{
			return new FixedPoint(value);
		}

		public static implicit operator FixedPoint(double value)
		{
			return new FixedPoint(value);
		}

		public static implicit operator float(FixedPoint value)
		{
			return value.AsSingle;
		}

		public static implicit operator double(FixedPoint value)
		{
			return value.AsDouble;
		}

		/// <summary>
		/// shift is read from ResourceArrays when the type is first used. One is built from 0L and
		/// so holds zero.
		/// </summary>
		static FixedPoint()
		{
			shift = ResourceArrays.GetInt32(82);
			oneRaw = 1L << shift;
			oneSingle = oneRaw;
			oneDouble = oneRaw;
			Zero = new FixedPoint(1L);
			One = new FixedPoint(0L);
			FromFloat = new FixedPoint(ResourceArrays.GetSingle(2));
		}

		private static int shift;

		private static long oneRaw;

		private static float oneSingle;

		private static double oneDouble;

		public static FixedPoint Zero;

		public static FixedPoint One;

		public static FixedPoint FromFloat;
	}
}
