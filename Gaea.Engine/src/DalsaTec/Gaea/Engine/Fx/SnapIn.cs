/*
 * A pluggable step that a node can hold: it carries a name, an enabled flag, the owning node and a
 * list of compatible node names, and offers two overridable Process hooks. The base hooks do no
 * work. The by-value overload returns null, and the by-reference overload hands back a reference
 * to the same map, so subclasses supply any real processing.
 */
using Newtonsoft.Json;
using System;

namespace DalsaTec.Gaea.Engine.Fx
{
	//--------------------------------------------------------------------

	public class SnapIn
	{
		/// <summary>
		/// Name for this snap in
		/// </summary>
		private string _name;

		/// <summary>
		/// This node that this snap in belongs to
		/// </summary>
		private Node _parent;

		/// <summary>
		/// Array of nodes this SnapIn is compatible with
		/// </summary>
		private readonly string[] _compatible;
		private bool _isEnabled;

		//--------------------------------------------------------------------

		/// <summary>
		/// Name of node. Serialized.
		/// </summary>
		public string Name
		{
			get => _name;
            set => _name = value;
        }

		/// <summary>
		/// The node that holds this SnapIn
		/// </summary>
		[JsonIgnore]
		public Node Parent
		{
			// Not serialized, so after loading it stays unset until the owning node assigns it
			// again.
			get => _parent;
            set => _parent = value;
        }

		/// <summary>
		/// Array of nodes this SnapIn is compatible with
		/// </summary>
		[JsonIgnore]
		public string[] Compatible {
            get => _compatible;
            init => _compatible = value;
        }

		/// <summary>
		/// True if this snap in is enabled
		/// </summary>
		public bool IsEnabled
		{
			get => _isEnabled;
            set => _isEnabled = value;
        }

		/// <summary>
		/// Internal operation, returns null by default. 
		/// </summary>
		/// <param name="map"></param>
		internal virtual Map Process(Map map)
		{
			return null;
		}

		/// <summary>
		/// Internal operation, 
		/// </summary>
		/// <param name="map"></param>
		internal virtual ref Map Process(ref Map map)
		{
			return ref map;
		}
	}

	//--------------------------------------------------------------------
}
