/*
 * Provides the context a graph search runs against and a base class for search modes. Subclasses
 * supply Mode and Search, while the base cancels by dropping any dragged connection, confirms a
 * single item, and builds a comma-separated multi-selection string.
 */
using System.Windows.Controls;

namespace DalsaTec.Gaea.Controls;

public sealed class SearchContext {
    public required GraphControl      Graph    { get; init; }
    public required SearchItemType    ItemType { get; init; }
    public required SearchType        SearchType { get; init; }
    /// <summary>The nodes of the graph being searched.</summary>
    public Engine.Fx.Node[] AllNodes => Graph.Nodes;
}

public abstract class SearchManager {

    public bool IsMultiSelect { get; protected set; } = false;


    public abstract SearchItemType Mode { get; }

    public virtual void Cancel(SearchContext context) {
        context.Graph.RemoveDraggedConnection();
    }

    /// <summary>
    /// Keeps the text up to its last comma and replaces whatever follows with the item name and a
    /// trailing comma, so "a, b" plus item c gives "a, c, "; if there is no comma, the whole text
    /// is replaced.
    /// </summary>
    public virtual string AddSelection(string text, FoundItem item) {
        if (item is null || string.IsNullOrWhiteSpace(item.Name))
            return text;

        IsMultiSelect = true;
        var i = text.LastIndexOf(',');
        if (i < 0)
            return item.Name + ", ";

        return $"{text[..(i+1)]} {item.Name}, ";
    }

    public virtual FoundItem[] Confirm(string text, FoundItem item) {
        if (item is null)
            return [];
        return [ item ];
    }

    public abstract FoundItem[] Search(string criteria, SearchContext context);
}
