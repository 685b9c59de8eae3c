using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using DalsaTec.Gaea.UI;
using DalsaTec.Gaea.UI.Options;
using DalsaTec.Gaea.UI.User;

namespace DalsaTec.Gaea.Dialogs.Options;

using Options = DalsaTec.Gaea.UI.User.Options;

public class NavigationTab : UserControl, IOptionsTab, IComponentConnector
{
	internal ListBox lstRotate;

	internal CheckBox chkAltRotate;

	internal Slider sliRotateSensitivity;

	internal ListBox lstPan;

	internal CheckBox chkAltPan;

	internal Slider sliPanSensitivity;

	internal ListBox lstZoom;

	internal CheckBox chkAltZoom;

	internal Slider sliZoomSensitivity;

	internal CheckBox chkInvertYAxis;

	internal CheckBox chkFlipQE;

	internal CheckBox chkInvertZoom;

	internal CheckBox chkShowNavigationHint;

	private bool _contentLoaded;

	public NavigationTab()
	{
		InitializeComponent();
	}

	public void LoadSettings()
	{
		lstRotate.SelectedIndex = GetIndexByButton(Options.RotateButton);
		chkAltRotate.IsChecked = Options.AltRotate;
		sliRotateSensitivity.Value = Options.RotateSensitivity;
		lstPan.SelectedIndex = GetIndexByButton(Options.PanButton);
		chkAltPan.IsChecked = Options.AltPan;
		sliPanSensitivity.Value = Options.PanSensitivity;
		lstZoom.SelectedIndex = GetIndexByButton(Options.ZoomButton);
		chkAltZoom.IsChecked = Options.AltZoom;
		sliZoomSensitivity.Value = Options.ZoomSensitivity;
		chkInvertZoom.IsChecked = Options.InvertZoom;
		chkInvertYAxis.IsChecked = Options.InvertY;
		chkFlipQE.IsChecked = Options.FlipQE;
		chkShowNavigationHint.IsChecked = Options.ShowNavigationHint;
	}

	public void SaveSettings()
	{
		Options.RotateButton = (byte)GetButtonByIndex(lstRotate.SelectedIndex);
		Options.AltRotate = WPF.IsChecked(chkAltRotate);
		Options.RotateSensitivity = (float)sliRotateSensitivity.Value;
		Options.AltZoom = WPF.IsChecked(chkAltZoom);
		Options.ZoomButton = (byte)GetButtonByIndex(lstZoom.SelectedIndex);
		Options.ZoomSensitivity = (float)sliZoomSensitivity.Value;
		Options.ShowNavigationHint = WPF.IsChecked(chkShowNavigationHint);
		Options.FlipQE = WPF.IsChecked(chkFlipQE);
		Options.PanSensitivity = (float)sliPanSensitivity.Value;
		Options.InvertY = WPF.IsChecked(chkInvertYAxis);
		Options.InvertZoom = WPF.IsChecked(chkInvertZoom);
		Options.PanButton = (byte)GetButtonByIndex(lstPan.SelectedIndex);
		Options.AltPan = WPF.IsChecked(chkAltPan);
	}

	public void ResetDefaults()
	{
		DalsaTec.Gaea.UI.Options.Options options = new DalsaTec.Gaea.UI.Options.Options();
		chkAltRotate.IsChecked = options.AltRotate;
		sliZoomSensitivity.Value = options.ZoomSensitivity;
		lstZoom.SelectedIndex = GetIndexByButton(options.ZoomButton);
		sliRotateSensitivity.Value = options.RotateSensitivity;
		chkInvertZoom.IsChecked = options.InvertZoom;
		sliPanSensitivity.Value = options.PanSensitivity;
		chkShowNavigationHint.IsChecked = options.ShowNavigationHint;
		chkFlipQE.IsChecked = options.FlipQE;
		lstPan.SelectedIndex = GetIndexByButton(options.PanButton);
		chkAltPan.IsChecked = options.AltPan;
		lstRotate.SelectedIndex = GetIndexByButton(options.RotateButton);
		chkInvertYAxis.IsChecked = options.InvertY;
		chkAltZoom.IsChecked = options.AltZoom;
	}

	private static int GetIndexByButton(int button)
	{
		switch (button)
		{
			case 0:
				return 0;
			case 1:
				return 2;
			case 2:
				return 1;
			default:
				return 0;
		}
	}

	private static int GetButtonByIndex(int button)
	{
		switch (button)
		{
			case 0:
				return 0;
			case 1:
				return 2;
			case 2:
				return 1;
			default:
				return 0;
		}
	}

	[GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			Uri resourceLocator = new Uri("/DalsaTec.Gaea;component/dialogs/options/navigationtab.xaml", UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocator);
		}
	}

	[GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	void IComponentConnector.Connect(int connectionId, object target)
	{
		switch (connectionId)
		{
		case 1:
			lstRotate = (ListBox)target;
			break;
		case 2:
			chkAltRotate = (CheckBox)target;
			break;
		case 3:
			sliRotateSensitivity = (Slider)target;
			break;
		case 4:
			lstPan = (ListBox)target;
			break;
		case 5:
			chkAltPan = (CheckBox)target;
			break;
		case 6:
			sliPanSensitivity = (Slider)target;
			break;
		case 7:
			lstZoom = (ListBox)target;
			break;
		case 8:
			chkAltZoom = (CheckBox)target;
			break;
		case 9:
			sliZoomSensitivity = (Slider)target;
			break;
		case 10:
			chkInvertYAxis = (CheckBox)target;
			break;
		case 11:
			chkFlipQE = (CheckBox)target;
			break;
		case 12:
			chkInvertZoom = (CheckBox)target;
			break;
		case 13:
			chkShowNavigationHint = (CheckBox)target;
			break;
		default:
			_contentLoaded = true;
			break;
		}
	}
}
