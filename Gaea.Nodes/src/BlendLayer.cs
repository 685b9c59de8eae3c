using System;
using System.ComponentModel;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>
    /// Defines a <see cref="Module"/>'s and <see cref="Map"/>'s bend layer. 
    /// This allows you to define the level and mask of their blending with other <see cref="Map"/> when used by a <see cref="Components.ITerrainProvider"/>.
    /// </summary>
    public class BlendLayer : IPropable
    {

        /// <summary>
        /// Gets or sets the method by which this <see cref="BlendLayer"/> is used to mask and blend the parent <see cref="Map"/> with other <see cref="Map"/> objects <see cref="Components.ITerrainProvider"/> inside a 
        /// <see cref="Components.ITerrainGraph"/>.
        /// </summary>
        [Parameter(Parameters.BlendModeSelectionDisplay, BlendMode.Blend, 0, 1)]
        public BlendMode BlendMode { get; set; }

        /// <summary>
        /// Gets or sets how much this <see cref="BlendLayer"/> is used when being applied to the source and mask <see cref="Map"/>'s, where 0 is not at all and 1 is in full effect.
        /// </summary>
        [Parameter(1, 0, 1)]
        public float Blending { get; set; } = 1f;

        /// <summary>
        /// Gets or sets a range of values which activate in evaluating the <see cref="Mask"/>.
        /// </summary>
        [Parameter(0, 1, 0, 1)]
        public Float2 Range { get; set; } = new Float2(0f, 1f);

        /// <summary>
        /// Gets or sets a range of values which activate in evaluating the <see cref="Mask2"/>.
        /// </summary>
        [Parameter(0, 1, 0, 1)]
        public Float2 Range2 { get; set; } = new Float2(0f, 1f);

        /// <summary>
        /// Gets or sets sharpness of edges when evaluating the <see cref="Mask"/>.
        /// </summary>
        [Parameter(0.0001f, 0.0001f, 1)]
        public float Falloff { get; set; } = 0.0005f;

        /// <summary>
        /// Gets or sets sharpness of edges when evaluating the <see cref="Mask2"/>.
        /// </summary>
        [Parameter(0.0001f, 0.0001f, 1)]
        public float Falloff2 { get; set; } = 0.0005f;

        /// <summary>
        /// Gets or sets the amount the <see cref="Mask"/> gets warped in for more organic features.
        /// </summary>
        [Parameter(0, 0, 1)]
        public float Warp { get; set; }

        /// <summary>
        /// Gets or sets the size of the organic feature created by warping the <see cref="Mask"/>.
        /// </summary>
        [Parameter(0.25f, 0, 1)]
        public float Size { get; set; } = 0.25f;

        /// <summary>
        /// Color carries no range arguments, unlike the other parameters in this class.
        /// </summary>
        [Parameter()]
        public Color Color { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="BlendLayer"/> is active and using this when being applied to the source and mask <see cref="Map"/>'s.
        /// </summary>
        [Parameter(true, 0, 1)]
        [DefaultValue(true)]
        public bool IsVisible { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether the <see cref="Mask"/> of this <see cref="BlendLayer"/> is used to carve masked areas from inside.
        /// </summary>
        [Parameter(false, 0, 1)]
        public bool IsSimplified { get; set; }
        /// <summary>
        /// Order and Index have no Parameter attribute, so they are not exposed as editable
        /// parameters the way the other properties are.
        /// </summary>
        public int Order { get; set; }
        public int Index { get; set; }
    }
}
