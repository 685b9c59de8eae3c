/*
 * Scatters stamps and rock shapes onto height maps. Bomb draws stamp maps at random or grid
 * positions from GetGridPositions, with random size, rotation and height. It can avoid cells where
 * an inhibit map is 0.5 or more, then adds the result to the input. RenderRockColored raises a
 * heightmap around one cast's position and marks raised cells in the rock map and a color index.
 * It reads the static warpfield and Session.Terrain and gets local base height and slope from
 * MeasureArea. Randomness comes from XorShift64Star generators seeded per call, so the order of
 * draws fixes the output for a seed.
 */
using System.Numerics;


using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;

using DalsaTec.Gaea.Nodes.Core;


namespace DalsaTec.Gaea.Nodes
{
    internal static class Scatters
    {
        /// <summary>
        /// Warp maps read by RenderRockColored; they must be set before rendering, and each must
        /// exceed 170 pixels along the axis its window offset is drawn from.
        /// </summary>
        internal static Warpfield warpfield;

        // A map of ones faded to zero over width (fraction of the map) at the borders.
        private static Map FalloffMap(Resolution resolution, float width) => new Map(resolution, 1, 1f).Falloff(width);

        /// <summary>
        /// Each iteration draws a stamp, an optional reposition, a height, a size and a rotation
        /// from one generator, then blends the stamp into a zeroed target that is finally added to
        /// data.
        /// </summary>
        internal static Map Bomb(Map data, List<Map> stamps, Map inhibit = null, int Iterations = 50, float Multiplier = 1f, float SizeMin = 0.2f, float SizeMax = 0.6f, float SizeDistribution = 0.0f, float RotationMin = 0f, float RotationMax = 1f, bool MaintainProportions = true, bool VariableHeight = false, float HeightMin = 0.8f, float HeightMax = 1f, bool FadeEdges = false, int Seed = 0, float Density = 0.5f, float Jitter = 0.0f, BombDistribution Distribution = BombDistribution.Random, BombBlendMode BlendMode = BombBlendMode.Max, ResizeQuality Quality = ResizeQuality.Medium)
        {
            var minmax_size = new Float2(SizeMin, SizeMax);
            var minmax_rot = new Float2(RotationMin, RotationMax);
            var minmax_height = new Float2(HeightMin, HeightMax);

            // Normalises the exponential size curve by its peak over draws from 0 to 1, so the size
            // coefficient never exceeds 1 (SizeMax). With a SizeDistribution of 0 or more the peak
            // is at a draw of 0; at 0 the curve is flat, and every coefficient is 1.
            float pp0 = 1f / (MathF.Exp(MathF.Max(SizeDistribution * -1.749958f, 0f) + 1.088927f) - 0.001194f);

            // A null input is replaced by NullMap.New(true, true), whose resolution and channel
            // count then size the target.
            if (data is null)
                data = NullMap.New(true, true);

            Map? falloff = null;
            BombBlendMode mode;
            Map target;

           
            if (FadeEdges)
            {
                // Max blending fades each stamp's own borders, replacing the entries in the
                // caller's list; Add blending instead passes a border falloff of the output to
                // MultiTransform.
                if (BlendMode != BombBlendMode.Add)
                {
                    for (var i = 0; i < stamps.Count; i++)
                        stamps[i] = stamps[i].Falloff(0.2f);
                }
                else
                {
                    falloff = FalloffMap(data.Resolution, 0.2f);
                }
            }



            mode = BlendMode;
            target = new Map(data.Resolution, data.NumberOfChannels);
            target.Clear(0f);

            XorShift64Star rnd = new XorShift64Star(Seed);

            // E.g. 50 iterations with Multiplier 1.5 give 75 stamps; truncation means a product
            // below 1 places none.
            var iterations = (int)(Iterations * Multiplier);

            var density_factor = 1f - (Density - 0.5f);

            var itemPositions = new List<Vector2>();
            if (Distribution == BombDistribution.Structured)
            {
                // The count becomes the squared grid size: 75 requested gives a 9 by 9 grid, so 81
                // stamps.
                itemPositions = Scatters.GetGridPositions(iterations, Jitter, Seed);
                iterations = itemPositions.Count;
            }

            for (var i = 0; i < iterations; i++)
            {
                var stamp = stamps[rnd.NextInt(0, stamps.Count)];

                float height;

                Vector2 pos;

                if (Distribution == BombDistribution.Random)
                {
                    pos = new Vector2(rnd.NextFloat(), rnd.NextFloat());
                }
                else
                {
                    pos = itemPositions[i];
                }

                //exposure against inhibition
                var tries = 0;
                var blocked = false;
                // Redraws the position until the inhibit cell under it is below 0.5, and skips the
                // stamp after more tries than the map has cells; inhibit is indexed in data's
                // pixel space.
                while (inhibit != null)
                {
                    if(inhibit[(int)(pos.X * data.Resolution.X), (int)(pos.Y * data.Resolution.Y)] < 0.5f)
                        break;

                    if (++tries > data.Resolution.X * data.Resolution.Y)
                    {
                        blocked = true;
                        break;
                    }

                    pos = new Vector2(rnd.NextFloat(), rnd.NextFloat());
                }

                if (blocked)
                    continue;


                // One draw is taken whether or not VariableHeight is set, so toggling it leaves
                // the later sizes, rotations and positions for a seed unchanged.
                if (VariableHeight)
                    height = rnd.NextFloat(minmax_height.X, minmax_height.Y);
                else
                {
                    height = 1f;
                    rnd.NextFloat(); // random size, maintain the correct sequence
                }

                var size_coef = rnd.NextFloat();

                // With SizeDistribution above 0, the coefficient falls as the draw grows, so
                // larger values make small stamps more common.
                size_coef = (MathF.Exp(size_coef * SizeDistribution * -1.749958f + 1.088927f) - 0.001194f) * pp0;

                // E.g. SizeMin 0.2 and SizeMax 0.6 with a coefficient of 0.5 give a size of 0.4.
                var size = minmax_size.X + (minmax_size.Y - minmax_size.X) * size_coef;


                // Ties stamp height to size, so a stamp half as wide is also half as tall.
                if (MaintainProportions)
                {
                    height *= size;
                }

                // Rotation is the last draw of the iteration, a fraction of a turn scaled to
                // degrees; RotationMax 1 allows a full 360-degree turn.
                Transformer.MultiTransform(stamp, target, pos, new Vector2(size), 360f * rnd.NextFloat(minmax_rot.X, minmax_rot.Y), height,
                    mode == BombBlendMode.Add ? Transformer.BlendMode.Add : Transformer.BlendMode.Max, (Transformer.TransformQuality)Quality, falloff, true); // true for FadeResults

            }

            // The scattered stamps are added on top of the input, not put in its place.
            return data + target;
        }


        /// <summary>
        /// Lays out ceil(sqrt(itemCount)) squared cell centres row by row, each moved by up to half
        /// of jitter of a cell per axis from its own generator; 10 items give a 4 by 4 grid of 16
        /// points, and jitter above 1 can push edge points outside 0 to 1.
        /// </summary>
        public static List<Vector2> GetGridPositions(int itemCount, float jitter, int seed)
        {
            int gridSize = (int)Math.Ceiling(Math.Sqrt(itemCount));
            var positions = new List<Vector2>(gridSize * gridSize);
            XorShift64Star rnd = new XorShift64Star(seed);

            for (int row = 0; row < gridSize; row++)
            {
                for (int col = 0; col < gridSize; col++)
                {
                    // Calculate base position in range (0.0, 1.0)
                    float x = (col + 0.5f + ((rnd.NextFloat() - 0.5f) * jitter)) / gridSize;
                    float y = (row + 0.5f + ((rnd.NextFloat() - 0.5f) * jitter)) / gridSize; ;

                    positions.Add(new Vector2(x, y));
                }
            }

            return positions;
        }










        internal static void RenderRockColored(Workspace workspace, Workspace.Cast cast, Map colorIndex, float Height, int shape)
        {
            // Destructure workspace for clarity
            var heightmap = workspace.Height;
            var rockmap = workspace.Rockmap;
            // Every random draw below comes from this generator, so one cast gives the same rock
            // for the same inputs.
            var rand = new XorShift64Star(cast.Seed);

            // Compute size in pixels
            float size_px = cast.Size * (heightmap.Resolution.X / cast.Direction);

            // Compute height offset
            float ofs = ((1031f - cast.HeightVariance * 764f) * cast.Height / cast.ImageHeight) * Height;

            // If very small, just paint a single pixel
            if (size_px < 1.5f)
            {
                // Adds ofs times size times a random factor from 1 to 4 to the one pixel under the
                // position, adding rather than keeping the maximum, and gives that pixel a random
                // color index.
                var offset_height = ofs * size_px * (rand.NextFloat() * 3f + 1f);
                int px = (int)cast.Position.X;
                int py = (int)cast.Position.Y;
                if (px >= 0 && px <= heightmap.Resolution.X - 1 && py >= 0 && py <= heightmap.Resolution.Y - 1)
                {
                    heightmap[px, py] += offset_height;
                    rockmap[px, py] = 1f;
                    colorIndex[px, py] = rand.NextFloat();
                }
                return;
            }

            // Integer range for the stamp
            int sizeInt = (int)(size_px * 1.2f) + 1;
            int start_x = Math.Max((int)cast.Position.X - sizeInt, 0);
            int end_x = Math.Min((int)cast.Position.X + sizeInt, heightmap.Resolution.X - 1);
            int start_y = Math.Max((int)cast.Position.Y - sizeInt, 0);
            int end_y = Math.Min((int)cast.Position.Y + sizeInt, heightmap.Resolution.Y - 1);

            // Radius squared for quick falloff
            float one_over_radius2 = size_px * size_px * 0.73f;


            // More tiny stuff
            if (size_px < 3f) shape = 0;


            // Determine local shape properties
            (float pivot, float top, float l1, float l2) = MeasureArea(heightmap, cast.Position, size_px);


            // The measured heights and slopes are scaled by 1.03 before they set the rock's base
            // and tilt.
            top *= 1.03f;
            l1 *= 1.03f;
            l2 *= 1.03f;


            // How far the scaled centre stands from the corner average, in units of Height; it is
            // added to coef1 below, deepening the dome on uneven ground.
            float gradient = Math.Abs((top - pivot) / Height);

            if (shape == 1)
            {
                // Faceted rocks sit halfway between the pivot and the higher of centre and pivot;
                // domes sit on the pivot.
                top = 0.5f * (pivot + Math.Max(top, pivot));
            }
            else
            {
                top = pivot;
            }

            // one_px is the world width of a pixel from Session.Terrain; sg folds it, the terrain
            // height and 1/128 into the reference that the x slope is measured against in d.
            float one_px = Session.Terrain.Width / heightmap.Resolution.X;
            float sg = 1f / 128f / Session.Terrain.Height / one_px;
            float d = MathF.Sqrt(l1 * l1 + sg * sg);


            // When the x slope l1 is 0, d equals sg and one_over_d is 1, so the rotated Y axis
            // below is stretched 256 times; steeper slopes stretch it more.
            float one_over_d = d / sg;

            // coef1 weights the dome against a flat 1 in height_factor * coef1 + (1 - coef1); it
            // grows as sg shrinks.
            float coef1 = (1f / sg) * 0.5f + 0.5f;

            // Facing vector for height alignment
            Vector2 facing = new Vector2(l2, l1);
            // Normalised only when non-zero, so flat ground leaves facing and bozo as zero
            // vectors; bozo is facing turned a quarter turn.
            if (facing.Length() > 0f) facing = Vector2.Normalize(facing);
            var bozo = new Vector2(-facing.Y, facing.X);


            coef1 += gradient;


            // Picks random window origins inside the warp maps; sc = 170 / size_px, e.g. size 20
            // gives 8.5 warp pixels per stamp pixel.
            int rndx = (int)(rand.NextFloat() * (warpfield.warpX.Resolution.X - 170));
            int rndy = (int)(rand.NextFloat() * (warpfield.warpY.Resolution.Y - 170));
            float sc = size_px < 1f ? 1f : 170f / size_px;


            // pOfs later raises both shapes by a factor from 1 to 3 through 1 + 2 * pOfs.
            var pOfs = rand.NextFloat();


            // Rocks under 64 pixels read the warp maps at truncated indices, while larger ones
            // interpolate bilinearly.
            bool oldstyle = (size_px < 64f);
            // Maps a pixel offset of one size to 128 units of the faceted rock's input; e.g. size
            // 64 gives 2.
            float oneoversize = 128f / size_px;



            FacetedRock cube1, cube2;
            // Only faceted rocks take two seeds from the generator, so the later draw sequence
            // differs between shapes.
            if (shape == 1)
            {
                cube1 = new FacetedRock(rand.NextInt());
                cube2 = new FacetedRock(rand.NextInt());
            }
            else
            {
                cube1 = new FacetedRock();
                cube2 = new FacetedRock();
            }
            var const2 = new Vector2(2f);



            // Loop through the bounding box
            for (int posY = start_y; posY <= end_y; posY++)
            {
                for (int posX = start_x; posX <= end_x; posX++)
                {
                    // Offsets for ridge erosion
                    float pposx, pposy;
                    float tx, ty;



                    // Special rotation case if ridged
                    if (d > 0f)
                    {
                        // Rotate coordinates
                        var vec = new Vector2(posX, posY);
                        vec -= cast.Position;
                        // Projects the offset from the centre onto bozo and facing, giving
                        // coordinates across and along the facing direction.
                        vec = new Vector2(Vector2.Dot(bozo, vec), Vector2.Dot(facing, vec));

                        vec.Y *= one_over_d * 128f + 128f; // long rectangular corners

                        // Add radius offsets
                        tx = vec.X + (end_x - start_x) / 2f;
                        ty = vec.Y + (end_y - start_y) / 2f;

                        // Wrap negative
                        ty = MathF.Max(ty, 0f);
                        // Clamping both sides keeps the window coordinates inside the box span
                        // before scaling, so the stretched Y saturates at the box edge.
                        ty = MathF.Min(ty, end_y - start_y);
                        tx = MathF.Max(tx, 0f);
                        tx = MathF.Min(tx, end_x - start_x);
                        // Shift by random offset
                        tx = rndx + tx * sc;
                        ty = rndy + ty * sc;

                        // Rotate back
                        vec = vec.X * bozo + vec.Y * facing;
                        vec += cast.Position;

                        // Store result coords
                        pposx = vec.X;
                        pposy = vec.Y;
                        // Wrap negative
                        pposx = MathF.Max(pposx, 0);
                        pposy = MathF.Max(pposy, 0);
                    }
                    else
                    {
                        // No rotation
                        pposx = posX;
                        pposy = posY;
                        // Without rotation, the warp window follows the pixel's offset from the
                        // box corner directly.
                        tx = rndx + (posX - start_x) * sc;
                        ty = rndy + (posY - start_y) * sc;
                    }



                    // Optional offset from warp fields
                    float offsetx, offsety;
                    if (oldstyle)
                    {
                        // Warp values are scaled to 0.85 of the rock size in pixels, which
                        // displaces the shape's outline.
                        offsetx = warpfield.warpX[(int)tx, (int)ty] * 0.85f * size_px;
                        offsety = warpfield.warpY[(int)tx, (int)ty] * 0.85f * size_px;
                    }
                    else
                    {
                        offsetx = warpfield.warpX.InterpolateBilinear(new Vector2(tx, ty)) * 0.85f * size_px;
                        offsety = warpfield.warpY.InterpolateBilinear(new Vector2(tx, ty)) * 0.85f * size_px;
                    }

                    var target_posX = pposx + offsetx;
                    var target_posY = pposy + offsety;


                    float height_factor;
                    if (shape == 1)
                    {
                        var calc = new Vector2(cast.Position.X - target_posX, cast.Position.Y - target_posY);
                        // After scaling, the centre lands at (2, 2) in the faceted rock's input
                        // space.
                        calc = calc * oneoversize + const2;
                        var v0 = cube1.Z(calc);
                        var v1 = cube2.Z(calc);
                        // Averages the two faceted fields with extra weight on the lower one: (v0
                        // + v1 + min) / 4.
                        float p0 = (v0 + v1 + Math.Min(v0, v1)) * 0.25f;
                        if (p0 < 0f)
                        {
                            if (p0 > 0.239f)
                                p0 *= 1f / (1f + p0);
                            else
                                p0 = 0.7f;
                        }
                        height_factor = p0 * (1f + pOfs * 2f);
                    }
                    else
                    {
                        //calculate proportional force
                        float dot = (cast.Position.X - target_posX) * (cast.Position.X - target_posX) + (cast.Position.Y - target_posY) * (cast.Position.Y - target_posY);
                        // Dividing by twice one_over_radius2 (0.73 times size squared) makes dot
                        // reach 1 at about 1.21 sizes, the square root of 1.46.
                        dot /= 2f * one_over_radius2;

                        //RIDGE

                        height_factor = dot <= 1f ? MathF.Sqrt(1f - dot) : 0.7f;
                        // E.g. a coef1 of 2 maps the 0.7 used outside the dome to 0.4 and leaves
                        // the centre's 1 at 1.
                        height_factor = height_factor * coef1 + (1f - coef1);
                        height_factor *= 1f + pOfs * 2f;
                    }




                    // The base is the pivot plus the shape scaled by Height, tilted by the
                    // measured slopes about the position, so the rock follows the incline.
                    float offset_height = pivot + height_factor * Height + ((posX - cast.Position.X) * l1 + (posY - cast.Position.Y) * l2);
                    // Written only where higher than the current surface, so overlapping rocks
                    // keep the higher one; the whole rock shares cast.RandomNumber as its color
                    // index.
                    if (offset_height > heightmap[posX, posY])
                    {
                        heightmap[posX, posY] = offset_height;
                        colorIndex[posX, posY] = cast.RandomNumber;
                        rockmap[posX, posY] = 1f;
                    }
                }
            }
        }
        
        
        /// <summary>
        /// Large sizes read the corners of a box about one size wide, and smaller ones read the
        /// four pixels next to the centre.
        /// </summary>
        private static (float pivot, float top, float l1, float l2) MeasureArea(Map heightmap, Vector2 center, float size)
        {
            int cx = (int)center.X;
            int cy = (int)center.Y;

            // Clamp initial center position to the heightmap resolution bounds
            cx = Math.Max(Math.Min(cx, heightmap.Resolution.X - 1), 0);
            cy = Math.Max(Math.Min(cy, heightmap.Resolution.Y - 1), 0);

            if (size >= 8f)
            {
                // Determine half-size and compute the initial sampling bounds
                int half = (int)size >> 1;
                int start_x = cx - half;
                int end_x = cx + half;
                int start_y = cy - half;
                int end_y = cy + half;

                // Clamp these values as well to ensure valid indices
                start_x = Math.Max(Math.Min(start_x, heightmap.Resolution.X - 1), 0);
                start_y = Math.Max(Math.Min(start_y, heightmap.Resolution.Y - 1), 0);
                end_x   = Math.Max(Math.Min(end_x,   heightmap.Resolution.X - 1), 0);
                end_y   = Math.Max(Math.Min(end_y,   heightmap.Resolution.Y - 1), 0);

                // Sample the four corners and the center of our local region
                float h_center = heightmap[cx, cy];
                float h_topLeft = heightmap[start_x, start_y];
                float h_topRight = heightmap[end_x, start_y];
                float h_bottomLeft = heightmap[start_x, end_y];
                float h_bottomRight = heightmap[end_x, end_y];

                // Average the corners to get a stable "pivot" height
                float pivot = 0.25f * (h_topLeft + h_topRight + h_bottomLeft + h_bottomRight);

                // Compute how fast height changes horizontally and vertically across this region
                // (division factor depends on half-size to scale the slope appropriately)
                float dh_dx = (h_topRight - h_topLeft + h_bottomRight - h_bottomLeft) * (2.5f / ((half * 2f) + 5f));
                float dh_dy = (h_bottomLeft - h_topLeft + h_bottomRight - h_topRight) * (2.5f / ((half * 2f) + 5f));

                // Return a tuple containing the pivot, the center top height, and the horizontal/vertical slope
                return (pivot: pivot, top: h_center, l1: dh_dx, l2: dh_dy);
            }
            else
            {
                // If the region is small (less than 8x8), we fall back to a simpler bilinear-like approach
                // Fraction offsets of the center from the integer position
                float fracX = center.X - cx;
                float fracY = center.Y - cy;

                int tlx = cx;
                int tly = cy;

                // x+1, y+1, but make sure these we get back valid ints
                int rightX = Math.Min(cx + 1, heightmap.Resolution.X - 1);
                int downY = Math.Min(cy + 1, heightmap.Resolution.Y - 1);

                // Sample the 4 corners around the (cx, cy) center
                float h_tl = heightmap[tlx,   tly];
                float h_tr = heightmap[rightX, tly];
                float h_bl = heightmap[tlx,    downY];
                float h_br = heightmap[rightX, downY];

                // Interpolate the corners to get the approximate pivot (height at center)
                float pivot = (h_tl    * (1f - fracX) + h_tr * fracX) * (1f - fracY) +
                              (h_bl    * (1f - fracX) + h_br * fracX) * fracY;

                // Small areas return the unweighted top-left value as top and double the summed
                // edge differences as slopes.
                float topValue = h_tl;
                float slopeX = 2f * (h_tr - h_tl + h_br - h_bl);
                float slopeY = 2f * (h_bl - h_tl + h_br - h_tr);

                // Return the interpolated pivot, the top height as h_tl, and partial derivatives
                return (pivot: pivot, top: topValue, l1: slopeX, l2: slopeY);
            }
        }
    }
}
