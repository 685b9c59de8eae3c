/*
 * Shows one property of an IPropable node as a button labelled with its humanized display name. A
 * click does not change the property; it reports a command for that node and property to the
 * attached editor.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Humanizer;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls
{
    public class CommandX : QButton, IEditorControl
    {
        public CommandX(IPropable node, PropertyInfo prop)
        {
            Target = node;
            Property = prop;
            Content = prop.GetDisplayName().Humanize();
        }

        public IPropable Target { get; set; }

        public PropertyInfo Property { get; set; }

        public EditorBase Editor { get; set; }

        public event IEditorControl.ChangedHandler Changed;

        protected override void OnClick()
        {
            RaiseChanged();
        }

        public void SetDefault()
        {
        }

        public void RefreshFromTarget()
        {
        }

        public void RaiseChanged()
        {
            // Nothing is reported until Editor has been assigned; the third argument is always an
            // empty string.
            Editor?.RaiseCommandExecuted(Target, Property, string.Empty);
        }
    }
}
