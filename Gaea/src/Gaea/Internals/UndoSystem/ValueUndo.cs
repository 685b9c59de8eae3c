/*
 * Describes one undo entry for a parameter value change. It holds a reason, the ids of the
 * affected items, the parameter data and an undo type.
 */
using System;
using System.Collections;
using Gaea.Engine.Attributes;
using Gaea.Engine.Core.Parameters;
using Gaea.Properties;
using Gaea.Engine.Core.AttributeProcessors;
using Gaea.ColorSpace;
using Gaea.Math;
using System.Collections.Generic;

namespace Gaea.Internals.UndoSystem
{
    public class ValueUndo : IUndo
    {
        /// <summary>
        /// Entries built this way are marked as value changes.
        /// </summary>
        public ValueUndo() : base()
        {
            UndoType = UndoType.Value;
        }
        /// <summary>
        /// Stores the given reason, affected ids and parameter as they are passed in.
        /// </summary>
        public ValueUndo(string reason, IEnumerable<Guid> affected, Parameter data ) : base()
        {
            Reason = reason;
            Affected = affected;
            Data = data;
        }

        public string Reason { get; set; }
        public IEnumerable<Guid> Affected { get; set; }
        public UndoType UndoType { get; set; }
        public Parameter Data { get; set; }         
    }
}
