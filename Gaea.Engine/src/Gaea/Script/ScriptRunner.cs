/*
 * Finds plugin assemblies in a folder and gathers the node types each plugin reports into one
 * shared static list. Each file is loaded, its first concrete IPlugin class is instantiated, and
 * that plugin's NodeTypes are appended. A failure is logged for that file and the loop moves on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using Gaea.Core.Plugin;
using NLog;

namespace Gaea.Script
{
    internal static class ScriptRunner
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        internal static List<Type> TypeRegister = new List<Type>();

        internal static void RegisterTypeByFolder()
        {
            // Clearing first makes a repeat call rebuild the list instead of growing it. If
            // GetFiles throws, the exception is not caught here and the list stays empty.
            TypeRegister.Clear();

            var files = Directory.GetFiles(JNF.J, LYU.D(2700));
            for (var i = 0; i < files.Length; i++)
            {
                var file = files[i];
                Logger.Info(LYU.D(2711), Path.GetFileNameWithoutExtension(file));

                try
                {
                    // First throws when no concrete IPlugin class exists, and CreateInstance needs
                    // a public parameterless constructor. Both failures land in the general catch
                    // below.
                    var lObjType = Assembly.LoadFile(file).GetTypes().Where(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract).ToList().First();
                    
                    var lObj = Activator.CreateInstance(lObjType) as IPlugin;

                    if (lObj == null)
                    {
                        Logger.Info(LYU.D(2732), Path.GetFileNameWithoutExtension(file));
                        continue;
                    }

                    var registTypes = lObj.NodeTypes();

                    // Types are appended without removing duplicates, so two plugins that report
                    // the same type add it twice.
                    TypeRegister.AddRange(registTypes);

                    // Names are joined with " /", so types A and B are logged as "A /B".
                    Logger.Info(LYU.D(2783) + string.Join(" /", registTypes.Select(t=>t.Name)));
                }
                catch (ReflectionTypeLoadException rEx)
                {
                    Logger.Error(rEx);
                    Logger.Error(rEx.StackTrace);
                    Logger.Error(rEx.InnerException?.Message);
                    Logger.Error(rEx.InnerException?.StackTrace);

                    // GetTypes failed as a whole, so nothing from this file is registered. Each
                    // loader exception is logged on its own.
                    foreach (var ex in rEx.LoaderExceptions)
                    {
                        Logger.Error(ex);
                        Logger.Error(ex.StackTrace);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    Logger.Error(ex.StackTrace);
                }
            }
        }
    }
}
