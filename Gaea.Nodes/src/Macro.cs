/*
 * Wraps a separately stored terrain graph as a single node whose ports and variables come from the
 * MacroPort nodes and automation variables of that graph. EnsureMacro fetches the asset by id.
 * LoadMacro and SetupMacro then sync ports and variables whenever the stored version changes.
 * Build collects the maps on the input ports and calls ExecuteMacro. ExecuteMacro makes the macro
 * asset current, writes this node's variables into the shared variable table, seeds MacroPort
 * nodes with the maps and runs the other MacroPort nodes. It then collects their cached results
 * and reassigns the current asset and UI variables in a finally block. The results are committed
 * to the output ports with the same names.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;


namespace DalsaTec.Gaea.Nodes;



[Name("Macro")]
[Family("Routing")]
[Classification(Classification.Combine)]
[Toolbox(NodeCategory.Routing)]
public class Macro:Node
{
    private string _macroId;
    private string _macroVersion;
    private MacroAsset _asset;
    /// <summary>
    /// Variables keyed by name; SetupMacro replaces the whole set whenever its keys differ from the
    /// asset's automation variables.
    /// </summary>
    private Dictionary<string, Variable> _variables;

    
    #region Constructors
   
    public Macro()
    {
        _variables = new Dictionary<string, Variable>();
        Name = (string)"Macro";
       // A single placeholder variable, which is replaced as soon as SetupMacro sees different
       // keys in the asset.
       Variables.Add((string)"Macro Variable", new Variable()
       {
          Min = (object)0f,
          Max = (object)100f,
          Name = (string)"My Variable",
          Value = (object)50f,
          Type = VarType.Float,
          Order = (int)0
       });
       CanMask = (bool)false;
    }

    
    #endregion

    #region Serialized Properties

    
    /// <summary>
    /// Key passed to the asset provider in EnsureMacro to fetch the macro graph.
    /// </summary>
    public string MacroId
    {
        get
        {
              return this._macroId;
        }

        set
        {
              this._macroId = (string)value;
        }

    }

    
    public string MacroVersion
    {
        get
        {
              return this._macroVersion;
        }

        set
        {
              this._macroVersion = (string)value;
        }

    }

    
    internal MacroAsset Asset
    {
        get
        {
              return this._asset;
        }

        set
        {
              this._asset = (MacroAsset)value;
        }

    }

    [Parameter]
    public Dictionary<string, Variable> Variables
    {
        get
        {
              return this._variables;
        }

        set
        {
              this._variables = (Dictionary<string, Variable>)value;
        }

    }
    #endregion

    
    #region Methods

    /// <summary>
    /// Resets every variable to its Default and recasts it, so the Value again matches the
    /// variable's declared type.
    /// </summary>
    internal void SetDefaultVariableValues()
    {
        Variable[] values = this.Variables.Values.ToArray();
        int num = 0;
        while ((values.Length > num))
        {
            Variable variable = values[(int)num];
            variable.Value = variable.Default;
            variable.RecastToType();
            num = (int)num + 1;
        }
    }

    #endregion

    #region Internal Methods

    internal override void UpdateUI()
    {
    }

    /// <summary>
    /// Loads the asset only once; afterwards it stays cached in Asset and this method does nothing.
    /// </summary>
    internal void EnsureMacro()
    {
        if (this.Asset == null)
        {
            MacroAsset asset = this.Preferences.AssetProvider.GetMacro(this.MacroId);
            if (asset != null)
            {
                // Clearing the version makes LoadMacro take its first branch, so SetupMacro always
                // runs on a fresh load.
                this.MacroVersion = null;
                this.LoadMacro(ref asset);
            }
        }
    }

    /// <summary>
    /// The asset is always stored, but ports and variables are rebuilt only when no version is
    /// recorded or the recorded one differs from the asset's.
    /// </summary>
    internal void LoadMacro(ref MacroAsset asset)
    {
        this.Asset = asset;
        if (this.MacroVersion == null)
        {
            this.MacroVersion = asset.Metadata.Version;
            this.SetupMacro();
            return;
        }
        // Version.Parse throws on a string that is not a valid version.
        if (Version.Parse(this.MacroVersion) != asset.Metadata.VersionObject)
        {
            this.MacroVersion = asset.Metadata.Version;
            this.SetupMacro();
          }
    }

    internal void SetupMacro()
    {
        if (this.Asset == null)
        {
            this.EnsureMacro();
        }
        // Every MacroPort node in the macro graph, including Command and Log; the full set is used
        // below to decide which ports survive.
        MacroPort[] ios = (from x in this.Asset.Terrain.Nodes.Values
                           where x is MacroPort
                           select x ).Cast<MacroPort>().ToArray<MacroPort>();
        // Only the default name is replaced, so a name the user has set is kept.
        if (this.Name == (string)"Macro")
        {
            this.Name = this.Asset.Metadata.Name;
        }
        // Adds a port for each new MacroPort name; existing ports with that name are left as they
        // are, even if their direction or optional flag changed.
        foreach (MacroPort io in ios.Where<MacroPort>((Func<MacroPort, bool>)(x => x.Name != (string)"Command" && x.Name != (string)"Log")))
        {
            if (!this.Ports.Any((Port x) => x.Name == io.Name))
            {
                PortType portType = PortType.Out;
                if (io.Direction == PortDirection.Input)
                {
                    portType = PortType.In;
                }

                if (!io.IsOptional)
                {
                    // A non-optional MacroPort makes the port required, which Build enforces
                    // before running.
                    portType |= PortType.Required;
                }

                this.Ports.Add(new Port(io.Name, portType));
            }
        }

        // Ports whose names match no MacroPort are removed, which drops ports for MacroPorts that
        // have been deleted or renamed.
        string[] leftovers = (string[])((from x in this.Ports
                                         where ios.All(y => y.Name != x.Name)
                                         select x).Select(z => z.Name).ToArray<string>());
        if (leftovers.Any())
        {
            string[] array = leftovers;
            for (int i = 0; i < array.Length; i++)
            {
                string s = array[i];
                this.Ports.Remove(this.Ports.FirstOrDefault((Port x) => x.Name == s));
            }
        }

        // VOID is appended to both key lists so that neither array passed to the comparison is
        // empty; an empty set also forces a copy.
        if ((!this.Variables.Any() ||
             !General.EnumerablesEqualISet(this.Variables.Select(x => x.Key).Append("VOID").ToArray(),
             this.Asset.Automation.Variables.Select(x => x.Key).Append("VOID").ToArray())))
        {
            // A copy is taken so that edits on this node do not change the asset's own variable
            // objects.
            this.Variables = General.CopyObject<Dictionary<string, Variable>>(this.Asset.Automation.Variables);
        }

        foreach (Variable variable in this.Variables.Values)
        {
            variable.RecastToType();
        }
        // Raised only when there are more than three MacroPorts.
        if (ios.Length > 3)
        {
            this.RaisePortCountChanged();
        }
    }

    internal override void Build()
    {
        // Nothing runs while the asset being edited is itself a macro.
        if ( this.Preferences.AssetProvider.CurrentAsset.Type == ProviderAssetType.Macro) return;

        this.EnsureMacro();
        this.CanMask = (bool)false;

        Dictionary<string, Map> inputs = new Dictionary<string, Map>();

        // Fails early when any required input port is not connected.
        if (this.Ins.Any((Port x) => ((x.Type & PortType.Required) == PortType.Required) && !(bool)x.IsConnected))
        {
            throw ExHelper.RequiredNotConnected((string)"Macro");
        }
        Port[] port;
        int i;
        port = this.Ins;
        {
            for (i = 0; i < port.Length; i++)
            {
                Port port1 = port[i];
                Map map = port1.GetMap();
                if (map != null)
                {
                    // Maps are keyed by port name; two input ports with the same name would make
                    // Add throw.
                    inputs.Add(port1.Name, map);

                }
                else
                {
                    if (port1.IsRequired)
                    {
                        throw ExHelper.NodeFailed((string)"MM_1");
                    }
                }
            }
        }
        Dictionary<string, Map> results = this.ExecuteMacro(inputs);

        if (results != null)
        {
            foreach (KeyValuePair<string, Map> keyValuePair in results)
            {
                // Each result is matched to the output port of the same name; First throws if none
                // exists.
                Port port1 = this.Outs.First<Port>((Port x) => x.Name == keyValuePair.Key);

                
                port1.RenderIntent = keyValuePair.Value.Info.RenderIntent;
              
                this.Commit(keyValuePair.Key, keyValuePair.Value, keyValuePair.Value.Info.RenderIntent);


            }
            return;
        }

        // Reached only when ExecuteMacro returns null.
        throw ExHelper.NodeFailed((string)"MM_2");
    }

    private Dictionary<string, Map> ExecuteMacro(Dictionary<string, Map> inputs)
        {

            try
            {
            if (this.Asset == null) throw ExHelper.NodeFailed((string)"MM_3");


            // cache the ui variables and set macro assets
            this.Preferences.CacheUiVariables();
                Gaea.Engine.Fx.Asset currentAsset = this.Preferences.AssetProvider.CurrentAsset;
                this.Preferences.AssetProvider.CurrentAsset = (Gaea.Engine.Fx.Asset)this.Asset;
            // The outer asset is stored in slot zero while the macro asset is current.
            this.Preferences.AssetProvider.Assets[0] = currentAsset;


            foreach (KeyValuePair<string, Variable> variable in this.Variables)
            {
                // This node's values overwrite same-named entries in the shared table that the
                // macro graph reads during execution.
                Preferences.VariableTable[variable.Key] = variable.Value;
            }
            // inputMaps
            Node[] inputMaps = this.Preferences.AssetProvider.CurrentTerrain.Nodes.Values
                .Where(x => x is MacroPort && ((MacroPort)x).Direction == PortDirection.Input).ToArray();
            // outputMaps
            Node[] outputMaps = ((IEnumerable<Node>)this.Preferences.AssetProvider.CurrentTerrain.Nodes.Values)
                .Where(x => x is MacroPort && (((MacroPort)x).Direction == PortDirection.Output)).ToArray<Node>();
            // reset cache and indexes
            foreach (Node node in outputMaps)
            {
                // Marks the node stale and rebuilds its tree so that no results from an earlier
                // run are reused.
                node.NeedsProcessing();
                node.Tree();
            }
            // set inputs
            foreach (Node node in inputMaps)
            {
                if (inputs.ContainsKey(node.Name))
                {
                    // A map is cached only for MacroPorts whose name matches an input; marking the
                    // node Committed stops it from being rebuilt over that map.
                    this.Preferences.AssetProvider.CurrentAsset.Terrain.CacheResult(node.Id, "MacroMapToExecute", inputs[node.Name], CacheClusters.Temp);
                    node.State = NodeState.Committed;
                }
            }
            // execute
            Dictionary<string, Map> outputs = new Dictionary<string, Map>();
            foreach (Node node in outputMaps)
            {
                // Runs the tree for this MacroPort and then reads the map it cached under
                // MacroMapExecuted; a copy is returned so that the eviction below does not affect
                // it.
                node.ReSortTreeToExecuteProperly();
                Cache cache = this.Preferences.AssetProvider.CurrentTerrain.GetCachedResult(node.Id, "MacroMapExecuted");
                outputs.Add(node.Name, cache.Data.Copy());
            }
            // clear cache of outputs
            foreach (Node node in outputMaps)
            {
                // Removes the temporary results so they are not reused by the next run.
                this.Preferences.AssetProvider.CurrentTerrain.EvictCacheResult(node.Id);
            }
            return outputs;
        }
        catch (Exception ex)
                {
            General.LogError(ex, "Macro.ApplyArgumentsAndExecute failed: {0}");
            // Every failure, including a missing asset, is logged and rethrown as a node failure
            // that carries the original message.
            throw ExHelper.NodeFailed((string)("MMR_1." + ex.Message));
        }
        finally
        {
                // Runs on success and on failure, so the current asset is reassigned and the UI
                // variables are restored either way.
                this.Preferences.AssetProvider.CurrentAsset = this.Preferences.AssetProvider.CurrentTerrain;

            // restore the ui variables
            this.Preferences.RestoreUiVariables();
        }

    }

    #endregion
}
