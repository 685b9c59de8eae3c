/*
 * Walks the modules loaded into the current process and reports each one whose name appears in the
 * table of known overlay injectors. Names are compared without regard to case. One product can
 * show up several times if more than one of its modules is loaded. Any exception ends the scan,
 * and it returns whatever was found so far, which may be an empty list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DalsaTec.Gaea.Components.Others;

/// <summary>
/// Detects third-party graphics/audio overlay injectors that can conflict
/// with Gaea.
/// </summary>
internal static class Interferers
{
   /// <summary>
   /// Modules holds bare file names without directories, matched against ProcessModule.ModuleName.
   /// </summary>
   internal sealed record GraphicsInjectorInfo(string Name, string[] Modules);

   /// <summary>
   /// Module is the matched file name and Path is the module's full path, or empty when none is
   /// given.
   /// </summary>
   internal sealed record DetectedGraphicsInjector(string Name, string Module, string Path);

   internal static readonly GraphicsInjectorInfo[] KnownGraphicsInjectors = new[]
   {
      new GraphicsInjectorInfo("NVIDIA Overlay / ShadowPlay", new[] { "nvspcap64.dll", "nvspcap.dll" }),
      new GraphicsInjectorInfo("RivaTuner Statistics Server", new[] { "RTSSHooks64.dll", "RTSSHooks.dll" }),
      new GraphicsInjectorInfo("Steam Overlay", new[] { "GameOverlayRenderer64.dll", "GameOverlayRenderer.dll" }),
      new GraphicsInjectorInfo("Discord Overlay", new[] { "DiscordHook64.dll", "DiscordHook.dll" }),
      new GraphicsInjectorInfo("Nahimic / A-Volute", new[] { "NahimicOSD.dll", "Nahimic2OSD.dll", "NahimicMSIOSD.dll" }),
      new GraphicsInjectorInfo("ASUS Sonic Studio",
         new[] { "SS2OSD.dll", "A-Volute.SonicStudio3DevProps2.dll", "NahimicV3DevProps2.dll" }),
      new GraphicsInjectorInfo("SteelSeries Sonar", new[] { "SSAudioOSD.dll" }),
      new GraphicsInjectorInfo("ASUS Phoebus", new[] { "nhAsusPhoebusOSD.dll" }),
      new GraphicsInjectorInfo("Razer Cortex / Overlay", new[] { "EasyHook64.dll" })
   };

   internal static IReadOnlyList<DetectedGraphicsInjector> DetectGraphicsInjectors()
   {
      var detected = new List<DetectedGraphicsInjector>();
      try
      {
         foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
         {
            // A null module name becomes empty, which matches no table entry.
            string fileName = module.ModuleName ?? "";
            foreach (GraphicsInjectorInfo info in KnownGraphicsInjectors)
            {
               if (info.Modules.Contains(fileName, StringComparer.OrdinalIgnoreCase))
               {
                  detected.Add(new DetectedGraphicsInjector(info.Name, fileName, module.FileName ?? ""));
                  // Stops at the first table entry listing this module, so each loaded module is
                  // reported at most once.
                  break;
               }
            }
         }
      }
      catch
      {
      }

      return detected;
   }
}
