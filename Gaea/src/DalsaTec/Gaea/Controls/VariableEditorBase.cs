/*
 * Builds a WPF panel with one editing control for each variable in VarSource, which defaults to
 * V.Variables, and writes user edits back into those variables. GenerateControls clears the panel
 * and creates a debounce timer. It then either groups variables into expanders by bound node, with
 * extra groups for multi-bound and unbound variables, or lays them out by Order, where decoration
 * entries open groups or add separators. Each control carries its Variable through an attached
 * property, and the change handlers use it to set Value and restart a one-shot timer. When the
 * timer fires, V.RaiseVariableChanged runs on the dispatcher for the most recently edited
 * variable.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using Babel.Licensing;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

using Environment = System.Environment;

namespace DalsaTec.Gaea.Controls;

public class VariableEditorBase : StackPanel
{
    /// <summary>
    /// False until the dispatcher runs the Render-priority callback queued by GenerateControls;
    /// every change handler returns early while it is false, so edits made then are not written
    /// back.
    /// </summary>
    private bool ready;
    private const double RIGHT_MARGIN = 4;
    private const double LEFT_MARGIN = 0;
    private const double BOTTOM_MARGIN = 16;
    private Style ComboBoxStyle;
    private Style CheckBoxStyle;
    private Style ExpanderStyle;
    /// <summary>
    /// Target for AddControl and CreateSeparator. It is null right after GenerateControls clears
    /// the children, and each CreateExpander or nested panel replaces it.
    /// </summary>
    private Panel currentPanel;

    private Thickness CONTROL_THICKNESS = new(4);

    /// <summary>
    /// When true, expanders keep their default style, and ungrouped variables before any group go
    /// into a plain margin panel instead of an expander.
    /// </summary>
    internal bool Nested;
    internal bool GroupByNode { get; set; } = true;
    internal bool OrderByPosition { get; set; } = true;
    internal string ExpanderLabel = "Variables";
    internal Dictionary<string, Variable> VarSource { get; set; }

    /// <summary>
    /// One-shot timer: each Change call restarts the 100 ms countdown, so a burst of edits raises a
    /// single notification.
    /// </summary>
    private Timer debounceTimer;
    private const int debounceInterval = 100;

    /// <summary>
    /// Must run before UpdateEventFired, which uses the timer created here.
    /// </summary>
    internal void GenerateControls()
    {
        VarSource ??= V.Variables;
        ExpanderStyle = (Style)FindResource("Expander-Variable");
        Children.Clear();
        currentPanel = null;

        // Created disabled; it only starts counting when UpdateEventFired gives it a due time.
        debounceTimer = new Timer(DebouncedEvent, null, Timeout.Infinite, Timeout.Infinite);

        if (GroupByNode)
            GenerateGroupedControls();
        else
            GenerateUngroupedControls();

        // ready becomes true on a later dispatcher pass, after the controls above have received
        // their initial values.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => { ready = true; }));
    }

    /// <summary>
    /// Only variables with exactly one binding are placed here. A new expander opens whenever the
    /// node index differs from the previous variable's, so the ordering decides how the groups
    /// form.
    /// </summary>
    private void GenerateGroupedControls()
    {
        int prevNode = -1;
        var filter = VarSource.Values.Where(x => x.Bindings.Count() == 1);
        // Sorts by the bound node's X position or by its name. For example, a variable on a node
        // at X=5 comes before one on a node at X=10.
        var orderedVariables = OrderByPosition ? filter.OrderBy(x => O.Nodes[x.Bindings.First().Node].Position.X) : filter.OrderBy(x => O.Nodes[x.Bindings.First().Node].Name);

        foreach (Variable variable in orderedVariables)
        {
            int currentNode = variable.Bindings.First().Node;

            if (currentNode != prevNode)
            {
                prevNode = currentNode;
                CreateExpander(O.Nodes[prevNode].Name);
            }

            AddControl(variable);
        }

        // Special group. 
        CreateMultiBoundExpander();
        // Special group. Variables not bound to any nodes.
        CreateUnBoundExpander();
    }

    private void GenerateUngroupedControls()
    {
        // Walks variables in Order; decoration entries shape the layout instead of producing
        // controls.
        foreach (Variable variable in VarSource.Values.OrderBy(x => x.Order))
        {
            if (variable.Type == VarType.Decoration)
            {
                // && binds tighter than ||, so a group starts when Value is the StartGroup enum
                // member or when its string form is "StartGroup".
                if (variable.Value is VarUIDecoration d && d == VarUIDecoration.StartGroup || variable.Value.ToString() == "StartGroup")
                    CreateExpander(variable.Name);
                else
                {
                    // Any other decoration becomes a separator, so a panel is created first if
                    // none exists yet.
                    if (currentPanel == null)
                        CreateExpander(ExpanderLabel);

                    CreateSeparator();
                }
            }
            else
            {
                if (currentPanel == null)
                {
                    // Nested editors put leading variables in an unstyled panel with the same
                    // margins that expanders use for their content.
                    if (Nested)
                    {
                        StackPanel panel = new()
                        {
                            Margin = new Thickness(LEFT_MARGIN, 0, RIGHT_MARGIN, BOTTOM_MARGIN)
                        };
                        currentPanel = panel;
                        Children.Add(panel);
                    }
                    else
                        CreateExpander(ExpanderLabel);
                }

                AddControl(variable);
            }
        }
    }

    private void CreateSeparator()
    {
        currentPanel.Children.Add(new Separator()
        {
            Margin = new Thickness(16, 8, 16, 8)
        });
    }

    /// <summary>
    /// Opens a new group: later controls go into this expander's panel, and the brush family
    /// advances.
    /// </summary>
    private void CreateExpander(string header)
    {
        Expander exp = new()
        {
            Header = header,
            IsExpanded = true
        };
        if (!Nested)
            exp.Style = ExpanderStyle;

        // This is the Content of the Expander. Variable controls get added to this.
        StackPanel panel = new()
        {
            Margin = new Thickness(LEFT_MARGIN, 0, RIGHT_MARGIN, BOTTOM_MARGIN)
        };
        exp.Content = panel;
        currentPanel = panel;
        Children.Add(exp);
        // Cycles 0,1,2. Starting from 0, the first expander sets 1 (ParamsX), the second 2
        // (ParamsZ) and the third 0 (ParamsY).
        colorFlip = (colorFlip + 1) % 3;
    }

    private void CreateMultiBoundExpander()
    {
        // The "Others" group appears only if some variable has more than one binding.
        if (!VarSource.Values.Any(x => x.Bindings.Count() > 1))
            return;

        CreateExpander("Others");

        foreach (Variable variable in VarSource.Values.Where(x => x.Bindings.Count() > 1))
        {
            AddControl(variable);
        }
    }

    private void CreateUnBoundExpander()
    {
        // The "Unbound" group is skipped when every variable has at least one binding.
        if (VarSource.Values.All(x => x.Bindings.Any()))
            return;

        CreateExpander("Unbound");

        foreach (Variable variable in VarSource.Values.Where(x => !x.Bindings.Any()))
        {
            AddControl(variable);
        }
    }

    /// <summary>
    /// Running count of controls added; GenerateControls does not reset it, so the colours continue
    /// across regenerations.
    /// </summary>
    private int j;
    private int colorFlip;

    private void AddControl(Variable v)
    {
        // Cycles through eight colours. For example, j=10 gives 2, which becomes "...-Color3"
        // after GetBrushString adds one.
        int controlColor = j % 8;
        string brushString = GetBrushString(colorFlip, controlColor);
        // GetControl returns null for unhandled types, which get no control.
        var control = GetControl(v, WPF.GetSolidColorBrush(brushString));
        if (control == null)
            return;

        // UnboundVariableEditor and ColorPicker get a wider left indent; every other control gets
        // a uniform 4.
        control.Margin = control switch
        {
            UnboundVariableEditor => new Thickness(24, 2, 4, 2),
            ColorPicker => new Thickness(24, 2, 4, 2),
            _ => CONTROL_THICKNESS
        };

        currentPanel.Children.Add(control);
        j++;
    }

    private static string GetBrushString(int colorFlip, int controlColor)
    {
        return colorFlip switch
        {
            0 => $"ParamsY-Color{controlColor + 1}",
            1 => $"ParamsX-Color{controlColor + 1}",
            _ => $"ParamsZ-Color{controlColor + 1}"
        };
    }

    /// <summary>
    /// Chooses the control from var.Type, seeds it with the variable's value and limits, and
    /// attaches the handler for that type. Unsupported types return null before the variable is
    /// attached.
    /// </summary>
    internal Control GetControl(Variable var, Brush brush)
    {
        Control control;

        switch (var.Type)
        {
            case VarType.Input:
                control = new UnboundVariableEditor(var.Name);
                // ExtraData picks a toolbox category brush for the border: null gives Terrain, "1"
                // gives Data and "2" gives Export. Anything else keeps the control's existing
                // border brush.
                Brush borderBrush = var.ExtraData switch
                {
                    null => WPF.GetToolboxBrush(NodeCategory.Terrain),
                    "1" => WPF.GetToolboxBrush(NodeCategory.Data),
                    "2" => WPF.GetToolboxBrush(NodeCategory.Export),
                    _ => control.BorderBrush
                };
                control.BorderBrush = borderBrush;
                break;
            case VarType.Float1:
                SliderX sFloat = new()
                {
                    Value = Convert.ToSingle(var.Value),
                    Min = Convert.ToSingle(var.Min),
                    Max = Convert.ToSingle(var.Max),
                    DisplayName = var.Name,
                    BorderBrush = brush,
                    FontFamily = (FontFamily)FindResource("Font-Monospace")
                };
                sFloat.Changed += S_Changed;
                // Called after every property is assigned in the initializer.
                sFloat.SetupControl(false);
                control = sFloat;
                break;
            case VarType.Int1:
                SliderX sInt = new()
                {
                    Value = Convert.ToInt32(var.Value),
                    Min = Convert.ToInt32(var.Min),
                    Max = Convert.ToInt32(var.Max),
                    DisplayName = var.Name,
                    ContentType = SliderType.Int,
                    BorderBrush = brush,
                    FontFamily = (FontFamily)FindResource("Font-Monospace")
                };
                sInt.Changed += S_Changed;
                sInt.SetupControl(false);
                control = sInt;
                break;
            case VarType.Float2:
                Float2 value = (Float2)var.Value;
                SliderY sFloat2 = new()
                {
                    XValue = value.X,
                    YValue = value.Y,
                    Min = Convert.ToSingle(var.Min),
                    Max = Convert.ToSingle(var.Max),
                    DisplayName = var.Name,
                    Background = brush,
                    FontFamily = (FontFamily)FindResource("Font-Monospace")
                };
                sFloat2.InitializeControlValues(var.Name, sFloat2.Min, sFloat2.Max, value.X, value.Y, new Float2(sFloat2.Min, sFloat2.Max));
                sFloat2.Changed += Y_Changed;
                control = sFloat2;
                break;
            case VarType.ComboBox:
                ComboBox cb = new()
                {
                    Tag = var.Name,
                    Style = ComboBoxStyle ??= (Style)FindResource("ComboBoxX")
                };

                if (var.ExtraData is List<string> list)
                {
                    foreach (string s in list)
                    {
                        cb.Items.Add(new ComboBoxItem() { Content = s });
                    }
                }

                // Value is read as the item index, so it should be within the items added from
                // ExtraData.
                cb.SelectedIndex = Convert.ToInt32(var.Value);
                // Subscribed after SelectedIndex is set, so the initial selection does not reach
                // the handler.
                cb.SelectionChanged += Cb_SelectionChanged;
                control = cb;
                break;
            case VarType.Bool:
                CheckBox check = new()
                {
                    Content = var.Name,
                    IsChecked = (bool)var.Value,
                    Padding = new Thickness(80, 0, 0, 0),
                    Style = CheckBoxStyle ??= (Style)FindResource("CheckBoxX")
                };
                check.Checked += C_Checked;
                check.Unchecked += C_Unchecked;
                control = check;
                break;
            case VarType.Color:
                Engine.Color color = (Engine.Color)var.Value;
                ColorPicker cp = new() { Content = var.Name };
                cp.SetColor(WPF.ToWPFColor(color), true);
                cp.ValueChanged += Cp_ValueChanged;
                control = cp;// For some reason DO NOT use AttachedProperties when creating ColorPickers in code behind
                break;
            default:
                return null;
        }

        // Each change handler recovers the edited Variable from this attached property.
        AttachedProperties.SetAttachedVariable(control, var);
        return control;
    }

    private void Cp_ValueChanged(object sender, System.Windows.Media.Color color)
    {
        if (!ready)
            return;

        // Stores the picked colour converted back to the engine colour type, then schedules the
        // notification.
        Variable variable = AttachedProperties.GetAttachedVariable(sender as DependencyObject);
        variable.Value = WPF.ToColor(color);
        UpdateEventFired(variable);
    }

    /// <summary>
    /// Overload for event senders: it resolves the variable from the control's attached property.
    /// </summary>
    public void UpdateEventFired(object sender)
    {
        LastVariable = AttachedProperties.GetAttachedVariable(sender as DependencyObject);
        // Each call pushes the firing time 100 ms past the latest edit; Infinite means no repeat.
        debounceTimer.Change(debounceInterval, Timeout.Infinite);
    }

    public void UpdateEventFired(Variable v)
    {
        LastVariable = v;
        debounceTimer.Change(debounceInterval, Timeout.Infinite);
    }

    private void DebouncedEvent(object state)
    {
        // Timer callbacks run on a thread-pool thread, so the raise is marshalled to the UI
        // dispatcher. LastVariable is read when the action runs, so it reflects the latest edit.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => V.RaiseVariableChanged(LastVariable)));
    }

    public Variable LastVariable { get; set; }

    private void Cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ready)
            return;

        Variable variable = AttachedProperties.GetAttachedVariable(sender as DependencyObject);
        // SelectedIndex is -1 when nothing is selected, and that value is stored as is.
        variable.Value = (sender as ComboBox).SelectedIndex;
        UpdateEventFired(sender);
    }

    private void C_Unchecked(object sender, RoutedEventArgs e)
    {
        if (!ready)
            return;

        AttachedProperties.GetAttachedVariable(sender as DependencyObject).Value = false;
        UpdateEventFired(sender);
    }

    private void C_Checked(object sender, RoutedEventArgs e)
    {
        if (!ready)
            return;

        AttachedProperties.GetAttachedVariable(sender as DependencyObject).Value = true;
        UpdateEventFired(sender);
    }

    private void S_Changed(object sender)
    {
        if (!ready)
            return;

        Variable variable = AttachedProperties.GetAttachedVariable(sender as DependencyObject);
        SliderX slider = sender as SliderX;
        // Integer sliders store an int; the cast truncates toward zero, so 3.7 becomes 3. Float
        // sliders store a float.
        variable.Value = slider.ContentType == SliderType.Int ? (object)(int)slider.Value : (float)slider.Value;
        UpdateEventFired(variable);
    }

    private void Y_Changed(object sender)
    {
        if (!ready)
            return;

        Variable variable = AttachedProperties.GetAttachedVariable(sender as DependencyObject);
        SliderY slider = sender as SliderY;
        // Both components are copied into a new Float2 on every change.
        variable.Value = new Float2(slider.XValue, slider.YValue);
        UpdateEventFired(variable);
    }
}
