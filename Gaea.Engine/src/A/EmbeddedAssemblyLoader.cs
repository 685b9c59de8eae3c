/*
 * Serves assemblies and resources stored inside this assembly. The static constructor hooks the
 * AppDomain's assembly and resource resolve events and then loads the embedded assembly by name.
 * That load is handled by ResolveAssembly, which reads the manifest resource and passes it through
 * OKO.D. ResolveResource answers resource lookups by searching the loaded assembly's manifest
 * resource names.
 */
using System;
using System.IO;
using System.Reflection;

namespace A;

internal sealed class EmbeddedAssemblyLoader
{
    private static readonly Assembly resourceAssembly;
    static EmbeddedAssemblyLoader()
    {
        // The handlers must be registered before Assembly.Load below. Otherwise the load by name
        // cannot be answered from the embedded resource and would fail.
        AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(ResolveResource);
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
        Assembly executingAssembly = Assembly.GetExecutingAssembly();
        string text = GetResourceName(executingAssembly);
        resourceAssembly = Assembly.Load(text);
    }

    /// <summary>
    /// The body is empty. Calling it forces the static constructor to run, which installs the
    /// resolve handlers.
    /// </summary>
    internal static void Initialize()
    {
    }

    private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
    {
        Assembly executingAssembly = default(Assembly);
        string resourceName = default(string);
        Stream manifestResourceStream = default(Stream);
        byte[] array = default(byte[]);
        try
        {
            executingAssembly = Assembly.GetExecutingAssembly();
            resourceName = GetResourceName(executingAssembly);
            // Only requested names that begin with the derived resource name are served from the
            // embedded stream. Every other request gets AFF.D.
            if (args.Name.StartsWith(resourceName))
            {
                manifestResourceStream = executingAssembly.GetManifestResourceStream(resourceName);
                array = OKO.D(97L, manifestResourceStream);
                Assembly result = Assembly.Load(array);
                return result;
            }

            return AFF.D;
        }
        catch (Exception ex)
        {
            // The locals are handed to WKO.M. The bare throw then rethrows the original exception
            // with its stack trace intact.
            WKO.M(ex, sender, args, executingAssembly, resourceName, manifestResourceStream, array);
            throw;
        }
    }

    private static string GetResourceName(Assembly assembly)
    {
        string text = default(string);
        int num = default(int);
        try
        {
            text = assembly.FullName;
            num = text.IndexOf(',');
            if (num >= 0)
            {
                text = text.Substring(0, num);
            }

            string text2 = IFF.D(text, '&');
            return text2;
        }
        catch (Exception ex)
        {
            WKO.O(ex, assembly, text, num);
            throw;
        }
    }

    private static Assembly ResolveResource(object sender, ResolveEventArgs args)
    {
        string text = default(string);
        Assembly result = default(Assembly);
        string[] manifestResourceNames = default(string[]);
        int num = default(int);
        try
        {
            // Resource lookups only succeed once the embedded assembly has been loaded. Before
            // that this returns resourceAssembly, which is then null.
            if (resourceAssembly != null)
            {
                manifestResourceNames = resourceAssembly.GetManifestResourceNames();
                // Names are compared one by one with BFF.D. The first match returns the embedded
                // assembly.
                for (num = 0; num < (int)MDF.D(manifestResourceNames); num++)
                {
                    text = manifestResourceNames[num];
                    if (BFF.D(text, args.Name))
                    {
                        result = resourceAssembly;
                        return result;
                    }
                }

                return AFF.D;
            }

            return resourceAssembly;
        }
        catch (Exception ex)
        {
            WKO.M(ex, sender, args, text, result, manifestResourceNames, num);
            throw;
        }
    }
}
