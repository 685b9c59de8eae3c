/*
 * Bundles whether progress is shown with a reporting interval taken from the ms argument.
 */
namespace Gaea.Engine.Core.Painter
{
    public struct ProgressOptions
    {
        private bool showProgress;

        private int interval;

        /// <summary>
        /// new ProgressOptions() and default bypass this constructor, giving false and 0 rather
        /// than true and 1500.
        /// </summary>
        public ProgressOptions(bool show = true, int ms = 1500)
        {
            showProgress = show;
            interval = ms;
        }

        public bool ShowProgress
        {
            get
            {
                return showProgress;
            }
            set
            {
                showProgress = value;
            }
        }

        public int Interval
        {
            get
            {
                return interval;
            }
            set
            {
                interval = value;
            }
        }
    }
}
