/*
 * A property-editor button tied through VarBinding to the project variable named by
 * Binding.VariableSource. A click opens a shared EditablePopup filled with that variable's current
 * value. On success, the text is checked by converting it for the edited property, then stored
 * with SetVariable, shown as content and announced through Changed. When a template is applied,
 * numeric content is rounded through Precision with a key built from Node.Id and Property.Name, so
 * both must be set by then.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Controls;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using Button = System.Windows.Controls.Button;
using DalsaTec.Gaea.Logic;

namespace DalsaTec.Gaea.UI.Editor

{
    public class VariableEditor : Button, IEditorControl
    {
        

        private EditablePopup editablePopup = new(null);



        public static readonly DependencyProperty VariableProperty =
                DependencyProperty.Register("Variable", typeof(string), typeof(VariableEditor));

        public Node Node { get; set; }

        public PropertyInfo Property { get; set; }

        public IPropable AdditionalObject { get; set; }

        public EditorBase Editor { get; set; }

        /// <summary>
        /// After the base handling, does nothing more when DataViewArea is null.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            var v = O.DataViewArea;
            if (v is null) return;
            v.TabVars();
        }

        public string Variable
        {
            get { return (string)GetValue(VariableProperty); }
            set { SetValue(VariableProperty, value); }
        }


        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // This runs each time a template is applied, so any earlier subscription is removed
            // first and one edit fires the handler once.
            editablePopup.EditSuccess -= EditablePopup_EditSuccess;
            editablePopup.EditSuccess += EditablePopup_EditSuccess;

            // Only content that parses as a float is reformatted; other content stays as given.
            if (float.TryParse(Content.ToString(), out var fVa))
            {
                float displayValue = Precision.Round($"{Node.Id}.{Property.Name}", fVa);
                this.SetValue(ContentProperty, displayValue.ToString(Precision.Format));
            }
        }

        private void EditablePopup_EditSuccess(object sender, string text)
        {
            try
            {
                // ConvertTo throws on text the property cannot take, which skips SetVariable and
                // shows the error toast instead.
                Property.ConvertTo(text, out _); // check if flting point can be read
                Core.Project.CurrentProject.SetVariable(Binding.VariableSource, text);


                // A float is shown labelled with three decimals, e.g. 0.5 on node 7, property
                // Scale, becomes "7.Scale: 0.500"; the variable keeps the raw text.
                if (float.TryParse(text, out var fltValue))
                {
                    text = (Node.Id + "." + Property.Name + ": " + fltValue.ToString("N3"));
                }

                SetValue(ContentProperty, text);
                // Changed fires only after a successful store.
                RaiseChanged();
            }
            catch (Exception ex)
            {
                Toast.Error("Invalid Variable Value", "Incompatible Value");
            }

        }

        public void SetDefault()
        {

        }

        public VarBinding Binding { get; set; }



        public event IEditorControl.ChangedHandler Changed;

        protected override void OnClick()
        {
            editablePopup.SetAdornerSource(this);

            // Caps the popup 88 below the button width, e.g. 112 for a 200-wide button.
            editablePopup.SetValue(TextBoxBase.MaxWidthProperty, this.ActualWidth - 88);
            editablePopup.Placement = PlacementMode.Left;
            editablePopup.SetValue(Canvas.ZIndexProperty, 3);
            editablePopup.PlacementTarget = this;
            // Binding must be set; a null definition or value opens the popup empty.
            editablePopup.ShowPopup(Core.Project.CurrentProject.VariableDefinitions[Binding.VariableSource]?.Value?.ToString()??""); 
            

        }

        public void RaiseChanged()
        {
            Changed?.Invoke(this);
        }
    }
}
