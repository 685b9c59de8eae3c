using System;
using System.Collections.Generic;
using System.Linq;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Enums;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Layers.Utility
{
	[Serializable]
	public class Route : LayerBase
	{
		/// <summary>
		/// Static, so it would be shared by every Route instance.
		/// </summary>
		private static int count;
		private string[] outPorts;

		public Route()
		{
			Group = "utility";
			Class = NodeClass.Utility;
			SupportsOpenCl = true;
			SupportsRenderCache = false;
			SupportsBake = true;
			CanHaveThumbnail = Constants.Obsolete;
		}


		public override void InitializeLayer()
		{
			List<string> inPortNames = null;
			List<string> outPortNames = null;
			int i = 0;
			int j = 0;
			List<string> outPortList = null;
			int k = 0;
			try
			{
				// Because this is going to be an object that routes inputs, we need a bunch of parameters and ports

				inPortNames = new List<string>();
				outPortNames = new List<string>();

				// Four selectable inputs and four outputs. Index 0 maps to the regular ports and 1
				// to 3 map to the extra ports added below.
				for (i = 0; i < 4; i++)
				{
					inPortNames.Add($"In-{i}");
					outPortNames.Add($"Out-{i}");
				}

				ParamList paramList = new ParamList();
				paramList.Add(CPX(Constants.InPort, inPortNames, 0));
				paramList.Add(CPX(Constants.OutPort, outPortNames, 1));
				Params = paramList;
				AddParameters(OA, false);

				OA[0].AdditionalDetails = Constants.RouteTo;
				OA[1].AdditionalDetails = Constants.RouteFrom;

				// Entries 2 and 3 of OA come from AddParameters and are hidden so that only the
				// routing choices appear in the UI.
				OA[2].DF = DisplayFormat.Hidden;
				OA[3].DF = DisplayFormat.Hidden;

				for (j = 0; j < 3; j++)
				{
					// Hidden extra ports use ids 4 to 6 for InX and 7 to 9 for OutX, following the
					// ids already in use.
					var port = PC($"InX{j + 1}", 4 + j, PortType.Preview, false);
					port.DF = DisplayFormat.Hidden;
					OA.Add(port);
					port = PC($"OutX{j + 1}", 7 + j, PortType.Preview, false);
					port.DF = DisplayFormat.Hidden;
					OA.Add(port);
				}

				// Names are indexed by the OutPort choice: 0 is "Layer" and 1 to 3 are "OutX1" to
				// "OutX3". They must keep the same order as outPortNames.
				if (outPorts == null)
				{
					outPortList = new List<string> { "Layer" };
					for (k = 0; k < 3; k++)
						outPortList.Add($"OutX{k + 1}");
					outPorts = outPortList.ToArray();
				}

				// Automatically generate UI components based on layer parameters
				FillParameterControls();
			}
			catch (Exception exception)
			{
				Logit.LogException(exception, this, inPortNames, outPortNames, i, j, outPortList, k);
				throw;
			}
		}

		public override bool Process(BuildContext context, ref Heightfield[] heightfields, ref Heightfield mask)
		{
			try
			{
				// Do our processing. This is a good place to call out to an external library.
				CPL(context, outPorts[(int)GetI(Constants.OutPort)], null, LFA(heightfields[(int)GetI(Constants.InPort)]), null, GetB(Constants.Blend));
				// Return true if we want to blend the results
				return GetB(Constants.Blend);
			}
			catch (Exception exception)
			{
				Logit.LogException(exception, this, context, heightfields, mask);
				throw;
			}
		}
	}
}
