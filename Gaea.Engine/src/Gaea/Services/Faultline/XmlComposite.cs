/*
 * Turns an XML stream into a tree of plain nodes, each holding an element name, its attributes as
 * strings and its child nodes, and reads typed attribute values back with fallbacks. Composite
 * walks the reader once, keeping a stack of open elements whose top receives each new child. The
 * node it returns is a nameless root whose first child is the document element. The GetAttribute
 * overloads parse the stored string on demand and return the caller's default when the attribute
 * is missing or does not parse.
 */
using System;
using System.Collections;
using System.Xml;

namespace Gaea.Services.Faultline
{
	internal class XmlComposite
	{
		internal string m_elementName;
		internal ArrayList m_subElements;
		internal Hashtable m_attributes;

		internal XmlComposite()
		{
		}

		public override string ToString()
		{
			return m_elementName;
		}

		/// <summary>
		/// Checks the field rather than Items, so asking does not allocate an empty list.
		/// </summary>
		internal bool HasSubElements
		{
			get
			{
				return (m_subElements != null && m_subElements.Count > 0);
			}
		}
		/// <summary>
		/// Created on first access, so callers can add children without a null check.
		/// </summary>
		internal ArrayList Items
		{
			get
			{
				if (m_subElements == null)
				{
					m_subElements = new ArrayList();
				}
				return m_subElements;
			}
		}

		/// <summary>
		/// On the root returned by Composite this is the document element. It is null when there
		/// are no children.
		/// </summary>
		internal XmlComposite FirstSub
		{
			get
			{
				if (m_subElements == null || m_subElements.Count < 1)
				{
					return null;
				}
				return m_subElements[0] as XmlComposite;
			}
        }
		internal XmlComposite LastSub
		{
			get
			{
				if (m_subElements == null || m_subElements.Count < 1)
				{
					return null;
				}
				return m_subElements[m_subElements.Count-1] as XmlComposite;
			}
		}


		internal Hashtable Attributes
		{
			get
			{
				if (m_attributes == null)
				{
					m_attributes = new Hashtable();
				}
				return m_attributes;
			}
		}

		internal static XmlComposite Composite(XmlReader reader)
		{
			ArrayList composites = new ArrayList();

			// Index 0 is the nameless root that collects top-level elements. For well-formed input
			// each EndElement pops a node pushed by its own start tag, so the root stays at index
			// 0.
			composites.Add(new XmlComposite());

			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						// Read before moving to the attributes, because once the reader sits on an
						// attribute node IsEmptyElement no longer describes the element.
						bool isEmptyElement = reader.IsEmptyElement;
						
						XmlComposite element = new XmlComposite();

						element.m_elementName = reader.Name;

						if (reader.HasAttributes)
						{
							reader.MoveToFirstAttribute();
							// Attributes are keyed by local name. Two attributes with the same
							// local name under different prefixes make Hashtable.Add throw, and
							// that exception leaves Composite.
							element.Attributes.Add(reader.LocalName, reader.Value);

							while (reader.MoveToNextAttribute())
							{
								element.Attributes.Add(reader.LocalName, reader.Value);
							}
						}

						XmlComposite parentComposite = composites[composites.Count - 1] as XmlComposite;
						parentComposite.Items.Add(element);
						// Self-closing elements produce no EndElement, so they are added as
						// children but not pushed. For <a><b/><c></c></a> the stack is [root, a]
						// after b and [root, a, c] inside c, and the tree is root, then a, then b
						// and c.
						if (!isEmptyElement)
						{
							composites.Add(element);
						}
						break;

					case XmlNodeType.EndElement:
						composites.RemoveAt(composites.Count - 1);
						break;
				}
			}
			return composites[0] as XmlComposite;
		}

		/// <summary>
		/// Looks only at direct children, not deeper descendants, and matches the name exactly and
		/// case-sensitively. Returns an empty list when there are no children.
		/// </summary>
		internal ArrayList FindAll(string name)
		{
			ArrayList namedItems = new ArrayList();
			if (m_subElements == null)
			{
				return namedItems;
			}
			foreach (XmlComposite item in m_subElements)
			{
				if (item.m_elementName == name)
				{
					namedItems.Add(item);
				}
			}
			return namedItems;
		}

		/// <summary>
		/// Parses with invariant culture, so "12" gives 12, while "abc" throws inside the try and
		/// defValue is returned.
		/// </summary>
		internal int GetAttribute(string name, int defValue)
		{
			int result=defValue;
			try
			{
				if (m_attributes != null)
				{
					object entry = m_attributes[ name ];

					if (entry != null)
					{
						result = int.Parse((string)entry, System.Globalization.CultureInfo.InvariantCulture.NumberFormat );
					}
				}
				
			}
			catch 
			{
			}			
			return result;
		}

		internal long GetAttribute(string name, long defValue)
		{
			long result=defValue;
			try
			{
				if (m_attributes != null)
				{
					object entry = m_attributes[ name ];

					if (entry != null)
					{
						result = long.Parse( (string)entry, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture.NumberFormat );
					}
				}
				
			}
			catch 
			{
			}			
			return result;
		}

		internal float GetAttribute(string name, float defValue)
		{
			float result=defValue;
			try
			{
				if (m_attributes != null)
				{
					object entry = m_attributes[ name ];

					if (entry != null)
					{
						result = float.Parse((string)entry, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
					}
				}
				
			}
			catch 
			{
			}			
			return result;
		}

		/// <summary>
		/// The attribute holds a DateTime tick count, which is how UsageData.Save writes times.
		/// Ticks outside DateTime's range throw, and defValue is returned.
		/// </summary>
		internal DateTime GetAttribute(string name, DateTime defValue)
		{
			DateTime result = defValue;
			try
			{
				if (m_attributes != null)
				{
					object entry = m_attributes[name];

					if (entry != null)
					{
						long ticks = long.Parse((string)entry, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
						result = new DateTime(ticks);
					}
				}

			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// bool.Parse accepts True or False in any letter case. Any other text falls back to
		/// defValue.
		/// </summary>
		internal bool GetAttribute(string name, bool defValue)
		{
			bool result=defValue;
			try
			{
				if (m_attributes != null)
				{
					object entry = m_attributes[ name ];

					if (entry != null)
					{
						result = bool.Parse((string)entry);
					}
				}
				
			}
			catch 
			{
			}			
			return result;
		}

		/// <summary>
		/// No parsing is done. A stored value that is not a string fails the cast and yields
		/// defValue.
		/// </summary>
		internal string GetAttribute(string name, string defValue)
		{
			string result=defValue;
			try
			{
				if (m_attributes != null)
				{
					object entry = m_attributes[ name ];

					if (entry != null)
					{
						result = (string)entry;
					}
				}
				
			}
			catch 
			{
			}			
			return result;
		}
	}
}
