/*
 * Declares WPF attached properties for help text, a bound Variable and an options-property name,
 * and copies values between controls and an options object by reflection. SetOption reads the
 * property named by OptionsProperty from User.Options, or from PluginRegistry.Preferences when
 * central is true, into a CheckBox, TextBox or ComboBox. GetOption writes the control's value back
 * the same way. Both resolve the name through GetPropertyInfo, so the attached name must match a
 * public property of the chosen options object exactly.
 */
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea
{
    public static class AttachedProperties
    {
        // HelpText
        public static readonly DependencyProperty HelpTextProperty =
            DependencyProperty.RegisterAttached("HelpText", typeof(string), typeof(AttachedProperties), new PropertyMetadata(null));

        public static void SetHelpText(DependencyObject element, string value)
        {
            element.SetValue(HelpTextProperty, value);
        }

        public static string GetHelpText(DependencyObject element)
        {
            return (string)element.GetValue(HelpTextProperty);
        }


        // HasHelpText
        public static readonly DependencyProperty HasHelpTextProperty =
            DependencyProperty.RegisterAttached("HasHelpText", typeof(bool), typeof(AttachedProperties), new PropertyMetadata(false));

        public static void SetHasHelpText(DependencyObject element, bool value)
        {
            element.SetValue(HasHelpTextProperty, value);
        }

        public static bool GetHasHelpText(DependencyObject element)
        {
            return (bool)element.GetValue(HasHelpTextProperty);
        }


        // AttachedVariable
        public static readonly DependencyProperty AttachedVariableProperty =
            DependencyProperty.RegisterAttached("AttachedVariable", typeof(Variable), typeof(AttachedProperties), new PropertyMetadata(null));

        public static void SetAttachedVariable(DependencyObject element, Variable value)
        {
            element.SetValue(AttachedVariableProperty, value);
        }

        public static Variable GetAttachedVariable(DependencyObject element)
        {
            return (Variable)element.GetValue(AttachedVariableProperty);
        }


        // Options
        public static readonly DependencyProperty OptionsPropertyProperty =
            DependencyProperty.RegisterAttached("OptionsProperty", typeof(string), typeof(AttachedProperties), new PropertyMetadata(null));

        /// <summary>
        /// The registered name is "OptionsProperty", so markup sets it as
        /// AttachedProperties.OptionsProperty. Its value is the name of a property on the options
        /// object that SetOption and GetOption look up.
        /// </summary>
        public static void SetOptionsProperty(DependencyObject element, string value)
        {
            element.SetValue(OptionsPropertyProperty, value);
        }

        public static string GetOptionsProperty(DependencyObject element)
        {
            return (string)element.GetValue(OptionsPropertyProperty);
        }

        // SetOption is used to set the value of the Option onto the element.
        public static void SetOption(DependencyObject element, bool central = false)
        {
            // The cast to object gives both branches of the conditional a common type.
            // User.Options is the default, and PluginRegistry.Preferences is used only when
            // central is true.
            var options = central ? PluginRegistry.Preferences : (object)User.Options;

            // Get our Options property.

            var propertyInfo = GetPropertyInfo(GetOptionsProperty(element), options);

            // Get our value and place it in the element.

            if (element is CheckBox checkBox)
                checkBox.IsChecked = (bool)propertyInfo.GetValue(options);
            else if (element is TextBox textBox)
                textBox.Text = propertyInfo.GetValue(options).ToString();
            else
            if (element is ComboBox comboBox)
                comboBox.SelectedValue = propertyInfo.GetValue(options);
        }

        /// <summary>
        /// A CheckBox in the indeterminate state (IsChecked null) is stored as false. TextBox text
        /// is converted to the property's type with Convert.ChangeType, so "12" becomes 12 for an
        /// int property and text that cannot be converted throws. A ComboBox's SelectedValue is
        /// assigned as is, and other element types leave the options unchanged.
        /// </summary>
        public static void GetOption(DependencyObject element, bool central = false)
        {
            // The reverse of SetOption: copies the control's value back into the options object,
            // with the same missing-property rule.
            var options = central ? PluginRegistry.Preferences : (object)User.Options;

            // Get our Options property.

            var propertyInfo = GetPropertyInfo(GetOptionsProperty(element), options);

            // Get the element's value and place it in our option.

            if (element is CheckBox checkBox)
                propertyInfo.SetValue(options, checkBox.IsChecked == true);
            else if (element is TextBox textBox)
                propertyInfo.SetValue(options, System.Convert.ChangeType(textBox.Text, propertyInfo.PropertyType));
            else
            if (element is ComboBox comboBox)
                propertyInfo.SetValue(options, comboBox.SelectedValue);
        }

        // Finds a public property by name, or null if there is none.

        internal static System.Reflection.PropertyInfo? GetPropertyInfo(string name, object obj)
        {
            // GetProperties() returns public instance and static properties, and the first whose
            // name matches exactly, with case counted, is returned, so "width" would not find a
            // property named Width.
            foreach (var propInfo in obj.GetType().GetProperties())
            {
                if (propInfo.Name == name)
                    return propInfo;
            }
            return null;
        }
    }
}
