/*
 * Simplifies a square height grid into a triangle mesh by recursive bisection of right triangles
 * and writes the result as an OBJ file. The constructor pads the grid by one row and one column.
 * CalculateErrors then stores, at each grid point used as a hypotenuse midpoint, the largest
 * height error of that triangle and its descendants. ProcessMesh rebuilds the mesh several times,
 * splitting a triangle while its stored error exceeds what CGQ.J returns. Between passes it hands
 * MGQ.J that value times EGQ.J, until the mesh is large enough or the value reaches XGQ.J.
 * CalculateErrors must run before ProcessMesh, and SaveOBJ writes the last mesh built.
 */
using System;
using System.Numerics;
using System.Globalization;
using System.Text;
using System.IO;
using A;
using BitMiracle.LibTiff.Classic;
using SharedMemory;
namespace Gaea.Processors.Renderer {
	public class Sophia {
		/// <summary>
		/// Triangle corners run from 0 to Extent; halving with &gt;&gt; 1 lands on grid points at
		/// every level only when Extent is a power of two.
		/// </summary>
		internal int Extent;

		/// <summary>
		/// Row stride of the padded grid, equal to Extent + 1.
		/// </summary>
		private int width;

		private float[] heights;

		/// <summary>
		/// At each grid point, the largest error of any triangle whose hypotenuse midpoint lands
		/// there, including that triangle's descendants.
		/// </summary>
		private float[] errors;

		/// <summary>
		/// A 1-based mesh vertex id for each grid point; 0 means the point is not in the current
		/// mesh.
		/// </summary>
		private int[] vertexIds;

		/// <summary>
		/// Four ints per triangle: the x and y of both hypotenuse ends.
		/// </summary>
		private int[] triangleCoords;

		/// <summary>
		/// Two ints, x then y, per mesh vertex.
		/// </summary>
		private int[] vertices;

		/// <summary>
		/// Three 0-based vertex indices per triangle.
		/// </summary>
		private int[] indices;

		private int indexCount;

		private int vertexCount;

		private int triangleCount;

		private int targetPolycount;

		private float maxError = 1f;

		private float safetyThreshold = 1E-08f;

		private float accuracy = 0.99f;

		private float finderAccuracy = 0.9f;

		public float MaxError { get => maxError; set => maxError = value; }

		public float SafetyThreshold { get => safetyThreshold; set => safetyThreshold = value; }

		public float Accuracy { get => accuracy; set => accuracy = value; }

		public float FinderAccuracy { get => finderAccuracy; set => finderAccuracy = value; }

		public int TargetPolycount { get => targetPolycount; set => targetPolycount = value; }

		/// <summary>
		/// terrain is only read; heights holds a padded copy.
		/// </summary>
		public Sophia(ref float[] terrain, int polygonCount = 65000)
		{
			heights = PadTerrain(terrain);
			int size = (int)Math.Sqrt((double)heights.Length);
			Extent = size - 1;
			width = size;
			DGQ.W(this, polygonCount);
			if (HGQ.W(this) <= 50000)
			{
				MGQ.J(this, 1f);
			}
		}

		/// <summary>
		/// Copies an n × n grid into (n + 1) × (n + 1) and fills the extra last row and column by
		/// repeating the ones before them. For n = 4 the result is 5 × 5, with row 4 equal to row
		/// 3. The side comes from the truncated square root of the length.
		/// </summary>
		internal float[] PadTerrain(float[] terrain)
		{
			int size = (int)Math.Sqrt((double)terrain.Length);
			int paddedSize = size + 1;
			float[] array = new float[(size + 1) * (size + 1)];
			int source = 0;
			for (int i = 0; i < size; i++)
			{
				for (int j = 0; j < size; j++)
				{
					array[i * paddedSize + j] = terrain[source];
					source++;
				}
			}
			for (int k = 0; k < paddedSize; k++)
			{
				array[paddedSize * (paddedSize - 1) + k] = array[paddedSize * (paddedSize - 2) + k];
			}
			for (int l = 0; l < paddedSize; l++)
			{
				array[paddedSize * l + paddedSize - 1] = array[paddedSize * l + paddedSize - 2];
			}
			return array;
		}

		public string ProcessMesh()
		{
			StringBuilder stringBuilder = new StringBuilder();
			// The count is capped at (Extent − 1)², so Extent 1024 caps it at 1,046,529.
			int polygons = Math.Min(HGQ.W(this), (Extent - 1) * (Extent - 1));
			stringBuilder.AppendLine(string.Format("Polygons:\t\t{0:###,###,###,###}", polygons));
			// SetThreshold can leave a mesh built, so Reset clears the counters before the loop
			// rebuilds.
			SetThreshold(polygons);
			Reset();
			stringBuilder.AppendLine(string.Format("Fetching Threshold:\t{0:N7}", CGQ.J(this) ));
			int loops = 0;
			while (true)
			{
				loops++;
				BuildMesh();
				// Compares the vertex array length, two ints per vertex, with the polygon target.
				// Each pass scales the threshold down until the mesh is large enough or the
				// threshold reaches the lower bound that SetThreshold also stops at.
				if (vertices.Length >= polygons || CGQ.J(this) <= XGQ.J(this))
				{
					break;
				}
				MGQ.J(this, CGQ.J(this) * EGQ.J(this));
				Reset();
			}
			stringBuilder.AppendLine(string.Format("Total Loops:\t\t{0}", loops));
			stringBuilder.AppendLine(string.Format("Final Threshold:\t{0:N7}", CGQ.J(this) ));
			stringBuilder.AppendLine(string.Format("Desired Polygons:\t{0:###,###,###,###}", polygons));
			stringBuilder.AppendLine(string.Format("Final Vertices:\t\t{0:###,###,###,###}", vertices.Length));
			// These are raw array lengths: vertices holds two ints per vertex and indices three
			// per triangle.
			stringBuilder.AppendLine(string.Format("Final Polygons:\t\t{0:###,###,###,###}", indices.Length));
			return stringBuilder.ToString();
		}

		/// <summary>
		/// The counters must be zero before BuildMesh, because BuildTriangle adds to them and
		/// TriangleMesh writes at indexCount.
		/// </summary>
		private void Reset()
		{
			indices = null;
			vertices = null;
			indexCount = vertexCount = triangleCount = 0;
		}

		private void SetThreshold(int polygons)
		{
			// Coarse search that stops once the mesh reaches half the polygon count. If CGQ.J
			// returns 0, MGQ.J gets the last value tried instead, starting from 1.
			int target = polygons / 2;

			float reverted = 1f;
		
			while (CGQ.J(this) > XGQ.J(this))
			{
				if (CGQ.J(this) == 0f)
				{
					MGQ.J(this, reverted);
					return;
				}
				BuildMesh();
				if (vertices.Length >= target)
				{
					break;
				}
				reverted = CGQ.J(this);
				MGQ.J(this, CGQ.J(this) * NRQ.J(this));
				this.Reset();
			}
		}

		public void CalculateErrors()
		{
			errors = new float[width * width];
			// Node ids run from 2 to 2·Extent² − 1, and the last Extent² are the smallest
			// triangles, so the first parentCount have children. For Extent 4 there are 30
			// triangles and 14 parents.
			int triangleTotal = Extent * Extent * 2 - 2;
			int parentCount = triangleTotal - Extent * Extent;
			vertexIds = new int[width * width];
			triangleCoords = new int[triangleTotal * 4];
			for (int i = 0; i < triangleTotal; i++)
			{
				int id = i + 2;
				int ax = 0;
				int ay = 0;
				int bx = 0;
				int by = 0;
				int cx = 0;
				int cy = 0;
				// The lowest bit of id picks one of the two root halves. For i = 1 (id 3) the root
				// runs from (0,0) to (Extent,Extent), with its right angle at (Extent,0).
				if ((id & 1) == 1)
				{
					cx = by = bx = Extent;
				}
				else
				{
					cy = ay = ax = Extent;
				}
				// Each further bit steps one level down: the right angle moves to the hypotenuse
				// midpoint, the bit picks which half, and a and b end as that triangle's
				// hypotenuse.
				while ((id >>= 1) > 1)
				{
					int midX = ax + bx >> 1;
					int midY = ay + by >> 1;
					if ((id & 1) == 1)
					{
						bx = ax;
						by = ay;
						ax = cx;
						ay = cy;
					}
					else
					{
						ax = bx;
						ay = by;
						bx = cx;
						by = cy;
					}
					cx = midX;
					cy = midY;
				}
				int offset = i * 4;
				triangleCoords[offset] = ax;
				triangleCoords[offset + 1] = ay;
				triangleCoords[offset + 2] = bx;
				triangleCoords[offset + 3] = by;
			}
			// Walks from the finest triangles back to the roots; a child always has a larger id
			// than its parent, so its error is final before the parent reads it.
			for (int i = triangleTotal - 1; i >= 0; i--)
			{
				int offset = i * 4;
				int ax = triangleCoords[offset];
				int ay = triangleCoords[offset + 1];
				int bx = triangleCoords[offset + 2];
				int by = triangleCoords[offset + 3];
				int midX = ax + bx >> 1;
				int midY = ay + by >> 1;
				// Turning the offset from the midpoint to a by a quarter turn gives the
				// right-angle corner.
				int apexX = midX + midY - ay;
				int apexY = midY + ax - midX;
				// Error is the gap between the midpoint height and the average of the hypotenuse
				// ends; ends of 10 and 20 with 12 at the midpoint give 3.
				float interpolated = (heights[ay * width + ax] + heights[by * width + bx]) / 2f;
				int midIndex = midY * width + midX;
				float error = Math.Abs(interpolated - heights[midIndex]);
				errors[midIndex] = Math.Max(errors[midIndex], error);
				if (i < parentCount)
				{
					// The children's hypotenuses are a–apex and b–apex, so their midpoints hold
					// the children's errors. Taking the max makes a parent's error cover its whole
					// subtree, so BuildTriangle can stop at a parent without hiding a larger error
					// below.
					int leftChild = (ay + apexY >> 1) * width + (ax + apexX >> 1);
					int rightChild = (by + apexY >> 1) * width + (bx + apexX >> 1);
					float current = errors[midIndex];
					float leftError = errors[leftChild];
					float rightError = errors[rightChild];
					errors[midIndex] = Math.Max(Math.Max(current, rightError), leftError);
				}
			}
		}

		private void BuildMesh()
		{
			// Ids are 1-based, so 0 marks a point not yet used in this build.
			for (int i = 0; i < vertexIds.Length; i++)
			{
				vertexIds[i] = 0;
			}
			// Both passes use the same split rule. This pass counts vertices and triangles so the
			// arrays fit exactly, and TriangleMesh then fills them; both must see the same
			// threshold or the counts would not match.
			BuildTriangle(0, 0, Extent, Extent, Extent, 0);
			BuildTriangle(Extent, Extent, 0, 0, 0, Extent);
			vertices = new int[vertexCount * 2];
			indices = new int[triangleCount * 3];
			TriangleMesh(0, 0, Extent, Extent, Extent, 0);
			TriangleMesh(Extent, Extent, 0, 0, 0, Extent);
		}

		private void BuildTriangle(int x0, int y0, int x1, int y1, int x2, int y2)
		{
			int midX = x0 + x1 >> 1;
			int midY = y0 + y1 >> 1;
			// (x0,y0)–(x1,y1) is the hypotenuse and (x2,y2) the right angle. Splitting stops when
			// a leg spans one cell or the midpoint error is at or below what CGQ.J returns. The
			// children's hypotenuses are the two old legs, and their right angle is that midpoint.
			if (Math.Abs(x0 - x2) + Math.Abs(y0 - y2) > 1 && errors[midY * width + midX] > CGQ.J(this) )
			{
				BuildTriangle(x2, y2, x0, y0, midX, midY);
				BuildTriangle(x1, y1, x2, y2, midX, midY);
			}
			else
			{
				int first = y0 * width + x0;
				int second = y1 * width + x1;
				int third = y2 * width + x2;
				// A grid point shared by several leaf triangles gets one id, given by the first
				// triangle that reaches it.
				if (vertexIds[first] == 0)
				{
					vertexCount++;
					vertexIds[first] = vertexCount;
				}
				if (vertexIds[second] == 0)
				{
					vertexCount++;
					vertexIds[second] = vertexCount;
				}
				if (vertexIds[third] == 0)
				{
					vertexCount++;
					vertexIds[third] = vertexCount;
				}
				triangleCount++;
			}
		}

		private void TriangleMesh(int x0, int y0, int x1, int y1, int x2, int y2)
		{
			int midX = x0 + x1 >> 1;
			int midY = y0 + y1 >> 1;
			if (Math.Abs(x0 - x2) + Math.Abs(y0 - y2) > 1 && errors[midY * width + midX] > CGQ.J(this) )
			{
				TriangleMesh(x2, y2, x0, y0, midX, midY);
				TriangleMesh(x1, y1, x2, y2, midX, midY);
			}
			else
			{
				// Shared points are written again with the same coordinates; indices are appended
				// in the order the leaves are reached.
				int first = vertexIds[y0 * width + x0] - 1;
				int second = vertexIds[y1 * width + x1] - 1;
				int third = vertexIds[y2 * width + x2] - 1;
				vertices[first * 2] = x0;
				vertices[first * 2 + 1] = y0;
				vertices[second * 2] = x1;
				vertices[second * 2 + 1] = y1;
				vertices[third * 2] = x2;
				vertices[third * 2 + 1] = y2;
				indices[indexCount] = first;
				this.indexCount++;
				indices[indexCount] = second;
				this.indexCount++;
				indices[indexCount] = third;
				this.indexCount++;
			}
		}

		public void SaveOBJ(string filename, int scale = 0)
		{
			// Scale 0 multiplies heights by XCZ.W and keeps a horizontal factor of 1. Values 1 and
			// 2 take both factors from external calls, with 2 also multiplying them by 0.001. Any
			// other value keeps the scale-0 factors.
			float heightScale = XCZ.W;
			float horizontalScale = 1f;
			switch (scale)
			{
				case 1:
					horizontalScale = WMJ.J(GMJ.J(VMJ.J()));
					heightScale = RMJ.J(GMJ.J(VMJ.J()));
					break;
				case 2:
					horizontalScale = WMJ.J(GMJ.J(VMJ.J())) * 0.001f;
					heightScale = RMJ.J(GMJ.J(VMJ.J())) * 0.001f;
					break;
			}
			Vector2 center = new Vector2(0.5f);
			using (StreamWriter s = new StreamWriter(filename))
			{
				s.Write(string.Format("# Generated by Gaea {0} - https://dalsatec.com", RCZ.KY) + Environment.NewLine);
				s.Write("g " + Path.GetFileNameWithoutExtension(filename) + Environment.NewLine);
				for (int i = 0; i < vertices.Length; i += 2)
				{
					Vector2 vector = new Vector2(vertices[i], vertices[i + 1]);
					// Grid coordinates are divided by the padded width and centred on 0; x = 0
					// with width 1025 becomes −0.5 before the horizontal factor.
					vector /= (float)width;
					vector -= center;
					vector *= horizontalScale;
					float height = heights[vertices[i + 1] * width + vertices[i]];
					height *= heightScale;
					// Height is written as the second coordinate and grid y as the third.
					s.Write(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}{3}", vector.X, height, vector.Y, Environment.NewLine));
				}
				for (int j = 0; j < vertices.Length; j += 2)
				{
					Vector2 vector2 = new Vector2(vertices[j], vertices[j + 1]);
					vector2 /= (float)width;
					// Texture v is flipped, so grid row 0 maps to v = 1.
					vector2.Y = 1f - vector2.Y;
					s.Write(string.Format(CultureInfo.InvariantCulture, "vt {0} {1}{2}", vector2.X, vector2.Y, Environment.NewLine));
				}
				for (int k = 0; k < indices.Length; k += 3)
				{
					// OBJ indices are 1-based, and the vt lines follow the same order as the v
					// lines, so one index serves both.
					s.Write(string.Format("f {0}/{1} {2}/{3} {4}/{5}{6}", indices[k] + 1, indices[k] + 1, indices[k + 1] + 1, indices[k + 1] + 1, indices[k + 2] + 1, indices[k + 2] + 1, Environment.NewLine));
				}
			}
		}
	}
}
