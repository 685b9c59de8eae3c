/*
 * Builds a WPF panel of editor controls for a dictionary of Variable objects and writes user edits
 * back to them. GenerateControls picks either a layout grouped by the single node each variable is
 * bound to, or a flat layout ordered by BindingID and split by header variables. CreateExpander
 * sets currentPanel, and AddControl places each control from GetControl there. Every change
 * handler stores the new value on the Variable attached to its control, then restarts a one-shot
 * 100 ms timer whose callback calls Update on the most recently changed variable on the UI thread.
 * Handlers ignore events until ready is set, which GenerateControls queues on the dispatcher after
 * building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Utilities;
using DalsaTec.Gaea.Nodes;

namespace DalsaTec.Gaea.UI.Editor;

public class VariableEditorBase : StackPanel
{
  /// <summary>
  /// Stays false while controls are built, so value changes raised during setup are not written
  /// back; set only by MarkReady.
  /// </summary>
  private bool ready;
  private Thickness CONTROL_THICKNESS;
  private const double RIGHT_MARGIN = 4;
  private const double LEFT_MARGIN = 0;
  private const double BOTTOM_MARGIN = 16;
  private Style ComboBoxStyle;
  private Style CheckBoxStyle;
  private Style ExpanderStyle;
  /// <summary>
  /// Container that AddControl and CreateSeparator write into; replaced by each CreateExpander
  /// call, so controls always land in the newest group.
  /// </summary>
  private Panel currentPanel;
  private System.Threading.Timer debounceTimer;
  private const int debounceInterval = 100;
  private bool groupByNode;
  private bool orderByPosition;
  private Dictionary<string, Variable> varSource;
  /// <summary>
  /// Running count of added controls; it and colorFlip are never reset in the shown code, so
  /// colours continue across calls to GenerateControls.
  /// </summary>
  private int j;
  private int colorFlip;
  /// <summary>
  /// When true, expanders skip the uniform style and flat mode wraps its first controls in a plain
  /// StackPanel instead of an expander.
  /// </summary>
  internal bool Nested;
  internal string ExpanderLabel;
  private Variable lastVariable;

  public VariableEditorBase()
  {
    this.CONTROL_THICKNESS = new Thickness(4.0);
    this.groupByNode = true;
    this.orderByPosition = true;
    this.ExpanderLabel = "";
  }

  internal bool GroupByNode
  {
    get => this.groupByNode;
    set => this.groupByNode = value;
  }

  internal bool OrderByPosition
  {
    get => this.orderByPosition;
    set => this.orderByPosition = value;
  }

  internal Dictionary<string, Variable> VarSource
  {
    get => this.varSource;
    set => this.varSource = value;
  }

  /// <summary>
  /// With no source set, the graph's variables are used. Children and currentPanel are cleared
  /// first so the first control always opens a new container.
  /// </summary>
  internal void GenerateControls()
  {
    if (this.VarSource == null)
      this.VarSource = Graph.GetVariables();
    this.ExpanderStyle = (Style) this.FindResource((object) "ExpanderStyle_Uniform");
    this.Children.Clear();
    this.currentPanel = (Panel) null;
    // Due time and period of -1 leave the timer disabled until UpdateEventFired calls Change.
    this.debounceTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.DebouncedEvent), (object) null, -1, -1);
    if (this.GroupByNode)
      this.GenerateGroupedControls();
    else
      this.GenerateUngroupedControls();
    // MarkReady runs through the dispatcher at Loaded priority rather than directly.
    this.Dispatcher.Invoke(DispatcherPriority.Loaded, new Action(this.MarkReady));
  }

  /// <summary>
  /// Only variables with exactly one binding are grouped here; multi-bound and unbound ones get
  /// their own trailing expanders.
  /// </summary>
  private void GenerateGroupedControls()
  {
    int nodeID2 = -1;
    IOrderedEnumerable<Variable> source1;
    if (this.OrderByPosition)
    {
      IEnumerable<Variable> source2 = this.VarSource.Values.Where<Variable>((Func<Variable, bool>) (x => x.Bindings.Count<VarBinding>() == 1));
      // Sorting by node x position orders groups left to right, e.g. a node at x=5 gets its
      // expander before one at x=10.
      source1 = source2.OrderBy<Variable, float>((Func<Variable, float>) (x => Graph.Current.GetNode(x.Bindings.First<VarBinding>().NodeID).Position.x));
    }
    else
    {
      IEnumerable<Variable> source3 = this.VarSource.Values.Where<Variable>((Func<Variable, bool>) (x => x.Bindings.Count<VarBinding>() == 1));
      source1 = source3.OrderBy<Variable, string>((Func<Variable, string>) (x => Graph.Current.GetNode(x.Bindings.First<VarBinding>().NodeID).Name));
    }
    foreach (Variable variable in (IEnumerable<Variable>) source1)
    {
      int nodeID3 = variable.Bindings.First<VarBinding>().NodeID;
      // A new expander starts each time the node ID changes between consecutive sorted variables,
      // titled with that node's name.
      if (nodeID3 != nodeID2)
      {
        this.CreateExpander(Graph.Current.GetNode(nodeID3).Name);
        nodeID2 = nodeID3;
      }
      this.AddControl(variable);
    }
    this.CreateMultiBoundExpander();
    this.CreateUnBoundExpander();
  }

  /// <summary>
  /// Variables are walked in BindingID order; header variables never get a control but shape the
  /// grouping.
  /// </summary>
  private void GenerateUngroupedControls()
  {
    foreach (Variable variable1 in (IEnumerable<Variable>) this.VarSource.Values.OrderBy<Variable, int>((Func<Variable, int>) (x => x.BindingID)))
    {
      if (variable1.VarType == VarType.Header)
      {
        object value = variable1.Value;
        // A NewLine decoration, or a value whose text is "Subheader", starts a new expander named
        // after the header; any other header becomes a separator.
        if (value is VarUIDecoration decoration && decoration == VarUIDecoration.NewLine || value.ToString() == "Subheader")
        {
          this.CreateExpander(variable1.Name);
        }
        else
        {
          // A separator needs a panel to go into, so one is opened with ExpanderLabel if none
          // exists yet.
          if (this.currentPanel == null)
            this.CreateExpander(this.ExpanderLabel);
          this.CreateSeparator();
        }
      }
      else
      {
        if (this.currentPanel == null)
        {
          if (this.Nested)
          {
            // The margin matches the content panel CreateExpander builds, so nested and expander
            // layouts space alike.
            Panel panel = (Panel) new StackPanel();
            panel.Margin = new Thickness(3.0, 3.0, 4.0, 16.0);
            this.currentPanel = panel;
            this.Children.Add((UIElement) panel);
          }
          else
          {
            this.CreateExpander(this.ExpanderLabel);
          }
        }
        this.AddControl(variable1);
      }
    }
  }

  private void CreateSeparator()
  {
    UIElementCollection children = this.currentPanel.Children;
    Separator control = new Separator();
    control.Margin = new Thickness(16.0, 16.0, 16.0, 16.0);
    Separator separator = control;
    children.Add((UIElement) separator);
  }

  private void CreateExpander(string header)
  {
    Expander control = new Expander();
    control.Header = (object) header;
    control.IsExpanded = true;
    Expander expander = control;
    if (!this.Nested)
      expander.Style = this.ExpanderStyle;
    StackPanel stackPanel1 = new StackPanel();
    stackPanel1.Margin = new Thickness(3.0, 3.0, 4.0, 16.0);
    StackPanel stackPanel2 = stackPanel1;
    expander.Content = (object) stackPanel2;
    this.currentPanel = stackPanel2;
    this.Children.Add((UIElement) expander);
    // colorFlip cycles 0 to 5 and is advanced per expander, so with a fresh editor the first group
    // uses 1, the second 2, and the sixth wraps to 0.
    this.colorFlip = (this.colorFlip + 1) % 6;
  }

  private void CreateMultiBoundExpander()
  {
    // No expander is created unless at least one variable has two or more bindings.
    if (!this.VarSource.Values.Any<Variable>((Func<Variable, bool>) (x => x.Bindings.Count<VarBinding>() > 1)))
      return;
    this.CreateExpander("Multi-Input Node Variables");
    foreach (Variable variable in (IEnumerable<Variable>) this.VarSource.Values.Where<Variable>((Func<Variable, bool>) (x => x.Bindings.Count<VarBinding>() > 1)))
    {
      this.AddControl(variable);
    }
  }

  private void CreateUnBoundExpander()
  {
    // Skipped when every variable has at least one binding.
    if (this.VarSource.Values.All<Variable>((Func<Variable, bool>) (x => x.Bindings.Any<VarBinding>())))
      return;
    this.CreateExpander("Unbound Variables");
    foreach (Variable variable in (IEnumerable<Variable>) this.VarSource.Values.Where<Variable>((Func<Variable, bool>) (x => !x.Bindings.Any<VarBinding>())))
    {
      this.AddControl(variable);
    }
  }

  private void AddControl(Variable v)
  {
    // Cycles the colour index 0 to 14 across controls.
    int controlColor = this.j % 15;
    string brushString = VariableEditorBase.GetBrushString(this.colorFlip, controlColor);
    Control control = this.GetControl(v, WPF.GetSolidColorBrush(brushString));
    // Types GetControl does not handle produce no control, and j is not advanced for them.
    if (control == null)
      return;
    // Unbound editors and colour pickers get a 59-unit left inset; other controls use the uniform
    // 4-unit margin.
    Thickness thickness = control is UnboundVariableEditor || control is ColorPicker ? new Thickness(59.0, 10.0, 4.0, 10.0) : this.CONTROL_THICKNESS;
    control.Margin = thickness;
    this.currentPanel.Children.Add((UIElement) control);
    ++this.j;
  }

  /// <summary>
  /// Builds the text passed to WPF.GetSolidColorBrush: colorFlip 0 with controlColor 4 gives
  /// "1531535", colorFlip 1 gives "1535", and colorFlip 2 to 5 share the third prefix.
  /// </summary>
  private static string GetBrushString(int colorFlip, int controlColor)
  {
    string brushString;
    if (colorFlip == 0)
      brushString = $"153153{controlColor + 1}";
    else if (colorFlip == 1)
      brushString = $"153{controlColor + 1}";
    else
      brushString = $"204204{controlColor + 1}";
    return brushString;
  }

  /// <summary>
  /// Maps a variable's VarType to a configured control; the brush is used only by the slider types.
  /// </summary>
  internal Control GetControl(Variable var, Brush brush)
  {
    Control control = (Control) null;
    VarType varType = var.VarType;
    Control control1;
    switch (varType)
    {
      case VarType.Unbound:
        control = (Control) new UnboundVariableEditor(var.Name);
        control1 = control;
        object obj = var.Tag;
        Brush brush1;
        // Tag picks the foreground: null, "Pin" and "Return" map to toolbox category brushes, any
        // other tag keeps the control's own foreground.
        if (obj == null)
          brush1 = WPF.GetToolboxBrush(NodeCategory.Primitive);
        else if ((obj as string) == "Pin")
          brush1 = WPF.GetToolboxBrush(NodeCategory.DEM);
        else if ((obj as string) == "Return")
          brush1 = WPF.GetToolboxBrush(NodeCategory.IO);
        else
          brush1 = control.Foreground;
        control1.Foreground = brush1;
        break;
      case VarType.Scalar:
        SliderX w1 = new SliderX()
        {
          Value = Convert.ToSingle(var.Value),
          Min = Convert.ToSingle(var.Min),
          Max = Convert.ToSingle(var.Max),
          DisplayName = var.Name
        };
        w1.Foreground = brush;
        w1.FontFamily = (FontFamily) this.FindResource((object) "NodeVarFamily");
        w1.Changed += new IEditorControl.ChangedHandler(this.S_Changed);
        w1.SetupControl();
        control = (Control) w1;
        break;
      case VarType.Integer:
        // Integer variables reuse SliderX with float bounds; ContentType Integer makes S_Changed
        // store an int back.
        SliderX w2 = new SliderX()
        {
          Value = (float) Convert.ToInt32(var.Value),
          Min = (float) Convert.ToInt32(var.Min),
          Max = (float) Convert.ToInt32(var.Max),
          DisplayName = var.Name,
          ContentType = SliderType.Integer
        };
        w2.Foreground = brush;
        w2.FontFamily = (FontFamily) this.FindResource((object) "NodeVarFamily");
        w2.Changed += new IEditorControl.ChangedHandler(this.S_Changed);
        w2.SetupControl();
        control = (Control) w2;
        break;
      case VarType.Float2:
        // Value must be a boxed Float2 or this cast throws.
        Float2 float2_1 = (Float2) var.Value;
        SliderY sliderY2 = new SliderY();
        sliderY2.XValue = float2_1.x;
        sliderY2.YValue = float2_1.y;
        sliderY2.Min = Convert.ToSingle(var.Min);
        sliderY2.Max = Convert.ToSingle(var.Max);
        sliderY2.DisplayName = var.Name;
        SliderY w3 = sliderY2;
        // Unlike SliderX, SliderY receives the brush as its Background.
        w3.Background = brush;
        w3.FontFamily = (FontFamily) this.FindResource((object) "NodeVarFamily");
        SliderY sliderY1 = w3;
        sliderY1.InitializeControlValues(var.Name, sliderY1.Min, sliderY1.Max, float2_1.x, float2_1.y, new Float2(sliderY1.Min, sliderY1.Max));
        sliderY1.Changed += new IEditorControl.ChangedHandler(this.Y_Changed);
        control = (Control) sliderY1;
        break;
      case VarType.Dropdown:
        ComboBox z = new ComboBox();
        z.Tag = (object) var.Name;
        ComboBox cb = z;
        // Dropdown and checkbox styles are looked up once and cached in fields for later controls.
        if (this.ComboBoxStyle == null)
        {
          Style resource = (Style) this.FindResource((object) "ComboBoxUniformStyle");
          this.ComboBoxStyle = resource;
        }
        Style comboBoxStyle = this.ComboBoxStyle;
        cb.Style = comboBoxStyle;
        if (var.Tag is List<string> options)
        {
          foreach (string option in options)
          {
            ItemCollection items = cb.Items;
            ComboBoxItem visual = new ComboBoxItem();
            visual.Content = (object) option;
            items.Add((object) visual);
          }
        }
        // Value is treated as the selected item's index into the options from Tag.
        cb.SelectedIndex = Convert.ToInt32(var.Value);
        cb.SelectionChanged += new SelectionChangedEventHandler(this.Cb_SelectionChanged);
        control = (Control) cb;
        break;
      case VarType.Boolean:
        CheckBox visual1 = new CheckBox();
        visual1.Content = (object) var.Name;
        // Value must be a boxed bool for this unboxing cast.
        visual1.IsChecked = new bool?((bool) var.Value);
        visual1.Padding = new Thickness(88.0, 3.0, 3.0, 3.0);
        CheckBox checkBox = visual1;
        if (this.CheckBoxStyle == null)
        {
          Style resource = (Style) this.FindResource((object) "CheckBoxUniformStyle");
          this.CheckBoxStyle = resource;
        }
        Style checkBoxStyle = this.CheckBoxStyle;
        checkBox.Style = checkBoxStyle;
        checkBox.Checked += new RoutedEventHandler(this.C_Checked);
        checkBox.Unchecked += new RoutedEventHandler(this.C_Unchecked);
        control = (Control) checkBox;
        break;
      case VarType.Color:
        DalsaTec.Gaea.Engine.Fx.Color color1 = (DalsaTec.Gaea.Engine.Fx.Color) var.Value;
        ColorPicker control2 = new ColorPicker();
        control2.Content = (object) var.Name;
        control2.Picker.SetColor(GeneralHelper.ToWPFColor(color1), true);
        control2.ValueChanged += new ColorPicker.ValueChangedHandler(this.Cp_ValueChanged);
        control = (Control) control2;
        break;
      default:
        return (Control) null;
    }
    // Links the control to its variable so the shared handlers can find it from sender alone; null
    // results return before this line.
    AttachedProperties.SetAttachedVariable(control, var);
    return control;
  }

  private void Cp_ValueChanged(object sender, System.Windows.Media.Color color)
  {
    if (!this.ready)
      return;
    Variable attachedVariable = AttachedProperties.GetAttachedVariable(sender as DependencyObject);
    attachedVariable.Value = (object) GeneralHelper.ToColor(color);
    this.UpdateEventFired(attachedVariable);
  }

  /// <summary>
  /// Restarting the timer on every call means a burst of edits within 100 ms produces one Update,
  /// for the last variable recorded here.
  /// </summary>
  public void UpdateEventFired(object sender)
  {
    LastVariable = AttachedProperties.GetAttachedVariable(sender as DependencyObject);
    this.debounceTimer.Change(100, -1);
  }

  public void UpdateEventFired(Variable v)
  {
    LastVariable = v;
    this.debounceTimer.Change(100, -1);
  }

  /// <summary>
  /// Runs on a thread-pool thread when the timer fires, so the Update call is marshalled onto the
  /// UI dispatcher.
  /// </summary>
  private void DebouncedEvent(object state)
  {
    Dispatcher.Invoke(DispatcherPriority.Loaded, (Action) (() => this.LastVariable.Update()));
  }

  public Variable LastVariable
  {
    get => this.lastVariable;
    set => this.lastVariable = value;
  }

  private void Cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    if (!this.ready)
      return;
    // The stored value is the selected index, matching how GetControl reads it.
    AttachedProperties.GetAttachedVariable(sender as DependencyObject).Value = (object) (sender as ComboBox).SelectedIndex;
    this.UpdateEventFired(sender);
  }

  private void C_Unchecked(object sender, RoutedEventArgs e)
  {
    if (!this.ready)
      return;
    AttachedProperties.GetAttachedVariable(sender as DependencyObject).Value = (object) false;
    this.UpdateEventFired(sender);
  }

  private void C_Checked(object sender, RoutedEventArgs e)
  {
    if (!this.ready)
      return;
    AttachedProperties.GetAttachedVariable(sender as DependencyObject).Value = (object) true;
    this.UpdateEventFired(sender);
  }

  private void S_Changed(object sender)
  {
    if (!this.ready)
      return;
    Variable attachedVariable = AttachedProperties.GetAttachedVariable(sender as DependencyObject);
    SliderX sliderX = sender as SliderX;
    // Integer sliders store the value truncated to int, e.g. 3.7 becomes 3; scalar sliders store
    // the float unchanged.
    attachedVariable.Value = sliderX.ContentType == SliderType.Integer ? (object) (int) sliderX.Value : (object) sliderX.Value;
    this.UpdateEventFired(attachedVariable);
  }

  private void Y_Changed(object sender)
  {
    if (!this.ready)
      return;
    Variable attachedVariable = AttachedProperties.GetAttachedVariable(sender as DependencyObject);
    SliderY sliderY = sender as SliderY;
    // Both axes are written back together as one new Float2.
    attachedVariable.Value = (object) new Float2(sliderY.XValue, sliderY.YValue);
    this.UpdateEventFired(attachedVariable);
  }

  private void MarkReady() => this.ready = true;
}
