/*
 * Babel licensing provider whose only customization is GetServiceStore, which gets its store from
 * DynamicInvoker and casts it to IServiceLicenseStore.
 */
using Babel.Licensing;

namespace DalsaTec.Gaea.Engine;

public class GaeaLicenseProvider : ServiceLicenseProvider
{
    public GaeaLicenseProvider(BabelLicensing licensing) : base(licensing)
	{
	}

    protected override IServiceLicenseStore GetServiceStore()
    {
	    return (IServiceLicenseStore) DynamicInvoker.Invoke(1747058, null, this, null);
    }
}
