/*
 * Records the world portion a build covers and a position that starts as a new Float2.
 */
using System;
 
namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public sealed class BuildScopeSettings
{
	private WorldPortion fkm;

	private Float2 fkn = new Float2();

	public WorldPortion Portion
	{
		get
		{
			return fkm;
		}
		set
		{
			fkm = value;
		}
	}

	public Float2 Position
	{
		get
		{
			return fkn;
		}
		set
		{
			fkn = value;
		}
	}
}
