using System.Numerics;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Provides a way to map bytes to a vector
/// </summary>
public struct Byte3
{
    private byte _r;
    private byte _g;
    private byte _b;

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        // Boxed values of any other type, and null, compare unequal.
        if (obj is not Byte3 b) return false;
        return Equals(b);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Uses the same three channels that Equals compares, so equal values hash the same.
        return HashCode.Combine(R, G, B);
    }

    /// <summary>
    /// Default initialized the <see cref="Byte3"/> struct.
    /// </summary>
    public Byte3()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Byte3"/> struct.
    /// </summary>
    /// <param name="v">The v.</param>
    public Byte3(byte v)
    {
        R = v;
        G = v;
        B = v;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Byte3"/> struct.
    /// </summary>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <param name="z">The z.</param>
    public Byte3(byte x, byte y, byte z = 0)
    {
        // If z is left out it defaults to 0. So Byte3(10, 20) gives B = 0.
        R = x;
        G = y;
        B = z;
    }

    /// <summary>
    /// Gets or sets the first value.
    /// </summary>
    /// <value>
    /// The r.
    /// </value>
    public byte R { readonly get => _r; set => _r = value; }

    /// <summary>
    /// Gets or sets the second value.
    /// </summary>
    /// <value>
    /// The green.<br />
    /// </value>
    public byte G { readonly get => _g; set => _g = value; }

    /// <summary>
    /// Gets or sets the third value.
    /// </summary>
    /// <value>
    /// The blue.
    /// </value>
    public byte B { readonly get => _b; set => _b = value; }

    /// <inheritdoc />
    public bool Equals(Byte3 other)
    {
        if (R.Equals(other.R))
            if (G.Equals(other.G))
                return B.Equals(other.B);
        return false;
    }

    /// <inheritdoc />
    public static bool operator ==(Byte3 a, Byte3 b)
    {
        // These compare the channels directly in the same R, G, B order as Equals, so == and
        // Equals always agree.
        if (a.R == b.R)
            if (a.G == b.G)
                return a.B == b.B;
        return false;
    }

    /// <inheritdoc />
    public static bool operator !=(Byte3 a, Byte3 b)
    {
        // If R differs, the values are unequal straight away. Otherwise they are unequal if G or B
        // differs. This is the exact opposite of ==.
        if (a.R == b.R)
            return a.G != b.G || a.B != b.B;
        return true;
    }

    /// <summary>
    /// Performs an implicit conversion from <see cref="Byte3"/> to <see cref="Vector3"/>.
    /// </summary>
    /// <param name="f">The f.</param>
    /// <returns>
    /// The result of the conversion.
    /// </returns>
    public static implicit operator Vector3(Byte3 f)
    {
        // Each channel is mapped into the range 0 to 1. For example, 255 gives 1, 128 gives about
        // 0.502, and 0 gives 0.
        return new Vector3(f.R / 255f, f.G / 255f, f.B / 255f);
    }


    /// <summary>
    /// Serializes to a string.
    /// </summary>
    /// <returns>
    /// A <see cref="string" /> that represents this instance.
    /// </returns>
    public override string ToString()
    {
        // The output is comma-separated in R, G, B order, for example "10, 20, 0".
        return $"{R}, {G}, {B}";
    }
    /// <summary>
    /// To the bytes.
    /// </summary>
    /// <returns></returns>
    public byte[] ToBytes()
    {
        // A new three-byte array is made on each call, in R, G, B order. Changing it does not
        // touch this value.
        var bytes = new byte[3];
        bytes[0] = R;
        bytes[1] = G;
        bytes[2] = B;

        return bytes;
    }
}
