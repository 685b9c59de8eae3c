/*
 * Plugs a file-based store into Babel service licensing by overriding the store factory that the
 * base provider calls.
 */
using Babel.Licensing;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Provides Gaea-specific licensing functionality that integrates with the Babel Licensing system.
/// Stores licenses in the application's storage folder instead of the Babel default location.
/// </summary>
public class GaeaLicenseProvider : ServiceLicenseProvider
{
	public GaeaLicenseProvider(BabelLicensing licensing) : base(licensing)
	{
	}

	/// <summary>
	/// Gets the custom Gaea license storage implementation that replaces Babel's default behavior
	/// with application-specific storage paths.
	/// </summary>
	/// <returns>A Gaea-specific license store implementation</returns>
	protected override IServiceLicenseStore GetServiceStore()
	{
		// ServicePath goes in as the store's user key, so it decides the license file name.
		return new FileLicenseStore(Paths.Data, ServicePath);
	}
}
