/*
 * Top-level serialized shape of a gradient library: a format version, the gradient entries and
 * per-gradient user preferences keyed by Id.
 */
using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis
{
	public sealed class GradientLibraryFile
	{
		public int Version { get; set; } = 1;
		public List<GradientEntry> Gradients { get; set; } = new();
		public Dictionary<Guid, GradientUserData> Preferences { get; set; } = new();
	}
}
