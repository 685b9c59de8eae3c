/*
 * Declares the contract for a control that edits one reflected property of a node, alongside an
 * optional IPropable object and the EditorBase it belongs to. Changed is the event listeners
 * subscribe to, and RaiseChanged is the declared way to fire it.
 */
using System.CodeDom;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Editor.UIEditors;
using DalsaTec.Gaea.UI.NodeEditor;
using DalsaTec.Gaea.Engine.Util;

namespace DalsaTec.Gaea.UI.Editor
{
    public interface IEditorControl
    {
        Engine.Fx.Node Node
        {
            get;
            set;
        }

        PropertyInfo Property
        {
            get;
            set;
        }

        IPropable AdditionalObject
        {
            get;
            set;
        }

        EditorBase Editor
        {
            get;
            set;
        }

        void SetDefault();

        delegate void ChangedHandler(object sender);

        event ChangedHandler Changed;

        void RaiseChanged();

        /// <summary>
        /// The default body is empty, so implementing types may leave this out, and calling it on
        /// them does nothing.
        /// </summary>
        void Detach()
        {

        }

        /// <summary>
        /// This is also empty by default, and property is the empty string when the caller gives no
        /// name.
        /// </summary>
        void NodeUpdated(string property = "")
        {

        }
    }
}
