namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Provides a condition, where an object is only required some of the time
/// </summary>
/// <typeparam name="M"></typeparam>
public class Boolable<M>(M item)
{
    /// <summary>
    /// The flag starts false, so the item exists but counts as disabled until IsEnabled is set.
    /// </summary>
    private bool _isEnabled;
    /// <summary>
    /// The item is held whether or not the flag is set. Turning the flag off never clears it.
    /// </summary>
    private M _item = item;

    /// <summary>
    /// Gets or sets a value indicating whether this instance is enabled.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
    /// </value>
    public bool IsEnabled { get => _isEnabled; set => _isEnabled = value; }

    /// <summary>
    /// Gets the item.
    /// </summary>
    /// <value>
    /// The item.
    /// </value>
    public M Item { get => _item; set => _item = value; }
}

/// <summary>
/// Provides a boolean condition on an item, where the item will not be instantiated unless <see cref="IsEnabled"/> is <see langword="true"/>
/// </summary>
/// <typeparam name="M"></typeparam>
public class BoolOf<M> where M : class, new()
{
    private bool _isEnabled;
    /// <summary>
    /// This stays null until the flag is first turned on or Init is called.
    /// </summary>
    private M? _item;
    /// <summary>
    /// Gets or sets a value indicating whether this instance is enabled.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
    /// </value>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _isEnabled = value;
            // An item that already exists is kept, so turning the flag off and back on keeps its
            // earlier state. Turning it off never sets Item to null.
            if (value && Item == null) Init();
        }
    }

    /// <summary>
    /// Gets the item.
    /// </summary>
    /// <value>
    /// The item.
    /// </value>
    public M? Item { get => _item; set => _item = value; }

    /// <summary>
    /// Initializes this instance.
    /// </summary>
    public void Init()
    {
        // Each call replaces the current item with a fresh default one, even if an item is already
        // there.
        Item = new M();
    }
}
