/*
 * Backs a license store with one file under storeDir, named from storeName; construction creates
 * the directory if it is absent.
 */
using Babel.Licensing;

namespace DalsaTec.Gaea.Engine;

internal partial class CustomServiceLicenseStore : IServiceLicenseStore
{
    private string _filePath;
    private DateTime? _lastModifiedDate;
    private static object sync;

    public CustomServiceLicenseStore(string storeDir, string storeName)
    {
        _filePath = Path.Combine(storeDir, ToValidFileName(storeName));
        Directory.CreateDirectory(storeDir);
    }
}
