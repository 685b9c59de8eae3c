/*
 * The other half of LicenseService: its files, its state, the licensing client and provider, and
 * the members the editor's licence dialogs call. Each public operation runs through
 * RunExclusiveAsync; the entry in force is handed to ProjectSession.License, which the engine's
 * checks read.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Babel.Licensing;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using Serilog;

internal static partial class LicenseService
{
	private static readonly LicenseEntry NoLicense = new(LicenseKind.Activated, null, null);
	private static BabelLicensing _licensing;
	private static GaeaLicenseProvider _provider;

	static LicenseService()
	{
		_entry = NoLicense;
		_licenseType = typeof(LicenseService);
	}

	private static string LicenseFilePath => Path.Combine(Paths.Data, "license.lic");
	private static string LicenseCachePath => Path.Combine(Paths.Data, "floating.key");
	private static string UserKeyFilePath => Path.Combine(Paths.Data, "user.key");

	/// <summary>Raised when a licence comes into force or is replaced by another.</summary>
	internal static event Action LicenseAcquired { add => _licenseChanged += value; remove => _licenseChanged -= value; }

	/// <summary>Raised with the reason when the licence in force is lost.</summary>
	internal static event Action<string> LicenseLost { add => _errorOccurred += value; remove => _errorOccurred -= value; }

	internal static ILicense ActiveLicense => _entry.License;
	internal static LicenseKind Kind => _entry.Kind;
	internal static string Key => _entry.Note ?? _entry.License?.LicenseKey;

	/// <summary>The key with all but its last five characters hidden.</summary>
	internal static string DisplayKey => Key is { Length: > 5 } key ? new string('*', key.Length - 5) + key[^5..] : Key ?? string.Empty;
	internal static string LicenseHint => _entry.License == null ? null : _entry.Kind.ToString();
	internal static string LicenseType => _entry.License?.Type ?? "None";
	internal static string StatusText => _entry.License == null ? "Not licensed" : "Licensed";
	internal static string User => _entry.License?.Licensee?.Name ?? string.Empty;
	internal static string ValidDisplay => _entry.License == null ? string.Empty : _entry.License.ExpireDate?.ToString("d") ?? "Never";

	/// <summary>What the licence window offers: release a floating seat or deauthorize any other licence, and refresh.</summary>
	internal static LicenseStatusView Status => new(
		_entry.Kind == LicenseKind.Floating ? "Release" : "Deauthorize", "Refresh",
		_entry.License != null || File.Exists(LicenseCachePath) || File.Exists(LicenseFilePath), !_shutdown);

	internal static string GetActiveEdition() => _entry.License?.Type ?? "Community";

	internal static Task<string> ActivateAsync(string userKey) => RunExclusiveAsync(() => ActivateKeyAsync(userKey));
	internal static Task<string> ActivateFromFileAsync(string path) => RunExclusiveAsync(() => LoadLicenseFileAsync(path));
	internal static Task<string> DeauthorizeAsync() => RunExclusiveAsync(() => DeactivateAsync(null));
	internal static Task<string> ReleaseSeatAsync() => RunExclusiveAsync(() => ReleaseFloatingSeatAsync(false));
	internal static Task<string> ReloadAsync() => RunExclusiveAsync(RefreshLicenseAsync);

	internal static void CopyKeyToClipboard()
	{
		if (!string.IsNullOrWhiteSpace(Key))
		{
			System.Windows.Clipboard.SetText(Key);
		}
	}

	internal static void ReportDiagnosis()
	{
		Log.Information("License: {Kind}, licensed {Licensed}, seat held {Seat}, license file {File}, floating key {Cache}, saved key {UserKey}",
			_entry.Kind, _entry.License != null, _floatingLicensing != null,
			File.Exists(LicenseFilePath), File.Exists(LicenseCachePath), File.Exists(UserKeyFilePath));
	}

	private static BabelLicensing CreateLicensing(string clientId) => new(new BabelServiceConfiguration
	{
		ServiceUrl = LicenseServerUrl,
		ClientId = clientId,
		SignatureProvider = RSASignature.FromKeys(PublicKey)
	});

	/// <summary>The online client and its provider, made once and registered for the licence type on every call.</summary>
	private static (BabelLicensing, GaeaLicenseProvider) EnsureProvider()
	{
		_licensing ??= CreateLicensing(_clientId);
		_provider ??= new GaeaLicenseProvider(_licensing);
		BabelLicenseManager.RegisterLicenseProvider(_licenseType, _provider);
		return (_licensing, _provider);
	}

	private static bool IsFloatingKey(string key) => key?.StartsWith("G3F", StringComparison.OrdinalIgnoreCase) == true;

	private static string GetActivationType(ILicense license) => license?.Type;

	/// <summary>A licence file holds any licence that is not a floating seat.</summary>
	private static bool IsOfflineActivationType(string type) => !string.IsNullOrEmpty(type) && type != StringTable.Lookup(26395);

	private static void SetLicense(LicenseKind kind, ILicense license, string note) => _entry = new LicenseEntry(kind, license, note);

	private static void ClearLicenseState() => _entry = NoLicense;

	/// <summary>Hands the entry in force to the session, whose checks decide what runs.</summary>
	private static void RefreshState()
	{
		ProjectSession.License = _entry.License;
		ProjectSession.LicenseKey = _entry.License == null ? null : Key;
	}

	/// <summary>Saves an online key so a later refresh activates it again.</summary>
	private static void PersistActivation()
	{
		if (_entry.Kind == LicenseKind.Activated && !string.IsNullOrWhiteSpace(_entry.Note))
		{
			WriteLicenseFile(UserKeyFilePath, Encoding.UTF8.GetBytes(_entry.Note));
		}
	}

	private static void WriteLicenseFile(string path, byte[] content)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllBytes(path, content);
	}

	private static string FormatError(Exception ex) => ex.Message;

	private static void Notify(Action callback) => callback?.Invoke();

	private static void Notify(Action<string> callback, string message) => callback?.Invoke(message);

	private static void OnLicenseReleased(object sender, LicenseReleasedEventArgs e) =>
		_ = RunExclusiveAsync(() => HandleLicenseReleasedAsync(sender), true);

	/// <summary>The stand-in's heartbeat carries no outcome, so each one counts as answered.</summary>
	private static void OnHeartbeatCompleted(object sender, HeartbeatEventArgs e) =>
		_ = RunExclusiveAsync(() => HandleHeartbeatAsync(sender, false), true);
}

/// <summary>The actions the licence window offers and whether each is open.</summary>
internal sealed record LicenseStatusView(string ReleaseAction, string RefreshAction, bool CanRelease, bool CanRefresh);
