using System.Collections.Generic;
using System.Linq;

namespace DalsaTec.Gaea.SyntaxBox;

#region ┌ Class: AggregateSyntaxDriver ─────────────────────────────────────────┐

/// <summary>
///     Represents a separate driver that combines several drivers within a single one.
/// </summary>
internal class AggregateSyntaxDriver : ISyntaxDriver
{
    #region Constructors and Destructors

    /// <summary>
    ///     Instantiates a new object and initializes it with the specified drivers.
    /// </summary>
    /// <param name="Drivers">
    ///     The drivers to combine.
    /// </param>
    internal AggregateSyntaxDriver(SyntaxDriverCollection Drivers)
    {
        // Rejecting null here keeps Abilities and Match from failing later when they enumerate the
        // drivers.
        if (Drivers == null)
        {
            throw new System.ArgumentNullException("Drivers");
        }

        this._drivers = Drivers;
    }

    #endregion

    #region Fields

    /// <summary>
    /// Re-enumerated on every call. Abilities ORs flags from none, so an empty set reports none.
    /// Match asks only drivers having every flag of Operation and builds a list, results in driver
    /// order.
    /// </summary>
    private SyntaxDriverCollection _drivers;

    #endregion

    #region Properties

    /// <summary>
    ///     Gets the set of <see cref="DriverOperation" />:s supported by any of the combined drivers.
    /// </summary>
    public DriverOperation Abilities => this._drivers.Select(x => x.Abilities)
        .Aggregate(default(DriverOperation), (a, b) => a | b);

    #endregion

    #region Methods

    /// <summary>
    ///     Tries to format a specified string using a specified mode.
    /// </summary>
    /// <param name="Operation">
    ///     The mode.
    /// </param>
    /// <param name="Text">
    ///     The text to parse.
    /// </param>
    /// <returns>
    ///     The format instructions of all drivers supporting the mode.
    /// </returns>
    public IEnumerable<FormatInstruction> Match(DriverOperation Operation, string Text) =>
        this._drivers.Where(driver => driver.Abilities.HasFlag(Operation))
            .SelectMany(driver => driver.Match(Operation, Text)).ToList();

    #endregion
}

#endregion
