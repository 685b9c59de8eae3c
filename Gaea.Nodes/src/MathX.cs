/*
 * Evaluates the text Expression over up to three input maps named a, b and c, and outputs the
 * resulting map. Build passes the maps as a tuple to Evaluator.Evaluate along with the context
 * resolution and the coordinate option. A non-empty error string becomes a node failure; otherwise
 * the composite is committed. RunComputation runs the same evaluation without committing and
 * returns only the error string.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes
{
    [Family("Utilities")]
    [Name("Math")]
    [Toolbox(NodeCategory.Routing)]
    [Classification(Classification.Processor)]
    [ShortCode("mth")]
    public class MathX : Node
    {
        #region NodeSetup

        const string PORT_B = "b";
        const string PORT_C = "c";

        public MathX()
        {
            Name = "MathX";
            In.DisplayName = PORT_A;

            Ports.Add(new Port(PORT_B, PortType.Map) { DisplayName = "Map B" });
            Ports.Add(new Port(PORT_C, PortType.Map) { DisplayName = "Map C (opt.)" });

        }
            
        #endregion

        #region Parameters

        /// <summary>
        /// The default expression doubles every value of map A.
        /// </summary>
        [Parameter(Parameters.Text)]
        public string Expression { get; set; } = "a * 2";

        [Parameter(Parameters.ActionButton, "terminal-2")]
        [Name("Open Editor")]
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public bool OpenEditor { get; set; }

        [Parameter(false)]
        public bool NormalizedCoordinates { get; set; } = false;

        #endregion

        #region Behavior

        internal override void UpdateUI()
        {
            // The OpenEditor button is always hidden, whatever the other settings are.
            VisibilityTable[nameof(OpenEditor)] = false;
        }

        // The core procedure.
        internal override void Build()
        {
            // Read the incoming map(s).
            var map = In.GetMap()?.Copy();
            // Only map A is copied; B and C are handed to the evaluator as fetched.
            var mapb = In.GetMap(PORT_B);
            var mapc = In.GetMap(PORT_C);

            var maps = (map, mapb, mapc);
            Map composite = null;
            var error = Evaluator.Evaluate(Expression, ref maps, ref composite, new Evaluator.Options { Resolution = context.Resolution, Normalized = NormalizedCoordinates });

            // A null or empty error means success. Any other text aborts the build before Commit.
            if (!string.IsNullOrEmpty(error)) throw ExHelper.NodeFailed(error);

            Commit(composite, true, true);
        }

        // External utility procedure to evaluate result.
        internal string RunComputation(string expression, Map a, Map b = null, Map c = null)
        {
            Map m = null;
            var maps = (a, b, c);
            // The resolution is read from a, so a must not be null. The computed map m is
            // discarded, and the caller receives only the error string.
            return Evaluator.Evaluate(expression, ref maps, ref m, new Evaluator.Options { Resolution = a.Resolution, Normalized = NormalizedCoordinates });
        }
        #endregion
    }
}
