/*
 * Describes a plugin by name, version, creator, description, link, key and commercial flag, and
 * lists its node types through GetNodes.
 */
using System;
using System.Collections.Generic;

namespace Gaea.Core.Plugin;

public interface IPlugin
{
    string Name { get; }

    /// <summary>
    /// System.Version compares major, then minor, then build, then revision.
    /// </summary>
    Version Version { get; }

    string Creator { get; }

    string Description { get; }

    string URL { get; }

    string Key { get; }

    bool IsCommercial { get; }

    List<Type> GetNodes();
}
