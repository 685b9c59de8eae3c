/*
 * Builds a WPF property panel for a layer: a scrollable list of image tiles, followed by sliders,
 * check boxes and combo boxes bound two-way to the layer's parameters. Generate rebuilds the whole
 * panel, and the favorites menu actions call it again after they change state. Selecting a tile
 * writes its image number into the "Index" parameter. Every control change calls
 * Layer.UpdateParametersAndRefresh and then OnUpdate, which restarts a 500 ms one-shot timer so
 * that a burst of edits raises Update once, on the dispatcher. Dispose clears bindings, stops the
 * timer and detaches handlers.
 */
#nullable disable
#pragma warning disable CS1591, CS0419
extern alias GaeaEngine;
using GaeaEngine::Gaea.Engine.Core.Layer;
using GaeaEngine::Gaea.Engine.Core.Parameters;
using GaeaEngine::Gaea.UI.Controls;
using Microsoft.VisualBasic;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ParamaterType = GaeaEngine::Gaea.Engine.Core.Parameters.ParamaterType;
using Timer = System.Timers.Timer;

namespace Gaea.UI.Editors;

public class VegetationEditor : StackPanel, IPropertyEditor, IDisposable
{
    private string undoReason;

    /// <summary>
    /// One converter instance serves every IsVisible binding, turning a parameter's true or false
    /// into Visible or Collapsed.
    /// </summary>
    public BooleanToVisibilityConverter Bvc = new BooleanToVisibilityConverter();

    internal LayerBase layer;

    private ListBox l;

    public MenuItem mnuShowFav = new MenuItem
    {
        Header = "Show Favorites",
        IsCheckable = true
    };

    /// <summary>
    /// Kept across Generate calls, so the favorites filter stays on after a rebuild until the user
    /// unchecks it or the favorites set becomes empty.
    /// </summary>
    public bool ShowFavs;

    /// <summary>
    /// AutoReset is false, so each Start gives at most one Elapsed; OnUpdate restarts it to
    /// debounce edits.
    /// </summary>
    private Timer updateTimer = new Timer(500.0)
    {
        AutoReset = false
    };

    public string UndoReason
    {
        get
        {
            return this.undoReason;
        }
        set
        {
            this.undoReason = value;
        }
    }

    public ParamList Parameters { get; set; }

    public LayerBase Layer { get; set; }

    public void Closing()
    {
    }

    public event UpdateHandler Update;

    public void Generate()
    {
        // The menu and its items are static and shared, so they are cleared and re-added on each
        // rebuild instead of accumulating duplicates.
        Children.Clear();
        ctxSatMap.Items.Clear();
        ctxSatMap.Items.Add(mnuFav);
        ctxSatMap.Items.Add(mnuShowFav);

        // Removing before adding keeps exactly one subscription per handler, however often
        // Generate runs.
        mnuFav.Click -= MnuFav_Click;
        mnuFav.Click += MnuFav_Click;
        mnuShowFav.Click -= MnuShowFav_Click;
        mnuShowFav.Click += MnuShowFav_Click;


        updateTimer.Elapsed -= UpdateTimer_Elapsed;
        updateTimer.Elapsed += UpdateTimer_Elapsed;

        // With no parameters only a notice is shown, but the menu and timer handlers above are
        // already attached.
        if (Parameters == null || Parameters.Count == 0)
        {
            Children.Add(new TextBlock
            {
                Text = "This node does not have any properties."
            });
            return;
        }

        var expander = new Expander
        {
            Header = @"Vegetation Maps",
            IsExpanded = true,
            Tag = "noline"
        };
        var stackPanel = new StackPanel();
        expander.Content = stackPanel;
        // stackPanel2 is the panel that receives the next controls; each new section below
        // replaces it, so later parameters go into the newest section.
        Panel stackPanel2 = stackPanel;
        Children.Add(expander);



        VerticalAlignment = VerticalAlignment.Top;

        // Prepares the image set that PopulateSatMaps later reads with the same argument.
        ShaderHelpers.EnsureImages(2);
        l = new ListBox
        {
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            Height = 400,
            Margin = new Thickness(0.0, 0.0, 0.0, 24.0)
        };
        // Turning off content scrolling makes the list scroll by pixels rather than by whole
        // tiles.
        ScrollViewer.SetCanContentScroll(l, false);
        // Fills the list and restores its selection before the list joins the visual tree.
        ValidateListandLoad();
        stackPanel2.Children.Add(l);
        l.ScrollIntoView(l.SelectedItem);

        // A section named after the layer is added only when layers exist and no parameter has the
        // Title type; this dereferences Layer, so it must be set by then.
        if ((LayerContext.Current.Layers.Any() && Parameters != null) && Parameters.All(p => !(p.Type == ParamaterType.Title)))
        {
            var expander3 = new Expander
            {
                Header = Layer.Name,
                IsExpanded = true
            };
            var stackPanel3 = new StackPanel();
            expander3.Content = stackPanel3;
            stackPanel2 = stackPanel3;
            Children.Add(expander3);
        }

        // The first parameter gets no control in this loop.
        foreach (Parameter parameter in Parameters.Skip(1))
        {
            // A PTitle starts a new collapsible section whose expanded state is bound two-way to
            // the parameter's IsOpen, so it survives a rebuild.
            if (parameter is PTitle)
            {
                var expander4 = new Expander
                {
                    Header = parameter.Name.ToUpper(),
                    DataContext = parameter
                };
                expander4.SetBinding(Expander.IsExpandedProperty, new Binding("IsOpen")
                {
                    Mode = BindingMode.TwoWay
                });
                var stackPanel4 = new StackPanel();
                expander4.Content = stackPanel4;
                stackPanel2 = stackPanel4;
                Children.Add(expander4);

                // A PTitle of Title type only opens a section; any other parameter, including a
                // PTitle of another type, goes on to the switch.
                if (parameter.Type == ParamaterType.Title) continue;
            }

            // Types not listed here get no control.
            switch (parameter.Type)
            {
                case ParamaterType.Double:
                case ParamaterType.Int:
                    stackPanel2.Children.Add(BindSlider(parameter));
                    break;
                case ParamaterType.Boolean:
                    stackPanel2.Children.Add(BindToggle(parameter as PBoolean));
                    break;
                case ParamaterType.Choice:
                    stackPanel2.Children.Add(BindCombo(parameter as PChoice));
                    break;
                // A non-PTitle parameter of Title type becomes a large heading inside the current
                // section.
                case ParamaterType.Title:
                    stackPanel2.Children.Add(new TextBlock
                    {
                        Text = parameter.Name,
                        FontSize = 26.0,
                        FontWeight = FontWeights.Light,
                        FontFamily = (FontFamily)FindResource("UIFont"),
                        Margin = new Thickness(0.0, 24.0, 0.0, 0.0)
                    });
                    break;
            }
        }
    }

    public void Dispose()
    {
        // Bindings are cleared while Children still holds the controls; clearing Children first
        // would leave nothing to unbind.
        UnbindAll();
        updateTimer.Stop();
        updateTimer.Elapsed -= UpdateTimer_Elapsed;
        mnuFav.Click -= MnuFav_Click;
        Children.Clear();
        Layer = null;
    }

    private void MnuShowFav_Click(object sender, RoutedEventArgs e)
    {
        // Rebuilds the panel so the tile list applies or drops the favorites filter.
        ShowFavs = mnuShowFav.IsChecked;
        Generate();
    }

    private void MnuFav_Click(object sender, RoutedEventArgs e)
    {
        // currentSatMapItem was set by L_ContextMenuOpening when the menu opened, so this toggles
        // the tile the user right-clicked.
        if (GlobalUI.Preferences.SatMapFavorites.Contains(currentSatMapItem))
        {
            GlobalUI.Preferences.SatMapFavorites.Remove(currentSatMapItem);
        }
        else
        {
            GlobalUI.Preferences.SatMapFavorites.Add(currentSatMapItem);
        }

        Generate();
    }

    private void ValidateListandLoad()
    {
        // With no favorites, the filter is forced off and the menu unchecked, so the list is never
        // shown empty; for example ShowFavs true with zero favorites still shows every tile.
        if (GlobalUI.Preferences.SatMapFavorites.Count < 1)
        {
            ShowFavs = false;
            mnuShowFav.IsChecked = false;
            PopulateSatMaps(ShowFavs);

            return;
        }

        PopulateSatMaps(ShowFavs);
    }


    /// <summary>
    /// These members are static, so every editor instance shares one menu and one current tile
    /// number.
    /// </summary>
    public static ContextMenu ctxSatMap = new ContextMenu();
    public static MenuItem mnuFav = new MenuItem
    {
        Header = "Mark as favorite",
        IsCheckable = true
    };

    public static string currentSatMapItem = "";

    private static void L_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Content is the four-digit number string given to each tile in PopulateSatMaps.
        currentSatMapItem = (sender as ListBoxItem).Content.ToString();
        mnuFav.IsChecked = GlobalUI.Preferences.SatMapFavorites.Contains(currentSatMapItem);
    }

    private void PopulateSatMaps(bool showFavorites = false)
    {
        // Detached first so that clearing and refilling the items does not fire
        // L_SelectionChanged.
        l.SelectionChanged -= L_SelectionChanged;
        l.Items.Clear();
        var num = 0;
        Style style = (Style)l.FindResource("GradientListBoxItem");
        foreach (BitmapSource bitmapsource in ShaderHelpers.GetImages(2))
        {
            // num counts every image before the filter check, so a tile's name is its position in
            // GetImages; the eighth image is "0007" even when it is the only favorite listed.
            string nn = num.ToString("0000");

            num++;

            if (showFavorites && !GlobalUI.Preferences.SatMapFavorites.Contains(nn))
                continue;

            var item = new ListBoxItem
            {
                Background = new ImageBrush(bitmapsource)
                {
                    Stretch = Stretch.Fill
                },
                Content = nn,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8.0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Style = style
            };
            item.ContextMenuOpening += L_ContextMenuOpening;

            l.Items.Add(item);
        }

        if (Parameters != null)
        {
            // Selects the tile by its image number, since list positions differ from image
            // numbers when the favourites filter is on.
            string selectedName = Parameters.Get<PInt>("Index").Value.ToString("0000");
            // FirstOrDefault gives null when the selected tile is hidden by the filter, leaving
            // the list with no selection.
            l.SelectedItem = l.Items.Cast<ListBoxItem>().FirstOrDefault(i => (string)i.Content == selectedName);
        }

        // Subscribed after the selection is restored, so loading the list does not report a change
        // back to the layer.
        l.SelectionChanged += L_SelectionChanged;
    }

    private void L_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SmallStatus.Show(this,
            $"Vegetation Map value changed to : {(sender as ListBox).SelectedIndex} ");
        // The tile's number text is parsed back into this parameter below.
        var pint = Parameters.Get<PInt>("Index");
        (sender as ListBox).ScrollIntoView((sender as ListBox).SelectedItem);
        // Writes the selected tile's image number back, which stays correct with the favourites
        // filter on.
        if (l.SelectedItem is ListBoxItem selectedItem)
        {
            // For example the content "0007" parses to 7.
            pint.Value = int.Parse(selectedItem.Content.ToString());
        }

        // The layer is refreshed immediately; the Update event follows later through the debounce
        // timer.
        Layer.UpdateParametersAndRefresh(pint);
        OnUpdate();
    }


    /// <summary>
    /// Only direct Children are visited, which are the sections and text blocks added by Generate.
    /// </summary>
    private void UnbindAll()
    {
        foreach (DependencyObject o in Children)
        {
            Unbind(o);
        }

        BindingOperations.ClearAllBindings(this);
    }

    /// <summary>
    /// The checks compare exact runtime types, so an object of a derived type reaches only the
    /// final ClearAllBindings.
    /// </summary>
    private static void Unbind(DependencyObject o)
    {
        if (o.GetType() == typeof(FrameworkElement))
        {
            (o as FrameworkElement).DataContext = null;
        }

        if (o.GetType() == typeof(SliderX))
        {
            var sliderX = o as SliderX;
            // The slider's increment and decrement buttons carry their own bindings, which are
            // cleared separately.
            BindingOperations.ClearAllBindings(sliderX.IncrementButton);
            BindingOperations.ClearAllBindings(sliderX.DecrementButton);
        }

        if (o.GetType() == typeof(ComboBox))
        {
            (o as ComboBox).ItemsSource = null;
        }

        BindingOperations.ClearAllBindings(o);
    }

    /// <summary>
    /// The slider binds two-way to the parameter's Value and takes its range and step from PDouble
    /// for Double parameters, otherwise from PInt.
    /// </summary>
    private SliderX BindSlider(Parameter param)
    {
        var sliderX = ControlFactory.Slider();
        sliderX.Label = param.Name;
        sliderX.DataContext = param;
        sliderX.replaceAngleText = param.replaceAngleText;
        sliderX.Combo = true;
        if (param.Foreground != null)
        {
            sliderX.Foreground = param.Foreground;
        }

        sliderX.SetBinding(SliderX.ValueProperty, new Binding("Value")
        {
            Mode = BindingMode.TwoWay
        });
        if (param.Type == ParamaterType.Double)
        {
            var pdouble = param as PDouble;
            sliderX.Maximum = pdouble.Maximum;
            sliderX.Minimum = pdouble.Minimum;
            sliderX.Step = pdouble.Step;
        }
        else
        {
            var pint = param as PInt;
            sliderX.Maximum = pint.Maximum;
            sliderX.Minimum = pint.Minimum;
            sliderX.Step = pint.Step;
        }

        sliderX.BindControl(false);
        sliderX.SetBinding(UIElement.VisibilityProperty, new Binding("IsVisible")
        {
            Converter = Bvc
        });
        sliderX.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled"));
        // The handler captures param, so each slider refreshes the layer with its own parameter.
        sliderX.ValueChanged += delegate(object sender, string reason)
        {
            SmallStatus.Show(this, reason);
            Layer.UpdateParametersAndRefresh(param);
            OnUpdate();
        };
        return sliderX;
    }

    private CheckBox BindToggle(PBoolean param)
    {
        // IsChecked is seeded from the value and then bound two-way, so later changes on either
        // side stay in step.
        var checkBox = new CheckBox
        {
            DataContext = param,
            Style = (Style)FindResource("OptionCheckBox"),
            Content = param.Name,
            Margin = new Thickness(2.0, 0.0, 0.0, 8.0),
            IsChecked = param.Value
        };
        checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Value")
        {
            Mode = BindingMode.TwoWay
        });
        checkBox.SetBinding(UIElement.VisibilityProperty, new Binding("IsVisible")
        {
            Converter = Bvc
        });
        checkBox.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled"));
        checkBox.Checked += delegate
        {
            SmallStatus.Show(this, param.Name + " Checked");
            Layer.UpdateParametersAndRefresh(param);
            OnUpdate();
        };
        // Like Checked, this path calls UpdateParametersAndRefresh.
        checkBox.Unchecked += delegate
        {
            SmallStatus.Show(this, param.Name + " Unchecked");
            Layer.UpdateParametersAndRefresh(param);
            OnUpdate();
        };
        return checkBox;
    }

    private ComboBox BindCombo(PChoice pChoice)
    {
        // SelectedIndex is seeded from Index, while the two-way binding below ties the selection
        // to the parameter's Value.
        var comboBox = new ComboBox
        {
            DataContext = pChoice,
            ItemsSource = pChoice.Choices,
            SelectedIndex = pChoice.Index,
            Style = (Style)FindResource("LiteComboBox")
        };
        comboBox.Tag = pChoice.Name;
        comboBox.SetBinding(Selector.SelectedIndexProperty, new Binding("Value")
        {
            Mode = BindingMode.TwoWay
        });
        comboBox.SetBinding(UIElement.VisibilityProperty, new Binding("IsVisible")
        {
            Converter = Bvc
        });
        comboBox.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled"));
        // After the layer refresh, the tile list is rebuilt with the current filter;
        // PopulateSatMaps detaches its own selection handler, so the rebuild does not write Index.
        comboBox.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e)
        {
            string text = pChoice.Name;
            SmallStatus.Show(this, $"{text} value changed to {comboBox.SelectedValue}");
            Layer.UpdateParametersAndRefresh(pChoice);
            PopulateSatMaps(ShowFavs);
            OnUpdate();
        };
        return comboBox;
    }

    /// <summary>
    /// Stop then Start restarts the 500 ms delay: edits at 0, 200 and 400 ms raise a single Update
    /// at about 900 ms.
    /// </summary>
    protected virtual void OnUpdate(bool softupdate = false)
    {
        updateTimer.Stop();
        updateTimer.Start();
    }

    /// <summary>
    /// Elapsed runs on a thread-pool thread, so Update is queued onto the UI thread at Render
    /// priority.
    /// </summary>
    private void UpdateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            Update(false);
        }));
    }

    /// <summary>
    /// Raises Update at once, without going through the timer.
    /// </summary>
    private void RaiseUpdate()
    {
        Update(false);
    }
}
