/*
 * Grows height grids and measures distances on them, with each grid held as a square row-major
 * float array. Dilate chooses a flat kernel and repeats it; the dilate helpers run one-dimensional
 * envelope max passes along rows and then along columns. DistanceTransform and
 * HeightDistanceTransform build Euclidean distance fields from separable lower-envelope passes,
 * and ConeDilate spreads values outward as cones. Each pass runs row by row under Parallel.For
 * over the shared source and target buffers, which are swapped or transposed between passes so
 * that columns are processed as rows. Every entry method reassigns these fields before use, so one
 * instance must not run two methods at once.
 */
using DalsaTec.Gaea.Engine;
using System;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Nodes.Core;

internal class MorphologyFilter
{
	/// <summary>
	/// Side length of the square grid; buffers are indexed as row * gridSize + column.
	/// </summary>
	private int gridSize;

	/// <summary>
	/// Cone slope factor in ConeDilate and the divisor for distances in DistanceTransform.
	/// </summary>
	private float scale;

	/// <summary>
	/// Input of the current pass. Passes swap it with target or replace it with its transpose, so
	/// which array holds a result depends on the order of calls.
	/// </summary>
	private float[] source;

	/// <summary>
	/// Output of the current pass, and the input that the distance envelope passes read.
	/// </summary>
	private float[] target;

	private float[] original;

	/// <summary>
	/// Signed column offset from each cell to the cell whose value it took during ConeRow.
	/// offsetsNext receives the transposed offsets, and each cone pass swaps the two arrays first.
	/// </summary>
	private int[] offsets;

	private int[] offsetsNext;

	/// <summary>
	/// Per row, a stack of up to gridSize cell indices that forms the current envelope; row y
	/// starts at y * gridSize.
	/// </summary>
	private int[] envelopeIndices;

	/// <summary>
	/// Per row, gridSize + 1 interval bounds, so row y starts at y * (gridSize + 1); entries k and
	/// k + 1 bound the cells served by envelope entry k.
	/// </summary>
	private float[] envelopeBounds;

	/// <summary>
	/// Reads only Resolution.X, so the map is treated as square. Each iteration's output feeds the
	/// next, so zero or fewer iterations, or an unknown kernal, return the data unchanged. For
	/// example, resolution 512 and size 0.1 give a length of 51.2 cells. LineVertical gives the
	/// second axis the fixed length oa.edt(5).
	/// </summary>
	public static Map Dilate(Map map, KernalType kernal, float size, int iterations = 1, float shape = 0f)
	{
		int resolution = map.Resolution.X;
		float[] data = map.Data;
		MorphologyFilter dilator = new MorphologyFilter();
		float length = resolution * size;
		// shape sets how size is split between the two rectangle axes. width and height are that
		// split, each scaled by the grid width.
		float width = shape * oa.edt(333) + oa.edt(432);
		float height = oa.edt(1) - width;
		height *= length;
		width *= length;
		for (int i = oa.edr(0); i < iterations; i += oa.edr(1))
		{
			float[] input;
			switch (kernal)
			{
			case KernalType.Cross:
				input = dilator.CrossDilate(data, resolution, length);
				break;
			case KernalType.Rectangle:
				input = dilator.RectangleDilate(data, resolution, height, width);
				break;
			case KernalType.Line:
				input = dilator.LineDilate(data, resolution, length);
				break;
			case KernalType.LineVertical:
				input = dilator.RectangleDilate(data, resolution, length, oa.edt(5));
				break;
			default:
				input = data;
				break;
			}
			data = input;
		}
		return __nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(data);
	}

	/// <summary>
	/// Runs one envelope max pass along each row after scaling linelength by oa.edt(2), then
	/// returns the newly allocated target.
	/// </summary>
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

	/// <summary>
	/// The pass with linelength2 runs first. Swapping target and source then makes its output the
	/// input of the linelength pass. That second call passes one flag expression for both
	/// transposeOutput and maxMerge, so it either writes transposed and keeps the larger value or
	/// does neither. With maxMerge set, it compares against the swapped-in array, which holds the
	/// first pass's input.
	/// </summary>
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
		EnvelopeMaxPass(linelength2, oa.edr(1) != 0);
		float[] result = target;
		target = source;
		source = result;
		EnvelopeMaxPass(linelength, oa.edr(1) != 0, oa.edr(1) != 0);
		return target;
	}

	/// <summary>
	/// Both passes use the same length. The first call's transposeInput flag decides whether source
	/// is replaced by its transpose, so that the second pass can read columns as rows. The second
	/// call either writes transposed and merges by maximum with the first result, or does neither.
	/// </summary>
	internal float[] CrossDilate(float[] input, int resolution, float linelength)
	{
		linelength *= oa.edt(2);
		gridSize = resolution;
		original = input;
		envelopeIndices = new int[gridSize * gridSize];
		envelopeBounds = new float[(gridSize + oa.edr(1)) * gridSize];
		source = __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(input);
		target = new float[gridSize * gridSize];
		EnvelopeMaxPass(linelength, oa.edr(0) != 0, oa.edr(0) != 0, oa.edr(1) != 0);
		EnvelopeMaxPass(linelength, oa.edr(1) != 0, oa.edr(1) != 0);
		return target;
	}

	/// <summary>
	/// For each row, builds a stack of cells, each owning an interval of positions reaching
	/// kernelSize on either side of it. It then gives every cell the source value of the interval
	/// that covers it. Each parallel row touches only its own slices of envelopeIndices and
	/// envelopeBounds, and only its own target cells.
	/// </summary>
	private void EnvelopeMaxPass(float kernelSize, bool transposeOutput = false, bool maxMerge = false, bool transposeInput = false)
	{
		float[] transposedInput = new float[gridSize * gridSize];
		if (transposeInput)
		{
			transposedInput = new float[gridSize * gridSize];
		}
		int resolution1 = gridSize + oa.edr(1);
		Parallel.For(oa.edr(0), gridSize, delegate(int row)
		{
			int top = oa.edr(0);
			envelopeIndices[row * gridSize] = oa.edr(0);
			// The first cell seeds the stack with the interval from -kernelSize to kernelSize.
			envelopeBounds[row * resolution1] = 0f - kernelSize;
			envelopeBounds[row * resolution1 + oa.edr(1)] = kernelSize;
			for (int i = oa.edr(1); i < gridSize; i += oa.edr(1))
			{
				float start = (float)i - kernelSize;
				// A cell no higher than the current top cannot take positions that the top still
				// reaches, so its interval starts where the top's interval ends.
				if (source[row * gridSize + i] <= source[row * gridSize + envelopeIndices[row * gridSize + top]])
				{
					start = envelopeBounds[row * resolution1 + top + oa.edr(1)];
				}
				// Entries whose interval starts after the new start are wholly covered by the new
				// cell and are popped; start is recomputed against each new top.
				while (start < envelopeBounds[row * resolution1 + top])
				{
					top -= oa.edr(1);
					start = (float)i - kernelSize;
					if (source[row * gridSize + i] <= source[row * gridSize + envelopeIndices[row * gridSize + top]])
					{
						start = envelopeBounds[row * resolution1 + top + oa.edr(1)];
					}
				}
				// Push the new cell, whose interval ends at i + kernelSize.
				top += oa.edr(1);
				envelopeIndices[row * gridSize + top] = i;
				envelopeBounds[row * resolution1 + top] = start;
				envelopeBounds[row * resolution1 + top + oa.edr(1)] = (float)i + kernelSize;
			}
			// Second sweep: move top forward until its interval end reaches the current cell.
			top = oa.edr(0);
			int cell = oa.edr(0);
			while (cell < gridSize)
			{
				while (envelopeBounds[row * resolution1 + top + oa.edr(1)] < (float)cell)
				{
					top += oa.edr(1);
				}
				// With transposeOutput, the row is written down a column of target.
				int index = (transposeOutput ? (cell * gridSize + row) : (row * gridSize + cell));
				float value = source[row * gridSize + envelopeIndices[gridSize * row + top]];
				// maxMerge keeps the larger of this pass's value and whatever target already
				// holds.
				if (maxMerge)
				{
					value = Math.Max(target[index], value);
				}
				target[index] = value;
				// The transpose goes into a separate array and is installed only after all rows
				// finish, because other rows still read source during the loop.
				if (transposeInput)
				{
					transposedInput[cell * gridSize + row] = source[row * gridSize + cell];
				}
				cell += oa.edr(1);
			}
		});
		if (transposeInput)
		{
			source = transposedInput;
		}
	}

	/// <summary>
	/// Cells above threshold, after optional inversion against oa.edt(5), become seeds set to
	/// oa.edt(0); all other cells get resolution as a far value. ScanRows writes squared row
	/// distances transposed into target. EnvelopeDistancePass combines them down columns and writes
	/// back into source in the original orientation. The last loop takes square roots and divides
	/// by scale.
	/// </summary>
	internal float[] DistanceTransform(float[] data, int resolution, float scale = 1f, float threshold = 0.5f, bool invertInput = false, bool invertOutput = false, bool clamp = false)
	{
		original = data;
		source = __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(data);
		target = new float[resolution * resolution];
		// Bounds scale from below by oa.edt(163) before it becomes the divisor.
		if (scale <= oa.edt(163))
		{
			scale = oa.edt(163);
		}
		Parallel.For(oa.edr(0), resolution, delegate(int y)
		{
			for (int j = oa.edr(0); j < resolution; j += oa.edr(1))
			{
				source[y * resolution + j] = (((invertInput ? (oa.edt(5) - source[y * resolution + j]) : source[y * resolution + j]) > threshold) ? oa.edt(0) : resolution);
			}
		});
		envelopeIndices = new int[resolution * resolution];
		envelopeBounds = new float[(resolution + oa.edr(1)) * resolution];
		gridSize = resolution;
		this.scale = scale;
		ScanRows();
		EnvelopeDistancePass();
		Parallel.For(oa.edr(0), resolution, delegate(int y)
		{
			for (int j = oa.edr(0); j < resolution; j += oa.edr(1))
			{
				source[y * resolution + j] = MathF.Sqrt(source[y * resolution + j]);
				// Floors the result at oa.edt(0), and with clamp caps it at oa.edt(5), before the
				// optional inversion.
				float distance = Math.Max(source[y * resolution + j] / this.scale, oa.edt(0));
				if (clamp)
				{
					distance = Math.Min(distance, oa.edt(5));
				}
				source[y * resolution + j] = (invertOutput ? (oa.edt(5) - distance) : distance);
			}
		});
		return source;
	}

	/// <summary>
	/// A cell with value h starts as (resolution - resolution * h) squared; with resolution 512 and
	/// h = 0.75 that is 128 squared, or 16384. Two envelope passes give each cell the smallest sum
	/// of squared grid distance and starting value over all cells. The square root then yields the
	/// final result.
	/// </summary>
	internal float[] HeightDistanceTransform(float[] data, int resolution, float scale)
	{
		original = data;
		source = __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(data);
		target = new float[resolution * resolution];
		Parallel.For(oa.edr(0), resolution, delegate(int y)
		{
			for (int j = oa.edr(0); j < resolution; j += oa.edr(1))
			{
				source[y * resolution + j] = (float)resolution - (float)resolution * source[y * resolution + j];
				source[y * resolution + j] *= source[y * resolution + j];
			}
		});
		// The swap puts the prepared values into target, which EnvelopeDistancePass reads.
		float[] result = source;
		source = target;
		target = result;
		envelopeIndices = new int[resolution * resolution];
		envelopeBounds = new float[(resolution + oa.edr(1)) * resolution];
		gridSize = resolution;
		this.scale = scale;
		EnvelopeDistancePass();
		// The swap makes the first pass's transposed output the next input, and the second
		// transposed write restores the original orientation.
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

	/// <summary>
	/// Runs the same per-row lower-envelope computation as EnvelopeDistancePass, reading target and
	/// writing into source at transposed indices.
	/// </summary>
	private void EnvelopeDistancePassCopy()
	{
		int resolution1 = gridSize + oa.edr(1);
		Parallel.For(oa.edr(0), gridSize, delegate(int y)
		{
			int top = oa.edr(0);
			envelopeIndices[y * gridSize] = oa.edr(0);
			envelopeBounds[y * resolution1] = oa.edt(433);
			envelopeBounds[y * resolution1 + oa.edr(1)] = oa.edt(434);
			for (int i = oa.edr(1); i < gridSize; i += oa.edr(1))
			{
				float crossing = (target[y * gridSize + i] + (float)(i * i) - (target[y * gridSize + envelopeIndices[y * gridSize + top]] + (float)(envelopeIndices[y * gridSize + top] * envelopeIndices[y * gridSize + top]))) / (float)(oa.edr(3) * i - oa.edr(3) * envelopeIndices[y * gridSize + top]);
				while (crossing <= envelopeBounds[y * resolution1 + top])
				{
					top -= oa.edr(1);
					crossing = (target[y * gridSize + i] + (float)(i * i) - (target[y * gridSize + envelopeIndices[y * gridSize + top]] + (float)(envelopeIndices[y * gridSize + top] * envelopeIndices[y * gridSize + top]))) / (float)(oa.edr(3) * i - oa.edr(3) * envelopeIndices[y * gridSize + top]);
				}
				top += oa.edr(1);
				envelopeIndices[y * gridSize + top] = i;
				envelopeBounds[y * resolution1 + top] = crossing;
				envelopeBounds[y * resolution1 + top + oa.edr(1)] = oa.edt(434);
			}
			top = oa.edr(0);
			int cell = oa.edr(0);
			while (cell < gridSize)
			{
				while (envelopeBounds[y * resolution1 + top + oa.edr(1)] < (float)cell)
				{
					top += oa.edr(1);
				}
				source[cell * gridSize + y] = (cell - envelopeIndices[gridSize * y + top]) * (cell - envelopeIndices[gridSize * y + top]) + target[y * gridSize + envelopeIndices[gridSize * y + top]];
				cell += oa.edr(1);
			}
		});
	}

	/// <summary>
	/// For each row of target, treats every cell q as a parabola carrying its value and builds
	/// their lower envelope. envelopeIndices holds the parabolas kept, and envelopeBounds holds
	/// where each one takes over. Each cell then gets its squared offset to its parabola plus that
	/// parabola's value, written transposed so that row results become columns.
	/// </summary>
	private void EnvelopeDistancePass()
	{
		int resolution1 = gridSize + oa.edr(1);
		Parallel.For(oa.edr(0), gridSize, delegate(int y)
		{
			int top = oa.edr(0);
			envelopeIndices[y * gridSize] = oa.edr(0);
			envelopeBounds[y * resolution1] = oa.edt(433);
			envelopeBounds[y * resolution1 + oa.edr(1)] = oa.edt(434);
			for (int i = oa.edr(1); i < gridSize; i += oa.edr(1))
			{
				// crossing is where the parabola from cell i meets the top parabola; stack indices
				// always lie below i.
				float crossing = (target[y * gridSize + i] + (float)(i * i) - (target[y * gridSize + envelopeIndices[y * gridSize + top]] + (float)(envelopeIndices[y * gridSize + top] * envelopeIndices[y * gridSize + top]))) / (float)(oa.edr(3) * i - oa.edr(3) * envelopeIndices[y * gridSize + top]);
				// A top whose takeover point is not left of this crossing never lies lowest, so it
				// is popped.
				while (crossing <= envelopeBounds[y * resolution1 + top])
				{
					top -= oa.edr(1);
					crossing = (target[y * gridSize + i] + (float)(i * i) - (target[y * gridSize + envelopeIndices[y * gridSize + top]] + (float)(envelopeIndices[y * gridSize + top] * envelopeIndices[y * gridSize + top]))) / (float)(oa.edr(3) * i - oa.edr(3) * envelopeIndices[y * gridSize + top]);
				}
				top += oa.edr(1);
				envelopeIndices[y * gridSize + top] = i;
				envelopeBounds[y * resolution1 + top] = crossing;
				// The upper bound value oa.edt(434) closes the new interval until a later parabola
				// takes over.
				envelopeBounds[y * resolution1 + top + oa.edr(1)] = oa.edt(434);
			}
			top = oa.edr(0);
			int cell = oa.edr(0);
			while (cell < gridSize)
			{
				while (envelopeBounds[y * resolution1 + top + oa.edr(1)] < (float)cell)
				{
					top += oa.edr(1);
				}
				// Stores (cell - q) squared plus the value at q; for cell 5, q 2 and value 9, that
				// is 9 + 9 = 18.
				source[cell * gridSize + y] = (cell - envelopeIndices[gridSize * y + top]) * (cell - envelopeIndices[gridSize * y + top]) + target[y * gridSize + envelopeIndices[gridSize * y + top]];
				cell += oa.edr(1);
			}
		});
	}

	/// <summary>
	/// Raises cells under cones set on other cells. ConeRowPass spreads values along rows and
	/// records in offsets where each value came from. ConeColumnPass then searches nearby rows for
	/// those sources.
	/// </summary>
	internal float[] ConeDilate(float[] data, int resolution, float scale)
	{
		original = data;
		// Placed in target because ConeRowPass swaps it into source before reading.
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

	/// <summary>
	/// Swaps buffers and offset arrays so that the input sits in source before ConeRow runs on each
	/// row.
	/// </summary>
	private void ConeRowPass()
	{
		float[] buffer = source;
		source = target;
		target = buffer;
		int[] offsetBuffer = offsets;
		offsets = offsetsNext;
		offsetsNext = offsetBuffer;
		Parallel.For(oa.edr(0), gridSize, ConeRow);
	}

	/// <summary>
	/// Euclidean distance between the points (x1, y1) and (x2, y2).
	/// </summary>
	private float Distance(int x1, int y1, int x2, int y2)
	{
		x1 -= x2;
		y1 -= y2;
		return MathF.Sqrt(x1 * x1 + y1 * y1);
	}

	/// <summary>
	/// After the swap, source holds the transposed row result and offsets holds the transposed
	/// offsets.
	/// </summary>
	private void ConeColumnPass()
	{
		float[] buffer = source;
		source = target;
		target = buffer;
		int[] offsetBuffer = offsets;
		offsets = offsetsNext;
		offsetsNext = offsetBuffer;
		// The column search only looks radius cells either way, and only at sources whose row offset
		// lies within that radius.
		int radius = (int)Math.Ceiling(scale);
		Parallel.For(oa.edr(0), gridSize, delegate(int x)
		{
			int offset = oa.edr(0);
			for (int i = oa.edr(0); i < gridSize; i += oa.edr(1))
			{
				float best = oa.edt(0);
				int start = ((i - radius < oa.edr(0)) ? oa.edr(0) : (i - radius));
				int end = ((i + radius < gridSize - oa.edr(1)) ? (i + radius) : (gridSize - oa.edr(1)));
				// For output row i of column x, each row j in the window offers the cell that
				// supplied its row value, at column x + offset; the code keeps the highest cone
				// over these cells.
				for (int j = start; j < end; j += oa.edr(1))
				{
					offset = offsets[gridSize * x + j];
					if (offset * offset <= radius * radius)
					{
						int sourceRow = x + offset;
						float cone = scale * source[gridSize * sourceRow + j] - Distance(j, sourceRow, i, x);
						if (cone >= best)
						{
							best = cone;
						}
					}
				}
				// Divides back by scale and never lowers the existing value.
				target[i * gridSize + x] = Math.Max(best / scale, source[i * gridSize + x]);
			}
		});
	}

	private void ConeColumnPassFast()
	{
		float[] buffer = source;
		source = target;
		target = buffer;
		int[] offsetBuffer = offsets;
		offsets = offsetsNext;
		offsetsNext = offsetBuffer;
		Parallel.For(oa.edr(0), gridSize, ConeColumnFast);
	}

	/// <summary>
	/// The forward sweep carries a running minimum that grows by oa.edt(5) per cell and writes it
	/// back into source, so the backward sweep starts from those values and ends with the minimum
	/// of both directions. The backward sweep stores the squares transposed into target.
	/// </summary>
	private void ScanRow(int row)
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
	/// Runs the same two sweeps as ScanRow.
	/// </summary>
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
	/// In the forward sweep, current is the last peak plus offset, and offset drops by oa.edr(1)
	/// per cell. A cell becomes the new peak when its scaled value is at least current and above
	/// oa.edt(0).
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
			// Writing in place means the backward sweep reads values already spread from the left,
			// while offsets records the signed distance to the supplying peak.
			source[row * gridSize + i] = current / scale;
			offsets[row * gridSize + i] = offset;
			offset -= oa.edr(1);
		}
		peak = oa.edt(0);
		offset = oa.edr(0);
		for (int i = gridSize - oa.edr(1); i >= oa.edr(0); i -= oa.edr(1))
		{
			// The backward sweep mirrors the forward one with offset counting up, and writes
			// transposed into target and offsetsNext.
			float current = peak - offset;
			float value = scale * source[gridSize * row + i];
			if (value >= current && value > oa.edt(0))
			{
				offset = oa.edr(0);
				peak = value;
				current = value;
				// A winner here got its value from the forward sweep, so it keeps the forward
				// offset, which points at that earlier peak.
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

	/// <summary>
	/// Walks one column while keeping the best source point (bestX, bestY) and its scaled value in
	/// peak. Each cell compares the cone from that point with the source that offsets records for
	/// this row, which costs just the absolute offset. It also compares with the source recorded
	/// one row past bestX.
	/// </summary>
	private void ConeColumnFast(int column)
	{
		int offset = oa.edr(0);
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
			// The output is never below the input value at the same cell.
			target[column * gridSize + m] = Math.Max(candidate / scale, source[column * gridSize + m]);
		}
	}
}
