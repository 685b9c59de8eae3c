/*
 * Binds a ColorPicker to one Engine.Color property of a target object through reflection. Every
 * color the popup picker reports is written to the property at once, but the Changed notification
 * is debounced so it fires only after 500 ms with no further edits. In the other direction,
 * RefreshFromTarget pushes the stored value into the picker under a flag that stops that push from
 * being written back. It runs on load, on template application, and when the subscribed editor
 * reports an update that differs from the shown color. Unloading unsubscribes from the editor and
 * flushes any pending Changed.
 */
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Controls
{
    internal class ColorPickerEditor : ColorPicker, IEditorControl
    {
        private readonly DispatcherTimer _debounceTimer;
        private EditorBase _subscribedEditor;
        private bool _syncingColor;
        /// <summary>
        /// In milliseconds. With edits at 0, 200 and 400 ms, Changed is raised once, at about 900
        /// ms.
        /// </summary>
        private const int DebounceInterval = 500;
        public ColorPickerEditor(IPropable node, PropertyInfo property) : base()
        {
            Target = node;
            Property = property;

            // The tick stops the timer before raising, so each burst of edits produces a single
            // Changed.
            _debounceTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(DebounceInterval)
            };
            _debounceTimer.Tick += (_, _) =>
            {
                _debounceTimer.Stop();
                RaiseChanged();
            };

            // This handler runs alongside the base class's own OnColorUpdate handler, which was
            // subscribed first in the base constructor and keeps repainting the button.
            mcp.OnColorUpdate += Mcp_OnColorUpdate;
            Loaded += (s, e) =>
            {
                AttachEditor();
                RefreshFromTarget();
            };
            Unloaded += (s, e) =>
            {
                if (_subscribedEditor != null)
                    _subscribedEditor.Updated -= Editor_Updated;

                _subscribedEditor = null;

                // A running timer means an edit has not been reported yet. Raising Changed now
                // keeps that edit from being lost when the control leaves the tree.
                if (_debounceTimer.IsEnabled)
                {
                    _debounceTimer.Stop();
                    RaiseChanged();
                }
            };
        } public IPropable Target { get; set; }

        public PropertyInfo Property { get; set; }

        public EditorBase Editor { get; set; }

        public void SetDefault()
        {
        }

        public void RefreshFromTarget()
        {
            var color = ((Engine.Color)Property.GetValue(Target)).ToWPFColor();
            // Mcp_OnColorUpdate ignores any OnColorUpdate raised while SetColor runs, so loading
            // the target's value neither writes it back nor starts the debounce. The finally block
            // clears the flag even if SetColor throws.
            _syncingColor = true;
            try
            {
                mcp.SetColor(color, true);
            }
            finally
            {
                _syncingColor = false;
            }
        }
        public event IEditorControl.ChangedHandler Changed;

        public void RaiseChanged()
        {
            Changed?.Invoke(this);
        }

        public void UpdateEventFired()
        {
            // Restarting, rather than only starting, moves the tick to 500 ms after the latest
            // edit.
            _debounceTimer.Stop();
            _debounceTimer.Start();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Settings derived from Property are applied here. The history key joins the node's Id
            // and the property name, so each node property keeps its own color history.
            Content = new Engine.Reporting.PropDescriptor(Property).GetDisplayName();
            HistoryKey = Target is Engine.Fx.Node node ? $"{node.Id}{Property.Name}" : "Default";
            RefreshFromTarget();
            // Loaded also calls AttachEditor; this call covers a template applied after loading,
            // and AttachEditor ignores a repeat call for the same editor.
            if (IsLoaded)
                AttachEditor();
        }

        private void AttachEditor()
        {
            // The subscription follows whatever Editor holds at attach time, and any previously
            // subscribed editor is unhooked first.
            if (ReferenceEquals(_subscribedEditor, Editor))
                return;

            if (_subscribedEditor != null)
                _subscribedEditor.Updated -= Editor_Updated;

            _subscribedEditor = Editor;
            
            if (_subscribedEditor != null)
                _subscribedEditor.Updated += Editor_Updated;
        }

        private void Editor_Updated(object sender, IPropable node, PropertyInfo pi)
        {
            // Refreshes only when the stored value differs from what the picker shows, so an
            // update caused by this control's own write does not reset the picker.
            if (((Engine.Color)Property.GetValue(Target)).ToWPFColor() != mcp.CurrentColor)
                RefreshFromTarget();
        }

        private void Mcp_OnColorUpdate(System.Windows.Media.Color color)
        {
            if (_syncingColor)
                return;

            // The property is written on every update; only the Changed notification waits for the
            // debounce.
            Property.SetValue(Target, color.ToColor());
            UpdateEventFired();
        }
    }
}
