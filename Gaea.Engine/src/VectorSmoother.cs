/*
 * Applies the same fractional-radius box blur as the fixed-point smoother but keeps the running
 * sums in float. Smooth copies the input and calls SmoothPass twice per iteration. Each pass blurs
 * every row in parallel and writes it as a column of target, so a pair of passes blurs both axes
 * and restores orientation, with the two arrays swapped after each pass. The other pass methods
 * run a similar sliding window over Vector<float> lanes, several rows or columns at once. They use
 * LoadColumn and StoreColumn to gather or scatter four values spaced one row apart.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

internal class VectorSmoother
{
	private int size;

	private int radius;

	private float fraction;

	private float inverseFraction;

	private float[] source;

	private float[] target;

	/// <summary>
	/// Input must hold gridSize × gridSize values and is not modified. The returned array is the
	/// one the last pass wrote.
	/// </summary>
	public float[] Smooth(float[] input, int gridSize, float falloff, int Iterations = 5)
	{
		source = input.Clone() as float[];
		target = new float[gridSize * gridSize];
		size = gridSize;
		radius = (int)falloff;
		fraction = falloff - (float)radius;
		inverseFraction = 1f - fraction;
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
		// Falloff 2.5 gives radius 2 and fraction 0.5, so the window weight is 6 and scale is 1/6.
		float scale = 1f / ((float)(radius + radius) + fraction + fraction + 1f);
		Parallel.For(0, size, delegate(int row)
		{
			int rowStart = row * size;
			float trailing = source[rowStart];
			// The sum starts as the window centred one place before the row, with out-of-range
			// samples clamped to the first value. That value gets weight radius + 1 + fraction
			// here, plus one more from the loop below.
			float sum = ((float)(radius + 1) + fraction) * trailing;
			for (int k = 0; k < radius; k++)
			{
				sum += source[rowStart + k];
			}
			float leading = source[rowStart + radius];
			sum += leading * fraction;
			int output = row;
			int ahead = rowStart + radius + 1;
			// For the first radius + 1 outputs the clamped first value leaves whole. The leading
			// sample is raised to full weight and the next one enters at weight fraction.
			for (int l = 0; l < radius + 1; l++)
			{
				sum -= trailing;
				sum += leading * inverseFraction;
				leading = source[ahead];
				ahead++;
				sum += leading * fraction;
				target[output] = sum * scale;
				output += size;
			}
			int behind = rowStart;
			// In the interior the fractional trailing sample leaves, the next trailing sample
			// keeps only weight fraction, and the leading edge advances.
			for (int m = radius + 1; m < size - radius - 1; m++)
			{
				sum -= trailing * fraction;
				trailing = source[behind];
				behind++;
				sum -= trailing * inverseFraction;
				sum += leading * inverseFraction;
				leading = source[ahead];
				ahead++;
				sum += leading * fraction;
				target[output] = sum * scale;
				output += size;
			}
			// The row's last value stands in for every sample past the end of the row.
			float last = source[rowStart + size - 1];
			for (int n = size - radius - 1; n < size; n++)
			{
				sum -= trailing * fraction;
				trailing = source[behind];
				behind++;
				sum -= trailing * inverseFraction;
				sum += leading * inverseFraction;
				leading = last;
				sum += leading * fraction;
				target[output] = sum * scale;
				output += size;
			}
		});
		float[] swap = source;
		source = target;
		target = swap;
	}

	private void SmoothPassSequential()
	{
		// Each lane is a separate row. LoadColumn(start + j) gathers element j from the rows
		// beginning at row column. CopyTo writes the lane results side by side into one target
		// row, which gives the same transposed layout as SmoothPass.
		int count = Vector<float>.Count;
		int blocks = size / count;
		float scale = 1f / ((float)(radius + radius) + fraction + fraction + 1f);
		for (int i = 0; i < blocks; i++)
		{
			int column = i * count;
			int start = column * size;
			Vector<float> trailing = LoadColumn(start);
			Vector<float> sum = new Vector<float>(radius + 1f + fraction);
			sum = Vector.Multiply(sum, trailing);
			for (int j = 1; j < radius; j++)
			{
				sum += LoadColumn(start + j);
			}
			Vector<float> leading = LoadColumn(start + radius);
			sum += leading * fraction;
			int output = column;
			int ahead = start + radius + 1;
			for (int l = 0; l < radius + 1; l++)
			{
				sum -= trailing;
				sum += leading * inverseFraction;
				leading = LoadColumn(ahead);
				ahead++;
				sum += leading * fraction;
				Vector<float> result = sum * scale;
				result.CopyTo(target, output);
				output += size;
			}
			int behind = start;
			for (int m = radius + 1; m < size - radius - 1; m++)
			{
				sum -= trailing * fraction;
				trailing = LoadColumn(behind);
				behind++;
				sum -= trailing * inverseFraction;
				sum += leading * inverseFraction;
				leading = LoadColumn(ahead);
				ahead++;
				sum += leading * fraction;
				Vector<float> result = sum * scale;
				result.CopyTo(target, output);
				output += size;
			}
			Vector<float> last = LoadColumn(start + size - 1);
			for (int n = size - radius - 1; n < size; n++)
			{
				sum -= trailing * fraction;
				trailing = LoadColumn(behind);
				behind++;
				sum -= trailing * inverseFraction;
				sum += leading * inverseFraction;
				leading = last;
				sum += leading * fraction;
				Vector<float> result = sum * scale;
				result.CopyTo(target, output);
				output += size;
			}
		}
		float[] swap = source;
		source = target;
		target = swap;
	}

	private void SmoothPassStrided()
	{
		int width = Vector<float>.Count;
		int blocks = size / width;
		float scale = 1f / ((float)(radius + radius) + fraction + fraction + 1f);
		// Each lane is a column here. A vector read at offset + r·size holds row r for columns
		// offset to offset + width − 1, and adding size steps one row down.
		Parallel.For(0, blocks, delegate(int block)
		{
			int offset = block * width;
			Vector<float> trailing = new Vector<float>(source, offset);
			Vector<float> sum = new Vector<float>(radius + 1f + fraction);
			sum = Vector.Multiply(sum, trailing);
			for (int j = 1; j < radius; j++)
			{
				offset += size;
				sum += new Vector<float>(source, offset);
			}
			offset = block * width;
			Vector<float> leading = new Vector<float>(source, offset + radius * size);
			sum += leading * fraction;
			int ahead = offset + (radius + 1) * size;
			for (int k = 0; k < radius + 1; k++)
			{
				sum -= trailing;
				sum += leading * inverseFraction;
				leading = new Vector<float>(source, ahead);
				sum += leading * fraction;
				Vector<float> result = sum * scale;
				// Lane l's k-th result goes to target[(block·width + l)·size + k], which
				// transposes the grid like the other passes.
				int output = k + size * block * width;
				for (int l = 0; l < width; l++)
				{
					target[output] = result[l];
					output += size;
				}
				ahead += size;
			}
			int behind = offset;
			// The loop counter advances in steps of size, so m / size is the output row index.
			for (int m = (radius + 1) * size; m < size * (size - radius - 1); m += size)
			{
				sum -= trailing * fraction;
				trailing = new Vector<float>(source, behind);
				sum -= trailing * inverseFraction;
				sum += leading * inverseFraction;
				leading = new Vector<float>(source, ahead);
				sum += leading * fraction;
				Vector<float> result = sum * scale;
				int output = m / size + size * block * width;
				for (int n = 0; n < width; n++)
				{
					target[output] = result[n];
					output += size;
				}
				ahead += size;
				behind += size;
			}
			Vector<float> last = new Vector<float>(source, offset + size * (size - 1));
			for (int position = size * (size - radius - 1); position < size * size; position += size)
			{
				sum -= trailing * fraction;
				trailing = new Vector<float>(source, behind);
				sum -= trailing * inverseFraction;
				sum += leading * inverseFraction;
				leading = last;
				sum += leading * fraction;
				Vector<float> result = sum * scale;
				int output = position / size + size * block * width;
				for (int lane = 0; lane < width; lane++)
				{
					target[output] = result[lane];
					output += size;
				}
				behind += size;
			}
		});
		float[] swap = source;
		source = target;
		target = swap;
	}

	private void SmoothPassColumns()
	{
		int width = Vector<float>.Count;
		int blocks = size / width;
		float scale = 1f / ((float)(radius + radius) + fraction + fraction + 1f);
		// Works like SmoothPassStrided, but scatters each result through StoreColumn instead of an
		// inline loop.
		Parallel.For(0, blocks, delegate(int block)
		{
			int offset = block * width;
			Vector<float> trailing = new Vector<float>(source, offset);
			Vector<float> sum = new Vector<float>(radius + 1f + fraction);
			sum = Vector.Multiply(sum, trailing);
			for (int j = 1; j < radius; j++)
			{
				offset += size;
				sum += new Vector<float>(source, offset);
			}
			offset = block * width;
			Vector<float> leading = new Vector<float>(source, offset + radius * size);
			sum += leading * fraction;
			int ahead = offset + (radius + 1) * size;
			for (int k = 0; k < radius + 1; k++)
			{
				sum -= trailing;
				sum += leading * inverseFraction;
				leading = new Vector<float>(source, ahead);
				sum += leading * fraction;
				Vector<float> result = sum * scale;
				StoreColumn(result, k + size * block * width);
				ahead += size;
			}
			int behind = offset;
			for (int l = (radius + 1) * size; l < size * (size - radius - 1); l += size)
			{
				sum -= trailing * fraction;
				trailing = new Vector<float>(source, behind);
				sum -= trailing * inverseFraction;
				sum += leading * inverseFraction;
				leading = new Vector<float>(source, ahead);
				sum += leading * fraction;
				Vector<float> result = sum * scale;
				StoreColumn(result, l / size + size * block * width);
				ahead += size;
				behind += size;
			}
			Vector<float> last = new Vector<float>(source, offset + size * (size - 1));
			for (int m = size * (size - radius - 1); m < size * size; m += size)
			{
				sum -= trailing * fraction;
				trailing = new Vector<float>(source, behind);
				sum -= trailing * inverseFraction;
				sum += leading * inverseFraction;
				leading = last;
				sum += leading * fraction;
				Vector<float> result = sum * scale;
				StoreColumn(result, m / size + size * block * width);
				behind += size;
			}
		});
		float[] swap = source;
		source = target;
		target = swap;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void StoreColumn(Vector<float> values, int index)
	{
		target[index] = values[0];
		index += size;
		target[index] = values[1];
		index += size;
		target[index] = values[2];
		index += size;
		target[index] = values[3];
		index += size;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private Vector<float> LoadColumn(int index)
	{
		float[] values = new float[4] { source[index], 0f, 0f, 0f };
		index += size;
		values[1] = source[index];
		index += size;
		values[2] = source[index];
		index += size;
		values[3] = source[index];
		index += size;
		return new Vector<float>(values);
	}
}
