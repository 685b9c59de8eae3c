/*
 * Static helpers shared by graph elements: finding theme brushes by resource key, making
 * translucent copies of colours, and extension methods that reach O.Graph to connect nodes or find
 * the UI element for an engine node or group.
 */
using System;
using System.Linq;
using System.Windows.Media;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Color = System.Windows.Media.Color;

namespace DalsaTec.Gaea;

static class ElementHelper
{
	internal static string[] Swatches = [
		"Swatch-Toolbox-Primitive", "Swatch-Toolbox-Terrain", "Swatch-Toolbox-Modify", "Swatch-Toolbox-Surface",
		"Swatch-Toolbox-Simulate", "Swatch-Toolbox-Derive", "Swatch-Toolbox-Colorize", "Swatch-Toolbox-Output",
		"Swatch-Toolbox-Utility", "Swatch-Toolbox-Plugins", "Swatch-Toolbox-Macro"
	];

	/// <summary>
	/// First tries the key as given, then with a "Swatch-" prefix. FindResource throws when that
	/// key is also missing, and the catch then returns a random toolbox swatch.
	/// </summary>
	internal static Brush GetSwatch(string swatch)
	{
		try
		{
			return
				System.Windows.Application.Current.TryFindResource(swatch) as Brush ??
				System.Windows.Application.Current.FindResource("Swatch-" + swatch) as Brush;
		}
		catch (Exception)
		{
			return GetRandomSwatch();
		}
	}
	
	internal static Brush GetRandomSwatch() => GetSwatch(Swatches[new XorShift64Star().NextInt(Swatches.Length)]);

	/// <summary>
	/// Copies the ScRGB channels and replaces only alpha, which is on the 0–1 scale.
	/// </summary>
	internal static SolidColorBrush MakeTransparentBrush(SolidColorBrush brush, float alpha = .33f)
	{
		return new SolidColorBrush()
		{
			Color = new Color
			{
				ScR = brush.Color.ScR,
				ScG = brush.Color.ScG,
				ScB = brush.Color.ScB,
				ScA = alpha
			}
		};
	}

	/// <summary>
	/// Returns the source node so calls can chain. For example, a.Connect(b).Connect(c) links a to
	/// both b and c.
	/// </summary>
	internal static NodeElement Connect(this NodeElement from, NodeElement to)
	{
		O.Graph.CreateConnection(from, to, userInitiated:false);
		return from;
	}

	/// <summary>
	/// Returns null when the graph holds no element for the node's id.
	/// </summary>
	internal static NodeElement NodeElement(this Node node)
	{
		O.Graph.Source.TryGetValue(node.Id, out NodeElement ne);
		return ne;
	}

	/// <summary>
	/// Matches by Id and returns null when no group element has it.
	/// </summary>
	internal static GroupElement GroupElement(this Group group)
	{
		return O.Graph.Groups.FirstOrDefault(x => x.Id == group.Id);
	}
}
