/*
 * Resource contract with Id, Parent Guid, Note and a serializable ResourceType (Ink, Mesh, Mask or
 * Generic).
 */
using System;

namespace Gaea.Core.Resources {
	public interface IResource {
		Guid Id { get; set; }
		Guid Parent { get; set; }
		string Note { get; set; }
		ResourceType Type { get; set; }
	}

	[Serializable]
	public enum ResourceType {
		Ink,
		Mesh,
		Mask,
		Generic
	}
}
