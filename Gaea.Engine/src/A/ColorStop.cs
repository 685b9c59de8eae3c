/*
 * A color string paired with a numeric offset, held as a mutable value type with plain get and set
 * accessors.
 */
namespace A;

internal struct ColorStop
{
    private string color;
    private double offset;

    public ColorStop(string color, double offset)
    {
        // The struct is zeroed first because its fields must be definitely assigned before the
        // constructor can pass this by reference.
        this = default;
        RSQ.J(ref this, color);
        GSQ.J(ref this, offset);
    }

    internal string Color
    {
        get => color;
        set => color = value;
    }

    internal double Offset
    {
        get => offset;
        set => offset = value;
    }
}
