/*
 * Runs the bulbous process on a copy of the input map with the Scale and Jitter settings and
 * commits what it returns.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using static DalsaTec.Gaea.Nodes.NodeInputs;

namespace DalsaTec.Gaea.Nodes
{
	[Family("Structure")]
	[Name("Bulbous")]
	[ShortCode("bu")]
	[Toolbox(NodeCategory.Mask)]
	[Classification(Classification.Process)]
	public class Bulbous: Node
	{
		private float _scale = 0.5f;

		public Bulbous()
		{
			Name = "Bulbous";
		}

		[Parameter(0.5f, 0f, 1f)]
		public float Scale
		{
			get { return _scale; }
			set { _scale = value; }
		}
        
		/// <summary>
		/// Jitter starts at 0, so by default the process gets no jitter.
		/// </summary>
		[Parameter(0f, 0f, 1f)]
		public float Jitter { get; set; }
		
		internal override void Build()
		{
            Map inMap = Check<Map>(In).Copy();
            inMap = Migrated.BulbousProcess(inMap, Scale, Jitter);
			Commit(inMap);
		}
	}
}
