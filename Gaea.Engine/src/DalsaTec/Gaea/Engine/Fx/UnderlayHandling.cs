namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Determines how to handle the underlay
/// </summary>
public enum UnderlayHandling
{
	/// <summary>
	/// Checks connections then underlays if needed
	/// </summary>
	NearestOrUnderlay = 0,
	
	/// <summary>
	/// Uses self elevation as the underlay. Treats as standalone.
	/// </summary>
	UseSelf = 1,

	/// <summary>
	/// Does not use an underlay no matter what
	/// </summary>
	Never = 2,
	None,
}
