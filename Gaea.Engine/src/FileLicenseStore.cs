/*
 * Persists one service license record to a binary file under appPath/license, named with the
 * uppercase hex SHA-256 of the user key. Load and Save use the same field order: token string, key
 * length, key bytes, failed-attempt count and a file-time timestamp. One static lock shared by
 * every instance serializes reads and writes. Delete removes the file, resets the in-memory fields
 * and drops the license folder once it is empty.
 */
using Babel.Licensing;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Implementation of IServiceLicenseStore that stores licenses in a file
/// under the application's storage folder.
/// </summary>
internal sealed class FileLicenseStore : IServiceLicenseStore
{
	/// <summary>
	/// Static, so all instances share this one lock, whatever their path.
	/// </summary>
	private static readonly object Lock = new();

	private readonly string _path;
	/// <summary>
	/// Null means nothing is loaded, and both IsLoaded and IsExpired depend on it.
	/// </summary>
	private DateTime? _lastModifiedDate;
	private string _licenseToken;
	private string _userKey;
	private byte[] _licenseKey;
	private int _numberOfFailedAttempts;
	private TimeSpan? _ttl;

	/// <summary>
	/// Gets or sets the user key associated with this license store.
	/// </summary>
	public string UserKey { get => _userKey; set => _userKey = value; }

	/// <summary>
	/// Gets or sets the license token for the stored license.
	/// </summary>
	public string LicenseToken { get => _licenseToken; set => _licenseToken = value; }

	/// <summary>
	/// Gets or sets the binary license key data.
	/// </summary>
	public byte[] LicenseKey { get => _licenseKey; set => _licenseKey = value; }

	/// <summary>
	/// Gets or sets the number of failed license validation attempts.
	/// </summary>
	public int NumberOfFailedAttempts { get => _numberOfFailedAttempts; set => _numberOfFailedAttempts = value; }

	/// <summary>
	/// Gets or sets the time-to-live duration for license caching.
	/// </summary>
	public TimeSpan? TimeToLive { get => _ttl; set => _ttl = value; }

	/// <summary>
	/// Gets a value indicating whether the license store has been loaded from disk.
	/// </summary>
	public bool IsLoaded => _lastModifiedDate != null;

	/// <summary>
	/// Gets the last modified date of the stored license file.
	/// </summary>
	public DateTime? LastModifiedDate => _lastModifiedDate;

	/// <summary>
	/// Gets a value indicating whether the stored license has expired based on its time-to-live setting.
	/// </summary>
	public bool IsExpired => _ttl == null || DateTime.UtcNow > _lastModifiedDate + _ttl;

	/// <summary>
	/// Initializes a new instance of the FileLicenseStore class.
	/// </summary>
	/// <param name="appPath">The application base path for license storage</param>
	/// <param name="userKey">The user key used for path generation and identification</param>
	public FileLicenseStore(string appPath, string userKey)
	{
		// Convert.ToHexString yields uppercase hex, so the 32-byte digest becomes a 64-character
		// name; a null userKey throws in GetBytes.
		var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userKey)));

		// The constructor does not assign _userKey; the key only shapes the path.
		_path = Path.Combine(appPath, "license", $"lic-{hash}.dat");
	}

	/// <summary>
	/// Determines whether the license store file exists on disk.
	/// </summary>
	/// <returns><c>true</c> if the license file exists; otherwise, <c>false</c>.</returns>
	public bool Exists()
	{
		return File.Exists(_path);
	}

	/// <summary>
	/// Loads license data from the license file.
	/// </summary>
	public void Load()
	{
		lock (Lock)
		{
			if (File.Exists(_path))
			{
				using (var stream = File.OpenRead(_path))
				using (var reader = new BinaryReader(stream))
				{
					_licenseToken = reader.ReadString();
					// The length prefix written by Save tells ReadBytes how many key bytes follow.
					var length = reader.ReadInt32();
					_licenseKey = reader.ReadBytes(length);
					_numberOfFailedAttempts = reader.ReadInt32();
					// Restores the timestamp that IsExpired compares against.
					_lastModifiedDate = DateTime.FromFileTimeUtc(reader.ReadInt64());
				}
			}
			else
			{
				// A missing file clears every field, so IsLoaded becomes false.
				_lastModifiedDate = null;
				NumberOfFailedAttempts = 0;
				_userKey = null;
				_licenseKey = null;
				_licenseToken = null;
			}
		}
	}

	/// <summary>
	/// Saves license data to the license file.
	/// </summary>
	public void Save()
	{
		// Creates appPath/license on the first save.
		var folder = Path.GetDirectoryName(_path);
		if (Directory.Exists(folder) == false)
			Directory.CreateDirectory(folder);

		lock (Lock)
		{
			using var stream = File.OpenWrite(_path);
			using var writer = new BinaryWriter(stream);
			writer.Write(_licenseToken);
			// The length is written before the bytes so Load knows how many to read.
			writer.Write(_licenseKey.Length);
			writer.Write(_licenseKey);
			writer.Write(_numberOfFailedAttempts);
			// When no date has been loaded, the current time is stored instead.
			writer.Write((_lastModifiedDate ?? DateTime.UtcNow).ToFileTime());
		}
	}

	/// <summary>
	/// Deletes the license file and cleans up its folder when empty.
	/// </summary>
	public void Delete()
	{
		try
		{
			var folder = Path.GetDirectoryName(_path);
			// Returning early here still runs the finally block, which resets the fields.
			if (string.IsNullOrEmpty(folder) || !File.Exists(_path))
				return;

			// Delete the license file
			System.IO.File.Delete(_path);

			CleanupEmptyDirectories();
		}
		finally
		{
			// Runs even if deletion throws, leaving the store unloaded.
			_userKey = null;
			_lastModifiedDate = null;
			_licenseKey = null;
			_licenseToken = null;
			NumberOfFailedAttempts = 0;
		}
	}

	/// <summary>
	/// Removes the license folder if it is empty.
	/// </summary>
	private void CleanupEmptyDirectories()
	{
		var folder = Path.GetDirectoryName(_path);
		if (string.IsNullOrEmpty(folder))
			return;

		// The folder is removed only when it holds no files or subfolders, so license files for
		// other user keys keep it in place.
		if (Directory.Exists(folder) &&
		    Directory.GetFiles(folder).Length == 0 &&
		    Directory.GetDirectories(folder).Length == 0)
		{
			Directory.Delete(folder);
		}
	}
}
