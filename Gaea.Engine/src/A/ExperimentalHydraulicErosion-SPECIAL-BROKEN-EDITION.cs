/*
 * Builds float grids from two identically configured CUE generators and hands the rest of the work
 * to delegates held in static C fields. VUE is the public entry: its constructor stores the
 * settings and D forwards an array, an int, a Vector2 and two floats, with the instance, to MFZ.C.
 * EUE fills two D by D arrays by running a holder's per-index method under Parallel.For. PUE keeps
 * a flat E by M array of TUE cells, each seeded from its first two constructor arguments through U
 * and then O and carrying two lists of AUE records. QUE builds two arrays twice the requested size
 * per side plus a seeded Random.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using A;
using Random = System.Random;

namespace A
{

    public class VUE
    {
        /// <summary>
        /// Receives the constructor's float argument S (default 1), not its int argument C; that
        /// count goes to M instead.
        /// </summary>
        private float C;

        private float S;

        private int E;

        /// <summary>
        /// Receives the constructor's int argument C, default 10000.
        /// </summary>
        private int M;

        private VUE.PUE I;

        /// <summary>
        /// Parameters map to fields as C to M, S to C and E to E, so a call with no arguments
        /// leaves M = 10000, C = 1 and E = 0.
        /// </summary>
        public VUE(int C = 10000, float S = 1f, int E = 0) {
            this.C = S;
            this.E = E;
            this.M = C;
        }

        /// <summary>
        /// Passes this instance and every argument unchanged to MFZ.C; the Vector2 defaults to the
        /// zero vector and both floats to 1. It returns nothing, so output reaches the caller only
        /// through the array or through state.
        /// </summary>
        public void D(float[] C, int S, Vector2 E = default(Vector2), float M = 1f, float I = 1f) {
            MFZ.C.Invoke(this, C, S, E, M, I);
        }

        /// <summary>
        /// Maps two ints to a uint through PFZ.C; TUE applies O to the result to derive each cell's
        /// I.
        /// </summary>
        private static uint U(int C, int S)
        {
            return PFZ.C.Invoke(C, S);
        }

        /// <summary>
        /// Maps one uint to another through VFZ.C; applied after U in TUE and to E + 13 in AUE.
        /// </summary>
        private static uint O(uint C)
        {
            return VFZ.C.Invoke(C);
        }

        /// <summary>
        /// Owns two D by D float arrays, M and I, keeps the caller's array in U and the owning VUE
        /// in O.
        /// </summary>
        private class EUE
        {
            public int C;

            public Vector2 S;

            public float E;

            public float[] M;

            public float[] I;

            public int D;

            public float[] U;

            public VUE O;

            /// <summary>
            /// Set to C / E in the constructor: C = 512 and E = 2 give 256, and E = 0 gives
            /// positive infinity in float arithmetic.
            /// </summary>
            private float N;

            public EUE(int C, Vector2 S, float E, float M, float[] I, VUE D, int U) {
                // The holder gives the per-index body access to S, E, M, both generators, the
                // computed U and this instance.
                VUE.EUE.SUE closure = new VUE.EUE.SUE();
                closure.S = S;
                closure.E = E;
                closure.M = M;
                closure.C = this;
                this.O = D;
                this.U = I;
                this.C = C;
                this.S = closure.S;
                this.E = closure.E;
                this.N = 1f / closure.E * (float)C;
                this.D = C;
                // Both arrays exist before Parallel.For starts, so every index the body receives
                // has storage; a negative C makes the allocation throw, and C above 46340
                // overflows C * C.
                this.M = new float[this.D * this.D];
                this.I = new float[this.D * this.D];
                // Both generators start from the same constructor value and receive identical
                // settings, so they differ only in the value later passed to M.
                closure.I = new CUE(1337);
                closure.D = new CUE(1337);
                float scale = 0.025f;
                int octaves = 7;
                float gain = 0.45f;
                // With scale 0.025 this gives a frequency of 40.
                float frequency = 1f / scale;
                closure.I.J(CUE.BKE.C);
                closure.I.D(CUE.NKE.M);
                closure.I.O(octaves);
                closure.I.I(frequency);
                closure.I.W(gain);
                closure.D.J(CUE.BKE.C);
                closure.D.D(CUE.NKE.M);
                closure.D.O(octaves);
                closure.D.I(frequency);
                closure.D.W(gain);
                // U + 8 and U + 9 keep the two generators distinct for any one U, and the same U
                // always gives the same pair.
                closure.I.M(U + 8);
                closure.D.M(U + 9);
                // Worked example: D = 512 and E = 2 give 0.5 × 512 × 0.025 / 2 = 3.2; the value
                // grows with the grid side and shrinks as E rises.
                closure.U = 0.5f * (float)this.D * scale / closure.E;
                // Calls closure.O once for each index 0 to D − 1, possibly concurrently and in any
                // order, and blocks until every call has finished before the constructor returns.
                Parallel.For(0, this.D, new Action<int>(closure.O));
            }

            private float W(float C) {
                return KBV.C.Invoke(this, C);
            }

            public Vector2 J(Vector2 C) {
                return UBV.C.Invoke(this, C);
            }

            public float J(float C) {
                return OBV.C.Invoke(this, C);
            }

            private sealed class SUE
            {
                public VUE.EUE C;

                public Vector2 S;

                public float E;

                public float M;

                public CUE I;

                public CUE D;

                public float U;

                public SUE() {
                }

                internal void O(int C) {
                    MDI.C.Invoke(this, C);
                }
            }
        }

        /// <summary>
        /// Value record of a position S, a float E and a uint C derived from the third constructor
        /// argument.
        /// </summary>
        private struct AUE
        {
            public uint C;

            public Vector2 S;

            public float E;

            public AUE(Vector2 C, float S, uint E) {
                // E + 13 wraps in unchecked arithmetic, so uint.MaxValue becomes 12 before O is
                // applied.
                this.C = VUE.O(E + 13u);
                this.S = C;
                this.E = S;
            }
        }

        /// <summary>
        /// Holds a grid of TUE cells in one flat array, plus the owning VUE and a list of AUE.
        /// </summary>
        private class PUE
        {
            private VUE.PUE.TUE[] C;

            private int S;

            private int E;

            private int M;

            private int I;

            private int D;

            private VUE U;

            private List<VUE.AUE> O;

            public PUE(int C, int S, int E, int M, int I, VUE D, float U) {
                this.S = E;
                this.E = M;
                this.D = I;
                this.M = C;
                this.I = S;
                this.C = new VUE.PUE.TUE[E * M];
                this.U = D;
                // N runs first and W second with the float argument, both after the array and the
                // owning VUE are assigned.
                this.N();
                this.W(U);
            }

            private void N() {
                FBV.C.Invoke(this);
            }

            private void W(float C) {
                NBV.C.Invoke(this, C);
            }

            public void J(VUE.EUE C) {
                BBV.C.Invoke(this, C);
            }

            public void RC(VUE.EUE C) {
                WBV.C.Invoke(this, C);
            }

            private void CC(VUE.EUE C, float S, float E, float M, float I, int D, int U, int O, int N, uint W) {
                LBV.C.Invoke(this, C, S, E, M, I, D, U, O, N, W);
            }

            private static void SC(float C, out float S, out float E, out float M, float I = 0f) {
                JBV.C.Invoke(C, out S, out E, out M, I);
            }

            private static float EC(float C, float S, float E, float M) {
                return RWV.C.Invoke(C, S, E, M);
            }

            private static float AC(VUE.EUE C, float S, float E) {
                return CWV.C.Invoke(C, S, E);
            }

            private void TC() {
                SWV.C.Invoke(this);
            }

            private class TUE
            {
                private int C;

                private int S;

                private int E;

                private int M;

                private uint I;

                private List<VUE.AUE> D;

                private List<VUE.AUE> U;

                private VUE.PUE O;

                public TUE(int C, int S, int E, int M, int I, VUE.PUE D) {
                    this.I = VUE.O(VUE.U(C, S)) + (uint)I;
                    this.C = C;
                    this.S = S;
                    this.E = E;
                    this.M = M;
                    this.O = D;
                    // Each cell starts with both lists empty.
                    this.D = new List<VUE.AUE>();
                    this.U = new List<VUE.AUE>();
                }

                public void N(float C) {
                    PDI.C.Invoke(this, C);
                }

                public List<VUE.AUE> W() {
                    return VDI.C.Invoke(this);
                }

                public void J() {
                    IDI.C.Invoke(this);
                }

                public void RC(VUE.EUE C) {
                    QDI.C.Invoke(this, C);
                }

                public void CC(VUE.EUE C, float S, float E, float M, float I, int D, int U, int O, int N, uint W) {
                    DDI.C.Invoke(this, C, S, E, M, I, D, U, O, N, W);
                }

                /// <summary>
                /// Keeps a shared instance in C and a Comparison&lt;AUE&gt; in S; E has that
                /// delegate's shape, so it can be assigned to S.
                /// </summary>
                [Serializable]
                internal sealed class az {
                    public static readonly VUE.PUE.TUE.az C;

                    public static Comparison<VUE.AUE> S;

                    static az() {
                        C = SGT.S();
                    }

                    public az() {
                    }

                    internal int E(VUE.AUE C, VUE.AUE S) {
                        return FDI.C.Invoke(this, C, S);
                    }
                }
            }

            /// <summary>
            /// Same shape as az one level up, comparing two AUE values through GDI.C.
            /// </summary>
            [Serializable]
            internal sealed class ay {
                public static readonly VUE.PUE.ay C;

                public static Comparison<VUE.AUE> S;

                static ay() {
                    C = CGT.S();
                }

                public ay() {
                }

                internal int E(VUE.AUE C, VUE.AUE S) {
                    return GDI.C.Invoke(this, C, S);
                }
            }

            private sealed class ZUE
            {
                public VUE.PUE C;

                public float S;

                public ZUE() {
                }

                internal void E(int C) {
                    YDI.C.Invoke(this, C);
                }
            }

            /// <summary>
            /// Holds an EUE, many ints and floats and an Action&lt;int&gt; in ZC next to two
            /// per-int bodies, MC and PC.
            /// </summary>
            private sealed class MUE
            {
                public int C;

                public int S;

                public VUE.EUE E;

                public int M;

                public int I;

                public int D;

                public float U;

                public float O;

                public float N;

                public float W;

                public float J;

                public float RC;

                public float CC;

                public float SC;

                public float EC;

                public float AC;

                public int TC;

                public Action<int> ZC;

                public MUE() {
                }

                internal void MC(int C) {
                    XDI.C.Invoke(this, C);
                }

                internal void PC(int C) {
                    HDI.C.Invoke(this, C);
                }
            }
        }
    }
    internal class QUE
    {
        private float[] C;

        private float[] S;

        private int E;

        private int M;

        private Random I;

        private float D;

        private float U;

        /// <summary>
        /// The float S is stored in D and the float E in U; the int M is used only inside this
        /// constructor.
        /// </summary>
        public QUE(int C, float S, float E = 1f, int M = 0) {
            this.E = C;
            this.U = E;
            this.D = S;
            // Arrays are twice the requested side: C = 512 gives M = 1024 and 1,048,576 floats in
            // each array.
            this.M = C * 2;
            this.C = new float[this.M * this.M];
            this.S = new float[this.M * this.M];
            CUE noise = new CUE(1337);
            // Scale grows with both C and E: C = 512 and E = 1 give 12.8, so frequency = 0.078125.
            float scale = (float)C * 0.025f * E;
            int octaves = 7;
            float gain = 0.45f;
            float frequency = 1f / scale;
            noise.J(CUE.BKE.C);
            noise.D(CUE.NKE.M);
            noise.O(octaves);
            noise.I(frequency);
            noise.W(gain);
            // The parameter M, not the field, supplies the offsets 8, 9 and 7 here, because the
            // parameter hides the field inside the constructor.
            noise.M(M + 8);
            // GC receives each array with its full M by M size; only the value passed to M changes
            // between the two calls.
            noise.GC(this.C, 0, 0, 0, this.M, this.M, 1, 1f);
            noise.M(M + 9);
            noise.GC(this.S, 0, 0, 0, this.M, this.M, 1, 1f);
            // Seeded from M + 7, so equal M gives the same sequence of numbers.
            this.I = new Random(M + 7);
        }

        private void O(float C, out float S, out float E, float M = 0f) {
            IFZ.C.Invoke(this, C, out S, out E, M);
        }

        public void N(float[] C, float S, float E, float M, float I) {
            QFZ.C.Invoke(this, C, S, E, M, I);
        }

        private float W(float[] C, float S, float E) {
            return DFZ.C.Invoke(this, C, S, E);
        }

        private sealed class IUE
        {
            public int C;

            public QUE S;

            public int E;

            public int M;

            public float I;

            public float D;

            public float U;

            public float O;

            public float[] N;

            public float W;

            public float J;

            public float RC;

            public float CC;

            public float SC;

            public float EC;

            public int AC;

            public IUE() {
            }

            internal void TC(int C) {
                EWV.C.Invoke(this, C);
            }
        }
    }
}
