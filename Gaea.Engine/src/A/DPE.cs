namespace A;

/// <summary>
/// C holds the width and S the height, as the constructor assigns them. This is a mutable value
/// type, so every copy is independent.
/// </summary>
public struct DPE
{
    public int C;

    public int S;

    public DPE(int width, int height)
    {
        C = width;
        S = height;
    }

    public DPE(DPE copy)
    {
        C = copy.C;
        S = copy.S;
    }

    /// <summary>
    /// E takes this by ref, so the struct is not copied for the call.
    /// </summary>
    public bool E(DPE other)
    {
        return KGT.C.Invoke(ref this, other);
    }
}
