/*
 * Extends the build context with a dictionary of cache collections keyed by node id, each mapping
 * port names to caches, so a build's caches travel with its settings. Both constructors mark the
 * context as a preview build. GetCache looks up one cache by node and port, and PurgeCache
 * disposes every cache and empties the store.
 */
using System.Collections.Generic;
using EngineSession = global::ProjectSession;

namespace DalsaTec.Gaea.Engine.Fx
{
	/// <summary>
	/// A portable version of a build context, which holds all the caches required for build in a serializable dictionary
	/// </summary>
	public class PortableBuildContext : BuildContext
	{

		/// <summary>
		/// Constructor, implies preview resolution
		/// </summary>
		public PortableBuildContext()
		{
			Resolution = new Resolution(EngineSession.CurrentTerrainState.PreviewResolution);    // default if none provided
			Type = BuildContextType.Preview;
		}

		private Dictionary<int, CacheCollection> _local = new Dictionary<int, CacheCollection>();

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="resolution">The specified resolution for this object</param>
		public PortableBuildContext(Resolution resolution)
		{
			// This overload still runs the base parameterless constructor, which reads the
			// session's preview resolution before it is replaced here.
			Resolution = resolution;
			Type = BuildContextType.Preview;
		}

		public Dictionary<int, CacheCollection> Local
		{
			get { return _local; }
			set { _local = value; }
		}

		/// <summary>
		/// Gets a cache object
		/// </summary>
		/// <param name="id">The node id</param>
		/// <param name="port">The port name</param>
		/// <returns>A Cache</returns>
		public Cache GetCache(int id, string port)
		{
			// find id
			if (Local.ContainsKey(id))
			{
				// find port
				Cache cs;
				// TryGetValue leaves cs null when the port is absent, so a missing node and a
				// missing port both return null.
				Local[id].TryGetValue(port, out cs);
				// return it
				return cs;
			}
			// null
			return null;
		}

		public void AddCache()
		{
		}

		public void PurgeCache()
		{
			foreach (KeyValuePair<int, CacheCollection> caches in Local)
			{
				foreach (KeyValuePair<string, Cache> cache in caches.Value)
				{
					cache.Value.Dispose();
				}

				// Inner collections can be cleared inside the loop because only the outer
				// dictionary is being enumerated; Local itself is cleared after the loop, since
				// changing it mid-enumeration would throw.
				caches.Value.Clear();
			}

			Local.Clear();
		}
	}
}
