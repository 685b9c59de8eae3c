using System;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Type of undo operation
/// </summary>
public enum UndoType
{
	/// <summary>
	/// Manipulating properties of nodes on the graph.
	/// This isn't an undo type, but used by old components to identify the type of operation.
	/// Use NodeProperty instead.
	/// </summary>
	/// <seealso cref="NodeProperty"/>
	SmallStructure,

	/// <summary>
	/// Adding, moving or deleting a large chunk of nodes to start a duplicate operation. 
	/// This isn't an undo type, but used by old components to identify the type of operation.
	/// Use NodeModifier instead.
	/// </summary>
	/// <seealso cref="NodeModifier"/>
	LargeStructure,

	/// <summary>
	/// Adding, moving or deleting a single node. This isn't an undo type, but used by old components to identify the type of operation.
	/// Use NodeProperty instead.
	/// </summary>
	NodeStructure,

	/// <summary>
	/// Adding or deleting node or connection, or entering parameter edit
	/// </summary>
	NodeModifier,

	/// <summary>
	/// Manipulating the parameters of the node. This isn't an undo type, but used by old components to identify the type of operation.
	/// Use NodeProperty instead.
	/// </summary>
	NodeParameter,

	/// <summary>
	/// Manipulating the properties of the node, such as Gear &amp; relatives
	/// </summary>
	NodeProperty,

	/// <summary>
	/// Adding a connection between nodes
	/// </summary>
	ConnectionAdded,

	/// <summary>
	/// Removing a connection between nodes
	/// </summary>
	ConnectionRemoved,

	/// <summary>
	/// Members are numbered by position, so this one is 8 and GraphSuperficial is 9. The members
	/// marked above as not real undo types still hold positions 0, 1, 2 and 4, and removing them
	/// would renumber everything after.
	/// </summary>
	ConnectionReplaced,

	/// <summary>
	/// Superficial info
	/// </summary>
	GraphSuperficial,
	Graph,
	Modifiers,
	CutGroup,
	NodeConnect,
	NodeConvert,
	NodeCreate,
	NodeDelete,
	NodeDeleteAll,
	NodeDisconnect,
	NodeGlobalInterested,
	NodeMove,
	NodeSeed,
	PasteGroup,
	UndoGroup,
}
