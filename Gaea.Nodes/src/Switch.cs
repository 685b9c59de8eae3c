/*
 * Forwards a copy of one of two inputs, the primary In and the Alternate port at Ins[1].
 * SwitchRoute sets which one is preferred, and the other is used when the preferred one has no
 * map. The chosen map's render intent is applied before the commit. Reconstruct can release the
 * Alternate input, depending on DiscardAlternate and the application mode.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes
{
    [Name("Switch")]
    [Family("Routing")]
    [Toolbox(NodeCategory.RoutingGeneratorsProcessors)]
    [Classification(Classification.Predictable)]
    [Icon("x-switch")]
    [ShortCode("swt")]
    public class Switch : Node
    {
        private const string PORT_Alternate = "Alternate";

        public Switch()
        {
            Name = "Switch";

            Ports.Add(new Port(this, PORT_Alternate) { Type = PortType.Fixed });
        }

        internal override string[] CheckValidity()
        {
            // No validity problems are reported here; missing inputs are dealt with in Build.
            return [];
        }

        private bool _switch;

        [Parameter(false)]
        public bool SwitchRoute
        {
            get { return _switch; }
            set { _switch = value; }
        }

        private bool _discardAlt;

        /// <summary>
        /// Allows for the discard of the alternate port when in final build.
        /// </summary>
        [Parameter(false)]
        [Name("Discard Alt in Final Build")]
        public bool DiscardAlternate
        {
            get { return _discardAlt; }
            set { _discardAlt = value; }
        }

        internal override void Reconstruct()
        {
            // The Alternate input is released whenever DiscardAlternate is set and the mode is
            // anything other than ApplicationMode.Render.
            if(DiscardAlternate && context.Mode != ApplicationMode.Render)
            {
                Ins[1].ReleaseInput();
            }
            
        }

        internal override void Build()
        {
            Map m1 = In.Input;
            Map m2 = Ins[1].Input;

            // It is an error only when both inputs are missing, and the message names the
            // Alternate port.
            if(m1 == null && m2 == null)
            {
                throw ExHelper.RequiredNotConnected(PORT_Alternate);
            }

            if (SwitchRoute)
            {
                if (m2 != null)
                {
                    // The intent is taken from the chosen map before Commit, so the output carries
                    // that source's render intent.
                    SetIntent(m2.Info.RenderIntent, true);
                    Commit(m2.Copy(), true, true);
                }
                else if(m1 != null)
                {
                    SetIntent(m1.Info.RenderIntent, true);
                    Commit(m1.Copy(), true, true);
                }
            }
            else
            {
                if (m1 != null)
                {
                    SetIntent(m1.Info.RenderIntent, true);
                    Commit(m1.Copy(), true, true);
                }
                else if (m2 != null)
                {
                    SetIntent(m2.Info.RenderIntent, true);
                    Commit(m2.Copy(), true, true);
                }
            }
        }
    }
}
