/*
 * A reference object placed in the viewport, stored as a Float2 size, a Float3 position and a
 * type, each behind a plain pass-through property.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public class ViewportReferenceObject
{
	private Float2 _size;

	private Float3 _position;

	private ReferenceObjectType _type;

	public Float2 Size
	{
		get => _size;
		set => _size = value;
	}

	public Float3 Position
	{
		get => _position;
		set => _position = value;
	}

	public ReferenceObjectType Type
	{
		get => _type;
		set => _type = value;
	}
}
