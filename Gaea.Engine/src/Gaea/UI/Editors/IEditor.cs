/*
 * Contract for a disposable editor bound to a layer and its parameters. It builds through
 * Generate, is told of closing through Closing, keeps an undo reason, and raises Update with a
 * soft-update flag.
 */
using System;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;

namespace Gaea.UI.Editors;

public delegate void EditorUpdated(bool softupdate);

public interface IEditor : IDisposable
{
    LayerBase Layer { get; set; }

    ParamList Parameters { get; set; }

    void Generate();

    void Closing();

    event EditorUpdated Update;

    string UndoReason { get; set; }
}
