namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>A record of something done in the frontend UI - this is meant to be used by the render engine to undo actions</summary>
public class Undo(UndoType type, int id, string reason, string data, string? data2 = null, string? data3 = null, string? data4 = null)
{
    /// <summary>
    /// A new Guid is made for each instance, so two records built from the same arguments still
    /// have different Ids. Id has no setter.
    /// </summary>
    private readonly Guid _id = Guid.NewGuid();
    /// <summary>
    /// Every field except _id can be changed after construction through its property. A record can
    /// be edited after it is made.
    /// </summary>
    private int _elementId = id;
    private string _description = reason;
    private UndoType _type = type;
    private string _data = data;
    private string? _data2 = data2;
    private string? _data3 = data3;
    private string? _data4 = data4;
    /// <summary>
    /// FullRecord has no constructor parameter, so it stays null until it is set.
    /// </summary>
    private string? _fullRecord;

    /// <summary>Gets the identifier.</summary>
    /// <value>The identifier.</value>
    public Guid Id => _id;

    /// <summary>
    /// Gets or sets the element identifier.
    /// </summary>
    /// <value>
    /// The element identifier.
    /// </value>
    public int ElementId { get => _elementId; set => _elementId = value; }

    /// <summary>Gets or sets the description.</summary>
    /// <value>The description.</value>
    public string Description { get => _description; set => _description = value; }

    /// <summary>Gets or sets the type.</summary>
    /// <value>The type.</value>
    public UndoType Type { get => _type; set => _type = value; }

    /// <summary>Gets or sets the data.</summary>
    /// <value>The data.</value>
    public string Data { get => _data; set => _data = value; }

    /// <summary>Gets or sets the data2.</summary>
    /// <value>The data2.</value>
    public string? Data2 { get => _data2; set => _data2 = value; }

    /// <summary>Gets or sets the data3.</summary>
    /// <value>The data3.</value>
    public string? Data3 { get => _data3; set => _data3 = value; }
    /// <summary>Gets or sets the data4.</summary>
    /// <value>The data4.</value>
    public string? Data4 { get => _data4; set => _data4 = value; }
    /// <summary>Gets or sets the full record.</summary>
    /// <value>The full record.</value>
    public string? FullRecord { get => _fullRecord; set => _fullRecord = value; }
}
