/*
 * Lazily loads a map from a file whose path combines the project session's folder, its file name
 * without extension and LocalID. IsRGB is passed to the reader, so set both before Data is first
 * read.
 */
using Session = global::ProjectSession;
namespace DalsaTec.Gaea.Engine.Fx;

public class DynamicCache : Cache
{
    private int _localId;
    private bool _isRgb;
    private Map _data;

    public int LocalID
    {
        get
        {
            return _localId;
        }
        set
        {
            _localId = value;
        }
    }
    public bool IsRGB
    {
        get
        {
            return _isRgb;
        }
        set
        {
            _isRgb = value;
        }
    }

    public Map Data
    {
        get
        {
            // Null is not cached, so after a missing file or failed read every later get tries
            // again.
            if (_data == null)
            {
                try
                {
                    string text = $"{Session.Folder}{kb.bra(38212)}{System.IO.Path.GetFileNameWithoutExtension(Session.File)}{kb.bra(39884)}{LocalID}{kb.bra(40785)}";
                    if (System.IO.File.Exists(text))
                    {
                        Data = IO.FileService.ReadAnyFile(text, IsRGB, ke.brg(6) != 0);
                    }
                }
                catch (System.Exception exception)
                {
                    // Failures are logged rather than thrown, so callers just get null.
                    Serilog.Log.Error(FileHelper.Gzip(exception.ToString()));
                    Data = null;
                }
            }
            return _data;
        }
        set
        {
            _data = value;
        }
    }
}
