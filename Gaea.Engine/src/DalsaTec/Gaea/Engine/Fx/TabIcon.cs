namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// None is pinned to 0 and Terrain to 1, and later members continue from 2 to 7.
/// </summary>
public enum TabIcon
{
	/// <summary>
	/// No icon
	/// </summary>
	None = 0,

	/// <summary>
	/// The terrain icon 
	/// </summary>
	Terrain = 1,

	/// <summary>
	/// The erosion icon 
	/// </summary>
	Erosion,

	/// <summary>
	/// The water icon
	/// </summary>
	Water,

	/// <summary>
	/// The snow icon
	/// </summary>
	Snow,

	/// <summary>
	/// The minerals icon
	/// </summary>
	Minerals,

	/// <summary>
	/// The space icon
	/// </summary>
	Space,

	/// <summary>
	/// The other icon
	/// </summary>
	Other
}
