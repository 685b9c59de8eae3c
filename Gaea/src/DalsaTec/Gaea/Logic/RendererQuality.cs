/*
 * Lists four renderer quality levels, running in name from FastestNoAOShadow to Normal.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DalsaTec.Gaea.Logic
{
	public enum RendererQuality
	{
		FastestNoAOShadow,
		FastestNoAO,
		FastAO,
		Normal
	}
}
