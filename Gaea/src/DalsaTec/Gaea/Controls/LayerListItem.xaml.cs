/*
 * Defines an option set for numeric editing and the list row for one blend layer of a mixer. On
 * load, the row copies the layer's visibility, color and simplify state into its controls and
 * attaches handlers, removing each one first so repeated loads never stack them. Visibility and
 * simplify changes raise Changed at once. Color changes raise it after a 100 ms debounce when the
 * layer or the mixer is simplified, and otherwise when the color popup closes.
 */
using GongSolutions.Wpf.DragDrop.Utilities;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Threading;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using static DalsaTec.Gaea.Controls.IEditorControl;

namespace DalsaTec.Gaea.Controls;
public sealed class NumericEditOptions
{
    public NumericEditKind Kind { get; init; }

    public object Value { get; init; }
    /// <summary>
    /// Minimum and Maximum leave the value unbounded unless set. The default Format shows at most
    /// three decimals, and Culture defaults to invariant.
    /// </summary>
    public double Minimum { get; init; } = double.NegativeInfinity;
    public double Maximum { get; init; } = double.PositiveInfinity;
    public double Step { get; init; }

    public string Format { get; init; } = "0.###";
    public bool SnapOnCommit { get; init; }
    public bool CommitOnLostFocus { get; init; }

    public FontFamily FontFamily { get; init; }
    public System.Windows.Media.Brush Foreground { get; init; }
    public CultureInfo Culture { get; init; } = CultureInfo.InvariantCulture;

    public double MinWidth { get; init; } = 56;
    public double FontSize { get; init; } = 12;

    public Action<object> Commit { get; init; }
    public Action Cancel { get; init; }
}

/// <summary>
/// Interaction logic for LayerListItem.xaml
/// </summary>
public partial class LayerListItem : UserControl, IEditorControl
{
    /// <summary>
    /// This is a thread-pool timer, so its callback has to return to the UI thread through the
    /// Dispatcher.
    /// </summary>
    System.Threading.Timer debounceTimer;
    private const int debounceInterval = 100;

    public LayerListItem()
    {
        InitializeComponent();

        Loaded += LayerListItem_Loaded;
    }

    BlendLayer blendLayer;

    private void LayerListItem_Loaded(object sender, RoutedEventArgs e)
    {
        blendLayer = Target as BlendLayer;

        // Controls are set before handlers are attached, so on first load these assignments
        // neither write back to the layer nor raise Changed.
        toggle.IsChecked = blendLayer.IsVisible;

        toggle.Content = blendLayer.IsVisible ? "eye" : "eye-closed";

        toggle.Checked -= Toggle_Checked;
        toggle.Unchecked -= Toggle_Unchecked;

        toggle.Checked += Toggle_Checked;
        toggle.Unchecked += Toggle_Unchecked;

        color.SetColor(WPF.ToWPFColor(blendLayer.Color, 1), true);

        color.ValueChanged -= Color_ValueChanged;

        color.ValueChanged += Color_ValueChanged;

        // Like the other handlers this one is removed before adding, so Loaded never adds a
        // duplicate.
        color.popup.Closed -= Popup_Closed;
        color.popup.Closed += Popup_Closed;

        simplify.IsChecked = blendLayer.IsSimplified;

        simplify.Checked -= Simplify_Checked;
        simplify.Unchecked -= Simplify_Unchecked;

        simplify.Checked += Simplify_Checked;
        simplify.Unchecked += Simplify_Unchecked;

        // Each load replaces the timer, disposing the previous one, and the new timer starts
        // stopped.
        debounceTimer?.Dispose();
        debounceTimer = new System.Threading.Timer(DebouncedEvent, null, Timeout.Infinite, Timeout.Infinite);

    }

    private void Color_ValueChanged(object sender, System.Windows.Media.Color color)
    {
        blendLayer.Color = color.ToColor();

        UpdateEventFired();
    }

    private void LayerListItem_OnColorUpdate(System.Windows.Media.Color cc)
    {
        blendLayer.Color = cc.ToColor();

        UpdateEventFired();
    }

    public void UpdateEventFired()
    {
        // Change restarts a one-shot 100 ms countdown, so a burst of color changes raises Changed
        // once, 100 ms after the last change. Outside simplified mode nothing is raised here, and
        // Popup_Closed raises it instead.
        if (blendLayer.IsSimplified || (Node as Mixer).ShowSimplified)
        {
            debounceTimer.Change(debounceInterval, Timeout.Infinite);
        }
    }

    private void DebouncedEvent(object state)
    {
        // Marshals back to the UI thread, because this callback runs on the timer's thread.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            RaiseChanged();
        });
    }

    private void Popup_Closed(object sender, EventArgs e)
    {
        // This is the complement of UpdateEventFired: closing the picker commits the color only
        // when no debounce is used.
        if (!(blendLayer.IsSimplified || (Node as Mixer).ShowSimplified))
        {
            RaiseChanged();
        }
    }

    private void Spectrum_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<System.Windows.Media.Color> e)
    {
        blendLayer.Color = e.NewValue.ToColor();

        UpdateEventFired();
    }

    /// <summary>
    /// In both visibility handlers the toggle content follows visibility. Visibility and simplify
    /// edits raise Changed immediately, without the debounce.
    /// </summary>
    private void Toggle_Unchecked(object sender, RoutedEventArgs e)
    {
        blendLayer.IsVisible = false;

        toggle.Content = "eye-closed";

        RaiseChanged();
    }

    private void Toggle_Checked(object sender, RoutedEventArgs e)
    {
        blendLayer.IsVisible = true;

        toggle.Content = "eye";

        RaiseChanged();
    }

    private void Simplify_Unchecked(object sender, RoutedEventArgs e)
    {
        blendLayer.IsSimplified = false;
        RaiseChanged();
    }

    private void Simplify_Checked(object sender, RoutedEventArgs e)
    {
        blendLayer.IsSimplified = true;
        RaiseChanged();
    }


    #region IEditorControl
    public IPropable Target { get; set; }

    public IPropable Node { get; set; }

    public PropertyInfo Property { get; set; }

    public EditorBase Editor { get; set; }

    public void SetDefault()
    {

    }

    public void RefreshFromTarget()
    {

    }

    public event ChangedHandler Changed;

    public void RaiseChanged()
    {
        Changed?.Invoke(this);
    }
    #endregion

}
