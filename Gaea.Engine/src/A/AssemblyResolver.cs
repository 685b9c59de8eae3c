/*
 * When the class is first used, it hooks the current AppDomain's resource and assembly resolve
 * events, then loads an assembly by a name derived from the executing assembly. Both handlers
 * forward their sender and arguments unchanged.
 */
using System;
using System.Reflection;

namespace A
{
	internal class AssemblyResolver
	{
		private static readonly Assembly  Assembly;

		static AssemblyResolver()
		{
			AppDomain.CurrentDomain.ResourceResolve +=
				new ResolveEventHandler(CurrentDomain_ResourceResolve);
			AppDomain.CurrentDomain.AssemblyResolve +=
				new ResolveEventHandler(CurrentDomain_AssemblyResolve);
			var a = Assembly.GetExecutingAssembly();
			var n = Get_Name(a);
			// This load runs after both hooks are attached, so they can answer any resolve event
			// it raises.
			Assembly = Assembly.Load(n);
		}

		internal static
		void AfterConstructor() { BHGA.C.Invoke(); }

		private static
		Assembly  CurrentDomain_AssemblyResolve(Object sender,
												ResolveEventArgs e)
		{
			return CAGA.C.Invoke(sender, e);
		}

		private static
		String  Get_Name(Assembly a) { return GGGA.C.Invoke(a); }

		private static
		Assembly  CurrentDomain_ResourceResolve(Object sender,
												ResolveEventArgs e)
		{
			return NAGA.C.Invoke(sender, e);
		}
	}
}
