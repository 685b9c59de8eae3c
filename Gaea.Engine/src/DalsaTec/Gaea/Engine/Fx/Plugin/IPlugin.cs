using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine.Fx.Plugin;

/// <summary>
/// Defines a plugin that can be loaded and used by Gaea.
/// </summary>
public interface IPlugin
{
	/// <summary>
	/// Name of the plugin.
	/// </summary>
	string Name { get; }

	/// <summary>
	/// Version of the plugin.
	/// </summary>
	Version Version { get; }

	/// <summary>
	/// Author of the plugin.
	/// </summary>
	string Author { get; }

	/// <summary>
	/// URL of plugin.
	/// </summary>
	string URL { get; }

	/// <summary>
	/// Identifier of the plugin.
	/// </summary>
	string Identifier { get; }

	/// <summary>
	/// Description of the plugin.
	/// </summary>
	string Description { get; }

	/// <summary>
	/// Metadata of the plugin.
	/// </summary>
	List<NodeMetadata> GetMetadata();
}
