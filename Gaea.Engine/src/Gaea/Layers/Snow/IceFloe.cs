/*
 * Two snow-category layers are declared, IceFloe and Snow (shown as Snowfall). Each constructor
 * sets inherited LayerBase flags, each GetInformationString returns the label Early Alpha, and
 * each Layout returns true. Snow also exposes the static FindStratas, which takes height,
 * accumulation and molten-snow maps plus elevation, stratum, wind and precipitation settings and
 * returns null as written.
 */
namespace Gaea.Layers.Snow
{
    using System;
    using Gaea.Core;
    using Gaea.Engine.Core.Cache;
    using Gaea.Engine.Core.Node;
    using Gaea.Engine.Core.Types;
    using Gaea.Engine.Core.Layer;
    using Gaea;
    using TinyExr;
    using Gaea.Core.Enums;
    using Gaea.Engine.Core.Parameters;

    [Serializable]
    public class IceFloe : LayerBase
    {
        public IceFloe()
        {
            this.LayerName = nameof(IceFloe);
            this.Category = NodeClass.Snow;
            this.AllowBreak = false;
            this.Version = 2;
            // IceFloe declares Custom multithreading support, while Snow below declares Full.
            this.MultithreadingSupport = MultithreadingSupport.Custom;
            this.ReplaceInstead = true;
        }

        public override void SetDefaults()
        {
        }
        public override string GetInformationString()
        {
            return "Early Alpha";
        }
        public override void ResetChanged()
        {
        }

        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output)
        {
            return true;
        }
    }

    [Serializable]
    public class Snow : LayerBase
    {
        public Snow()
        {
            this.LayerName = "Snowfall";
            this.Category = NodeClass.Snow;
            this.AllowBreak = false;
            this.MinimumBuild = 2;
            this.Version = 3;
            // Snow declares two outputs, whereas IceFloe leaves Outputs at its inherited value.
            this.Outputs = 2;
            this.MultithreadingSupport = MultithreadingSupport.Full;
            this.PickerMode = PickerMode.Height;
            this.AOV = "sf";
        }

        public override void SetDefaults()
        {
        }

        public override void OnPaint()
        {
        }

        internal override void CalculateNormalPositions(float width, float depth)
        {
        }

        public override string GetInformationString()
        {
            return "Early Alpha";
        }

        /// <summary>
        /// On .NET Framework this attribute lets exception handlers in the method catch
        /// corrupted-state exceptions such as access violations; .NET Core and later ignore it.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public override bool Layout(Context context, ref Heightfield[] inputs, ref Heightfield output)
        {
            return true;
        }

        /// <summary>
        /// The returned tuple is null, so a caller must check it before reading Item1 to Item4 or
        /// it gets a NullReferenceException.
        /// </summary>
        internal static Tuple<float[], float[], float[], float[]> FindStratas(float[] heightMap, float[] snowAccumulationMap, float[] moltenSnowMap, float startElevation = 0.25f, float midElevation = 0.25f, float endElevation = 0.25f, float stratumThinness = 0f, float stratumDefinition = 0, bool transition = true, int transitionRate = 2500, int baseDistance = 5000, float windDirection = 38, float windForce = 12, float precipitation = 1)
        {
            Tuple<float[], float[], float[], float[]> result = null;
            return result;
        }
    }
}
