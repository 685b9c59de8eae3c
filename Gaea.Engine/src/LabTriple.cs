/// <summary>
/// Immutable value record of a lightness and two channel values, stored as doubles.
/// </summary>
internal readonly record struct LabTriple(
    double Lightness,
    double ChannelA,
    double ChannelB);
