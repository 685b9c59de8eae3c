/*
 * Connects the Q parameter controls to a property of an IPropable node through reflection. Each
 * editor subclasses one control and implements IEditorControl, and its constructor subscribes to
 * that control's own change event so a user edit calls RaiseChanged. For the value editors,
 * RaiseChanged writes the control's value to the bound property and then raises Changed, while
 * RefreshFromTarget copies the property back into the control. Most editors keep Target, Property
 * and Editor in a QParamEditorBinding, whose SetPropertyValue converts the value to the property's
 * type. The range editor holds them itself, builds a two-component value from LowerValue and
 * UpperValue, and uses a loading flag so that reading from the target does not write back.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls
{
    /// <summary>
    /// Carries no value of its own: running the command only raises Changed, and nothing is written
    /// through the binding.
    /// </summary>
    public class QCommandParamEditor : QCommandParam, IEditorControl
    {
        /// <summary>
        /// Holds the three IEditorControl members; the Target, Property and Editor properties below
        /// only forward to it, so setting them on the editor is what arms SetPropertyValue.
        /// </summary>
        private readonly QParamEditorBinding _binding = new QParamEditorBinding();

        public QCommandParamEditor()
        {
            CommandExecuted += (_, _) => RaiseChanged();
        }

        public IPropable Target
        {
            get => _binding.Node;
            set => _binding.Node = value;
        }

        public PropertyInfo Property
        {
            get => _binding.Property;
            set => _binding.Property = value;
        }

        public EditorBase Editor
        {
            get => _binding.Editor;
            set => _binding.Editor = value;
        }

        public event IEditorControl.ChangedHandler Changed;

        public void SetDefault()
        {
        }

        public void RefreshFromTarget()
        {
        }

        public void RaiseChanged()
        {
            Changed?.Invoke(this);
        }
    }

    /// <summary>
    /// SelectedIndex stands for the enum's numeric value: RaiseChanged writes index 2 as
    /// Enum.ToObject(type, 2), and RefreshFromTarget unboxes the property back to int, so the list
    /// order has to match the members' numeric values.
    /// </summary>
    public class QEnumParamEditor : QEnumParam, IEditorControl
    {
        private readonly QParamEditorBinding _binding = new QParamEditorBinding();

        public QEnumParamEditor()
        {
            ValueChange += (_, _) => RaiseChanged();
        }

        public IPropable Target
        {
            get => _binding.Node;
            set => _binding.Node = value;
        }

        public PropertyInfo Property
        {
            get => _binding.Property;
            set => _binding.Property = value;
        }

        public EditorBase Editor
        {
            get => _binding.Editor;
            set => _binding.Editor = value;
        }

        public event IEditorControl.ChangedHandler Changed;

        public void SetDefault()
        {
            SelectedIndex = DefaultIndex;
        }

        public void RefreshFromTarget()
        {
            SelectedIndex = (int)Property.GetValue(Target);
        }

        public void RaiseChanged()
        {
            // The target is written before Changed fires, so a handler that reads the property
            // already sees the new selection.
            _binding.SetPropertyValue(SelectedIndex);
            Changed?.Invoke(this);
        }
    }

    public class QFloatParamEditor:QFloatParam, IEditorControl
    {
        private readonly QParamEditorBinding _binding = new QParamEditorBinding();

        public QFloatParamEditor()
        {
            ValueChange += (_, _) => RaiseChanged();
        }

        public IPropable Target
        {
            get => _binding.Node;
            set => _binding.Node = value;
        }

        public PropertyInfo Property
        {
            get => _binding.Property;
            set => _binding.Property = value;
        }

        public EditorBase Editor
        {
            get => _binding.Editor;
            set => _binding.Editor = value;
        }

        public event IEditorControl.ChangedHandler Changed;

        public void SetDefault()
        {
            Value = DefaultValue;
        }

        public void RefreshFromTarget()
        {
            // The cast is an unbox, so the bound property has to be exactly float; a double or int
            // property would throw InvalidCastException here even though writing it would succeed.
            Value = (float)Property.GetValue(Target);
        }

        public void RaiseChanged()
        {
            // SetPropertyValue converts with ChangeType, so the float also reaches a double or int
            // property; for example 2.6f becomes 3 for an int property.
            _binding.SetPropertyValue(Value);
            Changed?.Invoke(this);
        }
    }

    public class QIntParamEditor : QIntParam, IEditorControl
    {
        private readonly QParamEditorBinding _binding = new QParamEditorBinding();

        public QIntParamEditor()
        {
            ValueChange += (_, _) => RaiseChanged();
        }

        public IPropable Target
        {
            get => _binding.Node;
            set => _binding.Node = value;
        }

        public PropertyInfo Property
        {
            get => _binding.Property;
            set => _binding.Property = value;
        }

        public EditorBase Editor
        {
            get => _binding.Editor;
            set => _binding.Editor = value;
        }

        public event IEditorControl.ChangedHandler Changed;

        public void SetDefault()
        {
            Value = DefaultValue;
        }

        public void RefreshFromTarget()
        {
            // Unboxing needs an int property; a long or short property throws
            // InvalidCastException.
            Value = (int)Property.GetValue(Target);
        }

        public void RaiseChanged()
        {
            // The int is boxed and converted to the property's type, or to its numeric value when
            // the property is an enum.
            _binding.SetPropertyValue(Value);
            Changed?.Invoke(this);
        }
    }
    public sealed class QParamEditorBinding
    {
        public DalsaTec.Gaea.Engine.Fx.IPropable Node { get; set; }

        public PropertyInfo Property { get; set; }

        public EditorBase Editor { get; set; }

        /// <summary>
        /// The node exposed as object, which is the instance reflection reads and writes.
        /// </summary>
        public object TargetObject => Node;

        public void SetPropertyValue(object value)
        {
            // With no property or no node bound, the call writes nothing, so change events raised
            // before the editor is wired up have no effect.
            if (Property == null || TargetObject == null)
            {
                return;
            }

            // For a Nullable property such as int?, the conversion targets int; the converted
            // value boxes to a form the int? property setter accepts.
            Type targetType = Nullable.GetUnderlyingType(Property.PropertyType) ?? Property.PropertyType;

            if (targetType.IsEnum)
            {
                // Enum path: the incoming value is first reduced to an int with the invariant
                // culture, so a float 1.0f or an int 1 both select the member whose value is 1.
                int intValue = System.Convert.ToInt32(
                    value,
                    System.Globalization.CultureInfo.InvariantCulture);

                Property.SetValue(TargetObject, System.Enum.ToObject(targetType, intValue));
                return;
            }

            if (targetType == typeof(bool))
            {
                // Any value that is not a bool, including null, is written as false rather than
                // converted.
                Property.SetValue(TargetObject, value is bool b && b);
                return;
            }

            // Numbers are converted culture-independently; a value outside the target range throws
            // OverflowException, and a null value for a value-type property throws
            // InvalidCastException.
            object converted = System.Convert.ChangeType(
                value,
                targetType,
                System.Globalization.CultureInfo.InvariantCulture);

            Property.SetValue(TargetObject, converted);
        }
    }
    /// <summary>
    /// Edits a two-component value (read as X and Y) through the LowerValue and UpperValue
    /// dependency properties of its base control, listening to both of them instead of a single
    /// change event.
    /// </summary>
    public class QRangeParamEditor : QParamY, IEditorControl
    {
        /// <summary>
        /// True while LoadFromTarget is assigning LowerValue and UpperValue, so the value-changed
        /// callbacks those assignments trigger do not write the value straight back.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Kept in a field so that RemoveValueChanged receives the same delegate instance
        /// AddValueChanged was given.
        /// </summary>
        private readonly EventHandler _valueChangedHandler;
        private bool _hooked;
        public QRangeParamEditor()
        {
            _valueChangedHandler = (_, _) => RaiseChanged();
            // Hooking in the constructor lets changes made before the first Loaded event reach
            // RaiseChanged as well.
            SetValueHooks(true);
            Loaded += (_, _) => SetValueHooks(true);
            Unloaded += (_, _) => SetValueHooks(false);
        }

        private void SetValueHooks(bool on)
        {
            // Loaded fires after the constructor has already hooked, so without this guard both
            // handlers would be added twice and every change would write twice.
            if (_hooked == on)
            {
                return;
            }
            _hooked = on;
            var lower = DependencyPropertyDescriptor.FromProperty(LowerValueProperty,typeof(QParamY));
            var upper = DependencyPropertyDescriptor.FromProperty(UpperValueProperty, typeof(QParamY));
            // Unloaded removes the handlers so the descriptors stop holding this control; Loaded
            // adds them back when it returns to a visual tree.
            if (on)
            {
                lower.AddValueChanged(this, _valueChangedHandler);
                upper.AddValueChanged(this, _valueChangedHandler);
            }
            else
            {
                lower.RemoveValueChanged(this, _valueChangedHandler);
                upper.RemoveValueChanged(this, _valueChangedHandler);
            }
        }

      

        /// <summary>
        /// Plain auto-properties rather than a QParamEditorBinding; RaiseChanged and LoadFromTarget
        /// use them directly.
        /// </summary>
        public DalsaTec.Gaea.Engine.Fx.IPropable Target { get; set; }

        public System.Reflection.PropertyInfo Property { get; set; }

        public EditorBase Editor { get; set; }

        public event IEditorControl.ChangedHandler Changed;

        public void RaiseChanged()
        {
            if (_loading || Property == null || TargetObject == null)
            {
                return;
            }

            // A new instance of the property's own type is built each time; for example, lower
            // 0.25 and upper 0.75 give a value with X = 0.25 and Y = 0.75.
            var value = CreateFloat2(
                Property.PropertyType, 
                ToDouble(LowerValue), 
                ToDouble(UpperValue));

            Property.SetValue(Target, value);
            Changed?.Invoke(this);
        }
        private object TargetObject => Target;

        public void SetDefault()
        {
            if (_loading || Property == null || TargetObject == null)
            {
                return;
            }
            // The default is the same property read from the node's Metadata.Instance; it is
            // applied only when that result is a Float2, otherwise nothing changes and Changed is
            // not raised.
            object defaultValue = this.Property.GetValue(
                (this.Target as Node).Metadata.Instance);

            if (defaultValue is Float2)
            {
                Property.SetValue(Target, defaultValue);
                // Loading pushes the default into the controls with the loading flag set, so those
                // assignments do not trigger a second write.
                LoadFromTarget();
                Changed?.Invoke(this);
            }
        }
        public void RefreshFromTarget()
        {
            LoadFromTarget();
        }
        public void LoadFromTarget()
        {
            if (Property == null || TargetObject == null)
            {
                return;
            }

            object value = Property.GetValue(TargetObject);

            // A null property value leaves LowerValue and UpperValue as they were.
            if (value == null)
            {
                return;
            }

            _loading = true;

            // The finally block clears the flag even when ReadComponent throws, so later edits are
            // not silently ignored.
            try
            {
                LowerValue = ReadComponent(value, "X", "x");
                UpperValue = ReadComponent(value, "Y", "y");
            }
            finally
            {
                _loading = false;
            }
        }

        private static double ToDouble(object value)
        {
            // A null component reads as 0; anything else has to be IConvertible or Convert throws.
            if (value == null)
            {
                return 0d;
            }

            return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a component through the property named propertyName first, then through the field
        /// named fieldName, including non-public members, and throws InvalidOperationException when
        /// neither exists.
        /// </summary>
        private static double ReadComponent(object source, string propertyName, string fieldName)
        {
            Type type = source.GetType();

            PropertyInfo property = type.GetProperty(
                propertyName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            if (property != null)
            {
                return System.Convert.ToDouble(property.GetValue(source), CultureInfo.InvariantCulture);
            }

            FieldInfo field = type.GetField(
                fieldName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            if (field != null)
            {
                return System.Convert.ToDouble(field.GetValue(source), CultureInfo.InvariantCulture);
            }

            throw new InvalidOperationException(
                $"Could not read '{propertyName}' or '{fieldName}' from {type.Name}.");
        }

        /// <summary>
        /// Prefers a (float, float) constructor, then a (double, double) one; only when neither
        /// exists does it create a default instance and write X and Y one by one.
        /// </summary>
        private static object CreateFloat2(Type type, double x, double y)
        {
            ConstructorInfo singleCtor = type.GetConstructor(
                new[] { typeof(float), typeof(float) });

            if (singleCtor != null)
            {
                return singleCtor.Invoke(new object[]
                {
                (float)x,
                (float)y
                });
            }

            ConstructorInfo doubleCtor = type.GetConstructor(
                new[] { typeof(double), typeof(double) });

            if (doubleCtor != null)
            {
                return doubleCtor.Invoke(new object[]
                {
                x,
                y
                });
            }

            // For a struct type this is a boxed instance; WriteComponent sets fields on that box
            // through reflection, so the writes survive and the returned box carries them.
            object instance = Activator.CreateInstance(type);

            WriteComponent(instance, "X", "x", x);
            WriteComponent(instance, "Y", "y", y);

            return instance;
        }

        private static void WriteComponent(object target, string propertyName, string fieldName, double value)
        {
            Type type = target.GetType();

            PropertyInfo property = type.GetProperty(
                propertyName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            // A read-only X property falls through to a field named x instead of failing.
            if (property != null && property.CanWrite)
            {
                property.SetValue(target, ConvertComponent(value, property.PropertyType));
                return;
            }

            FieldInfo field = type.GetField(
                fieldName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            if (field != null)
            {
                field.SetValue(target, ConvertComponent(value, field.FieldType));
                return;
            }

            throw new InvalidOperationException(
                $"Could not write '{propertyName}' or '{fieldName}' on {type.Name}.");
        }

        /// <summary>
        /// Float and double are handled without ChangeType; any other component type, such as int,
        /// is converted culture-independently, so 2.6 becomes 3.
        /// </summary>
        private static object ConvertComponent(double value, Type targetType)
        {
            if (targetType == typeof(float))
            {
                return (float)value;
            }

            if (targetType == typeof(double))
            {
                return value;
            }

            return System.Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }
    }

    public class QToggleParamEditor : QToggleParam, IEditorControl
    {
        private readonly QParamEditorBinding _binding
            = new QParamEditorBinding();

        public QToggleParamEditor()
        {
            ValueChange += (_, _) => RaiseChanged();
        }

        public IPropable Target
        {
            get => _binding.Node;
            set => _binding.Node = value;
        }

        public PropertyInfo Property
        {
            get => _binding.Property;
            set => _binding.Property = value;
        }

        public EditorBase Editor
        {
            get => _binding.Editor;
            set => _binding.Editor = value;
        }

        public event IEditorControl.ChangedHandler Changed;

        public void SetDefault()
        {
            Value = DefaultValue;
        }

        public void RefreshFromTarget()
        {
            // The unbox requires a bool property; writing goes through the binding's bool path
            // instead.
            Value = (bool)Property.GetValue(Target);
        }

        public void RaiseChanged()
        {
            _binding.SetPropertyValue(Value);
            Changed?.Invoke(this);
        }
    }
}
