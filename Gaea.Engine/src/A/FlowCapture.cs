/*
 * Holds two capture flags and an Infinite count as plain properties, and raises Captured with an
 * NTA argument and ProgressChanged with a progress value through protected virtual methods that a
 * subclass can call or override; with no handler attached, raising does nothing.
 */
namespace A
{
    public class FlowCapture
    {
        private bool captureStrokes;
        private bool captureFlow;
        private int infinite;

        public bool CaptureStrokes
        {
            get => captureStrokes;
            set => captureStrokes = value;
        }

        public bool CaptureFlow
        {
            get => captureFlow;
            set => captureFlow = value;
        }

        public int Infinite
        {
            get => infinite;
            set => infinite = value;
        }

        public event VLE Captured;

        public event MLE ProgressChanged;

        protected virtual void OnCaptured(NTA e)
        {
            Captured?.Invoke(this, e);
        }

        protected virtual void OnProgressChanged(double progress)
        {
            ProgressChanged?.Invoke(this, progress);
        }
    }
}
