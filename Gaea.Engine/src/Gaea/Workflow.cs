/*
 * Serializable workflow choice of Layers at 0, Graph at 1 or Hybrid at 2.
 */
using System;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Xml.Serialization;

namespace Gaea
{
	[Serializable]
	public enum Workflow
	{
		Layers,
		Graph,
		Hybrid
	}
}
