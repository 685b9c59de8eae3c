/*
 * Holds mesh export settings. The constructor fixes the format to OBJ and builds a ParamList of a
 * mesh scale choice, an LOD choice, a vertex count and a force-quads flag. The Format and Params
 * getters return what FMV.C and NMV.C give for this instance.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

using Gaea;
using Gaea.Engine.Core.Parameters;

namespace A;

public class ExportMesh : WZA
{
	private readonly FileFormat format;

	private readonly ParamList parameters;

	public ExportMesh()
	{
		format = FileFormat.OBJ;
		ParamList paramList = new ParamList();
		PChoice meshScale = new PChoice("Mesh Scale", 0);
		TRT.S(meshScale, new List<string> { "Normalized (0..1)", "1 unit = 1 meter", "1 unit = 1 kilometer" });
		paramList.Add(meshScale);
		PChoice lod = new PChoice("LOD", 0);
		TRT.S(lod, new List<string> { "No LOD", "LOD 1", "LOD 2", "LOD 3", "LOD 4" });
		paramList.Add(lod);
		// Vertex count starts at 512; the 32 and 8192 after it go to PInt unchanged.
		paramList.Add(new PInt("Vertex Count", 512, 32, 8192));
		paramList.Add(new PBoolean("Force Quads", false));
		parameters = paramList;
	}

	[XmlAttribute]
	public FileFormat Format
	{
		get
		{
			return FMV.C.Invoke(this);
		}
	}

	public ParamList Params
	{
		get
		{
			return NMV.C.Invoke(this);
		}
	}
}
