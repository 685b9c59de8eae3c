/*
 * Delegate signatures used for callbacks in graph code. Eleven of the twenty-four take the
 * affected LayerBase. Others take a reason string, a diagram IConnection or IShape, a NodeVisual
 * or a search string. Six take no arguments at all.
 */
using System.Windows;
using System.Windows.Controls;
using Gaea.Engine.Core.Layer;
using Telerik.Windows.Diagrams.Core;

namespace Gaea.UI.Graph
{
	public delegate void RequestAutoSave(string reason);

	public delegate void RequestUndoEntry(string reason);

	public delegate void RequestUpdate(LayerBase layer);

	/// <summary>
	/// The optional parameters here and in NodeConnected follow C# rules: a default value is filled
	/// in at the call site, based on the delegate type used for the call. Invoking a
	/// ConnectionDeleted or NodeConnected instance without skipInvalidation therefore passes false.
	/// NodeConnected still requires needsUpdate to be given explicitly.
	/// </summary>
	public delegate void ConnectionDeleted(IConnection connection, bool skipInvalidation = false);

	public delegate void NodeConnected(LayerBase layer, bool needsUpdate, bool skipInvalidation = false);

	public delegate void NodeDisconnected(LayerBase layer);

	public delegate void RequestUndoDelete();

	public delegate void AffectedLayer(LayerBase layer);

	public delegate void RequestSaveNode(LayerBase layer, bool save);

	public delegate void RequestRenamePopup(IShape node);

	public delegate void RequestReplaceNode(LayerBase layer);

	public delegate void RequestDuplicateNode(LayerBase layer);

	public delegate void RequestContextMenu(Internal.NodeVisual node);

	public delegate void RequestAutoContextMenu(IShape node);

	public delegate void RequestBakeNode(LayerBase layer);

	public delegate void RequestCopyNodeSettings();

	public delegate void RequestPasteNodeSettings();

	public delegate void RequestBypassNode();

	public delegate void RequestPinNode(LayerBase layer, bool isColor);

	public delegate void RequestCollapseNode();

	public delegate void RequestSearchCreate(string s);

	public delegate void BeforeNodeAdded(LayerBase layer);

	public delegate void NodeAdded(LayerBase layer);

	public delegate void ConnectionFailed();
}
