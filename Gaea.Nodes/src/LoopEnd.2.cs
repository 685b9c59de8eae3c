/*
 * Closes a feedback loop by finding the last LoopBegin in its backward dependency tree. For each
 * extra pass it copies its own input back into that LoopBegin, reseeds and resets the nodes
 * downstream of it, and rebuilds its input's source node. Two priming flags decide whether the
 * loop runs in preview and in thumbnail builds. When the loop does not run, the node either
 * commits nothing or passes its input through. A LoopInProgress flag stops Build from starting
 * again while passes run.
 */
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System.ComponentModel;

namespace DalsaTec.Gaea.Nodes
{
   [Name("LoopEnd")]
   [Family("Routing")]
   [Toolbox(NodeCategory.Utility)]
   [Classification(Classification.Node)]
   [Icon("x-loopend")]
   [ShortCode("le")]
   public class LoopEnd : Node
   {
      /// <summary>
      /// Design-time priming: while false in preview mode, Build only passes the input through.
      /// </summary>
      private bool _primed;
      /// <summary>
      /// Build-time priming, on by default: while false, thumbnail builds return without committing
      /// anything.
      /// </summary>
      private bool _primedBuild;
      private byte _information;
      private int _loops;
      private bool _mutate;
      private int _seed;
      private bool _loopInProgress;

      public LoopEnd()
      {
         _primedBuild = true;
         _loops = 3;
         _mutate = true;
         _seed = Global.GetRandomSeed();
         Name = "Loop End";
         Ports.Add(new Port("In", PortType.In));
      }

      [Group("Primed")]
      [Name("Design Time")]
      [Parameter(false)]
      public bool Primed
      {
         get => _primed;
         set => _primed = value;
      }

      [Name("Build Time")]
      [Parameter(true)]
      public bool PrimedBuild
      {
         get => _primedBuild;
         set => _primedBuild = value;
      }

      [Parameter]
      [Description("WARNING: Do not prime the node until you are ready to execute the loop. The Gaea UI may be locked for the duration of the loop.")]
      [JsonIgnore]
      public byte Information
      {
         // Build never reads this value; the property carries the warning description and is left
         // out of JSON.
         get => _information; set => _information = value;
      }

      [Group("Loop")]
      [Parameter(2, 2, 50)]
      public int Loops
      {
         get => _loops;
         set => _loops = value;
      }

      [Parameter(true)]
      public bool MutateSeeds
      {
         get => _mutate;
         set => _mutate = value;
      }

      [Parameter(Engine.Fx.Parameters.Seed)]
      public int Seed
      {
         get => _seed;
         set => _seed = value;
      }

      internal override void UpdateUI()
      {
         // Seed is shown only while MutateSeeds is on.
         VisibilityTable["Seed"] = MutateSeeds;
      }

      [JsonIgnore]
      private bool LoopInProgress
      {
         get => _loopInProgress;
         set => _loopInProgress = value;
      }

      internal override void Build()
      {
         if (State.IsCancellingOrRestarting) throw ExHelper.NodeCancelled("Node execution");
         // A Build reached while passes are running returns at once, so rebuilding upstream cannot
         // start a nested loop.
         if (LoopInProgress) return;

         // Unprimed preview commits a copy of the input and queues this node for rebuild, with no
         // looping.
         if (Application.Mode == ApplicationMode.Preview && !Primed)
         {
            Commit(In.SafeGetMap().Copy(), true, true);
            Application.QueueForRebuild(Thumbprint);
            return;
         }

         // The is-pattern binds before &&, so this returns only in a thumbnail mode with
         // PrimedBuild off, committing nothing.
         if (Application.Mode is ApplicationMode.Thumbnail or ApplicationMode.ThumbnailAsset && !PrimedBuild) return;
         var nodes = this.GetBackwardsDependencyTree().ToArray();
         var parent = In.Parent;
         // With no LoopBegin upstream, the passes are skipped and the node falls through to the
         // plain pass-through commit below.
         var loop = nodes.LastOrDefault(x => x is LoopBegin) as LoopBegin;

         if (loop != null)
         {
            try
            {
               LoopInProgress = true;
               // Counting from 1 gives Loops minus one feedback passes: Loops 3 runs passes l=1
               // and l=2.
               for (var l = 1; l < Loops; l++)
               {
                  if (State.IsCancellingOrRestarting)
                  {
                     LoopInProgress = false;
                     throw ExHelper.NodeCancelled("Node execution");
                  }

                  var parent2 = Ins[1].Connections[0].TargetNode();

                  // For a Combine, the sources of each of its inputs are built rather than the
                  // Combine itself.
                  if (parent2 is Combine combine)
                  {
                     var ins = combine.Ins;

                     for (var k = 0; k < ins.Length; k++)
                     {
                        var p = ins[k].Connections[0].TargetNode();
                        p?.Build();
                     }
                  }
                  else parent2?.Build();

                  // The input from the previous pass becomes the LoopBegin's output, so the next
                  // pass starts from it.
                  loop.Commit(In.SafeGetMap().Copy(), true, true);

                  var nodes2 = loop.GetForwardsDependencyTree();

                  for (var k = 0; k < nodes2.Length; k++)
                  {
                     var n = nodes2[k];

                     // The LoopBegin and the node built above keep their seeds and spinners; each
                     // other downstream node is reset, and gets a new seed when MutateSeeds is on.
                     if (n != loop && n != parent2)
                     {
                        if (MutateSeeds) n.GenerateNewSeed();
                        Spinners.Get(n.Id).Reset();
                     }
                  }

                  if (State.IsCancellingOrRestarting)
                  {
                     LoopInProgress = false;
                     throw ExHelper.NodeCancelled("Node execution");
                  }

                  Engine.State.Engine = EngineState.Loop;
                  // Rebuilding the input's parent recomputes the chain from the LoopBegin with the
                  // fed-back data, under the Loop engine state.
                  parent.Build();

                  if (State.IsCancellingOrRestarting)
                  {
                     LoopInProgress = false;
                     throw ExHelper.NodeCancelled("Node execution");
                  }
               }
            }
            catch (Exception)
            {
               // The flag is cleared before rethrowing; finally clears it again and queues the
               // LoopBegin for rebuild whether or not the passes finished.
               LoopInProgress = false;
               throw;
            }
            finally
            {
               LoopInProgress = false;
               Application.QueueForRebuild(loop.Thumbprint);
            }
         }

         if (State.IsCancellingOrRestarting)
         {
            LoopInProgress = false;
            throw ExHelper.NodeCancelled("Node execution");
         }

         // After the passes the engine returns to Session state and the last input is committed as
         // this node's output.
         Engine.State.Engine = EngineState.Session;
         Commit(In.SafeGetMap().Copy(), true, true);
         Application.QueueForRebuild(Thumbprint);
      }
   }
}
