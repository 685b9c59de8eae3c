/*
 * Provides graph-wide queries and per-node helpers for a node graph held in the static GraphNodes
 * collections. Reflection over properties marked with ParameterAttribute drives default restoring,
 * default filling and text descriptions, and each node's Metadata.Instance serves as the reference
 * for default values. Connections are rebuilt from or moved between the ConnectionRecord objects
 * stored on ports. Copies are made either by a JSON round trip through FileUtils, by serializing
 * with the settings declared here, or by creating a fresh node from Metadata and copying its
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;

internal static class NodeExtensions
{
	/// <summary>
	/// Reuse combined with Populate means that members missing from the JSON receive their declared
	/// defaults, while existing objects are filled in place. PreserveReferences keeps objects that
	/// are shared within one serialized graph as a single instance after cloning.
	/// </summary>
	internal static JsonSerializerSettings SerializerSettings = new JsonSerializerSettings()
	{
		FloatParseHandling = FloatParseHandling.Double,
		TypeNameHandling = TypeNameHandling.Auto,
		ObjectCreationHandling = ObjectCreationHandling.Reuse,
		ConstructorHandling = ConstructorHandling.Default,
		TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
		NullValueHandling = NullValueHandling.Ignore,
		PreserveReferencesHandling = PreserveReferencesHandling.Objects,
		DefaultValueHandling = DefaultValueHandling.Populate,
		Converters = new List<JsonConverter>
		{
			new Newtonsoft.Json.Converters.StringEnumConverter
			{
				AllowIntegerValues = true
			},
			new Newtonsoft.Json.Converters.VersionConverter(),
			new Newtonsoft.Json.Converters.KeyValuePairConverter()
		}
	};

	internal static Group GetGroup(this Node node)
	{
		return GraphNodes.Groups.GetValueOrDefault(node.Group);
	}

	internal static Node FindStackHead(this Node node)
	{
		Group group = node.GetGroup();
		if (group == null)
		{
			return null;
		}
		if (!group.IsStack)
		{
			return null;
		}
		// The head of a stack is the group member with the smallest Position.X, and MinBy returns
		// the first of any tied nodes.
		return (from x in GraphNodes.Nodes
				where x.Group == node.Group
				select x).MinBy((Node x) => x.Position.X);
	}

	internal static Map GetStackInputMap(this Node node, int index, Node stackfather = null)
	{
		if (stackfather == null)
		{
			stackfather = node.FindStackHead();
		}
		Port inPort = node.Ins[index];
		// Whichever map is found is copied, so the caller never changes the map held by a port.
		Map obj = inPort == null ? null : NodeOps.GetValue(inPort)?.Copy();
		if (obj == null)
		{
			if (stackfather == null)
			{
				return null;
			}
			// When this node's own input yields no map, the stack head's input at the same index
			// is used instead.
			Port port = stackfather.Ins[index];
			if (port == null)
			{
				return null;
			}
			Map obj2 = NodeOps.GetValue(port);
			if (obj2 == null)
			{
				return null;
			}
			obj = obj2.Copy();
		}
		return obj;
	}

	internal static Node RestoreParameterDefaults(this Node node)
	{
		PropertyInfo[] properties = node.GetType().GetProperties();
		for (int i = 0; i < properties.Length; i++)
		{
			PropertyInfo propertyInfo = properties[i];
			// Every parameter is overwritten from the template instance. Any property that cannot
			// be set, such as one without a setter, is skipped silently.
			if (propertyInfo.GetCustomAttributes().FirstOrDefault((Attribute a) => a is ParameterAttribute) is ParameterAttribute)
			{
				try
				{
					propertyInfo.SetValue(node, propertyInfo.GetValue(node.Metadata.Instance));
				}
				catch (Exception)
				{
				}
			}
		}
		node.ResetToDefaults();
		return node;
	}

	internal static Node FindConnectedSameTypeNode(this Node node, int index, int nextInPort = 1)
	{
		if (node == null)
		{
			return null;
		}
		Type aType = node.GetType();
		// The walk follows nextInPort upstream for as long as the nodes keep the starting node's
		// exact type. For example, with index 0 and nextInPort 1, a chain A to B to C of the same
		// type returns the first node whose port 0 is connected, and it returns null once the
		// chain reaches a different type or an empty port.
		while (node != null && node.GetType() == aType)
		{
			if (node.Ins[index]?.Connection != null)
			{
				return node;
			}
			node = node.Ins[nextInPort]?.Connection?.TargetNode();
		}
		return null;
	}

	internal static Node ResetVisibleParameters(this Node node)
	{
		// The visibility table is built when it is missing or empty, and UpdateUI runs before the
		// loop so that the visibility flags are current when read.
		if ((node.VisibilityTable?.Count ?? 0) == 0)
		{
			node.CreateVisibilityTable();
		}
		node.UpdateUI();
		PropertyInfo[] properties = node.GetType().GetProperties();
		for (int i = 0; i < properties.Length; i++)
		{
			PropertyInfo propertyInfo = properties[i];
			// Only parameters currently marked as not visible are reset to their template values;
			// visible ones keep the user's settings.
			if (propertyInfo.GetCustomAttributes().FirstOrDefault((Attribute a) => a is ParameterAttribute) is ParameterAttribute && !node.VisibilityTable[propertyInfo.Name])
			{
				try
				{
					propertyInfo.SetValue(node, propertyInfo.GetValue(node.Metadata.Instance));
				}
				catch (Exception)
				{
				}
			}
		}
		node.ResetToDefaults();
		return node;
	}

	internal static string DescribeNode(Node Node, bool skipUnchanged)
	{
		// The output is the node name, a blank line, one "Name: value" line per parameter, and
		// finally a looked-up table string.
		return Node.Metadata.Name + "\r\n\r\n" + string.Join("\r\n", from pair in EnumerateParameters(Node, skipUnchanged)
																  select $"{pair.Item1}: {pair.Item2}") + StringTable.Lookup(30193);
	}

	internal static string DescribeChangedParameters(Node Node, bool skipUnchanged)
	{
		PropertyInfo[] array = NodeOps.GetProperties(Node);
		StringBuilder stringBuilder = new StringBuilder();
		PropertyInfo[] array2 = array;
		for (int i = 0; i < array2.Length; i++)
		{
			PropertyInfo propertyInfo = array2[i];
			try
			{
				object value = propertyInfo.GetValue(Node);
				// Unlike EnumerateParameters, this covers every property from
				// NodeOps.GetProperties and compares values by their ToString text. A property
				// whose value throws, including a null value, is left out.
				if (!skipUnchanged || !(NodeOps.GetPropertyValue(Node.Metadata.Instance, propertyInfo.Name).ToString() == value.ToString()))
				{
					stringBuilder.AppendLine($"{propertyInfo.Name}: {value}");
				}
			}
			catch (Exception)
			{
			}
		}
		return stringBuilder.ToString();
	}

	internal static long CalculateRenderCost(this Node node, Resolution resolution, bool exportOnly = false)
	{
		if (exportOnly)
		{
			SaveDefinition saveDefinition = node.SaveDefinition;
			// In export-only mode, a node without an enabled save definition costs the minimum of
			// 1.
			if (saveDefinition == null || !saveDefinition.IsEnabled)
			{
				return 1L;
			}
		}
		long num = 1L;
		long area = resolution.Area;
		Port[] outs = node.Outs;
		for (int i = 0; i < outs.Length; i++)
		{
			Port port = outs[i];
			if (!exportOnly || port.IsExporting)
			{
				if (port.IsExporting || BuildOrchestrator.IsPortConnected(port))
				{
					// Only outputs with the Full render intent add cost. For example, an Area of
					// 1,000,000 with two connected Full outputs gives 1 + 2 × (1,000,000 × 5 × 3)
					// = 30,000,001.
					int num2 = ((port.RenderIntent == RenderIntent.Full) ? 5 : 0);
					num += area * num2 * 3;
				}
			}
		}
		return num;
	}

	internal static bool IsBookmarked(this Node node)
	{
		return EngineSession.CurrentTerrainState.NodeBookmarks.Contains(node.Id);
	}

	internal static bool IsSaveEnabled(this Node node)
	{
		return node.SaveDefinition?.IsEnabled ?? false;
	}

	internal static Node ApplyParameterDefaults(this Node node)
	{
		PropertyInfo[] array = node.GetType().GetProperties();
		for (int i = 0; i < array.Length; i++)
		{
			PropertyInfo propertyInfo = array[i];
			// Only parameters that declare a Default and are currently null are filled, so values
			// that are already set stay untouched.
			if (propertyInfo.GetCustomAttributes().FirstOrDefault((Attribute a) => a is ParameterAttribute) is ParameterAttribute parameterAttribute && parameterAttribute.Default != null && propertyInfo.GetValue(node) == null)
			{
				try
				{
					propertyInfo.SetValue(node, (object)NodeOps.ReadPropertyValue(node.Metadata.Instance, propertyInfo.Name));
				}
				catch (Exception)
				{
				}
			}
		}
		node.ResetToDefaults();
		return node;
	}

	internal static void RestoreConnections(this Node node)
	{
		foreach (Port port2 in node.Ports)
		{
			if (port2.Record != null)
			{
				// Ports without a stored record keep whatever live connection they already have.
				port2.Connection = NodeOps.ToConnection(port2.Record);
			}
		}
	}

	internal static void TransferConnections(this Node node, Node target)
	{
		// Input records are matched to the target's ports by port name, and ToDictionary throws if
		// two inputs share a name.
		Dictionary<string, ConnectionRecord> dictionary = node.Ins.ToDictionary((Port x) => x.Name, (Port x) => x.Record);
		Port[] ports = target.Ports;
		foreach (Port port in ports)
		{
			if (dictionary.ContainsKey(port.Name))
			{
				ConnectionRecord connectionRecord = dictionary[port.Name];
				if (connectionRecord != null)
				{
					// The record object itself is retargeted and reassigned rather than copied, so
					// this node's port and the target's port end up holding the same instance.
					connectionRecord.To = target.Id;
					port.Record = connectionRecord;
				}
			}
		}
		// The Mask record moves only when this node is maskable and actually masked.
		if (node.IsMaskable && node.IsMasked && dictionary.ContainsKey("Mask"))
		{
			ConnectionRecord connectionRecord2 = dictionary["Mask"];
			if (connectionRecord2 != null)
			{
				connectionRecord2.To = target.Id;
				NodeOps.GetPortFromName(target, "Mask").Record = connectionRecord2;
			}
		}
	}

	internal static bool IsConnectedTo(this Node node, Node target)
	{
		return node.Ins.Any((Port x) => x.Connection?.Target?.Parent?.Id == target.Id);
	}

	internal static Node DeepCopyNode(this Node node)
	{
		// The node goes through a FileUtils JSON round trip, with null passed as the fallback
		// result.
		return FileUtils.DeserializeJsonOrDefault<Node>(FileUtils.SerializeJson(node), null) as Node;
	}

	internal static T CloneValue<T>(this T value)
	{
		return (T)FileUtils.DeserializeJsonOrDefault<T>(FileUtils.SerializeJson(value), default(T));
	}

	internal static object CloneObject(this object value)
	{
		Type type = value.GetType();
		// Serializing with the runtime type and these settings keeps derived types, such as
		// specific Modifier subclasses, intact. A null value throws at GetType.
		return JsonConvert.DeserializeObject(JsonConvert.SerializeObject(value, SerializerSettings), type, SerializerSettings);
	}

	internal static List<Modifier> CloneModifiers(this Node node)
	{
		List<Modifier> list = new List<Modifier>();
		foreach (Modifier modifier in node.Modifiers)
		{
			list.Add(CloneObject(modifier) as Modifier);
		}
		return list;
	}

	internal static string SerializeNode(this Node node)
	{
		return FileUtils.SerializeJson(node);
	}

	internal static string SerializeCopy(this Node node)
	{
		return FileUtils.SerializeJson(node.CreateCopy());
	}

	internal static Node CreateCopy(this Node node)
	{
		Node node2 = node.Metadata.Create();
		NodeOps.CopyProperties(node2, node);
		// The copy keeps the original's Id, so both nodes carry the same identity.
		node2.Id = node.Id;
		return node2;
	}

	/// <summary>
	///     Extension method to remap a value from [0, 1) to [a, b). Standard Linear Interpolation
	/// </summary>
	internal static float Lerp(this float value, float start, float end)
	{
		// For example, a value of 0.25 between 10 and 20 gives 12.5. The input is not clamped, so
		// values outside that range extrapolate.
		return start + value * (end - start);
	}

	internal static Node FindRightmostNode()
	{
		// MaxBy returns null when the graph has no nodes, and ties resolve to the first node in
		// enumeration order.
		return (from x in GraphNodes.Nodes
				select x).MaxBy((Node x) => x.Position.X);
	}

	internal static Node FindLeftmostNode()
	{
		return (from x in GraphNodes.Nodes
				select x).MinBy((Node x) => x.Position.X);
	}

	internal static List<Node> GetSiblingNodes(Node node, bool direct = false)
	{
		// The node connected to this node's In port acts as the shared parent whose Id is matched
		// below.
		int num = NodeOps.GetConnectedNode(node.In).Id;
		if (direct)
		{
			return (from x in GraphNodes.Nodes
					where x.In.Parent.Id == num
					select x).ToList();
		}
		return (from x in GraphNodes.Nodes
				where x.Ins.Any((Port y) => y.Parent.Id == num)
				select x).ToList();
	}

	internal static List<Node> GetInputNodes(Node node)
	{
		List<Node> list = new List<Node>();
		Port[] ins = node.Ins;
		for (int i = 0; i < ins.Length; i++)
		{
			// The result has one entry per connected input, in port order, so a node feeding two
			// inputs appears twice.
			Node node2 = NodeOps.GetConnectedNode(ins[i]);
			if (node2 != null)
			{
				list.Add(node2);
			}
		}
		return list;
	}

	internal static List<Node> GetChildNodes(Node node, bool direct = false)
	{
		if (direct)
		{
			return (from x in GraphNodes.Nodes
					where x.In.Parent.Id == node.Id
					select x).ToList();
		}
		List<Node> list = (from x in GraphNodes.Nodes
						   where x.Ins.Any((Port y) => y.Parent.Id == node.Id)
						   select x).ToList();
		List<Node> list2 = new List<Node>();
		// Matches are grouped by output port Order. A child connected from several outputs is
		// added once for each of those outputs.
		foreach (Port item in node.Outs.OrderBy((Port x) => x.Order))
		{
			Node[] array = (from x in list
							where x.Ports.Any((Port y) => y.Connection?.Parent == item)
							select x).ToArray();
			if (array.Any())
			{
				list2.AddRange(array);
			}
		}
		return list2;
	}

	private static IEnumerable<(string, object)> EnumerateParameters(Node Node, bool skipUnchanged)
	{
		foreach (PropertyInfo propertyInfo in NodeOps.GetProperties(Node))
		{
			if (AttributeHelper.GetAttribute(propertyInfo, typeof(ParameterAttribute)) is ParameterAttribute)
			{
				object value = propertyInfo.GetValue(Node);
				// Values are compared with object.Equals, so boxed numbers and enums count as
				// equal by value. The sequence is lazy and reads properties only as it is
				// enumerated.
				if (!skipUnchanged || !object.Equals(NodeOps.GetPropertyValue(Node.Metadata.Instance, propertyInfo.Name), value))
				{
					yield return (propertyInfo.Name, value);
				}
			}
		}
	}
}
