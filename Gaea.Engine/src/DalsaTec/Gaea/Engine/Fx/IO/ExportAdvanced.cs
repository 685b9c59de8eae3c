/*
 * Mutable settings record for one advanced export entry, reported through IExportable as
 * ExportableType.Advanced. It adds a target folder to what the simple entry carries.
 */
namespace DalsaTec.Gaea.Engine.Fx.IO
{
    public class ExportAdvanced : IExportable
    {
        private int _node;
        private string _filename;
        private Services.Export.Formats.FileFormat _format;
        /// <summary>
        /// New entries start disabled until IsEnabled is set.
        /// </summary>
        private bool _enabled = false;
        private string _folder;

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
       
        public ExportableType Type
        {
            // Fixed for this class; it does not change with any setting.
            get { return ExportableType.Advanced; }
        }

        public bool IsEnabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        public string Folder
        {
            get { return _folder; }
            set { _folder = value; }
        }

    }
}
