/*
 * Extension methods on LayerBase that pass invalidation requests on, check or clear a per-layer
 * preview entry, and fingerprint a cache group. The two preview methods read the lookup returned
 * by NHJ.J(), keyed by YHJ.W(layer). A null layer or a missing key makes ClearPreview do nothing
 * and HasPreview return false.
 */
using A;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using Gaea.Services.Renderer;
using System.Text;

namespace Gaea.Core.Layer
{
	public static class LayerExtensions
	{
		/// <summary>
		/// When no mode is given, it defaults to EntireFamily. ANQ.O then receives the result of
		/// TMJ.J() together with the layer and the mode.
		/// </summary>
		public static void InvalidateLayer(this LayerBase layer, BuildService.InvalidationMode mode = BuildService.InvalidationMode.EntireFamily)
		{
			ANQ.O(TMJ.J(), layer, mode);
		}

		public static void ClearPreview(this LayerBase layer)
		{
			if (layer != null && NHJ.J().ContainsKey(YHJ.W(layer)))
			{
				SNQ.W(NHJ.J()[YHJ.W(layer)], null);
			}
		}

		public static bool HasPreview(this LayerBase layer)
		{
			return layer != null && NHJ.J().ContainsKey(YHJ.W(layer)) && JJW.J(NHJ.J()[YHJ.W(layer)]);
		}

		/// <summary>
		/// Appends ZYW.J for each parameter whose QJW.J equals cacheGroup, in enumeration order and
		/// with no separator. If nothing matches, the result is an empty string.
		/// </summary>
		public static string GetCacheGroupFingerprint(this LayerBase layer, string cacheGroup)
		{
			StringBuilder builder = new StringBuilder();
			foreach (Parameter parameter in PAQ.O(layer))
			{
				if (QJW.J(parameter) == cacheGroup)
				{
					builder.Append(ZYW.J(parameter));
				}
			}
			return builder.ToString();
		}

		public static bool MatchFingeprint(this LayerBase layer, string cacheGroup, string oldPrint)
		{
			// Uses ordinal string equality against oldPrint.
			return WJW.J(layer, cacheGroup) == oldPrint;
		}
	}
}
