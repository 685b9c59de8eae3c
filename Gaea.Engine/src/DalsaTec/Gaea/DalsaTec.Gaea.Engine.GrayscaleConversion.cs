using System;

namespace DalsaTec.Gaea
{
    /// <summary>
    /// Options for grayscale conversions
    /// </summary>
    public enum GrayscaleConversion : Int32
    {
        /// <summary>
        /// Normal RGB average with equal contribution
        /// </summary>
        Average = 0,
        /// <summary>
        /// ITU-R BT.601, 0.299R + 0.587G + 0.114B
        /// </summary>
        BT601 = 1,
        /// <summary>
        /// ITU-R BT.709 0.2126R + 0.7152G + 0.0722B
        /// </summary>
        BT709 = 2,
        /// <summary>
        /// Simply use the R channel as-is not mixing it all down to a single float channel
        /// </summary>
        RedChannel = 3,
    }
}
