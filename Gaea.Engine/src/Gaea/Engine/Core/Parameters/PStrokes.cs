/*
 * Holds a named list of painter strokes, and XML names each item Strokes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Gaea.Core.Parameters;
using Gaea.Engine.Core.Painter;

namespace Gaea.Engine.Core.Parameters
{
    [Serializable]
    public class PStrokes : Parameter, ICloneable
    {
        private List<Stroke> store = new List<Stroke>();

        public PStrokes()
        {
            type = ParamaterType.Stroke;
        }

        public PStrokes(string n, List<Stroke> s = null)
        {
            name = n;
            // A null argument becomes an empty list, and a given list is kept by reference.
            Value = s ?? new List<Stroke>();
            type = ParamaterType.Stroke;
        }

        [XmlArrayItem("Strokes")]
        public List<Stroke> Value { get => store; set => store = value; }

        /// <summary>
        /// Makes a shallow copy that shares the stroke list.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }
}
