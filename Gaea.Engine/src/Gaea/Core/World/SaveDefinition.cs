/*
 * A serializable settings object whose every public property carries [XmlAttribute], so
 * XmlSerializer writes each one as an attribute named after the property. The constructor supplies
 * starting values for some fields, and the rest keep their type defaults.
 */
using System;
using System.Xml.Serialization;

namespace Gaea.Core.World
{
	[Serializable]
	public class SaveDefinition
	{
		private string location;

		private int format;

		private bool saveTor;

		private float resampleMin;

		private float resampleMax;

		private int scaling;

		private bool plusOne;

		private int tileMode;

		private int tileResolution;

		private bool flipTilesY;

		private int meshScale;

		private int meshVertexCount;

		private int meshLod;

		private bool meshSkirt;

		private bool meshTextureCoords;

		private bool meshQuad;
	
		/// <summary>
		/// Only location, format, saveTor, resampleMax, tileResolution, meshVertexCount and
		/// meshTextureCoords get values here. resampleMin, scaling, plusOne, tileMode, flipTilesY,
		/// meshScale, meshLod, meshSkirt and meshQuad stay 0 or false.
		/// </summary>
		public SaveDefinition()
		{
			location = A.LYU.D(37008);
			format = A.KYU.D(86188);
			saveTor = A.KYU.D(86192) != 0;
			
			resampleMax = A.KYU.dld(86196);
			tileResolution = A.KYU.D(86200);
			meshVertexCount = A.KYU.D(86204);
			meshTextureCoords = A.KYU.D(86208) != 0;
		}
		
		/// <summary>
		/// XmlSerializer creates the object through the parameterless constructor before reading
		/// attributes, so an attribute missing from the XML keeps the constructor's value. Renaming
		/// a property changes its attribute name, and files saved earlier then no longer fill it.
		/// </summary>
		[XmlAttribute]
		public string Location
		{
			get
			{
				return location;
			}
			set
			{
				location = value;
			}
		}
		
		[XmlAttribute]
		public int Format
		{
			get
			{
				return format;
			}
			set
			{
				format = value;
			}
		}
		
		[XmlAttribute]
		public bool SaveTOR
		{
			get
			{
				return saveTor;
			}
			set
			{
				saveTor = value;
			}
		}
		
		[XmlAttribute]
		public float ResampleMin
		{
			get
			{
				return resampleMin;
			}
			set
			{
				resampleMin = value;
			}
		}
		
		[XmlAttribute]
		public float ResampleMax
		{
			get
			{
				return resampleMax;
			}
			set
			{
				resampleMax = value;
			}
		}
		
		[XmlAttribute]
		public int Scaling
		{
			get
			{
				return scaling;
			}
			set
			{
				scaling = value;
			}
		}
		
		[XmlAttribute]
		public bool PlusOne
		{
			get
			{
				return plusOne;
			}
			set
			{
				plusOne = value;
			}
		}
		
		[XmlAttribute]
		public int TileMode
		{
			get
			{
				return tileMode;
			}
			set
			{
				tileMode = value;
			}
		}
		
		[XmlAttribute]
		public int TileResolution
		{
			get
			{
				return tileResolution;
			}
			set
			{
				tileResolution = value;
			}
		}
		
		[XmlAttribute]
		public bool FlipTilesY
		{
			get
			{
				return flipTilesY;
			}
			set
			{
				flipTilesY = value;
			}
		}
		
		[XmlAttribute]
		public int MeshScale
		{
			get
			{
				return meshScale;
			}
			set
			{
				meshScale = value;
			}
		}
		
		[XmlAttribute]
		public int MeshVertexCount
		{
			get
			{
				return meshVertexCount;
			}
			set
			{
				meshVertexCount = value;
			}
		}
		
		[XmlAttribute]
		public int MeshLOD
		{
			get
			{
				return meshLod;
			}
			set
			{
				meshLod = value;
			}
		}
		
		[XmlAttribute]
		public bool MeshSkirt
		{
			get
			{
				return meshSkirt;
			}
			set
			{
				meshSkirt = value;
			}
		}
		
		[XmlAttribute]
		public bool MeshTextureCoords
		{
			get
			{
				return meshTextureCoords;
			}
			set
			{
				meshTextureCoords = value;
			}
		}
		
		[XmlAttribute]
		public bool MeshQuad
		{
			get
			{
				return meshQuad;
			}
			set
			{
				meshQuad = value;
			}
		}
	}
}
