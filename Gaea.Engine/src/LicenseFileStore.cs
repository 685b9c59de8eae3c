/*
 * Babel IServiceLicenseStore implementation tied to one file. The constructor fixes the path as a
 * directory plus the GetMD5Hash of the product name, and it creates that directory. Every
 * property, the static constructor and the Load, Save, Exists, Delete, encryption and entropy
 * methods pass an integer id, this instance or null, and any argument array to
 * DynamicInvoker.Invoke, then cast the returned object to the member's type. The private fields
 * are never touched in the bodies shown.
 */
using System;
using System.IO;
using System.Reflection;
using Babel.Licensing;

internal class LicenseFileStore : IServiceLicenseStore
{
    private static object _syncRoot;
    private string fileFullName;
    private DateTime? _lastModifiedDate;
    private string _productName;
    private string _userKey;
    private string _licenseToken;
    private byte[] _licenseKey;
    private int _numberOfFailedAttempts;
    private TimeSpan? _timeToLive;

    public string ProductName
    {
        get => (string) DynamicInvoker.Invoke(1747081, null, this, null);
        set => DynamicInvoker.Invoke(1747112, null, this, new object[] { value });
    }

    public string UserKey
    {
        get => (string) DynamicInvoker.Invoke(1747139, null, this, null);
        set => DynamicInvoker.Invoke(1747170, null, this, new object[] { value });
    }

    public string LicenseToken
    {
        get => (string) DynamicInvoker.Invoke(1747229, null, this, null);
        set => DynamicInvoker.Invoke(1747260, null, this, new object[] { value });
    }

    public byte[] LicenseKey
    {
        get => (byte[]) DynamicInvoker.Invoke(1747288, null, this, null);
        set => DynamicInvoker.Invoke(1747320, null, this, new object[] { value });
    }

    public int NumberOfFailedAttempts
    {
        // Unboxing to int or bool throws if Invoke returns null, whereas the nullable casts on
        // TimeToLive and LastModifiedDate accept null.
        get => (int) DynamicInvoker.Invoke(1747347, null, this, null);
        set => DynamicInvoker.Invoke(1747378, null, this, new object[] { value });
    }

    public bool IsLoaded => (bool) DynamicInvoker.Invoke(1747401, null, this, null);

    public TimeSpan? TimeToLive
    {
        // A few members also pass MethodBase.GetCurrentMethod(), handing Invoke the calling
        // accessor itself.
        get => (TimeSpan?) DynamicInvoker.Invoke(1747054, MethodBase.GetCurrentMethod(), this, null);
        set => DynamicInvoker.Invoke(1747433, MethodBase.GetCurrentMethod(), this, new object[] { value });
    }

    public DateTime? LastModifiedDate => (DateTime?) DynamicInvoker.Invoke(1748518, MethodBase.GetCurrentMethod(), this, null);

    public bool IsExpired => (bool) DynamicInvoker.Invoke(1748818, MethodBase.GetCurrentMethod(), this, null);

    /// <summary>
    /// Path.Combine runs first, so a null directory throws before anything is created;
    /// Directory.CreateDirectory does nothing if the folder already exists.
    /// </summary>
    public LicenseFileStore(string someDir, string productName)
    {
        fileFullName = Path.Combine(someDir, GetMD5Hash(productName));
        Directory.CreateDirectory(someDir);
    }

    /// <summary>
    /// Runs once, before the first use of the type, with no instance and no arguments.
    /// </summary>
    static LicenseFileStore()
    {
        DynamicInvoker.Invoke(1748490, null, null, null);
    }

    private static string GetMD5Hash(string input)
    {
        return (string) DynamicInvoker.Invoke(1747978, null, null, new object[] { input });
    }

    public bool Exists()
    {
        return (bool) DynamicInvoker.Invoke(1748142, null, this, null);
    }

    public void Load()
    {
        DynamicInvoker.Invoke(1748415, MethodBase.GetCurrentMethod(), this, null);
    }

    public void Save()
    {
        DynamicInvoker.Invoke(1741452, null, this, null);
    }

    private byte[] Decrypt(byte[] buffer)
    {
        return (byte[]) DynamicInvoker.Invoke(1740864, null, this, new object[] { buffer });
    }

    private byte[] Encrypt(byte[] buffer)
    {
        return (byte[]) DynamicInvoker.Invoke(1742351, null, this, new object[] { buffer });
    }

    public void Delete()
    {
        DynamicInvoker.Invoke(1742498, null, this, null);
    }

    private byte[] GetEntropy()
    {
        return (byte[]) DynamicInvoker.Invoke(1741830, null, this, null);
    }

    private void SetEntropy(byte[] entropy)
    {
        DynamicInvoker.Invoke(1742093, null, this, new object[] { entropy });
    }
}
