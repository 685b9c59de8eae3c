/*
 * A button editor for a node property that is bound to a variable through Binding. A click opens a
 * popup prefilled with the bound variable's current value. A successful edit is checked against
 * the property's type, stored through O.Doc.CreateVariable, and then raises Changed. When the
 * entered text, or the content present at template time, parses as a float, a second variable
 * keyed by node id and property name is created, and its returned value is shown. Target, Property
 * and Binding must be set before the template is applied or an edit is made.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DalsaTec.Gaea.Controls
{
    public class VariableEditor: Button, IEditorControl
    {
        /// <summary>
        ///     This is the little popup editor for variables
        /// </summary>
        private readonly EditablePopup editablePopup = new(null);

        /// <summary>
        ///     This is the variable or function name, etc... it must be bound to do anything
        /// </summary>
        public static readonly DependencyProperty VariableProperty =
            DependencyProperty.Register("Variable", typeof(string), typeof(VariableEditor), new PropertyMetadata(null));

        /// <summary>
        /// Cast to Node whenever content or edited text parses as a float, so it must be a Node in
        /// those cases.
        /// </summary>
        public IPropable? Target { get; set; }
        public PropertyInfo? Property { get; set; }
        public EditorBase? Editor { get; set; }

        public string Variable { get => (string)GetValue(VariableProperty); set => SetValue(VariableProperty, value); }

        public override void OnApplyTemplate()
        {
            _ = base.ApplyTemplate();

            // Detaching first means that applying the template again still leaves a single
            // subscription.
            editablePopup.EditSuccess -= EditablePopup_EditSuccess;
            editablePopup.EditSuccess += EditablePopup_EditSuccess;

            // A numeric content at template time becomes a variable keyed by node id and property
            // name, such as "12_Height", and shows its value in the current culture it was parsed in.
            if (float.TryParse(Content.ToString(), out var result))
            {
                Content = "" + O.Doc.CreateVariable($"{((Node)Target).Id}_{Property.Name}", result).ToString(CultureInfo.CurrentCulture);
            }
        }

        private void EditablePopup_EditSuccess(object sender, string text)
        {
            // Attempt to set the value
            try
            {
                // The converted value is discarded. The call only checks that the text converts to
                // the property type. A failure jumps to the catch block, which leaves Content
                // unchanged and does not raise Changed.
                _ = Convert.ChangeType(text, Property!.PropertyType);

                _ = O.Doc.CreateVariable(Binding.Variable, text);

                // For text "2.5" on node 12's Height property, this creates variable "12_Height"
                // and shows the returned number formatted in the current culture.
                if (float.TryParse(text, out var result))
                {
                    text = "" + O.Doc.CreateVariable($"{((Node)Target).Id}_{Property.Name}", result).ToString(CultureInfo.CurrentCulture);
                }

                Content = text;

                RaiseChanged();
            }
            catch(Exception)
            {
                _ = MboxService.MBox(O.Shell, "The value was not valid for this property.", "Invalid value", MessageBoxButton.OK, QTaskDialogIcon.Information);
            }
        }

        public void SetDefault()
        {
        }

        public void RefreshFromTarget()
        {
        }

        public VarBinding Binding { get; set; }

        public event IEditorControl.ChangedHandler? Changed;

        protected override void OnClick()
        {
            editablePopup.PlacementTarget = this;
            editablePopup.Placement = PlacementMode.RelativePoint;
            editablePopup.HorizontalOffset = 1;
            editablePopup.VerticalOffset = 0;
            editablePopup.Width = ActualWidth - 128;
            editablePopup.HorizontalOffset = 112;
            editablePopup.TextBox.FontSize = 16;
            editablePopup.TextBox.FontFamily = FontFamily;
            // The popup is prefilled from Binding.Variable, not from the Variable dependency
            // property. A null value gives an empty string.
            editablePopup.ShowPopup(V.Variables[Binding.Variable]?.Value?.ToString() ?? "");
        }

        public void RaiseChanged()
        {
            Changed?.Invoke(this);
        }
    }
}
