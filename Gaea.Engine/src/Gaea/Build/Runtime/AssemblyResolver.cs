/*
 * Loads an assembly carried as a manifest resource of the executing assembly and routes resource
 * lookups to it. The static constructor registers both AppDomain handlers first, then loads the
 * name built by GetResourceName. OnAssemblyResolve answers that request by passing the resource
 * stream through StreamDecoder.
 */
using System;
using System.IO;
using System.Reflection;

namespace Gaea.Build.Runtime;

internal sealed class AssemblyResolver
{
	private static readonly Assembly embeddedAssembly;

	static AssemblyResolver()
	{
		AppDomain.CurrentDomain.ResourceResolve += OnResourceResolve;
		AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
		Assembly executingAssembly = Assembly.GetExecutingAssembly();
		string name = GetResourceName(executingAssembly);
		// This must follow the handler registration, because a load that normal probing cannot
		// satisfy falls to OnAssemblyResolve.
		embeddedAssembly = Assembly.Load(name);
	}

	/// <summary>
	/// Calling this forces the static constructor to run once, which registers the handlers and
	/// loads embeddedAssembly.
	/// </summary>
	internal static void Initialize()
	{
	}

	private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
	{
		Assembly executingAssembly = Assembly.GetExecutingAssembly();
		string text = GetResourceName(executingAssembly);
		if (args.Name.StartsWith(text))
		{
			Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(text);
			byte[] assemblyData = StreamDecoder.Decode(97L, manifestResourceStream);
			return Assembly.Load(assemblyData);
		}
		return null;
	}

	private static string GetResourceName(Assembly assembly)
	{
		// Keeps the simple name before the first comma and appends '&', so "Name, Version=...,
		// Culture=neutral" gives "Name&".
		string fullName = assembly.FullName;
		int num = fullName.IndexOf(',');
		if (num >= 0)
		{
			fullName = fullName.Substring(0, num);
		}
		return fullName + '&';
	}

	private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
	{
		// Null while the static constructor is still loading; in that case no resource is
		// resolved.
		if (embeddedAssembly != null)
		{
			string[] manifestResourceNames = embeddedAssembly.GetManifestResourceNames();
			foreach (string text in manifestResourceNames)
			{
				if (text == args.Name)
				{
					return embeddedAssembly;
				}
			}
			return null;
		}
		return embeddedAssembly;
	}
}
