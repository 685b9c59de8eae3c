/*
 * Declares the graph control's request and notification events and the protected methods that
 * raise them. Each raise method copies its event's current delegate into a local and calls it with
 * the null-conditional operator. With no subscribers the call does nothing, and arguments pass to
 * handlers unchanged. Only the two connection methods do work of their own: they call
 * SetConnectedness before notifying subscribers. The raise methods are virtual, so a derived
 * override must call the base method or subscribers are never notified.
 */
using System.ComponentModel.Design;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Diagrams.Core;
using Gaea.Engine.Core.Layer;
using Gaea.UI.Graph.Internal;
using Gaea.UI.Panels;
using NodeVisual = Gaea.UI.Graph.Internal.NodeVisual;

namespace Gaea.UI.Graph
{
    #region Enums And Delegates

    public partial class GraphBase : RadDiagram
    {
        #region Events

        public event RequestContextMenu RequestContextMenu;

        public event RequestAutoContextMenu RequestAutoContextMenu;

        public event RequestRenamePopup RequestRenamePopup;

        public event RequestSearchCreate RequestSearchCreate;

        public event RequestUpdate RequestUpdate;

        public event RequestPinNode RequestPinNode;

        public event RequestDuplicateNode RequestDuplicateNode;

        public event RequestSaveNode RequestSaveNode;

        public event RequestUndoEntry RequestUndoEntry;

        public event RequestAutoSave RequestAutoSave;

        public event RequestBypassNode RequestBypassNode;

        public event RequestCollapseNode RequestCollapseNode;

        public event RequestReplaceNode RequestReplaceNode;

        public event RequestBakeNode RequestBakeNode;

        public event RequestCopyNodeSettings RequestCopyNodeSettings;

        public event RequestPasteNodeSettings RequestPasteNodeSettings;

        public event ApplyPresetHandler ApplyPreset;

        /// <summary>
        /// Fires ApplyPreset with the preset first and the target layer second. Neither argument is
        /// checked, so a null preset or layer reaches handlers as is.
        /// </summary>
        protected virtual void RaiseApplyPreset (Services.Preset.Preset preset, LayerBase layer)
        {
            // Reading the delegate once into a local means that a subscriber removed between the
            // null check and the call cannot turn the call into a null invocation.
            var handler = ApplyPreset;
            handler?.Invoke (preset, layer);
        }

        public event CreatePresetHandler CreatePreset;

        protected virtual void RaiseCreatePreset (Services.Preset.Preset preset)
        {
            var handler = CreatePreset;
            handler?.Invoke (preset);
        }

        protected virtual void OnNodeAdded(LayerBase layer)
        {
            var handler = NodeAdded;
            handler?.Invoke (layer);
        }

        protected virtual void OnBeforeNodeAdded(LayerBase layer)
        {
            var handler = BeforeNodeAdded;
            handler?.Invoke (layer);
        }

        protected virtual void OnAffectedLayer(LayerBase layer)
        {
            var handler = AffectedLayer;
            handler?.Invoke (layer);
        }

        /// <summary>
        /// createUndo and _skipInvalidation go to handlers untouched. A caller that omits
        /// _skipInvalidation passes false.
        /// </summary>
        protected virtual void OnNodeConnected(LayerBase layer, bool createUndo, bool _skipInvalidation = false)
        {
            // SetConnectedness runs before any handler, so every handler already sees whatever it
            // updates. Moving it after the invoke would change what handlers read.
            SetConnectedness();
            var handler = NodeConnected;
            handler?.Invoke (layer, createUndo, _skipInvalidation);
        }

        protected virtual void OnNodeDisconnected(LayerBase layer)
        {
            var handler = NodeDisconnected;
            handler?.Invoke (layer);
        }
        protected virtual void OnConnectionDeleted(IConnection connection, bool _skipInvalidation = false)
        {
            // Same order as for a new connection: SetConnectedness runs first, then the handlers
            // receive the deleted connection and the flag, which defaults to false.
            SetConnectedness();

            var handler = ConnectionDeleted;

            handler?.Invoke (connection, _skipInvalidation);
        }

        /// <summary>
        /// Carries no arguments, so subscribers learn only that a connection failed, not which
        /// shapes or ports were involved.
        /// </summary>
        protected virtual void OnConnectionFailed()
        {
            var handler = ConnectionFailed;
            handler?.Invoke();
        }

        /// <summary>
        /// The reason string is forwarded as given. Null or empty text is not filtered here.
        /// </summary>
        protected virtual void OnRequestUndoEntry(string reason)
        {
            var handler = RequestUndoEntry;
            handler?.Invoke (reason);
        }

        protected virtual void OnRequestAutoSave(string reason)
        {
            var handler = RequestAutoSave;
            handler?.Invoke (reason);
        }

        /// <summary>
        /// Passes the node visual, while the auto context menu and rename requests below pass the
        /// IShape instead.
        /// </summary>
        protected virtual void OnRequestContextMenu(NodeVisual node)
        {
            var handler = RequestContextMenu;
            handler?.Invoke (node);
        }

        protected virtual void OnRequestAutoContextMenu(IShape node)
        {
            var handler = RequestAutoContextMenu;
            handler?.Invoke (node);
        }

        protected virtual void OnRequestRenamePopup(IShape node)
        {
            var handler = RequestRenamePopup;
            handler?.Invoke (node);
        }

        protected virtual void OnRequestSearchCreate(string s)
        {
            var handler = RequestSearchCreate;
            handler?.Invoke (s);
        }

        protected virtual void OnRequestUpdate(LayerBase layer)
        {
            var handler = RequestUpdate;
            handler?.Invoke (layer);
        }

        /// <summary>
        /// isColor defaults to false, so a caller that passes only the layer raises the non-color
        /// variant of the pin request.
        /// </summary>
        protected virtual void OnRequestPinNode(LayerBase layer, bool isColor = false)
        {
            var handler = RequestPinNode;
            handler?.Invoke (layer, isColor);
        }

        protected virtual void OnRequestDuplicateNode(LayerBase layer)
        {
            var handler = RequestDuplicateNode;
            handler?.Invoke (layer);
        }

        /// <summary>
        /// One event carries both true and false values of save; handlers branch on the flag.
        /// </summary>
        protected virtual void OnRequestSaveNode(LayerBase layer, bool save)
        {
            var handler = RequestSaveNode;
            handler?.Invoke (layer, save);
        }

        /// <summary>
        /// The bypass and collapse requests carry no layer argument, so the event itself does not
        /// identify which node they act on.
        /// </summary>
        protected virtual void OnRequestBypassNode()
        {
            var handler = RequestBypassNode;
            handler?.Invoke();
        }

        protected virtual void OnRequestCollapseNode()
        {
            var handler = RequestCollapseNode;
            handler?.Invoke();
        }

        protected virtual void OnRequestReplaceNode(LayerBase layer)
        {
            var handler = RequestReplaceNode;
            handler?.Invoke (layer);
        }

        protected virtual void OnRequestBakeNode(LayerBase layer)
        {
            var handler = RequestBakeNode;
            handler?.Invoke (layer);
        }

        /// <summary>
        /// Like bypass and collapse, copying settings passes nothing; the paste request below works
        /// the same way.
        /// </summary>
        protected virtual void OnRequestCopyNodeSettings()
        {
            var handler = RequestCopyNodeSettings;
            handler?.Invoke();
        }

        protected virtual void OnRequestPasteNodeSettings()
        {
            var handler = RequestPasteNodeSettings;
            handler?.Invoke();
        }

        #endregion Events
    }

    #endregion Enums And Delegates
}
