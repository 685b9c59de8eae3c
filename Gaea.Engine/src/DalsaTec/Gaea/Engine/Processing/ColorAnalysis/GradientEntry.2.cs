/*
 * Describes one gradient. Id, name, raw color bytes, content hash, analyzer version and the
 * analysis result are serialized with Newtonsoft.Json. Per-user flags are marked JsonIgnore and
 * have internal setters, so outside code can read them but not set them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis
{
	public sealed class GradientEntry
	{
		public Guid Id { get; set; }
		public string Name { get; set; } = "";
		public byte[] Colors { get; set; } = Array.Empty<byte>();
		public string ContentHash { get; set; } = "";
		public string AnalyzerVersion { get; set; } = "";
		public GradientAnalysis Analysis { get; set; }
		/// <summary>
		/// These ignored members match the fields of GradientUserData. The library file stores that
		/// data separately in its Preferences map, keyed by the gradient Guid.
		/// </summary>
		[JsonIgnore]
		public bool IsBuiltIn { get; internal set; }
		[JsonIgnore]
		public bool IsFavorite { get; internal set; }
		[JsonIgnore]
		public string? Nickname { get; internal set; }
		[JsonIgnore]
		public string? Notes { get; internal set; }
		[JsonIgnore]
		public bool IsHidden { get; internal set; }
		[JsonIgnore]
		public IReadOnlyList<string> Tags { get; internal set; } =
			Array.Empty<string>();
		/// <summary>
		/// A null, empty or whitespace-only nickname falls back to Name.
		/// </summary>
		[JsonIgnore]
		public string DisplayName =>
			string.IsNullOrWhiteSpace(Nickname)
		? Name
		: Nickname;
	}
}
