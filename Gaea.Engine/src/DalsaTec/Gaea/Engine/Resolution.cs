/*
 * Holds a two-dimensional integer size as a mutable value type, with component-wise arithmetic and
 * with comparisons against another resolution or a single integer, which counts as the same size
 * on both axes. Conversions let it act as a Vector2 or be built from an int. ToString picks its
 * number format from a stored threshold.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DalsaTec.Gaea.Engine;

[Serializable]
public struct Resolution
{
    public int X;
    public int Y;

    public Resolution(int size)
    {
        this.X = size;
        this.Y = size;
    }
    
    public Resolution(int x, int y)
    {
        this.X = x;
        this.Y = y;
    }

    public Resolution(Resolution other)
    {
        this.X = other.X;
        this.Y = other.Y;
    }

    public bool Equals(Resolution other)
    {
        return this.X == other.X && this.Y == other.Y;
    }

    public int Area => X * Y;

    public static bool operator ==(Resolution a, Resolution b)
    {
        return a.X == b.X && a.Y == b.Y;
    }

    /// <summary>
    /// Compares against a square size: true only when both X and Y equal b, so (4,4)==4 holds but
    /// (4,2)==4 does not.
    /// </summary>
    public static bool operator ==(Resolution a, int b)
    {
        return a.X == b && a.Y == b;
    }

    /// <summary>
    /// Exact negation of the square comparison: true when either axis differs from b.
    /// </summary>
    public static bool operator !=(Resolution a, int b)
    {
        return a.X != b || a.Y != b;
    }

    public static bool operator !=(Resolution a, Resolution b)
    {
        return a.X != b.X || a.Y != b.Y;
    }

    public static Resolution operator +(Resolution a, int b)
    {
        return new Resolution(a.X + b, a.Y + b);
    }

    public static Resolution operator +(Resolution a, Resolution b)
    {
        return new Resolution(a.X + b.X, a.Y + b.Y);
    }

    public static Resolution operator -(Resolution a, Resolution b)
    {
        return new Resolution(a.X - b.X, a.Y - b.Y);
    }

    public static Resolution operator -(Resolution a, int b)
    {
        return new Resolution(a.X - b, a.Y - b);
    }

    public static Resolution operator *(Resolution a, Resolution b)
    {
        return new Resolution(a.X * b.X, a.Y * b.Y);
    }

    /// <summary>
    /// Scales each axis in float, then casts, truncating toward zero: (5,3)*0.5f gives (2,1).
    /// </summary>
    public static Resolution operator *(Resolution a, float b)
    {
        return new Resolution((int)(a.X * b), (int)(a.Y * b));
    }

    /// <summary>
    /// Integer division on each axis truncates: (5,3)/2 gives (2,1), and a b of zero throws
    /// DivideByZeroException.
    /// </summary>
    public static Resolution operator /(Resolution a, int b)
    {
        return new Resolution(a.X / b, a.Y / b);
    }

    public static implicit operator Vector2(Resolution resolution)
    {
        return new Vector2(resolution.X, resolution.Y);
    }

    /// <summary>A square resolution of the given size (nodes write a size where a resolution is taken).</summary>
    public static implicit operator Resolution(int size) => new Resolution(size);

    public override string ToString()
    {
        // If either axis is above the threshold stored at index 35, both numbers use the large
        // format.
        if(X > ResourceArrays.GetInt32(35) || Y > ResourceArrays.GetInt32(35))
        {
            string largeFormat = ResourceStrings.LookupString(26556);
            return $"{X.ToString(largeFormat)}x{Y.ToString(largeFormat)}";
        }
        else
        {
            string smallFormat = ResourceStrings.LookupString(29441);
            return $"{X.ToString(smallFormat)}x{Y.ToString(smallFormat)}";
        }
    }
}
