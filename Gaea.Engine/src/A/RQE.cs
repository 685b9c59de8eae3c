/*
 * Keeps the state of a terrain build and the helpers around it: tile layout, tile position and
 * index, the TIL file switch, and tables that map grid sizes to powers of two. SS fills Tiles from
 * a size, CS only creates an empty list and AS clears it, while US and ZS read it back and so need
 * a filled list. PC chooses the TIL path and must run before IC, which writes that file once from
 * a layer's outputs. Export methods flatten 2D float arrays and hand them to QQX. Most remaining
 * methods pass their arguments, often with this instance, to the C member of another type and
 * return its result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Node;
using ImageMagick;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node.BuilderNodes;
using Gaea.Engine.Core.Node.BuilderNodes.Terrace.SoilErosion;
using Gaea.Engine.Core.Serialization;
using Gaea.Engine.Core.Types;
using NLog;
using Constants = Gaea.Engine.Core.Global.Constants;
using ProjectNode = Gaea.Engine.Core.Layer.LayerBase;

namespace A ;

public class RQE
{
    #region Fields/Properties

    /// <summary>
    /// Backing fields for IsTiledBuild, LC and Tiles; tiles stays null until CS or SS assigns a
    /// list.
    /// </summary>
    private bool isTiledBuild;
    private int currentTileIndex;
    private List<IIE> tiles;

    private static Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Should we break the chain, and get all inputs again from the buffer?
    /// True: Get all inputs again
    /// False: use cache where applicable
    /// </summary>
    public bool IsChainBroken { get; set; }

    /// <summary>
    /// Current heightmap path - Best attempt to keep this up to date with saves/loads
    /// </summary>
    public string CurrentPath { get; set; } = "";

    /// <summary>
    /// The location where the chain last started (In full pixel space)
    /// </summary>
    public string BuildLocation { get; set; } = "";

    /// <summary>
    /// The current path
    /// </summary>
    internal ProjectNode O;
    public ProjectNode N;

    /// <summary>
    /// useTil and tilPath are set together by PC; IC does nothing while useTil is false.
    /// </summary>
    private bool useTil;
    private string tilPath;
    private string lastPath = "";

    private VQE acHandler;

    private IQE tcHandler;

    public event VQE AC;

    public event IQE TC;
        
    /// <summary>
    /// Both start at (0,0); AS replaces them with default-constructed RTA values.
    /// </summary>
    private RTA tilePosition = new RTA(0, 0);
    private RTA tilePositionInPixels = new RTA(0, 0);
    /// <summary>
    /// JC reads RI and RD from U.PZA() and asks U.CZA("Saving"); SS and AS call OZA, RZA and SZA on
    /// U.PZA().
    /// </summary>
    internal FZA U = new FZA(new Vector2D(512, 512), CacheLevel.Preview, false);

    /// <summary>
    /// Fourteen sizes in pairs, one just below and one just above each power of two from 128 to
    /// 8192 (127 and 129, 253 and 257, and so on); RS returns their count.
    /// </summary>
    internal int[] W = { 127, 129, 253, 257, 505, 513, 1009, 1025, 2017, 2049, 4033, 4097, 8129, 8193 };
    /// <summary>
    /// Maps each W size and each exact power of two to that power, so 1009, 1024 and 1025 all give
    /// 1024. ZS indexes it with Tiles[0].FZA.RD, so any RD not listed here, 16384 included, throws
    /// KeyNotFoundException.
    /// </summary>
    internal Dictionary<int, int> J = new Dictionary<int, int>
    {
        { 127, 128 },
        { 128, 128 },
        { 129, 128 },
        { 253, 256 },
        { 256, 256 },
        { 257, 256 },
        { 505, 512 },
        { 512, 512 },
        { 513, 512 },
        { 1009, 1024 },
        { 1024, 1024 },
        { 1025, 1024 },
        { 2017, 2048 },
        { 2048, 2048 },
        { 2049, 2048 },
        { 4033, 4096 },
        { 4096, 4096 },
        { 4097, 4096 },
        { 8129, 8192 },
        { 8192, 8192 },
        { 8193, 8192 }
    };
    /// <summary>
    /// The same sizes as J plus 16384, each with a third value: 2 when the size is below its power
    /// of two, 0 when equal to it, 1 when above.
    /// </summary>
    internal Tuple<int, int, int>[] RC = {
        new Tuple<int, int, int>(127, 128, 2),
        new Tuple<int, int, int>(128, 128, 0),
        new Tuple<int, int, int>(129, 128, 1),
        new Tuple<int, int, int>(253, 256, 2),
        new Tuple<int, int, int>(256, 256, 0),
        new Tuple<int, int, int>(257, 256, 1),
        new Tuple<int, int, int>(505, 512, 2),
        new Tuple<int, int, int>(512, 512, 0),
        new Tuple<int, int, int>(513, 512, 1),
        new Tuple<int, int, int>(1009, 1024, 2),
        new Tuple<int, int, int>(1024, 1024, 0),
        new Tuple<int, int, int>(1025, 1024, 1),
        new Tuple<int, int, int>(2017, 2048, 2),
        new Tuple<int, int, int>(2048, 2048, 0),
        new Tuple<int, int, int>(2049, 2048, 1),
        new Tuple<int, int, int>(4033, 4096, 2),
        new Tuple<int, int, int>(4096, 4096, 0),
        new Tuple<int, int, int>(4097, 4096, 1),
        new Tuple<int, int, int>(8129, 8192, 2),
        new Tuple<int, int, int>(8192, 8192, 0),
        new Tuple<int, int, int>(8193, 8192, 1),
        new Tuple<int, int, int>(16384, 16384, 0)
    };

    /// <summary>
    /// Should we use a TIL file?
    /// </summary>
    /// <param name="useTIL"></param>
    public bool PC(bool C = true)
    {
            // Must run before IC, which returns at once while useTil is false; the default
            // argument turns TIL output on and the return value is the flag just set.
            this.useTil = C;

            if (this.useTil)
            {
                this.tilPath = A.Q8V.GRQ;
            }
            else
            {
                this.tilPath = A.Q8V.L7V;
            }

            return this.useTil;
    }
    #endregion

    #region Main Functions

    /// <summary>
    /// Perform a TIL edit
    /// </summary>
    /// <param name="inString"></param>
    /// <returns></returns>
    internal static string VC(string C, bool S = false)
    {
        // S picks which of two suffixes is appended to C, so C is a path prefix; File.ReadAllText
        // throws if the resulting file does not exist.
        string text = ((!S) ? A.Q8V.NQ8KY : A.Q8V.PSD);
        string path = C + text;
        string text2 = File.ReadAllText(path);
        Dictionary<int, string> dictionary = new Dictionary<int, string>
        {
            { 0, "TransparentWhite" },
            { 1, "BottomOpaque" },
            { 2, "CenterOpaque" },
            { 3, "TopOpaque" },
            { 4, "FLExtrudeOpaque" },
            { 5, "FLExtrudeCenter" },
            { 6, "FLExtrudeBottom" },
            { 7, "BLExtrudeOpaque" },
            { 8, "BLExtrudeCenter" },
            { 9, "BLExtrudeBottom" },
            { 10, "FRExtrudeOpaque" },
            { 11, "FRExtrudeCenter" },
            { 12, "FRExtrudeBottom" },
            { 13, "BRExtrudeOpaque" },
            { 14, "BRExtrudeCenter" },
            { 15, "BRExtrudeBottom" }
        };
        Dictionary<int, string> dictionary2 = dictionary;
        // Keys are replaced from 15 down to 0 so longer numbers go first: ascending order would
        // turn 15.dds into 1FLExtrudeCenter.dds by matching 5.dds inside it. Any other name ending
        // in one of these still has its tail rewritten, so 20.dds becomes 2TransparentWhite.dds.
        foreach (KeyValuePair<int, string> item in dictionary2.OrderByDescending(p => p.Key))
        {
            string text3 = item.Key.ToString();
            string textToFind = text3 + ".dds";
            text2 = text2.Replace(textToFind, item.Value + ".dds");
        }

        return text2;
    }


    /// <summary>
    /// Generate a TIL
    /// </summary>
    /// <param name="currentLayer"></param>
    /// <param name="stage"></param>
    internal void IC(Gaea.Engine.Core.Layer.LayerBase C, Gaea.Engine.Core.Cache.CacheLevel S = Gaea.Engine.Core.Cache.CacheLevel.Final)
    {
            // Three early exits, in order: TIL output off, no cached output on port B, or a file
            // already at tilPath, so an existing file is never regenerated.
            if (this.useTil == false)
            {
                return;
            }

            Gaea.Engine.Core.Layer.LayerBase layerBase = C;
            if (layerBase.GetCacheOutputValue(Gaea.Engine.Core.Node.Port.B) == null)
            {
                return;
            }

            if (File.Exists(this.tilPath))
            {
                return;
            }

            float[] array = null;
            try
            {
                // Reads four values of port B under Durability20 at indices 0 to 3; the fourth is
                // truncated to int before all four go to Orientation.S986F9 with the requested
                // cache level and 64.
                float durabilityValueFromComplexPort = layerBase.GetDurabilityValueFromComplexPort(Gaea.Engine.Core.Node.Port.B, Gaea.Engine.Core.Global.Constants.Durability20, 0);
                float durabilityValueFromComplexPort2 = layerBase.GetDurabilityValueFromComplexPort(Gaea.Engine.Core.Node.Port.B, Gaea.Engine.Core.Global.Constants.Durability20, 1);
                float durabilityValueFromComplexPort3 = layerBase.GetDurabilityValueFromComplexPort(Gaea.Engine.Core.Node.Port.B, Gaea.Engine.Core.Global.Constants.Durability20, 2);
                int durabilityValueFromComplexPort4 = (int)layerBase.GetDurabilityValueFromComplexPort(Gaea.Engine.Core.Node.Port.B, Gaea.Engine.Core.Global.Constants.Durability20, 3);
                Gaea.Engine.Core.Cache.CacheLevel cacheLevel = S;
                int num = 64;
                float[] cachedSizedArrayFromBuffer = Gaea.Engine.Core.Node.Transform.Filter.Orientation.S986F9(layerBase.I, layerBase.D, durabilityValueFromComplexPort, durabilityValueFromComplexPort2, durabilityValueFromComplexPort3, durabilityValueFromComplexPort4, cacheLevel, num);
                array = cachedSizedArrayFromBuffer;
            }
            catch (Exception innerException)
            {
                // Any failure while reading is rethrown as InvalidOperationException with the same
                // message and the original kept as inner exception.
                throw new InvalidOperationException(innerException.Message, innerException);
            }

            // Port B outputs are removed from m_outputs only after the reads above have finished.
            layerBase.m_outputs.RemoveAll((c) => c.OutputPort == Gaea.Engine.Core.Node.Port.B);
            Gaea.Engine.Core.Node.BuilderNodes.Terrace.SoilErosion.Terraces spacing = new Gaea.Engine.Core.Node.BuilderNodes.Terrace.SoilErosion.Terraces();
            // First of two EZ5 passes over the 512 × 512 data: LowerSpans 2, Scale 0, Talus 0.03.
            ZZA settings = new ZZA
            {
                Relaxation = 0.0,
                LowerSpans = 2.0,
                Scale = 0.0,
                Talus = 0.03,
                Resolution = 32.0,
                Jitter = 50.0,
                SameLayer = true,
                Spacing = spacing
            };
            float[] heightdata = A.DYA.EZ5(settings, array, 512, 512);
            Gaea.Engine.Core.Node.BuilderNodes.Terrace.SoilErosion.Terraces spacing2 = new Gaea.Engine.Core.Node.BuilderNodes.Terrace.SoilErosion.Terraces
            {
                BlurWeakRidges = true
            };
            // The second pass runs on the first pass's output rather than on array, with
            // LowerSpans 0, Scale 0.3, Talus 0.02 and BlurWeakRidges on; the long literals are
            // those float values widened to double.
            settings = new ZZA
            {
                Relaxation = 0.0,
                LowerSpans = 0.0,
                Scale = 0.30000001192092896,
                Talus = 0.019999999552965164,
                Resolution = 32.0,
                Jitter = 50.0,
                SameLayer = true,
                Spacing = spacing2
            };
            float[] array2 = A.DYA.EZ5(settings, heightdata, 512, 512);
            layerBase.m_outputs.RemoveAll((c) => c.OutputPort == Gaea.Engine.Core.Node.Port.A);
            // 262144 is 512 × 512, matching the passes above; every entry starts at 0 and only the
            // listed indices are set. Where an index is written twice the later write stands, so
            // 65282 and 66050 end as 0 and 131076 stays 1.
            float[] array3 = new float[262144];
            array3[65281] = -1f;
            array3[66049] = -1f;
            array3[66817] = -1f;
            array3[131073] = -1f;
            array3[131841] = -1f;
            array3[196609] = -1f;
            array3[65025] = 0f;
            array3[65793] = 0f;
            array3[66561] = 0f;
            array3[131329] = 0f;
            array3[132097] = 0f;
            array3[196865] = 0f;
            array3[65282] = -1f;
            array3[66050] = -1f;
            array3[66818] = -1f;
            array3[131074] = -1f;
            array3[131842] = -1f;
            array3[196610] = -1f;
            array3[65283] = -0.5f;
            array3[66051] = -0.5f;
            array3[66819] = -0.5f;
            array3[131075] = -0.5f;
            array3[131843] = -0.5f;
            array3[196611] = -0.5f;
            array3[64769] = 1f;
            array3[65537] = 1f;
            array3[66305] = 1f;
            array3[130817] = 1f;
            array3[131585] = 1f;
            array3[196353] = 1f;
            array3[65027] = 0f;
            array3[65795] = 0f;
            array3[66563] = 0f;
            array3[131331] = 0f;
            array3[132099] = 0f;
            array3[196867] = 0f;
            array3[65284] = 1f;
            array3[66052] = 1f;
            array3[66820] = 1f;
            array3[131076] = 1f;
            array3[131844] = 1f;
            array3[196612] = 1f;
            array3[64260] = 1f;
            array3[65028] = 1f;
            array3[65796] = 1f;
            array3[130308] = 1f;
            array3[131076] = 1f;
            array3[195844] = 1f;
            array3[64514] = 0f;
            array3[65282] = 0f;
            array3[66050] = 0f;
            array3[130562] = 0f;
            array3[131330] = 0f;
            array3[196098] = 0f;
            array3[64768] = 0f;
            array3[65536] = 0f;
            array3[66304] = 0f;
            array3[130816] = 0f;
            array3[131584] = 0f;
            array3[196352] = 0f;
            Gaea.Engine.Core.Serialization.LYA terraceStruct = default(Gaea.Engine.Core.Serialization.LYA);
            // HMS takes the first pass's result and SMS the second, both through EZ2, while the
            // fixed array goes through EM8 into ZMS.
            terraceStruct.HMS = A.DYA.EZ2(heightdata);
            terraceStruct.SMS = A.DYA.EZ2(array2);
            terraceStruct.TMS = 0f;
            terraceStruct.ZMS = A.DYA.EM8(array3);
            terraceStruct.YMS = 0f;
            terraceStruct.XMS = A.Q8V.KQ8KY;
            // The struct is serialized by EZ3 and written to tilPath, creating the file that the
            // early exit above checks for.
            byte[] buffer = A.DYA.EZ3(terraceStruct);
            File.WriteAllBytes(this.tilPath, buffer);
    }

    public bool QC(float[] C, string S, bool E = false, bool M = false)
    {
            return KWT.C.Invoke(this, C, S, E, M);
    }

    //Colors
    //0: Transparent White
    //1: Bottom 65537	65281	
    //2: Center 66305	66049
    //3: Top 67073	66817
    //4: FL Opaque 132097	131841
    //5: FL Center 132865	132609
    //6: FL Bottom 133633	133377
    //7: BL Opaque 197633	197377
    //8: BL Center 198401	198145
    //9: BL Bottom 199169	198913
    //10: FR Opaque 132098	131842
    //11: FR Center	132866	132610
    //12: FR Bottom	133634	133378
    //13: BR Opaque	197634	197378
    //14: BR Center	198402	198146
    //15: BR Bottom	199170	198914
    /// <summary>
    /// GlobalColor
    /// </summary>
    private static void ApplyGlobalColor(ImageMagick.MagickImage image)
    {
            // Reads the 256 × 256 area at the top-left corner, transforms it with BW0IOC and
            // writes the result back to the same area; pixels outside it keep their values.
            using (IUnsafePixelCollection<float> pixels = image.GetPixelsUnsafe())
            {
                float[] pixelsUnsafeInternal = pixels.GetArea(0, 0, 256, 256);
                pixels.SetArea(0, 0, 256, 256, A.BV0.BW0IOC(pixelsUnsafeInternal));
            }
    }


    private static void ProcessImagePixels(ImageMagick.MagickImage image)
    {
            using (IUnsafePixelCollection<float> pixels = image.GetPixelsUnsafe())
            {
                float[] pixelsUnsafeInternal = pixels.GetArea(0, 0, 256, 256);
                // Unlike ApplyGlobalColor, nothing is written back with SetArea, and the value
                // returned by EW0IOC is discarded.
                A.BV0.EW0IOC(pixelsUnsafeInternal);
            }
    }

    private bool IsInApplicationDirectory()
    {
            return Gaea.Engine.Helpers.Util.FileSaving.InApplicationDirectory(this.CurrentPath);
    }

    public static string XC(Gaea.Engine.Core.Layer.LayerBase C, Gaea.Engine.Core.Node.Port S)
    {
            return C.GetInputFilePath(S, Gaea.Engine.Core.Global.Constants.InputPath, null).IEI();
    }

    /// <summary>
    /// Write to the heightmap
    /// </summary>
    /// <param name="outputPath"></param>
    /// <param name="heightmap"></param>
    /// <param name="height"></param>
    /// <param name="eBitType"></param>
    /// <param name="exportOutput"></param>
    /// <param name="exportOutputAndQuit"></param>
    /// <param name="addMinimum"></param>
    /// <param name="addMaximum"></param>
    public void HC(string C, float[,] S, float E, int M = 1, bool I = true, bool D = true, float U = 0f, float O = 0f)
    {
            // The array is treated as square: GetLength(0) sizes both dimensions, so a wider array
            // loses its extra columns and a narrower one throws IndexOutOfRangeException.
            int num = S.GetLength(0);
            float[] array = new float[num * num];
            // Parallel.For binds to the local function VC below, which shadows the static VC; each
            // row is one iteration, copied row-major, so S[1,2] with num = 3 lands at index 5.
            Parallel.For(0, num, VC);

            // The copy always happens; only the write is skipped when QQX.PQX() returns false.
            if (A.QQX.PQX() == false)
            {
                return;
            }

            // The write always states 512 × 512 whatever num is; M only changes the eighth
            // argument, 1 for M == 1 and 2 otherwise.
            if (M == 1)
            {
                A.QQX.AQX(6, 1, 512, 512, C, array, 1, 1, 0, 0);
            }
            else
            {
                A.QQX.AQX(6, 1, 512, 512, C, array, 1, 2, 0, 0);
            }

            void VC(int C)
            {
                for (int S2 = 0; S2 < num; S2++)
                {
                    array[C * num + S2] = S[C, S2];
                }
            }
    }

    /// <summary>
    /// Write a texture
    /// </summary>
    /// <param name="outputPath"></param>
    /// <param name="heightmap"></param>
    /// <param name="range"></param>
    /// <param name="eBitType"></param>
    /// <param name="flipY"></param>
    /// <param name="exportOutput"></param>
    /// <param name="exportOutputAndQuit"></param>
    /// <param name="addMinimum"></param>
    /// <param name="renormalizeRange"></param>
    /// <param name="addMaximum"></param>
    public void KC(string C, float[,] S, float E, bool M = false, int I = 1, bool D = true, bool U = true, bool O = false, float N = 0f, float W = 0f)
    {
            int num = S.GetLength(0);
            float[] array = new float[num * num];
            // Same copy as HC, except that M flips rows: with num = 512, output row 0 comes from S
            // row 511.
            Parallel.For(0, num, VC);

            if (A.QQX.PQX() == false)
            {
                return;
            }

            if (M)
            {
                A.QQX.ZQX(0, 1, 512, 512, C, array, E, 0, 0, I, null, 1, 2, 1, "", D, null, null, 0, 0);
            }
            else
            {
                A.QQX.ZQX(0, 1, 512, 512, C, array, E, 0, 0, I, null, 1, 2, 1, "", D, null, null, 0, 0);
            }

            void VC(int C)
            {
                for (int S2 = 0; S2 < num; S2++)
                {
                    array[C * num + S2] = S[M ? num - 1 - C : C, S2];
                }
            }
    }

    internal void UC(string C, IMagickImage<float> S, bool E = false)
    {
            // Packs the path, image and flag into a KYA using KYA.EZS, then hands it to QQX.WQX.
            KYA imageSaveData = Gaea.Engine.Core.Serialization.TGA.Save.SaveData(C, S, null, null, null, KYA.EZS, E);
            A.QQX.WQX(imageSaveData);
    }

    private static float[] ReadFirstChannel(ImageMagick.IMagickImage C)
    {
            // The buffer holds exactly 262144 values: an image with more pixels throws
            // IndexOutOfRangeException, one with fewer leaves trailing zeros. When the image is
            // not IMagickImage<float> the as-cast yields null and GetPixels throws
            // NullReferenceException.
            float[] array = new float[262144];
            int num = 0;
            foreach (ImageMagick.IPixel<float> item in (C as ImageMagick.IMagickImage<float>).GetPixels())
            {
                array[num++] = item.GetChannel(0);
            }

            return array;
    }

    private static float[] RoundAndNormalize(float[] C)
    {
            // Works in place over exactly 262144 entries, so a shorter array throws; each value is
            // rounded up by RoundUp and divided by 65535, so 1000.2 becomes 1001/65535 and 65535
            // becomes 1. The array returned is C itself.
            for (int S = 0; S < 262144; S++)
            {
                C[S] = RoundUp(C[S]) / 65535f;
            }

            return C;
    }

    private static void LogExportRange(float[] C, string S, int E)
    {
            // On an empty array the loop never runs and the log shows float.MaxValue,
            // float.MinValue and a range of -Infinity, since their difference overflows; E labels
            // the line.
            float num = float.MaxValue;
            float num2 = float.MinValue;
            for (int S2 = 0; S2 < C.Length; S2++)
            {
                if (C[S2] < num)
                {
                    num = C[S2];
                }

                if (C[S2] > num2)
                {
                    num2 = C[S2];
                }
            }

            ILogger logger = Log;
            logger.Debug($"Export {E} Minimum {num} Maximum {num2} Range {num2 - num}");
    }

    private static void LogExportRangeByName(float[] C, string S, int E)
    {
            // Same scan as LogExportRange, labelled with the name S instead of the index.
            float num = float.MaxValue;
            float num2 = float.MinValue;
            for (int S2 = 0; S2 < C.Length; S2++)
            {
                if (C[S2] < num)
                {
                    num = C[S2];
                }

                if (C[S2] > num2)
                {
                    num2 = C[S2];
                }
            }

            ILogger logger = Log;
            logger.Debug($"Export {S} Minimum {num} Maximum {num2} Range {num2 - num}");
    }

    private static void LogRaw16Range(string C, float[] S, bool E = false)
    {
            // Same min/max scan, labelled ExportRAW16 with the name C.
            float num = float.MaxValue;
            float num2 = float.MinValue;
            for (int S2 = 0; S2 < S.Length; S2++)
            {
                if (S[S2] < num)
                {
                    num = S[S2];
                }

                if (S[S2] > num2)
                {
                    num2 = S[S2];
                }
            }

            ILogger logger = Log;
            logger.Debug($"ExportRAW16 {C} Minimum {num} Maximum {num2} Range {num2 - num}");
    }

    /// <summary>
    /// Log the sample count and range of a float[] for a PNG export
    /// </summary>
    /// <param name="outputFile"></param>
    /// <param name="input"></param>
    private static void LogPngRange(string C, float[] S)
    {
            // Logs the sample count, minimum and maximum as three separate debug lines, with no
            // range.
            float num = float.MaxValue;
            float num2 = float.MinValue;
            for (int E = 0; E < S.Length; E++)
            {
                if (S[E] < num)
                {
                    num = S[E];
                }

                if (S[E] > num2)
                {
                    num2 = S[E];
                }
            }

            ILogger logger = Log;
            logger.Debug($"ExportPNG samples {S.Length}");
            ILogger loggerMinimum = Log;
            loggerMinimum.Debug($"Minimum is {num}");
            ILogger loggerMaximum = Log;
            loggerMaximum.Debug($"Maximum is {num2}");
    }
    #endregion

    #region Initialization

    #endregion

    #region Rendering/Calculating

    internal System.Guid[] US()
    {
            // Needs Tiles to be set, since a null list throws NullReferenceException; ids come
            // back in list order, so index i matches Tiles[i].
            List<System.Guid> list = new List<System.Guid>();
            foreach (IIE tiles in this.Tiles)
            {
                list.Add(tiles.BLuid);
            }

            return list.ToArray();
    }
            /// <summary>
    /// Round up to the next whole number
    /// </summary>
    /// <param name="C"></param>
    /// <returns></returns>
    private static float RoundUp(float C)
    {
            // Truncates toward zero and adds one for any fraction, which is a ceiling for positive
            // values only: 2.3 gives 3, but -1.5 gives 0 rather than -1. Whole numbers come back
            // unchanged.
            int num = (int)C;
            if ((float)num == C)
            {
                return num;
            }

            return (float)(num + 1);
    }

    /// <summary>
    /// Returns the tile offsets used for tiled builds.
    /// </summary>
    /// <returns></returns>
    public static RTA[] NS()
    {
            // Builds a new array on each call; ZS uses only the first three offsets.
            return new RTA[5]
            {
                new RTA(0, 0),
                new RTA(256, 256),
                new RTA(512, 512),
                new RTA(256, 512),
                new RTA(512, 256)
            };
    }

    /// <summary>
    /// BS() gates SS, ZS and ProcessTiles.
    /// </summary>
    public static bool BS()
    {
            return VJT.C.Invoke();
    }
    #endregion
    public RQE()
    {

    }
    #region Status Functions

    internal bool IsTiledBuild
    {
        get
        {
            return isTiledBuild;
        }
        set
        {
            isTiledBuild = value;
        }
    }

    internal RTA TilePosition
    {
        get
        {
            return tilePosition;
        }
        set
        {
            tilePosition = value;
        }
    }

    internal RTA TilePositionInPixels
    {
        get
        {
            return tilePositionInPixels;
        }
        set
        {
            tilePositionInPixels = value;
        }
    }

    internal int LC
    {
        get
        {
            return currentTileIndex;
        }
        set
        {
            currentTileIndex = value;
        }
    }

    internal int JC
    {
        get
        {
            int num2;
            // With RI of 0 the count is 1. Otherwise, with num from S9X.BS(), it is 1 when
            // QQX.SQX() is false and RD ≤ num, else RD / num + 1, raised to at least 2 while
            // U.CZA("Saving") is true. With num = 8192, RD 16384 gives 3; RD 4096 with SQX true
            // gives 1, or 2 when saving.
            if (U.PZA().RI != 0)
            {
                int num = S9X.BS();
                num2 = (((!A.QQX.SQX()) && U.PZA().RD <= num) ? 1 : ((!U.CZA("Saving")) ? (U.PZA().RD / num + 1) : Math.Max(2, U.PZA().RD / num + 1)));
            }
            else
            {
                num2 = 1;
            }

            return num2;
        }
    }

    internal int RS => W.Length;

    internal List<IIE> Tiles
    {
        get
        {
            return tiles;
        }
        set
        {
            tiles = value;
        }
    }

    #endregion

    #region Unorganized

    internal void CS()
    {
            // Only creates an empty list when none exists; an existing list, even a filled one, is
            // kept.
            if (Tiles == null)
            {
                Tiles = new List<IIE>();
            }
    }

    internal void SS(RTA C)
    {
            // When BS() is false nothing changes, Tiles and U included.
            if (!BS())
            {
                return;
            }

            U.PZA().OZA(1);
            // The old list is cleared and dropped before the switch, so a size not handled below
            // leaves Tiles null.
            this.Tiles?.Clear();
            this.Tiles = null;
            switch (C.RI)
            {
                case 0:
                    // The count follows the same rule as JC, but on C.RD. Count 1 gives a single
                    // IIE with frcAllTiles set, and count 2 gives four entries from 16384 down to
                    // 2048. Larger counts have no case and leave Tiles null.
                    switch ((!A.QQX.SQX() && C.RD <= S9X.BS())
                        ? 1
                        : (U.CZA("Saving") ? Math.Max(2, C.RD / S9X.BS() + 1) : C.RD / S9X.BS() + 1))
                    {
                        case 1:
                            this.Tiles = new List<IIE>()
                            {
                                new IIE(frcAllTiles: true)
                            };
                            break;

                        case 2:
                            this.Tiles = new List<IIE>()
                            {
                                new IIE(16384, 16384),
                                new IIE(8192, 8192),
                                new IIE(4096, 4096),
                                new IIE(2048, 2048)
                            };
                            break;
                    }

                    break;

                // Sizes just below or just above a power of two get four entries of that power,
                // the later three built with extra arguments; exact powers and 16384 get a single
                // entry. 127 and 129 therefore produce the same list.
                case 127:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(128, 128),
                        new IIE(128, 128, 128),
                        new IIE(128, 128, 0, 128),
                        new IIE(128, 128, 128, 128)
                    };
                    break;

                case 128:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(128, 128)
                    };
                    break;

                case 129:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(128, 128),
                        new IIE(128, 128, 128),
                        new IIE(128, 128, 0, 128),
                        new IIE(128, 128, 128, 128)
                    };
                    break;

                case 253:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(256, 256),
                        new IIE(256, 256, 256),
                        new IIE(256, 256, 0, 256),
                        new IIE(256, 256, 256, 256)
                    };
                    break;

                case 256:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(256, 256)
                    };
                    break;

                case 257:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(256, 256),
                        new IIE(256, 256, 256),
                        new IIE(256, 256, 0, 256),
                        new IIE(256, 256, 256, 256)
                    };
                    break;

                case 505:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(512, 512),
                        new IIE(512, 512, 512),
                        new IIE(512, 512, 0, 512),
                        new IIE(512, 512, 512, 512)
                    };
                    break;

                case 512:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(512, 512)
                    };
                    break;

                case 513:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(512, 512),
                        new IIE(512, 512, 512),
                        new IIE(512, 512, 0, 512),
                        new IIE(512, 512, 512, 512)
                    };
                    break;

                case 1009:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(1024, 1024),
                        new IIE(1024, 1024, 1024),
                        new IIE(1024, 1024, 0, 1024),
                        new IIE(1024, 1024, 1024, 1024)
                    };
                    break;

                case 1024:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(1024, 1024)
                    };
                    break;

                case 1025:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(1024, 1024),
                        new IIE(1024, 1024, 1024),
                        new IIE(1024, 1024, 0, 1024),
                        new IIE(1024, 1024, 1024, 1024)
                    };
                    break;

                case 2017:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(2048, 2048),
                        new IIE(2048, 2048, 2048),
                        new IIE(2048, 2048, 0, 2048),
                        new IIE(2048, 2048, 2048, 2048)
                    };
                    break;

                case 2048:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(2048, 2048)
                    };
                    break;

                case 2049:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(2048, 2048),
                        new IIE(2048, 2048, 2048),
                        new IIE(2048, 2048, 0, 2048),
                        new IIE(2048, 2048, 2048, 2048)
                    };
                    break;

                case 4033:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(4096, 4096),
                        new IIE(4096, 4096, 4096),
                        new IIE(4096, 4096, 0, 4096),
                        new IIE(4096, 4096, 4096, 4096)
                    };
                    break;

                case 4096:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(4096, 4096)
                    };
                    break;

                case 4097:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(4096, 4096),
                        new IIE(4096, 4096, 4096),
                        new IIE(4096, 4096, 0, 4096),
                        new IIE(4096, 4096, 4096, 4096)
                    };
                    break;

                case 8129:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(8192, 8192),
                        new IIE(8192, 8192, 8192),
                        new IIE(8192, 8192, 0, 8192),
                        new IIE(8192, 8192, 8192, 8192)
                    };
                    break;

                case 8192:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(8192, 8192)
                    };
                    break;

                case 8193:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(8192, 8192),
                        new IIE(8192, 8192, 8192),
                        new IIE(8192, 8192, 0, 8192),
                        new IIE(8192, 8192, 8192, 8192)
                    };
                    break;

                case 16384:
                    this.Tiles = new List<IIE>()
                    {
                        new IIE(16384, 16384)
                    };
                    break;
            }

            // Runs after every switch outcome, including one that left Tiles null, whenever BS()
            // was true.
            A.P9X.YAM(true);
    }

    internal void AS()
    {
            // Resets U's PZA() state, drops Tiles and replaces both positions, then calls SZA(1);
            // unlike SS it does not check BS().
            U.PZA().RZA();
            this.Tiles = null;
            this.tilePositionInPixels = new RTA();
            this.tilePosition = new RTA();
            U.PZA().SZA(1);
    }

    internal double ZS(CQE C)
    {
            // Returns the fixed 3.0 when BS() is false, without touching Tiles.
            if (!BS())
            {
                return 3.0;
            }

            double num = 0.0;
            int num2 = 0;
            // Needs a non-empty Tiles and a Tiles[0].FZA.RD listed in J, or the lookup throws. The
            // loop covers offsets (0,0), (256,256) and (512,512); num2 is 0 for B and for any
            // value of C without a case, making the result 0.
            foreach (RTA item in NS().Take(3))
            {
                int num3 = J[Tiles[0].FZA.RD];
                int RI = item.RI;
                int RD = item.RD;
                switch (C)
                {
                    case CQE.B:
                        num2 = 0;
                        break;

                    case CQE.Top:
                        // Top uses RI when RD is 0 and RI positive, otherwise RD; Left mirrors
                        // this. A coordinate plus num3 above 16386 would cap the value at 16384
                        // minus the coordinate, but with offsets of at most 512 and J values of at
                        // most 8192 that never happens, so each adds num3.
                        num2 = RD == 0 && RI > 0 ? ((RI + num3 > 16386) ? (16384 - RI) : num3) : ((RD + num3 > 16386) ? (16384 - RD) : num3);
                        break;

                    case CQE.Left:
                        num2 = RI == 0 && RD > 0 ? ((RD + num3 > 16386) ? (16384 - RD) : num3) : ((RI + num3 > 16386) ? (16384 - RI) : num3);
                        break;

                    case CQE.Top2:
                        // num3 - J[...] + RD reduces to RD, so Top2 adds the smaller of RD and
                        // num3, and Left2 does the same with RI. With num3 = 512 the sum is 0 +
                        // 256 + 512 = 768, giving 768 / 4096 = 0.1875.
                        num2 = RD >= J[Tiles[0].FZA.RD] ? num3 : num3 - J[Tiles[0].FZA.RD] + RD;
                        break;

                    case CQE.Left2:
                        num2 = RI >= J[Tiles[0].FZA.RD] ? num3 : num3 - J[Tiles[0].FZA.RD] + RI;
                        break;

                    case CQE.Main:
                        num2 = J[Tiles[0].FZA.RD];
                        break;
                }

                num += (double)num2;
            }

            // The sum is halved twice and divided by 2048: Main with num3 = 512 sums to 1536 and
            // gives 1536 / 4096 = 0.375.
            return num / (double)2 / 2048.0;
    }

    public static CQE MS(int C)
    {
            return NLT.C.Invoke(C);
    }

    internal static void PS(bool C = true)
    {
            BLT.C.Invoke(C);
    }
    #endregion
    /// <summary>
    /// AE accepts one of these and defaults to FakeBuild.
    /// </summary>
    public enum QIE
    {
        NormalBuild,
        ShortcutBuild,
        FakeBuild
    }
    #region attempt new shortbuilds

    internal static float[] VS(IIE heightmapTile, SQE chunkInstance, float[] currentData, float[] tilingData)
    {
            // The argument-less P9X.YAM() chooses between MQE.HRL and BlendTiles; SS calls
            // YAM(true) at its end.
            switch (A.P9X.YAM())
            {
                case true:
                    return A.MQE.HRL(heightmapTile, chunkInstance, currentData, tilingData);

                default:
                    return BlendTiles(currentData, tilingData, chunkInstance.FZA.RD, chunkInstance.GYA.FZA.RD, chunkInstance.GYA.H, chunkInstance.GYA.V);
            }
    }

    internal static void IS()
    {
            LLT.C.Invoke();
    }

    private static float[] BlendTiles(float[] C, float[] S, int E, int M, int I, int D, bool U = true)
    {
            // C goes through a fixed chain of BV0 calls, the first with the size, offset and flag
            // arguments; only the chain's last result reaches IW0AOC.AW0IOC together with S.
            float[] input = A.BV0.CW0IOC(C, null, E, M, I, D, U);
            input = A.BV0.CW0IOC(input);
            input = A.BV0.AW0IOC(input);
            input = A.BV0.BW0IOC(input);
            input = A.BV0.CW0IOC(input);
            input = A.BV0.AW0IOC(input);
            input = A.BV0.EW0IOC(input);
            input = A.BV0.AW0IOC(input);
            IW0AOC.AW0IOC(S, input, E, M, I, D, U);
            // The array returned is C itself, after the three LV0 calls with 18, 10 and 10 receive
            // it; the chain's result is not what comes back.
            A.LV0.QW0IOC(C, null, E, 18f);
            A.LV0.JW0IOC(C, null, E, 10f);
            A.LV0.GW0IOC(C, null, E, 10f);
            return C;
    }

    private static Dictionary<RTA, float[]> ProcessTiles(Dictionary<RTA, float[]> C, int S, int E)
    {
            // Without BS() the dictionary passes through unchanged.
            if (!BS())
            {
                return C;
            }

            return A.BV0.DW0IOC(C, S, E);
    }

    internal static void GS(bool C = false)
    {
            CJT.C.Invoke(C);
    }

    internal static float[] YS(float[] C)
    {
            // Works in place over exactly 262144 entries, like RoundAndNormalize but with no
            // rounding, so 32767.5 becomes 32767.5 / 65535.
            for (int S = 0; S < 262144; S++)
            {
                C[S] /= 65535f;
            }

            return C;
    }

    internal static void XS(Gaea.OrganizeFiles C = Gaea.OrganizeFiles.NodeSubfolder, bool S = false)
    {
            EJT.C.Invoke(C, S);
    }

    internal static string HS(Gaea.Engine.Core.Layer.LayerBase C)
    {
            Gaea.Engine.Core.Node.Port cachedOutput = C.GetOutputValue().CachedOutput;
            // Picks UC when the layer has an input on its cached output port, OC otherwise.
            string path = C.hasInput(cachedOutput) ? Constants.UC : Constants.OC;
            return path;
    }

    public static string KS(Gaea.Engine.Core.Layer.LayerBase C, Gaea.Engine.Core.Node.Port S)
    {
            return C.CPD(S, Constants.GC, null);
    }
    #endregion

    #region Build Chain

    /// <summary>
    /// Every method from here to the end forwards to the C member of a matching type, passing this
    /// first when it is an instance method, and returns what that member returns.
    /// </summary>
    public void WS(IEnumerable<Gaea.Engine.Core.Layer.LayerBase> C)
    {
            HJT.C.Invoke(this, C);
    }

    internal static void LS(ZZA C, bool S = true)
    {
            KJT.C.Invoke(C, S);
    }

    internal static string JS(string C)
    {
            return UJT.C.Invoke(C);
    }

    /// <summary>
    /// C is passed by ref, so the call can replace the caller's layer variable.
    /// </summary>
    public bool RE(ref Gaea.Engine.Core.Layer.LayerBase C, bool S = false)
    {
            return OJT.C.Invoke(this, ref C, S);
    }

    private void PrepareLayer(ref Gaea.Engine.Core.Layer.LayerBase C)
    {
            FJT.C.Invoke(this, ref C);
    }

    /// <summary>
    /// Both heightfields come back through the out parameters handed to NJT.C.
    /// </summary>
    private bool TryGetHeightfields(ZZA C, out Heightfield S, out List<Heightfield> E)
    {
            return NJT.C.Invoke(this, C, out S, out E);
    }

    internal static void EE(ref Gaea.Engine.Core.Layer.LayerBase C, bool S)
    {
            BJT.C.Invoke(ref C, S);
    }

    /// <summary>
    /// Without a second argument the build mode is FakeBuild.
    /// </summary>
    public void AE(Gaea.Engine.Core.Layer.LayerBase C, RQE.QIE S = RQE.QIE.FakeBuild)
    {
            WJT.C.Invoke(this, C, S);
    }

    public bool TE(Gaea.Engine.Core.Layer.LayerBase C, Gaea.Engine.Core.Layer.LayerBase S)
    {
            return LJT.C.Invoke(this, C, S);
    }

    public List<Gaea.Engine.Core.Layer.LayerBase> ZE(Gaea.Engine.Core.Layer.LayerBase C)
    {
            return JJT.C.Invoke(this, C);
    }

    public List<Gaea.Engine.Core.Layer.LayerBase> ME(Gaea.Engine.Core.Layer.LayerBase C)
    {
            return RRZ.C.Invoke(this, C);
    }

    public string PE(Gaea.Engine.Core.Layer.LayerBase C)
    {
            return CRZ.C.Invoke(this, C);
    }

    internal static void VE(Gaea.Engine.Core.Layer.LayerBase C, OZA S)
    {
            SRZ.C.Invoke(C, S);
    }

    public void IE()
    {
            ERZ.C.Invoke(this);
    }

    public void QE()
    {
            ARZ.C.Invoke(this);
    }

    internal Gaea.Engine.Core.Layer.LayerBase DE(Gaea.Engine.Core.Layer.LayerBase C)
    {
            return TRZ.C.Invoke(this, C);
    }

    public bool GE(Gaea.Engine.Core.Layer.LayerBase C, IEnumerable<Gaea.Engine.Core.Layer.LayerBase> S)
    {
            return ZRZ.C.Invoke(this, C, S);
    }

    public List<Gaea.Engine.Core.Layer.LayerBase> YE(IEnumerable<Gaea.Engine.Core.Layer.LayerBase> C)
    {
            return MRZ.C.Invoke(this, C);
    }

    public List<Gaea.Engine.Core.Layer.LayerBase> XE(IEnumerable<Gaea.Engine.Core.Layer.LayerBase> C)
    {
            return PRZ.C.Invoke(this, C);
    }

    public bool HE(Gaea.Engine.Core.Layer.LayerBase C, IEnumerable<Gaea.Engine.Core.Layer.LayerBase> S)
    {
            return VRZ.C.Invoke(this, C, S);
    }

    /// <summary>
    /// Virtual, so an override replaces the forwarding to YRZ.C unless it calls the base method; MC
    /// below works the same way with XRZ.C.
    /// </summary>
    protected virtual void ZC(Gaea.Engine.Core.Layer.LayerBase C, bool S = false, Exception E = null)
    {
            YRZ.C.Invoke(this, C, S, E);
    }

    protected virtual void MC(Gaea.Engine.Core.Layer.LayerBase C)
    {
            XRZ.C.Invoke(this, C);
    }

    public static int KE(int C)
    {
            return HRZ.C.Invoke(C);
    }

    public static int UE(int C)
    {
            return KRZ.C.Invoke(C);
    }

    public IEnumerable<Gaea.Engine.Core.Layer.LayerBase> OE()
    {
            return URZ.C.Invoke(this);
    }

    public IEnumerable<Gaea.Engine.Core.Layer.LayerBase> FE()
    {
            return ORZ.C.Invoke(this);
    }

    private void ProcessLayer(Gaea.Engine.Core.Layer.LayerBase C)
    {
            FRZ.C.Invoke(this, C);
    }
    #endregion
}
