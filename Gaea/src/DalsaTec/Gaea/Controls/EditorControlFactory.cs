/*
 * Maps a reflected property that carries a ParameterAttribute to an editor control. GetControl
 * checks for a variable binding on a Node first. With useParams it then builds a compact Q-style
 * editor for a few property types and returns null for the rest. Otherwise it dispatches on
 * parameter kind and property type to the full editors, and returns null when nothing fits.
 * Styles, brushes and fonts come from application resources and are cached in static fields after
 * their first lookup.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using DalsaTec.Gaea.Editors.GodMode;
using Humanizer;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using Color = DalsaTec.Gaea.Engine.Color;
using FontFamily = System.Windows.Media.FontFamily;
using TextAlignment = System.Windows.TextAlignment;

namespace DalsaTec.Gaea.Controls;

public static class EditorControlFactory {
  // Cached resource lookups.
  private static Brush? _defaultBrush;
  private static Style? _rangeSliderStyle;
  private static Style? _satMapStackedStyle;
  private static Style? _qSelectNoLabelStyle;
  private static Style? _qSelectGridStyle;
  private static FontFamily? _monoFont;
  private static Brush DefaultBrush          => _defaultBrush          ??= FindResource<Brush>("Accent-Primary");
  private static Style RangeSliderStyle      => _rangeSliderStyle      ??= FindResource<Style>("RangeSlider");
  private static Style QSelectNoLabelStyle   => _qSelectNoLabelStyle   ??= FindResource<Style>("QSelect-NoLabel");
  private static Style QSelectGridStyle      => _qSelectGridStyle      ??= FindResource<Style>("QSelect-Grid");
  private static FontFamily MonoFont         => _monoFont              ??= FindResource<FontFamily>("Font-Monospace");

  /// <summary>
  /// Application.FindResource throws when the key is missing. A resource of another type yields
  /// null through the as cast, so its lazy field stays null and the lookup repeats on the next
  /// access.
  /// </summary>
  private static T? FindResource<T>(string key) where T : class
    => System.Windows.Application.Current.FindResource(key) as T;

  public static IEditorControl? GetControl(IPropable target, PropertyInfo? prop, Brush? brush = null,
                                           bool useParams = false) {
    ArgumentNullException.ThrowIfNull(target);
    ArgumentNullException.ThrowIfNull(prop);
    // A property without a ParameterAttribute gets no editor at all.
    var pat = prop.GetCustomAttribute<ParameterAttribute>();
    if (pat is null) { return null; }
    brush ??= DefaultBrush;

    // Variable binding takes precedence over the in-node control regardless of
    // which editor family (full-mode or Q-mode params) the caller asked for —
    // when a property is driven by a user variable, the variable's value drives
    // everything and the standard editor adds no value.
    if (target is Node node && GetVariableBinding(node, prop) is { } binding) {
      return CreateVariableEditor(node, prop, binding);
    }

    if (useParams) {
      // Range and SatMapRange are excluded here, so the IsRangeEditor check below can only match
      // Float2 or Int2 properties in this branch.
      if (pat.ParameterType is Parameters.Custom or Parameters.Hidden or Parameters.Button
                               or Parameters.ComputedString or Parameters.Range or Parameters.SatMapRange
                               or Parameters.File) {
        return null;
      }

      // A Seed parameter takes the integer editor whatever its property type, and this check runs
      // before the float check.
      if (prop.PropertyType == typeof(int) || pat.ParameterType == Parameters.Seed) {
        return CreateQPInt(target, prop, brush);
      }

      if (prop.PropertyType == typeof(float) || prop.PropertyType == typeof(double)) {
        return CreateQPFloat(target, prop, brush);
      }

      if (IsRangeEditor(prop, pat)) { return CreateQPRange(target, prop, pat, brush); }
      if (prop.PropertyType.IsEnum) { return CreateQPEnum(target, prop, brush); }
      if (prop.PropertyType == typeof(bool)) { return CreateQToggle(target, prop, brush); }

      return null;
    }

    // The Custom kind is checked before any property type, so a float or int marked Custom gets
    // its custom editor rather than a slider.
    if (pat.ParameterType == Parameters.Custom) { return CreateCustomEditor(target, prop); }
    if (prop.PropertyType == typeof(Dictionary<string, Variable>)) { return CreateVariableEditorControl(target, prop); }
    // A byte property shows no value; it renders as a wrapped label holding the property's
    // DescriptionAttribute text.
    if (prop.PropertyType == typeof(byte)) { return CreateDescriptionLabel(target, prop); }
    if (prop.PropertyType == typeof(List<Float4>)) { return new ClutEditor(target, prop); }
    if (prop.PropertyType == typeof(float) || prop.PropertyType == typeof(double)) {
      return CreateSlider(target, prop, brush);
    }

    // Int2 is not int, so Int2 properties pass this check and reach the range editor below.
    if (prop.PropertyType == typeof(int)) { return CreateIntEditor(target, prop, pat, brush); }
    if (IsRangeEditor(prop, pat)) { return CreateRangeEditor(target, prop, pat, brush); }
    if (prop.PropertyType.IsEnum) { return CreateEnumEditor(target, prop, pat); }
    if (prop.PropertyType == typeof(bool)) { return CreateBoolEditor(target, prop, pat); }
    if (prop.PropertyType == typeof(string)) { return CreateStringEditor(target, prop, pat); }

    if (prop.PropertyType == typeof(Color)) {
      string? presetKey = null;
      if (prop.GetCustomAttribute(typeof(PalettePreset)) is PalettePreset pp) { presetKey = pp.Preset; }
      // With no PalettePreset attribute, presetKey stays null and the history key interpolates to
      // just "History".
      return new ColorPickerEditor(target, prop) { HistoryKey = $"{presetKey}History", PresetKey = presetKey };
    }

    return null;
  }

  private static IEditorControl CreateQToggle(IPropable target, PropertyInfo prop, Brush brush) {
    return new QToggleParamEditor {
      Label      = prop.LabelText(),
      Target     = target,
      Property   = prop,
      Foreground = brush,
      Value      = (bool)prop.GetValue(target)!
    };
  }

  private static IEditorControl CreateQPRange(IPropable target, PropertyInfo prop,
                                              ParameterAttribute pat, Brush brush) {
    float min = 0, max = 1;
    if (prop.GetCustomAttribute(typeof(ParameterAttribute)) is ParameterAttribute pt) {
      min = pt.Min;
      max = pt.Max;
    }
    var editor = new QRangeParamEditor {
      Label      = prop.LabelText(),
      Target     = target,
      Property   = prop,
      Foreground = brush,
      Minimum    = min,
      Maximum    = max
    };
    // This runs after the initializer has assigned Target, Property and the bounds.
    editor.LoadFromTarget();
    return editor;
  }

  private static IEditorControl CreateQPEnum(IPropable target, PropertyInfo prop, Brush brush) {
    // Items follow Enum.GetValues order and are humanized, so a member named HighQuality is listed
    // as "High quality"; DefaultIndex 0 selects the first of them.
    var vals = Enum.GetValues(prop.PropertyType)
      .Cast<Enum>()
      .Select(static enumValue => enumValue.ToString().Humanize())
      .ToArray();
    return new QEnumParamEditor {
      Label        = prop.LabelText(),
      Target       = target,
      Property     = prop,
      Foreground   = brush,
      DefaultIndex = 0,
      ItemsSource  = vals
    };
  }

  private static IEditorControl CreateQPFloat(IPropable target, PropertyInfo prop, Brush brush) {
    float min = 0, max = 1, val = 0, def = 0;
    if (prop.GetCustomAttribute(typeof(ParameterAttribute)) is ParameterAttribute p) {
      min = p.Min;
      max = p.Max;
      // Convert.ToSingle accepts float or double values alike, so a double property is narrowed to
      // float for the editor.
      val = Convert.ToSingle(prop.GetValue(target));
      def = Convert.ToSingle(p.Default);
    }
    return new QFloatParamEditor {
      Label        = prop.LabelText(),
      Target       = target,
      Property     = prop,
      Foreground   = brush,
      Minimum      = min,
      Maximum      = max,
      DefaultValue = def,
      Value        = val
    };
  }

  private static IEditorControl CreateQPInt(IPropable target, PropertyInfo prop, Brush brush) {
    int min = 0, max = 1, val = 0, def = 0;
    if (prop.GetCustomAttribute(typeof(ParameterAttribute)) is ParameterAttribute p) {
      min = (int)p.Min;
      max = (int)p.Max;
      // Values pass through float and are then truncated toward zero, so a Default of 3.7 becomes
      // 3 and a Min of -0.5 becomes 0.
      val = (int)Convert.ToSingle(prop.GetValue(target));
      def = (int)Convert.ToSingle(p.Default);
    }
    return new QIntParamEditor {
      Label        = prop.LabelText(),
      Target       = target,
      Property     = prop,
      Foreground   = brush,
      Minimum      = min,
      Maximum      = max,
      DefaultValue = def,
      Value        = val
    };
  }

  /// <summary>
  /// A leading underscore keeps the random string valid as a WPF element name even when it starts
  /// with a digit.
  /// </summary>
  /// <summary>The label a parameter shows: its Name attribute, else its property name humanized.</summary>
  internal static string LabelText(this PropertyInfo prop) => prop.GetCustomAttribute<NameAttribute>()?.Name ?? prop.Name.Humanize();

  private static string NewControlName() => $"_{8.RandomChars()}";

  /// <summary>
  /// Returns the first binding whose node id and property name both match this node and property,
  /// or null when none does.
  /// </summary>
  private static VarBinding? GetVariableBinding(Node node, PropertyInfo prop) =>
    V.Bindings.FirstOrDefault(x => x.Node == node.Id && x.Property == prop.Name);

  private static IEditorControl CreateVariableEditor(Node node, PropertyInfo prop, VarBinding binding) {
    // For a property named BaseHeight bound to variable H, the tooltip reads "Base height bound to
    // the variable [H]".
    return new VariableEditor {
      Target   = node,
      Property = prop,
      Binding  = binding,
      ToolTip  = $"{binding.Property.Humanize()} bound to the variable [{binding.Variable}]",
      Content  = V.Variables[binding.Variable],
      Variable = binding.Variable
    };
  }

  private static IEditorControl? CreateCustomEditor(IPropable target, PropertyInfo prop) {
    var customEditor = prop.GetCustomAttribute<CustomEditorAttribute>();
    // A missing attribute or a blank editor name yields no editor.
    if (customEditor is null || string.IsNullOrWhiteSpace(customEditor.Editor)) { return null; }
    var type = ResolveType(customEditor.Editor);
    if (type is null) { return null; }

    // Known editor types are built through their own constructors or initializers. Any other type
    // goes through Activator.CreateInstance, which needs a public parameterless constructor, and
    // the result is used only if it implements IEditorControl.
    if (type == typeof(CurveEditor)) { return new CurveEditor(target, prop); }
    if (type == typeof(QuickMaskControl)) { return new QuickMaskControl(target, prop); }
    if (type == typeof(SatMapListBox)) { return new SatMapListBox { Target = target, Property = prop }; }
    if (type == typeof(ConstructionEditor)) { return new ConstructionEditor(target, prop); }

    if (type == typeof(LayerEditorPanel)) { return new LayerEditorPanel { Target = target, Property = prop }; }

    if (Activator.CreateInstance(type) is IEditorControl ec) {
      ec.Property = prop;
      ec.Target = target;
      return ec;
    }
    return null;
  }

  private static Type? ResolveType(string typeName) {
    // Type.GetType with a name that is not assembly-qualified searches only the calling assembly
    // and the core library. The loop therefore scans every loaded assembly and returns the first
    // match in load order.
    var type = Type.GetType(typeName);
    if (type is not null) { return type; }
    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
      var lookup = assembly.GetType(typeName);
      if (lookup is not null) { return lookup; }
    }
    return null;
  }

  private static IEditorControl CreateVariableEditorControl(IPropable target, PropertyInfo prop) {
    var editor = new VariableEditorControl(target, prop) { Nested = true };
    // A Macro target supplies its own Variables as the source; GenerateControls runs after
    // VarSource is set so the generated controls use it.
    if (target is Macro macro) { editor.VarSource = macro.Variables; }
    editor.GenerateControls();
    return editor;
  }

  private static IEditorControl CreateDescriptionLabel(IPropable target, PropertyInfo prop) {
    return new EditorLabel { Target = target, Property = prop,
      TextWrapping = TextWrapping.Wrap,
      Margin       = new Thickness(22, 8, 8, 8),
      Text         = prop.GetCustomAttribute<DescriptionAttribute>()?.Description
    };
  }

  private static SliderEditor CreateSlider(IPropable target, PropertyInfo prop, Brush brush) {
    var ticks = prop.GetCustomAttribute<TicksAttribute>();
    // Floats, doubles, and ints that need neither a seed box nor an int list all end up with this
    // slider.
    return new SliderEditor(target, prop) {
      Name                    = NewControlName(),
      BorderBrush             = brush,
      TickType                = ticks?.TickType ?? TickType.None,
      AllowValuesBeyondRange  = PluginRegistry.Preferences.AllowSliderValuesBeyondRange
    };
  }

  private static IEditorControl CreateIntEditor(IPropable target, PropertyInfo prop,
                                                ParameterAttribute pat, Brush brush) {
    // Seed gets its own random button next to the numeric box.
    if (pat.ParameterType == Parameters.Seed) { return new RandomBox(target, prop); }
    // For example, Min 0 and Max 15 span 15, which selects the list when the feature is on; Max 16
    // falls through to the slider.
    if (Features.UseIntList && pat.ParameterType != Parameters.Seed && pat.Max - pat.Min <= 15) {
      return new IntList(target, prop);
    }
    return CreateSlider(target, prop, brush);
  }

  private static bool IsRangeEditor(PropertyInfo prop, ParameterAttribute pat) {
    return pat.ParameterType is Parameters.Range or Parameters.SatMapRange
           || prop.PropertyType == typeof(Float2)
           || prop.PropertyType == typeof(Int2);
  }

  private static IEditorControl CreateRangeEditor(IPropable target, PropertyInfo prop,
                                                  ParameterAttribute pat, Brush brush) {
    // A SatMapRange parameter gets the styled ranger slider with a fixed height of 46; every other
    // range case gets SliderY tinted with the caller's brush.
    return pat.ParameterType == Parameters.SatMapRange
      ? new SatMapRangerSlider(target, prop) {
        Name        = NewControlName(),
        Height      = 46,
        Style       = RangeSliderStyle,
        BorderBrush = Brushes.WhiteSmoke
      }
      : new SliderY(target, prop) {
        Name       = NewControlName(),
        Background = brush
      };
  }

  private static IEditorControl CreateEnumEditor(IPropable target, PropertyInfo prop,
                                                 ParameterAttribute pat) {
    // When O.PropertyArea is 300 or less wide, or the dropdown preference is set, every enum kind
    // gets a dropdown before any name counting.
    if (O.PropertyArea.ActualWidth <= 300 || Features.EditorPreferDropdown) {
      return new DropdownX(target, prop);
    }
    // Enum.GetNames throws unless the property type is an enum; the caller sends only enum
    // properties here.
    var count  = Enum.GetNames(prop.PropertyType).Length;
    // Only the attribute's presence matters; when present, the QSelect variants below are tagged
    // "prime".
    var isPrime = prop.GetCustomAttribute(typeof(IsPrimeAttribute)) is not null;
    // Arm order decides the style. An IconEnum always gets the grid with the "icon" tag. Dynamic
    // and DragEnum with at most four names get the default or no-label style, and with more names
    // they fall to the grid arm. For example, a Dynamic enum with six names gets the grid.
    return pat.ParameterType switch {
      Parameters.IconEnum => new QSelect(target, prop) {
        Style = QSelectGridStyle,
        Tag   = "icon"
      },
      Parameters.Dynamic when count <= 4 => new QSelect(target, prop) {
        Tag = isPrime ? "prime" : null
      },
      Parameters.DragEnum when count <= 4 => new QSelect(target, prop) {
        ToolTip = prop.Name,
        Style   = QSelectNoLabelStyle,
        Tag     = isPrime ? "prime" : null
      },
      Parameters.Dynamic or Parameters.DragEnum or Parameters.GridEnum => new QSelect(target, prop) {
        Style = QSelectGridStyle,
        Tag   = isPrime ? "prime" : null
      },
      Parameters.RawEnum => new QSelect(target, prop) {
        Humanized = false,
        Style     = QSelectGridStyle,
        Tag       = isPrime ? "prime" : null
      },
      _ => new DropdownX(target, prop)
    };
  }

  private static IEditorControl? CreateBoolEditor(IPropable target, PropertyInfo prop, ParameterAttribute pat) {
    // A Hidden bool gets no editor, a Button bool gets a command control, and any other kind gets
    // a toggle.
    return pat.ParameterType switch {
      Parameters.Hidden => null,
      Parameters.Button => new CommandX(target, prop),
      _ => new ToggleX(target, prop)
    };
  }

  private static IEditorControl CreateStringEditor(IPropable target, PropertyInfo prop, ParameterAttribute pat) {
    // Any string kind other than ComputedString or Text becomes a FileBrowser: the File kind
    // browses files, and every other kind, including none, browses folders.
    return pat.ParameterType switch {
      Parameters.ComputedString => CreateComputedStringLabel(target, prop),
      Parameters.Text => new TextEditor { Target = target, Property = prop, Content = prop.GetValue(target) },
      _ => new FileBrowser(target, prop) {
        Mode   = pat.ParameterType == Parameters.File ? BrowserMode.FileBrowser : BrowserMode.FolderBrowser,
        Header = prop.Name
      }
    };
  }

  private static IEditorControl CreateComputedStringLabel(IPropable target, PropertyInfo prop) {
    var label = new EditorLabel { Target = target, Property = prop,
      TextWrapping = TextWrapping.Wrap,
      Margin       = new Thickness(22, 16, 22, 16),
      Text         = prop.GetValue(target) as string
    };
    // The label holds the property's value as it stood when the control was built. Format options
    // apply only when a TextFormatAttribute is present.
    var fmt = prop.GetCustomAttribute<TextFormatAttribute>();
    if (fmt is null) { return label; }
    if (fmt.IsRightAligned) { label.TextAlignment = TextAlignment.Right; }
    if (fmt.IsMonospaced) { label.FontFamily = MonoFont; }
    // The brush name comes from the attribute and is looked up on every build without caching;
    // Application.FindResource throws if the key is missing.
    if (!string.IsNullOrWhiteSpace(fmt.BrushString)) { label.Foreground = FindResource<Brush>(fmt.BrushString); }
    return label;
  }
}

/// <summary>
/// Exposes EditorBase through a public parameterless constructor and one that passes a target to
/// the base.
/// </summary>
public class PropableEditor : EditorBase {
  public PropableEditor() { }
  public PropableEditor(IPropable target) : base(target) { }
}
