/*
 * Builds enlarged single-channel copies of tile maps whose extra right and bottom bands repeat the
 * first rows and columns of neighbouring tiles. The list overload checks every tile and indexes
 * them by grid coordinate. It then looks up each tile's right, lower and diagonal neighbour and
 * hands them to the map overload. That overload allocates the larger map and fills it in a fixed
 * order: the tile itself, the right band, the bottom band, then the corner. Each band falls back
 * to the tile's own edge when a neighbour is absent.
 */
using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine.Services.Export;

/// <summary>
/// Expands tiled height maps with vertices overlapping neighbor tiles.
/// </summary>
/// <remarks>
/// Adjacent tiles share the same vertices. The last row/column of tile A matches
/// the first row/column of neighbor tile B. Each output tile adds a border of stripSize rows and
/// columns so geometry export can generate closed normals across tile seams.
/// </remarks>
public static class TileVertexBorder
{
    /// <summary>
    /// Identifies one tile rendered at the original terrain resolution.
    /// </summary>
    /// <param name="X">Zero-based column index.</param>
    /// <param name="Y">Zero-based row index.</param>
    /// <param name="Map">Source map rendered for the tile.</param>
    /// <param name="filename">Image path associated with the tile.</param>
    public readonly record struct Tile(int X, int Y, Map Map, string filename);

    /// <summary>
    /// Expands every input tile with the neighboring tiles needed for overlapping geometry.
    /// </summary>
    /// <param name="tiles">Tiles covering a square grid exactly once.</param>
    /// <param name="tilesPerDimension">Number of columns and rows in the tile grid.</param>
    /// <param name="stripSize">Width and height in pixels of the appended tile border.</param>
    /// <returns>
    /// Expanded maps, in input-tile order, paired with the tile records unchanged so callers
    /// can reconstruct the exporter file structure.
    /// </returns>
    public static IReadOnlyList<(Map Map,Tile Tile)> Expand(IReadOnlyList<Tile> tiles, int tilesPerDimension, int stripSize = 1)
    {
        ArgumentNullException.ThrowIfNull(tiles);
        List<(Map Map,Tile Tile)> results = [];

        if (tilesPerDimension <= 0)
            throw new ArgumentOutOfRangeException(nameof(tilesPerDimension));

        // All tiles are validated and indexed before any expansion, so a bad tile anywhere throws
        // before work starts and every neighbour lookup sees the full grid.
        var tileMaps = new Dictionary<(int X, int Y), Map>(tiles.Count);
        foreach (var tile in tiles)
        {
            ArgumentNullException.ThrowIfNull(tile.Map);
            // The strip size is checked against each tile's own resolution, so one undersized tile
            // rejects the whole call.
            ValidateStripSize(tile.Map, stripSize);

            if (tile.X < 0 || tile.X >= tilesPerDimension)
                throw new ArgumentOutOfRangeException(nameof(tiles), $"Tile X coordinate {tile.X} is outside the tile grid.");

            if (tile.Y < 0 || tile.Y >= tilesPerDimension)
                throw new ArgumentOutOfRangeException(nameof(tiles), $"Tile Y coordinate {tile.Y} is outside the tile grid.");

            // TryAdd fails on a coordinate already seen, so two tiles in one cell throw instead of
            // one silently replacing the other.
            if (!tileMaps.TryAdd((tile.X, tile.Y), tile.Map))
                throw new ArgumentException($"Duplicate tile coordinate {tile.X},{tile.Y}.", nameof(tiles));
        }

        for (var i = 0; i < tiles.Count; i++)
        {
            var tile = tiles[i];
            // TryGetValue leaves a neighbour null for cells outside the grid or not supplied, such
            // as the right neighbour of a tile in the last column; the map overload then falls
            // back to the tile's own edge.
            tileMaps.TryGetValue((tile.X + 1, tile.Y), out var right);
            tileMaps.TryGetValue((tile.X, tile.Y + 1), out var bottom);
            tileMaps.TryGetValue((tile.X + 1, tile.Y + 1), out var bottomRight);

            // Results follow input order rather than grid order, because the loop walks the tiles
            // by index.
            results.Add((Expand(tile.Map, stripSize, right, bottom, bottomRight), tile));
        }

        return results;
    }

    /// <summary>
    /// Copies or interpolates border data needed to keep neighboring tile geometry connected.
    /// </summary>
    /// <param name="source">Tile map at the original resolution.</param>
    /// <param name="stripSize">Width and height in pixels of the added right and bottom border.</param>
    /// <param name="right">Tile to the right; when null, the border is derived from <paramref name="source"/>.</param>
    /// <param name="bottom">Tile below; when null, the border is derived from <paramref name="source"/>.</param>
    /// <param name="bottomRight">
    /// Tile diagonal to <paramref name="source"/>. When null, the corner is taken from
    /// <paramref name="bottom"/>, then <paramref name="right"/>, then <paramref name="source"/>.
    /// </param>
    /// <returns>
    /// A map with resolution <c>(Width + stripSize, Height + stripSize)</c> whose first
    /// <c>Width</c> by <c>Height</c> samples match <paramref name="source"/>.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="source"/> is null.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="source"/> or a supplied neighbor does not contain one value per
    /// resolution pixel.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="stripSize"/> is less than 1 or is greater than or equal to either source
    /// dimension.
    /// </exception>
    /// <exception cref="OverflowException">
    /// The expanded dimensions or channel size exceed addressable integer limits.
    /// </exception>
    /// <remarks>
    /// Border data comes from <paramref name="right"/> and <paramref name="bottom"/> when they are
    /// supplied. Missing right or bottom data is derived from <paramref name="source"/>. Each
    /// border band has a thickness of <paramref name="stripSize"/> pixels. The output size is
    /// <c>Width + stripSize</c> by <c>Height + stripSize</c>, with the original data first followed
    /// by the appended border. All slices have equal width across channels.
    /// </remarks>
    public static Map Expand(Map source, int stripSize = 1, Map? right = null, Map? bottom = null, Map? bottomRight = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        var width = source.Resolution.X;
        var height = source.Resolution.Y;

        ValidateStripSize(source, stripSize);
        // The source and every neighbour must have exactly the source's size, because every copy
        // step below indexes all maps with the source width.
        ValidateDimensions(source, width, height, nameof(source));

        if (right is not null)
            ValidateDimensions(right, width, height, nameof(right));

        if (bottom is not null)
            ValidateDimensions(bottom, width, height, nameof(bottom));

        if (bottomRight is not null)
            ValidateDimensions(bottomRight, width, height, nameof(bottomRight));

        // checked turns an int overflow of the enlarged size into OverflowException. For a 4 by 4
        // tile with stripSize 1, the result is 5 by 5, with 25 samples.
        var expandedWidth = checked(width + stripSize);
        var expandedHeight = checked(height + stripSize);
        // The result always has one channel, and every copy below treats Data as a single
        // row-major plane.
        var result = new Map(new Resolution(expandedWidth, expandedHeight), 1);

        // copy in existing data
        CopyMain(source, result, width, height, expandedWidth);

        // for connected meshes, we want to create a strip of overlapping vertices.  If the user doesn't define another 
        // tile, grab the edge vertices from the tile they supplied.

        // right margin for face export
        CopyRight(source, right, result, stripSize, width, height, expandedWidth);

        // bottom margin for face export
        CopyBottom(source, bottom, result, stripSize, width, height, expandedWidth);

        // bottom/right corner for face export
        CopyBottomRight(source, right, bottom, bottomRight, result, stripSize, width, height, expandedWidth);

        return result;
    }

    private static void CopyMain(Map source, Map result, int width, int height, int expandedWidth)
    {
        // Rows are copied one at a time because the row stride changes from width to
        // expandedWidth; with width 4 and expandedWidth 5, source row 2 starts at index 8 and
        // lands at index 10.
        for (var y = 0; y < height; y++)
        {
            Array.Copy(source.Data, y * width, result.Data, y * expandedWidth, width);
        }
    }
    
    private static void CopyRight(Map source, Map? right, Map result, int stripSize, int width, int height, int expandedWidth)
    {
        var src = right?.Data ?? source.Data;
        // A right neighbour supplies its first stripSize columns, which are the shared seam
        // vertices; without one, the source's last stripSize columns are repeated. For width 4 and
        // stripSize 1, that is column 0 of the neighbour or column 3 of the source, written to
        // column 4 of each result row.
        var sourceColumn = right is not null ? 0 : width - stripSize;
            
        for (var y = 0; y < height; y++)
        {
            var sourceStart = y * width + sourceColumn;
            var destinationStart = y * expandedWidth + width;
            Array.Copy(src, sourceStart, result.Data, destinationStart, stripSize);
        }
    }
        
    private static void CopyBottom(Map source, Map? bottom, Map result, int stripSize, int width, int height, int expandedWidth)
    {
        var src = bottom?.Data ?? source.Data;
        // The bottom band likewise takes the neighbour's first stripSize rows or the source's last
        // ones. Each full row of width samples lands in result row height plus y, starting at
        // column 0.
        var sourceRow = bottom is not null ? 0 : height - stripSize;

        for (var y = 0; y < stripSize; y++)
        {
            var sourceStart = (sourceRow + y) * width;
            var destinationStart = (height + y) * expandedWidth;
            Array.Copy(src, sourceStart, result.Data, destinationStart, width);
        }
    }

    /// <summary>
    /// Fills the stripSize square in the lower right corner. The diagonal tile gives its top-left
    /// corner; failing that, the lower tile's top-right corner is used, then the right tile's
    /// bottom-left corner, then the source's own bottom-right corner. Each choice is the block of
    /// that map nearest the diagonal cell.
    /// </summary>
    private static void CopyBottomRight(Map source,Map? right, Map? bottom, Map? bottomRight,
        Map result, int stripSize, int width, int height, int expandedWidth)
    {
        Map src;
        int sourceColumn;
        int sourceRow;

        if (bottomRight is not null)
        {
            src = bottomRight;
            sourceColumn = 0;
            sourceRow = 0;
        }
        else if (bottom is not null)
        {
            src = bottom;
            sourceColumn = width - stripSize;
            sourceRow = 0;
        }
        else if (right is not null)
        {
            src = right;
            sourceColumn = 0;
            sourceRow = height - stripSize;
        }
        else
        {
            src = source;
            sourceColumn = width - stripSize;
            sourceRow = height - stripSize;
        }

        // With width and height 4 and stripSize 1, the single corner sample lands at (4 + 0) * 5 +
        // 4 = 24, the last slot of the 25-sample result.
        for (var y = 0; y < stripSize; y++)
        {
            var sourceStart = (sourceRow + y) * width + sourceColumn;
            var destinationStart = (height + y) * expandedWidth + width;
            Array.Copy(src.Data, sourceStart, result.Data, destinationStart, stripSize);
        }
    }
    
    private static void ValidateStripSize(Map map, int stripSize)
    {
        if (stripSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(stripSize), "Strip size must be a value greater than 0.");

        // Keeping stripSize below both dimensions keeps width - stripSize and height - stripSize
        // at least 1, so the fallback source column and row never go negative.
        if (stripSize >= map.Resolution.X || stripSize >= map.Resolution.Y)
            throw new ArgumentOutOfRangeException(nameof(stripSize), $"Strip size must be less than map resolution {map.Resolution}.");
    }
    
    private static void ValidateDimensions(Map map, int width, int height, string parameterName)
    {
        if (map.Resolution.X != width || map.Resolution.Y != height)
            throw new ArgumentException($"Expected map resolution {width}x{height} but received {map.Resolution}.", parameterName);

        // checked throws OverflowException when width times height exceeds the int range. Data
        // longer than expected is accepted, and its extra values are never read.
        var expectedLength = checked(width * height);
        if (map.Data.Length < expectedLength)
            throw new ArgumentException($"Map contains {map.Data.Length} values but at least {expectedLength} were expected.", parameterName);
    }
}
