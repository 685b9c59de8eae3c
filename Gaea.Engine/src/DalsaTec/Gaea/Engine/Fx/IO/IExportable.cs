/*
 * Internal contract for an export target: node number, file name, FileFormat and enabled flag are
 * settable, Type is read-only.
 */
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Services.Export.Formats;

namespace DalsaTec.Gaea.Engine.Fx.IO;

internal interface IExportable
{
    int Node { get; set; }
    string Filename { get; set; }
    FileFormat Format { get; set; }
    ExportableType Type { get; }
    bool IsEnabled { get; set; }
}
