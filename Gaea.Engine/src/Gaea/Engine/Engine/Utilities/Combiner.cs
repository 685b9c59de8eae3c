/*
 * Blends two float arrays element by element into a new array. An integer mode chooses the formula
 * and a ratio weights it. Most modes mix the formula's result with the rest of the first input.
 * Every result is then clamped to -65535 to 65535, and neither input array is written.
 */
using System;
using System.Threading.Tasks;


namespace Gaea.Engine.Engine.Utilities
{
    public class Combiner
    {
        public Combiner()
        {
        }

        public float[] Combine(float[] a, float[] b, float ratio, int mode, bool swapInputs = false)
        {
            // Only the local references are exchanged, so the caller's arrays are unaffected.
            if (swapInputs)
            {
                var dummy = b;
                b = a;
                a = dummy;
            }

            // The clone sets the output length to a's length. Every loop indexes b over that
            // length, so b needs at least as many elements as a.
            var output = a.Clone() as float[];
            var ratioB = ratio;
            // ratio weights the blended term and 1 - ratio keeps the rest of a. For example, in
            // the default mode, ratio 0.25 with a=0.8 and b=0.4 gives 0.8*0.75 + 0.4*0.25 = 0.7.
            var ratioA = 1.0f - ratio;

            switch (mode)
            {
                case 1:
                    Parallel.For(0, a.Length, i => { output[i] = Math.Abs(a[i] * ratioA + (a[i] + b[i]) * ratio); });
                    break;
                case 2:
                    // This is a screen blend, where a=0.5 and b=0.5 gives 1 - 0.5*0.5 = 0.75.
                    Parallel.For(0, a.Length, i => { output[i] = Math.Abs(a[i] * ratioA + (1 - (1 - b[i]) * (1 - a[i])) * ratio); });
                    break;
                case 3:
                    // This mode skips the ratioA term and Math.Abs, so results can be negative.
                    Parallel.For(0, a.Length, i => { output[i] = a[i] - b[i] * ratio; });
                    break;
                case 4:
                    Parallel.For(0, a.Length, i => { output[i] = Math.Abs(a[i] * ratioA + a[i] * b[i] * ratio); });
                    break;
                case 5:
                    // The result is 0 when ratio is zero or both inputs are zero.
                    Parallel.For(0, a.Length, i => { output[i] = Math.Abs(a[i] * ratioA + (ratio == 0 || (a[i] == 0 && b[i] == 0) ? 0f : a[i] / b[i] * ratio)); });
                    break;
                case 6:
                    Parallel.For(0, a.Length, i => { output[i] = Math.Abs(a[i] * ratioA + Math.Max(a[i], b[i]) * ratio); });
                    break;
                case 7:
                    Parallel.For(0, a.Length, i => { output[i] = Math.Abs(a[i] * ratioA + Math.Min(a[i], b[i]) * ratio); });
                    break;
                case 8:
                    Parallel.For(0, a.Length, i => { output[i] = a[i] * ratioA + (float)Math.Sqrt(a[i] + b[i]) * ratio; });
                    break;
                case 9:
                    Parallel.For(0, a.Length, i => { output[i] = a[i] * ratioA + (float)Math.Pow(a[i], b[i]) * (a[i] - b[i]) * ratio; });
                    break;
                case 10:
                    Parallel.For(0, a.Length, i => { output[i] = Math.Abs(b[i] - a[i] * ratio); });
                    break;
                default:
                    Parallel.For(0, a.Length, i => { output[i] = a[i] * ratioA + b[i] * ratioB; });
                    break;
            }

            // The clamp runs after the mode loop, so every mode shares the same bounds.
            Parallel.For(0, output.Length, i => { output[i] = (float)Math.Max(Math.Min((double)output[i], 65535), -65535); });

            return output;
        }
    }
}
