/*
 * Holds process-wide static state for the latest render: a node number, width, height, channel
 * count and a pooled byte buffer. Each value sits behind a plain get/set property with no
 * validation.
 */

namespace DalsaTec.Gaea.Engine;

public static class LastRender
{
	private static int _node = 1;
	
	private static int _width;
	private static int _height;
	private static int _channels = 5;

	/// <summary>
	/// Stays null until a caller assigns Bytes.
	/// </summary>
	private static PoolArray<byte>? _render = null;

	public static int Node { get => _node; set => _node = value; }
	public static int Width { get => _width; set => _width = value; }
	public static int Height { get => _height; set => _height = value; }
	public static int Channels { get => _channels; set => _channels = value; }
	public static PoolArray<byte> Bytes { get => _render; set => _render = value; }

}
