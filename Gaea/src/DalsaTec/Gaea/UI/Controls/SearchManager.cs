/*
 * Base class for search modes that holds the SearchBase whose items subclasses fill, a
 * multi-select flag and the mode. Search and the key handlers do nothing unless overridden.
 */
namespace DalsaTec.Gaea.UI.Controls;

public class SearchManager
{
	private SearchBase _searchBase;

	private bool _isMultiSelect;

	private SearchItemType _mode;

	/// <summary>
	/// The option is read on each access, so a change applies at the next population.
	/// </summary>
	protected int OverflowThreshold => User.Options.MaximumSearchResults;

	public SearchBase Base
	{
		get
		{
			return _searchBase;
		}
		set
		{
			_searchBase = value;
		}
	}

	public bool IsMultiSelect
	{
		get
		{
			return _isMultiSelect;
		}
		set
		{
			_isMultiSelect = value;
		}
	}

	public SearchItemType Mode
	{
		get
		{
			return _mode;
		}
		set
		{
			_mode = value;
		}
	}

	public virtual void EnterKeyAction(string text, FoundItem item = null)
	{
	}

	public virtual void CommaKeyAction(string text, FoundItem item = null)
	{
	}

	public virtual void EscapeKeyAction()
	{
	}

	public virtual void Search(string criteria)
	{
	}
}
