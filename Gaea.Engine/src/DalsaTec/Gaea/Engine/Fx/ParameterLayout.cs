using System.Windows.Controls;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>One cell in a parameter layout group: which property to draw, where to put it in the grid, and how it docks within that cell and how big it is.</summary>
/// <remarks>
/// Maps 1:1 to the authored <c>&lt;ParamProp&gt;</c> element inside a
/// <c>&lt;ParamPropGroup&gt;</c>. Row/Column/RowSpan/ColumnSpan are the group's grid layout
/// (<c>Grid.Row</c>/<c>Grid.Column</c>/<c>Grid.RowSpan</c>/<c>Grid.ColumnSpan</c>); Dock pins
/// the editor within the cell. The defaults are chosen so a plain <see cref="ParameterLayout"/>
/// group (which doesn't lay cells out explicitly) still needs none of this — this is only
/// consulted for authored groups.
/// </remarks>
public sealed record ParameterLayoutChild(
    string PropertyName,
    int Row = 0,
    int Column = 0,
    int RowSpan = 1,
    int ColumnSpan = 1,
    Dock Dock = Dock.Left);

/// <summary>A group of node parameter editor layout, and how they're laid out within the group.</summary>
public sealed class ParameterLayoutGroup
{
    /// <summary>The kind of layout</summary>
    public ParameterLayoutKind Kind { get; init; }

    /// <summary>Number of columns in the group (number of children determines the rows, unless calculated, see <see cref="Kind"/></summary>
    public int Columns { get; init; } = 2;

    /// <summary>Should the UI render container controls to contain the parameter and label (set false if your editors are containers)</summary>
    public bool UseEditorContainers { get; init; }

    /// <summary>Gets the children.</summary>
    /// <value>The children.</value>
    public IList<ParameterLayoutChild> Children { get; } = [];

    /// <summary>Adds the specified property.</summary>
    /// <param name="property">The property.</param>
    /// <param name="dock">The dock.</param>
    /// <returns></returns>
    public ParameterLayoutGroup Add(string property, Dock dock = Dock.Left)
    {
        // Add pins the child to row 0, column 0 with no span. Only the dock differs, so a Row,
        // Uniform or Dock group that lays out from the list order never has to read a position.
        Children.Add(new ParameterLayoutChild(property, 0, 0, 1, 1, dock));
        return this;
    }

    /// <summary>Adds a property at an explicit grid row/column (0-based), with optional column/row spans.</summary>
    /// <remarks>Needed for authored layouts with blank grid cells (so the editor can't just infer positions from the child list) and for editors that span multiple columns/rows (e.g. a color picker spanning its label's column plus the next one).</remarks>
    public ParameterLayoutGroup At(string property, int row, int column, int columnSpan = 1, int rowSpan = 1)
    {
        // The constructor takes RowSpan before ColumnSpan, but At takes columnSpan before rowSpan.
        // The two are swapped here on purpose, so keep them in this order. At gives no dock, so
        // the child gets Dock.Left.
        Children.Add(new ParameterLayoutChild(property, row, column, rowSpan, columnSpan));
        return this;
    }
}

/// <summary>A fluent helper that generates a <see cref="ParameterLayoutGroup"/> used by the editor UI to layout parameters</summary>
public sealed class ParameterLayout
{
    /// <summary>Gets the groups.</summary>
    /// <value>The groups.</value>
    public IList<ParameterLayoutGroup> Groups { get; } = [];

    /// <summary>Adds a sequential row of parameters with no specific layout</summary>
    /// <param name="propertyNames">The property names to add.</param>
    /// <returns></returns>
    public ParameterLayoutGroup Row(params string[] propertyNames) => Create(ParameterLayoutKind.Horizontal, 0, propertyNames);

    /// <summary>Adds a uniform sized grid with specific columns. A uniform grid expands across available space and each parameter is expanded to available cell area</summary>
    /// <param name="columns">The columns.</param>
    /// <param name="propertyNames">The property names to add.</param>
    /// <returns></returns>
    public ParameterLayoutGroup Uniform(int columns, params string[] propertyNames) => Create(ParameterLayoutKind.UniformGrid, columns, propertyNames);

    /// <summary>Adds a visually laid out dock with a set of properties.</summary>
    /// <param name="children">The child args.</param>
    /// <returns></returns>
    public ParameterLayoutGroup Dock(params (string Property, Dock Dock)[] children)
    {
        // The Columns value is left at its default of 2, because a dock group places children by
        // their Dock value, not by column.
        var g = new ParameterLayoutGroup { Kind = ParameterLayoutKind.Dock };
        foreach (var (property, dock) in children)
            g.Add(property, dock);
        // The group is registered before it is returned, so callers can keep chaining Add or At
        // onto it and it is already in the layout.
        Groups.Add(g);
        return g;
    }

    /// <summary>Adds a Grid group - cram em in 2-3 columns</summary>
    /// <param name="columns">The columns.</param>
    /// <returns></returns>
    public ParameterLayoutGroup Grid(int columns = 2) => Create(ParameterLayoutKind.Grid, columns);


    /// <summary>
    /// Row passes 0 columns, so a Row group carries Columns = 0 and not the default of 2. Grid
    /// passes no properties at all, so it starts empty and is filled through At.
    /// </summary>
    private ParameterLayoutGroup Create(ParameterLayoutKind kind, int columns, params string[] properties)
    {
        // Columns is set in the initializer and overwrites the default of 2 every time, even when
        // the value is 0.
        var g = new ParameterLayoutGroup { Kind = kind, Columns = columns };
        foreach (var p in properties)
            g.Add(p);
        Groups.Add(g);
        return g;
    }
}
