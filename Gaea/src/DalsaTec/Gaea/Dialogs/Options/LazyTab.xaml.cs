using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using DalsaTec.Gaea.UI;
using DalsaTec.Gaea.Options;

namespace DalsaTec.Gaea.Dialogs.Options;

public class LazyTab : UserControl, IOptionsTab, IComponentConnector
{
	private static InterfaceOptions Options => User.Options.Interface;

	internal Controls.QIcon iconLazyViewport;

	internal Controls.QIcon iconLazyLighting;

	internal Controls.QIcon iconLazyGraph;

	internal Controls.QIcon iconLazyProperties;

	internal Controls.QIcon iconLazyModifiers;

	internal Controls.QIcon iconLazyTree;

	internal Controls.QIcon iconLazyVariables;

	internal Controls.QIcon iconLazyBuild;

	internal Controls.QIcon iconLazySettings;

	internal ListBox lstLazyViewport;

	internal ListBox lstLazyLighting;

	internal ListBox lstLazyGraph;

	internal ListBox lstLazyProperties;

	internal ListBox lstLazyModifiers;

	internal ListBox lstLazyTree;

	internal ListBox lstLazyVariables;

	internal ListBox lstLazyBuild;

	internal ListBox lstLazySettings;

	private bool _contentLoaded;

	public LazyTab()
	{
		InitializeComponent();
	}

	public void LoadSettings()
	{
		BindListToButton(lstLazyViewport, iconLazyViewport, BrushName.OrangeSelected);
		BindListToButton(lstLazyLighting, iconLazyLighting, BrushName.OrangeSelected);
		BindListToButton(lstLazyGraph, iconLazyGraph, BrushName.PurpleSelected);
		BindListToButton(lstLazyProperties, iconLazyProperties, BrushName.PurpleSelected);
		BindListToButton(lstLazyModifiers, iconLazyModifiers, BrushName.PurpleSelected);
		BindListToButton(lstLazyTree, iconLazyTree, BrushName.PinkSelected);
		BindListToButton(lstLazyVariables, iconLazyVariables, BrushName.PinkSelected);
		BindListToButton(lstLazyBuild, iconLazyBuild, BrushName.PinkSelected);
		BindListToButton(lstLazySettings, iconLazySettings, BrushName.BlueSelected);
		lstLazyViewport.SelectedIndex = Options.LazyViewport;
		lstLazyLighting.SelectedIndex = Options.LazyLighting;
		lstLazyGraph.SelectedIndex = Options.LazyGraph;
		lstLazyProperties.SelectedIndex = Options.LazyProperties;
		lstLazyModifiers.SelectedIndex = Options.LazyModifiers;
		lstLazyTree.SelectedIndex = Options.LazyTree;
		lstLazyVariables.SelectedIndex = Options.LazyVariables;
		lstLazyBuild.SelectedIndex = Options.LazyBuild;
		lstLazySettings.SelectedIndex = Options.LazySettings;
	}

	public void SaveSettings()
	{
		Options.LazyViewport = lstLazyViewport.SelectedIndex;
		Options.LazyTree = lstLazyTree.SelectedIndex;
		Options.LazyProperties = lstLazyProperties.SelectedIndex;
		Options.LazyGraph = lstLazyGraph.SelectedIndex;
		Options.LazySettings = lstLazySettings.SelectedIndex;
		Options.LazyBuild = lstLazyBuild.SelectedIndex;
		Options.LazyLighting = lstLazyLighting.SelectedIndex;
		Options.LazyVariables = lstLazyVariables.SelectedIndex;
		Options.LazyModifiers = lstLazyModifiers.SelectedIndex;
	}

	public void ResetDefaults()
	{
		InterfaceOptions options = new InterfaceOptions();
		lstLazySettings.SelectedIndex = options.LazySettings;
		lstLazyGraph.SelectedIndex = options.LazyGraph;
		lstLazyTree.SelectedIndex = options.LazyTree;
		lstLazyLighting.SelectedIndex = options.LazyLighting;
		lstLazyModifiers.SelectedIndex = options.LazyModifiers;
		lstLazyVariables.SelectedIndex = options.LazyVariables;
		lstLazyBuild.SelectedIndex = options.LazyBuild;
		lstLazyProperties.SelectedIndex = options.LazyProperties;
		lstLazyViewport.SelectedIndex = options.LazyViewport;
	}

	private static void BindListToButton(ListBox lst, Controls.QIcon btn, BrushName brushname)
	{
		lst.SelectionChanged += delegate
		{
			switch (lst.SelectedIndex)
			{
				case 0:
					btn.Foreground = System.Windows.Media.Brushes.Transparent;
					break;
				case 1:
					btn.Foreground = WPF.GetBrush(brushname, BrushSet.Main);
					break;
				case 2:
					btn.Foreground = WPF.GetBrush(brushname, BrushSet.Darker);
					break;
				default:
					btn.Foreground = btn.Background;
					break;
			}
		};
	}

	[GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			Uri resourceLocator = new Uri("/DalsaTec.Gaea;component/dialogs/options/lazytab.xaml", UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocator);
		}
	}

	[GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
	internal Delegate _CreateDelegate(Type delegateType, string handler)
	{
		return Delegate.CreateDelegate(delegateType, this, handler);
	}

	[GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	void IComponentConnector.Connect(int connectionId, object target)
	{
		switch (connectionId)
		{
		case 1:
			iconLazyViewport = (Controls.QIcon)target;
			break;
		case 2:
			iconLazyLighting = (Controls.QIcon)target;
			break;
		case 3:
			iconLazyGraph = (Controls.QIcon)target;
			break;
		case 4:
			iconLazyProperties = (Controls.QIcon)target;
			break;
		case 5:
			iconLazyModifiers = (Controls.QIcon)target;
			break;
		case 6:
			iconLazyTree = (Controls.QIcon)target;
			break;
		case 7:
			iconLazyVariables = (Controls.QIcon)target;
			break;
		case 8:
			iconLazyBuild = (Controls.QIcon)target;
			break;
		case 9:
			iconLazySettings = (Controls.QIcon)target;
			break;
		case 10:
			lstLazyViewport = (ListBox)target;
			break;
		case 11:
			lstLazyLighting = (ListBox)target;
			break;
		case 12:
			lstLazyGraph = (ListBox)target;
			break;
		case 13:
			lstLazyProperties = (ListBox)target;
			break;
		case 14:
			lstLazyModifiers = (ListBox)target;
			break;
		case 15:
			lstLazyTree = (ListBox)target;
			break;
		case 16:
			lstLazyVariables = (ListBox)target;
			break;
		case 17:
			lstLazyBuild = (ListBox)target;
			break;
		case 18:
			lstLazySettings = (ListBox)target;
			break;
		default:
			_contentLoaded = true;
			break;
		}
	}
}
