/*
 * Event data with three instance flags, an exception and three public text fields. It also has two
 * static flags that start from the constant table and are shared across all instances.
 */
using System;

namespace A;

internal sealed class OperationEventArgs : EventArgs
{
    internal bool first;

    internal bool second;

    internal bool third;

    internal Exception error;

    internal static bool sharedFirst;

    internal static bool sharedSecond;

    public string Text1;

    public string Text2;

    public string Text3;

    /// <summary>
    /// Each shared flag starts true when the Int32 at its table offset is nonzero. These are
    /// static, so a setter called through any instance changes the value seen by all of them.
    /// </summary>
    static OperationEventArgs()
	{
		sharedFirst = ConstantTable.GetInt32(3228) != 0;
		sharedSecond = ConstantTable.GetInt32(3232) != 0;
	}

	/// <summary>
	/// First and Error have no setters. From outside this class, only the fields can change them.
	/// </summary>
	public bool First
	{
		get
		{
			return first;
		}
	}

	public bool Second
	{
		get
		{
			return second;
		}
		set
		{
			second = value;
		}
	}

	public bool Third
	{
		get
		{
			return third;
		}
		set
		{
			third = value;
		}
	}

	public Exception Error
	{
		get
		{
			return error;
		}
	}

	public bool SharedFirst
	{
		get
		{
			return sharedFirst;
		}
		set
		{
			sharedFirst = value;
		}
	}

	public bool SharedSecond
	{
		get
		{
			return sharedSecond;
		}
		set
		{
			sharedSecond = value;
		}
	}
}
