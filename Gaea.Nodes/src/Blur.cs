/*
 * Blurs a map by a radius given as a fraction of its width, so a setting keeps its relative size
 * at any resolution. A single-channel map is blurred directly; otherwise each channel is blurred
 * on its own and the results are joined into one color map.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using static DalsaTec.Gaea.Nodes.NodeInputs;

namespace DalsaTec.Gaea.Nodes
{
	[Family("Blur")]
	[Name("Blur")]
	[ShortCode("b")]
	[Toolbox(NodeCategory.Basic)]
	[Classification(Classification.Process)]
	public class Blur: Node
	{
		private float _radius = 0.1f;

		public Blur()
		{
			Name = "Blur";
		}

		[Group("Blur", GroupType.Start)]
		[Curve(5)]
		[Parameter(0.1f, 0f, 2f)]
		public float Radius
		{
			get { return _radius; }
			set { _radius = value; }
		}

		internal override void Build()
		{
            // Run through each channel of the map
            Map inMap = Check<Map>(In);
			if (inMap.NumberOfChannels == 1)
			{
                // Radius 0.1 on a 1024-wide map blurs by 102.4.
                Map map1 = inMap.Blur(Radius * inMap.Resolution.X);
				Commit(map1);
			}
			else
			{
				var bMap = new Map[inMap.NumberOfChannels];
				for (int m = 0; m < inMap.NumberOfChannels; m++)
				{
					Map map1 = ChannelTools.ToMap(inMap[m].Data);
					bMap[m] = map1.Blur(Radius * inMap.Resolution.X);
				}

				RenderAsColor();
				Commit(new Map(bMap));
                foreach (var map1 in bMap) map1.Dispose();
			}
            
		}
	}
}
