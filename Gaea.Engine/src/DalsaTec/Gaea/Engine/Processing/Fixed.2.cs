/*
 * Holds a signed 16.16 fixed-point number in one int, where the raw value is the real value times
 * 65536. Constructors and conversions move between int, float and raw form, and the arithmetic and
 * comparison operators work directly on the raw integers. The static constructor sets the scale
 * before it builds One, Zero and Half, because those constructors read it.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace DalsaTec.Gaea.Engine.Processing;

public struct Fixed
{
	private int _raw;

	private static readonly int Shift;
	private static readonly int Multiplier;
	private static readonly float _floatMultiplier;
	public static Fixed One;
	public static Fixed Zero;
	public static Fixed Half;

	static Fixed()
	{
		// Shift and both multipliers must be assigned before One, Zero and Half, or those would be
		// built with a shift and scale of zero.
		Shift = 16;
		Multiplier = 1 << Shift;
		_floatMultiplier = Multiplier;
		One = new Fixed(1);
		Zero = new Fixed(0);
		Half = new Fixed(0.5f);
	}

	public Fixed(float floatValue)
	{
		// Scaling then casting truncates toward zero, e.g. 0.5f gives 32768 and -0.00001f gives 0.
		floatValue *= _floatMultiplier;
		_raw = (int) floatValue;
	}

	public Fixed(Fixed fixedValue) => _raw = fixedValue._raw;

	/// <summary>
	/// Only whole numbers from -32768 to 32767 fit; the shift drops any higher bits.
	/// </summary>
	public Fixed(int intValue) => _raw = intValue << Shift;

	public int Int
	{
		// The arithmetic shift floors, so a raw value of -32768 (-0.5) reads as -1, not 0.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => _raw >> Shift;
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		set => _raw = value << Shift;
	}

	public int Raw
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => _raw;
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		set => _raw = value;
	}

	public float Float
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => _raw / _floatMultiplier;
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		set => _raw = (int) (value * _floatMultiplier);
	}

	public float Fraction => (_raw & ResourceArrays.GetInt32(19)) * ResourceArrays.GetSingle(78);

	/// <summary>
	/// Interlocked.Add updates this instance's field and returns the new sum, so the change is seen
	/// only when the method is called on a stored variable, field or array element, not on a
	/// temporary copy.
	/// </summary>
	public Fixed AtomicAdd(Fixed a)
	{
		Fixed res;
		res._raw = Interlocked.Add(ref _raw, a._raw);
		return res;
	}

	public static Fixed operator +(Fixed a) => a;

	public static Fixed operator -(Fixed a) => new() {_raw = -a._raw};

	/// <summary>
	/// The raw product is formed in 64 bits before the shift, e.g. 1.0 * 1.0 is 65536 * 65536,
	/// which would already overflow int.
	/// </summary>
	public static Fixed operator *(Fixed a, Fixed b) => new() {_raw = (int) ((long) a._raw * b._raw >> Shift)};

	/// <summary>
	/// a is shifted left by 16 in 64 bits before dividing; b of zero throws
	/// DivideByZeroException.
	/// </summary>
	public static Fixed operator /(Fixed a, Fixed b) => new() {_raw = (int) (((long) a._raw << Shift) / b._raw)};

	public static Fixed operator +(Fixed a, Fixed b) => new() {_raw = a._raw + b._raw};

	public static Fixed operator +(int a, Fixed b) => new Fixed(a) + b;

	public static Fixed operator +(Fixed a, int b) => new Fixed(b) + a;

	public static Fixed operator -(Fixed a, Fixed b) => new() {_raw = a._raw - b._raw};

	public static Fixed operator -(int a, Fixed b) => new Fixed(a) - b;

	public static Fixed operator -(Fixed a, int b) => a - new Fixed(b);

	public static bool operator ==(Fixed a, Fixed b) => a._raw == b._raw;

	public static bool operator !=(Fixed a, Fixed b) => (a._raw == b._raw) == false;

	public static bool operator >(Fixed a, Fixed b) => a._raw > b._raw;

	public static bool operator <(Fixed a, Fixed b) => a._raw < b._raw;
	public static bool operator <=(Fixed a, Fixed b) => (a._raw > b._raw) == false;

	public static bool operator >=(Fixed a, Fixed b) => (a._raw < b._raw) == false;

	public static implicit operator Fixed(int a) => new(a);

	public static explicit operator int(Fixed a) => a.Int;

	public static implicit operator Fixed(float a) => new(a);

	public static implicit operator float(Fixed a) => a.Float;
}
