/*
 * A viewport reference object's size as a Float2, position as a Float3 and its
 * ReferenceObjectType, each left at its default until assigned.
 */
using System;

namespace DalsaTec.Gaea.Engine.Fx;

public class ViewportReferenceObject
{
	private Float2 fnh;

	private Float3 fni;

	private ReferenceObjectType fnj;

	public Float2 Size
	{
		get
		{
			return fnh;
		}
		set
		{
			fnh = value;
		}
	}

	public Float3 Position
	{
		get
		{
			return fni;
		}
		set
		{
			fni = value;
		}
	}

	public ReferenceObjectType Type
	{
		get
		{
			return fnj;
		}
		set
		{
			fnj = value;
		}
	}
}
