using EngineSession = global::ProjectSession;
/*
 * Carries the per-build settings that a node or tile reads during a terrain build: the kind of
 * build, the target resolution, the current cache cluster, whether nodes may pick their own
 * internal resolutions, and the tile bounds for tiled builds. It is a plain mutable holder, and
 * nothing here validates or links these values.
 */
namespace DalsaTec.Gaea.Engine.Fx
{
	/// <summary>
	/// The build context is passed around to individual nodes/tiles - it determines the work plan for the engine
	/// </summary>
	public class BuildContext
	{
		/// <summary>
		/// A node's build starting and finishing, as the editor subscribes to them.
		/// </summary>
		internal static event global::BuildOrchestrator.NodeStartedHandler BuildStarted
		{
			add => global::BuildOrchestrator.NodeStarted += value;
			remove => global::BuildOrchestrator.NodeStarted -= value;
		}

		internal static event global::BuildOrchestrator.NodeFinishedHandler BuildFinishedNode
		{
			add => global::BuildOrchestrator.NodeFinished += value;
			remove => global::BuildOrchestrator.NodeFinished -= value;
		}

		/// <summary>
		/// The nodes built on the way to the requested one, cancelled ones included (result Quit).
		/// </summary>
		internal static event global::BuildOrchestrator.NodeCompletedHandler BuildFinishedCancelled
		{
			add => global::BuildOrchestrator.NodeCompleted += value;
			remove => global::BuildOrchestrator.NodeCompleted -= value;
		}

		private BuildContextType type;
		private Resolution resolution;
		private CacheClusters clusters;
		private bool local;
		private Bucket tile; // tile bounds, which will be appended to the cache key to do full hash rather than int

		/// <summary>
		/// Constructor
		/// </summary>
		public BuildContext()
		{
			// The parameterless form takes its resolution from the session's current preview
			// resolution, so the engine session must already hold a terrain state; that assignment
			// replaces the 4096 value set here first.
			resolution = new Resolution(4096);
			local = true;
			Resolution = new Resolution(EngineSession.CurrentTerrainState.PreviewResolution);    // default if none provided
			Current = this;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="resolution">The specified build resolution</param>
		public BuildContext(Resolution resolution)
		{
			this.resolution = new Resolution(4096);
			// Both constructors allow local resolutions by default; Type, Cluster and Tile keep
			// their default values until assigned.
			local = true;
			Resolution = resolution;
			Current = this;
		}

		/// <summary>
		/// The kind of build context this is
		/// </summary>
		public BuildContextType Type
		{
			get
			{
				return type;
			}
			set
			{
				type = value;
			}
		}

		/// <summary>
		/// The desired resulution of the build
		/// </summary>
		public Resolution Resolution
		{
			get
			{
				return resolution;
			}
			set
			{
				resolution = value;
			}
		}

		/// <summary>
		/// Specifies the current cluster 
		/// </summary>
		public CacheClusters Cluster
		{
			get
			{
				return clusters;
			}
			set
			{
				clusters = value;
			}
		}

		/// <summary>
		/// True if nodes can request their own totally-internal resolutions
		/// </summary>
		public bool AllowLocalResolutions
		{
			get
			{
				return local;
			}
			set
			{
				local = value;
			}
		}

		/// <summary>
		/// When tile building bound resolution, this will indicate the tile we're building
		/// </summary>
		public Bucket Tile
		{
			get { return tile; }
			set { tile = value; }
		}

		/// <summary>The build context made last (the one the running build uses).</summary>
		public static BuildContext Current { get; private set; }

		/// <summary>What the application is building for (preview, bake, render ...).</summary>
		public ApplicationMode Mode { get; set; }

		public ApplicationMode ApplicationMode { get => Mode; set => Mode = value; }

		/// <summary>The node built before the current one.</summary>
		public Node PreviousNode { get; set; }

		/// <summary>The terrain of the session's current asset.</summary>
		public Terrain Terrain => EngineSession.Terrain;

		/// <summary>A copy of this context's settings as they stand now; making it does not change Current.</summary>
		public BuildContext GetSnapshot() => (BuildContext)MemberwiseClone();
	}
}
