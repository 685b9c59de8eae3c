/*
 * Builds a variable editor for one node property. The constructor turns off GroupByNode in the
 * base and keeps the node and property for the IEditorControl members. It then reads the
 * property's value as a dictionary of variables by name.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System.Collections.Generic;
using System.Reflection;

namespace DalsaTec.Gaea.Controls
{
    public class VariableEditorControl: VariableEditorBase, IEditorControl
    {
        public IPropable? Target { get; set; }

        public PropertyInfo? Property { get; set; }

        public EditorBase? Editor { get; set; }

        public void SetDefault()
        {
        }

        public void RefreshFromTarget()
        {
        }

        public event IEditorControl.ChangedHandler? Changed;

        public void RaiseChanged()
        {
        }

        public VariableEditorControl(IPropable node, PropertyInfo property)
        {
            GroupByNode = false;
            Target = node;
            Property = property;

            // The `as` cast yields null rather than throwing when the value is another type, and
            // its result is discarded.
            _ = Property.GetValue(Target) as Dictionary<string, Variable>;
        }
    }
}
