/*
 * Builds a three-dimensional lattice of randomly jittered points over the heightmap's extent and
 * turns it into a faceted surface. The constructor sizes the lattice from the resolution and
 * scales. Generate then runs Fill in two passes. The serial first pass places one point per cell
 * and marks it active when it lies below the input height at its pixel. The parallel second pass
 * finds, for each pixel, the highest active cell whose neighbour-bounded region the vertical
 * through that pixel passes through. It writes that region's top height and the cell's hash into
 * the two output arrays.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Nodes.Core
{
	internal class FacetCellGrid
	{
		/// <summary>
		/// The offset added to each coordinate matches the margin the constructor subtracts when
		/// setting minX, minY and minZ. Callers must stay within the min..max ranges, or the index
		/// lands in another row or outside the array.
		/// </summary>
		private ref FacetCellGrid.Cell CellAt(int x, int y, int z)
		{
			return ref this.cells[(z + oa.edr(3)) * this.sizeX * this.sizeY + (y + oa.edr(3)) * this.sizeX + x + oa.edr(3)];
		}

		internal FacetCellGrid(int resolution, float scale, float offset = 0f, float scaleX = 1f, float scaleY = 1f, float scaleZ = 1f, float jitterX = 1f, float jitterY = 1f, float jitterZ = 1f, int seed = 0)
		{
			// The cap on scale limits how many cells, and so how large an array, the constructor
			// allocates.
			scale = Math.Min(scale, oa.edt(142));
			// Example: with resolution 1024, scale 8 (if the cap does not lower it) and scaleX 1,
			// pixelToCell.X is 8 / 1024 = 1/128, so each cell spans 128 pixels. Z also takes the
			// terrain's height-to-width ratio.
			this.pixelToCell = new Vector3(scale / (float)resolution * scaleX, scale / (float)resolution * scaleY, scale * Session.Terrain.Height / Session.Terrain.Width * scaleZ);
			this.cellToPixel = Vector3.One / this.pixelToCell;
			this.pixelToCell2D = new Vector2(scale / (float)resolution * scaleX, scale / (float)resolution * scaleY);
			this.cellToPixel2D = Vector2.One / this.pixelToCell2D;
			Vector3 lowCorner = this.PixelToCell(new Vector3(oa.edt(0), oa.edt(0), oa.edt(0)));
			Vector3 highCorner = this.PixelToCell(new Vector3((float)(resolution - oa.edr(1)), (float)(resolution - oa.edr(1)), oa.edt(5)));
			int lowZ = (int)lowCorner.Z;
			int highZ = (int)highCorner.Z;
			int lowX = (int)lowCorner.X;
			int highX = (int)highCorner.X;
			int lowY = (int)lowCorner.Y;
			int highY = (int)highCorner.Y;
			// The margin widens the lattice past the mapped corners, so the neighbour searches in
			// Fill stay inside the array.
			this.maxZ = highZ + oa.edr(3);
			this.maxX = highX + oa.edr(3);
			this.maxY = highY + oa.edr(3);
			this.minZ = lowZ - oa.edr(3);
			this.minX = lowX - oa.edr(3);
			this.minY = lowY - oa.edr(3);
			this.sizeZ = this.maxZ - this.minZ + oa.edr(1);
			this.sizeX = this.maxX - this.minX + oa.edr(1);
			this.sizeY = this.maxY - this.minY + oa.edr(1);
			this.cells = new FacetCellGrid.Cell[this.sizeZ * this.sizeX * this.sizeY];
			this.seed = (uint)seed;
			this.jitterX = jitterX;
			this.jitterY = jitterY;
			this.jitterZ = jitterZ;
			this.resolution = resolution;
			this.offset = offset;
		}

		internal ValueTuple<float[], float[]> Generate(float[] heightmap)
		{
			// Fill overwrites every pixel of this array. The array returned is the copy, not the
			// caller's.
			heightmap = heightmap.CopyFloats();
			float[] hashmap = new float[heightmap.Length];
			this.Fill(heightmap, hashmap);
			ValueTuple<float[], float[]> result = new ValueTuple<float[], float[]>(heightmap, hashmap);
			return result;
		}

		/// <summary>
		/// One linear congruential step; uint arithmetic wraps modulo 2^32 in the default unchecked
		/// context.
		/// </summary>
		private static uint NextRandom(uint state)
		{
			return (uint)oa.edr(254) * state + (uint)oa.edr(255);
		}

		private void Fill(float[] heightmap, float[] hashmap)
		{
			for (int z = this.minZ; z <= this.maxZ; z += oa.edr(1))
			{
				for (int y = this.minY; y <= this.maxY; y += oa.edr(1))
				{
					for (int x = this.minX; x <= this.maxX; x += oa.edr(1))
					{
						ref FacetCellGrid.Cell cell = ref this.CellAt(x, y, z);
						// Each cell's stream depends only on its coordinates and the seed, so a
						// cell gets the same point however often the grid is built.
						uint state = FacetCellGrid.HashCell(x, y, z) + this.seed;
						state = FacetCellGrid.NextRandom(state);
						// Jitter scales the random displacement. With jitter 0, every point sits
						// at the same fixed spot inside its cell.
						cell.Position.X = (float)x + ((float)(state & oa.edr(238)) * oa.edt(439) - oa.edt(2)) * this.jitterX + oa.edt(2);
						state = FacetCellGrid.NextRandom(state);
						cell.Position.Y = (float)y + ((float)(state & oa.edr(238)) * oa.edt(439) - oa.edt(2)) * this.jitterY + oa.edt(2);
						state = FacetCellGrid.NextRandom(state);
						cell.Position.Z = (float)z + ((float)(state & oa.edr(238)) * oa.edt(439) - oa.edt(2)) * this.jitterZ + oa.edt(2);
						state = FacetCellGrid.NextRandom(state);
						// Taken from a fourth draw so the hash does not depend on the three
						// position draws.
						cell.Hash = (float)(state & oa.edr(238)) * oa.edt(439);
						Vector2 pixel = this.CellToPixel(new Vector2(cell.Position.X, cell.Position.Y));
						// Margin cells project outside the image, so the lookup is clamped to the
						// nearest edge pixel.
						int pixelY = Math.Max(Math.Min((int)pixel.Y, this.resolution - oa.edr(1)), oa.edr(0));
						int pixelX = Math.Max(Math.Min((int)pixel.X, this.resolution - oa.edr(1)), oa.edr(0));
						// Only points below the input surface become active, so output facets
						// follow the input heightmap.
						if (this.CellToPixel(cell.Position).Z < heightmap[pixelY * this.resolution + pixelX])
						{
							cell.Active = true;
						}
						else
						{
							cell.Active = false;
						}
					}
				}
			}

			// This pass must follow the serial one, because it reads every cell's position and
			// Active flag. Each row writes only its own slice of the two arrays.
			Parallel.For(oa.edr(0), this.resolution, delegate(int row)
			{
				for (int column = oa.edr(0); column < this.resolution; column += oa.edr(1))
				{
					Vector2 pixelPosition = new Vector2((float)column, (float)row);
					Vector2 cellPosition = this.PixelToCell(pixelPosition);
					int cellX = (int)cellPosition.X;
					int cellY = (int)cellPosition.Y;
					float top = oa.edt(0);
					float hash = oa.edt(0);
					// Combined with the inner neighbour loop, this reaches two cells beyond the
					// pixel's own cell on each side.
					for (int cz = this.maxZ - oa.edr(3); cz >= this.minZ + oa.edr(1); cz -= oa.edr(1))
					{
						for (int cy = cellY - oa.edr(1); cy <= cellY + oa.edr(1); cy += oa.edr(1))
						{
							for (int cx = cellX - oa.edr(1); cx <= cellX + oa.edr(1); cx += oa.edr(1))
							{
								ref FacetCellGrid.Cell current = ref this.CellAt(cx, cy, cz);
								if (current.Active)
								{
									float upper = oa.edt(434);
									float lower = oa.edt(0);
									bool clipped = false;
									// Each of the 26 neighbours contributes the plane halfway
									// between the two points, moved along the normal by offset.
									// Together these planes bound the current cell's convex
									// region.
									for (int nz = cz - oa.edr(1); nz <= cz + oa.edr(1) && !clipped; nz += oa.edr(1))
									{
										for (int ny = cy - oa.edr(1); ny <= cy + oa.edr(1) && !clipped; ny += oa.edr(1))
										{
											for (int nx = cx - oa.edr(1); nx <= cx + oa.edr(1) && !clipped; nx += oa.edr(1))
											{
												if (nx != cx || ny != cy || nz != cz)
												{
													ref FacetCellGrid.Cell neighbour = ref this.CellAt(nx, ny, nz);
													Vector3 normal = Vector3.Normalize(neighbour.Position - current.Position);
													Vector3 planePoint = (neighbour.Position + current.Position) * oa.edt(2) - normal * this.offset;
													float planeHeight = FacetCellGrid.PlaneHeightAt(normal, planePoint, cellPosition);
													// PlaneHeightAt returns cell units, so the height is
													// converted to the heightmap's Z units.
													planeHeight *= this.cellToPixel.Z;
													// A neighbour above caps the region from above; a
													// neighbour below or level bounds it from below.
													if (normal.Z > oa.edt(0))
													{
														upper = Math.Min(upper, planeHeight);
													}
													else
													{
														lower = Math.Max(lower, planeHeight);
													}
													// Once the lower bound passes the upper one, the
													// vertical line misses this cell's region, and the
													// remaining neighbours are skipped.
													if (lower > upper)
													{
														clipped = true;
													}
												}
											}
										}
									}
									// Among cells the line passes through, the highest top wins,
									// along with that cell's hash.
									if (!clipped && upper > top)
									{
										top = upper;
										hash = current.Hash;
									}
								}
							}
						}
					}
					heightmap[row * this.resolution + column] = top;
					hashmap[row * this.resolution + column] = hash;
				}
			});
		}

		/// <summary>
		/// Solves normal·(p − point) = 0 for p.Z. Example: normal (0, 0, 1) gives point.Z at every
		/// position.
		/// </summary>
		private static float PlaneHeightAt(Vector3 normal, Vector3 point, Vector2 position)
		{
			return point.Z - (normal.X * (position.X - point.X) + normal.Y * (position.Y - point.Y)) / normal.Z;
		}

		private Vector3 PixelToCell(Vector3 position)
		{
			return position * this.pixelToCell;
		}

		private Vector3 CellToPixel(Vector3 position)
		{
			return position * this.cellToPixel;
		}

		private Vector2 PixelToCell(Vector2 position)
		{
			return position * this.pixelToCell2D;
		}

		private Vector2 CellToPixel(Vector2 position)
		{
			return position * this.cellToPixel2D;
		}

		/// <summary>
		/// Mixes the three coordinates so that neighbouring cells start from unrelated random
		/// states.
		/// </summary>
		private static uint HashCell(int x, int y, int z)
		{
			return (uint)(((oa.edr(252) ^ x) * oa.edr(253) ^ y) * oa.edr(253) ^ z) * (uint)oa.edr(253);
		}

		private int resolution;

		private Vector3 pixelToCell;

		private Vector3 cellToPixel;

		private Vector2 pixelToCell2D;

		private Vector2 cellToPixel2D;

		private int minZ;

		private int maxZ;

		private int minX;

		private int maxX;

		private int minY;

		private int maxY;

		private int sizeX;

		private int sizeY;

		private int sizeZ;

		private uint seed;

		private float jitterX;

		private float jitterY;

		private float jitterZ;

		private float offset;

		private FacetCellGrid.Cell[] cells;

		private struct Cell
		{
			internal bool Active;

			internal Vector3 Position;

			internal float Hash;
		}
	}
}
