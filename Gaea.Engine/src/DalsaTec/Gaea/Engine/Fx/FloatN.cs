namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Represents a collection of floats with individual float min max
/// </summary>
[Serializable]
public class FloatN
{
    private float _min;
    /// <summary>
    /// The default range is 0 to 1. Min and Max can be set to anything, and nothing checks that Min
    /// is not above Max.
    /// </summary>
    private float _max = 1;
    private readonly List<float> _values;

    /// <summary>
    /// Gets the count.
    /// </summary>
    /// <value>
    /// The count.
    /// </value>
    public int Count => _values.Count;

    /// <summary>
    /// Gets or sets the minimum.
    /// </summary>
    /// <value>
    /// The minimum.
    /// </value>
    public float Min { get => _min; set => _min = value; }
    /// <summary>
    /// Gets or sets the maximum.
    /// </summary>
    /// <value>
    /// The maximum.
    /// </value>
    public float Max { get => _max; set => _max = value; }
    /// <summary>
    /// Initializes a new instance of the <see cref="FloatN"/> class.
    /// </summary>
    /// <param name="count">The count.</param>
    /// <param name="initial">The initial.</param>
    public FloatN(int count, float initial = 0)
    {
        // A FloatN always holds at least one value. Zero or negative counts throw.
        if (count <= 0)
            throw new ArgumentOutOfRangeException(nameof(count));
        // The initial value is stored as given and is not clamped to Min and Max.
        _values = Enumerable.Repeat(initial, count).ToList();
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="FloatN"/> class.
    /// </summary>
    /// <param name="values">The values.</param>
    public FloatN(IEnumerable<float> values)
    {
        // The sequence is read once into a new list before the null check. The stored values are
        // not clamped.
        var v = values?.ToList();
        if (v == null) throw new ArgumentNullException(nameof(values));
        _values = v;
        // A collection with no values is rejected, so Count is never 0.
        if (_values.Count == 0) throw new ArgumentException("Count must be greater than 1", nameof(values));
    }
    /// <summary>
    /// Gets or sets the <see cref="System.Single"/> at the specified index.
    /// </summary>
    /// <value>
    /// The <see cref="System.Single"/>.
    /// </value>
    /// <param name="index">The index.</param>
    /// <returns></returns>
    public float this[int index]
    {
        get => _values[index];
        // Only writes through the indexer are clamped. For example, with the default 0 to 1 range,
        // setting 1.7 stores 1. Reads return what is stored.
        set => _values[index] = Math.Clamp(value, Min, Max);
    }
    /// <summary>
    /// Clamps the specified minimum.
    /// </summary>
    /// <param name="min">The minimum.</param>
    /// <param name="max">The maximum.</param>
    public void Clamp(float? min = null, float? max = null)
    {
        // A null argument falls back to the stored bound. So Clamp(max: 5) keeps Min as the lower
        // limit. The stored Min and Max are not changed.
        var minV = min ?? Min;
        var maxV = max ?? Max;

        for (var i = 0; i < _values.Count; i++)
            _values[i] = Math.Clamp(_values[i], minV, maxV);
    }

    #region Operators

    /// <summary>
    /// Implements the operator +.
    /// </summary>
    /// <param name="a">a.</param>
    /// <param name="b">The b.</param>
    /// <returns>The result of the operator.</returns>
    public static FloatN operator +(FloatN a, FloatN b)
    {
        // The two operands must have the same count. The result takes its Min and Max from the
        // left operand, and its values are not clamped.
        if (a.Count != b.Count)
            throw new InvalidOperationException("Cannot add FloatN objects with different counts.");
        // Zip pairs values by index. For example, (1, 2) + (3, 4) gives (4, 6).
        return new FloatN(a._values.Zip(b._values, (x, y) => x + y)) { Min = a.Min, Max = a.Max };
    }

    /// <summary>
    /// Implements the operator -.
    /// </summary>
    /// <param name="a">a.</param>
    /// <param name="b">The b.</param>
    /// <returns>The result of the operator.</returns>
    /// <exception cref="System.InvalidOperationException">Cannot subtract FloatN objects with different counts.</exception>
    public static FloatN operator -(FloatN a, FloatN b)
    {
        if (a.Count != b.Count)
            throw new InvalidOperationException("Cannot subtract FloatN objects with different counts.");

        return new FloatN(a._values.Zip(b._values, (x, y) => x - y)) { Min = a.Min, Max = a.Max };
    }

    /// <summary>
    /// Implements the operator *.
    /// </summary>
    /// <param name="a">a.</param>
    /// <param name="b">The b.</param>
    /// <returns>The result of the operator.</returns>
    /// <exception cref="System.InvalidOperationException">Cannot multiply FloatN objects with different counts.</exception>
    public static FloatN operator *(FloatN a, FloatN b)
    {
        if (a.Count != b.Count)
            throw new InvalidOperationException("Cannot multiply FloatN objects with different counts.");

        return new FloatN(a._values.Zip(b._values, (x, y) => x * y)) { Min = a.Min, Max = a.Max };
    }

    /// <summary>
    /// Implements the operator /.
    /// </summary>
    /// <param name="a">a.</param>
    /// <param name="b">The b.</param>
    /// <returns>The result of the operator.</returns>
    /// <exception cref="System.InvalidOperationException">Cannot divide FloatN objects with different counts.</exception>
    public static FloatN operator /(FloatN a, FloatN b)
    {
        if (a.Count != b.Count)
            throw new InvalidOperationException("Cannot divide FloatN objects with different counts.");

        // Each element is divided as a float, so dividing by 0 gives infinity or NaN rather than
        // throwing.
        return new FloatN(a._values.Zip(b._values, (x, y) => x / y)) { Min = a.Min, Max = a.Max };
    }

    /// <summary>
    /// Implements the operator +.
    /// </summary>
    /// <param name="a">a.</param>
    /// <param name="v">The v.</param>
    /// <returns>The result of the operator.</returns>
    public static FloatN operator +(FloatN a, float v)
    {
        // Scalar operators work on every value and never check the count. The results keep the
        // left operand's range and are not clamped. For example, (0.5, 0.9) + 0.3 gives (0.8,
        // 1.2).
        return new FloatN(a._values.Select(x => x + v)) { Min = a.Min, Max = a.Max };
    }

    /// <summary>
    /// Implements the operator -.
    /// </summary>
    /// <param name="a">a.</param>
    /// <param name="v">The v.</param>
    /// <returns>The result of the operator.</returns>
    public static FloatN operator -(FloatN a, float v)
    {
        return new FloatN(a._values.Select(x => x - v)) { Min = a.Min, Max = a.Max };
    }

    /// <summary>
    /// Implements the operator *.
    /// </summary>
    /// <param name="a">a.</param>
    /// <param name="v">The v.</param>
    /// <returns>The result of the operator.</returns>
    public static FloatN operator *(FloatN a, float v)
    {
        return new FloatN(a._values.Select(x => x * v)) { Min = a.Min, Max = a.Max };
    }

    /// <summary>
    /// Implements the operator /.
    /// </summary>
    /// <param name="a">a.</param>
    /// <param name="v">The v.</param>
    /// <returns>The result of the operator.</returns>
    public static FloatN operator /(FloatN a, float v)
    {
        return new FloatN(a._values.Select(x => x / v)) { Min = a.Min, Max = a.Max };
    }

    #endregion
    /// <summary>
    /// Serializes to a string.
    /// </summary>
    /// <returns>
    /// A <see cref="string" /> that represents this instance.
    /// </returns>
    public override string ToString()
    {
        // Prints up to three decimal places, so 0.12345 shows as "0.123" and 2 shows as "2".
        return string.Join(", ", _values.Select(v => v.ToString("0.###")));
    }
    /// <summary>
    /// Clones this instance.
    /// </summary>
    /// <returns></returns>
    public FloatN Clone() => new FloatN(_values) { Min = Min, Max = Max };
}
