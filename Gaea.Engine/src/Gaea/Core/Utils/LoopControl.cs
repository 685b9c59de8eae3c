namespace Gaea.Core.Utils
{
    /// <summary>
    /// Used in foreach loops to control status and progress.
    /// </summary>
    public struct LoopControl
    {
        private bool showProgress;
        private int progressInterval;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoopControl"/> struct.
        /// </summary>
        /// <param name="progress">Show progress.</param>
        /// <param name="interval">Progress interval.</param>
        public LoopControl(bool progress = true, int interval = 1500)
        {
            showProgress = progress;
            // No lower bound is enforced, so zero or negative intervals pass through unchanged.
            progressInterval = interval;
        }

        /// <summary>
        /// Show progress.
        /// </summary>
        public bool ShowProgress { get => showProgress; set => showProgress = value; }

        /// <summary>
        /// Progress interval.
        /// </summary>
        public int Interval { get => progressInterval; set => progressInterval = value; }
    }
}
