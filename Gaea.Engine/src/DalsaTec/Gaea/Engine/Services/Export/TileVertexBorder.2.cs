using System.Text;

namespace DalsaTec.Gaea.Engine.Services.Export;

/// <summary>
/// Expands tiled maps by adding the border that will be trimmed off as a separate step later.<br />
/// Handles the seam mismatches caused by processing each tile at the same resolution.
/// </summary>
public static class TileVertexBorder
{
    /// <summary>
    /// Position-and-map record with value equality over all four members, so two tiles are equal
    /// only when X, Y, the map reference comparison and the filename all match.
    /// </summary>
    public readonly struct Tile(int X, int Y, Map Map, string filename) : IEquatable<Tile>
    {
        private readonly int _X = X;
        private readonly int _Y = Y;
        private readonly Map _Map = Map;
        private readonly string _filename = filename;
        public int X { get => _X; init => _X = value; }
        public int Y { get => _Y; init => _Y = value; }
        public Map Map { get => _Map; init => _Map = value; }
        public string filename { get => _filename; init => _filename = value; }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Tile)}");
            sb.Append($" {{ ");
            if (PrintMembers(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append($"{nameof(X)} = {X.ToString()}");
            builder.Append($", {nameof(Y)} = {Y.ToString()}");
            builder.Append($", {nameof(Map)} = {(object)Map}");
            builder.Append($", {nameof(filename)} = {(object)filename}");
            return true;
        }

        public static bool operator !=(Tile left, Tile right) => !(left == right);

        public static bool operator ==(Tile left, Tile right) => left.Equals(right);

        /// <summary>
        /// Combines the four members in the same order Equals compares them, so equal tiles always
        /// hash alike.
        /// </summary>
        public override int GetHashCode() => (((((EqualityComparer<int>.Default.GetHashCode(_X) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(_Y)) * -1521134295) + EqualityComparer<Map>.Default.GetHashCode(_Map)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(_filename);

        public override bool Equals(object obj) => obj is Tile tile && Equals(tile);

        public bool Equals(Tile other) => EqualityComparer<int>.Default.Equals(_X, other._X) && EqualityComparer<int>.Default.Equals(_Y, other._Y) && EqualityComparer<Map>.Default.Equals(_Map, other._Map) && EqualityComparer<string>.Default.Equals(_filename, other._filename);

        public void Deconstruct(out int X, out int Y, out Map Map, out string filename)
        {
            X = this.X;
            Y = this.Y;
            Map = this.Map;
            filename = this.filename;
        }
    }

    /// <summary>
    /// Expands a sequence of same-resolution tiles by adding a border of <paramref name="stripSize"/> (default = 1) pixel(s) on the right and bottom edges.<br />
    /// This border contains pixel data copied from the neighboring tile that will shrunk off later during output resizing.<br />
    /// The order of the expanded tiles is preserved as the order of the original tiles.
    /// </summary>
    /// <param name="tiles">A tile sequence that all share the same resolution.</param>
    /// <param name="tilesPerDimension">How many tiles wide/high this tileset is</param>
    /// <param name="stripSize">Border width (default 1).</param>
    /// <returns>Expanded tiles in the same order as <paramref name="tiles"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="tiles"/> or a tile’s map is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Invalid tile indices, non-positive tile count or invalid strip size.</exception>
    /// <exception cref="ArgumentException">Duplicate tile index or mismatched map resolution.</exception>
    /// <remarks>
    /// Uses the right, bottom and bottom-right neighbors of each tile.
    /// </remarks>
    public static IReadOnlyList<(Map ExpandedMap, Tile ContainingTile)> Expand(IReadOnlyList<Tile> tiles, int tilesPerDimension, int stripSize = 1)
    {
        // Validation runs over the whole sequence before any expansion, so a bad tile anywhere
        // fails the call with no partial output.
        ArgumentNullException.ThrowIfNull(tiles);

        List<(Map ExpandedMap, Tile ContainingTile)> expandedList = [];
        if (tilesPerDimension <= 0)
            throw new ArgumentOutOfRangeException(nameof(tilesPerDimension));

        // Index tiles by grid position for neighbor lookup
        var byIndex = new Dictionary<(int X, int Y), Map>(tiles.Count);

        // Validate inputs and fill the index
        foreach (Tile tile in tiles)
        {
            ArgumentNullException.ThrowIfNull(tile.Map);
            ValidateStripArgs(tile.Map, stripSize);

            if (tile.X < 0 || tile.X >= tilesPerDimension)
                throw new ArgumentOutOfRangeException(nameof(tiles), $"Tile X '{tile.X}' is outside [0, tilesPerDimension - 1].");
            if (tile.Y < 0 || tile.Y >= tilesPerDimension)
                throw new ArgumentOutOfRangeException(nameof(tiles), $"Tile Y '{tile.Y}' is outside [0, tilesPerDimension - 1].");

            // A second tile at the same grid position would make neighbor lookup ambiguous, so
            // duplicates are rejected rather than overwritten.
            if (!byIndex.TryAdd((tile.X, tile.Y), tile.Map))
                throw new ArgumentException($"Duplicate tile index (X={tile.X}, Y={tile.Y}).", nameof(tiles));
        }

        // Iterates the input list, not the dictionary, so output order always matches input order.
        for (int i = 0; i < tiles.Count; i++)
        {
            Tile tile = tiles[i];

            // Try to get (optional) neighbors with bounds checks (missing → null)
            byIndex.TryGetValue((tile.X + 1, tile.Y), out Map right);
            // Missing neighbors, including those past the last row or column, leave the out value
            // null, which selects the fallback copy in the single-map overload.
            byIndex.TryGetValue((tile.X, tile.Y + 1), out Map bottom);
            // Grid edges have no neighbor here, so the outermost tiles always repeat their own
            // edge pixels.
            byIndex.TryGetValue((tile.X + 1, tile.Y + 1), out Map bottomRight);

            expandedList.Add((Expand(tile.Map, stripSize, right, bottom, bottomRight), tile));
        }

        return expandedList;
    }

    /// <summary>
    /// Expands a single map by adding a bottom and right border strip with data copied from the relevant neighbors.
    /// </summary>
    /// <param name="source">Primary source map.</param>
    /// <param name="stripSize">Integer strip size to expand the map by.</param>
    /// <param name="right">Neighboring map to be used for right side border data.</param>
    /// <param name="bottom">Neighboring map to be used for bottom side border data.</param>
    /// <param name="bottomRight">Neighboring map to be used for bottom right corner border data.</param>
    public static Map Expand(Map source, int stripSize = 1, Map? right = null, Map? bottom = null, Map? bottomRight = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        int res = source.Resolution.X;
        int res2 = source.Resolution.Y;

        // Validate inputs
        ValidateStripArgs(source, stripSize);
        // The source is checked against its own resolution too, which also ensures its buffer
        // holds at least res*res2 values.
        ValidateShape(source, res, res2, nameof(source));
        if (right != null) ValidateShape(right, res, res2, nameof(right));
        if (bottom != null) ValidateShape(bottom, res, res2, nameof(bottom));
        if (bottomRight != null) ValidateShape(bottomRight, res, res2, nameof(bottomRight));

        // Compute expanded size (throw if overflow)
        int newRes = checked(res + stripSize);
        // For example, a 1024x1024 tile with stripSize 1 becomes 1025x1025.
        int newRes2 = checked(res2 + stripSize);

        // Create expanded map
        var expanded = new Map(new Resolution(newRes, newRes2), 1);

        // 1) Copy original into the top-left
        CopyCenter(source, expanded, res, res2, newRes);

        // 2) Right edge (falls back to the source's own edge if missing)
        CopyHorizontalEdge(source, right, expanded, stripSize, res, res2, newRes);

        // 3) Bottom edge (falls back to the source's own edge if missing)
        CopyVerticalEdge(source, bottom, expanded, stripSize, res, res2, newRes);

        // 4) Bottom-right corner
        CopyCorner(source, right, bottom, bottomRight, expanded, stripSize, res, res2, newRes);

        return expanded;
    }

    private static void CopyCenter(Map source, Map dest, int oldResX, int oldResY, int newResX)
    {
        // Row-by-row copy: source (oldResX x oldResY) -> dest top-left
        for (int y = 0; y < oldResY; y++)
        {
            // Source rows are res wide and destination rows newRes wide, so each row starts at a
            // different offset; a single block copy would skew rows.
            Array.Copy(source.Data, y * oldResX, dest.Data, y * newResX, oldResX);
        }
    }

    private static void CopyHorizontalEdge(Map source, Map? right, Map dest, int stripSize, int oldResX, int oldResY, int newResX)
    {
        // Use right map if present; otherwise repeat the right edge of source
        float[] sourceData = right?.Data ?? source.Data;
        // Without a right neighbor, the last stripSize columns of the source are repeated, e.g.
        // column 1023 for res 1024 and stripSize 1.
        int sourceColumn = right != null ? 0 : (oldResX - stripSize);

        for (int y = 0; y < oldResY; y++)
        {
            int sourceOff = (y * oldResX) + sourceColumn;
            // Writes into columns res to res+stripSize-1 of each original row.
            int destOff = (y * newResX) + oldResX; // column right after old width

            Array.Copy(sourceData, sourceOff, dest.Data, destOff, stripSize);
        }
    }

    private static void CopyVerticalEdge(Map source, Map? bottom, Map dest, int stripSize, int oldResX, int oldResY, int newResX)
    {
        // Use bottom map if present; otherwise repeat the bottom edge of source
        float[] sourceData = bottom?.Data ?? source.Data;
        // Without a bottom neighbor, the last stripSize rows of the source are repeated.
        int sourceRow = bottom != null ? 0 : (oldResY - stripSize);

        for (int y = 0; y < stripSize; y++)
        {
            int sourceOff = (sourceRow + y) * oldResX;
            int destOff = (oldResY + y) * newResX;

            // Copies only res values per row; the corner columns beyond res are filled later by
            // CopyCorner.
            Array.Copy(sourceData, sourceOff, dest.Data, destOff, oldResX);
        }
    }

    private static void CopyCorner(Map source, Map? right, Map? bottom, Map? bottomRight, Map dest, int stripSize, int oldResX, int oldResY, int newResX)
    {
        Map sourceMap;
        int sourceColumn, sourceRow;

        // Priority is diagonal, then bottom, then right, then source, so the corner stays
        // consistent with whichever neighbor data exists.
        if (bottomRight != null)
        {
            sourceMap = bottomRight;
            sourceColumn = 0;   // top-left block of the diagonal neighbor
            sourceRow = 0;
        }
        else if (bottom != null)
        {
            sourceMap = bottom;
            // Uses the bottom neighbor's top-right block, which lies directly below the source's
            // right edge.
            sourceColumn = oldResX - stripSize;   // top-right block of the bottom neighbor
            sourceRow = 0;
        }
        else if (right != null)
        {
            sourceMap = right;
            sourceColumn = 0;   // bottom-left block of the right neighbor
            // Uses the right neighbor's bottom-left block, which lies directly beside the source's
            // bottom edge.
            sourceRow = oldResY - stripSize;
        }
        else
        {
            sourceMap = source;
            sourceColumn = oldResX - stripSize;
            sourceRow = oldResY - stripSize;
        }

        for (int y = 0; y < stripSize; y++)
        {
            int srcOff = ((sourceRow + y) * oldResX) + sourceColumn; // read from the selected corner block
            int dstOff = ((oldResY + y) * newResX) + oldResX; // dest bottom-right strip
            Array.Copy(sourceMap.Data, srcOff, dest.Data, dstOff, stripSize);
        }
    }

    private static void ValidateStripArgs(Map a, int stripSize)
    {
        // stripSize must be at least 1.
        if (stripSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(stripSize), "Strip size must be greater than 1.");
        // Requires stripSize below both dimensions, so the fallback offsets res - stripSize are
        // always positive.
        if (stripSize >= a.Resolution.X || stripSize >= a.Resolution.Y)
            throw new ArgumentOutOfRangeException(nameof(stripSize), $"Strip Border is larger than or equal to the input tile resolution {a.Resolution}.");
    }

    private static void ValidateShape(Map a, int expectedResX, int expectedResY, string paramName)
    {
        if (a.Resolution.X != expectedResX || a.Resolution.Y != expectedResY)
            throw new ArgumentException($"Tile resolution {expectedResX}x{expectedResY} does not match this tile's resolution {a.Resolution}.", paramName);
        // checked keeps an overflowing product from yielding a small or negative size that would
        // pass the length test.
        int needed = checked(expectedResX * expectedResY);
        if (a.Data.Length < needed)
            throw new ArgumentException($"Tile buffer ({a.Data.Length} are smaller than required ({needed}).", paramName);
    }
}
