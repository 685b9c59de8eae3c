using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.IO;

public static class TileVertexBorder {

	/// <summary>
	/// Expand set of gaea tiles
	/// </summary>
	/// <param name="tiles">A grid of Gaea Tiles.</param>
	/// <param name="tilesPerDimension">Length of width and height dimensions.</param>
	/// <param name="stripSize">Thickness of the strip of the right, bottom and corner edges. Must be positive and smaller than either side.</param>
	/// <returns>List of expanded tiles.</returns>
	/// <exception cref="ArgumentNullException">Argument is null</exception>
	/// <exception cref="ArgumentOutOfRangeException">Invalid arguments</exception>
	/// <exception cref="ArgumentException">Duplicate tiles</exception>
	public static IReadOnlyList<(Map Map, Tile Tile)> Expand(IReadOnlyList<Tile> tiles, int tilesPerDimension, int stripSize = 1) {
		ArgumentNullException.ThrowIfNull(tiles);
		List<(Map Map, Tile Tile)> expanded = [];
		if (tilesPerDimension <= 0)
			throw new ArgumentOutOfRangeException(nameof(tilesPerDimension));
		// All tiles are validated and indexed before any expansion, so an invalid or duplicate
		// tile throws before any map is built.
		Dictionary<(int x, int y), Map> originals = new(tiles.Count);
		foreach (Tile tile in tiles) {
			ArgumentNullException.ThrowIfNull(tile.Map);
			// Each tile is checked against its own resolution, so stripSize must be smaller than
			// every tile's sides.
			ValidateArgs(tile.Map, stripSize);
			if (tile.X < 0 || tile.X >= tilesPerDimension)
				throw new ArgumentOutOfRangeException(nameof(tiles), $"Value {tile.X} exceeds dimensions.");
			if (tile.Y < 0 || tile.Y >= tilesPerDimension)
				throw new ArgumentOutOfRangeException(nameof(tiles), $"Value {tile.Y} exceeds dimensions.");
			if (!originals.TryAdd((tile.X, tile.Y), tile.Map))
				throw new ArgumentException($"Tile at ({tile.X},{tile.Y}) already included!", nameof(tiles));
		}

		for (int i = 0; i < tiles.Count; i++) {
			Tile tile = tiles[i];
			// Lookups past the grid edge or for absent tiles leave the neighbour null, which falls
			// back to the tile's own edge.
			originals.TryGetValue((tile.X + 1, tile.Y), out Map? right);
			originals.TryGetValue((tile.X, tile.Y + 1), out Map? bottom);
			originals.TryGetValue((tile.X + 1, tile.Y + 1), out Map? bottomRight);
			// Neighbour sizes are checked only inside the per-map Expand, so tiles of differing
			// resolution throw here. Results keep the input order, and an empty list gives an
			// empty result.
			expanded.Add((Expand(tile.Map, stripSize, right, bottom, bottomRight), tile));
		}
		return expanded;
	}

	public readonly record struct Tile(int X, int Y, Map Map, string filename);

	/// <summary>
	/// Expands a map with a border strip taken from its neighbours.
	/// </summary>
	/// <param name="source">The heightmap from Gaea.</param>
	/// <param name="stripSize"> Thickness of the strip of the right, bottom and corner edges. Must be positive and smaller than either side. </param>
	/// <param name="right">Map to the right of the source. Optional.</param>
	/// <param name="bottom">Map below the source. Optional.</param>
	/// <param name="bottomRight">Map to the bottom right of the source. Optional.</param>
	/// <returns>An output map of size of source dimension plus stripSize, containing border data.</returns>
	public static Map Expand(Map source, int stripSize = 1, Map? right = null, Map? bottom = null, Map? bottomRight = null) {
		ArgumentNullException.ThrowIfNull(source);
		int width = source.Resolution.X;
		int height = source.Resolution.Y;
		ValidateArgs(source, stripSize);
		ValidateArgs(source, width, height, nameof(source));
		if (right is not null)
			ValidateArgs(right, width, height, nameof(right));
		if (bottom is not null)
			ValidateArgs(bottom, width, height, nameof(bottom));
		if (bottomRight is not null)
			ValidateArgs(bottomRight, width, height, nameof(bottomRight));
		// The output is row-major with stride outputWidth. A 4x4 source with stripSize 1 gives a
		// 5x5 map whose row i starts at index i * 5. Overflow throws OverflowException.
		int outputWidth = checked(width + stripSize);
		int outputHeight = checked(height + stripSize);
		Map output = new(new Resolution(outputWidth, outputHeight), 1);
		FillMain(source, output, width, height, outputWidth);
		FillRight(source, right, output, stripSize, width, height, outputWidth);
		FillBottom(source, bottom, output, stripSize, width, height, outputWidth);
		FillCorner(source, right, bottom, bottomRight, output, stripSize, width, height, outputWidth);
		return output;
	}

	private static void FillMain(Map source, Map output, int width, int height, int outputWidth) {
		for (int i = 0; i < height; i++)
			Array.Copy(source.Data, i * width, output.Data, i * outputWidth, width);
	}

	private static void FillRight(Map source, Map? right, Map output, int stripSize, int width, int height, int outputWidth) {
		float[] strip = right is null ? source.Data : right.Data;
		// Without a right neighbour, the source's last stripSize columns are repeated in the same
		// order. For example, width 4 with stripSize 2 copies columns 2..3 into output columns
		// 4..5.
		int offset = right is not null ? 0 : width - stripSize;
		for (int i = 0; i < height; i++) {
			int sourceIndex = i * width + offset;
			int destinationIndex = i * outputWidth + width;
			Array.Copy(strip, sourceIndex, output.Data, destinationIndex, stripSize);
		}
	}

	private static void FillBottom(Map source, Map? bottom, Map output, int stripSize, int width, int height, int outputWidth) {
		float[] strip = bottom is not null ? bottom.Data : source.Data;
		// Without a bottom neighbour, the source's last stripSize rows are repeated, starting at
		// row height - stripSize.
		int offset = bottom is not null ? 0 : height - stripSize;
		for (int i = 0; i < stripSize; i++) {
			int sourceIndex = (offset + i) * width;
			int destinationIndex = (height + i) * outputWidth;
			Array.Copy(strip, sourceIndex, output.Data, destinationIndex, width);
		}
	}

	/// <summary>
	/// The corner block comes from the diagonal tile's top-left block first. Failing that, it takes
	/// the bottom tile's top-right block, then the right tile's bottom-left block, then the
	/// source's own bottom-right block, so the corner stays continuous with whichever strip a
	/// neighbour supplied.
	/// </summary>
	private static void FillCorner(Map source, Map? right, Map? bottom, Map? bottomRight, Map output, int stripSize, int width, int height, int outputWidth) {
		if (bottomRight is not null) {
			FillFromMap(bottomRight, 0, 0, stripSize, output, stripSize, width, height, outputWidth);
		} else if (bottom is not null) {
			FillFromMap(bottom, 0, width - stripSize, stripSize, output, stripSize, width, height, outputWidth);
		} else if (right is not null) {
			FillFromMap(right, height - stripSize, 0, stripSize, output, stripSize, width, height, outputWidth);
		} else {
			FillFromMap(source, height - stripSize, width - stripSize, stripSize, output, stripSize, width, height, outputWidth);
		}
	}

	/// <summary>
	/// offsetI and offsetJ give the row and column of the block's top-left corner in source. The
	/// block lands at output row height, column width.
	/// </summary>
	private static void FillFromMap(Map source, int offsetI, int offsetJ, int stripSize, Map output, int stripSize1, int width, int height, int outputWidth) {
		for (int i = 0; i < stripSize; i++) {
			int sourceIndex = (offsetI + i) * width + offsetJ;
			int destinationIndex = (height + i) * outputWidth + width;
			Array.Copy(source.Data, sourceIndex, output.Data, destinationIndex, stripSize);
		}
	}

	private static void ValidateArgs(Map map, int stripSize) {
		if (stripSize <= 0)
			throw new ArgumentOutOfRangeException(nameof(stripSize), "Must be larger than 1");
		if (stripSize >= map.Resolution.X || stripSize >= map.Resolution.Y) // strip size should not exceed either dimension
			throw new ArgumentOutOfRangeException(nameof(stripSize), $"Must be smaller than both dimensions {map.Resolution}");
	}

	private static void ValidateArgs(Map map, int width, int height, string paramName) {
		if (map.Resolution.X != width || map.Resolution.Y != height)
			throw new ArgumentException($"Map should be {width}x{height}, but is {map.Resolution}", paramName);
		int total = checked(width * height);
		// Data may be longer than width * height, and only the first total entries are read. Fewer
		// entries would make the row copies run past the array.
		if (map.Data.Length < total)
			throw new ArgumentException($"Map contains {map.Data.Length} entries, but should contain {total}", paramName);
	}
}
