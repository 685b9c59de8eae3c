/*
 * Plain mutable carrier for a layer's progress report: its Guid as a string, a status text, a
 * progress value, and flags for indeterminate display and viewport refresh.
 */
using System.Xml.Serialization;

namespace Gaea.Engine.Core.Layer
{
    public class LayerProgressArgs
    {
        private string guid;

        private string text;

        private double progress;

        private bool isIndeterminate;

        private bool updateViewport;

        /// <summary>
        /// Sets only Progress; Guid and Text stay null and both flags stay false until assigned.
        /// </summary>
        public LayerProgressArgs(double p)
        {
            Progress = p;
        }

        /// <summary>
        /// Leaves every field at its default, with Progress at 0.
        /// </summary>
        public LayerProgressArgs()
        {
        }

        /// <summary>
        /// Held as a string, not a System.Guid, so no format check applies to what is stored.
        /// </summary>
        public string Guid
        {
            get
            {
                return guid;
            }
            set
            {
                guid = value;
            }
        }

        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
            }
        }

        public double Progress
        {
            get
            {
                return progress;
            }
            set
            {
                progress = value;
            }
        }

        public bool IsIndeterminate
        {
            get
            {
                return isIndeterminate;
            }
            set
            {
                isIndeterminate = value;
            }
        }

        public bool UpdateViewport
        {
            get
            {
                return updateViewport;
            }
            set
            {
                updateViewport = value;
            }
        }
    }
}
