/*
 * Groups numeric routines whose bodies run through delegates held in static C fields. YUE, UUE and
 * NUE each take a float array with a size and settings and return a float array, POE and YOE
 * provide several such array operations, and COE offers two static ones with many tunable
 * defaults. YUE carries DUE, a signed 64-bit fixed-point value with 28 fraction bits, while UUE
 * and YOE work with Vector<float> data. Small holder classes bundle an instance with arrays and
 * floats behind methods taking one int. BUE exposes shared static floats and scalar float helpers.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using A;

namespace A
{
    /// <summary>
    /// Keeps two DUE values and two float arrays next to its sizes, so one instance carries state
    /// between N and W, and two callers sharing an instance share that state.
    /// </summary>
    internal class YUE
    {
        private int C;

        private int S;

        private float E;

        private float M;

        private YUE.DUE I;

        private YUE.DUE D;

        private float[] U;

        private float[] O;

        public YUE() {
        }

        /// <summary>
        /// Returns a float array built from the array, an int and a float through GFZ.C; M defaults
        /// to 5.
        /// </summary>
        public float[] N(float[] C, int S, float E, int M = 5) {
            return GFZ.C.Invoke(this, C, S, E, M);
        }

        private void W() {
            YFZ.C.Invoke(this);
        }

        /// <summary>
        /// The raw long C is the value scaled by 2^28 = 268,435,456, so one unit is raw 268435456,
        /// the smallest step is about 3.7e-9 and the usable range is about ±34,359,738,368.
        /// </summary>
        private struct DUE
        {
            private static int S = 28;

            private static long E = 1L << S;

            /// <summary>
            /// 2^28 is exactly representable in float, so this copy of the scale loses nothing.
            /// </summary>
            private static float M = E;

            private static double I = E;

            /// <summary>
            /// D is one (raw 268435456), U is zero and O is one half (raw 134217728).
            /// </summary>
            public static YUE.DUE D = new YUE.DUE(1L);

            public static YUE.DUE U = new YUE.DUE(0L);

            public static YUE.DUE O = new YUE.DUE(0.5f);

            private long C;

            /// <summary>
            /// The four properties pass this by ref, so their delegates work on the raw value in
            /// place; a change made through a copy of the struct does not reach the original.
            /// </summary>
            public long N {
                get {
                    return AWV.C.Invoke(ref this);
                }
                set {
                    TWV.C.Invoke(ref this, value);
                }
            }

            public long W {
                get {
                    return ZWV.C.Invoke(ref this);
                }
                set {
                    MWV.C.Invoke(ref this, value);
                }
            }

            public float J {
                get {
                    return PWV.C.Invoke(ref this);
                }
                set {
                    VWV.C.Invoke(ref this, value);
                }
            }

            public double RC {
                get {
                    return IWV.C.Invoke(ref this);
                }
                set {
                    QWV.C.Invoke(ref this, value);
                }
            }

            /// <summary>
            /// Multiplies by the double scale and truncates toward zero: 0.5f gives 134217728 and
            /// −1.5f gives −402653184; any part finer than 2^-28 is dropped.
            /// </summary>
            public DUE(float C) {
                this.C = (long)(C * YUE.DUE.I);
            }

            /// <summary>
            /// Same rule for doubles: 0.1 gives 26843545.6, truncated to 26843545, which reads back
            /// as slightly less than 0.1.
            /// </summary>
            public DUE(double C) {
                C = C * YUE.DUE.I;
                this.C = (long)C;
            }

            /// <summary>
            /// Copies the raw value exactly, with no rescaling.
            /// </summary>
            public DUE(YUE.DUE C) {
                this.C = C.C;
            }

            /// <summary>
            /// Treats the argument as a whole number and shifts it into place, so 3 becomes raw
            /// 805306368; integers beyond ±34,359,738,368 lose their high bits.
            /// </summary>
            public DUE(long C) {
                this.C = C << YUE.DUE.S;
            }

            [SpecialName]
            public static YUE.DUE CC(YUE.DUE C) {
                return DWV.C.Invoke(C);
            }

            [SpecialName]
            public static YUE.DUE SC(YUE.DUE C) {
                return GWV.C.Invoke(C);
            }

            [SpecialName]
            public static YUE.DUE EC(YUE.DUE C, YUE.DUE S) {
                return YWV.C.Invoke(C, S);
            }

            [SpecialName]
            public static YUE.DUE AC(YUE.DUE C, YUE.DUE S) {
                return XWV.C.Invoke(C, S);
            }

            [SpecialName]
            public static YUE.DUE TC(YUE.DUE C, YUE.DUE S) {
                return HWV.C.Invoke(C, S);
            }

            [SpecialName]
            public static YUE.DUE TC(long C, YUE.DUE S) {
                return KWV.C.Invoke(C, S);
            }

            [SpecialName]
            public static YUE.DUE TC(YUE.DUE C, long S) {
                return UWV.C.Invoke(C, S);
            }

            [SpecialName]
            public static YUE.DUE ZC(YUE.DUE C, YUE.DUE S) {
                return OWV.C.Invoke(C, S);
            }

            [SpecialName]
            public static YUE.DUE ZC(long C, YUE.DUE S) {
                return FWV.C.Invoke(C, S);
            }

            [SpecialName]
            public static YUE.DUE ZC(YUE.DUE C, long S) {
                return NWV.C.Invoke(C, S);
            }

            [SpecialName]
            public static bool MC(YUE.DUE C, YUE.DUE S) {
                return BWV.C.Invoke(C, S);
            }

            [SpecialName]
            public static bool PC(YUE.DUE C, YUE.DUE S) {
                return WWV.C.Invoke(C, S);
            }

            [SpecialName]
            public static bool VC(YUE.DUE C, YUE.DUE S) {
                return LWV.C.Invoke(C, S);
            }

            [SpecialName]
            public static bool IC(YUE.DUE C, YUE.DUE S) {
                return JWV.C.Invoke(C, S);
            }

            [SpecialName]
            public static bool QC(YUE.DUE C, YUE.DUE S) {
                return RLV.C.Invoke(C, S);
            }

            [SpecialName]
            public static bool DC(YUE.DUE C, YUE.DUE S) {
                return CLV.C.Invoke(C, S);
            }

            /// <summary>
            /// Implicit conversions from long, float and double and to float and double let DUE mix
            /// with ordinary arithmetic without casts; a float holds only 24 significant bits, so
            /// converting to it can silently lose precision, and only the conversion to long needs
            /// an explicit cast.
            /// </summary>
            public static implicit operator YUE.DUE(long C) {
                return SLV.C.Invoke(C);
            }

            public static explicit operator long(YUE.DUE C) {
                return ELV.C.Invoke(C);
            }

            public static implicit operator YUE.DUE(float C) {
                return ALV.C.Invoke(C);
            }

            public static implicit operator YUE.DUE(double C) {
                return TLV.C.Invoke(C);
            }

            public static implicit operator float(YUE.DUE C) {
                return ZLV.C.Invoke(C);
            }

            public static implicit operator double(YUE.DUE C) {
                return MLV.C.Invoke(C);
            }
        }

        /// <summary>
        /// Pairs a YUE with a double for its one-int method E.
        /// </summary>
        private sealed class GUE
        {
            public YUE C;

            public double S;

            public GUE() {
            }

            internal void E(int C) {
                PLV.C.Invoke(this, C);
            }
        }
    }
    internal class UUE
    {
        private int C;

        private int S;

        private float E;

        private float M;

        private float[] I;

        private float[] D;

        public UUE() {
        }

        /// <summary>
        /// Returns a float array built from the array, an int and a float through XFZ.C; M defaults
        /// to 5, as in YUE.N.
        /// </summary>
        public float[] U(float[] C, int S, float E, int M = 5) {
            return XFZ.C.Invoke(this, C, S, E, M);
        }

        private void O() {
            HFZ.C.Invoke(this);
        }

        private void N() {
            KFZ.C.Invoke(this);
        }

        private void W() {
            UFZ.C.Invoke(this);
        }

        private void J() {
            OFZ.C.Invoke(this);
        }

        /// <summary>
        /// RC takes a Vector&lt;float&gt; with an int and CC returns one for an int;
        /// Vector&lt;float&gt;.Count depends on the machine, so the number of floats each call
        /// covers is not fixed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void RC(Vector<float> C, int S) {
            FFZ.C.Invoke(this, C, S);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Vector<float> CC(int C) {
            return NFZ.C.Invoke(this, C);
        }

        /// <summary>
        /// XUE and KUE share one layout, an int, the owning UUE and a float, while HUE drops the
        /// int.
        /// </summary>
        private sealed class XUE
        {
            public int C;

            public UUE S;

            public float E;

            public XUE() {
            }

            internal void M(int C) {
                VLV.C.Invoke(this, C);
            }
        }

        private sealed class HUE
        {
            public UUE C;

            public float S;

            public HUE() {
            }

            internal void E(int C) {
                ILV.C.Invoke(this, C);
            }
        }

        private sealed class KUE
        {
            public int C;

            public UUE S;

            public float E;

            public KUE() {
            }

            internal void M(int C) {
                QLV.C.Invoke(this, C);
            }
        }
    }
    /// <summary>
    /// Works in double precision beside float: four double arrays sit next to two float arrays, and
    /// TC and AC have the signatures for turning float[] into double[] and back.
    /// </summary>
    internal class NUE
    {
        private double[] C;

        private double[] S;

        private double[] E;

        private double[] M;

        private int I;

        private int D;

        private float U;

        private float O;

        private float[] N;

        private float[] W;

        public NUE() {
        }

        /// <summary>
        /// J and RC share one signature and differ only in the default of I, 24 here and 5 for RC;
        /// M defaults to 1 in both.
        /// </summary>
        public float[] J(float[] C, float[] S, int E, float M = 1f, int I = 24) {
            return BFZ.C.Invoke(this, C, S, E, M, I);
        }

        public float[] RC(float[] C, float[] S, int E, float M = 1f, int I = 5) {
            return WFZ.C.Invoke(this, C, S, E, M, I);
        }

        private double CC(double C, double S) {
            return LFZ.C.Invoke(this, C, S);
        }

        private void SC(double[] C) {
            JFZ.C.Invoke(this, C);
        }

        private void EC() {
            RNZ.C.Invoke(this);
        }

        private float[] AC(double[] C) {
            return CNZ.C.Invoke(this, C);
        }

        private double[] TC(float[] C) {
            return SNZ.C.Invoke(this, C);
        }

        private void ZC(int C) {
            ENZ.C.Invoke(this, C);
        }

        /// <summary>
        /// Carries input and output arrays in both precisions, with two ints, a float and the
        /// owning NUE.
        /// </summary>
        private sealed class OUE
        {
            public float[] C;

            public int S;

            public float E;

            public NUE M;

            public float[] I;

            public double[] D;

            public double[] U;

            public int O;

            public OUE() {
            }

            internal void N(int C) {
                DLV.C.Invoke(this, C);
            }
        }

        private sealed class FUE
        {
            public float[] C;

            public int S;

            public float E;

            public NUE M;

            public float[] I;

            /// <summary>
            /// Lets this holder keep a further per-int body alongside its arrays.
            /// </summary>
            public Action<int> D;

            public FUE() {
            }

            internal void U(int C) {
                GLV.C.Invoke(this, C);
            }
        }
    }
    /// <summary>
    /// The five public static floats are shared by every caller in the process, so a write affects
    /// every later reader.
    /// </summary>
    public class BUE
    {
        public static float C;

        public static float S;

        public static float E;

        public static float M;

        public static float I;

        public BUE() {
        }

        /// <summary>
        /// Nine static helpers, all returning a float; AggressiveInlining asks the JIT to inline
        /// them at each call site.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float D(float C) {
            return ANZ.C.Invoke(C);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float U(float C) {
            return TNZ.C.Invoke(C);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float O(float C) {
            return ZNZ.C.Invoke(C);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float N(float C) {
            return MNZ.C.Invoke(C);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float W(float C) {
            return PNZ.C.Invoke(C);
        }

        /// <summary>
        /// J, RC and CC end in an optional float that defaults to 1E-18 unless the caller passes
        /// another value.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float J(float C, float S, float E = 1E-18f) {
            return VNZ.C.Invoke(C, S, E);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float RC(float C, float S = 1E-18f) {
            return INZ.C.Invoke(C, S);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float CC(float C, float S, float E = 1E-18f) {
            return QNZ.C.Invoke(C, S, E);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float SC(float C) {
            return DNZ.C.Invoke(C);
        }
    }
    /// <summary>
    /// C takes six parameters and S fourteen; S repeats the first six with the same defaults (0.1,
    /// 12, 0.5, 0) and adds further settings, including an optional array CC that defaults to null.
    /// </summary>
    internal static class COE
    {
        public static float[] C(float[] C, int S, float E = 0.1F, int M = 12, float I = 0.5F, int D = 0) {
            return GNZ.C.Invoke(C, S, E, M, I, D);
        }

        public static float[] S(float[] C, int S, float E = 0.1F, int M = 12, float I = 0.5F, int D = 0, float U = 0F, float O = -2F, int N = 5, float W = 0F, float J = 0F, float RC = 0F, float[] CC = null, float SC = 0.6F) {
            return YNZ.C.Invoke(C, S, E, M, I, D, U, O, N, W, J, RC, CC, SC);
        }

        private static float E(float C, out float S, COE.WUE E) {
            return XNZ.C.Invoke(C, out S, E);
        }

        private static float M(float C, COE.WUE S) {
            return HNZ.C.Invoke(C, S);
        }

        private static float I(float C, COE.WUE S) {
            return KNZ.C.Invoke(C, S);
        }

        private sealed class WUE
        {
            public int C;

            public byte[] S;

            public float E;

            public float M;

            public float I;

            public float D;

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

            public float TC;

            public float ZC;

            public int MC;

            public float PC;

            public float VC;

            public float IC;

            public WUE() {
            }
        }

        /// <summary>
        /// Carries the array C, the int S, a second array E and a WUE for the one-int method I.
        /// </summary>
        private sealed class JUE
        {
            public float[] C;

            public int S;

            public float[] E;

            public COE.WUE M;

            public JUE() {
            }

            internal void I(int C) {
                YLV.C.Invoke(this, C);
            }
        }

        private sealed class ROE
        {
            public float[] C;

            public int S;

            public float[] E;

            public COE.WUE M;

            public float[] I;

            public float D;

            public ROE() {
            }

            internal void U(int C) {
                XLV.C.Invoke(this, C);
            }

            internal void O(int C) {
                HLV.C.Invoke(this, C);
            }
        }

        private struct LUE
        {
            public float C;

            public float S;

            public int E;
        }
    }
    /// <summary>
    /// Keeps a size, a float, four float arrays and three int arrays on the instance, so two calls
    /// running on one instance at once share those buffers.
    /// </summary>
    internal class POE
    {
        private int C;

        private float S;

        private float[] E;

        private float[] M;

        private float[] I;

        private int[] D;

        private int[] U;

        private int[] O;

        private float[] N;

        public POE() {
        }

        public float[] W(float[] C, int S, float E) {
            return UNZ.C.Invoke(this, C, S, E);
        }

        public float[] J(float[] C, int S, float E, float M) {
            return ONZ.C.Invoke(this, C, S, E, M);
        }

        public float[] RC(float[] C, int S, float E) {
            return FNZ.C.Invoke(this, C, S, E);
        }

        /// <summary>
        /// Takes a float and three flags, all false by default.
        /// </summary>
        private void CC(float C, bool S = false, bool E = false, bool M = false) {
            NNZ.C.Invoke(this, C, S, E, M);
        }

        /// <summary>
        /// Defaults E to 1 and M to 0.5 and has three flags, all false; the other public methods
        /// take only an array, an int and one or two floats.
        /// </summary>
        public float[] SC(float[] C, int S, float E = 1f, float M = 0.5f, bool I = false, bool D = false, bool U = false) {
            return BNZ.C.Invoke(this, C, S, E, M, I, D, U);
        }

        public float[] EC(float[] C, int S, float E) {
            return WNZ.C.Invoke(this, C, S, E);
        }

        private void AC() {
            LNZ.C.Invoke(this);
        }

        private void TC() {
            JNZ.C.Invoke(this);
        }

        private void ZC() {
            RBZ.C.Invoke(this);
        }

        private void MC() {
            CBZ.C.Invoke(this);
        }

        public float[] PC(float[] C, int S, float E) {
            return SBZ.C.Invoke(this, C, S, E);
        }

        private void VC() {
            EBZ.C.Invoke(this);
        }

        /// <summary>
        /// Returns a float computed from four ints through ABZ.C.
        /// </summary>
        private float IC(int C, int S, int E, int M) {
            return ABZ.C.Invoke(this, C, S, E, M);
        }

        private void QC() {
            TBZ.C.Invoke(this);
        }

        private void DC() {
            ZBZ.C.Invoke(this);
        }

        private void GC(int C) {
            MBZ.C.Invoke(this, C);
        }

        private void YC(int C) {
            PBZ.C.Invoke(this, C);
        }

        private void XC(int C) {
            VBZ.C.Invoke(this, C);
        }

        private void HC(int C) {
            IBZ.C.Invoke(this, C);
        }

        /// <summary>
        /// Holds the owning POE, an int, a float, three flags and an array for its one-int method
        /// O.
        /// </summary>
        private sealed class SOE
        {
            public POE C;

            public int S;

            public float E;

            public bool M;

            public bool I;

            public bool D;

            public float[] U;

            public SOE() {
            }

            internal void O(int C) {
                KLV.C.Invoke(this, C);
            }
        }

        /// <summary>
        /// Holds the owning POE with an int, a float and three flags, and has two one-int methods.
        /// </summary>
        private sealed class EOE
        {
            public POE C;

            public int S;

            public bool E;

            public float M;

            public bool I;

            public bool D;

            public EOE() {
            }

            internal void U(int C) {
                ULV.C.Invoke(this, C);
            }

            internal void O(int C) {
                OLV.C.Invoke(this, C);
            }
        }

        private sealed class AOE
        {
            public POE C;

            public int S;

            public AOE() {
            }

            internal void E(int C) {
                FLV.C.Invoke(this, C);
            }

            internal void M(int C) {
                NLV.C.Invoke(this, C);
            }
        }

        private sealed class TOE
        {
            public POE C;

            public int S;

            public TOE() {
            }

            internal void E(int C) {
                BLV.C.Invoke(this, C);
            }
        }

        private sealed class ZOE
        {
            public POE C;

            public int S;

            public ZOE() {
            }

            internal void E(int C) {
                WLV.C.Invoke(this, C);
            }
        }

        private sealed class MOE
        {
            public int C;

            public POE S;

            public MOE() {
            }

            internal void E(int C) {
                LLV.C.Invoke(this, C);
            }
        }
    }
    public class YOE
    {
        public YOE() {
        }

        public float[] C(float[] C, float[] S, int E) {
            return QBZ.C.Invoke(this, C, S, E);
        }

        public float[] S(float[] C, float[] S, int E) {
            return DBZ.C.Invoke(this, C, S, E);
        }

        public void E(float[] C, float S, int E) {
            GBZ.C.Invoke(this, C, S, E);
        }

        public void M(float[] C, int S, out float E, out float M) {
            YBZ.C.Invoke(this, C, S, out E, out M);
        }

        /// <summary>
        /// The last two floats default to 1 and 0.
        /// </summary>
        public void I(float[] C, int S, float E, float M, float I = 1f, float D = 0f) {
            XBZ.C.Invoke(this, C, S, E, M, I, D);
        }

        /// <summary>
        /// VOE and IOE share one layout: three float arrays and two ints for a one-int method D.
        /// </summary>
        private sealed class VOE
        {
            public float[] C;

            public int S;

            public float[] E;

            public float[] M;

            public int I;

            public VOE() {
            }

            internal void D(int C) {
                JLV.C.Invoke(this, C);
            }
        }

        private sealed class IOE
        {
            public float[] C;

            public int S;

            public float[] E;

            public float[] M;

            public int I;

            public IOE() {
            }

            internal void D(int C) {
                RJV.C.Invoke(this, C);
            }
        }

        /// <summary>
        /// Holds an int, a float array and four floats for its one-int method O.
        /// </summary>
        private sealed class QOE
        {
            public int C;

            public float[] S;

            public float E;

            public float M;

            public float I;

            public float D;

            public float U;

            public QOE() {
            }

            internal void O(int C) {
                CJV.C.Invoke(this, C);
            }
        }

        /// <summary>
        /// Holds a float array with two Vector&lt;float&gt; arrays and two ints, while GOE keeps a
        /// single Vector&lt;float&gt; with an int, an array and a float.
        /// </summary>
        private sealed class DOE
        {
            public float[] C;

            public int S;

            public int E;

            public Vector<float>[] M;

            public Vector<float>[] I;

            public DOE() {
            }

            internal void D(int C) {
                SJV.C.Invoke(this, C);
            }
        }

        private sealed class GOE
        {
            public int C;

            public float[] S;

            public Vector<float> E;

            public float M;

            public int I;

            public GOE() {
            }

            internal void D(int C) {
                EJV.C.Invoke(this, C);
            }
        }
    }
}
