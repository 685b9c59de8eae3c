using DalsaTec.Gaea.Engine;

internal static partial class LightingBaker
{
    private sealed partial class ExpandContext
    {
        /// <summary>Writes row y of the four-channel map as BGRA bytes (each value times Seed, 255).</summary>
        public void ExpandRow(int y)
        {
            int width = Source.Resolution.X;
            var target = Target.Data;
            for (int x = 0; x < width; x++)
            {
                int i = y * width + x, o = i * 4;
                target[o] = ToByte(Source[2].Data[i]);
                target[o + 1] = ToByte(Source[1].Data[i]);
                target[o + 2] = ToByte(Source[0].Data[i]);
                target[o + 3] = ToByte(Source[3].Data[i]);
            }
        }

        private byte ToByte(float v) => (byte)Math.Clamp(v * Seed[0], 0f, 255f);
    }

    private sealed partial class CollapseContext
    {
        /// <summary>Writes row y of the one-channel map as grey BGRA bytes with full alpha.</summary>
        public void CollapseRow(int y)
        {
            int width = Source.Resolution.X;
            var target = Target.Data;
            for (int x = 0; x < width; x++)
            {
                int i = y * width + x, o = i * 4;
                byte v = (byte)Math.Clamp(Source.Data[i] * Seed[0], 0f, 255f);
                target[o] = target[o + 1] = target[o + 2] = v;
                target[o + 3] = 255;
            }
        }
    }
}
