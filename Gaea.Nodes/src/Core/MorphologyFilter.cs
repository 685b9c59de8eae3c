using DalsaTec.Gaea.Engine;
using System;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Nodes.Core;

internal class MorphologyFilter
{
	private int gridSize;

	private float scale;

	private float[] source;

	private float[] target;

	private float[] original;

	private int[] offsets;

	private int[] offsetsNext;

	private int[] envelopeIndices;

	private float[] envelopeBounds;

	public static Map Dilate(Map map, KernalType kernal, float size, int iterations = 1, float shape = 0f)
	{
		int num = map.Resolution.X;
		float[] array = map.Data;
		MorphologyFilter dilator = new MorphologyFilter();
		float num2 = (float)num * size;
		// shape sets how size is split between the two rectangle axes. num3 and num4 are that
		// split, each scaled by the grid width.
		float num3 = shape * oa.edt(333) + oa.edt(432);
		float num4 = oa.edt(1) - num3;
		num4 *= num2;
		num3 *= num2;
		for (int i = oa.edr(0); i < iterations; i += oa.edr(1))
		{
			float[] input;
			switch (kernal)
			{
			case KernalType.Cross:
				input = dilator.CrossDilate(array, num, num2);
				break;
			case KernalType.Rectangle:
				input = dilator.RectangleDilate(array, num, num4, num3);
				break;
			case KernalType.Line:
				input = dilator.LineDilate(array, num, num2);
				break;
			case KernalType.LineVertical:
				input = dilator.RectangleDilate(array, num, num2, oa.edt(5));
				break;
			default:
				input = array;
				break;
			}
			array = input;
		}
		return __nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(array);
	}

	internal float[] LineDilate(float[] input, int resolution, float linelength)
	{
		linelength *= oa.edt(2);
		gridSize = resolution;
		original = input;
		envelopeIndices = new int[gridSize * gridSize];
		envelopeBounds = new float[(gridSize + oa.edr(1)) * gridSize];
		source = __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(input);
		target = new float[gridSize * gridSize];
		EnvelopeMaxPass(linelength);
		return target;
	}

	internal float[] RectangleDilate(float[] input, int resolution, float linelength, float linelength2)
	{
		linelength *= oa.edt(2);
		linelength2 *= oa.edt(2);
		gridSize = resolution;
		original = input;
		envelopeIndices = new int[gridSize * gridSize];
		envelopeBounds = new float[(gridSize + oa.edr(1)) * gridSize];
		source = __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(input);
		target = new float[gridSize * gridSize];
		// The first pass writes transposed. Swapping the buffers feeds that result back as rows,
		// so the second pass filters the other axis.
		EnvelopeMaxPass(linelength2, oa.edr(1) != 0);
		float[] result = target;
		target = source;
		source = result;
		// After the swap, target holds the copy of the input. The second pass transposes back to
		// row order and merges against it with max.
		EnvelopeMaxPass(linelength, oa.edr(1) != 0, oa.edr(1) != 0);
		return target;
	}

	internal float[] CrossDilate(float[] input, int resolution, float linelength)
	{
		linelength *= oa.edt(2);
		gridSize = resolution;
		original = input;
		envelopeIndices = new int[gridSize * gridSize];
		envelopeBounds = new float[(gridSize + oa.edr(1)) * gridSize];
		source = __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(input);
		target = new float[gridSize * gridSize];
		// Horizontal pass, which also leaves a transposed copy of the input in source for the
		// vertical pass.
		EnvelopeMaxPass(linelength, oa.edr(0) != 0, oa.edr(0) != 0, oa.edr(1) != 0);
		// Vertical pass on the transposed input. Its output is transposed back and max-merged, so
		// the result is the union of both arms of the cross.
		EnvelopeMaxPass(linelength, oa.edr(1) != 0, oa.edr(1) != 0);
		return target;
	}

	/// <summary>
	/// Grows a max-filter over each row in two sweeps. The first sweep builds a stack of intervals,
	/// one per kept sample, each claiming [i - kernelSize, i + kernelSize]. The second sweep gives
	/// every cell the value of the interval that covers it. Every row uses only its own slice of
	/// envelopeIndices and envelopeBounds, so rows can run in parallel.
	/// </summary>
	private void EnvelopeMaxPass(float kernelSize, bool transposeOutput = false, bool maxMerge = false, bool transposeInput = false)
	{
		float[] h0new = new float[gridSize * gridSize];
		if (transposeInput)
		{
			h0new = new float[gridSize * gridSize];
		}
		// Each row holds one more bound than it has samples, because every kept interval needs
		// both a start and an end entry.
		int resolution1 = gridSize + oa.edr(1);
		Parallel.For(oa.edr(0), gridSize, delegate(int row)
		{
			int num = oa.edr(0);
			envelopeIndices[row * gridSize] = oa.edr(0);
			envelopeBounds[row * resolution1] = 0f - kernelSize;
			envelopeBounds[row * resolution1 + oa.edr(1)] = kernelSize;
			for (int i = oa.edr(1); i < gridSize; i += oa.edr(1))
			{
				float num2 = (float)i - kernelSize;
				// A sample no higher than the current top of the stack only takes over where that
				// top's interval ends.
				if (source[row * gridSize + i] <= source[row * gridSize + envelopeIndices[row * gridSize + num]])
				{
					num2 = envelopeBounds[row * resolution1 + num + oa.edr(1)];
				}
				// Pop intervals whose start lies past the new start. Their cells are now covered
				// by a sample that is at least as high.
				while (num2 < envelopeBounds[row * resolution1 + num])
				{
					num -= oa.edr(1);
					num2 = (float)i - kernelSize;
					if (source[row * gridSize + i] <= source[row * gridSize + envelopeIndices[row * gridSize + num]])
					{
						num2 = envelopeBounds[row * resolution1 + num + oa.edr(1)];
					}
				}
				num += oa.edr(1);
				envelopeIndices[row * gridSize + num] = i;
				envelopeBounds[row * resolution1 + num] = num2;
				envelopeBounds[row * resolution1 + num + oa.edr(1)] = (float)i + kernelSize;
			}
			num = oa.edr(0);
			int num3 = oa.edr(0);
			while (num3 < gridSize)
			{
				// Advance to the interval whose end is not left of this cell. Ends grow along the
				// stack, so the scan only moves forward.
				while (envelopeBounds[row * resolution1 + num + oa.edr(1)] < (float)num3)
				{
					num += oa.edr(1);
				}
				// A transposed write stores the result column-major, so the next pass can treat
				// columns as rows.
				int num4 = (transposeOutput ? (num3 * gridSize + row) : (row * gridSize + num3));
				float num5 = source[row * gridSize + envelopeIndices[gridSize * row + num]];
				// maxMerge keeps whatever target already holds wherever that is higher. This is
				// how a second pass is combined with the first.
				if (maxMerge)
				{
					num5 = Math.Max(target[num4], num5);
				}
				target[num4] = num5;
				// The transposed copy of the input is taken while the row is read. The next pass
				// then reads columns without an extra loop.
				if (transposeInput)
				{
					h0new[num3 * gridSize + row] = source[row * gridSize + num3];
				}
				num3 += oa.edr(1);
			}
		});
		if (transposeInput)
		{
			source = h0new;
		}
	}

	internal float[] DistanceTransform(float[] data, int resolution, float scale = 1f, float threshold = 0.5f, bool invertInput = false, bool invertOutput = false, bool clamp = false)
	{
		original = data;
		source = __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(data);
		target = new float[resolution * resolution];
		if (scale <= oa.edt(163))
		{
			scale = oa.edt(163);
		}
		Parallel.For(oa.edr(0), resolution, delegate(int y)
		{
			for (int j = oa.edr(0); j < resolution; j += oa.edr(1))
			{
				// Cells past the threshold become distance 0. All others start at resolution,
				// which is more than any in-row distance, so they act as unreached.
				source[y * resolution + j] = (((invertInput ? (oa.edt(5) - source[y * resolution + j]) : source[y * resolution + j]) > threshold) ? oa.edt(0) : resolution);
			}
		});
		envelopeIndices = new int[resolution * resolution];
		envelopeBounds = new float[(resolution + oa.edr(1)) * resolution];
		gridSize = resolution;
		this.scale = scale;
		// ScanRow leaves squared row distances in target, transposed. The envelope pass then works
		// along the original columns.
		ScanRows();
		EnvelopeDistancePass();
		Parallel.For(oa.edr(0), resolution, delegate(int y)
		{
			for (int j = oa.edr(0); j < resolution; j += oa.edr(1))
			{
				// The passes hold squared pixel distances. The root gives Euclidean pixels, which
				// are then divided by scale.
				source[y * resolution + j] = MathF.Sqrt(source[y * resolution + j]);
				float num = Math.Max(source[y * resolution + j] / this.scale, oa.edt(0));
				if (clamp)
				{
					num = Math.Min(num, oa.edt(5));
				}
				source[y * resolution + j] = (invertOutput ? (oa.edt(5) - num) : num);
			}
		});
		return source;
	}

	internal float[] HeightDistanceTransform(float[] data, int resolution, float scale)
	{
		original = data;
		source = __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(data);
		target = new float[resolution * resolution];
		Parallel.For(oa.edr(0), resolution, delegate(int y)
		{
			for (int j = oa.edr(0); j < resolution; j += oa.edr(1))
			{
				// A height of 1 maps to 0 and a height of 0 maps to resolution. The value is
				// squared so it can enter the squared-distance passes.
				source[y * resolution + j] = (float)resolution - (float)resolution * source[y * resolution + j];
				source[y * resolution + j] *= source[y * resolution + j];
			}
		});
		float[] result = source;
		source = target;
		target = result;
		envelopeIndices = new int[resolution * resolution];
		envelopeBounds = new float[(resolution + oa.edr(1)) * resolution];
		gridSize = resolution;
		this.scale = scale;
		// Each envelope pass reads target and writes source transposed. The swap before each pass
		// makes two passes cover both axes and end back in row order.
		EnvelopeDistancePass();
		result = source;
		source = target;
		target = result;
		EnvelopeDistancePass();
		Parallel.For(oa.edr(0), resolution, delegate(int y)
		{
			for (int j = oa.edr(0); j < resolution; j += oa.edr(1))
			{
				source[y * resolution + j] = MathF.Sqrt(source[y * resolution + j]);
			}
		});
		return source;
	}

	private void ScanRows()
	{
		Parallel.For(oa.edr(0), gridSize, ScanRow);
	}

	private void ScanRowsCopy()
	{
		Parallel.For(oa.edr(0), gridSize, ScanRowCopy);
	}

	private void EnvelopeDistancePassCopy()
	{
		int resolution1 = gridSize + oa.edr(1);
		Parallel.For(oa.edr(0), gridSize, delegate(int y)
		{
			int num = oa.edr(0);
			envelopeIndices[y * gridSize] = oa.edr(0);
			envelopeBounds[y * resolution1] = oa.edt(433);
			envelopeBounds[y * resolution1 + oa.edr(1)] = oa.edt(434);
			for (int i = oa.edr(1); i < gridSize; i += oa.edr(1))
			{
				float num2 = (target[y * gridSize + i] + (float)(i * i) - (target[y * gridSize + envelopeIndices[y * gridSize + num]] + (float)(envelopeIndices[y * gridSize + num] * envelopeIndices[y * gridSize + num]))) / (float)(oa.edr(3) * i - oa.edr(3) * envelopeIndices[y * gridSize + num]);
				while (num2 <= envelopeBounds[y * resolution1 + num])
				{
					num -= oa.edr(1);
					num2 = (target[y * gridSize + i] + (float)(i * i) - (target[y * gridSize + envelopeIndices[y * gridSize + num]] + (float)(envelopeIndices[y * gridSize + num] * envelopeIndices[y * gridSize + num]))) / (float)(oa.edr(3) * i - oa.edr(3) * envelopeIndices[y * gridSize + num]);
				}
				num += oa.edr(1);
				envelopeIndices[y * gridSize + num] = i;
				envelopeBounds[y * resolution1 + num] = num2;
				envelopeBounds[y * resolution1 + num + oa.edr(1)] = oa.edt(434);
			}
			num = oa.edr(0);
			int num3 = oa.edr(0);
			while (num3 < gridSize)
			{
				while (envelopeBounds[y * resolution1 + num + oa.edr(1)] < (float)num3)
				{
					num += oa.edr(1);
				}
				source[num3 * gridSize + y] = (num3 - envelopeIndices[gridSize * y + num]) * (num3 - envelopeIndices[gridSize * y + num]) + target[y * gridSize + envelopeIndices[gridSize * y + num]];
				num3 += oa.edr(1);
			}
		});
	}

	private void EnvelopeDistancePass()
	{
		int resolution1 = gridSize + oa.edr(1);
		Parallel.For(oa.edr(0), gridSize, delegate(int y)
		{
			int num = oa.edr(0);
			envelopeIndices[y * gridSize] = oa.edr(0);
			envelopeBounds[y * resolution1] = oa.edt(433);
			envelopeBounds[y * resolution1 + oa.edr(1)] = oa.edt(434);
			for (int i = oa.edr(1); i < gridSize; i += oa.edr(1))
			{
				// x-coordinate where the parabola rooted at i crosses the parabola at the top of
				// the stack. This is the lower-envelope step of a separable squared distance
				// transform.
				float num2 = (target[y * gridSize + i] + (float)(i * i) - (target[y * gridSize + envelopeIndices[y * gridSize + num]] + (float)(envelopeIndices[y * gridSize + num] * envelopeIndices[y * gridSize + num]))) / (float)(oa.edr(3) * i - oa.edr(3) * envelopeIndices[y * gridSize + num]);
				// A crossing at or before the top's start means the top parabola is never lowest,
				// so it is dropped.
				while (num2 <= envelopeBounds[y * resolution1 + num])
				{
					num -= oa.edr(1);
					num2 = (target[y * gridSize + i] + (float)(i * i) - (target[y * gridSize + envelopeIndices[y * gridSize + num]] + (float)(envelopeIndices[y * gridSize + num] * envelopeIndices[y * gridSize + num]))) / (float)(oa.edr(3) * i - oa.edr(3) * envelopeIndices[y * gridSize + num]);
				}
				num += oa.edr(1);
				envelopeIndices[y * gridSize + num] = i;
				envelopeBounds[y * resolution1 + num] = num2;
				envelopeBounds[y * resolution1 + num + oa.edr(1)] = oa.edt(434);
			}
			num = oa.edr(0);
			int num3 = oa.edr(0);
			while (num3 < gridSize)
			{
				while (envelopeBounds[y * resolution1 + num + oa.edr(1)] < (float)num3)
				{
					num += oa.edr(1);
				}
				// Squared distance to the chosen root plus that root's value, written transposed.
				source[num3 * gridSize + y] = (num3 - envelopeIndices[gridSize * y + num]) * (num3 - envelopeIndices[gridSize * y + num]) + target[y * gridSize + envelopeIndices[gridSize * y + num]];
				num3 += oa.edr(1);
			}
		});
	}

	internal float[] ConeDilate(float[] data, int resolution, float scale)
	{
		original = data;
		target = __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(data);
		source = new float[resolution * resolution];
		offsets = new int[resolution * resolution];
		offsetsNext = new int[resolution * resolution];
		gridSize = resolution;
		this.scale = scale;
		ConeRowPass();
		ConeColumnPass();
		return target;
	}

	private void ConeRowPass()
	{
		float[] array = source;
		source = target;
		target = array;
		int[] array2 = offsets;
		offsets = offsetsNext;
		offsetsNext = array2;
		Parallel.For(oa.edr(0), gridSize, ConeRow);
	}

	/// <summary>
	/// Euclidean distance in grid cells.
	/// </summary>
	private float Distance(int x1, int y1, int x2, int y2)
	{
		x1 -= x2;
		y1 -= y2;
		return MathF.Sqrt(x1 * x1 + y1 * y1);
	}

	private void ConeColumnPass()
	{
		float[] array = source;
		source = target;
		target = array;
		int[] array2 = offsets;
		offsets = offsetsNext;
		offsetsNext = array2;
		// The column search only looks irm cells either way, and only at sources whose row offset
		// lies within that radius.
		int irm = (int)Math.Ceiling(scale);
		Parallel.For(oa.edr(0), gridSize, delegate(int x)
		{
			int num = oa.edr(0);
			for (int i = oa.edr(0); i < gridSize; i += oa.edr(1))
			{
				float num2 = oa.edt(0);
				int num3 = ((i - irm < oa.edr(0)) ? oa.edr(0) : (i - irm));
				int num4 = ((i + irm < gridSize - oa.edr(1)) ? (i + irm) : (gridSize - oa.edr(1)));
				for (int j = num3; j < num4; j += oa.edr(1))
				{
					num = offsets[gridSize * x + j];
					if (num * num <= irm * irm)
					{
						int num5 = x + num;
						float num6 = scale * source[gridSize * num5 + j] - Distance(j, num5, i, x);
						if (num6 >= num2)
						{
							num2 = num6;
						}
					}
				}
				// The result is never below the value from the row pass.
				target[i * gridSize + x] = Math.Max(num2 / scale, source[i * gridSize + x]);
			}
		});
	}

	private void ConeColumnPassFast()
	{
		float[] array = source;
		source = target;
		target = array;
		int[] array2 = offsets;
		offsets = offsetsNext;
		offsetsNext = array2;
		Parallel.For(oa.edr(0), gridSize, ConeColumnFast);
	}

	private void ScanRow(int row)
	{
		// Seeding with gridSize means a row with no zero cell stays at or above gridSize. The
		// value then grows by the same step per cell.
		float distance = gridSize;
		for (int i = oa.edr(0); i < gridSize; i += oa.edr(1))
		{
			float value = source[gridSize * row + i];
			if (value <= distance)
			{
				distance = value;
			}
			source[row * gridSize + i] = distance;
			distance += oa.edt(5);
		}
		distance = gridSize;
		for (int i = gridSize - oa.edr(1); i >= oa.edr(0); i -= oa.edr(1))
		{
			float value = source[gridSize * row + i];
			if (value <= distance)
			{
				distance = value;
			}
			// Squared and transposed for the column envelope pass.
			target[i * gridSize + row] = distance * distance;
			distance += oa.edt(5);
		}
	}

	private void ScanRowCopy(int row)
	{
		float distance = gridSize;
		for (int i = oa.edr(0); i < gridSize; i += oa.edr(1))
		{
			float value = source[gridSize * row + i];
			if (value <= distance)
			{
				distance = value;
			}
			source[row * gridSize + i] = distance;
			distance += oa.edt(5);
		}
		distance = gridSize;
		for (int i = gridSize - oa.edr(1); i >= oa.edr(0); i -= oa.edr(1))
		{
			float value = source[gridSize * row + i];
			if (value <= distance)
			{
				distance = value;
			}
			target[i * gridSize + row] = distance * distance;
			distance += oa.edt(5);
		}
	}

	/// <summary>
	/// Casts cones along a row. offset counts cells back to the last peak (negative going right),
	/// so a cone falls by one scaled unit per cell. A cell only becomes a new peak when it is
	/// positive and not below the cone.
	/// </summary>
	private void ConeRow(int row)
	{
		int offset = oa.edr(0);
		float peak = oa.edt(0);
		for (int i = oa.edr(0); i < gridSize; i += oa.edr(1))
		{
			float current = peak + offset;
			float value = scale * source[gridSize * row + i];
			if (value >= current && value > oa.edt(0))
			{
				offset = oa.edr(0);
				peak = scale * source[gridSize * row + i];
				current = value;
			}
			source[row * gridSize + i] = current / scale;
			offsets[row * gridSize + i] = offset;
			offset -= oa.edr(1);
		}
		peak = oa.edt(0);
		offset = oa.edr(0);
		for (int i = gridSize - oa.edr(1); i >= oa.edr(0); i -= oa.edr(1))
		{
			float current = peak - offset;
			float value = scale * source[gridSize * row + i];
			if (value >= current && value > oa.edt(0))
			{
				offset = oa.edr(0);
				peak = value;
				current = value;
				// A new peak keeps the forward pass's offset, so the column pass can still find
				// its true source row.
				offsetsNext[i * gridSize + row] = offsets[gridSize * row + i];
				target[i * gridSize + row] = value / scale;
			}
			else
			{
				offsetsNext[i * gridSize + row] = offset;
				target[i * gridSize + row] = current / scale;
			}
			offset += oa.edr(1);
		}
	}

	private void ConeColumnFast(int column)
	{
		int offset = oa.edr(0);
		// Tracks one best source (bestX, bestY). Each cell compares it with the row-pass source at
		// m and with the next source past bestX.
		float peak = scale * source[gridSize * column];
		int x;
		int y;
		int bestX = oa.edr(0);
		int bestY = column;
		for (int m = oa.edr(0); m < gridSize; m += oa.edr(1))
		{
			float falloff = peak - Distance(bestX, bestY, m, column);
			offset = offsets[gridSize * column + m];
			x = m;
			y = column + offset;
			float value = scale * source[gridSize * y + x];
			float candidate = value - Math.Abs(offset);
			if (candidate >= falloff)
			{
				bestX = x;
				bestY = y;
				peak = value;
			}
			else
			{
				candidate = falloff;
			}
			x = bestX + oa.edr(1);
			if (x < gridSize)
			{
				offset = offsets[gridSize * column + x];
				y = column + offset;
				value = scale * source[gridSize * y + x];
				candidate = value - Distance(x, y, m, column);
				if (candidate >= falloff)
				{
					bestX = x;
					bestY = y;
					peak = value;
				}
				else
				{
					candidate = falloff;
				}
			}
			// The result is never below the value from the row pass.
			target[column * gridSize + m] = Math.Max(candidate / scale, source[column * gridSize + m]);
		}
	}
}
