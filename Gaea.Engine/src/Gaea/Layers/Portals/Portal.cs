/*
 * A layer whose output is taken from a heightfield in AppState.GndInputPortalList, matched by
 * SourcePortalName, instead of being computed. YC ignores its inputs; on an empty list or an
 * unknown name it shows a message box and returns false, leaving output unchanged.
 */
using A;
using Gaea.Core;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Export;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Map;
using Gaea.Engine.Core.Module;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Definitions;
using System;
using System.Linq;
using System.Windows;

namespace Gaea.Layers.Portals
{
    [Serializable]
    public class Portal : LayerBase
    {
        /// <summary>
        /// Shown until a source is chosen; it only matches a list entry with the same normalized
        /// name.
        /// </summary>
        private string _sourcePortalName = "Unconnected";
        public Portal()
        {
            Name = "Portal";
            LayerType = NodeClass.Portal;
            NeedsHydrologic = false;
            NeedsErosionInput = false;
            AllowStrokeCache = true;
            AllowSplineCaching = true;
        }

        public string SourcePortalName
        {
            get => _sourcePortalName;
            set => SetProperty(ref _sourcePortalName, value);
        }

        /// <summary>
        /// Raises the change notification for SourcePortalName again without changing its value.
        /// </summary>
        public override void DC()
        {
            OnPropertyChanged(nameof(SourcePortalName));
        }

        public override void GC()
        {
            Console.WriteLine("bl | Name: " + this.SourcePortalName + " source.");
        }

        public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
        {
            if (AppState.GndInputPortalList == null || !AppState.GndInputPortalList.Any())
            {
                MessageBox.Show("Portal is missing source.  Create another Gradient > Export Point Data node and connect to portal.", "Operation Stopped");
                return false;
            }

            // Both names are lower-cased and trimmed, and their spaces are turned into
            // underscores, so "My Source " matches "my_source".
            string portalname = SourcePortalName.ToLower().Trim().Replace(" ", "_");
            var source = AppState.GndInputPortalList.FirstOrDefault(x => x.Name.ToLower().Trim().Replace(" ", "_").Equals(portalname));
            if (source == null)
            {
                MessageBox.Show("Portal Source not found: " + portalname, "Operation Stopped");
                return false;
            }

            // The as cast yields null for a value that is not a Heightfield; true is returned
            // either way.
            output = source.Value as Heightfield;
            return true;
        }

        private bool IsSamePortal(LayerBase load)
        {
            var data = load as Portal;
            if (data == null) return false;

            string portalname = SourcePortalName;
            string loadname = data.SourcePortalName;
            return portalname.ToLower().Trim().Replace(" ", "_").Equals(loadname.ToLower().Trim().Replace(" ", "_"));
        }
    }
}
