using System;

namespace Gaea.UI.Controls.ColorBox.Implementation
{
    /// <summary>
    /// Indicates the valid spin directions.
    /// </summary>
    [Flags]
    internal enum ValidSpinDirections
    {
        /// <summary>
        /// Cannot spin in either direction.
        /// </summary>
        None = 0x0000000,

        /// <summary>
        /// Indicates that spinning the greater values (ex. 0 -> 100) is allowed.
        /// </summary>
        Increase = 0x0000001,

        /// <summary>
        /// Indicates that spinning the the smaller values (ex. 100 -> 0) is allowed.
        /// </summary>
        Decrease = 0x0000002,
    }

    /// <summary>
    /// Determines what types of special values are allowed.
    /// </summary>
    internal enum AllowedSpecialValues
    {
        /// <summary>
        /// Indicates that no special values are allowed.
        /// </summary>
        None = 0x00000000,

        /// <summary>
        /// Indicates that NaN is a valid special value.
        /// </summary>
        NaN = 0x00000001,
        
        /// <summary>
        /// Indicates that +infinity is a valid special value.
        /// </summary>
        PositiveInfinity = 0x00000002,
        
        /// <summary>
        /// Indicates that -infinity is a valid special value.
        /// </summary>
        NegativeInfinity = 0x00000004,
        
        /// <summary>
        /// Indicates that either +infinity or -infinity are valid special values.
        /// </summary>
        AnyInfinity = 0x00000006,
        
        /// <summary>
        /// Indicates that NaN, +unfinity, and -infinity are valid values.
        /// </summary>
        Any = 0x00000007,
    }

    /// <summary>
    /// Determines brush types
    /// </summary>
    [Flags]
    internal enum BrushTypes
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// Solid
        /// </summary>
        Solid = 1,

        /// <summary>
        /// Linear
        /// </summary>
        Linear = 2,

        /// <summary>
        /// Radial
        /// </summary>
        Radial = 3,
    }
}
