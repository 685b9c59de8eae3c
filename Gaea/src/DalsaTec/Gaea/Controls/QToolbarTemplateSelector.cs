/*
 * Chooses the DataTemplate for a toolbar entry by its Kind, using ButtonTemplate for Button and
 * any unlisted kind, and hands non-QToolbarItem data to the base selector. A template property
 * left unset makes it return null for that kind.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Controls;

public sealed class QToolbarTemplateSelector : DataTemplateSelector
{
	public DataTemplate? ButtonTemplate { get; set; }
	
	public DataTemplate? ToggleTemplate { get; set; }
	
	public DataTemplate? RadioTemplate { get; set; }
	
	public DataTemplate? DropdownTemplate { get; set; }
	
	public DataTemplate? SeparatorTemplate { get; set; }

	public override DataTemplate? SelectTemplate(object item, DependencyObject container)
	{
		if (item is not QToolbarItem toolbarItem)
		{
			return base.SelectTemplate(item, container);
		}

		return toolbarItem.Kind switch
		{
			QToolbarItemKind.Toggle => ToggleTemplate,
			QToolbarItemKind.Radio => RadioTemplate,
			QToolbarItemKind.Dropdown => DropdownTemplate,
			QToolbarItemKind.Separator => SeparatorTemplate,
			_ => ButtonTemplate
		};
	}
}
