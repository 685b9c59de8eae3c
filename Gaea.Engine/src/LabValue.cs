/// <summary>
/// A LAB color value with L, A, B components.
/// </summary>
internal readonly record struct LabValue( double L, double A, double B );
