/*
 * Builds the fixed parameter set offered for OBJ mesh export: a mesh scale choice, a LOD choice,
 * an integer vertex count starting at 512, and a quad toggle. These parameters are exposed
 * together with the OBJ format tag through IFileFormatOptions.
 */
using Gaea.Engine.Core.Parameters;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Gaea.Core.World
{
    public class OBJDefinition : IFileFormatOptions
    {
        private readonly FileFormat format;

        private readonly ParamList parameters;

        public OBJDefinition()
        {
            format = FileFormat.OBJ;
            ParamList paramList = new ParamList();
            // The second argument is the selected choice index, so both choice lists start on
            // their first entry.
            paramList.Add(new PChoice("Mesh Scale", 0)
            {
                Choices = new List<string>
                {
                    "Normalized (0..1)",
                    "1 unit = 1 meter",
                    "1 unit = 1 kilometer"
                }
            });
            paramList.Add(new PChoice("LOD", 0)
            {
                Choices = new List<string>
                {
                    "No LOD",
                    "LOD 1",
                    "LOD 2",
                    "LOD 3",
                    "LOD 4"
                }
            });
            paramList.Add(new PInt("Vertex Count", 512, 32, 8192));
            paramList.Add(new PBoolean("Force Quads", value: false));
            parameters = paramList;
        }

        [XmlAttribute]
        public FileFormat Format => format;

        /// <summary>
        /// Returns the same list on every call, so edits made through it change this instance's
        /// settings.
        /// </summary>
        public ParamList Params => parameters;
    }
}
