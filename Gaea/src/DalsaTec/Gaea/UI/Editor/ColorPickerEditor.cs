using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Utilities;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using Fx = DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.UI.Editor
{
    /// <summary>
    /// Generic color editor, used by most PerNodeWindows.
    /// </summary>
    internal class ColorPickerEditor : ColorPicker, IEditorControl
    {
        /// <summary>
        /// The debounce timer.
        /// </summary>
        private Timer debounceTimer;

        /// <summary>
        /// The editable popup.
        /// </summary>
        private EditablePopup editablePopup;

        /// <summary>
        /// The update interval.
        /// </summary>
        private const int debounceInterval = 500; // Debounce interval in milliseconds

        /// <summary>
        /// The node.
        /// </summary>
        private Node node;

        /// <summary>
        /// The property.
        /// </summary>
        private PropertyInfo property;

        /// <summary>
        /// The object.
        /// </summary>
        private IPropable o;

        /// <summary>
        /// The editor.
        /// </summary>
        private EditorBase editor;

        /// <summary>
        /// Initializes a new instance of the <see cref="ColorPickerEditor"/> class.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="property">The property.</param>
        public ColorPickerEditor(Node node, PropertyInfo property)
        {
            this.node = node;
            this.property = property;
        }

        /// <summary>
        /// Gets or sets the node.
        /// </summary>
        /// <value>
        /// The node.
        /// </value>
        public Node Node { get => this.node; set => this.node = value; }

        /// <summary>
        /// Gets or sets the property.
        /// </summary>
        /// <value>
        /// The property.
        /// </value>
        public PropertyInfo Property { get => this.property; set => this.property = value; }

        /// <summary>
        /// Gets or sets the additional object.
        /// </summary>
        /// <value>
        /// The additional object.
        /// </value>
        public IPropable AdditionalObject { get => this.o; set => this.o = value; }

        /// <summary>
        /// Gets or sets the editor.
        /// </summary>
        /// <value>
        /// The editor.
        /// </value>
        public EditorBase Editor { get => this.editor; set => this.editor = value; }

        /// <summary>
        /// Sets the default.
        /// </summary>
        public void SetDefault()
        {
        }

        /// <summary>
        /// Occurs when [changed].
        /// </summary>
        public event IEditorControl.ChangedHandler Changed;

        /// <summary>
        /// Raises the changed.
        /// </summary>
        public void RaiseChanged()
        {
            Changed?.Invoke(this);
        }

        /// <summary>
        /// Updates the event fired.
        /// </summary>
        public void UpdateEventFired()
        {
            // Restarts a one-shot timer on every change, so Changed fires once, 500 ms after the
            // last update.
            debounceTimer.Change(ColorPickerEditor.debounceInterval, Timeout.Infinite);
        }

        /// <summary>
        /// Debounces the event.
        /// </summary>
        /// <param name="state">The state.</param>
        private void DebouncedEvent(object state)
        {
            // The timer callback runs on a thread-pool thread, so Changed is raised through the
            // dispatcher on the UI thread.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(RaiseChanged));
        }

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate" />. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Created here rather than in the constructor, so UpdateEventFired must not be called
            // before the template is applied.
            if (debounceTimer == null)
            {
                debounceTimer = new Timer(DebouncedEvent);
            }

            this.Content = this.Property.Name;

            DalsaTec.Gaea.Engine.Fx.Color color = (Fx.Color)this.Property.GetValue(this.Node);

            // Loads the stored colour at full alpha before the handler is attached.
            this.mcp.SetColor(GeneralHelper.ToWPFColor(color, 255), true);

            // The base constructor already subscribes its own handler, so each update both writes
            // the property and recolours the button.
            this.mcp.OnColorUpdate -= new MinimalColorPicker.ColorUpdate(Mcp_OnColorUpdate);
            this.mcp.OnColorUpdate += new MinimalColorPicker.ColorUpdate(Mcp_OnColorUpdate);
            this.Editor.Updated -= new EditorBase.UpdatedHandler(Editor_Updated);
            this.Editor.Updated += new EditorBase.UpdatedHandler(Editor_Updated);

            // Deferred to Render priority so the popup is created after layout, when Width is
            // known.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
            {
                this.editablePopup = new EditablePopup(null)
                {
                    PlacementTarget = this,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Center,
                    HorizontalOffset = 44,
                    Width = this.Width + 65
                };
                this.editablePopup.TextBox.FontFamily = (System.Windows.Media.FontFamily)this.FindResource("TonyOnWindows");
                this.editablePopup.TextBox.FontSize = 65;

                this.editablePopup.EditSuccess += new EditablePopup.EditSuccessHandler(EditablePopup_EditSuccess);
            });
        }

        /// <summary>
        /// Editors the updated.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="node">The node.</param>
        /// <param name="pi">The pi.</param>
        private void Editor_Updated(object sender, Node node, PropertyInfo pi)
        {
            // Properties are matched by display name, so two properties with the same display name
            // would both refresh.
            if (pi.GetDisplayName() == this.Property.GetDisplayName())
            {
                // Detached while reloading so pushing the node's value into the picker does not
                // write it back and restart the debounce.
                this.mcp.OnColorUpdate -= new MinimalColorPicker.ColorUpdate(Mcp_OnColorUpdate);

                Fx.Color color = (Fx.Color)this.Property.GetValue(this.Node);

                this.mcp.SetColor(GeneralHelper.ToWPFColor(color, 255), true);

                this.mcp.OnColorUpdate += new MinimalColorPicker.ColorUpdate(Mcp_OnColorUpdate);
            }
        }

        /// <summary>
        /// Handles the OnColorUpdate event of the Mcp control.
        /// </summary>
        /// <param name="color">The color.</param>
        private void Mcp_OnColorUpdate(System.Windows.Media.Color color)
        {
            this.Property.SetValue(this.Node, GeneralHelper.ToColor(color));
            this.UpdateEventFired();
        }

        /// <summary>
        /// Invoked before an unhandled MouseRightButtonUp routed event reaches this element. Raises the MouseRightButtonUp routed event.
        /// </summary>
        /// <param name="e">Provides contextual information about the event.</param>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);

            // Shows the current colour as text for editing.
            this.editablePopup.ShowPopup(((Fx.Color)this.Property.GetValue(this.Node)).ToString().Replace("PopupTexts", "PopupWarnings"));
        }

        /// <summary>
        /// Handles the EditSuccess event of the StringPopup control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="text">The text.</param>
        private void EditablePopup_EditSuccess(object sender, string text)
        {
            // Kept so a failed parse or setter can restore the previous colour.
            Fx.Color origColor = (Fx.Color)this.Property.GetValue(this.Node);
            try
            {
                // Text containing ';' is handed whole to the Fx.Color string constructor; any
                // exception it throws reaches the catch.
                if (text.Contains(";"))
                {
                    this.Property.SetValue(this.Node, new Fx.Color(text));
                    this.UpdateEventFired();

                    return;
                }

                // Three comma parts are read as R,G,B; any other count is read as one grey value.
                var sp = text.Split(',');

                if (sp.Length == 3)
                {
                    // 0.1,0.1,0.1
                    if (text.Contains(".") || Is01(sp))
                    {
                        if (float.TryParse(sp[0], out float r) &&
                            float.TryParse(sp[1], out float g) &&
                            float.TryParse(sp[2], out float b))
                        {
                            this.Property.SetValue(this.Node, new Fx.Color(r, g, b));
                            this.UpdateEventFired();
                        }
                        return;
                    }

                    // 25,25,25
                    else
                    {
                        // Byte values are scaled to 0..1, e.g. 25 becomes about 0.098.
                        if (byte.TryParse(sp[0], out byte r) &&
                                byte.TryParse(sp[1], out byte g) &&
                                byte.TryParse(sp[2], out byte b))
                        {
                            this.Property.SetValue(this.Node, new Fx.Color(r / 255f, g / 255f, b / 255f));
                            this.UpdateEventFired();
                        }
                    }
                }
                else
                {
                    if (text.Contains(".") || Is01(sp))
                    {
                        if (float.TryParse(text, out float s))
                        {
                            this.Property.SetValue(this.Node, new Fx.Color(s, s, s));
                            this.UpdateEventFired();
                        }
                        return;
                    }
                    else
                    {
                        // A single byte, e.g. 128, gives a grey of about 0.502 on all channels.
                        if (byte.TryParse(text, out byte t))
                        {
                            this.Property.SetValue(this.Node, new Fx.Color(t / 255f, t / 255f, t / 255f));
                            this.UpdateEventFired();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                O.AddHistoryMessage(Users.Error(ex));
                this.Property.SetValue(this.Node, origColor);
                this.UpdateEventFired();
            }
            finally
            {
                // Runs on every path, including parse failures that change nothing, so the picker
                // always shows the node's current value.
                Fx.Color c = (Fx.Color)this.Property.GetValue(this.Node);
                this.mcp.SetColor(GeneralHelper.ToWPFColor(c, 255), true);
            }
        }

        /// <summary>
        /// Determines whether [is all 0 or 1] [the specified s].
        /// </summary>
        /// <param name="s">The s.</param>
        /// <returns>true if [is all 0 or 1] [the specified s]; otherwise, false.</returns>
        private static bool Is01(params string[] s)
        {
            // True when every part is exactly 0 or 1, so "1" passes and "100" or "25" do
            // not.
            return s.All(x => x.Trim() == "1" || x.Trim() == "0");
        }

        /// <summary>
        /// Determines whether the specified s is all 0 or 1.
        /// </summary>
        /// <param name="s">The s.</param>
        /// <returns>true if [Is01] the specified s; otherwise, false.</returns>
        private static bool Is01(string s)
        {
            // True when the text contains a 0 or 1 digit anywhere, not only when it equals 0 or 1.
            if (s.Contains("1") || s.Contains("0"))
            {
                return true;
            }

            return false;
        }
    }
}
