using System;

namespace DalsaTec.Gaea;

/// <summary>
/// None is 0, so an unset value means the manual 0 to 1 range.
/// </summary>
public enum RangeRemap : Int32
{
    /// <summary>
    /// Use a manual 0 - 1 range
    /// </summary>
    None = 0,
    /// <summary>
    /// Use the natural autolevels
    /// </summary>
    Autolevel = 1,
    /// <summary>
    /// Use histogram equalization
    /// </summary>
    Equalize = 2,
}

/// <summary>
/// Percentage is 0, so an unset slider type reads as a percentage.
/// </summary>
public enum SliderType : Int32
{
    /// <summary>
    /// Slider is an actual percentage
    /// </summary>
    Percentage = 0,
    /// <summary>
    /// Slider is a float value that has no relationship to percentage
    /// </summary>
    Float = 1,
    /// <summary>
    /// Slider is a whole number only
    /// </summary>
    Integer = 2,
    /// <summary>
    /// Slider is used to represent a direction
    /// </summary>
    Degrees = 3,
    /// <summary>
    /// Slider is used to represent an absolute altitude
    /// </summary>
    Altitude = 4,
}
