/*
 * Runs a variables panel that rebuilds its stack of editors whenever V.VariablesRefreshed fires or
 * a toggle changes. The stack holds either one grouped VariableEditorBase or, in edit mode, a
 * header plus one draggable UnboundVariableEditor per variable. In edit mode, a left press near an
 * editor's left edge followed by a move past the system drag distance starts a drag that carries
 * the child index. DragOver dims the target slot, and Drop moves the child and rewrites each
 * variable's Order from its new position. Buttons add typed variables with defaults, delete all
 * variables after confirmation, create bridge nodes or macro ports for the selection, and save or
 * load variables as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Humanizer;
using DalsaTec.Gaea.Areas;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

namespace DalsaTec.Gaea.Areas;

public partial class VariablesArea
{
    /// <summary>
    /// Child dimmed to half opacity by the last DragOver; it is reset to full opacity on the next
    /// DragOver or on Drop, so only one slot is dimmed at a time.
    /// </summary>
    private UIElement _lastHoveredElement;

    /// <summary>
    /// Press point relative to the pressed editor, used by PreviewMouseMove to measure how far the
    /// pointer has travelled.
    /// </summary>
    private Point _mouseDownPosition;
    /// <summary>
    /// Set on a left press inside the left 24 units of an editor and cleared as soon as a drag
    /// starts, so one press starts at most one drag.
    /// </summary>
    private bool _isDragValid;

    public VariablesArea()
    {
        // Starts at -1, which no Order assigned in this class takes (new variables get the count,
        // drops get 1 or more), so no editor fades in before the first drop.
        LastDropIndex = -1;
        InitializeComponent();

        // Every refresh notification rebuilds the whole panel, whatever variable it carries.
        V.VariablesRefreshed += A_VariablesUpdated;
        G.AfterNodeDeleted += G_AfterNodeDeleted;
    }

    /// <summary>
    /// Child index of the last drop that went through Insert; RecreateVariables fades in the editor
    /// whose Order equals it.
    /// </summary>
    private int LastDropIndex;

    private void A_VariablesUpdated(Variable v)
    {
        RecreateVariables();
    }

    private void BtnCopyArguments_OnClick(object sender, RoutedEventArgs e)
    {
        O.Shell.ShowCommandLine(Window.GetWindow(this));
    }

    private void TglGroupNodes_OnClick(object sender, RoutedEventArgs e)
    {
        // Stores the grouping choice in the session's terrain state before rebuilding, because
        // RecreateVariables reads it from there.
        ProjectSession.CurrentTerrainState.GroupVariablesByNodes = WPF.IsChecked(tglGroupNodes);
        RecreateVariables();
    }

    private void G_AfterNodeDeleted(Node sender)
    {
        // Only a null sender triggers the check, which is queued on the dispatcher at Render
        // priority rather than run inside the delete event.
        if (sender == null)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Render,
                new Action(CheckForOrphanVariables));
        }
    }

    internal void CheckForOrphanVariables()
    {
        if (!User.Current.ShowOrphanVariableWarning) return;

        // A variable counts as orphaned when no binding's Variable matches its Name and it is not
        // a group or separator entry.
        var unusedVars = V.Variables.Where(x => V.Bindings.All(y => y.Variable != x.Value.Name) &&
                                                x.Value.Type != VarType.GroupOrSeparator).ToArray();
        if (unusedVars.Any())
        {
            var sb = new StringBuilder();
            foreach (var v in unusedVars)
            {
                // Each key is followed by a comma and the last one is trimmed below, e.g. keys A
                // and B give "A,B".
                sb.Append($"{v.Key},");
            }

            O.Shell.ShowAlert("Orphan Variables Detected",
                $"{sb.ToString().TrimEnd(',')}. You can disable this check in Options.");
        }
    }

    internal void RecreateVariables()
    {
        // The toggle is synced before the events-disabled check, so it shows the stored setting
        // even when the rebuild is skipped.
        tglGroupNodes.IsChecked = ProjectSession.CurrentTerrainState.GroupVariablesByNodes;

        if (O.AreEventsDisabled) return;

        // Clearing drops the old editors together with their drag handlers; the branches below add
        // fresh ones.
        stackVars.Children.Clear();

        if (V.Variables.Count == 0)
        {
            stackVars.Children.Add(
                new TextBlock
                {
                    Text = "Add a variable using the button above.",
                    Opacity = 0.5,
                    Padding = new Thickness(24),
                    TextWrapping = TextWrapping.Wrap
                });
            return;
        }

        if (!WPF.IsChecked(tglDesignTime))
        {
            // Normal mode hands the layout to a single VariableEditorBase, whose GenerateControls
            // is called after it joins the panel.
            var varEditors = new VariableEditorBase
                { GroupByNode = ProjectSession.CurrentTerrainState.GroupVariablesByNodes };
            stackVars.Children.Add(varEditors);
            varEditors.GenerateControls();
        }
        else
        {
            // In edit mode this header sits at child index 0, which is why Drop clamps targets to
            // 1 or more and renumbers from 1.
            stackVars.Children.Add(
                new TextBlock
                {
                    Text = "EDIT MODE: Left click a label or right-click a variable entry to edit.",
                    Padding = new Thickness(24),
                    TextWrapping = TextWrapping.Wrap
                });

            // order and generate
            foreach (var variable in V.Variables.OrderBy(x => x.Value.Order))
            {
                // Editors are added in ascending Order, so after a drop renumbers them each one's
                // child index matches its Order.
                var varEditor = new UnboundVariableEditor(variable.Key);
                stackVars.Children.Add(varEditor);
                varEditor.PreviewMouseMove += UserControl_PreviewMouseMove;
                varEditor.PreviewMouseDown += UserControl_PreviewMouseDown;
                // Drop sets each Order to its child index, so this check picks out the editor that
                // was just dropped.
                if (variable.Value.Order == LastDropIndex)
                {
                    varEditor.FadeIn();
                }
            }
        }
    }

    private void UserControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            if (sender is FrameworkElement element)
            {
                // The position is relative to the editor itself, so the check below measures
                // distance from its left edge.
                _mouseDownPosition = e.GetPosition(element);
                // Only presses within 24 units of the left edge can start a drag; presses
                // elsewhere never do.
                _isDragValid = _mouseDownPosition.X <= 24;
            }
        }
    }

    private void UserControl_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragValid || e.LeftButton != MouseButtonState.Pressed)
            return;

        if (sender is FrameworkElement element)
        {
            // Moves shorter than the system minimum drag distance on both axes are ignored, e.g. a
            // 2-unit jitter when the minimum is 4.
            Point mousePos = e.GetPosition(element);
            // only start drag if mouse move exceeds threshold
            if (Math.Abs(mousePos.X - _mouseDownPosition.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(mousePos.Y - _mouseDownPosition.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return; // too small a move
            }
        }

        if (sender is not UIElement elementToDrag) return;

        if (stackVars.Children.Contains(elementToDrag))
        {
            // Cleared before DoDragDrop so further move events from the same press don't start
            // another drag.
            _isDragValid = false;
            var indexDrag = stackVars.Children.IndexOf(elementToDrag);
            // The payload is the child's index as an int, which Drop reads back with
            // GetData(typeof(int)).
            DragDrop.DoDragDrop(elementToDrag, indexDrag, DragDropEffects.Move);
        }
    }

    private void StackPanel_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = DragDropEffects.Move;
        var dropPosition = e.GetPosition(stackVars);

        int insertIndex = GetInsertIndex(stackVars, dropPosition);
        if (_lastHoveredElement != null)
            _lastHoveredElement.Opacity = 1.0;
        // When the insert index equals the child count (the point is below the last midpoint), no
        // child is dimmed, but the previously dimmed one has already been restored.
        if (insertIndex >= 0 && insertIndex < stackVars.Children.Count)
        {
            _lastHoveredElement = stackVars.Children[insertIndex];
            _lastHoveredElement.Opacity = 0.5;
        }
        e.Handled = true;
    }


    private void StackPanel_Drop(object sender, DragEventArgs e)
    {
        if (_lastHoveredElement != null)
            _lastHoveredElement.Opacity = 1.0;
        try
        {
            var indexDataObj = e.Data.GetData(typeof(int));
            // Data that is not an int, or an index outside the current children, is ignored.
            if (indexDataObj is int indexDrag)
            {
                if (sender is not StackPanel stackPanel || indexDrag < 0 || indexDrag >= stackPanel.Children.Count)
                    return;

                var dropPosition = e.GetPosition(stackPanel);

                int insertIndex = GetInsertIndex(stackPanel, dropPosition);

                // Clamps into 1..Count-1 so the header at index 0 is never displaced, e.g. with a
                // header and three editors (Count 4) an index of 0 becomes 1 and 4 becomes 3.
                insertIndex = Math.Max(1, Math.Min(insertIndex, stackPanel.Children.Count - 1));

                if (indexDrag != insertIndex)
                {
                    U.Add(U.GraphModified("variables rearranged"));
                    var elementToMove = stackPanel.Children[indexDrag];
                    // After RemoveAt the list is one shorter, so a clamped index of Count-1 now
                    // equals Count and the element is appended; e.g. dragging child 1 to 3 of 4
                    // removes it, then adds it at the end.
                    stackPanel.Children.RemoveAt(indexDrag);
                    if (insertIndex >= stackPanel.Children.Count)
                    {
                        stackPanel.Children.Add(elementToMove);
                    }
                    else
                    {
                        stackPanel.Children.Insert(insertIndex, elementToMove);
                        LastDropIndex = insertIndex;
                    }

                    // reorder contents
                    for (var i = 1; i < stackPanel.Children.Count; i++)
                    {
                        // Renumbers every editor after the header so each variable's Order equals
                        // its child index, starting at 1.
                        V.Variables[(stackPanel.Children[i] as UnboundVariableEditor).VariableKey].Order = i;
                    }

                    V.RaiseVariablesRefreshed(null);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure during the move is logged with sanitized exception text instead of
            // escaping the drop handler.
            Log.Error("Variable drag-drop failed.");
            Log.Error(ex.ToString().Sanitize());
        }
    }

    private static int GetInsertIndex(StackPanel stackPanel, Point dropPosition)
    {
        // correct for cursor size offset
        dropPosition.Y -= SystemParameters.CursorHeight / 2.0;
        // After subtracting half the cursor height, returns the first child whose vertical
        // midpoint lies below the point, e.g. children 40 tall at Y 0, 40 and 80 with an adjusted
        // Y of 50 give index 1 (midpoints 20, 60).
        for (int i = 0; i < stackPanel.Children.Count; i++)
        {
            var child = stackPanel.Children[i];
            Point relativePoint = child.TranslatePoint(new Point(0, 0), stackPanel);

            // check if drop Y position is before the center of the child
            if (dropPosition.Y < relativePoint.Y + (child.RenderSize.Height / 2))
            {
                return i;
            }
        }
        // A point below every midpoint yields Count, one past the last child.
        return stackPanel.Children.Count;
    }

    private void BtnAddVar_OnClick(object sender, RoutedEventArgs e)
    {
        var s = (sender as MenuItem).Header.ToString();
        // The menu item's header text chooses the type, and unknown headers fall back to
        // Undefined; Separator and Group share one type and are told apart later by s.
        var varType = s switch
        {
            "Undefined" => VarType.Undefined,
            "Float" => VarType.Float,
            "Int" => VarType.Int,
            "Range" => VarType.Range,
            "Choice" => VarType.Choice,
            "Bool" => VarType.Bool,
            "String" => VarType.Undefined,
            "Color" => VarType.Color,
            "Separator" => VarType.GroupOrSeparator,
            "Group" => VarType.GroupOrSeparator,
            _ => VarType.Undefined
        };

        // The default key gets a Var_ prefix and a suffix from 3.RandomChars(); groups and
        // separators replace it below.
        var varName = $"Var_{3.RandomChars()}";
        var description = s switch
        {
            "Separator" => "variable separator",
            "Group" => "variable group",
            _ => $"variable {varName}"
        };
        U.Add(U.GraphModified($"New {description} added"));

        var v = new Variable
        {
            Name = varName,
            Type = varType
        };

        // Each type gets starting values, e.g. Float spans 0 to 1 at 0, Int spans 0 to 10 at 0,
        // and Choice gets Value 0 with three placeholder options.
        switch (v.Type)
        {
            case VarType.Float:
                v.Min = 0f;
                v.Max = 1f;
                v.Value = 0f;
                break;
            case VarType.Int:
                v.Min = 0;
                v.Max = 10;
                v.Value = 0;
                break;
            case VarType.Choice:
                v.Value = 0;
                v.ExtraData = new List<string>
                {
                    "Option 1",
                    "Option 2",
                    "Option 3"
                };
                break;
            case VarType.Undefined:
                v.Value = "undefined_value";
                break;
            case VarType.GroupOrSeparator:
                if (s == "Separator")
                {
                    v.Value = VarUIDecoration.Separator;
                    varName = $"Separator_{3.RandomChars()}";
                }
                else
                {
                    v.Value = VarUIDecoration.StartGroup;
                    varName = $"Group_{3.RandomChars()}";
                }
                // Name is reassigned so it matches the new key passed to V.Variables.Add below.
                v.Name = varName;
                break;
            case VarType.Range:
                v.Min = 0f;
                v.Max = 1f;
                v.Value = new Float2(0f, 1f);
                break;
            case VarType.Bool:
                v.Value = false;
                break;
            case VarType.Color:
                v.Value = new Color(0);
                break;
        }

        // Order is the count before insertion, so with three variables the new one gets 3.
        v.Order = V.Variables.Count;
        v.RecastToType();
        V.Variables.Add(varName, v);
        V.RaiseVariablesRefreshed(V.Variables[varName]);

        // auto-invoke
        var dlg = new EditVariableDialog { Variable = varName };
        // The edit dialog opens modally on the new key right after the refresh, so the defaults
        // can be adjusted at once.
        dlg.ShowDialog();
    }


    private void TglDesignTime_OnClick(object sender, RoutedEventArgs e)
    {
        RecreateVariables();
    }

    private void BtnDeleteAllVariables_OnClick(object sender, RoutedEventArgs e)
    {
        // With no variables there is nothing to confirm or delete.
        if (V.Variables.Count == 0)
            return;

        var dlg = TD.YesNo(
            "Delete all variables?",
            "Are you sure you want to delete all variables?",
            "All variables in the current project will be removed");

        if (dlg.Result == QTaskDialogButtonResult.No)
            return;

        U.Add(U.GraphModified("All variables deleted"));
        // Each key goes through V.RemoveVariable with true as its second argument; the panel is
        // then rebuilt and a parameterless refresh is raised.
        foreach (var (key, _) in V.Variables)
        {
            V.RemoveVariable(key, true);
        }

        RecreateVariables();
        V.RaiseVariablesRefreshed();
    }

    private void BtnCreateBridgeNodes_OnClick(object sender, RoutedEventArgs e)
    {
        var target = (sender as FrameworkElement).Tag.ToString();
        // Tag In sets only i, Out sets only o, and All sets both; any other tag leaves both false.
        var i = target == "In" || target == "All";
        var o = target == "Out" || target == "All";

        // The selected entries' Node objects are gathered into an array by a collection expression
        // and passed with false as the last argument.
        O.GraphArea.CreateBridgeNodes([.. O.Graph.Selection.Nodes.Select(x => x.Node)], i, o, false);
    }

    private void BtnCreateMacroPorts_OnClick(object sender, RoutedEventArgs e)
    {
        var target = (sender as FrameworkElement).Tag.ToString();
        var i = target == "In" || target == "All";
        var o = target == "Out" || target == "All";

        // Same Tag-to-flag mapping as the bridge-node button, applied to macro ports for the
        // selected nodes.
        O.GraphArea.CreateMacroPorts([.. O.Graph.Selection.Nodes.Select(x => x.Node)], i, o, false);
    }

    private void SaveJSONSchema(object sender, RoutedEventArgs e)
    {
        FileDialogs.Save(
            new FileDialogOptions
            {
                Filter = "JSON Files (.json)|*.json"
            },
            new Action<string>((file) =>
            {
                // Writes the whole V.Variables dictionary as indented JSON, overwriting any
                // existing file.
                File.WriteAllText(file, FileUtils.SerializeJsonIndented(V.Variables));
            }));
    }

    private void LoadJSONData(object sender, RoutedEventArgs e)
    {
        FileDialogs.Load(
            new FileDialogOptions
            {
                Filter = "JSON Files (.json)|*.json"
            },
            new Action<string>((file) =>
            {
                // Only variables whose keys appear in the file get a new value; extra keys in the
                // file are ignored, and no variables are added or removed.
                var data = V.ParseJsonPairs(File.ReadAllText(file));
                foreach (var kv in V.Variables) {
                    if (data.ContainsKey(kv.Key)) {
                        kv.Value.Value = data[kv.Key];
                    }
                }
            }));
    }
}
