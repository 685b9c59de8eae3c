/*
 * Edits a MathX node's expression and checks it in the background once typing pauses. Each text
 * change re-arms a one-shot thread-pool timer. When it fires, validation is queued onto the UI
 * thread, runs the text against a scratch map and shows either a success line or the returned
 * error. OK writes the text to the node and refreshes the property area, while Close restores the
 * expression captured at load. Node must be assigned before the window loads, since the Loaded
 * handler reads it.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Dark.Net;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes;
using Timer = System.Threading.Timer;

namespace DalsaTec.Gaea.Editors;

/// <summary>
/// Interaction logic for EditMath.xaml
/// </summary>
public partial class EditMath : Window
{
    private Timer debounceTimer;
    private const int debounceInterval = 500; // wait time in ms after text change before running logic
    private string oldExpression;

    public MathX Node;
    
    public EditMath()
    {
        DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
        InitializeComponent();

        UIScaler.ScaleX = O.Shell.UIScale;
        UIScaler.ScaleY = O.Shell.UIScale;
        Width *= O.Shell.UIScale;
        Height *= O.Shell.UIScale;

        Loaded += EditExpressionDialog_Loaded;
        // The timer is only created in Loaded, so the null-conditional covers a window closed
        // before it ever loaded.
        Closed += (s, e) => debounceTimer?.Dispose();
    }

    private void EditExpressionDialog_Loaded(object sender, RoutedEventArgs e)
    {
        txtExpression.Text = Node.Expression;
        // Kept so Close can undo any writes that Validate makes to the node in the meantime.
        oldExpression = Node.Expression;
        txtExpression.TextChanged += TxtExpression_TextChanged;

        // Created disarmed (infinite due time and period), so nothing runs until the first text
        // change calls Change.
        debounceTimer = new Timer(DebouncedEvent, null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Every keystroke pushes the due time 500 ms out again, so a burst of typing yields one
    /// validation, 500 ms after the last key.
    /// </summary>
    private void TxtExpression_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Reset debounce timer
        debounceTimer.Change(debounceInterval, Timeout.Infinite);
    }

    private void DebouncedEvent(object state)
    {
        // Make sure we're on the UI thread when updating UI
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(RunValidation));
    }

    private void BtnOK_OnClick(object sender, RoutedEventArgs e)
    {
        Node.Expression = txtExpression.Text;
        Close();
        O.PropertyArea.ApplyAndRegenerateControls(true);
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        // Validate may already have written edited text into the node, so cancelling writes back
        // the load-time value.
        Node.Expression = oldExpression;
        Close();
   }

    private void BtnValidate_OnClick(object sender, RoutedEventArgs e)
    {
        var node = Node;
        node.Expression = txtExpression.Text;
        node.SafelyBuildNode();
    }

    private void RunValidation()
    {
        var map = new Map(16);
        // The same throwaway map is passed for all three map arguments, so validation never
        // touches the node's real data.
        var error = Node.RunComputation(txtExpression.Text, map, map, map);
        // UI update goes here
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            // An empty error string is treated as success.
            if (WPF.IsEmpty(error))
            {
                result.Text = "Expression is valid.";
                result.Foreground = WPF.GetBrush(BrushName.Green, BrushSet.Muted);
            }
            else
            {
                result.Text = error;
                result.Foreground = WPF.GetBrush(BrushName.Red, BrushSet.Muted);
            }
        }));
    }
}
