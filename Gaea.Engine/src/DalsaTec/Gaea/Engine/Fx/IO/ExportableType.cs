/*
 * Tells simple from advanced exportables; it is the type of IExportable.Type.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Services.IO;

namespace DalsaTec.Gaea.Engine.Fx.IO;

public enum ExportableType
{
    Simple,
    Advanced
}
