/*
 * Edits a heightmap through a movable window. LoadHeightmap keeps the full map in Mask and builds
 * a 512-pixel Heightmap for the preview image. MoveView clamps offsets and stores
 * Mask.ClipBuffer's SampleSize result in Array. ApplyStroke snapshots Array into StackHist for
 * Undo, blends the stroke's output into Array by blendWeights, and passes the result to
 * ArrayUtils.PasteBuffer with Mask at the view offsets. Because ApplyStroke clones Array, it needs
 * MoveView to have filled Array first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Gaea.Core;
using Gaea.Engine.Core.Painter;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Engine.Tools;
using Gaea.Services.Renderer;
using ImageMagick;
using NLog;

namespace Gaea.Engine.Painter.Utils
{
    internal class PaintSurface
    {
        #region Fields

        internal byte[] Preview;
        internal MagickImage Image;
        internal float[] Array;
        internal float[] Heightmap;
        internal int VisibleMapOffX;
        internal int VisibleMapOffY;
        internal float[] Mask;
        private bool isReprocessing;
        private bool isBusy;
        internal Stroke Stroke = new CEtool();
        internal List<float[]> StackList = new List<float[]>();
        internal int SampleSize = 2048;
        internal int RenderSize = 1024;
        private static Logger log = LogManager.GetCurrentClassLogger();
        internal List<float[]> StackHist = new List<float[]>();
        private int targetSize = 4096;
        /// <summary>
        /// Per-cell weights for mixing a stroke into Array. Their length sets how many cells
        /// ApplyStroke blends, so Array and the stroke's output must be at least that long.
        /// </summary>
        private float[] blendWeights = MaskGenerator.Create(large: true);
        
        #endregion

        #region ctor
        public PaintSurface()
        {
            Stroke.W();
        }
        #endregion

        #region Properties
        
        internal int TargetSize
        {
            get => targetSize;
            set => targetSize = value;
        }
        
        internal bool IsReprocessing
        {
            get => isReprocessing;
            set => isReprocessing = value;
        }
        
        public bool IsBusy
        {
            get => isBusy;
            set => isBusy = value;
        }
        #endregion

        #region Events

        // Declare the delegate (if using non-generic pattern). 
        public delegate void PreviewUpdatedHandler(BitmapSource i);

        // Declare the event. 
        public event PreviewUpdatedHandler PreviewUpdated;

        /// <summary>
        /// UpdatePreview passes null here, so subscribers read the new image from Preview rather
        /// than from the argument.
        /// </summary>
        protected virtual void OnPreviewUpdated(BitmapSource preview)
        {
            PreviewUpdated?.Invoke(preview);
        }

#endregion

        /// <summary>
        /// Makes a fresh stroke of the template's runtime type, which Activator needs to have a
        /// parameterless constructor. It gives the new stroke a cloned ParamList so that edits to
        /// it leave the template alone.
        /// </summary>
        internal Stroke CreateStroke(int OffsetX, int OffsetY)
        {
            Stroke result = Activator.CreateInstance(Stroke.GetType()) as Stroke;
            result.Params = Stroke.Params.Clone() as ParamList;
            result.Offset = new Coord(OffsetX, OffsetY);
            result.VisibleOffset = new Coord(VisibleMapOffX, VisibleMapOffY);
            return result;
        }

        internal bool ApplyStroke(Stroke PaintStroke)
        {
            int stroke_start_x = PaintStroke.Position.X;
            int stroke_startY = PaintStroke.Position.Y;
            int visible_start_x = stroke_start_x - 1024;
            int visible_start_y = stroke_startY - 1024;
           
            // The four checks reduce the window start to 0 or 1024. A stroke at x 3000 gives 1976,
            // which is capped to 1024, so the position becomes 1976. A stroke at x 1500 gives 476,
            // which the last check sets to 0. Any position of 2048 or more ends at 1024, and any
            // lower position ends at 0.
            if (visible_start_x + 1024 > 2048)
                visible_start_x = 1024;

            if (visible_start_y + 1024 > 2048)
                visible_start_y = 1024;

            if (visible_start_x - 1024 < 0)
                visible_start_x = 0;

            if (visible_start_y - 1024 < 0)
                visible_start_y = 0;

            stroke_start_x -= visible_start_x;
            stroke_startY -= visible_start_y;

            PaintStroke.Position = new Coord(stroke_start_x, stroke_startY);
            
            
            StackHist.Add(Array.Clone() as float[]);
            
            ClearStack();
            

            float[] stroked = PaintStroke.O(ref Array)[0];

            
            // Linear mix per cell: weight 1 takes the stroke's value, 0 keeps the old one, and
            // 0.25 gives 0.25·stroke + 0.75·old. Each index is written by one iteration only, so
            // no locking is needed; -1 leaves parallelism unbounded.
            Parallel.For(0, blendWeights.Length, new ParallelOptions { MaxDegreeOfParallelism = -1 }, i =>
            {
                 this.Array[i] = stroked[i] * blendWeights[i] + this.Array[i] * (1f - blendWeights[i]);
            });
            
            // Uses the same offsets MoveView used to clip Array out of Mask.
            ArrayUtils.PasteBuffer(ref Mask, Array, VisibleMapOffX, VisibleMapOffY);
            
            return true;
        }

        internal void ClearStack()
        {
            StackList.Clear();
        }

        internal void ClearHistory()
        {
            StackHist.Clear();
        }

        internal void SaveHistory()
        {
        }

        internal void Undo()
        {
            if (StackHist.Count == 0)
            {
                return;
            }

            // Restores a copy of the newest snapshot, then removes that snapshot; Remove matches
            // it by reference because each snapshot is a distinct array. With no history the call
            // does nothing.
            Array = (float[]) StackHist.Last().Clone();
            StackHist.Remove(StackHist.Last());
        }

        public void SendBrush(string brush, float size, Color color)
        {
            // Fields are joined with "|" after the fixed "0x29" lead. size is divided by 4, so 100
            // is sent as "25", and the color's scRGB channels follow.
            List<string> _params = new List<string>
            {
                "0x29",
                brush, 
                (size / 4).ToString(),
                color.ScR.ToString(),
                color.ScG.ToString(),
                color.ScB.ToString()
            };
            var final = string.Join("|", _params);
            JAJ.UY(final);
        }

        internal void LoadHeightmap(ref float[] Hell)
        {
            // Mask refers to the caller's array rather than a copy.
            Mask = Hell;
            // The Size setting is 512 only while the preview map is built and rendered, and is set
            // to 2048 afterwards.
            XCZ.KY.Settings.Size = 512;
            using (MagickImage image = XCZ.JZ(Hell))
            {
                image.Resize(512, 512);
                image.ColorType = ColorType.Grayscale;
                Heightmap = XCZ.RZ(image);
            }
            UpdatePreview();
            XCZ.KY.Settings.Size = 2048;
            // Clearing the stack and history after loading keeps Undo from restoring snapshots of
            // a previous map.
            ClearStack();
            ClearHistory();
        }
        
        internal void UpdatePreview()
        {
            // A failure is logged and not rethrown. If it comes from the render call, Preview
            // keeps its old value and no event fires.
            try
            {
                log.Trace("Minimap!");
                RenderService instance = Gaea.Services.Services.Get<RenderService>();
                Preview = instance.I(ref Heightmap, null, false, default(Guid), false);
                OnPreviewUpdated(null);
            }
            catch (Exception ex)
            {
                log.Error(() => ex.ToString());
            }
        }

        internal void MoveView(Coord point)
        {
            MoveView(point.X, point.Y);
        }

        internal void MoveView(int X = 0, int Y = 0)
        {
            // Clamps each offset into 0..TargetSize-SampleSize: with 4096 and 2048, X 3000 becomes
            // 2048 and -10 becomes 0. If SampleSize exceeds TargetSize, the second check forces 0.
            X = X + SampleSize > TargetSize ? TargetSize - SampleSize : X;
            X = X < 0 ? 0 : X;
            Y = Y + SampleSize > TargetSize ? TargetSize - SampleSize : Y;
            Y = Y < 0 ? 0 : Y;
          
             VisibleMapOffX = X;
             VisibleMapOffY = Y;
             Array = Mask.ClipBuffer(X, Y, SampleSize, SampleSize);
        }
    }
}
