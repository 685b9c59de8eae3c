/*
 * Builds a WPF panel of effect controls for a parameter list: a collapsible section whose header
 * is a grid of ten toggle buttons and whose body holds seven sliders. Generate must run after
 * Parameters is set. It rebuilds the UI and wires each toggle's Checked and Unchecked events to a
 * handler that writes the matching boolean parameter, reports a change reason and calls
 * EmitStatus. Sliders bind two-way to their parameter's Value and report through the same route.
 * ChangeVisibility shows only the sliders whose toggle is on, and Dispose clears bindings and
 * drops Update subscribers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using Gaea.UI.Controls;
using NLog;

// ReSharper disable All

namespace Gaea.UI.Editors
{
  internal partial class FxEditor : DockPanel, IParamEditor, IDisposable
  {
    public bool ShowAdvanced { get; set; }

    /// <summary>
    /// Undo Reason
    /// </summary>
    public string UndoReason { get; set; }

    /// <summary>
    /// Parameters to display in the editor
    /// </summary>
    public ParamList Parameters { get; set; }

    /// <summary>
    /// Layer
    /// </summary>
    public LayerBase Layer { get; set; }

    /// <summary>
    /// Shared by all instances; only slider value changes are traced through it.
    /// </summary>
    protected static Logger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Turns a parameter's IsVisible into Visibility for each slider; one instance serves every
    /// slider.
    /// </summary>
    public BooleanToVisibilityConverter Bvc = new BooleanToVisibilityConverter();
    /// <summary>
    /// Margin given to the next toggle that BindToggle creates; Generate reassigns it between calls
    /// so edge and middle buttons in each row get different offsets.
    /// </summary>
    private Thickness margin = new Thickness(-1, 0, 0, 0);


    /// <summary>
    /// Triggers when a parameter has updated.
    /// </summary>
    public event ValueUpdateHandler Update;

    public void Closing()
    {
    }

    /// <summary>
    /// Dynamically generate the UI
    /// </summary>
    public void Generate()
    {
      UniformGrid Button_Panel;
      StackPanel Basic_Panel;

      // Generate can be rerun; clearing first leaves a single expander, which ChangeVisibility
      // reaches as Children[0].
      Children.Clear();
      VerticalAlignment = VerticalAlignment.Top;

      // Ten toggles fill this 2×5 grid row by row, so the order of the Add calls below decides
      // placement: autolevel to inv on top, clamp to raiser below.
      Button_Panel = new UniformGrid
      {
        Rows = 2,
        Columns = 5
      };

      // Basic editor
      Basic_Panel = new StackPanel
      {
        Margin = new Thickness(8, 8, 0, 0)
      };

      //
      // Main param list panel
      //

      margin = new Thickness(-1, 0, 0, 2);
      // dir 0 and 2 pick left-edge and right-edge styles for the first and last button of each
      // row, and 1 picks the middle style; each call reads the margin set just before it.
      autolevel = BindToggle(Parameters.O("Autolevel")as PBoolean, 0, "Lv", "Autolevel");
      log = BindToggle(Parameters.O("Log")as PBoolean, 1, "Log", "Logarithmic Scaling");
      margin = new Thickness(-2, 0, 0, 2);
      eq = BindToggle(Parameters.O("Equalize")as PBoolean, 1, "Eq", "Equalize");
      abs = BindToggle(Parameters.O("Abs")as PBoolean, 1, "Abs", "");
      margin = new Thickness(-2, 0, 0, 2);
      inv = BindToggle(Parameters.O("Invert")as PBoolean, 2, "Inv", "Invert");

      // Second row: a top offset of 2 replaces the bottom offset of 2 used in the first row.
      margin = new Thickness(-1, 2, 0, 0);
      clamp = BindToggle(Parameters.O("Clamp")as PBoolean, 0, "Clmp", "Clamp");
      clip = BindToggle(Parameters.O("Clip")as PBoolean, 1);
      margin = new Thickness(-2, 2, 0, 0);
      blur = BindToggle(Parameters.O("Blur")as PBoolean, 1, "Blur", "Blur");
      shaper = BindToggle(Parameters.O("Shaper")as PBoolean, 1, "人", "Shaper");
      margin = new Thickness(-2, 2, 0, 0);
      raiser = BindToggle(Parameters.O("Raise")as PBoolean, 2, "⨂", "Raise");
      // Set after BindToggle, so it overrides the size 12 that BindToggle gives single-character
      // labels.
      raiser.FontSize = 14;


      // Each pair sends both states to one Update method, passing the new state explicitly instead
      // of reading IsChecked.
      abs.Checked += delegate { UpdateAbs(true); };
      abs.Unchecked += delegate { UpdateAbs(false); };
      inv.Checked += delegate { UpdateInvert(true); };
      inv.Unchecked += delegate { UpdateInvert(false); };
      autolevel.Checked += delegate { UpdateAutolevel(true); };
      autolevel.Unchecked += delegate { UpdateAutolevel(false); };
      log.Checked += delegate { UpdateLog(true); };
      log.Unchecked += delegate { UpdateLog(false); };
      eq.Checked += delegate { UpdateEqualize(true); };
      eq.Unchecked += delegate { UpdateEqualize(false); };
      blur.Checked += delegate { UpdateBlur(true); };
      blur.Unchecked += delegate { UpdateBlur(false); };
      clamp.Checked += delegate { UpdateClamp(true); };
      clamp.Unchecked += delegate { UpdateClamp(false); };
      clip.Checked += delegate { UpdateClip(true); };
      clip.Unchecked += delegate { UpdateClip(false); };
      shaper.Checked += delegate { UpdateShaper(true); };
      shaper.Unchecked += delegate { UpdateShaper(false); };
      raiser.Checked += delegate { UpdateRaiser(true); };
      raiser.Unchecked += delegate { UpdateRaiser(false); };

      Button_Panel.Children.Add(autolevel);
      Button_Panel.Children.Add(log);
      Button_Panel.Children.Add(eq);
      Button_Panel.Children.Add(abs);
      Button_Panel.Children.Add(inv);
      Button_Panel.Children.Add(clamp);
      Button_Panel.Children.Add(clip);
      Button_Panel.Children.Add(blur);
      Button_Panel.Children.Add(shaper);
      Button_Panel.Children.Add(raiser);



      // The Power parameter is titled Blur, and ChangeVisibility ties its visibility to the Blur
      // toggle.
      Basic_Panel.Children.Add(BindSlider(Parameters.U("Power"), "Blur"));
      Basic_Panel.Children.Add(BindSlider(Parameters.U("Min"), "Clamp Min"));
      Basic_Panel.Children.Add(BindSlider(Parameters.U("Max"), "Clamp Max"));
      Basic_Panel.Children.Add(BindSlider(Parameters.U("ClipMin"), "Clip Min"));
      Basic_Panel.Children.Add(BindSlider(Parameters.U("ClipMax"), "Clip Max"));
      Basic_Panel.Children.Add(BindSlider(Parameters.U("Shaper"), "Shaper"));
      Basic_Panel.Children.Add(BindSlider(Parameters.U("Multiplier"), "Multiplier"));

      // Parameters[0] is expected to be a PTitle; if it is not, the as-cast yields null and the
      // IsOpen binding has no source.
      var z = new Expander
      {
        Header = Button_Panel,
        Content = Basic_Panel,
        Margin = new Thickness(6, 0, 8, 0),
        IsExpanded = true,
        Style = (Style)FindResource("IntrinsicExpander"),
        DataContext = Parameters[0] as PTitle
      };
      // The binding replaces the local IsExpanded = true, so the open state follows IsOpen on the
      // title parameter in both directions.
      z.SetBinding(Expander.IsExpandedProperty, new Binding("IsOpen")
      {
        Mode = BindingMode.TwoWay
      });
      Children.Add(z);
      // Applies slider visibility for the current toggle states and may force the new expander
      // open.
      ChangeVisibility();
    }

    /// <summary>
    /// Unbinds and clears the nested controls
    /// </summary>
    public void Dispose()
    {
      // Bindings are cleared before the children are removed; setting Update to null drops every
      // subscriber.
      UnbindAll();
      Children.Clear();
      Update = null;
    }

    private void UpdateAutolevel(bool value)
    {
      // The reason string uses the parameter's Name, not the lookup key; for a Name of Autolevel
      // and a value of true, it reads "Autolevel checked".
      var param = Parameters.O("Autolevel");

      param.Value = value;

      string setvalue = value ? "checked" : "unchecked";
      OnUpdate(param.Name + " " + setvalue);

      // When this runs from the toggle's own event, the toggle already holds this value, and WPF
      // raises no Checked or Unchecked event for an unchanged value, so this does not recurse.
      autolevel.IsChecked = value;
      EmitStatus(value);
    }

    /// <summary>
    /// Same sequence as UpdateAutolevel, but without writing back to the toggle.
    /// </summary>
    private void UpdateEqualize(bool value)
    {
      var param = Parameters.O("Equalize");

      param.Value = value;

      string setvalue = value ? "checked" : "unchecked";
      OnUpdate(param.Name + " " + setvalue);

      EmitStatus(value);
    }

    private void UpdateLog(bool value)
    {
      var param = Parameters.O("Log");

      param.Value = value;

      string setvalue = value ? "checked" : "unchecked";
      OnUpdate(param.Name + " " + setvalue);

      log.IsChecked = value;
      EmitStatus(value);
    }

    private void UpdateInvert(bool value)
    {
      var param = Parameters.O("Invert");

      param.Value = value;

      string setvalue = value ? "checked" : "unchecked";
      OnUpdate(param.Name + " " + setvalue);
      EmitStatus(value);
    }

    private void UpdateAbs(bool value)
    {
      var param = Parameters.O("Abs");

      param.Value = value;

      string setvalue = value ? "checked" : "unchecked";
      OnUpdate(param.Name + " " + setvalue);
      EmitStatus(value);
    }

    private void UpdateBlur(bool value)
    {
      var param = Parameters.O("Blur");

      param.Value = value;

      string setvalue = value ? "checked" : "unchecked";
      OnUpdate(param.Name + " " + setvalue);
      blur.IsChecked = value;
      EmitStatus(value);
    }

    private void UpdateShaper(bool value)
    {
      var param = Parameters.O("Shaper");

      param.Value = value;

      string setvalue = value ? "checked" : "unchecked";
      OnUpdate(param.Name + " " + setvalue);
      shaper.IsChecked = value;
      EmitStatus(value);
    }

    private void UpdateClamp(bool value)
    {
      var param = Parameters.O("Clamp");

      param.Value = value;

      string setvalue = value ? "checked" : "unchecked";
      OnUpdate(param.Name + " " + setvalue);

      clamp.IsChecked = value;
      EmitStatus(value);
    }

    private void UpdateClip(bool value)
    {
      var param = Parameters.O("Clip");

      param.Value = value;

      string setvalue = value ? "checked" : "unchecked";
      OnUpdate(param.Name + " " + setvalue);

      clip.IsChecked = value;
      EmitStatus(value);
    }

    /// <summary>
    /// The key is Raise; turning it on makes ChangeVisibility show the Multiplier slider.
    /// </summary>
    private void UpdateRaiser(bool value)
    {
      var param = Parameters.O("Raise");

      param.Value = value;

      string setvalue = value ? "checked" : "unchecked";
      OnUpdate(param.Name + " " + setvalue);
      EmitStatus(value);
    }

    /// <summary>
    /// General slider binding routine.
    /// </summary>
    /// <param name="param"></param>
    /// <param name="altName"></param>
    /// <returns></returns>
    private SliderX BindSlider(Parameter param, string altName = "")
    {
      SliderX barX = null;

      // An empty altName falls back to param.Name as the title.
      var control = new SliderX
      {
        Title = altName == "" ? param.Name : altName,
        DataContext = param,
        FontSize = 10,
        ToolTip = param.Tooltip
      };
      barX = control;
      if(param.Foreground!=null)
          barX.Foreground = param.Foreground;

      // Two-way, so moving the slider writes straight into the parameter's Value.
      barX.SetBinding(SliderX.ValueProperty, new Binding("Value")
      {
        Mode = BindingMode.TwoWay
      });

      // Any param whose Type is not Double is treated as a PInt, and its Min, Max and Step come
      // from that cast.
      if(param.Type == ParamaterType.Double)
      {
        var p = param as PDouble;
        barX.Maximum = p.Max;
        barX.Minimum = p.Min;
        barX.Increment = p.Step;
      }
      else
      {
        var pi = param as PInt;
        barX.Maximum = pi.Max;
        barX.Minimum = pi.Min;
        barX.Increment = pi.Step;
      }

      barX.Percent = false;
      // Visibility follows the parameter's IsVisible through Bvc, and the enabled state follows
      // IsEnabled, both resolved against the DataContext set above.
      barX.SetBinding(VisibilityProperty, new Binding("IsVisible")
      {
        Converter = Bvc
      });
      barX.SetBinding(IsEnabledProperty, new Binding("IsEnabled"));

      // The slider supplies its own reason text, which is logged and forwarded as the change
      // reason; EmitStatus always receives false here.
      barX.ValueChanged += delegate(object sender, string reason)
      {
        logger.Trace("ValueChanged: " + reason);
        OnUpdate(reason);
        EmitStatus(false);
      };

      return barX;
    }

    /// <summary>
    /// General toogle button binder
    /// </summary>
    /// <param name="param"></param>
    /// <param name="dir"></param>
    /// <param name="altName"></param>
    /// <param name="tooltip"></param>
    /// <returns></returns>
    private ToggleButton BindToggle(PBoolean param, int dir = 1, string altName = "", string tooltip = "")
    {
      // IsChecked is copied once from param.Value rather than bound, so later changes to the
      // parameter appear only after Generate rebuilds the panel.
      var control = new ToggleButton
      {
        Content = altName == "" ? param.Name : altName,
        ToolTip = tooltip == "" ? param.Name : tooltip,
        MinWidth = 5,
        Padding = new Thickness(2),
        Margin = margin,
        IsChecked = param.Value,
        DataContext = param,
        FontSize = 10,
        HorizontalAlignment = HorizontalAlignment.Stretch
      };
      // Single-character labels, the symbol glyphs, switch to Segoe UI Symbol at size 12.
      if(altName.Length == 1)
      {
        control.FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol");
        control.FontWeight = FontWeights.Normal;
        control.FontSize = 12;
      }

      // A dir outside 0 to 3 leaves the default style.
      switch(dir)
      {
        case 0:
          control.Style = (Style)FindResource("ToggleLeft");
          break;
        case 1:
          control.Style = (Style)FindResource("ToggleMiddle");
          break;
        case 2:
          control.Style = (Style)FindResource("ToggleRight");
          break;
        case 3:
          control.Style = (Style)FindResource("ToggleButton");
          break;
      }

      return control;
    }

    /// <summary>
    /// Do update
    /// </summary>
    /// <param name="softupdate"></param>
    protected virtual void OnUpdate(bool softupdate)
    {
      // Visibility is recomputed before subscribers are notified; they receive false whatever
      // softupdate holds.
      ChangeVisibility();
      var handler = Update;
      if(handler == null) return;
      handler(false);
    }

    /// <summary>
    /// Show a parameter with matching conditions.
    /// </summary>
    private void ChangeVisibility()
    {
      bool Power, Clip, Clamp, Shaper, Raise, MinMax;

      // The Power slider follows the Blur toggle; each slider's AtVisible is copied from the
      // toggle that enables it.
      Power = Parameters.O("Blur").Value;
      Clip = Parameters.O("Clip").Value;
      Clamp = Parameters.O("Clamp").Value;
      Shaper = Parameters.O("Shaper").Value;
      Raise = Parameters.O("Raise").Value;

      var p = Parameters.U("Min");
      // Chained assignment: Max.AtVisible gets Clamp, MinMax gets the same value, and Min then
      // receives it, so both bounds show or hide together. For example, Clamp true makes Clamp Min
      // and Clamp Max visible.
      MinMax = Parameters.U("Max").AtVisible = Clamp;
      p.AtVisible = MinMax;

      Parameters.U("Power").AtVisible = Power;

      p = Parameters.U("ClipMin");
      // Same pairing for the clip bounds, driven by the Clip toggle.
      MinMax = Parameters.U("ClipMax").AtVisible = Clip;
      p.AtVisible = MinMax;

      Parameters.U("Multiplier").AtVisible = Raise;
      Parameters.U("Shaper").AtVisible = Shaper;

      // Only these five toggles force the section open; Autolevel, Log, Equalize, Abs and Invert
      // do not. This code never collapses the section, and it relies on Children[0] being the
      // expander from Generate.
      if(Clamp | Power | Clip | Shaper | Raise)
      {
        (Children[0] as Expander).IsExpanded = true;
      }
    }

    /// <summary>
    /// Unbind bound fields and remove from visual tree... for clean up to allow for re-layout
    /// </summary>
    private void UnbindAll()
    {
      // Walks only the direct Children, which after Generate is the single expander, then clears
      // this panel's own bindings.
      foreach(DependencyObject o in Children)
      {
        Unbind(o);
      }
      BindingOperations.ClearAllBindings(this);
    }

    /// <summary>
    /// Attempt to unbind relevant properties
    /// </summary>
    /// <param name="o"></param>
    private static void Unbind(DependencyObject o)
    {
      // These checks compare exact runtime types, so each branch applies only when o is exactly
      // that class.
      if(o.GetType() == typeof(FrameworkElement))
      {
        (o as FrameworkElement).DataContext = null;
      }

      // The inner ValueSlider and ValueBox hold their own bindings, cleared separately from those
      // on the SliderX itself.
      if(o.GetType() == typeof(SliderX))
      {
        var x = o as SliderX;
        BindingOperations.ClearAllBindings(x.ValueSlider);
        BindingOperations.ClearAllBindings(x.ValueBox);
      }

      if(o.GetType() == typeof(ComboBox))
      {
        (o as ComboBox).ItemsSource = null;
      }

      // Runs for every object, whichever branches above matched.
      BindingOperations.ClearAllBindings(o);
    }




    public FxEditor()
    {
    }





    /// <summary>
    /// Filled by Generate and read by the Update methods, so these fields are null until Generate
    /// has run.
    /// </summary>
    private ToggleButton autolevel;
    private ToggleButton blur;
    private ToggleButton clamp;
    private ToggleButton clip;
    private ToggleButton eq;
    private ToggleButton inv;
    private ToggleButton abs;
    private ToggleButton log;
    private ToggleButton raiser;
    private ToggleButton shaper;
  }
}
