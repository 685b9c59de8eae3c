/*
 * Combines two float arrays element by element under one of ten numbered modes or a default linear
 * mix, with c weighting the second input's share, and can clamp the output to the 0–1 range
 * afterwards. Every mode writes a new array sized to a. Each pass is a Parallel.For whose
 * iterations write only their own index, so no locking is needed.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Nodes.Core
{
    internal static class ArrayBlend
    {
        /// <summary>
        /// Reads b at every index of a, so b must be at least as long as a or the loop throws;
        /// extra elements of b are ignored. Neither input array is written.
        /// </summary>
        internal static float[] Blend(float[] a, float[] b, float c, int d, bool f = true)
        {
            // left and right are complementary weights; most numbered modes keep a*left and add
            // their mode term times c.
            float left  = 1f - c;
            float right = c;
            float[] e = new float[a.Length];
            switch(d)
            {
                case 1:
                {
                    System.Threading.Tasks.Parallel.For(0, a.Length, (g) =>
                    {
                        e[g] = MathF.Abs(a[g] + b[g] * c);
                    });
                    break;
                }
                case 2:
                {
                    System.Threading.Tasks.Parallel.For(0, a.Length, (g) =>
                    {
                        e[g] = MathF.Abs(a[g] * left + (1 - (1 - b[g]) * (1 - a[g])) * c);
                    });
                    break;
                }
                case 3:
                {
                    System.Threading.Tasks.Parallel.For(0, a.Length, (g) =>
                    {
                        // Unlike most modes this one has no MathF.Abs, so a[g] < b[g]*c gives a
                        // negative value, e.g. 0.2 - 0.8*0.5 = -0.2, which only the optional clamp
                        // removes.
                        e[g] = a[g] - b[g] * c;   
                    });
                    break;
                }
                case 4:
                {
                    System.Threading.Tasks.Parallel.For(0, a.Length, (h) =>
                    {
                        e[h] = MathF.Abs(a[h] * left + a[h] * b[h] * c);
                    });
                    break;
                }
                case 5:
                {
                    System.Threading.Tasks.Parallel.For(0, a.Length, (h) =>
                    {
                        e[h] = MathF.Abs(a[h] * left + ((a[h] / b[h])) * c);
                    });
                    break;
                }
                case 6:
                {
                    System.Threading.Tasks.Parallel.For(0, a.Length, (h) =>
                    {
                        e[h] = MathF.Abs(a[h] * left + MathF.Max(a[h], b[h]) * c);
                    });
                    break;
                }
                case 7:
                {
                    System.Threading.Tasks.Parallel.For(0, a.Length, (h) =>
                    {
                        e[h] = MathF.Abs(a[h] * left + MathF.Min(a[h], b[h]) * c);
                    });
                    break;
                }
                case 8:
                {
                    System.Threading.Tasks.Parallel.For(0, a.Length, (h) =>
                    {
                        e[h] = a[h] * left + MathF.Sqrt(a[h] + b[h]) * c;
                    });
                    break;
                }
                case 9:
                {
                    System.Threading.Tasks.Parallel.For(0, a.Length, (h) =>
                    {
                        e[h] = a[h] * left + MathF.Pow(a[h], b[h]) * (a[h] - b[h]) * c;
                    });
                    break;
                }
                case 10:
                {
                    System.Threading.Tasks.Parallel.For(0, a.Length, (h) =>
                    {
                        e[h] = MathF.Abs(b[h] - a[h] * c);
                    });
                    break;
                }
                default:
                {
                    System.Threading.Tasks.Parallel.For(0, a.Length, (g) =>
                    {
                        // Plain linear mix: a=0.2, b=0.8, c=0.25 gives 0.2*0.75 + 0.8*0.25 = 0.35.
                        e[g] = a[g] * left + b[g] * right;
                    });
                    break;
                }
            }
            // The clamp is a second pass after the mode pass, so it covers every mode; 1.3 becomes
            // 1 and -0.2 becomes 0. With f false, values outside 0–1 are returned as they are.
            if(f)
            {
                System.Threading.Tasks.Parallel.For(0, e.Length, (h) =>
                {
                    e[h] = MathF.Max(MathF.Min(e[h], 1f), 0f);
                });
            }
            return e;
        }
    }
}
