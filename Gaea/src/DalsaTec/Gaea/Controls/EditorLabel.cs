using System;
using System.Reflection;
using System.Windows.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls
{
    class EditorLabel : TextBlock, IEditorControl
    {
        private EditorBase _editor;
        public IPropable Target { get; set; }
        public PropertyInfo Property { get; set; }
        public EditorBase Editor
        {
            get
            {
                return _editor;
            }
            set
            {
                if (_editor != null)
                    _editor.Updated -= _editor_Updated;
                _editor = value;
                // if we are bound to a string parameter, listen to update method

                if (Property.PropertyType == typeof(string))
                {
                    _editor.Updated += _editor_Updated;
                }

            }
        }

        private void _editor_Updated(object sender, IPropable node, PropertyInfo pi)
        {
            // important to be careful here, since they could be recycled!

            if (Property != null && Target != null)
            {
                try
                {
                    // A null value becomes an empty string; the catch reports other failures rather
                    // than letting them escape the update handler.
                    this.Text = Property.GetValue(Target)?.ToString() ?? "";
                }
                catch (Exception ex)
                {
                    ex.Log("Editor failed to update label.");
                }
            }
        }

        public void SetDefault()
        {
        }

        public void RefreshFromTarget()
        {
        }

        public event IEditorControl.ChangedHandler Changed;

        public void RaiseChanged()
        {
            try
            {
                if (Property != null && Target != null)
                {
                    if (Property.PropertyType == typeof(string))
                    {
                        // As in the update handler, a null value becomes an empty string instead
                        // of an exception.
                        this.Text = Property.GetValue(Target)?.ToString() ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("EditorLabel_RaiseChanged");
            }
        }

    }
}
