/*
 * Binds settings controls to option objects through two attached properties: OptionsProperty names
 * a property on the options object, and AttachedVariable carries a Variable, both null by default.
 * SetOption reads that named property from User.Options, or from Global.Options when central is
 * true, and shows it in a CheckBox, TextBox or ComboBox; GetOption writes the control's value back
 * the same way. GetPropertyInfo resolves the name by reflection.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Systems;
using DalsaTec.Gaea.UI.Graph;

namespace DalsaTec.Gaea.UI.Utilities;

public static class AttachedProperties
{
    public static readonly DependencyProperty AttachedVariableProperty =
        DependencyProperty.RegisterAttached("AttachedVariable", typeof(Variable), typeof(AttachedProperties), new PropertyMetadata(null));

    public static readonly DependencyProperty OptionsPropertyProperty =
        DependencyProperty.RegisterAttached("OptionsProperty", typeof(string), typeof(AttachedProperties), new PropertyMetadata(null));

    public static void SetAttachedVariable(DependencyObject element, Variable value)
    {
        element.SetValue(AttachedVariableProperty, value);
    }

    public static Variable GetAttachedVariable(DependencyObject element)
    {
        return (Variable)element.GetValue(AttachedVariableProperty);
    }

    public static void SetOptionsProperty(DependencyObject element, string value)
    {
        element.SetValue(OptionsPropertyProperty, value);
    }

    public static string GetOptionsProperty(DependencyObject element)
    {
        return (string)element.GetValue(OptionsPropertyProperty);
    }

    /// <summary>
    /// The element type is tested in the order CheckBox, TextBox, ComboBox, and the first match
    /// handles it; for any other element the value is read for ComboBoxes only and otherwise
    /// nothing is shown.
    /// </summary>
    public static void SetOption(DependencyObject element, bool central = false)
    {
        var options = ((!central) ? User.Options : Global.Options);
        var propertyInfo = GetPropertyInfo(GetOptionsProperty(element), options);
        var checkBox = element as CheckBox;
        if (checkBox != null)
        {
            // Unboxes straight to bool, so this option must be a bool property.
            checkBox.IsChecked = (bool)propertyInfo.GetValue(options);
            return;
        }

        var textBox = element as TextBox;
        if (textBox != null)
        {
            textBox.Text = propertyInfo.GetValue(options).ToString();
            return;
        }

        var comboBox = element as ComboBox;
        comboBox?.Select(propertyInfo.GetValue(options));
    }

    /// <summary>
    /// The reverse of SetOption: it copies the control's value back into the option named by
    /// OptionsProperty.
    /// </summary>
    public static void GetOption(DependencyObject element, bool central = false)
    {
        var options = ((!central) ? User.Options : Global.Options);
        var propertyInfo = GetPropertyInfo(GetOptionsProperty(element), options);
        var checkBox = element as CheckBox;
        if (checkBox != null)
        {
            // An indeterminate (null) check state is stored as false.
            propertyInfo.SetValue(options, checkBox.IsChecked == true);
            return;
        }

        var textBox = element as TextBox;
        if (textBox != null)
        {
            // Text is converted to the property's type with the current culture, e.g. "512"
            // becomes the int 512 for an int option; text that does not parse makes ChangeType
            // throw.
            propertyInfo.SetValue(options, Convert.ChangeType(textBox.Text, propertyInfo.PropertyType));
            return;
        }

        var comboBox = element as ComboBox;
        if (comboBox != null)
        {
            // SelectedValue is stored as is, so it must already be of the option's type for
            // SetValue to accept it.
            propertyInfo.SetValue(options, comboBox.SelectedValue);
        }
    }

    /// <summary>
    /// Returns the first public property whose name matches exactly (case-sensitive), or null when
    /// none does.
    /// </summary>
    internal static PropertyInfo GetPropertyInfo(string name, object obj)
    {
        var properties = obj.GetType().GetProperties();
        for (var i = 0; i < properties.Length; i++)
        {
            var propertyInfo = properties[i];
            if (propertyInfo.Name.Equals(name))
            {
                return propertyInfo;
            }
        }

        return null;
    }
}
