/* The GetBounds that ArrayExt.GetExtents calls, held in no file: the box of a mask's set cells (as A/MaskExtensions.GetBounds walks it). */
using Gaea.Engine.Core.Types;

namespace Gaea.Engine.Core
{
    internal static partial class ArrayExt
    {
        /// <summary>
        /// The smallest box holding every true cell, as column/row corners. It starts inverted (top
        /// left at the far corner) so the first set cell pulls both corners onto itself; an all-false
        /// mask returns that inverted box.
        /// </summary>
        internal static ExtentsInt GetBounds(this bool[][] mask)
        {
            var topLeft = new KeyTwo(mask[0].Length, mask.Length);
            var bottomRight = new KeyTwo(0, 0);
            for (int row = 0; row < mask.Length; row++)
            {
                for (int column = 0; column < mask[row].Length; column++)
                {
                    if (!mask[row][column])
                        continue;
                    topLeft.X = System.Math.Min(column, topLeft.X);
                    topLeft.Y = System.Math.Min(row, topLeft.Y);
                    bottomRight.X = System.Math.Max(column, bottomRight.X);
                    bottomRight.Y = System.Math.Max(row, bottomRight.Y);
                }
            }
            return new ExtentsInt(topLeft, bottomRight);
        }
    }
}
