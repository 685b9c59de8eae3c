/*
 * Serializable data holders with plain get/set properties. A NodeHelp carries a name, a
 * description and an array of Flub entries, and each Flub can nest more Flub entries through its
 * own Flubs array, which forms a tree.
 */
using System;

namespace DalsaTec.Gaea.Engine.Core 
{ 
	[Serializable] 
	public class Flub 
	{ 
		private string _name; 
		private string _description; 
		private string _type; 
		private bool _isGroup; 
		/// <summary>
		/// No field has an initializer, so Flubs stays null until it is set.
		/// </summary>
		private Flub[] _flubs; 
		
		// Properties 
		public string Name 
		{ 
			get => _name; 
			set => _name = value; 
		} 
		
		public string Description 
		{ 
			get => _description; 
			set => _description = value; 
		} 
		
		public string Type 
		{ 
			get => _type; 
			set => _type = value; 
		} 
		
		public bool IsGroup 
		{ 
			get => _isGroup; 
			set => _isGroup = value; 
		} 
		
		public Flub[] Flubs 
		{ 
			get => _flubs; 
			set => _flubs = value; 
		} 
	} 
	
	[Serializable] 
	public class NodeHelp 
	{ 
		private string _name; 
		private string _description; 
		private Flub[] _flubs; 
		
		public string Name 
		{ 
			get => _name; 
			set => _name = value; 
		} 
		
		public string Description 
		{ 
			get => _description; 
			set => _description = value; 
		} 
		
		public Flub[] Flubs 
		{ 
			get => _flubs; 
			set => _flubs = value; 
		} 
	} 
}
