/*
 * Holds the build type to run, Standard unless changed, and a hybrid subdivision value that keeps
 * its type's default until assigned.
 */
using System; 
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services;
using Serilog;

namespace DalsaTec.Gaea.Engine.Fx; 

[Serializable]
public sealed class BuildModeSettings
{
	private BuildType fkk = BuildType.Standard;

	private HybridSubdivision fkl;

	public BuildType Type
	{
		get
		{
			return fkk;
		}
		set
		{
			fkk = value;
		}
	}

	public HybridSubdivision HybridSubdivision
	{
		get { return fkl; }
		set { fkl = value; }
	}
}
