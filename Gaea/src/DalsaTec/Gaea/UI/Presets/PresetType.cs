/*
 * Lists the kinds of preset, such as node, snap-in, group or graph organization.
 */
namespace DalsaTec.Gaea.UI.Presets
{
	public enum PresetType
	{
		Node,
		SnapIn,
		EntireNode,
		NodeDefault,
		Group,
		GraphOrganization
	}		
}
