/*
 * Mutable settings record for one simple export entry, reported through IExportable as
 * ExportableType.Simple. It holds the node number, file name, format and enabled flag, with no
 * folder.
 */
namespace DalsaTec.Gaea.Engine.Fx.IO
{
    public class ExportSimple : IExportable
    {
        private int _node;
        private string _filename;
        private Services.Export.Formats.FileFormat _format;
        /// <summary>
        /// Entries start disabled until IsEnabled is set.
        /// </summary>
        private bool _enabled = false;

        public int Node
        {
            get { return _node; }
            set { _node = value; }
        }
        public string Filename
        {
            get { return _filename; }
            set { _filename = value; }
        }

        public Services.Export.Formats.FileFormat Format
        {
            get { return _format; }
            set { _format = value; }
        }

        public bool IsEnabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public ExportableType Type
        {
            get { return ExportableType.Simple; }
        }

    }
}
