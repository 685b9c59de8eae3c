/*
 * A small serializable value pairing an integer position with a boolean rotation, both written as
 * XML attributes. Every accessor passes any thrown exception to ehtrck.Track and then rethrows it.
 */
using System;
using System.Xml.Serialization;

namespace Gaea.Engine.Core.World {
	[Serializable]
	public struct CrossSection {
		private int position;
		private bool rotation;

		[XmlAttribute]
		public int Position {
			get {
				try{
return position;
}catch(System.Exception ex){ehtrck.Track(ex,this);throw;}
			}
			set {
				// The setter also passes the rejected incoming value to Track.
				try{ position = value;
}catch(System.Exception ex){ehtrck.Track(ex,this,value);throw;}}
		}

		[XmlAttribute]
		public bool Rotation {
			get {
				try{
return rotation;
}catch(System.Exception ex){ehtrck.Track(ex,this);throw;}
			}
			set {
				try{rotation = value;
}catch(System.Exception ex){ehtrck.Track(ex,this,value);throw;}}
		}
	}
}
