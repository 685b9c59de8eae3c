/*
 * Gathers engine helpers behind one static class; all behaviour lives in the targets. Each method
 * and property forwards its arguments unchanged, including ref and in ones, to the static C member
 * of another type and returns what that yields. The signatures cover numeric values, layers looked
 * up by Guid, a terrain, and float arrays, float[,] grids, jagged rows, Heightfield and
 * ImageMagick images. The nested classes keep state in public fields and pass themselves, with
 * their arguments, to a delegate held in another type's C member.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using ImageMagick;
using NLog;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.World;
using Gaea.Engine.Core.Types;

namespace A
{
    internal static class EngineUtil
    {
        /// <summary>
        /// NLog names this logger after the containing class. The field is not readonly, so it can
        /// be reassigned.
        /// </summary>
        internal static Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Nothing here keeps the action or the interval; both go straight to EHT.C.
        /// </summary>
        internal static void RunOnTimer(int interval, Action action)
        {
            EHT.C(interval, action);
        }

        /// <summary>
        /// These numeric properties store nothing. Each read calls the target again, so two reads
        /// can differ if the target's result changes between them.
        /// </summary>
        public static float FloatSetting1
        {
            get
            {
                return AHT.C();
            }
        }

        public static float FloatSetting2
        {
            get
            {
                return THT.C();
            }
        }

        /// <summary>
        /// flag defaults to true and is passed through as is.
        /// </summary>
        internal static string GetText(bool flag = true)
        {
            return ZHT.C(flag);
        }

        internal static int IntSetting1
        {
            get
            {
                return MHT.C();
            }
        }

        internal static int IntSetting2
        {
            get
            {
                return PHT.C();
            }
        }

        internal static int IntSetting3
        {
            get
            {
                return VHT.C();
            }
        }

        internal static int IntSetting4
        {
            get
            {
                return IHT.C();
            }
        }

        internal static float FloatSetting3
        {
            get
            {
                return QHT.C();
            }
        }

        internal static int IntSetting5
        {
            get
            {
                return DHT.C();
            }
        }

        internal static int IntSetting6
        {
            get
            {
                return GHT.C();
            }
        }

        internal static int IntSetting7
        {
            get
            {
                return YHT.C();
            }
        }

        internal static float FloatSetting4
        {
            get
            {
                return XHT.C();
            }
        }

        internal static int IntSetting8
        {
            get
            {
                return HHT.C();
            }
        }

        internal static float FloatSetting5
        {
            get
            {
                return KHT.C();
            }
        }

        internal static float FloatSetting6
        {
            get
            {
                return UHT.C();
            }
        }

        /// <summary>
        /// LayerManager, AllLayers, Context, State and Terrain are also fetched anew on every
        /// access. Keep a local copy if several uses must see the same instance.
        /// </summary>
        internal static LayerManager LayerManager
        {
            get
            {
                return OHT.C();
            }
        }

        /// <summary>
        /// Extension on Guid, so callers can write id.ToLayer(). FindLayer below takes the same
        /// Guid but calls JHT.C instead of FHT.C, so the two need not agree.
        /// </summary>
        internal static LayerBase ToLayer(this Guid id)
        {
            return FHT.C(id);
        }

        internal static IEnumerable<LayerBase> AllLayers
        {
            get
            {
                return NHT.C();
            }
        }

        internal static BZA Context
        {
            get
            {
                return BHT.C();
            }
        }

        internal static RQE State
        {
            get
            {
                return WHT.C();
            }
        }
        
        internal static Terrain Terrain
        {
            get
            {
                return LHT.C();
            }
        }

        internal static LayerBase FindLayer(Guid id)
        {
            return JHT.C(id);
        }

        /// <summary>
        /// The result is whatever RKT.C returns for the int; this method checks no range.
        /// </summary>
        internal static bool IsValid(int value)
        {
            return RKT.C(value);
        }

        /// <summary>
        /// ImageToGrid and ImageToHeightfield both take a MagickImage, but they go to different
        /// targets, CKT.C and TKT.C.
        /// </summary>
        internal static float[,] ImageToGrid(MagickImage image)
        {
            return CKT.C(image);
        }

        /// <summary>
        /// All three Adjust overloads default mode to EFE.CFE.S. The array form returns a result.
        /// The two image forms return nothing and report only through their ref parameter, which
        /// lets the callee replace the caller's image reference.
        /// </summary>
        internal static float[] Adjust(float[] values, float amount, EFE.CFE mode = EFE.CFE.S)
        {
            return SKT.C(values, amount, mode);
        }

        internal static void Adjust(ref MagickImage image, float amount, EFE.CFE mode = EFE.CFE.S)
        {
            EKT.C(ref image, amount, mode);
        }

        internal static void Adjust(ref IMagickImage<float> image, float amount, EFE.CFE mode = EFE.CFE.S)
        {
            AKT.C(ref image, amount, mode);
        }

        internal static Heightfield ImageToHeightfield(MagickImage image)
        {
            return TKT.C(image);
        }

        /// <summary>
        /// Each TransformA and TransformB pair differs only in ref. The ref form lets MKT.C or
        /// VKT.C reassign the caller's variable as well as return an array, while the plain form
        /// cannot change that variable.
        /// </summary>
        internal static float[] TransformA(float[] values)
        {
            return ZKT.C(values);
        }

        internal static float[] TransformA(ref float[] values)
        {
            return MKT.C(ref values);
        }

        internal static float[] TransformB(float[] values)
        {
            return PKT.C(values);
        }

        internal static float[] TransformB(ref float[] values)
        {
            return VKT.C(ref values);
        }

        /// <summary>
        /// These grid overloads take float[,] and go to IKT.C and QKT.C, which are separate from
        /// the array targets above.
        /// </summary>
        internal static float[,] TransformA(float[,] grid)
        {
            return IKT.C(grid);
        }

        internal static float[,] TransformB(float[,] grid)
        {
            return QKT.C(grid);
        }

        /// <summary>
        /// GridToArray and GridToArrayAlt have the same signature but forward to DKT.C and GKT.C.
        /// Choose between them by target, not by name.
        /// </summary>
        internal static float[] GridToArray(float[,] grid)
        {
            return DKT.C(grid);
        }

        internal static float[] GridToArrayAlt(float[,] grid)
        {
            return GKT.C(grid);
        }

        internal static float[,] ArrayToGrid(float[] values)
        {
            return YKT.C(values);
        }

        internal static float[][] ArrayToRows(float[] values)
        {
            return XKT.C(values);
        }

        internal static float[] RowsToArray(float[][] rows)
        {
            return HKT.C(rows);
        }

        /// <summary>
        /// The two ref Resample overloads return nothing, so their only output is what KKT.C or
        /// UKT.C leave in values. The third overload returns an array instead, and its flag
        /// defaults to false.
        /// </summary>
        internal static void Resample(ref float[] values, Vector2D size)
        {
            KKT.C(ref values, size);
        }

        internal static void Resample(ref float[] values, int size)
        {
            UKT.C(ref values, size);
        }

        internal static float[] Resample(float[] values, int size, bool flag = false)
        {
            return OKT.C(values, size, flag);
        }

        /// <summary>
        /// The image builders come in variants with the same signature, each routed to its own
        /// target: GridToImage and GridToImageAlt, and ArrayToImage, ArrayToImageAlt, ArrayToImageB
        /// and ArrayToImageC. The ref variants can also replace the caller's array.
        /// </summary>
        internal static MagickImage GridToImage(float[,] grid)
        {
            return FKT.C(grid);
        }

        internal static MagickImage GridToImageAlt(float[,] grid)
        {
            return NKT.C(grid);
        }

        internal static MagickImage ArrayToImage(float[] values)
        {
            return BKT.C(values);
        }

        internal static MagickImage ArrayToImageAlt(float[] values)
        {
            return WKT.C(values);
        }

        internal static MagickImage ArrayToImage(ref float[] values)
        {
            return LKT.C(ref values);
        }

        internal static MagickImage ArrayToImageB(float[] values)
        {
            return JKT.C(values);
        }

        internal static MagickImage ArrayToImageC(float[] values)
        {
            return RUT.C(values);
        }

        internal static MagickImage ArrayToImageB(ref float[] values)
        {
            return CUT.C(ref values);
        }

        /// <summary>
        /// Extension methods on IMagickImage&lt;float&gt;. ToFloatArray and ToFloatArrayAlt forward
        /// to SUT.C and EUT.C respectively.
        /// </summary>
        internal static float[] ToFloatArray(this IMagickImage<float> image) {
            return SUT.C(image); 
        }

        internal static float[] ToFloatArrayAlt(this IMagickImage<float> image)
        {
            return EUT.C(image);
        }

        /// <summary>
        /// SetPixels returns nothing. Its ref overload can also swap the caller's array, and
        /// SetPixelsAlt goes to ZUT.C instead.
        /// </summary>
        internal static void SetPixels(this IMagickImage<float> image, float[] values)
        {
            AUT.C(image, values);                                                                                                                      }

        internal static void SetPixels(this IMagickImage<float> image, ref float[] values)
        {
            TUT.C(image, ref values);                                                                                                                }

        internal static void SetPixelsAlt(this IMagickImage<float> image, float[] values)
        {
            ZUT.C(image, values);                                                                                                                      }  

        public static float[,] ProcessGrid(float[,] grid)
        {
            return MUT.C(grid);                                                                                                               }

        public static float[] ProcessArray(float[] values)
        {
            return PUT.C(values);                                                                                                                }

        /// <summary>
        /// in passes the array reference read-only, so VUT.C and IUT.C cannot reassign the caller's
        /// variable. The array's elements can still be written.
        /// </summary>
        public static float[] ProcessArrayA(in float[] values)
        {
            return VUT.C(values);                                                                                                               }

        public static float[] ProcessArrayB(in float[] values)
        {
            return IUT.C(values);                                                                                                               }

        /// <summary>
        /// text is forwarded unchanged, so how null or empty input is handled depends on QUT.C.
        /// </summary>
        internal static string Clean(string text)
        {
            return QUT.C(text); 
        }

        /// <summary>
        /// The static constructor creates Instance once, through HQT.S(). The three instance
        /// methods hand this object and their arguments to the delegates held in ZXV.C, MXV.C and
        /// PXV.C.
        /// </summary>
        [Serializable]
        internal sealed class LambdaCache
        {
            public static readonly EngineUtil.LambdaCache Instance;

            /// <summary>
            /// These static fields are writable and shared by every user of the class, so any code
            /// can replace them.
            /// </summary>
            public static Func<LayerBase, bool> LayerPredicate;

            public static Func<char, bool> CharPredicate;

            public static Func<string, char, string> Appender;

            static LambdaCache()
            {
                Instance = HQT.S();
            }

            public LambdaCache()
            {
            }

            internal bool MatchLayer(LayerBase layer)
            {
                return ZXV.C.Invoke(this, layer);  
            }

            internal bool MatchChar(char c)
            {
                return MXV.C.Invoke(this, c);  
            }

            internal string Append(string text, char c)
            {
                return PXV.C.Invoke(this, text, c);   

            }
        }

        /// <summary>
        /// OnElapsed has the signature of the System.Timers ElapsedEventHandler. Action is its only
        /// state, and VXV.C receives the closure together with the sender and the event args.
        /// </summary>
        private sealed class TimerClosure
        {
            public Action Action;

            public TimerClosure()
            {
            }

            internal void OnElapsed(object sender, ElapsedEventArgs e)
            {
                  VXV.C.Invoke(this, sender, e);   

            }
        }

        /// <summary>
        /// The closure classes below share one pattern. The creator fills the public fields, then
        /// Body(int) passes this instance and the index to a delegate in another type's C member.
        /// Those fields are the only data that delegate gets besides the index, so they must be set
        /// before Body runs.
        /// </summary>
        private sealed class ImageGridClosure
        {
            public float[,] Grid;

            public float[] Values;

            public MagickImage Image;

            public ImageGridClosure()
            {
            }

            internal void Body(int index)
            {
                  IXV.C.Invoke(this, index);                                                                       

            }
        }

        /// <summary>
        /// The four ScaleClosure classes have identical fields but forward to different targets:
        /// QXV, DXV, GXV and YXV. Which class is instantiated decides which target runs.
        /// </summary>
        private sealed class ScaleClosure1
        {
            public int First;

            public int Second;

            public float[] Values;

            public float Amount;

            public int Third;

            public int Fourth;

            public ScaleClosure1()
            {
            }

            internal void Body(int index)
            {
                QXV.C.Invoke(this, index);   

            }
        }

        private sealed class ScaleClosure2
        {
            public int First;

            public int Second;

            public float[] Values;

            public float Amount;

            public int Third;

            public int Fourth;

            public ScaleClosure2()
            {
            }

            internal void Body(int index)
            {
                DXV.C.Invoke(this, index);   

            }
        }

        private sealed class ScaleClosure3
        {
            public int First;

            public int Second;

            public float[] Values;

            public float Amount;

            public int Third;

            public int Fourth;

            public ScaleClosure3()
            {
            }

            internal void Body(int index)
            {
                GXV.C.Invoke(this, index);

            }
        }

        private sealed class ScaleClosure4
        {
            public int First;

            public int Second;

            public float[] Values;

            public float Amount;

            public int Third;

            public int Fourth;

            public ScaleClosure4()
            {
            }

            internal void Body(int index)
            {
                  YXV.C.Invoke(this, index);                                                                       

            }
        }

        /// <summary>
        /// RowAction is itself an Action&lt;int&gt;. It is stored beside Grid and Size, and all
        /// three reach XXV.C through this instance.
        /// </summary>
        private sealed class RowActionClosure
        {
            public float[,] Grid;

            public int Size;

            public Action<int> RowAction;

            public RowActionClosure()
            {
            }

            internal void Body(int index)
            {
                  XXV.C.Invoke(this, index);   

            }
        }

        /// <summary>
        /// Grid is the only state, so HXV.C gets nothing beyond the grid and the index.
        /// </summary>
        private sealed class GridClosure
        {
            public float[,] Grid;

            public GridClosure()
            {
            }

            internal void Body(int index)
            {
                 HXV.C.Invoke(this, index);   

            }
        }

        /// <summary>
        /// ArrayToGridClosure1 and ArrayToGridClosure2 have the same fields and differ only in
        /// target, KXV.C or UXV.C.
        /// </summary>
        private sealed class ArrayToGridClosure1
        {
            public float[] Values;

            public int Size;

            public float[,] Grid;

            public ArrayToGridClosure1()
            {
            }

            internal void Body(int index)
            {
                KXV.C.Invoke(this, index);                                                                       

            }
        }

        private sealed class ArrayToGridClosure2
        {
            public float[] Values;

            public int Size;

            public float[,] Grid;

            public ArrayToGridClosure2()
            {
            }

            internal void Body(int index)
            {
                UXV.C.Invoke(this, index);

            }
        }

        /// <summary>
        /// Grid, Values and Size all reach OXV.C only through this instance, so all three need
        /// values before Body is called.
        /// </summary>
        private sealed class GridToArrayClosure
        {
            public float[,] Grid;

            public float[] Values;

            public int Size;

            public GridToArrayClosure()
            {
            }

            internal void Body(int index)
            {
                 OXV.C.Invoke(this, index);   

            }
        }

        /// <summary>
        /// Rows, Values and Size reach FXV.C together with each index.
        /// </summary>
        private sealed class RowsToArrayClosure
        {
            public float[][] Rows;

            public float[] Values;

            public int Size;

            public RowsToArrayClosure()
            {
            }

            internal void Body(int index)
            {
                  FXV.C.Invoke(this, index);    

            }
        }

        /// <summary>
        /// Values and Rows reach NXV.C together with each index.
        /// </summary>
        private sealed class ArrayToRowsClosure
        {
            public float[] Values;

            public float[][] Rows;

            public ArrayToRowsClosure()
            {
            }

            internal void Body(int index)
            {
                 NXV.C.Invoke(this, index);                                                                       

            }
        }

        /// <summary>
        /// ImageFillClosure1 and ImageFillClosure2 share the same three fields and differ only in
        /// target, BXV.C or WXV.C.
        /// </summary>
        private sealed class ImageFillClosure1
        {
            public float[] Values;

            public MagickImage Image;

            public float[,] Grid;

            public ImageFillClosure1()
            {
            }

            internal void Body(int index)
            {
                 BXV.C.Invoke(this, index);  

            }
        }

        private sealed class ImageFillClosure2
        {
            public float[] Values;

            public MagickImage Image;

            public float[,] Grid;

            public ImageFillClosure2()
            {
            }

            internal void Body(int index)
            {
                WXV.C.Invoke(this, index);   

            }
        }
    }
}
