// Stand-in for the Babel.Licensing library: no licence service here, so every validation and activation is refused.
using System.Security.Cryptography;
using System.Text;

namespace Babel.Licensing;

public enum LicenseStatus
{
    Valid, NoActivationsLeft, InvalidOperation, Pending, PendingOffline, SigningKeyMissing, RequestPending,
    PayloadFingerprintFailure, LoadError, InitializationError, OfflinePeriodExceedsMaximum, OfflineUsagePeriodExpired,
    LicenseKeyActivationMissing, OutdatedLocalDateTime
}

public class BabelLicenseException : Exception
{
    public BabelLicenseException(LicenseStatus status, string message) : base(message) => Status = status;
    public LicenseStatus Status { get; }

    internal static BabelLicenseException Refused() =>
        new(LicenseStatus.LicenseKeyActivationMissing, "No licence can be validated: the licensing service is not available in this build.");
}

public interface ILicense
{
    string Id { get; }
    string LicenseKey { get; }
    string Type { get; }
    Licensee Licensee { get; }
    DateTime? ExpireDate { get; }
}

public class Licensee
{
    public string Name { get; set; }
}

public interface ISignatureProvider { }

public sealed class RSASignature : ISignatureProvider
{
    public static RSASignature FromKeys(string publicKey) => new();
}

public interface ILicenseProvider { }

public interface IServiceLicenseStore
{
    string UserKey { get; set; }
    string LicenseToken { get; set; }
    byte[] LicenseKey { get; set; }
    int NumberOfFailedAttempts { get; set; }
    TimeSpan? TimeToLive { get; set; }
    bool IsLoaded { get; }
    DateTime? LastModifiedDate { get; }
    bool IsExpired { get; }
    bool Exists();
    void Load();
    void Save();
    void Delete();
}

public class BabelFileLicenseProvider : ILicenseProvider
{
    public ISignatureProvider SignatureProvider { get; set; }
    public string LicenseFilePath { get; set; }
}

public class ServiceLicenseProvider : ILicenseProvider
{
    public ServiceLicenseProvider(BabelLicensing licensing) { }
    public TimeSpan LicenseRefreshInterval { get; set; }
    public string ServicePath { get; set; } = string.Empty;

    /// <summary>The user key kept in the service store, or null when none is stored.</summary>
    public string UserKey
    {
        get
        {
            var store = GetServiceStore();
            if (store == null || !store.Exists()) return null;
            store.Load();
            return store.UserKey;
        }
    }

    protected virtual IServiceLicenseStore GetServiceStore() => null;
}

public static class BabelLicenseManager
{
    /// <summary>Accepted and unused: no provider can make a licence valid here.</summary>
    public static void RegisterLicenseProvider(Type type, ILicenseProvider provider) { }

    public static Task<ILicense> ValidateAsync(Type type, CancellationToken cancellationToken = default) =>
        Task.FromException<ILicense>(BabelLicenseException.Refused());
}

public class BabelServiceConfiguration
{
    public string ServiceUrl { get; set; }
    public string ClientId { get; set; }
    public ISignatureProvider SignatureProvider { get; set; }
}

public class LicenseReleasedEventArgs : EventArgs { }

public class HeartbeatEventArgs : EventArgs { }

public class ActivateLicenseResult
{
    public ILicense License { get; init; }
    public string LicenseToken { get; init; }
}

public class RequestFloatingLicenseResult
{
    public ILicense License { get; init; }
}

public class BabelLicensing
{
    public BabelLicensing(BabelServiceConfiguration configuration) { }

    public event EventHandler<LicenseReleasedEventArgs> LicenseReleased;
    public event EventHandler<HeartbeatEventArgs> HeartbeatCompleted;

    public Task<ActivateLicenseResult> ActivateLicenseAsync(string userKey, Type type, object instance, CancellationToken cancellationToken = default) =>
        Task.FromException<ActivateLicenseResult>(BabelLicenseException.Refused());

    public Task DeactivateLicenseAsync(string userKey, CancellationToken cancellationToken = default) =>
        Task.FromException(BabelLicenseException.Refused());

    public Task<RequestFloatingLicenseResult> RequestFloatingLicenseAsync(string userKey, Type type, object instance, CancellationToken cancellationToken = default) =>
        Task.FromException<RequestFloatingLicenseResult>(BabelLicenseException.Refused());

    /// <summary>No seat is ever granted here, so there is none to give back.</summary>
    public Task ReleaseFloatingLicenseAsync(string userKey, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

public sealed class HardwareId
{
    private HardwareId() { }
    public static HardwareId Create() => new();

    /// <summary>A key of <paramref name="groups"/> groups of five hex digits derived from this machine's name.</summary>
    public string ToMachineKey(int groups)
    {
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
        return string.Join("-", Enumerable.Range(0, Math.Clamp(groups, 1, 12)).Select(i => hex.Substring(i * 5, 5)));
    }
}

// Added by the engine helper (ProjectSession.IsLicenseField takes a licence field and reads its Name).
public class Field
{
    public string Name { get; set; }
}
