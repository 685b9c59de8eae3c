namespace DalsaTec.Gaea.Controls;

/// <summary>  
/// Class representing a memory dot.  
/// </summary>  
public sealed class MemoryDot
{
	/// <summary>  
	/// Represents the label for the object.  
	/// </summary>  
	public string Label { get; set; } = string.Empty;

	/// <summary>  
	/// Gets or sets the date and time when the dot was created.  
	/// </summary>  
	public DateTime Created { get; set; } = DateTime.Now;

	/// <summary>  
	/// Initializes a new instance of the <see cref="MemoryDot"/> class.  
	/// </summary>  
	public MemoryDot()
	{
	}

	/// <summary>  
	/// Initializes a new instance of the <see cref="MemoryDot"/> class.  
	/// </summary>  
	/// <param name="label">The label to set.</param>  
	/// <param name="data">The data to set.</param>  
	public MemoryDot(string label, object data)
	{
		// The parameterless constructor leaves Data null; only this one sets it.
		Label = label;
		Data = data;
	}

	/// <summary>
	/// Gets or sets the data associated with this memory dot.
	/// </summary>
	public object Data { get; set; }

	/// <summary>  
	/// Returns a string that represents the current object.  
	/// </summary>  
	/// <returns>  
	/// A string that represents the current object.  
	/// </returns>  
	public override string ToString()
	{
		// Lets a dot bound without a template show its label.
		return Label;
	}
}

/// <summary>
/// Event arguments for memory dot events.
/// </summary>
public sealed class MemoryDotEventArgs : EventArgs
{
	/// <summary>
	/// Gets the index of the dot that triggered the event.
	/// </summary>
	public int Index { get; }

	/// <summary>
	/// Gets the dot that triggered the event.
	/// </summary>
	public MemoryDot Dot { get; }

	/// <summary>
	/// Initializes a new instance of the <see cref="MemoryDotEventArgs"/> class.
	/// </summary>
	/// <param name="index">The index of the dot.</param>
	/// <param name="dot">The dot.</param>
	public MemoryDotEventArgs(int index, MemoryDot dot)
	{
		// Index is the slot position and is kept separately from the dot, so the same dot can be
		// reported for any slot.
		Index = index;
		Dot = dot;
	}
}
