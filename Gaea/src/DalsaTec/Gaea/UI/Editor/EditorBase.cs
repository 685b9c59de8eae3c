/*
 * Builds the property editor for one node and rebuilds it from scratch whenever GenerateControls
 * runs. It clears the old controls and then takes one of three paths: Gate nodes get bake buttons,
 * baked nodes get restore buttons, and all other nodes get one control per shown property plus a
 * reorderable modifier list docked at the bottom. Control changes go through thread-pool debounce
 * timers, which hop back onto the dispatcher to raise Updated or ModifierUpdated. Finished builds
 * push NodeUpdated to every property control. The timers are created only by GenerateControls on
 * the parameter path, so UpdateEventFired and ModifierUpdateEventFired rely on that path having
 * run first.
 */
using GongSolutions.Wpf.DragDrop;
using Humanizer;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI.Editor.Adorners;
using DalsaTec.Gaea.UI.Editor.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Border = System.Windows.Controls.Border;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using DockPanel = System.Windows.Controls.DockPanel;
using Expander = System.Windows.Controls.Expander;
using GongDragDrop = GongSolutions.Wpf.DragDrop.DragDrop;
using Grid = System.Windows.Controls.Grid;
using ListBox = System.Windows.Controls.ListBox;
using Separator = System.Windows.Controls.Separator;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;

namespace DalsaTec.Gaea.UI.Editor;

public class EditorBase : DockPanel, IDropTarget
{
	private const double RightMargin = 4;
	private const double LeftMargin = 0;
	/// <summary>
	/// Read from the BottomMarginThick resource on each GenerateControls call and used as the
	/// bottom margin of every group panel.
	/// </summary>
	private double BottomMargin;

	/// <summary>
	/// The first timer debounces modifier edits and the second debounces property edits. Their
	/// callbacks run off the UI thread, so both marshal through the Dispatcher.
	/// </summary>
	private Timer debounceTimerModifiers;
	private Timer debounceTimer;
	private const int debounceInterval = 100;

	private Node node;
	private const string MenuIcon = "keyframe";
	/// <summary>
	/// Holds the property controls only; modifier controls are not added here. Build_Finished,
	/// UpdateVisibility, SoftRegenerate and Clear all iterate this list.
	/// </summary>
	private List<IEditorControl> currentControls = new();
	/// <summary>
	/// The panel that receives the next control; a Group attribute replaces it with a new
	/// expander's panel.
	/// </summary>
	private Panel currentPanel;
	/// <summary>
	/// Running index of created controls. j % 15 selects one of fifteen brush resources, so the
	/// sixteenth control (j = 15) reuses the first brush.
	/// </summary>
	private int j;
	private Thickness ControlThickness = new(0);
	/// <summary>
	/// Cycles 0, 1, 2 to choose the A, B or C palette.
	/// </summary>
	private int colorFlip = 0;
	private Style menuStyle;
	private bool disableAdvanced;
	/// <summary>
	/// The last control that raised Changed; the debounced callback consumes it and resets it to
	/// null.
	/// </summary>
	private IEditorControl temp;
	/// <summary>
	/// Null until CreateModifiers builds the list, which is why the key handlers check it first.
	/// </summary>
	private ListBox modList;
	private bool useAdaptiveDebounce = GaeaPreferences.AdaptiveDebounce;

	public EditorBase()
	{
	}

	public EditorBase(Node node)
	{
		Node = node;
	}

	public Node Node { get => node; set => node = value; }

	public bool DisableAdvanced { get => disableAdvanced; set => disableAdvanced = value; }

	public void GenerateControls()
	{
		BottomMargin = (double)TryFindResource("BottomMarginThick");
		menuStyle = (Style)TryFindResource("EditorMenuStyle");
		currentPanel = null;
		j = 0;
		// ColorSource nodes start one step further along the palette cycle, so their ungrouped
		// controls use the B palette.
		colorFlip = Node is ColorSource ? 1 : 0;

		// Dispatcher processing is suspended while the tree is torn down and rebuilt, so queued
		// work doesn't run against a half-built panel.
		using (Dispatcher.DisableProcessing())
		{
			Clear();

			// This needs to be set to null or it will interfere with Node Size calculations
			Node.ExplicitSizeCalculated = null;

			// Keeps the last docked child, such as the modifier list, from stretching into the
			// leftover space.
			LastChildFill = false;

			Node.RebuildProps();

			// Both early returns leave the using block and skip the event wiring and timer
			// creation below.
			if (Node is Gate)
			{
				CreateBakeNodeUI();
				return;
			}

			if (Node.staOV == StateOverride.Baked)
			{
				CreateBakedUI();
				return;
			}

			CreateParameters();
			CreateModifiers();

			// Change Visibility
			UpdateVisibility();
		}

		// Unsubscribing first keeps repeated GenerateControls calls from stacking App handlers;
		// both events route to the same method.
		App.BuildFinished -= Build_Finished;
		App.NodeBuildFinished -= Build_Finished;
		App.BuildFinished += Build_Finished;
		App.NodeBuildFinished += Build_Finished;
		// The timers are created disarmed (due time -1) and fire only when armed by the update
		// methods. They are created on the first call and reused by later calls.
		debounceTimerModifiers ??= new Timer(DebouncedModifierEvent, null, -1, -1);
		debounceTimer ??= new Timer(DebouncedEvent, null, -1, -1);
		KeyUp += EditorBase_KeyUp;
		KeyDown += EditorBase_KeyDown;
	}

	/// <summary>
	/// Holding Left Shift switches drag-and-drop off on the modifier list, and KeyUp switches it
	/// back on.
	/// </summary>
	private void EditorBase_KeyDown(object sender, KeyEventArgs e)
	{
		if (modList == null)
			return;

		if (e.Key == Key.LeftShift)
		{
			GongDragDrop.SetIsDragSource(modList, false);
			GongDragDrop.SetIsDropTarget(modList, false);
		}
	}

	private void EditorBase_KeyUp(object sender, KeyEventArgs e)
	{
		if (modList == null)
			return;

		if (e.Key == Key.LeftShift)
		{
			GongDragDrop.SetIsDragSource(modList, true);
			GongDragDrop.SetIsDropTarget(modList, true);
		}
	}

	/// <summary>
	/// Sends the name of the last changed property, or null, to every property control; the node
	/// and result arguments are not used.
	/// </summary>
	private void Build_Finished(Node node, BuildResult result, BuildContext buildContext)
	{
		foreach (IEditorControl control in currentControls)
			control.NodeUpdated(temp?.Property?.Name);
	}

	/// <summary>
	/// For Gate nodes: state None shows Bake, state Baked shows Unbake, and any other state leaves
	/// the expander empty. Each button sends its command through CommandExecuted with a null
	/// property.
	/// </summary>
	private void CreateBakeNodeUI()
	{
		var exp = new Expander
		{
			Header = "Bake",
			IsExpanded = true
		};
		currentPanel = new StackPanel { Margin = new Thickness(1, 1, 0, BottomMargin) };
		exp.Content = currentPanel;
		Children.Add(exp);
		SetDock(exp, Dock.Top);
		StateOverride staOV = Node.staOV;

		if (staOV == StateOverride.None)
		{
			Button button = new Button();
			button.Content = "Bake";
			button.Padding = new Thickness(4);
			button.Margin = new Thickness(40, 4, 40, 4);
			button.Click += (_, _) => RaiseCommandExecuted(Node, null, "bake");
			currentPanel.Children.Add(button);
			return;
		}

		if (staOV != StateOverride.Baked)
			return;

		Button unbakeButton = new Button();
		unbakeButton.Content = "Unbake";
		unbakeButton.Padding = new Thickness(4);
		unbakeButton.Margin = new Thickness(40, 4, 40, 4);
		unbakeButton.Click += (_, _) => RaiseCommandExecuted(Node, null, "unbake");
		currentPanel.Children.Add(unbakeButton);
	}

	/// <summary>
	/// Reached when staOV is Baked. The button then depends on Node.State: Baked shows Restore,
	/// anything else shows Save.
	/// </summary>
	private void CreateBakedUI()
	{
		var exp = new Expander
		{
			Header = "Restore",
			IsExpanded = true
		};
		currentPanel = new StackPanel { Margin = new Thickness(1, 1, 0, BottomMargin) };
		exp.Content = currentPanel;
		Children.Add(exp);
		SetDock(exp, Dock.Top);

		if (Node.State == StateOverride.Baked)
		{
			Button button = new Button();
			button.Content = "Restore";
			button.Padding = new Thickness(4);
			button.Margin = new Thickness(40, 4, 40, 4);

			button.Click += (_, _) => RaiseCommandExecuted(node: Node, null, "restore");
			currentPanel.Children.Add(button);
		}
		else
		{
			Button button1 = new Button();
			button1.Content = "Save";
			button1.Padding = new Thickness(4);
			button1.Margin = new Thickness(40, 4, 40, 4);

			button1.Click += (_, _) => RaiseCommandExecuted(Node, null, "save");
			currentPanel.Children.Add(button1);
		}
	}

	/// <summary>
	/// Walks the node's properties in the order NodeExtensions.GetProperties returns them.
	/// Separator and Group attributes shape the layout, and Hidden or Dev properties get no
	/// control.
	/// </summary>
	private void CreateParameters()
	{
		// When no help entry exists, nodeHelp stays null and no tooltips are set.
		Help.Help.NodeDocs.TryGetValue(Node.GetTypeCustom(), out NodeHelp nodeHelp);
		foreach (PropertyInfo property in NodeExtensions.GetProperties(Node))
		{
			Separator separator = null;
			if (property.GetCustomAttribute(typeof(SeparatorAttribute)) is SeparatorAttribute)
			{
				separator = new Separator();
				separator.Margin = (Thickness)TryFindResource("RightMarginThick");
				currentPanel.Children.Add(separator);
			}
			if (property.GetCustomAttribute(typeof(GroupAttribute)) is GroupAttribute group)
			{
				var exp = new Expander
				{
					Header = group.Name,
					IsExpanded = !group.Collapsed
				};
				// Wraps the palette at 3; a ColorSource node starting at 1 gives its first group 2
				// (C) and its second group 0 (A).
				if (++colorFlip == 3)
					colorFlip = 0;
				currentPanel = new StackPanel { Margin = new Thickness(1, 1, 0, BottomMargin) };
				exp.Content = currentPanel;
				Children.Add(exp);
				SetDock(exp, Dock.Top);
			}

			if (property.GetCustomAttribute(typeof(HiddenAttribute)) is null)
			{
				if (property.GetCustomAttribute(typeof(DevAttribute)) is null)
				{
					// Properties before the first group still need a panel. A Macro with any
					// referenced variable gets a bare docked stack panel; every other node gets an
					// expander titled with the node type.
					if (currentPanel is null)
					{
						if (Node is Macro m)
						{
							var canHaveVariables = m.Variables.Values.Any(x => x.ReferencedBy.Count > 0);

							if (canHaveVariables)
							{
								currentPanel = new StackPanel { Margin = new Thickness(1, 1, 0, BottomMargin) };
								Children.Add(currentPanel);
								SetDock(currentPanel, Dock.Top);
							}
							else
							{
								var expMisc = new Expander
								{
									Header = Node.GetTypeCustom(),
									IsExpanded = true
								};
								var stackMisc = new StackPanel { Margin = new Thickness(1, 1, 0, BottomMargin) };
								expMisc.Content = stackMisc;
								currentPanel = stackMisc;
								Children.Add(expMisc);
								SetDock(expMisc, Dock.Top);
							}
						}
						else
						{
							var expMisc = new Expander
							{
								Header = Node.GetTypeCustom(),
								IsExpanded = true
							};
							var stackMisc = new StackPanel { Margin = new Thickness(1, 1, 0, BottomMargin) };
							expMisc.Content = stackMisc;
							currentPanel = stackMisc;
							Children.Add(expMisc);
							SetDock(expMisc, Dock.Top);
						}
					}

					// For example, j = 17 with colorFlip 0 gives count 2 and the name NodeColorA3.
					// A missing resource becomes a null brush through the as cast.
					int count = j % 15;
					string name = colorFlip switch
					{
						0 => $"NodeColorA{count + 1}",
						1 => $"NodeColorB{count + 1}",
						2 => $"NodeColorC{count + 1}"
					};
					object obj = Application.Current.TryFindResource(name);
					var controlByPropInfo = EditorControlFactory.GetControl(Node, property, obj as Brush);

					// The factory can return null for a property; then nothing is added and j does
					// not advance.
					if (controlByPropInfo != null)
					{
						controlByPropInfo.Editor = this;
						currentControls.Add(controlByPropInfo);
						var c = controlByPropInfo as FrameworkElement;

						// Get Help
						if (nodeHelp != null)
						{
							// The help paragraph whose tag equals the property's field name,
							// compared case-insensitively, becomes the tooltip.
							Flub flub = nodeHelp.Paragraphs.FirstOrDefault(p => string.Equals(p.Tag, Utils.FieldName(property.Name), StringComparison.CurrentCultureIgnoreCase));
							var helpText = flub?.Text;

							if (!string.IsNullOrWhiteSpace(helpText))
								c.ToolTip = helpText;
						}
						// Removing before adding keeps each control subscribed exactly once.
						controlByPropInfo.Changed -= Control_Changed;
						controlByPropInfo.Changed += Control_Changed;
						
						// The separator's visibility follows the control's
						// BelongsToEnabledPropsOrVariable, so it hides along with the control.
						if (separator != null)
						{
							var sep = separator;
							DependencyProperty visibilityProperty = UIElement.VisibilityProperty;
							Binding binding = new("BelongsToEnabledPropsOrVariable");
							binding.Source = controlByPropInfo;
							var sepRebindingMarkup = binding;
							sep.SetBinding(visibilityProperty, sepRebindingMarkup);
						}
						// Register if Changes should trigger Auto Regen
						var attr = property.GetCustomAttribute<ForceRegenerateAttribute>();
						// A hard regenerate rebuilds the whole UI, while a soft one only rebuilds
						// props and refreshes the labels.
						if (attr != null)
						{
							if (!attr.Soft)
							{
								controlByPropInfo.Changed -= ForceRegenerate;
								controlByPropInfo.Changed += ForceRegenerate;
							}
							else
							{
								// When we have a soft value, the node needs to be regenerated, but no UI regen needed
								controlByPropInfo.Changed -= SoftRegenerate;
								controlByPropInfo.Changed += SoftRegenerate;
							}
						}

						var menu = new EditorMenu
						{
							Content = MenuIcon,
							Style = menuStyle,
							Node = Node,
							Property = property
						};
						menu.BindVariable += EditorMenu_BindVariable;
						// Resetting a property rebuilds every control so the reset value shows.
						menu.PropertyReset += (_) =>
						{
							GenerateControls();
						};
						// SatMapListBox gets its menu laid over its top-right corner in a Grid.
						// The four large editor types get a Border with no menu. Everything else
						// is docked with the menu on the right.
						if (controlByPropInfo is SatMapListBox)
						{
							Grid grid = new Grid();
							grid.Margin = ControlThickness;
							Grid element = grid;
							menu.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
							menu.VerticalAlignment = VerticalAlignment.Top;
							element.Children.Add(c);
							element.Children.Add(menu);
							currentPanel.Children.Add(element);
						}
						else if (controlByPropInfo is GradientEditor or LayerEditorPanel or VariableEditorControl or EditorLabel)
						{
							UIElementCollection children = currentPanel.Children;
							var border = new Border();
							var sender = border;
							sender.Child = c;
							children.Add(sender);
						}
						else
						{
							DockPanel dockPanel = new DockPanel();
							dockPanel.Margin = ControlThickness;
							dockPanel.Children.Add(menu);
							SetDock(menu, Dock.Right);
							dockPanel.Children.Add(c);
							currentPanel.Children.Add(dockPanel);
						}
						j++;
					}
				}
			}
		}
	}

	/// <summary>
	/// Each modifier becomes a list item: a title-cased name when IsPropertyPopulated is false,
	/// otherwise a panel of its property controls. Those controls report through Modifier_Changed
	/// instead of Control_Changed.
	/// </summary>
	private void CreateModifiers()
	{
		if (Node.CustomModifiers == null)
			return;

		modList = new ListBox();
		modList.Style = (Style)TryFindResource("ModifierListBox");

		GongDragDrop.SetIsDragSource(modList, true);
		GongDragDrop.SetIsDropTarget(modList, true);
		GongDragDrop.SetItemsPanelOrientation(modList, Orientation.Vertical);
		modList.SetScrollViewerCanContentScroll(2);
		EditorPanel.SetOrder(modList, 85);
		Children.Add(modList);
		SetDock(modList, Dock.Bottom);
		GongDragDrop.SetDropHandler(modList, this);

		// Restarts the brush index, so modifier palettes begin at colour 1.
		j = 0;
		List<Modifier> modifiers = Node.CustomModifiers;
		foreach (Modifier modifier in modifiers.OrderBy(x => x.Order))
		{
			ListBoxItem border;
			if (!ModifierHiddenAttribute.IsPropertyPopulated(modifier))
			{
				ListBoxItem item = new()
				{
					Content = new TextBlock
					{
						Text = modifier.TypeCustom.Humanize(LetterCasing.Title),
						Margin = new Thickness(4, 10, 10, 10),
						Foreground = WPF.GetBrush(BrushName.Text, BrushSet.Default)
					},
					Tag = modifier
				};
				border = item;
				modList.Items.Add(border);
			}
			else
			{
				currentPanel = new StackPanel();
				PropertyInfo[] propertyInfos = NodeExtensions.GetProperties(modifier);
				// A modifier with exactly three properties puts its first control on top and the
				// other two into a one-column, two-row UniformGrid; flag is true only for the
				// first property.
				bool isHeader = propertyInfos.Length == 3;
				ListBoxItem item = new ListBoxItem
				{
					Content = currentPanel,
					Tag = modifier
				};
				border = item;
				modList.Items.Add(border);
				Panel panel = null;
				if (isHeader)
				{
					Panel uniformGrid = new UniformGrid();
					((UniformGrid)uniformGrid).Columns = 1;
					((UniformGrid)uniformGrid).Rows = 2;
					panel = uniformGrid;
				}
				bool flag = true;
				foreach (PropertyInfo info in propertyInfos)
				{
					int count = j % 15;
					string text = colorFlip switch
					{
						0 => $"ModifierColorA{count + 1}",
						1 => $"ModifierColorB{count + 1}",
						2 => $"ModifierColorC{count + 1}"
					};
					// Modifier brushes come from this element's Resources rather than the
					// application's.
					object obj = Resources[text];
					var controlByPropInfo = EditorControlFactory.GetControl(Node, info, obj as Brush);
					controlByPropInfo.AdditionalObject = modifier;
					controlByPropInfo.Editor = this;
					var ui = controlByPropInfo as FrameworkElement;
					controlByPropInfo.Changed += Modifier_Changed;
					if (ui is SliderY sliderY)
					{
						sliderY.Tag = "logarithmic";
						sliderY.Padding = new Thickness(1, 1, 10, 1);
					}
					else if (ui is SliderX sliderX)
					{
						sliderX.Tag = "logarithmic";
						sliderX.Height = 34;
						sliderX.Padding = new Thickness(1);
						// Sliders after the first are fixed at width 47 to fit the grid.
						if (!flag)
							sliderX.Width = sliderX.MinWidth = 47;
					}
					ui.Margin = new Thickness(10);
					currentPanel.Children.Add(ui as Control);
					j++;
					if (isHeader && flag)
					{
						currentPanel.Children.Add(panel);
						currentPanel = panel;
					}
					flag = false;
				}

				// The palette advances once per modifier that has controls, so neighbouring
				// modifiers get different colours.
				colorFlip++;
				if (colorFlip == 3)
					colorFlip = 0;
			}

			// The adorner layer may not exist until the item has been laid out. Retry once after
			// layout has run, and skip the adorners if it is still missing.
			bool retried = false;
			// The first attempt runs at Render priority and a single retry at Loaded priority; the
			// retried flag stops it from queueing itself forever.
			Action attach = null;
			attach = () =>
			{
				var layer = AdornerLayer.GetAdornerLayer(border);
				if (layer is null)
				{
					if (!retried)
					{
						retried = true;
						Dispatcher.BeginInvoke(DispatcherPriority.Loaded, attach);
					}
					return;
				}
				var modifierAdorners = new ModifierAdorners(border);
				modifierAdorners.CloseButtonClick += Adorner_CloseButtonClick;
				layer.Add(modifierAdorners);
				layer.Add(new DragButtonAdorner(border));
			};
			Dispatcher.BeginInvoke(DispatcherPriority.Render, attach);
		}
	}

	/// <summary>
	/// Holding Left Shift skips the confirmation. The modifier is found through the item's Tag and
	/// removed from the node; the list isn't touched here, and only ModifierRemoved is raised.
	/// </summary>
	private void Adorner_CloseButtonClick(object sender, EventArgs e)
	{
		if (!Keyboard.IsKeyDown(Key.LeftShift))
		{
			if (MessageBox.Show("Are you sure you want to remove this Modifier?", "Graphs.ModifierRemovedTitle", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
				return;
		}
		var lb = (sender as ModifierAdorners).AdornedElement as ListBoxItem;

		Node.CustomModifiers.Remove(lb.Tag as Modifier);
		RaiseModifierRemoved();
	}

	private void ForceRegenerate(object sender)
	{
		Node.RebuildProps();
		GenerateControls();
	}

	private void SoftRegenerate(object sender)
	{
		Node.RebuildProps();
		foreach (EditorLabel item in currentControls.OfType<EditorLabel>())
			item.RaiseChanged();
	}

	private void EditorMenu_BindVariable(object sender, Node node, PropertyInfo prop)
	{
		GenerateControls();
	}

	/// <summary>
	/// Same confirm-and-remove flow as the adorner close button, but it takes the modifier from the
	/// ModifierMenu sender.
	/// </summary>
	private void ModifierMenu_Click(object sender, RoutedEventArgs e)
	{
		if (!Keyboard.IsKeyDown(Key.LeftShift))
		{
			if (MessageBox.Show("Are you sure you want to remove this Modifier?", "Graphs.ModifierRemovedTitle", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
				return;
		}

		Node.CustomModifiers.Remove((sender as ModifierMenu).Modifier);
		RaiseModifierRemoved();
	}

	/// <summary>
	/// Each call restarts a one-shot 10 ms timer, so a burst of modifier edits yields one
	/// ModifierUpdated event 10 ms after the last edit.
	/// </summary>
	public void ModifierUpdateEventFired()
	{
		debounceTimerModifiers.Change(10, -1);
	}

	/// <summary>
	/// With adaptive debounce, a delay of 0 raises the update right away on the calling thread
	/// instead of arming the timer.
	/// </summary>
	public void UpdateEventFired()
	{
		if (useAdaptiveDebounce)
		{
			int dl = GetDebounceLimit();

			if (dl == 0)
			{
				DebouncedEvent(null);
				return;
			}

			debounceTimer.Change(dl, -1);
			return;
		}

		debounceTimer.Change(10, -1);
	}

	/// <summary>
	/// Maps the node's BuildTime to a delay: 2 gives 0, 20 gives 10, 35.5 gives 67 and 40 gives
	/// 111. The edges are 4 giving 10, 35 giving 10 and 36 giving 67.
	/// </summary>
	public int GetDebounceLimit()
	{
		int r;
		float time = Node.BuildTime;

		switch (time)
		{
			case < 4:
				r = 0;
				break;
			case > 36:
				r = 111;
				break;
			case > 35:
				r = 67;
				break;
			default:
				r = 10;
				break;
		}
		return r;
	}

	/// <summary>
	/// Runs on a timer thread; Invoke blocks until the UI thread has raised the event.
	/// </summary>
	private void DebouncedModifierEvent(object state)
	{
		Dispatcher.Invoke(DispatcherPriority.Render, new Action(RaiseModifierUpdated));
	}

	private void DebouncedEvent(object state)
	{
		Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
		{
			// A null temp means the pending change was already handled, so extra timer fires do
			// nothing.
			if (temp == null)
				return;

			RaiseUpdated(temp.Node, temp.Property);
			Node.RaisePropertiesChanged();
			temp = null;
		}));
	}

	private void Modifier_Changed(object sender)
	{
		ModifierUpdateEventFired();
	}

	/// <summary>
	/// A control is shown when its property is in VisibleProps and enabled when it is in
	/// EnabledProps. Normally the wrapper panel is switched too, so the menu follows; with
	/// DisableAdvanced only the control itself changes.
	/// </summary>
	internal void UpdateVisibility()
	{
		Node.RebuildProps();
		foreach (IEditorControl editorControl in currentControls)
		{
			if (editorControl is FrameworkElement element)
			{
				bool isVisible = Node.VisibleProps.Contains(editorControl.Property.Name);
				bool isEnabled = Node.EnabledProps.Contains(editorControl.Property.Name);
				
				element.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;

				if (!DisableAdvanced)
				{
					var parent = element.Parent as FrameworkElement;
					parent.Visibility = element.Visibility;
					parent.IsEnabled = isEnabled;
				}
				else
				{
					element.Visibility = element.Visibility;
					element.IsEnabled = isEnabled;
				}
			}
		}
	}

	/// <summary>
	/// Stores the sender for the debounced Updated event; a VariableEditor change also rebuilds the
	/// UI at once.
	/// </summary>
	private void Control_Changed(object sender)
	{
		temp = sender as IEditorControl;
		UpdateEventFired();
		if (!(sender is VariableEditor))
			return;
		GenerateControls();
	}

	public event CommandExecutedHandler CommandExecuted;

	internal void RaiseCommandExecuted(Node node, PropertyInfo prop, string command = "")
	{
		CommandExecuted?.Invoke(node, prop, command);
	}

	public event UpdatedHandler Updated;

	/// <summary>
	/// Visibility is refreshed before listeners run, so they see the current layout.
	/// </summary>
	protected void RaiseUpdated(Node node, PropertyInfo pi)
	{
		UpdateVisibility();
		Updated?.Invoke(this, node, pi);
	}

	public event ModifierUpdatedHandler ModifierUpdated;

	protected void RaiseModifierUpdated()
	{
		ModifierUpdated?.Invoke(this);
	}

	public event ModifierRemovedHandler ModifierRemoved;

	protected void RaiseModifierRemoved()
	{
		ModifierRemoved?.Invoke(this);
	}

	/// <summary>
	/// Each control is unsubscribed and detached before the list and the visual children are
	/// dropped.
	/// </summary>
	public void Clear()
	{
		foreach (IEditorControl currentControl in currentControls)
		{
			currentControl.Changed -= Control_Changed;
			currentControl.Detach();
		}
		currentControls.Clear();
		Children.Clear();
	}

	// Modifier
	public void DragOver(IDropInfo dropInfo)
	{
		if (dropInfo.Data is ListBoxItem dragged && dropInfo.TargetItem is ListBoxItem)
		{
			if (dragged.Tag is Modifier m && m.Order == 999)
			{
				dropInfo.Effects = DragDropEffects.None;
				return;
			}

			dropInfo.Effects = DragDropEffects.Move;
			dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
		}
	}

	/// <summary>
	/// An undo state is saved before reordering. The dragged item moves to the target's index and
	/// Orders are renumbered in display order, skipping items at 999. For example, [A0, B1, C2]
	/// with C dropped on A becomes [C, A, B] numbered 0, 1, 2.
	/// </summary>
	public void Drop(IDropInfo dropInfo)
	{
		if (dropInfo.Data is ListBoxItem dragged && dropInfo.TargetItem is ListBoxItem targetItem)
		{
			var efd = modList;

			if (dragged.Tag is Modifier draggedModifier && draggedModifier.Order == 999)
			{
				return;
			}

			UndoManager.Add(Node.SaveUndoState(Node.CustomModifiers, Node.Name + " Modifier Order"));

			int startIndex = efd.Items.IndexOf(dragged);
			int endIndex = efd.Items.IndexOf(targetItem);
			if (startIndex != -1 && endIndex != -1 && startIndex != endIndex)
			{
				efd.Items.Remove(dragged);
				efd.Items.Insert(endIndex, dragged);
			}
			// Re-order
			int order = 0;
			var style = (Style)TryFindResource("ModifierListBoxItem");
			foreach (var item in efd.Items.OfType<ListBoxItem>())
			{
				if (item.Tag is Modifier mod)
				{
					if (mod.Order == 999)
						continue;
					mod.Order = order++;
				}
				// Setting null first forces WPF to reapply the style, because assigning the same
				// Style instance again would not count as a change.
				item.Style = null;
				item.Style = style;
			}
			// Writes the modifiers back to the node in displayed order, leaving out items without
			// a Modifier tag.
			Node.CustomModifiers = efd.Items.OfType<ListBoxItem>().Select(item => item.Tag as Modifier).Where(m => m != null).ToList();
			Studio.PropertyArea.RefreshModifierUI();
			Studio.PropertyArea.RefreshModifiers();
		}
	}

	internal IEditorControl GetEditorControl<T>()
	{
		// Returns the first property control of type T, or null when there is none.
		return currentControls.FirstOrDefault(x => x is T);
	}

	public delegate void CommandExecutedHandler(Node node, PropertyInfo prop, string command);

	public delegate void ModifierRemovedHandler(object sender);

	public delegate void ModifierUpdatedHandler(object sender);

	public delegate void UpdatedHandler(object sender, Node node, PropertyInfo pi);
}
