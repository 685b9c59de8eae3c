/*
 * Gives a node property's editor a drop-down button whose context menu can bind the property to a
 * variable, open its expression dialog or reset it to the factory template value. Node and
 * Property must be set before the control loads or its menu opens, because the handlers look up
 * bindings and expressions by Node.Id and Property.Name. The state lives in the shared
 * MainViewModel binding list, the VarCollection variables and the FeedExpressionManager
 * expressions. The Loaded handler and each menu opening read that state back into IsBound and
 * HasExpression, which SetBindType folds into BindType. Binding changes raise BindVariable, and
 * resets raise PropertyReset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Logic;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Properties;
using Serilog;

namespace DalsaTec.Gaea.UI.Editor;

/// <summary>
/// Drop-down button for one node property: a click opens the context menu instead of running a
/// command.
/// </summary>
internal class EditorMenu : Button
{
    public delegate void BindVariableHandler(object sender, Engine.Fx.Node node, PropertyInfo prop);

    public delegate void PropertyResetHandler(object sender);

    /// <summary>
    /// Set to true when a VarBinding exists for this Node and Property. It defaults to false until
    /// the Loaded handler or a menu opening checks the binding list.
    /// </summary>
    public static readonly DependencyProperty IsBoundProperty =
        DependencyProperty.Register("IsBound", typeof(bool), typeof(EditorMenu), new PropertyMetadata(false));

    /// <summary>
    /// Set to true when FeedExpressionManager holds an expression under the key
    /// "NodeId_PropertyName".
    /// </summary>
    public static readonly DependencyProperty HasExpressionProperty =
        DependencyProperty.Register("HasExpression", typeof(bool), typeof(EditorMenu), new PropertyMetadata(false));

    /// <summary>
    /// Combined state derived from IsBound and HasExpression by SetBindType; it starts as
    /// BindType.Default.
    /// </summary>
    public static readonly DependencyProperty BindTypeProperty =
        DependencyProperty.Register("BindType", typeof(BindType), typeof(EditorMenu), new PropertyMetadata(BindType.Default));

    private Engine.Fx.Node node;

    private PropertyInfo property;

    /// <summary>
    /// The context menu built in the constructor. Handlers reach its items by fixed index, so the
    /// order of the items in the constructor must not change.
    /// </summary>
    private ContextMenu ctx;
    
    /// <summary>
    /// Backing delegate for the BindVariable event, updated atomically by the custom add and remove
    /// accessors.
    /// </summary>
    private BindVariableHandler bindVariable;

    private PropertyResetHandler propertyReset;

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

    public Engine.Fx.Node Node
    {
        get => node;
        set => node = value;
    }

    public PropertyInfo Property
    {
        get => property;
        set => property = value;
    }

    public EditorMenu()
    {
        // Item order gives the indexes used elsewhere: 0 is a disabled label, 1 holds the variable
        // submenu, 2 and 4 are actions, 3 and 5 are separators, and 6 is reset.
        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(new MenuItem
        {
            Header = Properties.Resources.EditorMenu_EditorMenu_Default,
            IsEnabled = false
        });
        contextMenu.Items.Add(new MenuItem
        {
            Header = Properties.Resources.EditorMenu_EditorMenu_GraphView
        });
        contextMenu.Items.Add(new MenuItem
        {
            Header = Properties.Resources.ExportControl_EditorMenu_Mutations
        });
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(new MenuItem
        {
            Header = Properties.Resources.Editor_Animate
        });
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(new MenuItem
        {
            Header = Properties.Resources.Editor_Reset
        });
        ctx = contextMenu;
        ctx.Opened += Ctx_Opened;
        ctx.Placement = PlacementMode.Bottom;
        // Anchoring the menu to this button with bottom placement makes it drop down under the
        // button when OnClick opens it.
        ctx.PlacementTarget = this;
        if (ctx.Items[2] is MenuItem menuItem2)
        {
            menuItem2.Click += delegate
            {
                ResetProperty();
            };
        }

        // The item at index 4 opens the expression dialog.
        if (ctx.Items[4] is MenuItem menuItem)
        {
            menuItem.Click += delegate
            {
                ShowExpression();
            };
        }

        // The item at index 6 restores the property's factory template value.
        if (ctx.Items[6] is MenuItem menuItem3)
        {
            menuItem3.Click += delegate
            {
                ResetProperty();
            };
        }

        Loaded += EditorMenu_Loaded;
    }

    private void AnimateProperty()
    {
        Animator.AnimateProperty(Node, Property);
    }

    /// <summary>
    /// Deferring the work to Loaded dispatcher priority lets it run after layout, when Node and
    /// Property are expected to be assigned. It sets the initial flags and decides which menu items
    /// the property type allows.
    /// </summary>
    private void EditorMenu_Loaded(object sender, RoutedEventArgs e)
    {
        Dispatcher.Invoke(DispatcherPriority.Loaded, new Action(() =>
        {
            IsBound = MainViewModel.GetInstance().VarBindings.Any((VarBinding x) =>
                x.NodeId == Node.Id && x.Property == Property.Name);
            HasExpression = FeedExpressionManager.GetInstance().Expressions
                .ContainsKey(Node.Id + "_" + Property.Name);
            if (ctx.Items[1] is MenuItem menuItem4)
            {
                // The variable submenu is disabled for List<Float4> properties, so that type
                // cannot be bound to a variable.
                menuItem4.IsEnabled = Property.PropertyType != typeof(List<Float4>);
            }

            if (ctx.Items[4] is MenuItem menuItem2)
            {
                // The expression item is enabled only for float properties at load time.
                // Ctx_Opened can re-enable it for a bound Float or Channel variable.
                menuItem2.IsEnabled = Property.PropertyType.Equals(typeof(float));
            }

            if (ctx.Items[4] is MenuItem menuItem3)
            {
                menuItem3.IsChecked = HasExpression;
            }

            ParameterAttribute parameterAttribute =
                Property.GetCustomAttributes(typeof(ParameterAttribute)).FirstOrDefault() as ParameterAttribute;
            // A hidden parameter, or a property with its own custom editor, gets neither the
            // variable submenu nor the expression item. This overrides the type checks above.
            if ((parameterAttribute != null && parameterAttribute.Hidden) ||
                Property.GetCustomAttribute(typeof(CustomEditorAttribute)) != null)
            {
                if (ctx.Items[1] is MenuItem menuItem5)
                {
                    menuItem5.IsEnabled = false;
                }

                if (ctx.Items[4] is MenuItem menuItem6)
                {
                    menuItem6.IsEnabled = false;
                }
            }

            SetBindType();
        }));
    }

    /// <summary>
    /// Opens a modeless expression editor for this node and property, owned by the main shell
    /// window.
    /// </summary>
    private void ShowExpression()
    {
        EditExpressionDialog editExpressionDialog = new EditExpressionDialog
        {
            Owner = O.Shell,
            Property = Property.Name,
            Node = Node.Id
        };
        editExpressionDialog.Show();
    }

    /// <summary>
    /// Runs on every opening and refreshes the flags and the variable submenu from the current
    /// shared state, so changes made elsewhere since the last opening show up.
    /// </summary>
    private void Ctx_Opened(object sender, RoutedEventArgs e)
    {
        VarBinding varBinding = MainViewModel.GetInstance().VarBindings.FirstOrDefault((VarBinding x) =>
            x.NodeId == Node.Id && x.Property == Property.Name);
        HasExpression = FeedExpressionManager.GetInstance().Expressions
            .ContainsKey(Node.Id + "_" + Property.Name);
        // When the property is bound, the expression item follows the bound variable's type: it is
        // enabled for Float or Channel and disabled for any other type.
        if (varBinding != null && ctx.Items[4] is MenuItem menuItem2)
        {
            VarType varType = VarCollection.GetInstance().GetVar(varBinding.Variable).Type;
            menuItem2.IsEnabled = varType == VarType.Float || varType == VarType.Channel;
        }

        if (ctx.Items[4] is MenuItem menuItem3)
        {
            menuItem3.IsChecked = HasExpression;
        }

        IsBound = varBinding != null;
        // A bound property cannot use item 2 until it is unbound.
        if (ctx.Items[2] is MenuItem menuItem8)
        {
            menuItem8.IsEnabled = !IsBound;
        }

        SetBindType();
        MenuItem menuItem4 = ctx.Items[1] as MenuItem;
        // The submenu is cleared and rebuilt on each opening so that variables added or removed
        // since the last opening are listed without duplicates.
        menuItem4.Items.Clear();
        // When App.RequireFullAccess returns true, the whole variable submenu is hidden and
        // nothing is added to it.
        if (App.RequireFullAccess())
        {
            menuItem4.Visibility = Visibility.Collapsed;
            return;
        }

        menuItem4.Visibility = Visibility.Visible;
        MenuItem menuItem5 = new MenuItem
        {
            Header = Properties.Resources.EditorMenu_Editor_Ctx_Opened_Reset_Instruction,
            ToolTip = Properties.Resources.EditorMenu_Editor_Ctx_Opened_Reset_Tooltip,
            Foreground = FindResource("ExperimentalBrush") as Brush
        };
        menuItem5.Click += Mi_Click;
        menuItem4.Items.Add(menuItem5);
        // The separator is added only when at least one variable exists. Text variables are
        // filtered out below, so if every variable is Text the separator can end up with nothing
        // under it.
        if (VarCollection.GetInstance().Vars.Any())
        {
            menuItem4.Items.Add(new Separator());
        }

        Variable[] array = (from Variable x in VarCollection.GetInstance().Vars.Values
            where x.Type != VarType.Text
            select x).ToArray();
        for (int num = 0; num < array.Length; num++)
        {
            Variable variable = array[num];
            MenuItem menuItem6 = new MenuItem
            {
                Header = variable.Name,
                IsChecked = varBinding != null && varBinding.Variable == variable.Name
            };
            menuItem6.Click += Mv_Click;
            menuItem4.Items.Add(menuItem6);
        }

        // The remove entry appears only when a binding exists to remove.
        if (IsBound)
        {
            menuItem4.Items.Add(new Separator());
            MenuItem menuItem7 = new MenuItem
            {
                Header = Properties.Resources.EditorMenu_Ctx_Opened_Remove,
                ToolTip = Properties.Resources.EditorMenu_Ctx_Opened_Remove_Tooltip,
                Foreground = FindResource("ExperimentalBrush") as Brush
            };
            menuItem7.Click += Mx2_Click;
            menuItem4.Items.Add(menuItem7);
        }
    }

    /// <summary>
    /// Maps the two flags onto BindType. For example, HasExpression true with IsBound false gives
    /// Expression, both true gives BoundAndExpression, and both false gives Default.
    /// </summary>
    private void SetBindType()
    {
        BindType = HasExpression
            ? (IsBound ? BindType.BoundAndExpression : BindType.Expression)
            : ((!IsBound) ? BindType.Default : BindType.Bound);
    }

    /// <summary>
    /// Asks how to remove the binding. A result of 0 only unbinds the property. A result of 1 also
    /// removes the expressions stored under the bound variable's name. Any other result, such as
    /// cancelling, does nothing.
    /// </summary>
    private void Mx2_Click(object sender, RoutedEventArgs e)
    {
        int num = TD.Show(Properties.Resources.Editor_RemoveVarNote, string.Format(Properties.Resources.EditorMenu_Editor_Ctx_Remove_Expression_Main, Property.Name, Node.Id), string.Format(Properties.Resources.EditorMenu_Editor_Ctx_Remove_Expression_Content, Property.Name, Node.Id), Properties.Resources.EditorMenu_Editor_Ctx_Remove_ExpressionHeader, System.Windows.Forms.TaskDialogIcon.ShieldWarningYellowBar, allowCancel: true, Properties.Resources.EditorMenu_Editor_Ctx_Remove_ExpressionYes, Properties.Resources.EditorMenu_Editor_Ctx_Remove_ExpressionNo);
        if (num != 0)
        {
            if (num != 1)
            {
                return;
            }
        }
        else
        {
            Logger.GetInstance().DebugFormat(Properties.Resources.EditorMenu_Editor_Ctx_Remove_FXProperty,
                Property.Name, Node.Id);
            Unbind();
            return;
        }

        Logger.GetInstance().DebugFormat(Properties.Resources.EditorMenu_Editor_Ctx_Remove_Expression, Property.Name,
            Node.Id);
        // The variable name is read before Unbind because Unbind removes the binding that holds
        // it.
        string nodeId = MainViewModel.GetInstance().VarBindings.FirstOrDefault((VarBinding x) =>
            x.NodeId == Node.Id && x.Property == Property.Name).Variable;
        Unbind();
        FeedExpressionManager.GetInstance().RemoveExpressions(nodeId);
    }

    /// <summary>
    /// Creates a new variable named after the property and binds the property to it. Any existing
    /// binding is dropped first.
    /// </summary>
    private void Mi_Click(object sender, RoutedEventArgs e)
    {
        if (App.RequireFullAccess())
        {
            return;
        }

        Logger.GetInstance().DebugFormat(Properties.Resources.EditorMenu_Editor_BreakLink, Property.Name, Node.Id);
        Unbind();
        string text = Property.Name;
        // When the property name is already taken, a name is built from the resource format, the
        // property name and the node id, for example from "Height" and the node's id.
        if (VarCollection.GetInstance().IsTaken(text))
        {
            text = string.Format(Properties.Resources.EditorMenu_Editor_AutoId_Taken, text, Node.Id);
        }

        BindToVariable(text);
    }

    /// <summary>
    /// Binds the property to the existing variable whose name is the clicked entry's header,
    /// replacing any current binding.
    /// </summary>
    private void Mv_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem)
        {
            if (App.RequireFullAccess())
            {
                return;
            }

            Logger.GetInstance()
                .DebugFormat("Adding Variable access for variable {0}, to property {1}", menuItem.Header,
                    Property.Name);
            Unbind();
            BindToVariable(menuItem.Header.ToString());
        }
    }

    /// <summary>
    /// Removes only the first binding that matches this node and property. BindVariable is raised
    /// only when a binding was actually removed.
    /// </summary>
    private void Unbind()
    {
        VarBinding varBinding = MainViewModel.GetInstance().VarBindings.FirstOrDefault((VarBinding x) =>
            x.NodeId == Node.Id && x.Property == Property.Name);
        if (varBinding != null)
        {
            MainViewModel.GetInstance().VarBindings.Remove(varBinding);
            RaiseBindVariable();
        }
    }

    /// <summary>
    /// Creates or overwrites the variable under key, taking its range from the property editor's
    /// range for this node. It then records the binding, notifies listeners and refreshes the
    /// variable.
    /// </summary>
    private void BindToVariable(string key)
    {
        if (App.RequireFullAccess())
        {
            return;
        }
        
        VarBinding varBinding = new VarBinding
        {
            NodeId = Node.Id,
            Property = Property.Name,
            Variable = key
        };
        VarBinding item = varBinding;
        VarCollection.GetInstance().SetVar(key, new Variable(key, Property, Editor.MainPropertyView.GetRange(Property, Node)));
        // Drainage on a File node and Amount on an Export node get their variable linked to a
        // resource URL. Other properties get no link.
        if (Property.Name == "Drainage")
        {
            if (Node is Nodes.File)
            {
                VarCollection.GetInstance().GetVar(key).LinkTo(Properties.Resources.URL_TD_Drainage);
            }
        }

        if (Property.Name == "Amount")
        {
            if (Node is Export)
            {
                VarCollection.GetInstance().GetVar(key).LinkTo(Properties.Resources.URL_TD_Amount);
            }
        }

        MainViewModel.GetInstance().VarBindings.Add(item);
        Log.Debug("Variable bound on {Node} for {Property}", Node, Property);
        RaiseBindVariable();
        VarCollection.GetInstance().GetVar(key).Refresh();
    }

    /// <summary>
    /// Copies the value of the same property from the factory template for the node's class back
    /// onto the node, then raises PropertyReset.
    /// </summary>
    private void ResetProperty()
    {
        Node.CopyProperty(Property, Node, TemplateManager.GetFactoryTemplateForNode(TemplateManager.GetNodeClass(Node))
            .Properties[Property.Name]);
        RaisePropertyReset();
    }

    /// <summary>
    /// Overrides the normal button click to open the context menu, and moves focus to the button.
    /// </summary>
    protected override void OnClick()
    {
        ctx.IsOpen = true;
        Focus();
    }

    /// <summary>
    /// Custom accessors swap the delegate with Interlocked.CompareExchange and retry whenever
    /// another thread changed it between the read and the swap. This way concurrent subscribe and
    /// unsubscribe calls are not lost.
    /// </summary>
    public event BindVariableHandler BindVariable
    {
        add
        {
            BindVariableHandler bindVariableHandler = bindVariable;
            BindVariableHandler bindVariableHandler2;
            do
            {
                bindVariableHandler2 = bindVariableHandler;
                BindVariableHandler value2 = (BindVariableHandler)Delegate.Combine(bindVariableHandler2, value);
                bindVariableHandler =
                    Interlocked.CompareExchange(ref bindVariable, value2, bindVariableHandler2);
            } while (bindVariableHandler != bindVariableHandler2);
        }
        remove
        {
            BindVariableHandler bindVariableHandler = bindVariable;
            BindVariableHandler bindVariableHandler2;
            do
            {
                bindVariableHandler2 = bindVariableHandler;
                BindVariableHandler value2 = (BindVariableHandler)Delegate.Remove(bindVariableHandler2, value);
                bindVariableHandler =
                    Interlocked.CompareExchange(ref bindVariable, value2, bindVariableHandler2);
            } while (bindVariableHandler != bindVariableHandler2);
        }
    }

    /// <summary>
    /// Passes this Node and Property so that listeners can tell which property's binding changed.
    /// </summary>
    protected virtual void RaiseBindVariable()
    {
        bindVariable?.Invoke(this, Node, Property);
    }

    /// <summary>
    /// Uses the same lock-free compare-and-swap retry loop as BindVariable.
    /// </summary>
    public event PropertyResetHandler PropertyReset
    {
        add
        {
            PropertyResetHandler propertyResetHandler = propertyReset;
            PropertyResetHandler propertyResetHandler2;
            do
            {
                propertyResetHandler2 = propertyResetHandler;
                PropertyResetHandler value2 = (PropertyResetHandler)Delegate.Combine(propertyResetHandler2, value);
                propertyResetHandler =
                    Interlocked.CompareExchange(ref propertyReset, value2, propertyResetHandler2);
            } while (propertyResetHandler != propertyResetHandler2);
        }
        remove
        {
            PropertyResetHandler propertyResetHandler = propertyReset;
            PropertyResetHandler propertyResetHandler2;
            do
            {
                propertyResetHandler2 = propertyResetHandler;
                PropertyResetHandler value2 = (PropertyResetHandler)Delegate.Remove(propertyResetHandler2, value);
                propertyResetHandler =
                    Interlocked.CompareExchange(ref propertyReset, value2, propertyResetHandler2);
            } while (propertyResetHandler != propertyResetHandler2);
        }
    }

    protected virtual void RaisePropertyReset()
    {
        propertyReset?.Invoke(this);
    }
}
