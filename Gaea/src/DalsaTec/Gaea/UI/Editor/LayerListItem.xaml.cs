/*
 * A WPF list item that edits one blending layer. On Loaded it takes the BlendLayer from
 * AdditionalObject and copies its Enabled, SimplifyBlend and Color values into a toggle, a
 * simplify control and a color picker. User edits are then written back to the layer. Toggle and
 * simplify edits raise Changed at once. Color edits raise Changed only when the layer's
 * SimplifyBlend is on or Node is a Mixer; those are debounced through a one-shot timer, while
 * closing the color popup raises Changed straight away.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI.Utilities;
using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

#nullable enable
namespace DalsaTec.Gaea.UI.Editor
{
  public partial class LayerListItem : UserControl, IEditorControl
  {
    /// <summary>
    /// One-shot debounce timer, rebuilt on every Loaded; its callback runs on a thread-pool thread,
    /// not the UI thread.
    /// </summary>
    private Timer? debounceTimer;
    private const int debounceInterval = 100;
    /// <summary>
    /// The layer being edited, taken from AdditionalObject; every handler below reads it without a
    /// null check.
    /// </summary>
    private BlendLayer? blendLayer;

    private Node? node;

    private PropertyInfo? property;

    private IPropable? additionalObject;

    private EditorBase? editor;

    public LayerListItem()
    {
      this.InitializeComponent();
      this.Loaded += new RoutedEventHandler(this.LayerListItem_Loaded);
    }

    private void LayerListItem_Loaded(object sender, RoutedEventArgs e)
    {
      // Loaded can fire more than once, which is why each handler is removed before it is added
      // again.
      this.blendLayer = this.AdditionalObject as BlendLayer;
      // AdditionalObject must already be a BlendLayer when Loaded fires, because blendLayer is
      // used here unchecked.
      this.toggle.IsChecked = new bool?(this.blendLayer.Enabled);
      // The same two strings are used by Toggle_Checked and Toggle_Unchecked, so the tooltip looks
      // the same whether it was set on load or after a click.
      this.toggle.ToolTip = !this.blendLayer.Enabled ? "Disable blending layer" : "Enable blending layer";
      this.toggle.Checked -= new RoutedEventHandler(this.Toggle_Checked);
      this.toggle.Unchecked -= new RoutedEventHandler(this.Toggle_Unchecked);
      this.toggle.Checked += new RoutedEventHandler(this.Toggle_Checked);
      this.toggle.Unchecked += new RoutedEventHandler(this.Toggle_Unchecked);
      this.simplify.IsChecked = new bool?(this.blendLayer.SimplifyBlend);
      this.simplify.Checked -= new RoutedEventHandler(this.Simplify_Checked);
      this.simplify.Unchecked -= new RoutedEventHandler(this.Simplify_Unchecked);
      this.simplify.Checked += new RoutedEventHandler(this.Simplify_Checked);
      this.simplify.Unchecked += new RoutedEventHandler(this.Simplify_Unchecked);
      // The earlier timer is disposed before it is replaced, so a repeated Loaded cannot leave an
      // old countdown that later fires RaiseChanged.
      this.debounceTimer?.Dispose();
      // Created without a due time, so the timer stays idle until UpdateEventFired calls Change.
      this.debounceTimer = new Timer(new TimerCallback(this.DebouncedEvent));
      this.color.mcp.SetColor(this.blendLayer.Color.ToWPFColor());
      this.color.ValueChanged -= new ColorPicker.ValueChangedHandler(this.Color_ValueChanged);
      this.color.ValueChanged += new ColorPicker.ValueChangedHandler(this.Color_ValueChanged);
      this.color.mcp.OnColorUpdate -= new MinimalColorPicker.ColorUpdate(this.LayerListItem_OnColorUpdate);
      this.color.mcp.OnColorUpdate += new MinimalColorPicker.ColorUpdate(this.LayerListItem_OnColorUpdate);
      this.color.popup.Closed -= new EventHandler(this.Popup_Closed);
      this.color.popup.Closed += new EventHandler(this.Popup_Closed);
    }

    private void Color_ValueChanged(object sender, Color color)
    {
      this.blendLayer.Color = color.ToColor();
      this.UpdateEventFired();
    }

    private void LayerListItem_OnColorUpdate(Color cc)
    {
      this.blendLayer.Color = cc.ToColor();
      this.UpdateEventFired();
    }

    public void UpdateEventFired()
    {
      // When the gate fails, the color is still written to the layer, but no Changed event is
      // raised from this path.
      if (!this.blendLayer.SimplifyBlend && !(this.Node is Mixer))
        return;
      // Every call restarts a single 100 ms countdown, and the -1 period means it does not repeat.
      // Example: three color updates 40 ms apart give one RaiseChanged, 100 ms after the last
      // update.
      this.debounceTimer.Change(100, -1);
    }

    private void DebouncedEvent(object state)
    {
      // Invoke blocks the timer thread until RaiseChanged has run on the UI thread at Input
      // priority, so Changed subscribers always run on the UI thread.
      this.Dispatcher.Invoke(new System.Action(this.RaiseChanged), DispatcherPriority.Input);
    }

    private void Popup_Closed(object sender, EventArgs e)
    {
      // Uses the same gate as UpdateEventFired. Closing the popup commits the color at once,
      // without waiting for a pending debounce.
      if (!this.blendLayer.SimplifyBlend && !(this.Node is Mixer))
        return;
      this.RaiseChanged();
    }

    private void Spectrum_SelectedColorChanged(
      object sender,
      RoutedPropertyChangedEventArgs<Color> e)
    {
      // Takes the same route as the other color handlers: write the color to the layer, then go
      // through the debounce gate.
      this.blendLayer.Color = e.NewValue.ToColor();
      this.UpdateEventFired();
    }

    private void Toggle_Unchecked(object sender, RoutedEventArgs e)
    {
      this.blendLayer.Enabled = false;
      this.toggle.ToolTip = "Disable blending layer";
      this.RaiseChanged();
    }

    private void Toggle_Checked(object sender, RoutedEventArgs e)
    {
      this.blendLayer.Enabled = true;
      this.toggle.ToolTip = "Enable blending layer";
      this.RaiseChanged();
    }

    private void Simplify_Unchecked(object sender, RoutedEventArgs e)
    {
      this.blendLayer.SimplifyBlend = false;
      this.RaiseChanged();
    }

    private void Simplify_Checked(object sender, RoutedEventArgs e)
    {
      this.blendLayer.SimplifyBlend = true;
      this.RaiseChanged();
    }

    public Node? Node
    {
      get
      {
        return this.node;
      }
      set
      {
        this.node = value;
      }
    }

    public PropertyInfo? Property
    {
      get
      {
        return this.property;
      }
      set
      {
        this.property = value;
      }
    }

    public global::DalsaTec.Gaea.Engine.Fx.IPropable? AdditionalObject
    {
      get
      {
        return this.additionalObject;
      }
      set
      {
        this.additionalObject = value;
      }
    }

    public EditorBase? Editor
    {
      get
      {
        return this.editor;
      }
      set
      {
        this.editor = value;
      }
    }

    public void SetDefault()
    {
    }

    public event IEditorControl.ChangedHandler? Changed;

    /// <summary>
    /// The sender passed to subscribers is this item; with no subscribers nothing happens.
    /// </summary>
    public void RaiseChanged()
    {
      if (this.Changed == null)
        return;
      this.Changed(this);
    }
  }
}
