using System;

namespace Gaea.Core.Types;

/// <summary>
/// A struct for housing color stop data.
/// </summary>
/// <remarks>Used in LUT generation.</remarks>
internal struct ColorStop
{
    #region Fields

    /// <summary>
    /// String representing a RGBA hex definition for color.
    /// </summary>
    private string color;

    /// <summary>
    /// A double between 0 and 1 delegating the stop position.
    /// </summary>
    private double offset;

    #endregion

    #region Properties

    /// <summary>
    /// Field representing the color used.
    /// </summary>
    /// <value>A string containing hex information for color (RGB and A).</value>
    internal string Color
    {
        // The Color string is stored as given without any format check; a default ColorStop has a
        // null color.
        get => color;
        set => color = value;
    }

    /// <summary>
    /// Field representing the stop offset for the position of this color in the gradient.
    /// </summary>
    /// <value>A double between 0 and 1.</value>
    internal double Offset
    {
        // Offset is documented as ranging from 0 to 1, but neither the setter nor the constructor
        // enforces that range.
        get => offset;
        set => offset = value;
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Overloaded constructor which forces color stop definition and offset setting.
    /// </summary>
    /// <param name="color_stop">RGBA hex color.</param>
    /// <param name="offset">Double between 0 and 1.</param>
    public ColorStop(string color_stop, double offset) {
        // Set:
        color = color_stop; this.offset = offset;
    }
    
    #endregion
}
