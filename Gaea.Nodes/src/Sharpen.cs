/*
 * Sharpens the incoming heightfield by one of two methods, chosen by Method, and commits the
 * single result.
 */
#pragma warning disable
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DalsaTec.Gaea.Nodes.Core;
using Newtonsoft.Json;
using TinyEXR;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Map = DalsaTec.Gaea.Engine.Map;

#pragma warning restore 436
#pragma warning restore 1591
#pragma warning restore 1573

#pragma warning restore 108

namespace DalsaTec.Gaea.Nodes;

[Family("Adjust")]
[Name("Sharpen")]
[Toolbox(NodeCategory.Generators)]
[Classification(Classification.BuiltIn)]
[ShortCode("sx")]
public class Sharpen : Node
{
	private SharpenMethod method = SharpenMethod.Frequency;

	private float amount = 0.5f;

	[Parameter(Parameters.ComboBox, SharpenMethod.Frequency, 0f, 1f)]
	public SharpenMethod Method
	{
		get
		{
			return method;
		}
		set
		{
			method = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	[Curve(2f)]
	public float Amount
	{
		get
		{
			return amount;
		}
		set
		{
			amount = value;
		}
	}

	public Sharpen()
	{
		base.Name = "Sharpen";
	}

	internal override void Build()
	{
		Map rawHeightMap = base.In.GetRawHeightMap();

        switch (Method)
        {
            case SharpenMethod.Convolution:
                // Convolution adds mean curvature scaled by one hundredth of Amount. For example,
                // Amount 0.5 adds 0.005 times the curvature map to the input.
                Commit(rawHeightMap + CurvatureTools.GetCurvature(rawHeightMap, 0f, 1f, 0.2f, CurvatureType.Mean) * (0.01f * Amount));
                break;
            default:
                // Every other method, including the default Frequency, runs the equalizer with all
                // gain arguments at 1 except the last. The last is 1 plus Amount, e.g. 1.5 at the
                // default Amount.
                Commit(Profiles.GraphicEQ(rawHeightMap, 1f, 1f, 1f, 1f, 1f, 1f, 1f + Amount));
                break;
        }
	}
}
