/*
 * Color extension and helper methods that clamp channels in place, turn 0–1 float channels into
 * 0–255 bytes, and parse a loose hex string into a Color. FromHex first strips non-hex characters,
 * then trims or zero-pads the rest to a supported length. It then reads red, green and blue from
 * fixed positions and scales each byte back to 0–1.
 */
using DalsaTec.Gaea.Engine;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine.Utilities
{
    public static class ColorHelper
    {
        /// <summary>
        /// Upper bounds are applied before lower ones, so if min exceeds max a channel above max
        /// ends at min; for example min 0.8, max 0.5 and R 0.9 gives 0.5 and then 0.8.
        /// </summary>
        public static void Clamp(this Color color, float min = 0.0f, float max = 1.0f)
        {
            if (color.R > max) { color.R = max; }
            if (color.G > max) { color.G = max; }
            if (color.B > max) { color.B = max; }
            if (color.R < min) { color.R = min; }
            if (color.G < min) { color.G = min; }
            if (color.B < min) { color.B = min; }
        }

        /// <summary>
        /// Each channel is multiplied by 255 and truncated by the cast, so 1.0 gives 255 and 0.5
        /// gives 127 (from 127.5).
        /// </summary>
        public static byte[] ToBytes(this Color color)
        {
            return new byte[3]
            {
                (byte)(255 * color.R),
                (byte)(255 * color.G),
                (byte)(255 * color.B)
            };
        }

        public static Color FromHex(string hex)
        {
            string text = hex;
            // Any character outside 0-9, A-F and a-f is removed, so #ff8000 becomes ff8000; i is
            // stepped back so the character shifted into position i is checked too.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if ((c < '0' || c > '9') && (c < 'A' || c > 'F') && (c < 'a' || c > 'f'))
                {
                    text = text.Remove(i, 1);
                    i--;
                }
            }
            if (text.Length > 8)
            {
                text = text.Substring(0, 8);
            }
            // Zeros are appended until the length is 3, 4, 6 or 8, so 12345 becomes 123450 and a
            // one- or two-digit string is padded to three digits.
            while (text.Length <= 8 && text.Length != 3 && text.Length != 4 && text.Length != 6 && text.Length != 8)
            {
                text += "0";
            }
            string text2 = text;
            byte b = 0;
            byte b2 = 0;
            byte b3 = 0;
            switch (text2.Length)
            {
                // Shorthand digits are doubled, so F80 gives 0xFF, 0x88 and 0x00.
                case 3:
                    b = byte.Parse(text2.Substring(0, 1) + text2.Substring(0, 1), System.Globalization.NumberStyles.HexNumber);
                    b2 = byte.Parse(text2.Substring(1, 1) + text2.Substring(1, 1), System.Globalization.NumberStyles.HexNumber);
                    b3 = byte.Parse(text2.Substring(2, 1) + text2.Substring(2, 1), System.Globalization.NumberStyles.HexNumber);
                    break;
                // The first of four digits is skipped, and the other three are doubled as in the
                // three-digit case.
                case 4:
                    b = byte.Parse(text2.Substring(1, 1) + text2.Substring(1, 1), System.Globalization.NumberStyles.HexNumber);
                    b2 = byte.Parse(text2.Substring(2, 1) + text2.Substring(2, 1), System.Globalization.NumberStyles.HexNumber);
                    b3 = byte.Parse(text2.Substring(3, 1) + text2.Substring(3, 1), System.Globalization.NumberStyles.HexNumber);
                    break;
                case 6:
                    b = byte.Parse(text2.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                    b2 = byte.Parse(text2.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                    b3 = byte.Parse(text2.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                    break;
                // The first two of eight digits are skipped; red, green and blue come from
                // positions 2, 4 and 6.
                case 8:
                    b = byte.Parse(text2.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                    b2 = byte.Parse(text2.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                    b3 = byte.Parse(text2.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
                    break;
            }
            // Bytes are scaled back to 0–1, so FF8000 yields about (1, 0.502, 0).
            return new Color((float)(int)b / 255f, (float)(int)b2 / 255f, (float)(int)b3 / 255f);
        }
    }
}
