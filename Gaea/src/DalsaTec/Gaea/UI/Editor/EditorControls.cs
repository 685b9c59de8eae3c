/*
 * Provides WPF editor controls that show and edit one reflected property of a Node: an enum
 * dropdown, a text label, a file picker and a gradient editor. All four implement IEditorControl,
 * exposing Node, Property, Editor, AdditionalObject and a Changed event. The constructors taking a
 * node and property read the current value through PropertyInfo into the control. User edits in
 * the dropdown, file picker and gradient editor are written back with PropertyInfo.SetValue, and
 * then Changed is raised. The gradient editor delays its write with a timer until edits pause, and
 * the label never writes; it only refreshes its text.
 */
using ActiproSoftware.Windows.Controls.ColorSelection;
using Humanizer;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Interfaces;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Helpers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace DalsaTec.Gaea.UI.Editor;

/// <summary>
/// Combo box for an enum property. The list position is used directly as the enum's numeric value
/// in both directions, so positions match values only when the enum's values run 0, 1, 2… in order.
/// </summary>
public class DropdownX : ComboBox, IEditorControl
{
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(string), typeof(DropdownX), new PropertyMetadata((object)null));
    public string Header
    {
        get => (string)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    private IPropable additionalObject;
    public IPropable AdditionalObject
    {
        get => this.additionalObject;
        set => this.additionalObject = value;
    }

    /// <summary>
    /// Kept separately from the combo box's SelectedIndex and only changed by SetValue(int, bool).
    /// While it is still -1, reading SelectedItemHeader indexes EnumItems with -1 and throws.
    /// </summary>
    private int m_nSelected = -1;

    public int Selected
    {
        get => m_nSelected;
        set => m_nSelected = value;
    }

    EditorBase editor;
    public EditorBase Editor
    {
        get => editor;
        set => editor = value;
    }

    private string[] enumListString = [];

    public string[] EnumItems
    {
        get => enumListString;
        set => enumListString = value;
    }

    public DropdownX()
    {
    }

    public DropdownX(Node node, PropertyInfo property)
    {
        Header = property.GetDisplayName();
        Node = node;
        Property = property;
        IEnumerable<Enum> enumValues = property.PropertyType.GetEnumValues().Cast<Enum>();
        // Each enum member becomes a title-cased display name, for example a member HighQuality is
        // shown as "High Quality".
        string[] items = enumValues.Select((Enum enumValue) => enumValue.Humanize(LetterCasing.Title)).ToArray();
        EnumItems = items;
        ItemsSource = items;
        // The initial selection is set before SelectionChanged is subscribed, so loading the
        // current value neither writes back to the node nor raises Changed.
        SelectedIndex = Convert.ToInt32(property.GetValue(Node));
        SelectionChanged += DropdownX_SelectionChanged;
        // Removing before adding guarantees a single subscription even if the handler was already
        // attached.
        SizeChanged -= RandomBox_SizeChanged;
        SizeChanged += RandomBox_SizeChanged;
    }

    #region HasShrunk DependencyProperty

    public static readonly DependencyProperty HasShrunkProperty = DependencyProperty.Register(nameof(HasShrunk), typeof(Shrunken), typeof(DropdownX), new PropertyMetadata(Shrunken.False));

    public Shrunken HasShrunk
    {
        get => (Shrunken)GetValue(HasShrunkProperty);
        set => SetValue(HasShrunkProperty, value);
    }

    #endregion

    private void RandomBox_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Size newSize = e.NewSize;
        double width = newSize.Width;
        // Width thresholds pick the compact state, for example 20 gives ShowIcon, 40 gives Shrunk
        // and 100 gives False; exactly 26 counts as Shrunk and exactly 64 as False.
        HasShrunk = width < 26 ? Shrunken.ShowIcon : width < 64 ? Shrunken.Shrunk : Shrunken.False;
    }

    private void DropdownX_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Writes the int index as the property value, then notifies listeners once the node holds
        // the new value.
        Property.SetValue(Node, SelectedIndex);
        RaiseChanged();
    }

    /// <summary>
    /// This overload changes only the Selected field; neither the visible selection nor the node
    /// property is touched.
    /// </summary>
    public void SetValue(int value, bool fireEvent = true)
    {
        Selected = value;
        if (fireEvent)
        {
            RaiseChanged();
        }
    }

    public string SelectedItemHeader => EnumItems[Selected];

    Node node = null;
    public Node Node
    {
        get => node;
        set => node = value;
    }

    PropertyInfo property = null;
    public PropertyInfo Property
    {
        get => property;
        set => property = value;
    }

    public void SetDefault()
    {
    }

    public event IEditorControl.ChangedHandler Changed;

    public void RaiseChanged()
    {
        Changed?.Invoke(this);
    }
}

/// <summary>
/// Read-only text display of a node property. RaiseChanged here refreshes Text from the node
/// instead of invoking Changed, so listeners of Changed are never called by this class.
/// </summary>
internal class EditorLabel : TextBlock, IEditorControl
{
    private Node m_Node;
    private PropertyInfo m_property;
    private IPropable m_objectForAdditionalData;
    private EditorBase _editor;

    public EditorLabel(Node _node, PropertyInfo prop)
    {
        m_Node = _node;
        m_property = prop;
    }

    public Node Node
    {
        get => m_Node;
        set => m_Node = value;
    }

    public PropertyInfo Property
    {
        get => m_property;
        set => m_property = value;
    }

    public IPropable AdditionalObject
    {
        get => m_objectForAdditionalData;
        set => m_objectForAdditionalData = value;
    }

    /// <summary>
    /// Property must be assigned before Editor, because the setter reads Property.PropertyType; for
    /// string properties the new editor must also be non-null.
    /// </summary>
    public EditorBase Editor
    {
        get => _editor;
        set
        {
            if (_editor != null)
                _editor.Updated -= _editor_Updated;
            _editor = value;
            // Only string properties follow editor updates. The handler was removed from the
            // previous editor above, so assigning the same editor again does not subscribe twice.
            if (Property.PropertyType == typeof(string))
            {
                _editor.Updated += _editor_Updated;
            }
        }
    }

    /// <summary>
    /// Fired by the editor for any update; the sender, node and property arguments are ignored and
    /// this control's own Node and Property are reread.
    /// </summary>
    private void _editor_Updated(object sender, Node node, PropertyInfo pi)
    {
        if (Property != null && (Node != null))
        {
            try
            {
                // A null property value becomes an empty string; other failures are logged rather
                // than let out of the event handler.
                Text = Property.GetValue(Node)?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "EditorLabel._editor_Updated");
            }
        }
    }

    public void SetDefault()
    {
    }

    public event IEditorControl.ChangedHandler Changed;

    public void RaiseChanged()
    {
        if (Property != null && (Node != null))
        {
            if (Property.PropertyType == typeof(string))
            {
                Text = Property.GetValue(Node).ToString();
            }
        }
    }
}

/// <summary>
/// File picker bound to a string property, so the property value is cast to string on load and the
/// chosen path is stored back as is.
/// </summary>
public class FileBrowser : FileBrowserControl, IEditorControl
{
    private IPropable m_objectForAdditionalData;
    private EditorBase m_Editor;
    private Node m_Node;
    private PropertyInfo m_property;

    public FileBrowser(Node node, PropertyInfo property)
    {
        Node = node;
        Property = property;
        Header = Property.GetDisplayName();
        SelectedItem = (string)Property.GetValue(Node);
        // Subscribing after SelectedItem is assigned keeps the initial load from writing back to
        // the node.
        ValueChanged += FileBrowser_ValueChanged;
        IsHorizontal = true;
        StringBuilder imageFormatsBuilder = new StringBuilder();
        StringBuilder videoFormatsBuilder = new StringBuilder();
        // Object nodes supply their own extension list; every other node uses
        // Node.ImageFileFormats. Each extension is appended twice to the image builder and once to
        // the video builder.
        foreach (string format in node is DalsaTec.Gaea.Nodes.Object objNode ? objNode.SupportedFileExtensions().ToArray() : Node.ImageFileFormats)
        {
            StringBuilder formatsBuilder = imageFormatsBuilder;
            formatsBuilder.Append($"*.{format};*.{format};");
            formatsBuilder = videoFormatsBuilder;
            formatsBuilder.Append($"*.{format};");
        }

        string supportedFormats = videoFormatsBuilder.ToString().TrimEnd(';');

        //Filter is what is used to determine filetypes
        Filter = $"All Supported Files ({supportedFormats.Replace("*.", string.Empty).Replace(";", ",")})|{supportedFormats};{imageFormatsBuilder.ToString().TrimEnd(';')}";
    }

    public IPropable AdditionalObject
    {
        get => m_objectForAdditionalData;
        set => m_objectForAdditionalData = value;
    }

    private void FileBrowser_ValueChanged()
    {
        Property.SetValue(Node, SelectedItem);
        RaiseChanged();
    }

    public EditorBase Editor
    {
        get => m_Editor;
        set => m_Editor = value;
    }

    public Node Node
    {
        get => m_Node;
        set => m_Node = value;
    }

    public PropertyInfo Property
    {
        get => m_property;
        set => m_property = value;
    }

    public void SetDefault()
    {
    }

    public event IEditorControl.ChangedHandler Changed;

    public void RaiseChanged()
    {
        Changed?.Invoke(this);
    }
}

/// <summary>
/// Edits a gradient property stored as a list of Float4, shown as a gradient slider with a colour
/// editor. Slider changes are collected and written to the node only after a quiet period of 100
/// ms.
/// </summary>
internal class GradientEditor : ContentControl, IEditorControl
{
    private Timer debounceTimer;
    private const int debounceInterval = 500;
    private Node m_Node;
    private EditorBase m_Editor;
    private PropertyInfo m_property;
    private IPropable m_objectForAdditionalData;

    public Node Node
    {
        get => m_Node;
        set => m_Node = value;
    }

    public EditorBase Editor
    {
        get => m_Editor;
        set => m_Editor = value;
    }

    public PropertyInfo Property
    {
        get => m_property;
        set => m_property = value;
    }

    public IPropable AdditionalObject
    {
        get => m_objectForAdditionalData;
        set => m_objectForAdditionalData = value;
    }

    public void SetDefault()
    {
    }

    public event IEditorControl.ChangedHandler Changed;

    public void RaiseChanged()
    {
        // Invoke is called without a null check, so Changed must have a subscriber before a
        // debounced write runs, otherwise a NullReferenceException is thrown on the dispatcher.
        Changed.Invoke(this);
    }

    public GradientEditor(Node node, PropertyInfo prop)
    {
        Node = node;
        Property = prop;
        // A due time and period of -1 mean the timer stays idle until UpdateEventFired starts it.
        debounceTimer = new Timer(DebouncedEvent, null, -1, -1);
        GenerateControls();
    }

    private void GenerateControls()
    {
        // Dispatcher processing is suspended while the new visual tree is built; the finished tree
        // is assigned to Content as the last step.
        using (Dispatcher.DisableProcessing())
        {
            StackPanel root = new StackPanel();
            root.Margin = new Thickness(16);
            StackPanel stack = root;
            // Each Float4 holds the stop colour in r, g, b and the stop offset in a; (255, 128, 0,
            // 0.5) becomes an opaque orange stop at offset 0.5, with the colour values truncated
            // to bytes.
            List<Float4>? propertyValue = (List<Float4>?)Property?.GetPropertyValue(Node);
            if (propertyValue != null)
            {
                LinearGradientBrush linearGradientBrush = new LinearGradientBrush();
                linearGradientBrush.StartPoint = default(Point);
                linearGradientBrush.EndPoint = new Point(9f, 3f);
                linearGradientBrush.GradientStops = new GradientStopCollection();
                LinearGradientBrush linearGradientBrush2 = linearGradientBrush;
                foreach (Float4 item in propertyValue)
                {
                    GradientStopCollection gradientStops = linearGradientBrush2.GradientStops;
                    Color color = default(Color);
                    color.R = (byte)item.r;
                    color.G = (byte)item.g;
                    color.B = (byte)item.b;
                    color.A = byte.MaxValue;
                    gradientStops.Add(new GradientStop(color, item.a));
                }

                brush = linearGradientBrush2;
            }
            else
            {
                // Used when the property or its value is null: a plain white-to-black gradient.
                brush = new LinearGradientBrush(Colors.White, Colors.Black, new Point(0.0,0.0), new Point(9f, 3f));
            }

            GradientBrushSlider val = new GradientBrushSlider
            {
                Margin = new Thickness(42.0, 3.0, 42.0, 3.0),
                SelectedBrush = brush,
                Height = 44.0
            };
            ColorEditor colorEditor = new ColorEditor();
            colorEditor.Margin = new Thickness(3.0, 16.0, 3.0, 16.0);
            // Keeps the spectrum picker's colour and the slider's SelectedColor in step in both
            // directions, updating on every change rather than on focus loss.
            BindingOperations.SetBinding(colorEditor.spectrum, SpectrumColorPicker.SelectedColorProperty, new Binding("SelectedColor")
            {
                Source = val,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            stack.Children.Add(val);
            stack.Children.Add(colorEditor);
            // Both slider events go to the same handler, which stores the new brush and restarts
            // the debounce.
            val.SelectedBrushChanging += Slider_SelectedBrushChanged;
            val.SelectedColorChanging += Slider_SelectedBrushChanged;
            Content = root;
        }
    }

    private void Slider_SelectedBrushChanged(object sender, RoutedPropertyChangedEventArgs<Brush> e)
    {
        brush = e.NewValue;
        UpdateEventFired();
    }

    /// <summary>
    /// For a Synth node the controls are rebuilt on the dispatcher, replacing the slider and colour
    /// editor; for any other node the call does nothing.
    /// </summary>
    public void NodeUpdated(string property = "")
    {
        if (Node is Synth)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(GenerateControls));
        }
    }

    public void UpdateEventFired()
    {
        // Each call pushes the single shot to 100 ms after the latest edit, so a drag that fires
        // many events produces one write.
        debounceTimer.Change(100, -1);
    }

    /// <summary>
    /// Set on the UI thread by GenerateControls and the slider handler, and read inside the queued
    /// dispatcher work, so every access stays on the UI thread.
    /// </summary>
    private Brush brush;
    private void DebouncedEvent(object state)
    {
        // This runs on a thread-pool thread, not the UI thread, so the brush is read on the
        // dispatcher. Each stop becomes r, g, b from the
        // colour bytes and the stop offset in the fourth slot. A red stop at offset 0.25 becomes
        // (255, 0, 0, 0.25); colour alpha is not kept.
        // RaiseChanged is queued to the dispatcher because listeners touch WPF objects. The node
        // property is written first in the same queued work, so listeners see the new gradient.
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            List<Float4> list = (brush as LinearGradientBrush).GradientStops.Select((GradientStop stop) => new Float4(stop.Color.R, stop.Color.G, stop.Color.B, (float)stop.Offset)).ToList();
            Property.SetValue(Node, list);
            RaiseChanged();
        }));
    }
}
