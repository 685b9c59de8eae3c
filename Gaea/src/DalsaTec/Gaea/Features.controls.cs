// Feature switches the toolbox reads (the controls' share of Features).
namespace DalsaTec.Gaea;

public static partial class Features
{
	/// <summary>Off by default: in creative mode the toolbox hides the Data category.</summary>
	internal static bool CreativeMode { get; set; } = false;
}
