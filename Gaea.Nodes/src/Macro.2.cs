/*
 * Runs a macro asset as a single node. Its ports mirror the asset's MacroPort nodes and its
 * variables come from the asset's automation variables. LoadMacro and EnsureMacro rebuild that
 * layout only when no version is stored or the stored version differs from the asset's. Build
 * collects the connected input maps and hands them to ExecuteMacro. ExecuteMacro makes the asset
 * current, seeds the cache of the input MacroPorts, builds the output MacroPorts and returns
 * copies of their cached results. It then restores the project's current asset.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes
{
   [Name("Macro")]
   [Family("Routing")]
   [Toolbox(NodeCategory.Utility)]
   [Classification(Classification.Node)]
   public class Macro : Node
   {
      private string _macroId;
      /// <summary>
      /// Version string compared against the asset's version in LoadMacro to decide whether ports
      /// and variables need rebuilding.
      /// </summary>
      private string _macroVersion;
      private MacroAsset _mac;
      private Dictionary<string, Variable> _vars;

      public Macro()
      {
         _vars = [];
         Name = "Macro";

         // SetupMacro never creates a port for a MacroPort named "Node count" or "Seed".
         Variables.Add("Node count", new Variable
         {
            Min = 0,
            Max = 0,
            Name = "Node count",
            Value = 0,
            Type = VarType.Color,
            Order = 0,
         });

         CanMask = false;
      }

      public string MacroId { get => _macroId; set => _macroId = value; }
      public string MacroVersion { get => _macroVersion; set => _macroVersion = value; }

      internal MacroAsset Asset
      {
         get => _mac;
         set => _mac = value;
      }

      [Parameter]
      public Dictionary<string, Variable> Variables
      {
         get => _vars;
         set => _vars = value;
      }

      internal void SetDefaultVariableValues()
      {
         foreach (var v in Variables.Values)
         {
            v.Value = v.Default;
            v.RecastToType();
         }
      }

      internal override void UpdateUI()
      {
      }

      internal void EnsureMacro()
      {
         // Loads only while no asset is attached; clearing MacroVersion makes LoadMacro always run
         // SetupMacro.
         if (Asset == null)
         {
            var a = Session.Project.GetMacro(MacroId);

            if (a != null)
            {
               MacroVersion = null;
               LoadMacro(ref a);
            }
         }
      }

      internal void LoadMacro(ref MacroAsset asset)
      {
         Asset = asset;

         if (MacroVersion == null)
         {
            MacroVersion = asset.Metadata.Version;
            SetupMacro();
         }
         else
         {
            // Example: stored "1.0" against an asset at 1.1 reruns SetupMacro; equal versions keep
            // the current ports and variables.
            if (System.Version.Parse(MacroVersion) != asset.Metadata.VersionObject)
            {
               MacroVersion = asset.Metadata.Version;
               SetupMacro();
            }
         }
      }

      internal void SetupMacro()
      {
         // EnsureMacro attaches nothing if MacroId is not found, leaving Asset null.
         if (Asset == null) EnsureMacro();

         var ios = Asset.Terrain.Nodes.Values.Where(x => x is MacroPort)
            .Cast<MacroPort>().ToArray();

         if (Name == "Macro") Name = Asset.Metadata.Name;

         foreach (var io in ios.Where(x => x.Name != "Node count" && x.Name != "Seed"))
         {
            // A port whose name already exists is left as it is rather than replaced.
            if (Ports.Any(x => x.Name == io.Name)) continue;

            // An optional output MacroPort becomes an Out port; a non-optional input becomes In
            // combined with Required.
            var portType = PortType.In;
            if (io.Direction == TransferDirection.Output) portType = PortType.Out;
            if (!io.IsOptional) portType |= PortType.Required;

            Ports.Add(new Port(io.Name, portType));
         }

         // Any port whose name matches no MacroPort is removed, such as an input the asset no
         // longer has.
         var deadPorts = Ports.Where(x => ios.All(y => y.Name != x.Name)).Select(z => z.Name).ToArray();

         if (deadPorts.Any())
         {
            foreach (var s in deadPorts) Ports.Remove(Ports.FirstOrDefault(x => x.Name == s));
         }

         // Both key lists get "Seed" appended before the NotContainsAllOfAny check; an empty set
         // or a failed check replaces all values with a copy of the asset's variables.
         if (Variables.Count == 0 || Variables.Select(a => a.Key)
                .Append("Seed").ToArray().NotContainsAllOfAny(
                   Asset.Automation.Variables.Select(y => y.Key).Append("Seed").ToArray()))
         {
            Variables = Asset.Automation.Variables.Copy<Dictionary<string, Variable>>();
         }

         foreach (var v1 in Variables.Values)
         {
            v1.RecastToType();
         }

         // The port-count event is raised only when the asset has more than three MacroPorts.
         if (ios.Length > 3)
         {
            RaisePortCountChanged();
         }
      }

      internal override void Build()
      {
         if (Application.Mode == ApplicationMode.ThumbnailAsset) return;

         EnsureMacro();
         CanMask = false;
         var inputs = new Dictionary<string, Map>();

         // if we've got any required inputs that are not connected, fail
         if (Ins.Any(x => x.Type.HasFlag(PortType.Required) && !x.IsConnected))
            throw ExHelper.RequiredNotConnected("Macro");

         // An optional input without a map is left out of inputs, so ExecuteMacro leaves that
         // MacroPort on its stored data.
         foreach (var input in Ins)
         {
            var map = input.SafeGetMap();
            if (map == null)
            {
               if (input.IsRequired)
               {
                  throw ExHelper.NodeFailed("Macro");
               }
               else continue;
            }

            inputs.Add(input.Name, map);
         }

         var results = ExecuteMacro(inputs);

         if (results != null)
         {
            foreach (var result in results)
            {
               // Every result key must match an Out port name, since First throws when none does.
               Outs.First(x => x.Name == result.Key).RenderIntent = result.Value.Info.RenderIntent;
               Commit(result.Key, result.Value, result.Value.Info.RenderIntent);
            }
         }
         else throw ExHelper.NodeFailed("The macro did not return an error, but no results were produced.");
      }

      private Dictionary<string, Map> ExecuteMacro(Dictionary<string, Map> inputs)
      {
         try
         {
            if (Asset == null)
               throw ExHelper.NodeFailed("Macro has not been properly loaded or initialized.");

            // The previous current asset is kept at Assets[0] while the macro runs; finally
            // switches back to CurrentTerrain and pops the head.
            Session.Project.PushAssetsHead();
            var cur = Session.Project.CurrentAsset;
            Session.Project.CurrentAsset = (Asset)Asset;
            Session.Project.Assets[0] = cur;

            // This node's variable values overwrite the automation variables by key before
            // anything inside the macro is built.
            foreach (var v in Variables) AssetAutomation.Variables[v.Key] = v.Value;

            var outs = Asset.Terrain.Nodes.Values.Where(x => x is MacroPort)
               .Cast<MacroPort>().Where(x => x.Direction == TransferDirection.Output).ToArray();

            // MacroPorts whose Direction equals 0 are treated as the macro's inputs.
            var ios = Asset.Terrain.Nodes.Values.Where(x => x is MacroPort)
               .Cast<MacroPort>().Where(x => x.Direction == 0).ToArray();

            // prime cache
            foreach (var n in ios)
            {
               // Every input MacroPort is reset and its stored data cached, so unconnected inputs
               // use their defaults (a Null fallback has none).
               Spinners.Get(n.Id).Reset();
               Memcache.AddOrUpdate(n.Id, n.Store?.Copy());
            }

            foreach (var n in ios)
            {
               if (inputs.ContainsKey(n.Name))
               {
                  // A supplied map replaces that port's cached "Out" and the port is marked
                  // Cached.
                  Memcache.AddOrUpdate(n.Id, "Out",
                     inputs[n.Name], 0);
                  n.State = NodeState.Cached;
               }
            }

            // execute
            var outputs = new Dictionary<string, Map>();

            foreach (var n in outs)
            {
               // Each output MacroPort is built, then a copy of its cached "Out" is taken before
               // those cache entries are removed below.
               n.Build();

               var cache = Memcache.Get(n.Id, "Out");
               outputs.Add(n.Name, cache.Data.Copy());
            }

            foreach (var n in outs)
            {
               Memcache.Remove(n.Id);
            }

            return outputs;
         }
         catch (Exception e)
         {
            // Any failure is logged and rethrown as NodeFailed carrying the original message;
            // finally still restores the project's assets.
            e.Log("Error executing macro.");
            throw ExHelper.NodeFailed($"Error executing macro. {e.Message}");
         }

         finally
         {
            Session.Project.CurrentAsset = Session.Project.CurrentTerrain;
            Session.Project.PopAssetsHead();
         }
      }
   }
}
