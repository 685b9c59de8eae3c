/*
 * Builds a property panel for a layer by turning each parameter of its ParamList into a bound WPF
 * control, grouped under expanders at each title parameter. Generate clears and rebuilds the
 * children, with BeforeGeneration and AfterGeneration hooks around the build, and the Bind*
 * helpers create each control with bindings to its parameter plus change handlers. Most handlers
 * call PropertyChanged, mark the changed parameter on the layer and restart a one-shot timer, so a
 * burst of edits ends in a single OnUpdate, which raises the Update event on the UI thread.
 * Dispose sets an unloading flag that turns later updates into no-ops, then clears bindings and
 * children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Gaea.Core;
using Gaea.Core.Types;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Runtime;
using Gaea.UI.Controls;
using Gaea.UI.Common;
using System.Windows.Input;
using Gaea.Engine.Core.Common;
using System.Globalization;
using System.Timers;

namespace Gaea.UI.Editors
{
	/// <summary>
	/// Subclasses customise through the virtual hooks and Bind* overrides; setting CustomControls
	/// only suppresses the automatic wrapper expander, and parameters are still built.
	/// </summary>
	public class EditorBase : 
		StackPanel, 
		IEditor,
		IDisposable
	{
		/// <summary>
		/// Guards attaching the timer's Elapsed handler so repeated Generate calls add it once.
		/// </summary>
		private bool init;

		/// <summary>
		/// Shared converter for the Visibility bindings of most controls; title expanders create
		/// their own.
		/// </summary>
		internal BooleanToVisibilityConverter Bvc = new BooleanToVisibilityConverter();

		/// <summary>
		/// Fade-in lasts twice the base duration, 200 ms + 200 ms = 400 ms, from transparent to
		/// opaque.
		/// </summary>
		private DoubleAnimation opacity = new DoubleAnimation(0.0, 1.0, EditorBase.animationDuration.Add(EditorBase.animationDuration));

		/// <summary>
		/// Set by Dispose; OnUpdate returns early while it is true, so timer callbacks queued
		/// before disposal raise nothing.
		/// </summary>
		private bool isUnloading;

		/// <summary>
		/// One-shot debounce timer: 50 ms when the preview resolution is 512, otherwise 500 ms,
		/// read once when the field is initialised. Each edit calls Stop then Start, restarting the
		/// interval, so three slider moves 100 ms apart at 500 ms give one update 500 ms after the
		/// last. Elapsed fires off the UI thread, hence the dispatcher hop in UpdateTimer_Elapsed.
		/// </summary>
		protected Timer updateTimer = new Timer((double)((GlobalSettings.PreviewResolution == 512 ? 50 : 500)))
		{
			AutoReset = false
		};

		/// <summary>
		/// Defaults to true, so Generate plays the fade-in only after a caller clears it.
		/// </summary>
		private bool dontAnimate = true;

		/// <summary>
		/// When true, the first title expander keeps its separator line even if it is the first
		/// parameter.
		/// </summary>
		private bool skipExpander;

		/// <summary>
		/// Names of parameters Generate leaves out; compared with Parameter.Name, not PropertyName.
		/// </summary>
		private string[] skipParams = new string[0];

		[NonSerialized]
		private ParamList param;

		private LayerBase layer;

		private string undoReason;

		private bool customControls = false;

		/// <summary>
		/// Container that new controls are added to; Generate resets it to this panel and moves it
		/// into each new expander.
		/// </summary>
		protected Panel panel;

		/// <summary>
		/// Seeded from the layer name in Generate, so a given layer draws the same slider colours
		/// on each rebuild.
		/// </summary>
		protected Random r;

		/// <summary>
		/// Colour indices already given to sliders in the current build; Generate resets it.
		/// </summary>
		protected List<int> usedColors = new List<int>();

		/// <summary>
		/// Fixed en-US culture so slider labels are title-cased the same way whatever the user's
		/// culture.
		/// </summary>
		protected TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;

		private static Duration animationDuration = new Duration(new TimeSpan(0, 0, 0, 0, 200));

		public bool DontAnimate
		{
			get
			{
				return this.dontAnimate;
			}
			set
			{
				this.dontAnimate = value;
			}
		}

		public bool SkipExpander
		{
			get
			{
				return this.skipExpander;
			}
			set
			{
				this.skipExpander = value;
			}
		}

		public string[] SkipParameters
		{
			get
			{
				return this.skipParams;
			}
			set
			{
				this.skipParams = value;
			}
		}

		public ParamList Parameters
		{
			get
			{
				return this.param;
			}
			set
			{
				this.param = value;
			}
		}

		public LayerBase Layer
		{
			get
			{
				return this.layer;
			}
			set
			{
				this.layer = value;
			}
		}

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

		protected bool CustomControls
		{
			get
			{
				return this.customControls;
			}
			set
			{
				this.customControls = value;
			}
		}

		/// <summary>
		/// Raised by OnUpdate with the soft-update flag it was given.
		/// </summary>
		public event Update Update;

		/// <summary>
		/// BeforeGeneration runs after the children are cleared and the colour state reset;
		/// AfterGeneration runs only when Parameters is non-null and non-empty, even if every
		/// parameter is skipped.
		/// </summary>
		public void Generate()
		{
			// Dispatcher processing is suspended while the tree is rebuilt, so queued dispatcher
			// work does not run against a half-built panel.
			using (Dispatcher.CurrentDispatcher.DisableProcessing())
			{
				if (!this.DontAnimate)
				{
					base.BeginAnimation(UIElement.OpacityProperty, this.opacity);
				}
				base.Children.Clear();
				this.panel = this;
				this.r = new Random(this.ColorSeed());
				this.usedColors = new List<int>();
				base.VerticalAlignment = VerticalAlignment.Top;
				this.BeforeGeneration();
				// A wrapper expander titled with the layer name is added when there are no title
				// parameters, or when the only title is named "Parallel Processing". It needs at
				// least one global layer and a non-null Parameters list, and it reads Layer.Name.
				if (!this.CustomControls && GlobalSettings.Layers.Any<LayerBase>() && this.Parameters != null)
				{
					if (this.Parameters.All((Parameter p) => p.ParamaterType != ParamaterType.Title) || (this.Parameters.Count((Parameter p) => p.ParamaterType == ParamaterType.Title) == 1 && this.Parameters.First((Parameter p) => p.ParamaterType == ParamaterType.Title).Name == "Parallel Processing"))
					{
						Expander expander = new Expander
						{
							Header = this.Layer.Name,
							IsExpanded = true,
							Tag = "noline"
						};
						StackPanel stackPanel = new StackPanel();
						expander.Content = stackPanel;
						// Following controls go into the wrapper until a title parameter moves the
						// panel again.
						this.panel = stackPanel;
						base.Children.Add(expander);
					}
				}
				// With no parameters a placeholder text is shown, except for export layers, which
				// get an empty panel.
				if (this.Parameters == null || this.Parameters.Count == 0)
				{
					if (!this.Layer.IsExport)
					{
						TextBlock textBlock = new TextBlock();
						textBlock.Text = "This node does not have any properties.";
						textBlock.Margin = new Thickness(24.0);
						this.panel.Children.Add(textBlock);
					}
				}
				else
				{
					IEnumerable<Parameter> parameters = from t in this.Parameters
					where !this.SkipParameters.Contains(t.Name)
					select t;
					foreach (Parameter parameter in parameters)
					{
						// Each PTitle starts a new expander added at the top level, not inside the
						// current panel, and it becomes the target for the parameters after it.
						// Its open state binds two-way to IsOpen and its visibility to IsVisible.
						if (parameter is PTitle)
						{
							Expander expander = new Expander();
							expander.Header = parameter.Name.ToUpper();
							expander.DataContext = parameter;
							// Compares against the first entry of the unfiltered list, so only a
							// title that is the very first parameter loses its separator line, and
							// only when SkipExpander is false.
							if (this.Parameters[0] == parameter && !this.SkipExpander)
							{
								expander.Tag = "noline";
							}
							expander.SetBinding(Expander.IsExpandedProperty, new Binding("IsOpen")
							{
								Mode = BindingMode.TwoWay
							});
							expander.SetBinding(FrameworkElement.VisibilityProperty, new Binding("IsVisible")
							{
								Converter = new BooleanToVisibilityConverter()
							});
							StackPanel stackPanel2 = new StackPanel();
							expander.Content = stackPanel2;
							this.panel = stackPanel2;
							base.Children.Add(expander);
							// A plain Title stops here; a PTitle whose type is something else also
							// gets its own control below, as the first item inside its expander.
							if (parameter.ParamaterType == ParamaterType.Title)
							{
								continue;
							}
						}
						// A thin separator goes in before parameters that ask for extra space.
						if (parameter.ExtraBeforeSpace)
						{
							this.panel.Children.Add(new Border
							{
								Height = 1.0,
								Opacity = 0.5,
								HorizontalAlignment = HorizontalAlignment.Stretch,
								Background = (Brush)FindResource("DarkerBG"),
								Margin = new Thickness(4.0, 8.0, 4.0, 16.0)
							});
						}
						ParamaterType paramaterType = parameter.ParamaterType;
						// Parameter types without a case here produce no control.
						switch (paramaterType)
						{
						case ParamaterType.Int:
						case ParamaterType.Double:
							SliderX sliderX = this.BindSlider(parameter);
							this.panel.Children.Add(sliderX);
							break;
						case ParamaterType.Boolean:
							this.panel.Children.Add(this.BindToggle(parameter as PBoolean));
							break;
						case ParamaterType.Color:
							this.panel.Children.Add(this.BindColor(parameter as PColor));
							break;
						case ParamaterType.Choice:
							this.panel.Children.Add(this.BindCombo(parameter as PChoice));
							break;
						case ParamaterType.Guid:
							// Passes this layer's position in the global list so that only earlier
							// layers are offered.
							this.panel.Children.Add(this.BindGuid(parameter as PGuid, GlobalSettings.Layers.IndexOf(this.Layer)));
							break;
						case ParamaterType.String:
						{
							PString pString = parameter as PString;
							// IsAlternate chooses a file picker over a plain text box.
							this.panel.Children.Add(pString.IsAlternate ? this.BindFileInput(pString) : this.BindTextbox(pString));
							break;
						}
						case ParamaterType.Range:
							this.panel.Children.Add(this.BindRange(parameter as PRange));
							break;
						case ParamaterType.Curve:
							this.panel.Children.Add(this.BindCurve(parameter as PCurve));
							break;
						}
					}
					this.AfterGeneration();
					// The timer handler is attached once per instance, and only after a build that
					// had parameters.
					if (!this.init)
					{
						this.updateTimer.Elapsed += new ElapsedEventHandler(this.UpdateTimer_Elapsed);
						this.init = true;
					}
				}
			}
		}

		/// <summary>
		/// Flags unloading first, so a pending timer tick or handler reaches OnUpdate without
		/// raising Update, then removes bindings and all children.
		/// </summary>
		public void Dispose()
		{
			this.isUnloading = true;
			this.UnbindAll();
			base.Children.Clear();
		}

		public virtual void Ingest(string msg)
		{
		}

		public virtual void Closing()
		{
		}

		public virtual void BeforeUpdate()
		{
		}

		public virtual void BeforeGeneration()
		{
		}

		public virtual void AfterGeneration()
		{
		}

		/// <summary>
		/// Sums the character codes of the layer name, so "Ab" gives 65 + 98 = 163; a missing layer
		/// or any exception yields 256.
		/// </summary>
		private int ColorSeed()
		{
			if (this.Layer == null)
			{
				return 256;
			}
			int result;
			try
			{
				result = this.Layer.Name.ToCharArray().Sum((char c) => Convert.ToInt32(c));
			}
			catch (Exception)
			{
				result = 256;
			}
			return result;
		}

		private bool IsNotSkipped(Parameter t)
		{
			return !this.SkipParameters.Contains(t.Name);
		}

		private void TriggerUpdate()
		{
			this.OnUpdate(false);
		}

		/// <summary>
		/// Hook for subclasses to release their own bindings or handlers on each top-level child
		/// during Dispose.
		/// </summary>
		protected virtual void CustomUnbinding(DependencyObject o)
		{
		}

		/// <summary>
		/// Visits the direct children of this panel, then clears the bindings set on the panel
		/// itself.
		/// </summary>
		private void UnbindAll()
		{
			foreach (DependencyObject o in base.Children)
			{
				this.Unbind(o);
			}
			BindingOperations.ClearAllBindings(this);
		}

		private void Unbind(DependencyObject o)
		{
			// These checks compare exact runtime types rather than testing inheritance, so each
			// branch applies only to objects of exactly that class.
			if (o.GetType() == typeof(FrameworkElement))
			{
				(o as FrameworkElement).DataContext = null;
			}
			// Detaches the inner textbox and slider bindings and the value handler, so the slider
			// stops writing to its parameter.
			if (o.GetType() == typeof(SliderX))
			{
				SliderX sliderX = o as SliderX;
				BindingOperations.ClearAllBindings(sliderX.textbox);
				BindingOperations.ClearAllBindings(sliderX.slider);
				sliderX.ValueChanged -= this.Slider_ValueChanged;
			}
			BindingOperations.ClearAllBindings(o);
			this.CustomUnbinding(o);
		}

		/// <summary>
		/// Runs on a timer thread, so the update is queued to this control's dispatcher at Render
		/// priority before any UI is touched or Update is raised.
		/// </summary>
		internal void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			base.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(delegate()
			{
				this.OnUpdate(false);
			}));
		}

		/// <summary>
		/// Does nothing once Dispose has started; otherwise runs BeforeUpdate, then raises Update.
		/// The handler is copied to a local so that an unsubscribe between the check and the call
		/// cannot leave a null delegate.
		/// </summary>
		public virtual void OnUpdate(bool softupdate = false)
		{
			if (this.isUnloading)
			{
				return;
			}
			this.BeforeUpdate();
			Update update = this.Update;
			if (update != null)
			{
				update(softupdate);
			}
		}

		private UIElement BindCurve(PCurve param)
		{
			// An empty curve is seeded with the identity line from (0,0) to (1,1), so the control
			// has two end points to edit; this writes to the parameter itself.
			if (param.CurvePoints.Count == 0)
			{
				param.CurvePoints = new List<CurvePoint>
				{
					new CurvePoint(0f, 0f),
					new CurvePoint(1f, 1f)
				};
			}
			CurveSlider curveSlider = new CurveSlider();
			curveSlider.Param = param;
			curveSlider.MinHeight = 64.0;
			// Curve edits restart the debounce timer but do not mark the parameter on the layer.
			curveSlider.ValueChanged += new CurveSlider.OnValueChangedHandler(this.CurveSlider_ValueChanged);
			return curveSlider;
		}

		/// <summary>
		/// Range bounds are copied once, and the two handles bind two-way to ValueA and ValueB;
		/// changes update immediately instead of going through the timer.
		/// </summary>
		protected virtual UIElement BindRange(PRange param)
		{
			RangeSlider rangeSlider = new RangeSlider();
			rangeSlider.PropertyName = param.PropertyName;
			rangeSlider.RangeMax = param.ValueMax;
			rangeSlider.Snap = false;
			rangeSlider.RangeMin = param.ValueMin;
			rangeSlider.DataContext = param;
			rangeSlider.SetBinding(RangeSlider.ValueAProperty, new Binding("ValueA")
			{
				Mode = BindingMode.TwoWay
			});
			rangeSlider.SetBinding(RangeSlider.ValueBProperty, new Binding("ValueB")
			{
				Mode = BindingMode.TwoWay
			});
			rangeSlider.SetBinding(FrameworkElement.VisibilityProperty, new Binding("IsVisible")
			{
				Converter = this.Bvc
			});
			rangeSlider.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled"));
			rangeSlider.ValueChanged += new RangeSlider.OnValueChangedHandler(this.D_ValueChanged);
			return rangeSlider;
		}

		/// <summary>
		/// Serves both Int and Double parameters; the cast further down treats anything that is not
		/// Double as PInt.
		/// </summary>
		protected virtual SliderX BindSlider(Parameter param)
		{
			SliderX sliderX = new SliderX();
			sliderX.DataContext = param;
			sliderX.DecimalPlaces = param.DecimalPlaces;
			sliderX.Height = 26.0;
			sliderX.Opacity = 1.0;
			sliderX.Extended = param.Extended;
			sliderX.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
			sliderX.PropertyName = this.textInfo.ToTitleCase(param.PropertyName);
			if (param.COLOR != null)
			{
				sliderX.Foreground = param.COLOR;
			}
			else
			{
				// Without an explicit colour, a palette index is drawn from 0–24, then redrawn
				// from 0–28 up to 20 times while it is already used; after 20 tries a repeat is
				// accepted.
				int num = this.r.Next(0, 25);
				int num2 = 0;
				while (this.usedColors.Contains(num) && num2 < 20)
				{
					num = this.r.Next(0, 29);
					num2++;
				}
				sliderX.Foreground = ExtensionsColor.GetBrush((SliderColors)num);
				this.usedColors.Add(num);
			}
			sliderX.SetBinding(SliderX.ValueProperty, new Binding("Value")
			{
				Mode = BindingMode.TwoWay,
				NotifyOnSourceUpdated = true,
				NotifyOnTargetUpdated = true
			});
			// The range is set and the value pushed directly from the typed parameter; Int values
			// are widened to double.
			if (param.ParamaterType == ParamaterType.Double)
			{
				PDouble pDouble = param as PDouble;
				sliderX.MaxValue = pDouble.MaxValue;
				sliderX.MinValue = pDouble.MinValue;
				sliderX.Value = pDouble.Value;
			}
			else
			{
				PInt pInt = param as PInt;
				sliderX.MaxValue = (double)pInt.MaxValue;
				sliderX.MinValue = (double)pInt.MinValue;
				sliderX.Value = (double)pInt.Value;
			}
			sliderX.SetDisableScale(false);
			// The enabled state follows IsVisible, so a hidden parameter shows as a disabled
			// slider rather than collapsing.
			sliderX.IsEnabled = param.IsVisible;
			sliderX.SetBinding(UIElement.IsEnabledProperty, new Binding("IsVisible"));
			sliderX.ValueChanged += new SliderX.ValueChangedHandler(this.Slider_ValueChanged);
			// The slider's pointer button enters or leaves value-picking mode, marking its
			// parameter on the layer first.
			sliderX.PointerToggled += new EventHandler(this.Slider_TogglePicking);
			return sliderX;
		}

		private void Slider_TogglePicking(object sender, EventArgs e)
		{
			this.Layer.Mark((sender as SliderX).DataContext as Parameter);
			this.TogglePicking();
		}

		/// <summary>
		/// Flips GlobalUI.IsPicking. Turning it off restores the default cursor. Turning it on
		/// needs a layer, sets a cross cursor and loads the layer's "Output" channel into
		/// PickerPreview, resampled to 512 when the global size is larger, so a 2048 map is
		/// previewed at 512.
		/// </summary>
		private void TogglePicking()
		{
			if (GlobalUI.IsPicking)
			{
				StatusMessage.Show(GlobalUI.PickerMessageToken);
				GlobalUI.IsPicking = false;
				Mouse.OverrideCursor = null;
				return;
			}
			if (this.Layer == null)
			{
				return;
			}
			GlobalUI.IsPicking = true;
			Mouse.OverrideCursor = Cursors.Cross;
			float[] array = ChannelUtile.getChannel(NodeUtil.FindPort(NodeUtil.GetPorts(this.Layer), "Output").ChannelId);
			if (GlobalSettings.Size > 512)
			{
				GlobalSettings.Resample(ref array, 512);
			}
			PickerPreview.SetImage(array);
			StatusMessage.Show(GlobalUI.PickerMessageToken);
			StatusMessage.Show(GlobalUI.PickerMessageToken);
		}

		/// <summary>
		/// Both Checked and Unchecked log the new state with the property name, mark the parameter
		/// when a layer is set and restart the timer.
		/// </summary>
		protected virtual CheckBox BindToggle(PBoolean param)
		{
			CheckBox checkBox = new CheckBox();
			checkBox.DataContext = param;
			checkBox.Style = (Style)base.FindResource("OptionCheckBox");
			checkBox.Content = param.PropertyName;
			checkBox.Margin = new Thickness(2.0, 0.0, 0.0, 8.0);
			checkBox.IsChecked = new bool?(param.Value);
			checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Value")
			{
				Mode = BindingMode.TwoWay
			});
			checkBox.SetBinding(FrameworkElement.VisibilityProperty, new Binding("IsVisible")
			{
				Converter = this.Bvc
			});
			checkBox.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled"));
			checkBox.Checked += delegate(object sender, RoutedEventArgs args)
			{
				this.PropertyChanged(param.PropertyName + " Checked");
				if (this.Layer != null)
				{
					this.Layer.Mark(param);
				}
				this.updateTimer.Stop();
				this.updateTimer.Start();
			};
			checkBox.Unchecked += delegate(object sender, RoutedEventArgs args)
			{
				this.PropertyChanged(param.PropertyName + " Unchecked");
				if (this.Layer != null)
				{
					this.Layer.Mark(param);
				}
				this.updateTimer.Stop();
				this.updateTimer.Start();
			};
			return checkBox;
		}

		protected virtual FrameworkElement BindCombo(PChoice pChoice)
		{
			// Clamps the stored index to the last option and writes it back, so Value 5 with 3
			// options becomes 2; with no options it becomes -1.
			pChoice.Value = Math.Min(pChoice.Value, pChoice.Options.Count - 1);
			// Non-alternate choices use a drop-down; alternate ones use the row of toggle buttons
			// built below.
			if (!pChoice.IsAlternate)
			{
				EditorComboBox comboBox = new EditorComboBox
				{
					DataContext = pChoice,
					ItemsSource = pChoice.Options,
					SelectedIndex = pChoice.Value
				};
				comboBox.Description = pChoice.Description;
				UIUtil.SetPropertyName(comboBox, pChoice.PropertyName);
				comboBox.SetBinding(Selector.SelectedIndexProperty, new Binding("Value")
				{
					Mode = BindingMode.TwoWay
				});
				comboBox.SetBinding(FrameworkElement.VisibilityProperty, new Binding("IsVisible")
				{
					Converter = this.Bvc
				});
				comboBox.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled"));
				comboBox.SelectionChanged += new SelectionChangedEventHandler(this.Cb_SelectionChanged);
				return comboBox;
			}
			// Four columns: the label at 0.45 star (at least 36 px), a 20 px gap, 0.55 star, and
			// 20 px; the button strip spans columns 1 to 3.
			Grid grid = new Grid
			{
				Margin = new Thickness(0.0, 0.0, 28.0, 16.0),
				DataContext = pChoice
			};
			grid.SetBinding(FrameworkElement.VisibilityProperty, new Binding("IsVisible")
			{
				Converter = this.Bvc
			});
			grid.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled"));
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(0.45, GridUnitType.Star),
				MinWidth = 36.0
			});
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(20.0)
			});
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(0.55, GridUnitType.Star)
			});
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(20.0)
			});
			TextBlock textBlock = new TextBlock
			{
				Text = pChoice.PropertyName,
				Margin = new Thickness(5.0, 0.0, 5.0, 0.0),
				Opacity = 0.66,
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid grid2 = new Grid
			{
				Margin = new Thickness(-1.0, 0.0, -1.0, 0.0)
			};
			grid.Children.Add(textBlock);
			grid.Children.Add(grid2);
			Grid.SetColumn(textBlock, 0);
			Grid.SetColumn(grid2, 1);
			Grid.SetColumnSpan(grid2, 3);
			for (int num2 = 0; num2 < pChoice.Options.Count; num2++)
			{
				grid2.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = new GridLength(1.0, GridUnitType.Star)
				});
			}
			// Extended choices shrink the last button to a fixed 36 px.
			if (pChoice.Extended)
			{
				grid2.ColumnDefinitions.Last<ColumnDefinition>().Width = new GridLength(36.0, GridUnitType.Pixel);
			}
			int num = 0;
			foreach (string current in pChoice.Options)
			{
				RadioButton radioButton = new RadioButton
				{
					Content = current,
					DataContext = pChoice,
					Tag = num,
					IsChecked = new bool?(pChoice.Value == num),
					Margin = new Thickness(-2.0, 0.0, 0.0, 0.0),
					HorizontalAlignment = HorizontalAlignment.Stretch
				};
				// The first button gets ToggleLeft, the last ToggleRight and the rest
				// ToggleMiddle; a single option gets ToggleLeft. Tag holds the index that Rb_Click
				// writes to Value.
				if (num == 0)
				{
					radioButton.Style = (Style)base.FindResource("ToggleLeft");
				}
				else if (num == pChoice.Options.Count - 1)
				{
					radioButton.Style = (Style)base.FindResource("ToggleRight");
				}
				else
				{
					radioButton.Style = (Style)base.FindResource("ToggleMiddle");
				}
				if (current == "!!")
				{
					radioButton.ToolTip = "Extreme (Use with caution!)";
				}
				Grid.SetColumn(radioButton, num);
				grid2.Children.Add(radioButton);
				radioButton.Click += new RoutedEventHandler(this.Rb_Click);
				num++;
			}
			return grid;
		}

		/// <summary>
		/// Lists only the layers before index in GlobalSettings.Layers, so an index of 0 or -1
		/// gives an empty list. The selection is not bound; Cb_SelectionChanged1 writes
		/// SelectedGuid.
		/// </summary>
		protected virtual UIElement BindGuid(PGuid pGuid, int index)
		{
			ComboBox comboBox = new ComboBox
			{
				DataContext = pGuid,
				Style = (Style)base.FindResource("LiteComboBox")
			};
			for (int num = 0; num < index; num++)
			{
				comboBox.Items.Add(new ComboBoxItem
				{
					Content = GlobalSettings.Layers[num].NodeName,
					Tag = GlobalSettings.Layers[num].Guid,
					IsSelected = (GlobalSettings.Layers[num].Guid == pGuid.SelectedGuid)
				});
			}
			UIUtil.SetPropertyName(comboBox, pGuid.PropertyName);
			comboBox.SetBinding(FrameworkElement.VisibilityProperty, new Binding("IsVisible")
			{
				Converter = this.Bvc
			});
			comboBox.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled"));
			comboBox.SelectionChanged += new SelectionChangedEventHandler(this.Cb_SelectionChanged1);
			return comboBox;
		}

		protected virtual SlimPicker BindColor(PColor pColor)
		{
			SlimPicker slimPicker = new SlimPicker();
			slimPicker.DataContext = pColor;
			slimPicker.SetBinding(FrameworkElement.VisibilityProperty, new Binding("IsVisible")
			{
				Converter = this.Bvc
			});
			slimPicker.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled"));
			slimPicker.ColorChanged += new Gaea.UI.Controls.ColorSlim.ColorPicker.ColorChangedHandler(this.C_ColorChanged);
			return slimPicker;
		}

		/// <summary>
		/// The text box is not bound to the parameter; Tb_TextChanged copies its text. The label
		/// column is 0.23 star with a 23 px minimum.
		/// </summary>
		private UIElement BindTextbox(PString pstr)
		{
			Grid grid = new Grid
			{
				Margin = new Thickness(0.0, 0.0, 5.0, 16.0),
				DataContext = pstr
			};
			grid.SetBinding(FrameworkElement.VisibilityProperty, new Binding("IsVisible")
			{
				Converter = this.Bvc
			});
			grid.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled"));
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(0.23, GridUnitType.Star),
				MinWidth = 23.0
			});
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			TextBlock textBlock = new TextBlock
			{
				Text = pstr.PropertyName,
				Margin = new Thickness(5.0, 0.0, 5.0, 0.0),
				Opacity = 0.66,
				VerticalAlignment = VerticalAlignment.Center
			};
			TextBox textBox = new TextBox
			{
				Text = pstr.Value,
				DataContext = pstr,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Style = (Style)base.FindResource("EditorTextBox")
			};
			textBox.TextChanged += new TextChangedEventHandler(this.Tb_TextChanged);
			grid.Children.Add(textBlock);
			grid.Children.Add(textBox);
			Grid.SetColumn(textBlock, 0);
			Grid.SetColumn(textBox, 1);
			return grid;
		}

		private void Tb_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox textBox = sender as TextBox;
			(textBox.DataContext as PString).Value = textBox.Text;
			this.updateTimer.Stop();
			this.updateTimer.Start();
		}

		/// <summary>
		/// An empty value shows "...". Height, opacity and margin come from IsVisible once at build
		/// time and are not bound, so later visibility changes affect only IsEnabled. Folder paths
		/// longer than 20 characters are passed through Finalise for display.
		/// </summary>
		protected virtual UIElement BindFileInput(PString pString)
		{
			FileButton filebutton = new FileButton();
			filebutton.PropertyName = pString.PropertyName;
			filebutton.Filename = (string.IsNullOrEmpty(pString.Value) ? "..." : pString.Value);
			filebutton.DataContext = pString;
			filebutton.OpenDialogType = pString.OpenType;
			filebutton.Height = (double)(pString.IsVisible ? 26 : 0);
			filebutton.Opacity = (double)(pString.IsVisible ? 1 : 0);
			filebutton.Margin = new Thickness(0.0, 0.0, 0.0, (double)(pString.IsVisible ? 8 : 0));
			if (!string.IsNullOrEmpty(pString.FileFilter))
			{
				filebutton.FileFilter = pString.FileFilter;
			}
			if (pString.OpenType == OpenDialogType.Folder)
			{
				filebutton.Filename = ((pString.Value.Length > 20) ? ExtensionsString.Finalise(pString.Value) : pString.Value);
			}
			filebutton.SetBinding(FileButton.FilenameProperty, new Binding("Value")
			{
				Mode = BindingMode.TwoWay
			});
			filebutton.SetBinding(UIElement.IsEnabledProperty, new Binding("IsVisible"));
			// File changes mark the layer with null and update immediately instead of going
			// through the timer.
			filebutton.FilenameChanged += delegate(object sender)
			{
				this.PropertyChanged(pString.PropertyName + " -> " + filebutton.Filename);
				if (this.Layer != null)
				{
					this.Layer.Mark(null);
				}
				this.OnUpdate(false);
			};
			return filebutton;
		}

		private void CurveSlider_ValueChanged(object sender, string reason)
		{
			this.PropertyChanged(reason);
			this.updateTimer.Stop();
			this.updateTimer.Start();
		}

		/// <summary>
		/// Logs the name and both values, such as "Height -&gt; 0.2::0.8", marks the range and
		/// updates at once.
		/// </summary>
		private void D_ValueChanged(object sender)
		{
			RangeSlider rangeSlider = sender as RangeSlider;
			string text = (rangeSlider.DataContext as PRange).PropertyName;
			this.PropertyChanged(string.Format("{0} -> {1}::{2}", text, rangeSlider.ValueA, rangeSlider.ValueB));
			if (this.Layer != null)
			{
				this.Layer.Mark(rangeSlider.DataContext as PRange);
			}
			this.OnUpdate(false);
		}

		/// <summary>
		/// Radio buttons are not bound; a click writes the button's index Tag into Value and
		/// ignores senders that are not radio buttons or have no PChoice context.
		/// </summary>
		private void Rb_Click(object sender, RoutedEventArgs e)
		{
			RadioButton radioButton = sender as RadioButton;
			if (radioButton != null)
			{
				PChoice pChoice = radioButton.DataContext as PChoice;
				if (pChoice != null)
				{
					pChoice.Value = (int)radioButton.Tag;
					this.PropertyChanged(pChoice.PropertyName + " changed");
					if (this.Layer != null)
					{
						this.Layer.Mark(pChoice);
					}
					this.updateTimer.Stop();
					this.updateTimer.Start();
				}
			}
		}

		/// <summary>
		/// Protected so that sliders built by subclasses can reuse it; the parameter marked is the
		/// sender's DataContext.
		/// </summary>
		protected void Slider_ValueChanged(object sender, string reason)
		{
			this.PropertyChanged(reason);
			if (this.Layer != null)
			{
				this.Layer.Mark((sender as FrameworkElement).DataContext as Parameter);
			}
			this.updateTimer.Stop();
			this.updateTimer.Start();
		}

		/// <summary>
		/// Logs the property name with the selected value, marks the choice and restarts the timer;
		/// the index itself reaches Value through the two-way binding.
		/// </summary>
		protected virtual void Cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ComboBox comboBox = sender as ComboBox;
			string text = (comboBox.DataContext as PChoice).PropertyName;
			this.PropertyChanged(string.Format("{0} -> {1}", text, comboBox.SelectedValue));
			if (this.Layer != null)
			{
				this.Layer.Mark(comboBox.DataContext as PChoice);
			}
			this.updateTimer.Stop();
			this.updateTimer.Start();
		}

		/// <summary>
		/// The selected index maps straight into GlobalSettings.Layers because BindGuid added items
		/// for layers 0 onward in list order; the layer is marked before SelectedGuid changes.
		/// </summary>
		private void Cb_SelectionChanged1(object sender, SelectionChangedEventArgs e)
		{
			ComboBox comboBox = sender as ComboBox;
			string text = (comboBox.DataContext as PGuid).PropertyName;
			this.PropertyChanged(string.Format("{0} -> {1}", text, comboBox.SelectedValue));
			if (this.Layer != null)
			{
				this.Layer.Mark(comboBox.DataContext as PGuid);
			}
			(comboBox.DataContext as PGuid).SelectedGuid = GlobalSettings.Layers[comboBox.SelectedIndex].Guid;
			this.updateTimer.Stop();
			this.updateTimer.Start();
		}

		/// <summary>
		/// The log text uses the string form of the PColor object itself.
		/// </summary>
		private void C_ColorChanged(object sender)
		{
			SlimPicker slimPicker = sender as SlimPicker;
			string text = (slimPicker.DataContext as PColor).PropertyName;
			this.PropertyChanged(string.Format("{0} -> {1}", text, slimPicker.DataContext as PColor));
			if (this.Layer != null)
			{
				this.Layer.Mark(slimPicker.DataContext as PColor);
			}
			this.updateTimer.Stop();
			this.updateTimer.Start();
		}
	}
}
