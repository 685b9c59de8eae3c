namespace DalsaTec.Gaea.Engine.Utilities;

public static partial class Transformer
{
    private sealed partial class CopyState
    {
        /// <summary>Copies row y of the current channel from source to result.</summary>
        public void CopyRow(int y)
        {
            int width = source.Resolution.X;
            Array.Copy(source[channel].Data, y * width, result[channel].Data, y * width, width);
        }
    }

    private sealed partial class ReferenceResampleRowWorker
    {
        /// <summary>
        /// Fills row y of the current result channel from the reference channel, each source cell
        /// taking the reference cell its integer per-axis ratio maps it to.
        /// </summary>
        public void ResampleReferenceRow(int y)
        {
            var result = state.result[state.channel].Data;
            int width = state.source.Resolution.X;
            int refWidth = state.reference.Resolution.X;
            int ry = Math.Min(y / Math.Max(state.ratio.Y, 1), state.reference.Resolution.Y - 1);
            for (int x = 0; x < width; x++)
            {
                int rx = Math.Min(x / Math.Max(state.ratio.X, 1), refWidth - 1);
                result[y * width + x] = referenceChannel.Data[ry * refWidth + rx];
            }
        }
    }
}
