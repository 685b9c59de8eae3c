/*
 * Provides graph-wide queries and per-node helpers for a node graph held in the static GraphNodes
 * collections. Reflection over properties marked with ParameterAttribute drives default restoring,
 * default filling and text descriptions, and each node's Metadata.Instance serves as the reference
 * for default values. Connections are rebuilt from or moved between the ConnectionRecord objects
 * stored on ports. Copies are made either by a JSON round trip through FileUtils, by serializing
 * with the class's SerializerSettings, or by creating a fresh node from Metadata and copying its
 * properties. The other piece of the class is NodeExtensions.Serialization.cs, which holds SerializerSettings
 * and the members that stood in both pieces.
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

internal static partial class NodeExtensions
{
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
		return (from x in GraphNodes.All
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
		Map map = inPort == null ? null : NodeOps.GetResult(inPort)?.Copy();
		if (map == null)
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
			Map headMap = NodeOps.GetResult(port);
			if (headMap == null)
			{
				return null;
			}
			map = headMap.Copy();
		}
		return map;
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
					propertyInfo.SetValue(node, (object)NodeOps.GetPropertyValue(node.Metadata.Instance, propertyInfo.Name));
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
				port2.Connection = NodeGraphHub.ToConnection(port2.Record);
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

	internal static object CloneObject(this object value)
	{
		Type type = value.GetType();
		// Serializing with the runtime type and these settings keeps derived types, such as
		// specific Modifier subclasses, intact. A null value throws at GetType.
		return JsonConvert.DeserializeObject(JsonConvert.SerializeObject(value, SerializerSettings), type, SerializerSettings);
	}

	internal static string SerializeCopy(this Node node)
	{
		return FileUtils.SerializeJson(node.CreateCopy());
	}

	internal static Node CreateCopy(this Node node)
	{
		Node copy = node.Metadata.Create();
		NodeGraphHub.CopyNodeParameters(copy, node);
		// The copy keeps the original's Id, so both nodes carry the same identity.
		copy.Id = node.Id;
		return copy;
	}

	internal static Node FindRightmostNode()
	{
		// MaxBy returns null when the graph has no nodes, and ties resolve to the first node in
		// enumeration order.
		return (from x in GraphNodes.All
				select x).MaxBy((Node x) => x.Position.X);
	}

	internal static Node FindLeftmostNode()
	{
		return (from x in GraphNodes.All
				select x).MinBy((Node x) => x.Position.X);
	}

	internal static List<Node> GetChildNodes(Node node, bool direct = false)
	{
		if (direct)
		{
			return (from x in GraphNodes.All
					where x.In.GetConnectedNode()?.Id == node.Id
					select x).ToList();
		}
		List<Node> children = (from x in GraphNodes.All
						   where x.Ins.Any((Port y) => y.GetConnectedNode()?.Id == node.Id)
						   select x).ToList();
		List<Node> ordered = new List<Node>();
		// Matches are grouped by output port Order. A child connected from several outputs is
		// added once for each of those outputs.
		foreach (Port item in node.Outs.OrderBy((Port x) => x.Order))
		{
			Node[] linked = (from x in children
							where x.Ports.Any((Port y) => y.Connection?.Target == item)
							select x).ToArray();
			if (linked.Any())
			{
				ordered.AddRange(linked);
			}
		}
		return ordered;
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
