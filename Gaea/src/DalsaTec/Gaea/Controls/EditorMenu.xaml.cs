/*
 * A button that opens a context menu for one node property when it is clicked with both Node and
 * Property assigned. The menu offers binding the property to a project variable, resetting it,
 * editing an expression and animating it. Each time the menu opens, RefreshMenu rebuilds the "Bind
 * to" submenu from the shared Variables.All and Variables.Bindings collections. RefreshState
 * mirrors those lookups and Variables.Expressions into the IsBound, HasExpression and BindType
 * dependency properties. Adding or removing a binding raises BindVariable, and writing a value
 * raises PropertyReset, so the hosting editor can react.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;

namespace DalsaTec.Gaea.Controls;

internal class EditorMenu : Button
{
  /// <summary>
  /// Set by RefreshState: true when Variables.Bindings holds an entry matching this node's id and
  /// property name.
  /// </summary>
  public static readonly DependencyProperty IsBoundProperty = DependencyProperty.Register(nameof(IsBound), typeof(bool),
    typeof(EditorMenu), new PropertyMetadata(false));

  /// <summary>
  /// Set by RefreshState: true when Variables.Expressions has the key "{Node.Id}_{Property.Name}",
  /// for example "12_Scale".
  /// </summary>
  public static readonly DependencyProperty HasExpressionProperty = DependencyProperty.Register(nameof(HasExpression),
    typeof(bool), typeof(EditorMenu), new PropertyMetadata(false));

  /// <summary>
  /// Combines the two flags: both set gives Both, only a binding gives Variable, only an expression
  /// gives Expression, neither gives None.
  /// </summary>
  public static readonly DependencyProperty BindTypeProperty = DependencyProperty.Register(nameof(BindType),
    typeof(BindType), typeof(EditorMenu), new PropertyMetadata(BindType.None));

  /// <summary>
  /// Its items are cleared and rebuilt on every open, so they always list the variables that exist
  /// at that moment.
  /// </summary>
  private readonly MenuItem _bindMenu;

  private readonly ContextMenu _menu;
  private readonly MenuItem _expressionItem;
  private readonly MenuItem _resetItem;

  public EditorMenu()
  {
    _menu = new ContextMenu();
    _bindMenu = new MenuItem { Header = "_Bind to" };
    _resetItem = new MenuItem { Header = "_Reset" };
    _expressionItem = new MenuItem { Header = "Expression..." };

    _menu.Placement = PlacementMode.Bottom;
    _menu.PlacementTarget = this;
    // Rebuilding on Opened keeps enabled states and check marks in line with the shared variable
    // collections, which can change between opens.
    _menu.Opened += (_, _) => RefreshMenu();

    // A disabled item that serves only as a title.
    _menu.Items.Add(new MenuItem { Header = "EDIT PARAMETER", IsEnabled = false });
    _menu.Items.Add(_bindMenu);
    _menu.Items.Add(_resetItem);
    _menu.Items.Add(new Separator());
    _menu.Items.Add(_expressionItem);
    var animateItem = new MenuItem { Header = "_Animate" };
    animateItem.Click += (_, _) => AnimateProperty();
    _menu.Items.Add(animateItem);
    _menu.Items.Add(new Separator());
    var command = new MenuItem { Header = "_Help with Automation" };
    command.Click += (_, _) => WPF.OpenShortlink("docs-property-automation");
    _menu.Items.Add(command);

    _resetItem.Click += (_, _) => ResetProperty();
    _expressionItem.Click += (_, _) => ShowExpression();

    // Sets the state properties before the menu is first opened; if Node or Property is still
    // unset at that point, they fall back to false and None.
    Loaded += (_, _) => RefreshState();
  }

  public bool IsBound
  {
    get => (bool)GetValue(IsBoundProperty);
    set => SetValue(IsBoundProperty, value);
  }

  public bool HasExpression
  {
    get => (bool)GetValue(HasExpressionProperty);
    set => SetValue(HasExpressionProperty, value);
  }

  public BindType BindType
  {
    get => (BindType)GetValue(BindTypeProperty);
    set => SetValue(BindTypeProperty, value);
  }

  public Node Node { get; set; }
  public PropertyInfo Property { get; set; }

  private void _shareMenu_Click(object sender, RoutedEventArgs e)
  {
  }

  private void _copyMenu_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      if (Node == null || Property == null || !Property.CanRead)
        return;

      // Uses the invariant culture so the text matches what the paste handler parses, for example
      // 0.5 rather than 0,5. Failures are logged, not thrown.
      Clipboard.SetText(Convert.ToString(Node.GetPropertyValue(Property.Name), System.Globalization.CultureInfo.InvariantCulture));
    }
    catch (Exception ex)
    {
      Serilog.Log.Error(ex, "Failed to copy property value");
    }
  }

  private void _pasteMenu_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      if (Node == null || Property == null || !Property.CanWrite)
        return;

      if (!Clipboard.ContainsText())
        return;

      var text = Clipboard.GetText();
      if (string.IsNullOrWhiteSpace(text))
        return;

      var propertyType = Property.PropertyType;
      // Enum properties parse the member name (or a number) and other types go through
      // Convert.ChangeType; for a float property the text "0.5" becomes 0.5f.
      var value = propertyType.IsEnum ? Enum.Parse(propertyType, text) : Convert.ChangeType(text, propertyType, System.Globalization.CultureInfo.InvariantCulture);

      if (value == null && propertyType.IsValueType && Nullable.GetUnderlyingType(propertyType) == null)
        return;

      Property.SetValue(Node, value);
      // Raises the same notification as Reset so listeners treat a pasted value like any other
      // direct write.
      RaisePropertyReset();
    }
    catch (Exception ex)
    {
      Serilog.Log.Error(ex, "Failed to paste property value");
    }
  }

  private bool HasTarget => Node != null && Property != null;

  private VarBinding CurrentBinding
  {
    get
    {
      if (!HasTarget)
        return null;

      // Matches on node id plus property name and takes the first match when more than one exists.
      return Variables.Bindings.FirstOrDefault(x => x.Node == Node.Id && x.Property == Property.Name);
    }
  }

  private bool CanBind
  {
    get
    {
      if (!HasTarget)
        return false;

      // With no ParameterAttribute, attr is null, so the test null != true passes and the property
      // is bindable unless the session is in a network.
      var attr = Property.GetCustomAttribute<ParameterAttribute>();
      return attr?.IsUnbindable() != true && !ProjectSession.IsInNetwork;
    }
  }

  private void RefreshState()
  {
    if (!HasTarget)
    {
      IsBound = false;
      HasExpression = false;
      BindType = BindType.None;
      return;
    }

    IsBound = CurrentBinding != null;
    HasExpression = Variables.Expressions.ContainsKey($"{Node.Id}_{Property.Name}");

    BindType = (IsBound, HasExpression) switch
    {
      (true, true) => BindType.Both,
      (true, false) => BindType.Variable,
      (false, true) => BindType.Expression,
      _ => BindType.None
    };
  }

  /// <summary>
  /// Enabled flags are computed from RefreshState's fresh values; the submenu is then cleared and
  /// refilled only when CanBind holds.
  /// </summary>
  private void RefreshMenu()
  {
    RefreshState();
    _bindMenu.IsEnabled = CanBind;
    _bindMenu.Visibility = ProjectSession.IsInNetwork ? Visibility.Collapsed : Visibility.Visible;
    _resetItem.IsEnabled = HasTarget && Property.CanWrite;
    _expressionItem.IsChecked = HasExpression;
    // Expressions are offered only for float properties.
    _expressionItem.IsEnabled = HasTarget && Property.PropertyType == typeof(float);

    if (!HasTarget)
    {
      _bindMenu.Items.Clear();
      return;
    }

    var binding = CurrentBinding;
    // When the property is bound, the expression item also needs the bound variable to exist and
    // to be Float or Integer; a binding to a missing variable disables it.
    if (binding != null)
      _expressionItem.IsEnabled = _expressionItem.IsEnabled &&
                                  Variables.All.TryGetValue(binding.Variable, out var existingVariable) &&
                                  existingVariable.Type is VarType.Float or VarType.Integer;

    _bindMenu.Items.Clear();

    if (!CanBind)
      return;

    var createVariableItem = new MenuItem
    {
      Header = "New variable", Icon = "variable-plus", BorderBrush = (Brush)FindResource("Accent-Green")
    };
    createVariableItem.Click += (_, _) => CreateAndBindVariable();
    _bindMenu.Items.Add(createVariableItem);

    // Variables of type Sfe are never offered, and the separator is added only when at least one
    // variable follows.
    var variables = Variables.All.Values.Where(v => v.Type != VarType.Sfe).ToArray();
    if (variables.Length > 0)
      _bindMenu.Items.Add(new Separator());

    foreach (var variable in variables)
    {
      // The name is read while the item is built, so a click binds to the variable whose name was
      // shown.
      var name = variable.Name;
      var item = new MenuItem { Header = name, IsChecked = binding?.Variable == name };
      item.Click += (_, _) => BindToVariable(name);
      _bindMenu.Items.Add(item);
    }

    // Unbind appears only for a bound property, after the variable list.
    if (binding != null)
    {
      _bindMenu.Items.Add(new Separator());
      var unbindItem = new MenuItem { Header = "Unbind", Icon = "xmark-circle", BorderBrush = (Brush)FindResource("Accent-Red") };
      unbindItem.Click += (_, _) => ConfirmUnbind();
      _bindMenu.Items.Add(unbindItem);
    }
  }

  private void CreateAndBindVariable()
  {
    if (!CanBind)
      return;

    // Picks the first free name. For property Scale on node 7: "Scale", then "Scale_7", then
    // "Scale_7_2", "Scale_7_3" and so on. The chosen name never exists yet, so BindToVariable
    // creates the variable.
    var name = Property.Name;
    if (Variables.All.ContainsKey(name))
      name = $"{name}_{Node.Id}";

    if (Variables.All.ContainsKey(name))
    {
      var baseName = name;
      var suffix = 2;
      do
      {
        name = $"{baseName}_{suffix++}";
      } while (Variables.All.ContainsKey(name));
    }

    BindToVariable(name);
  }

  private void BindToVariable(string name)
  {
    if (!CanBind || string.IsNullOrWhiteSpace(name))
      return;

    // Rebinding to the variable already bound does nothing.
    if (CurrentBinding?.Variable == name)
      return;

    U.Add(U.GraphModified($"Property {Property.Name} bound to variable {name}"));

    // Drops any existing binding of this property first, so one bind step leaves a single binding
    // for it. Because RemoveBinding also raises BindVariable, a rebind notifies listeners twice.
    RemoveBinding();

    if (!Variables.All.ContainsKey(name))
      Variables.All.Add(name, Variables.CreateVariableFromProperty(name, Property, Property.GetValue(Node)));

    // Only Import's Filename and Export's OutputPath get an ExtraData marker; other properties
    // keep what CreateVariableFromProperty produced.
    if (Property.Name == "Filename" && Node is Import)
      Variables.All[name].ExtraData = "1";
    else if (Property.Name == "OutputPath" && Node is Export)
      Variables.All[name].ExtraData = "2";

    Variables.Bindings.Add(new VarBinding { Node = Node.Id, Property = Property.Name, Variable = name });
    Serilog.Log.Debug<Node, PropertyInfo>("Bind Var {0} {1}", Node, Property);
    RaiseBindVariable();
    // Reapplies bindings on every node bound to this variable, not just this one, working from a
    // ToArray snapshot. Bindings whose node FindNode does not return are skipped.
    foreach (var b in Variables.Bindings.Where(x => x.Variable == name).ToArray())
      if (ProjectSession.FindNode(b.Node) is { } bound) BuildOrchestrator.ApplyVariableBindings(bound);
    RefreshState();
  }

  private void ConfirmUnbind()
  {
    var binding = CurrentBinding;
    if (binding == null)
      return;

    var result = TD.Show("Unbind Variable",
      $"Unbind {Property.Name} and delete variable?",
      $"You are about to unbind {Property.Name}. You can choose to keep the underlying variable it was bound to, or delete it.",
      "If you delete the variable, it will unbind any other properties it was bound to.",
      QTaskDialogIcon.Warning, true, "Unbind only", "Unbind and delete variable");

    // Result 0 is "Unbind only" and 1 is "Unbind and delete variable"; any other result leaves
    // everything untouched.
    if (result != 0 && result != 1)
      return;

    U.Add(U.GraphModified(result == 0
      ? $"Variable for property {Property.Name} unbound"
      : $"Variable for property {Property.Name} unbound and deleted"));

    var variable = binding.Variable;
    RemoveBinding();

    // The variable is deleted only after this property's own binding has been removed.
    if (result == 1)
      Variables.RemoveVariable(variable, true);

    RefreshState();
  }

  /// <summary>
  /// Removes only this node/property binding and leaves the variable in Variables.All.
  /// </summary>
  private void RemoveBinding()
  {
    var binding = CurrentBinding;
    if (binding == null)
      return;

    Variables.Bindings.Remove(binding);
    RaiseBindVariable();
  }

  private void ShowExpression()
  {
    // Reuses the float and variable-type checks that RefreshMenu stored in IsEnabled at the last
    // open.
    if (!HasTarget || !_expressionItem.IsEnabled)
      return;

    var dlg = new EditExpressionDialog { Owner = O.Shell, Property = Property.Name, Node = Node.Id };
    dlg.ShowDialog();
    // The dialog is modal, so RefreshState runs after it closes and picks up an added or removed
    // expression.
    RefreshState();
  }

  private void ResetProperty()
  {
    if (!HasTarget || !Property.CanWrite)
      return;

    // The default comes from Node.Metadata.Instance.GetProperty for the same property name.
    Property.SetValue(Node, Node.Metadata.Instance.GetProperty(Property.Name));
    RaisePropertyReset();
  }

  private void AnimateProperty()
  {
    if (!HasTarget)
      return;

    Animator.AnimateProperty(Node, Property);
  }

  protected override void OnClick()
  {
    // Opens the menu only when a target is set; base.OnClick still runs so Click handlers and
    // commands fire either way.
    if (HasTarget)
      _menu.IsOpen = true;

    base.OnClick();
  }

  public event BindVariableHandler BindVariable;

  protected virtual void RaiseBindVariable() =>
    BindVariable?.Invoke(this, Node, Property);

  public event PropertyResetHandler PropertyReset;

  protected virtual void RaisePropertyReset() => PropertyReset?.Invoke(this);

  #region Nested type: BindVariableHandler

  public delegate void BindVariableHandler(object sender, Node node, PropertyInfo prop);

  #endregion

  #region Nested type: PropertyResetHandler

  public delegate void PropertyResetHandler(object sender);

  #endregion
}
