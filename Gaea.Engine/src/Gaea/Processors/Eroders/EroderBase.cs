using System;
using System.Threading.Tasks;
using Gaea.Engine.Core.Painter;
using Gaea.Processors;

namespace Gaea.Processors.Eroders
{
    /// <summary>
    /// なんかやるひと
    /// </summary>
    public class EroderBase
    {

        /// <summary>
        /// Set if you want to get a stroke
        /// </summary>
        public bool CaptureStrokes { get; set; } = false;
        /// <summary>
        /// Set if you want to get a LandFlow
        /// </summary>
        public bool CaptureFlow { get; set; } = false;
        /// <summary>
        /// If set to formulate erosion without calculating to the end
        /// </summary>
        public int Infinite { get; set; } = 0;

        //--------------------------------------------------------------
        // Initialization
        //--------------------------------------------------------------

        public void PreviewHeightfield(float[][] HeightMap, int DocH, int DocW)
        {
            // Flattens the jagged rows into one row-major buffer, index Y * DocW + X, so row 2,
            // column 3 of a 10-wide map lands at 23.
            float[] HeightMap_v = new float[DocH * DocW];
            Parallel.For(0, DocH, Y =>
            {
                Parallel.For(0, DocW, X =>
                {
                    // Divides by 65535 so heights on a 0..65535 scale come out as 0..1; each cell
                    // is written once, so the parallel loops never collide.
                    HeightMap_v[Y * DocW + X] = HeightMap[Y][X]/65535;
                });
            });
            BPreview.PreviewHeightfield(HeightMap_v, false, false);
            return;
        }


        //--------------------------------------------------------------
        // Events
        //--------------------------------------------------------------
        public event IterationCompleted IterationCompleted;

        protected virtual void OnIterationCompleted(HeightStack stack)
        {
            // Raising the event with no subscribers is a no-op rather than a null dereference.
            IterationCompleted?.Invoke(this, stack);
        }


        public event NotifyProgress NotifyProgress;

        protected virtual void OnNotifyProgress(double progress)
        {
            // Progress goes to MATA.Processors.Progress and to the NotifyProgress event
            // subscribers.
            MATA.Processors.Progress(progress);
            NotifyProgress?.Invoke(progress);
        }

    }
}
