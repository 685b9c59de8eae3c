/*
 * Runs all licensing work one operation at a time and keeps a single current license entry, which
 * comes from a signed offline file, an online activation of a user key, or a floating seat leased
 * from the server. Each operation is passed to RunExclusiveAsync, which runs it under the lock and
 * then refreshes state. It compares the entry before and after the operation to decide which
 * status, error or change callback to raise. RefreshLicenseAsync chooses a source in priority
 * order, and a held floating seat keeps a live BabelLicensing instance whose release and heartbeat
 * events lead back to ReleaseFloatingSeatAsync.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Babel.Licensing;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;

internal static partial class LicenseService
{
	private const string PublicKey = "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEA9UoGZUlZWX9aMS9G6L3To5/iBjHOSPMhScM4l+XjiDZoSfrpitt88+vmZF1SGVqFrOH3emOOr44/VYSuXvg6IkAfXr/QnSmp1T6DUx+lj03mQw6XNUFDzNxnT0UjKXOGOYVcv9NFr7OUodqLK6BXbGxhK0eyFZSvW9fKIX9mcYXaPesApd6gog1nP0iIj4Ytm40pp2je+jiuyd4sZ9SempzTRvfrXQm5lZLCpF1JWlV6cQ1rVxcfo2h7zcx43bzzt/McbWA6Xtx0tV0pM42U+PeCiNOJm7krkb+I3zaW9OadCiz85FO13jvVnEutZdRDtJPTpnuJ6cBngteAlrRDEFx/trC/OEA/Fgs86F2J2LP2xQz3+3dvzmVztO3xNL3SmhgVEJH1KPyQYubd+6wrEHrDmyBmYPNgqFOWBALo2nZi9nhNfDS9qy+vgkbzBgVx/eM2ny8Wr+7b3VVthjKQKyb9ybGLluYbdlSOeXLCsQhaE/nrWOXj+6LXyWJY5smAu96xvoLPJLs/SP2ckg81ddkcscTTIx8TG2RJTlMHN9xPhvI74sTf+ILyzNB7NJldU4vhx0kkjjOpcMDeWaV8VOSUojc6yMuuZoo69q/USE/vyXzHqHxgsMAtAnPULQ6fpTih2Ex93AdmlFBBX3fwFeyPfEsnDFAoUfLXjyDJaLUCAwEAAQ==";
	private const string LicenseServerUrl = "https://licensing3.example";

	/// <summary>
	/// Capacity one, so only one operation at a time touches the static state below;
	/// RunExclusiveAsync takes it and releases it in its finally block.
	/// </summary>
	private static readonly SemaphoreSlim _lock = new(1, 1);

	/// <summary>
	/// Volatile so event handlers can read it without the lock; RunExclusiveAsync snapshots it
	/// before and after each operation to choose a notification.
	/// </summary>
	private static volatile LicenseEntry _entry;
	/// <summary>
	/// Once set, RunExclusiveAsync refuses every operation that does not pass allowAfterShutdown.
	/// </summary>
	private static bool _shutdown;
	private static string _clientId;
	private static Type _licenseType;
	private static Action _licenseChanged;
	private static Action<string> _errorOccurred;
	private static Action<string> _statusChanged;

	private const string DeactivateFirstMessage = "Deactivate the existing license before installing another license.";

	/// <summary>
	/// Set at the start of a seat request and cleared only after ReleaseFloatingSeatAsync finishes
	/// without an exception.
	/// </summary>
	private static BabelLicensing _floatingLicensing;
	private static string _floatingUserKey;
	/// <summary>
	/// Remembers a failed previous heartbeat, so one failure is tolerated and two in a row release
	/// the seat.
	/// </summary>
	private static bool _heartbeatFailed;

	/// <summary>
	/// The flag is set before the release, so any operation queued behind the lock after this point
	/// is refused. A failed server release comes back as the returned message.
	/// </summary>
	private static async Task<string> BeginShutdownAsync()
	{
		_shutdown = true;
		return await ReleaseFloatingSeatAsync(false);
	}

	/// <summary>
	/// Events from a licensing instance that is no longer current are ignored. The server has
	/// already dropped this seat, so the release skips the server call and only detaches handlers
	/// and clears state.
	/// </summary>
	private static async Task<string> HandleLicenseReleasedAsync(object sender)
	{
		if (sender != _floatingLicensing)
		{
			return null;
		}

		await ReleaseFloatingSeatAsync(true).ConfigureAwait(false);
		return StringTable.Lookup(24830);
	}

	/// <summary>
	/// Example: fail then succeed resets the flag, while fail then fail releases the seat on the
	/// second call. Events that arrive while the entry is not floating are ignored.
	/// </summary>
	private static async Task<string> HandleHeartbeatAsync(object sender, bool heartbeatFailed)
	{
		if (sender != _floatingLicensing || _entry.Kind != LicenseKind.Floating)
		{
			return null;
		}

		if (heartbeatFailed && _heartbeatFailed)
		{
			await ReleaseFloatingSeatAsync(false).ConfigureAwait(false);
			return StringTable.Lookup(24632);
		}

		_heartbeatFailed = heartbeatFailed;
		return null;
	}

	/// <summary>
	/// Exceptions from the operation are turned into a message by FormatError, so callers always
	/// get a string or null and never a throw.
	/// </summary>
	private static async Task<string> RunExclusiveAsync(Func<Task<string>> operation, bool allowAfterShutdown = false)
	{
		await _lock.WaitAsync().ConfigureAwait(false);
		LicenseEntry before = _entry;
		LicenseEntry after;
		string result;
		try
		{
			try
			{
				if (_shutdown && !allowAfterShutdown)
				{
					result = StringTable.Lookup(24698);
				}
				else
				{
					result = await operation().ConfigureAwait(false);
				}
			}
			catch (Exception ex)
			{
				result = FormatError(ex);
			}
		}
		finally
		{
			// The after snapshot is taken while the lock is still held, so no other operation can
			// change the entry between it and the comparison below.
			after = _entry;
			RefreshState();
			_lock.Release();
		}

		// Callbacks run after the lock is released, so a callback can queue another operation
		// without waiting on this one.
		if (result != null)
		{
			Notify(_statusChanged, result);
		}

		// Losing the license is reported as an error, using the operation's message when it has
		// one. Replacing one license with another counts as a change, not a loss.
		if (before.License != null && after.License == null)
		{
			Notify(_errorOccurred, result ?? StringTable.Lookup(25144));
		}
		else if (after.License != null && before.License != after.License)
		{
			Notify(_licenseChanged);
		}

		return result;
	}

	private static async Task<string> RefreshLicenseAsync()
	{
		// A held seat is kept only if the entry is floating, the cache file exists, no license
		// file exists and the cached key still matches the entry's note. In every other case the
		// seat is released before the sources are reloaded.
		if (_floatingLicensing != null)
		{
			bool unchanged;
			if (_entry.Kind == LicenseKind.Floating && File.Exists(LicenseCachePath) && !File.Exists(LicenseFilePath))
			{
				string cachedKey = await File.ReadAllTextAsync(LicenseCachePath).ConfigureAwait(false);
				unchanged = string.Equals(cachedKey.Trim(), _entry.Note, StringComparison.Ordinal);
			}
			else
			{
				unchanged = false;
			}

			if (unchanged)
			{
				return null;
			}

			string error = await ReleaseFloatingSeatAsync(false).ConfigureAwait(false);
			if (error != null)
			{
				return error;
			}
		}

		// From here the entry is empty, and the first source found wins.
		ClearLicenseState();

		// An offline license file outranks a cached floating key and any online key.
		if (File.Exists(LicenseFilePath))
		{
			ILicense license = await ValidateLicenseFileAsync(LicenseFilePath).ConfigureAwait(false);
			SetLicense(LicenseKind.Offline, license, null);
			return null;
		}

		if (File.Exists(LicenseCachePath))
		{
			string key = (await File.ReadAllTextAsync(LicenseCachePath).ConfigureAwait(false)).Trim();
			// A cache file holding a non-floating key returns an error instead of falling through
			// to later sources.
			if (!IsFloatingKey(key))
			{
				return StringTable.Lookup(28028);
			}

			return await RequestFloatingSeatAsync(key, false).ConfigureAwait(false);
		}

		GaeaLicenseProvider provider = EnsureProvider().Item2;
		if (!string.IsNullOrWhiteSpace(provider.UserKey))
		{
			ILicense license = await BabelLicenseManager.ValidateAsync(_licenseType, CancellationToken.None).ConfigureAwait(false);
			SetLicense(LicenseKind.Activated, license, provider.UserKey);
			return null;
		}

		// As a last resort, a key saved by an earlier activation is activated again.
		if (File.Exists(UserKeyFilePath))
		{
			string username = (await File.ReadAllTextAsync(UserKeyFilePath).ConfigureAwait(false)).Trim();
			if (username.Length > 0)
			{
				return await ActivateKeyAsync(username).ConfigureAwait(false);
			}
		}

		return null;
	}

	private static async Task<string> ActivateKeyAsync(string userKey)
	{
		userKey = userKey?.Trim();
		if (string.IsNullOrWhiteSpace(userKey))
		{
			return StringTable.Lookup(30660);
		}

		if (File.Exists(LicenseFilePath))
		{
			return StringTable.Lookup(31621);
		}

		// When a seat is already held, the call succeeds only if it is the same floating key. Any
		// other key gets the same blocking message as other existing licenses.
		if (_floatingLicensing != null)
		{
			return _entry.Kind == LicenseKind.Floating && _entry.Note == userKey ? null : StringTable.Lookup(31621);
		}

		if (File.Exists(LicenseCachePath))
		{
			bool mismatch = !IsFloatingKey(userKey)
				|| (await File.ReadAllTextAsync(LicenseCachePath).ConfigureAwait(false)).Trim() != userKey;
			if (mismatch)
			{
				return StringTable.Lookup(31621);
			}

			return await RequestFloatingSeatAsync(userKey, false).ConfigureAwait(false);
		}

		// A key the provider already holds is only revalidated, never sent for activation again.
		var (licensing, provider) = EnsureProvider();
		if (!string.IsNullOrWhiteSpace(provider.UserKey))
		{
			if (provider.UserKey != userKey || IsFloatingKey(userKey))
			{
				return StringTable.Lookup(31621);
			}

			ClearLicenseState();
			ILicense license = await BabelLicenseManager.ValidateAsync(_licenseType, CancellationToken.None).ConfigureAwait(false);
			SetLicense(LicenseKind.Activated, license, userKey);
		}
		else if (IsFloatingKey(userKey))
		{
			string error = await RequestFloatingSeatAsync(userKey, true).ConfigureAwait(false);
			if (error != null)
			{
				return error;
			}
		}
		else
		{
			ActivateLicenseResult result = await licensing.ActivateLicenseAsync(userKey, _licenseType, null, CancellationToken.None).ConfigureAwait(false);
			SetLicense(LicenseKind.Activated, result.License, userKey);
		}

		// Runs on every successful path below the checks, including revalidation and floating
		// requests.
		PersistActivation();
		return null;
	}

	private static async Task<string> DeactivateAsync(string userKey)
	{
		// An empty key deactivates whatever is current, while a non-empty key must match the
		// entry's note exactly.
		if (!string.IsNullOrWhiteSpace(userKey) && !string.Equals(userKey, _entry.Note, StringComparison.Ordinal))
		{
			return StringTable.Lookup(24845);
		}

		// The saved key is deleted first, so a later refresh will not activate it again even if
		// the release below fails.
		File.Delete(UserKeyFilePath);

		if (_floatingLicensing != null || File.Exists(LicenseCachePath))
		{
			// If the release fails, the cache file and the entry are left in place and the error
			// is returned.
			string error = await ReleaseFloatingSeatAsync(false).ConfigureAwait(false);
			if (error != null)
			{
				return error;
			}

			File.Delete(LicenseCachePath);
			ClearLicenseState();
			return null;
		}

		if (File.Exists(LicenseFilePath) || _entry.Kind == LicenseKind.Offline)
		{
			File.Delete(LicenseFilePath);
			ClearLicenseState();
			return null;
		}

		var (licensing, provider) = EnsureProvider();
		// Uses the entry's note when the provider holds no key.
		string key = string.IsNullOrWhiteSpace(provider.UserKey) ? _entry.Note : provider.UserKey;
		if (!string.IsNullOrWhiteSpace(key))
		{
			await licensing.DeactivateLicenseAsync(key, CancellationToken.None).ConfigureAwait(false);
		}

		ClearLicenseState();
		return null;
	}

	private static async Task<string> RequestFloatingSeatAsync(string userKey, bool persistKey)
	{
		// The instance and handlers are installed before the request so that its events pass the
		// sender checks. On any failure the seat is released and the exception is rethrown for
		// RunExclusiveAsync to format.
		BabelLicensing licensing = CreateLicensing(_clientId);
		_floatingLicensing = licensing;
		_floatingUserKey = userKey;
		_heartbeatFailed = false;
		licensing.LicenseReleased += OnLicenseReleased;
		licensing.HeartbeatCompleted += OnHeartbeatCompleted;

		try
		{
			RequestFloatingLicenseResult result = await licensing.RequestFloatingLicenseAsync(userKey, _licenseType, null, CancellationToken.None).ConfigureAwait(false);
			if (result.License == null || GetActivationType(result.License) != StringTable.Lookup(26395))
			{
				throw new InvalidOperationException(StringTable.Lookup(26372));
			}

			// Only a fresh activation writes the cache, because refresh already reads the key from
			// that file.
			if (persistKey)
			{
				WriteLicenseFile(LicenseCachePath, Encoding.UTF8.GetBytes(userKey));
			}

			SetLicense(LicenseKind.Floating, result.License, userKey);
			return null;
		}
		catch (Exception)
		{
			await ReleaseFloatingSeatAsync(false).ConfigureAwait(false);
			throw;
		}
	}

	private static async Task<string> ReleaseFloatingSeatAsync(bool skipRelease = false)
	{
		BabelLicensing licensing = _floatingLicensing;
		if (licensing == null)
		{
			return null;
		}

		// The entry is cleared before the server call, so a failed release still leaves no
		// floating license. The instance and handlers remain only when the call throws.
		if (_entry.Kind == LicenseKind.Floating)
		{
			ClearLicenseState();
		}

		try
		{
			if (!skipRelease)
			{
				await licensing.ReleaseFloatingLicenseAsync(_floatingUserKey, CancellationToken.None).ConfigureAwait(false);
			}
		}
		catch (Exception ex)
		{
			return FormatError(ex);
		}

		licensing.LicenseReleased -= OnLicenseReleased;
		licensing.HeartbeatCompleted -= OnHeartbeatCompleted;
		_floatingLicensing = null;
		_floatingUserKey = null;
		_heartbeatFailed = false;
		return null;
	}

	private static async Task<ILicense> ValidateLicenseFileAsync(string licenseFilePath)
	{
		BabelFileLicenseProvider provider = new BabelFileLicenseProvider
		{
			SignatureProvider = RSASignature.FromKeys(StringTable.Lookup(29114)),
			LicenseFilePath = licenseFilePath
		};
		// Registering this provider makes the following validation read the given path.
		BabelLicenseManager.RegisterLicenseProvider(_licenseType, provider);
		return await BabelLicenseManager.ValidateAsync(_licenseType, CancellationToken.None).ConfigureAwait(false);
	}

	private static async Task<string> LoadLicenseFileAsync(string licenseFilePath)
	{
		if (string.IsNullOrWhiteSpace(licenseFilePath) || !File.Exists(licenseFilePath))
		{
			return StringTable.Lookup(27321);
		}

		// Refused while a floating seat or cached key exists or an online key is registered.
		if (_floatingLicensing != null || File.Exists(LicenseCachePath))
		{
			return StringTable.Lookup(27354);
		}

		if (!string.IsNullOrWhiteSpace(EnsureProvider().Item2.UserKey))
		{
			return StringTable.Lookup(27354);
		}

		// The file is validated from a temporary copy, so a file that fails validation never
		// replaces the installed license file.
		byte[] content = await File.ReadAllBytesAsync(licenseFilePath).ConfigureAwait(false);
		Directory.CreateDirectory(Paths.Data);
		string tempPath = Path.Combine(Paths.Data, Guid.NewGuid().ToString(StringTable.Lookup(27165)) + StringTable.Lookup(27167));

		try
		{
			await File.WriteAllBytesAsync(tempPath, content).ConfigureAwait(false);
			ILicense license = await ValidateLicenseFileAsync(tempPath).ConfigureAwait(false);
			if (license == null || !IsOfflineActivationType(GetActivationType(license)))
			{
				return StringTable.Lookup(27156);
			}

			WriteLicenseFile(LicenseFilePath, content);
			SetLicense(LicenseKind.Offline, license, null);
			PersistActivation();
			return null;
		}
		finally
		{
			// The temporary copy is always deleted. The provider is then pointed back at the
			// installed license file if one exists, or reset through EnsureProvider otherwise, so
			// the temporary registration does not outlive this call.
			File.Delete(tempPath);
			if (File.Exists(LicenseFilePath))
			{
				BabelLicenseManager.RegisterLicenseProvider(_licenseType, new BabelFileLicenseProvider
				{
					SignatureProvider = RSASignature.FromKeys(StringTable.Lookup(27185)),
					LicenseFilePath = LicenseFilePath
				});
			}
			else
			{
				EnsureProvider();
			}
		}
	}
}
