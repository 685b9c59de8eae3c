/*
 * Turns a square height grid into a triangle mesh by recursively splitting triangles, then writes
 * it out. The constructor pads the grid, and CalculateErrors must fill errors and allocate
 * vertexIds before any build, because BuildMesh reads both. ProcessMesh tunes MaxError with
 * FindErrorThreshold and repeated BuildMesh passes until the vertex array reaches the target,
 * shrinking the target by MeasureFlatness when passes run out. SaveOBJ and SaveMesh read the
 * vertices and indices left by the last build.
 */
using System;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.IO;

public class Sophia
{
	/// <summary>
	/// Highest corner coordinate, derived from the padded size; GetTriangleCorners, CalculateErrors
	/// and BuildMesh all start their triangles from it.
	/// </summary>
	internal int lastIndex;

	/// <summary>
	/// Row length of the padded Terrain grid; every flat index in this class is y * stride + x.
	/// </summary>
	private int stride;

	private float[] Terrain;

	/// <summary>
	/// Per grid point error, filled by CalculateErrors; CountTriangle and EmitTriangle split a
	/// triangle only where the entry at its midpoint exceeds MaxError.
	/// </summary>
	private float[] errors;

	/// <summary>
	/// Per grid point id assigned by CountTriangle on a point's first use; EmitTriangle turns the
	/// id back into a slot in vertices.
	/// </summary>
	private int[] vertexIds;

	/// <summary>
	/// Kept points as packed grid coordinates, x then y per slot; its length is what ProcessMesh
	/// and FindErrorThreshold compare with their targets.
	/// </summary>
	private int[] vertices;

	private int[] indices;

	private int indexCursor;

	/// <summary>
	/// Running tallies from CountTriangle that size vertices and indices; ResetBuffers clears them
	/// before each build.
	/// </summary>
	private int vertexCount;

	private int triangleCount;

	private int targetPolycount;

	/// <summary>
	/// Split threshold; ProcessMesh and FindErrorThreshold only ever multiply it down between
	/// builds, so each later build splits at least as far.
	/// </summary>
	public float MaxError
    {
		get
        {
			return maxError;
		}
		set
        {
			maxError = value;
		}
	}

	/// <summary>
	/// FindErrorThreshold stops lowering MaxError once it is no longer above this value.
	/// </summary>
	public float SafetyThreshold
    {
		get
        {
			return safetyThreshold;
		}
		set
        {
			safetyThreshold = value;
		}
	}

	/// <summary>
	/// Pass limit for one round of ProcessMesh's inner loop; running out of passes short of the
	/// target shrinks the target.
	/// </summary>
	public int OptimizationThreshold
    {
		get
        {
			return optimizationThreshold;
		}
		set
        {
			optimizationThreshold = value;
		}
	}

	/// <summary>
	/// Multiplier ProcessMesh applies to MaxError after each build that falls short; FinderAccuracy
	/// plays the same part in FindErrorThreshold.
	/// </summary>
	public float Accuracy
    {
		get
        {
			return accuracy;
		}
		set
        {
			accuracy = value;
		}
	}

	public float FinderAccuracy
    {
		get
        {
			return finderAccuracy;
		}
		set
        {
			finderAccuracy = value;
		}
	}

	public int TargetPolycount
    {
		get
        {
			return targetPolycount;
		}
		set
        {
			targetPolycount = value;
		}
	}

	private float maxError = sn.fym(11);

	private float safetyThreshold = sn.fym(191);

	private int optimizationThreshold = sn.fbq(105);

	private float accuracy = sn.fym(80);

	private float finderAccuracy = sn.fym(80);

	/// <summary>
	/// terrain is passed by ref but only read; the padded copy is stored, so the caller's array is
	/// unchanged.
	/// </summary>
	public Sophia(ref float[] terrain, int polygonCount = 65000)
	{
		Terrain = PadTerrain(terrain);
		// The side is taken as the square root of the padded length, so a non-square length is cut
		// down by the int cast.
		int size = (int)Math.Sqrt(Terrain.Length);
		lastIndex = size - sn.fbq(2);
		stride = size;
		TargetPolycount = polygonCount;
		// Small targets set MaxError to the same sn.fym value the field initializer uses.
		if (TargetPolycount <= sn.fbq(163))
		{
			MaxError = sn.fym(11);
		}
	}

	/// <summary>
	/// Copies a square source grid into a larger square whose side is size plus a constant; new
	/// float[] starts every cell at zero.
	/// </summary>
	internal float[] PadTerrain(float[] source)
	{
		int size = (int)Math.Sqrt(source.Length);
		int paddedSize = size + sn.fbq(2);
		bool isPadded = paddedSize * paddedSize == source.Length;
		float[] padded = new float[(size + sn.fbq(2)) * (size + sn.fbq(2))];
		int sourceIndex = sn.fbq(1);
		if (!isPadded)
		{
			for (int y = sn.fbq(1); y < size; y += sn.fbq(2))
			{
				for (int x = sn.fbq(1); x < size; x += sn.fbq(2))
				{
					// source is read sequentially while writes use the wider paddedSize row
					// length, which shifts each source row into place in the larger grid.
					padded[y * paddedSize + x] = source[sourceIndex];
					sourceIndex += sn.fbq(2);
				}
			}
			for (int x = sn.fbq(1); x < paddedSize; x += sn.fbq(2))
			{
				// One border row and then one border column are filled by copying a neighbouring
				// row and column, so the added edge repeats real heights instead of zeros.
				padded[paddedSize * (paddedSize - sn.fbq(2)) + x] = padded[paddedSize * (paddedSize - sn.fbq(3)) + x];
			}
			for (int y = sn.fbq(1); y < paddedSize; y += sn.fbq(2))
			{
				padded[paddedSize * y + paddedSize - sn.fbq(2)] = padded[paddedSize * y + paddedSize - sn.fbq(3)];
			}
		}
		else
		{
			for (int y = sn.fbq(1); y < paddedSize; y += sn.fbq(2))
			{
				for (int x = sn.fbq(1); x < paddedSize; x += sn.fbq(2))
				{
					padded[y * paddedSize + x] = source[sourceIndex];
					sourceIndex += sn.fbq(2);
				}
			}
		}
		return padded;
	}

	/// <summary>
	/// Returns the share of grid cells whose height is within a set tolerance of a weighted sum of
	/// its eight neighbours; neighbour coordinates are clamped at the borders. Each Parallel.For
	/// row writes only its own flatCounts slot, so the rows need no locking, and the slots are
	/// summed after the loop finishes.
	/// </summary>
	private float MeasureFlatness()
	{
		int[] flatCounts = new int[stride];
		Parallel.For(sn.fbq(1), stride, delegate(int row)
		{
			int above = Math.Max(row - sn.fbq(2), sn.fbq(1));
			int below = Math.Min(row + sn.fbq(2), stride - sn.fbq(2));
			for (int column = sn.fbq(1); column < stride; column += sn.fbq(2))
			{
				int left = Math.Max(column - sn.fbq(2), sn.fbq(1));
				int right = Math.Min(column + sn.fbq(2), stride - sn.fbq(2));
				if (Math.Abs((Terrain[above * stride + left] + Terrain[above * stride + column] + Terrain[above * stride + right] + Terrain[row * stride + left] + Terrain[row * stride + right] + Terrain[below * stride + left] + Terrain[below * stride + column] + Terrain[below * stride + right]) * sn.fym(55) - Terrain[row * stride + column]) < sn.fym(192))
				{
					flatCounts[row] += sn.fbq(2);
				}
			}
		});
		int flatTotal = sn.fbq(1);
		for (int row = sn.fbq(1); row < stride; row += sn.fbq(2))
		{
			flatTotal += flatCounts[row];
		}
		return (float)flatTotal / (float)(stride * stride);
	}

	public void ProcessMesh()
	{
		// The requested polycount is capped by a bound derived from lastIndex.
		int target = Math.Min(TargetPolycount, (lastIndex - sn.fbq(2)) * (lastIndex - sn.fbq(2)));
		do
		{
			// FindErrorThreshold leaves its last build's buffers filled, so they are cleared again
			// before the counting loop rebuilds.
			ResetBuffers();
			FindErrorThreshold(target);
			ResetBuffers();
			int iterations = sn.fbq(1);
			while (true)
			{
				iterations += sn.fbq(2);
				BuildMesh();
				// A pass ends the loop when the vertex array is long enough or passes are used up;
				// otherwise MaxError shrinks by Accuracy so the next build splits more.
				if (vertices.Length >= target)
				{
					break;
				}
				if (iterations > OptimizationThreshold)
				{
					break;
				}
				MaxError *= Accuracy;
				ResetBuffers();
			}
			// This is the outer loop's only exit. When the pass limit was hit short of the target,
			// the target shrinks by a factor that depends on flatness, and the search repeats from
			// the already lowered MaxError.
			if (iterations <= OptimizationThreshold - sn.fbq(2) || vertices.Length >= target)
			{
				break;
			}
			// The multiplier subtracts MeasureFlatness, so flatter terrain gives a smaller new
			// target.
			target = (int)((float)target * (sn.fym(11) - MeasureFlatness()));
		}
		while (true);
	}

	/// <summary>
	/// Clears only what BuildMesh accumulates; errors stays valid across builds, and BuildMesh
	/// resets vertexIds itself.
	/// </summary>
	private void ResetBuffers()
	{
		indices = null;
		vertices = null;
		indexCursor = (vertexCount = (triangleCount = sn.fbq(1)));
	}

	/// <summary>
	/// Lowers MaxError by FinderAccuracy until a build's vertex array reaches target divided by a
	/// constant, or MaxError is no longer above SafetyThreshold. Successful exits keep the last
	/// build's buffers filled.
	/// </summary>
	private void FindErrorThreshold(int target)
	{
		int vertexTarget = target / sn.fbq(3);
		float previousError = sn.fym(11);
		while (MaxError > SafetyThreshold)
		{
			// When MaxError lands on this set value, it is put back to its value before the last
			// reduction and the search stops.
			if (MaxError == sn.fym(3))
			{
				MaxError = previousError;
				break;
			}
			BuildMesh();
			if (vertices.Length < vertexTarget)
			{
				previousError = MaxError;
				MaxError *= FinderAccuracy;
				ResetBuffers();
				continue;
			}
			break;
		}
	}

	/// <summary>
	/// Visits every triangle id from the highest down. For each one, it records how far the
	/// midpoint height is from a value interpolated from the two corner heights, keeping the
	/// largest value seen at that point. For ids below parentLimit, it also merges the entries
	/// already stored at the two child midpoints, so an entry can grow from points handled earlier
	/// in the walk.
	/// </summary>
	public void CalculateErrors()
	{
		errors = new float[stride * stride];
		int triangleTotal = lastIndex * lastIndex * sn.fbq(3) - sn.fbq(3);
		int parentLimit = triangleTotal - lastIndex * lastIndex;
		// vertexIds is allocated only here, so BuildMesh throws on a null array unless
		// CalculateErrors has run first.
		vertexIds = new int[stride * stride];
		int triangle = triangleTotal - sn.fbq(2);
		while (triangle >= sn.fbq(1))
		{
			GetTriangleCorners(triangle, out var leftX, out var leftY, out var rightX, out var rightY);
			int midX = leftX + rightX >> sn.fbq(2);
			int midY = leftY + rightY >> sn.fbq(2);
			// The offset point is the midpoint moved by the left-to-midpoint vector turned a
			// quarter turn: (dx, dy) becomes (dy, -dx). Combining it with each corner locates the
			// two child midpoints.
			int offsetX = midX + midY - leftY;
			int offsetY = midY + leftX - midX;
			float interpolated = (Terrain[leftY * stride + leftX] + Terrain[rightY * stride + rightX]) / sn.fym(10);
			int midIndex = midY * stride + midX;
			float error = Math.Abs(interpolated - Terrain[midIndex]);
			errors[midIndex] = Math.Max(errors[midIndex], error);
			if (triangle < parentLimit)
			{
				int leftChild = (leftY + offsetY >> sn.fbq(2)) * stride + (leftX + offsetX >> sn.fbq(2));
				int rightChild = (rightY + offsetY >> sn.fbq(2)) * stride + (rightX + offsetX >> sn.fbq(2));
				float current = errors[midIndex];
				float leftError = errors[leftChild];
				float rightError = errors[rightChild];
				errors[midIndex] = Math.Max(Math.Max(current, rightError), leftError);
			}
			triangle -= sn.fbq(2);
		}
	}

	/// <summary>
	/// Makes two recursive passes over the same split tree from two root triangles whose corners
	/// are mirrored. CountTriangle numbers corners and counts leaves so both arrays can be sized
	/// exactly, then EmitTriangle fills them. Both passes read the same MaxError and errors, so
	/// they reach the same leaves.
	/// </summary>
	private void BuildMesh()
	{
		// vertexIds is reset so that CountTriangle renumbers only the points used by this build.
		for (int i = sn.fbq(1); i < vertexIds.Length; i += sn.fbq(2))
		{
			vertexIds[i] = sn.fbq(1);
		}
		CountTriangle(sn.fbq(1), sn.fbq(1), lastIndex, lastIndex, lastIndex, sn.fbq(1));
		CountTriangle(lastIndex, lastIndex, sn.fbq(1), sn.fbq(1), sn.fbq(1), lastIndex);
		vertices = new int[vertexCount * sn.fbq(3)];
		indices = new int[triangleCount * sn.fbq(4)];
		EmitTriangle(sn.fbq(1), sn.fbq(1), lastIndex, lastIndex, lastIndex, sn.fbq(1));
		EmitTriangle(lastIndex, lastIndex, sn.fbq(1), sn.fbq(1), sn.fbq(1), lastIndex);
	}

	/// <summary>
	/// Splits while the left corner is more than a set Manhattan distance from the apex and the
	/// midpoint error exceeds MaxError. Each leaf gives a corner an id the first time the corner is
	/// seen, so a corner shared by several leaves keeps one id.
	/// </summary>
	private void CountTriangle(int leftX, int leftY, int rightX, int rightY, int apexX, int apexY)
    {
		int midX = leftX + rightX >> sn.fbq(2);
		int midY = leftY + rightY >> sn.fbq(2);
		if (Math.Abs(leftX - apexX) + Math.Abs(leftY - apexY) > sn.fbq(2) && errors[midY * stride + midX] > MaxError)
		{
			CountTriangle(apexX, apexY, leftX, leftY, midX, midY);
			CountTriangle(rightX, rightY, apexX, apexY, midX, midY);
			return;
		}
		int leftIndex = leftY * stride + leftX;
		int rightIndex = rightY * stride + rightX;
		int apexIndex = apexY * stride + apexX;
		if (vertexIds[leftIndex] == 0)
		{
			// The id is stored after vertexCount is advanced; EmitTriangle subtracts the same
			// sn.fbq step to recover a zero-based slot.
			vertexCount += sn.fbq(2);
			vertexIds[leftIndex] = vertexCount;
		}
		if (vertexIds[rightIndex] == 0)
		{
			vertexCount += sn.fbq(2);
			vertexIds[rightIndex] = vertexCount;
		}
		if (vertexIds[apexIndex] == 0)
		{
			vertexCount += sn.fbq(2);
			vertexIds[apexIndex] = vertexCount;
		}
		triangleCount += sn.fbq(2);
	}

	/// <summary>
	/// Repeats CountTriangle's split test exactly so that it reaches the same leaves. Each leaf
	/// writes its corners' x and y into their slots, rewriting shared corners with identical
	/// values, and appends the three slots at indexCursor.
	/// </summary>
	private void EmitTriangle(int leftX, int leftY, int rightX, int rightY, int apexX, int apexY)
	{
		int midX = leftX + rightX >> sn.fbq(2);
		int midY = leftY + rightY >> sn.fbq(2);
		if (Math.Abs(leftX - apexX) + Math.Abs(leftY - apexY) > sn.fbq(2) && errors[midY * stride + midX] > MaxError)
		{
			EmitTriangle(apexX, apexY, leftX, leftY, midX, midY);
			EmitTriangle(rightX, rightY, apexX, apexY, midX, midY);
			return;
		}
		int leftId = vertexIds[leftY * stride + leftX] - sn.fbq(2);
		int rightId = vertexIds[rightY * stride + rightX] - sn.fbq(2);
		int apexId = vertexIds[apexY * stride + apexX] - sn.fbq(2);
		vertices[sn.fbq(3) * leftId] = leftX;
		vertices[sn.fbq(3) * leftId + sn.fbq(2)] = leftY;
		vertices[sn.fbq(3) * rightId] = rightX;
		vertices[sn.fbq(3) * rightId + sn.fbq(2)] = rightY;
		vertices[sn.fbq(3) * apexId] = apexX;
		vertices[sn.fbq(3) * apexId + sn.fbq(2)] = apexY;
		indices[indexCursor] = leftId;
		indexCursor += sn.fbq(2);
		indices[indexCursor] = rightId;
		indexCursor += sn.fbq(2);
		indices[indexCursor] = apexId;
		indexCursor += sn.fbq(2);
	}

	/// <summary>
	/// Rebuilds a triangle's corners from its id alone. The masked low part of the offset id picks
	/// a root triangle, and each further shift descends one level: the mask picks which side
	/// becomes the child's corners, and the parent's midpoint becomes the child's apex. Only the
	/// left and right corners are returned.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void GetTriangleCorners(int triangle, out int leftX, out int leftY, out int rightX, out int rightY)
	{
		int path = triangle + sn.fbq(3);
		leftX = (leftY = (rightX = (rightY = sn.fbq(1))));
		int apexX = sn.fbq(1);
		int apexY = sn.fbq(1);
		if ((path & sn.fbq(2)) != sn.fbq(2))
		{
			leftX = lastIndex;
			leftY = lastIndex;
			apexY = lastIndex;
		}
		else
		{
			rightX = lastIndex;
			rightY = lastIndex;
			apexX = lastIndex;
		}
		while ((path = path >> sn.fbq(2)) > sn.fbq(2))
		{
			int midX = leftX + rightX >> sn.fbq(2);
			int midY = leftY + rightY >> sn.fbq(2);
			if ((path & sn.fbq(2)) == sn.fbq(2))
			{
				rightX = leftX;
				rightY = leftY;
				leftX = apexX;
				leftY = apexY;
			}
			else
			{
				leftX = rightX;
				leftY = rightY;
				rightX = apexX;
				rightY = apexY;
			}
			apexX = midX;
			apexY = midY;
		}
	}

	/// <summary>
	/// Writes three text sections in order: a position line per kept point, a texture line per
	/// point, and a face line per triangle. After a set number of lines, it passes done over total
	/// to ds.bax.
	/// </summary>
	public void SaveOBJ(string filename, MeshScale scale = MeshScale.Normalized)
	{
		float heightScale = eb.Terrain.Height / eb.Terrain.Width;
		float widthScale = sn.fym(11);
		// Unscaled uses the terrain width and height directly, Normal multiplies both by a factor,
		// and any other value keeps the defaults set above.
		switch (scale)
		{
		case MeshScale.Unscaled:
			widthScale = eb.Terrain.Width;
			heightScale = eb.Terrain.Height;
			break;
		case MeshScale.Normal:
			widthScale = eb.Terrain.Width * sn.fym(87);
			heightScale = eb.Terrain.Height * sn.fym(87);
			break;
		}
		Vector2 origin = new Vector2(sn.fym(0), sn.fym(0));
		StreamWriter streamWriter = new StreamWriter(filename, sn.fbq(1) != 0, Encoding.Default, sn.fbq(160));
		try
		{
			streamWriter.Write(string.Concat(sk.fbk(18390), ac.fgl, sk.fbk(18299), Environment.NewLine));
			streamWriter.Write(string.Concat(sk.fbk(17422), Path.GetFileNameWithoutExtension(filename), Environment.NewLine));
			int total = vertices.Length * sn.fbq(3) + indices.Length;
			int done = sn.fbq(1);
			int sinceReport = sn.fbq(1);
			for (int i = sn.fbq(1); i < vertices.Length; i += sn.fbq(3))
			{
				Vector2 position = new Vector2(vertices[i], vertices[i + sn.fbq(2)]);
				// Grid coordinates are divided by stride, so positions are relative to the padded
				// grid before widthScale applies.
				position /= (float)stride;
				position -= origin;
				position *= widthScale;
				// Height is read at the point's own grid cell, without interpolation.
				float height = Terrain[vertices[i + sn.fbq(2)] * stride + vertices[i]];
				height *= heightScale;
				streamWriter.Write(FormattableString.Invariant($"{sk.fbk(17419)}{position.X}{sk.fbk(17412)}{height}{sk.fbk(17412)}{position.Y}{Environment.NewLine}"));
				done += sn.fbq(2);
				sinceReport += sn.fbq(2);
				if (sinceReport > sn.fbq(164))
				{
					sinceReport = sn.fbq(1);
					ds.bax((float)done / (float)total);
				}
			}
			streamWriter.Flush();
			for (int j = sn.fbq(1); j < vertices.Length; j += sn.fbq(3))
			{
				Vector2 uv = new Vector2(vertices[j], vertices[j + sn.fbq(2)]);
				uv /= (float)stride;
				// V is mirrored about an sn.fym value, which flips the texture's vertical
				// direction.
				uv.Y = sn.fym(11) - uv.Y;
				streamWriter.Write(FormattableString.Invariant($"{sk.fbk(17414)}{uv.X}{sk.fbk(17412)}{uv.Y}{Environment.NewLine}"));
				done += sn.fbq(2);
				sinceReport += sn.fbq(2);
				if (sinceReport > sn.fbq(164))
				{
					sinceReport = sn.fbq(1);
					ds.bax((float)done / (float)total);
				}
			}
			streamWriter.Flush();
			for (int k = sn.fbq(1); k < indices.Length; k += sn.fbq(4))
			{
				// Each corner slot is offset by a constant and written twice, pointing at both the
				// position and texture lines, because both sections list points in the same order.
				streamWriter.Write($"{sk.fbk(17356)}{indices[k] + sn.fbq(2)}{sk.fbk(17214)}{indices[k] + sn.fbq(2)}{sk.fbk(17412)}{indices[k + sn.fbq(2)] + sn.fbq(2)}{sk.fbk(17214)}{indices[k + sn.fbq(2)] + sn.fbq(2)}{sk.fbk(17412)}{indices[k + sn.fbq(3)] + sn.fbq(2)}{sk.fbk(17214)}{indices[k + sn.fbq(3)] + sn.fbq(2)}{Environment.NewLine}");
				done += sn.fbq(2);
				sinceReport += sn.fbq(2);
				if (sinceReport > sn.fbq(164))
				{
					sinceReport = sn.fbq(1);
					ds.bax((float)done / (float)total);
				}
			}
		}
		finally
		{
			// The finally block disposes the writer even when a write throws, which also flushes
			// any buffered text.
			if (streamWriter != null)
			{
				((IDisposable)streamWriter).Dispose();
			}
		}
	}

	/// <summary>
	/// Builds Vector3 points from grid position over stride, with z set to height times
	/// eb.Terrain.Ratio, and slot triples from indices. It passes them with a stride-by-stride
	/// Resolution to lb.lk.cxf, hands that result and the export options to another lb.lk.cxf
	/// overload, and then disposes the result.
	/// </summary>
	public void SaveMesh(string filename, MeshScale scale = MeshScale.Normalized, bool centered = true, bool exportNormals = false, bool exportUVs = false, UVOrigin uVOrigin = UVOrigin.BottomLeft, Vector2 topLeft = default(Vector2), Vector2 bottomRight = default(Vector2))
	{
		float ratio = eb.Terrain.Ratio;
		float scale2 = sn.fym(11);
		switch (scale)
		{
		case MeshScale.Unscaled:
			scale2 = eb.Terrain.Width;
			break;
		case MeshScale.Normal:
			scale2 = eb.Terrain.Width * sn.fym(87);
			break;
		}
		Vector3[] meshVertices = new Vector3[vertices.Length / sn.fbq(3)];
		for (int i = sn.fbq(1); i < vertices.Length; i += sn.fbq(3))
		{
			Vector2 position = new Vector2(vertices[i], vertices[i + sn.fbq(2)]);
			position /= (float)stride;
			float height = Terrain[vertices[i + sn.fbq(2)] * stride + vertices[i]];
			height *= ratio;
			meshVertices[i / sn.fbq(3)] = new Vector3(position.X, position.Y, height);
		}
		lb.lk.ln[] polygons = new lb.lk.ln[indices.Length / sn.fbq(4)];
		for (int j = sn.fbq(1); j < indices.Length; j += sn.fbq(4))
		{
			// Slots are cast to uint with no offset, unlike the face lines SaveOBJ writes.
			polygons[j / sn.fbq(4)] = new lb.lk.ln((uint)indices[j], (uint)indices[j + sn.fbq(2)], (uint)indices[j + sn.fbq(3)]);
		}
		lb.lk.lo triangleMesh = lb.lk.cxf(meshVertices, polygons, new Resolution(stride, stride), sn.fbq(1) != 0);
		try
		{
			lb.lk.cxf(filename, triangleMesh, scale2, centered, exportNormals, sn.fbq(1) != 0, exportUVs, uVOrigin, topLeft, bottomRight);
		}
		finally
		{
			if (triangleMesh != null)
			{
				((IDisposable)triangleMesh).Dispose();
			}
		}
	}
}
