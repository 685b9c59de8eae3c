/*
 * A Button subclass whose static constructor points DefaultStyleKey at its own type, so WPF
 * applies this type's default style instead of Button's.
 */
using System.Windows.Controls;
using System.Windows;

namespace Gaea.UI.Controls.RadialMenu.Controls
{
	public class RadialMenuCentralItem : Button
	{
		static RadialMenuCentralItem()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(RadialMenuCentralItem), new FrameworkPropertyMetadata((object)typeof(RadialMenuCentralItem)));
		}
    }
}
