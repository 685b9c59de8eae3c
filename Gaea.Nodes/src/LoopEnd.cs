/*
 * Repeats the part of the graph between a LoopBegin and this node a set number of times, then
 * passes the last map on. Build first checks cancellation, re-entry and the priming flag for the
 * current application mode. It then finds the upstream LoopBegin and, on each pass, builds the
 * node on the second input and feeds the current input map back into the LoopBegin. It then marks
 * the nodes after the LoopBegin for reprocessing, reseeding them if asked, and re-runs the
 * upstream node. Once the passes end, the engine state is reset and the final input map is
 * committed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
namespace DalsaTec.Gaea.Nodes;

[Name("LoopEnd")]
[Family("Routing")]
[Classification(Classification.Combine)]
[Toolbox(NodeCategory.Routing)]
[Icon("x-loopend")]
[ShortCode("le")]
public class LoopEnd:Node
{
    /// <summary>
    /// Priming gates: _primed applies in Design mode, _primedBuild in Automation and Build modes;
    /// without the matching flag no loop runs.
    /// </summary>
    private bool _primed;
    private bool _primedBuild;
    private byte _info;
    private int _loops;
    private bool _mutateSeeds;
    private int _seed;

    
    #region Constructors

    public LoopEnd()
    {
        _primedBuild = (bool)true;
        _loops = (int)3;
        _mutateSeeds = (bool)true;
        _seed = Gaea.Engine.Global.GetRandomSeed();
        Name = (string)"LoopEnd";
        Ports.Add(new Port((string)"In", PortType.In));
    }

    #endregion

    #region Serialized Properties

    [Group("Primed")]
    [Parameter(false, 0f, 1f)]
    [Name("Design Time")]
    public bool Primed
    {
        get
        {
            return this._primed;
        }
        set
        {
            this._primed = (bool)value;
        }
    }

    [Parameter(true, 0f, 1f)]
    [Name("Build Time")]
    public bool PrimedBuild
    {
        get
        {
            return this._primedBuild;
        }
        set
        {
            this._primedBuild = (bool)value;
        }
    }

    /// <summary>
    /// Excluded from JSON, so the value is never saved; the property exists to show the warning
    /// text.
    /// </summary>
    [Parameter]
    [Description("WARNING: Do not prime the node until you are ready to execute the loop. The Gaea UI may be locked for the duration of the loop.")]
    [Newtonsoft.Json.JsonIgnore]
    public byte Information
    {
        get
        {
            return this._info;
        }
        set
        {
            this._info = (byte)value;
        }
    }

    [Group("Loop")]
    [Parameter(2f, 2f, 50f)]
    public int Loops
    {
        get
        {
            return this._loops;
        }
        set
        {
            this._loops = (int)value;
        }
    }

    [Parameter(true, 0f, 1f)]
    public bool MutateSeeds
    {
        get
        {
            return this._mutateSeeds;
        }
        set
        {
            this._mutateSeeds = (bool)value;
        }
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get
        {
            return this._seed;
        }
        set
        {
            this._seed = (int)value;
        }
    }
    #endregion




    #region Properties

    /// <summary>
    /// Set while passes are running so that a Build reached again through the re-executed graph
    /// returns at once instead of starting a nested loop.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    private bool LoopInProgress { get; set; } = false;

    #endregion

    #region Internal Methods

    internal override void UpdateUI()
    {
        // The Seed field is shown only when seeds are mutated, since it has no other use here.
        this.VisibilityTable["Seed"] = (bool)(this.MutateSeeds);
    }

    internal override void Build()
    {
        Node node;
        LoopBegin loopStart;

        if (Global.TokenSource.IsCancellationRequested) throw ExHelper.NodeCancelled((string)"LE_1");
        if (this.LoopInProgress) return;

        // In Design mode an unprimed loop acts as a pass-through: it commits a copy of the input
        // and caches it without repeating anything.
        if ((this.Preferences.ApplicationMode == ApplicationMode.Design && !this.Primed))
        {
            this.Commit((Map)(this.In.GetMap().Copy()), (bool)true, (bool)true);
            this.Preferences.CacheResult((string)this.Thumbprint);
            return;
        }

        // In Automation and Build modes an unprimed node returns without committing any result.
        if ((this.Preferences.ApplicationMode == ApplicationMode.Automation || this.Preferences.ApplicationMode == ApplicationMode.Build) && !this.PrimedBuild) return;

        Node[] tree = this.Tree().ToArray();
        node = (Node)this.In.Parent;


        // The last LoopBegin in tree order is taken as the start; with none, the loop block is
        // skipped and only the final commit runs.
        loopStart = (LoopBegin)tree.LastOrDefault((Func<Node, bool>)((Node x) => x is LoopBegin));

        if ( loopStart != null)
        {
            try
            {
                this.LoopInProgress = (bool)true;
                // Runs Loops minus one passes, for example two when Loops is 3; the input map
                // already holds one pass when Build starts.
                for ( long i = (long)1; i < (long)(this.Loops); i += 1 )
                {
                    if ( Global.TokenSource.IsCancellationRequested)
                    {
                        this.LoopInProgress = (bool)false;
                        throw ExHelper.NodeCancelled((string)"LE_2");
                    }

                    // A Combine on the second input has each of its connected inputs built rather
                    // than the Combine itself.
                    Node doNode = this.Ins[1].GetNode();

                    if ((doNode is Combine))
                    {
                        Combine combine = (Combine)(doNode);
                        Port[] ins_Array = (Port[])(combine.Ins);
                        long num = (long)0;
                        for ( ; num < (long)ins_Array.Length; num += 1 )
                        {
                            Port inPort = ins_Array[(int)num];
                            Node node1 = inPort.GetNode();

                            if (node1 != null) node1.Build();
                        }
                    }
                    else if (doNode != null) doNode.Build();

                    // Feeds this pass's output back into the LoopBegin so the next pass starts
                    // from it.
                    loopStart.Commit((Map)(this.In.GetMap().Copy()), (bool)true, (bool)true);

                    Node[] lTree = (Node[])(loopStart.Tree());
                    long num2 = (long)0;

                    for ( ; (long)(lTree.Length) > num2; num2 += 1 )
                    {
                        Node node2 = lTree[(int)num2];

                        // The LoopBegin and the node on the second input keep their state; every
                        // other downstream node is reseeded if enabled and marked stale.
                        if ((!object.ReferenceEquals(node2, loopStart) && !object.ReferenceEquals(node2, doNode)))
                        {
                            if (this.MutateSeeds) node2.MutateSeed();

                            node2.NeedsProcessing();
                        }
                    }

                    if (Global.TokenSource.IsCancellationRequested)
                    {
                        this.LoopInProgress = (bool)false;
                        throw ExHelper.NodeCancelled((string)"LE_3");
                    }
                    State.Engine = EngineState.MacroIsWorking;
                    // Re-executes the graph from the node feeding this one, which produces the
                    // next input map.
                    node.ReSortTreeToExecuteProperly();

                    if (Global.TokenSource.IsCancellationRequested)
                    {
                        this.LoopInProgress = (bool)false;
                        throw ExHelper.NodeCancelled((string)"LE_4");
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from a pass ends the loop here, including the cancellation
                // exceptions thrown above, and is passed on; finally then clears the flag and
                // caches the LoopBegin result.
                this.LoopInProgress = (bool)false;
                throw;
            }
            finally
            {
                this.LoopInProgress = (bool)false;
                this.Preferences.CacheResult((string)loopStart.Thumbprint);
            }
        }

        // A cancellation requested after the last pass, or with no LoopBegin, is raised here.
        if (Global.TokenSource.IsCancellationRequested)
        {
            this.LoopInProgress = (bool)false;
            throw ExHelper.NodeCancelled((string)"LE_5");
        }
        State.Engine = EngineState.MacroNotWorking;
        // Commits a copy of the map after the last pass as this node's output.
        this.Commit((Map)(this.In.GetMap().Copy()), (bool)true, (bool)true);
        this.Preferences.CacheResult((string)this.Thumbprint);
    }

    #endregion
}
