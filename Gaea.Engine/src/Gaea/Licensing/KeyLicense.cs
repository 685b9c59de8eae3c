/*
 * Wraps a LicenseData record as a component-model License that exposes the record and its key.
 * Each member reports any exception to ErrorReporter, together with this instance, before
 * rethrowing it. Disposing the license calls Release on the record.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Gaea.Licensing
{
    [ComVisible(false)]
    internal sealed class KeyLicense : License
    {
        /// <summary>
        /// The provider passes the record it holds in its static registry, so this field refers to
        /// that same shared instance.
        /// </summary>
        private LicenseData data;

        public KeyLicense(LicenseData data)
        {
            this.data = data;
        }

        public override string LicenseKey
        {
            get
            {
                try
                {
                    return this.data.Key;
                }
                catch (Exception ex)
                {
                    ErrorReporter.Report(ex, (object)this);
                    throw;
                }
            }
        }

        public LicenseData Data
        {
            get
            {
                try
                {
                    return this.data;
                }
                catch (Exception ex)
                {
                    ErrorReporter.Report(ex, (object)this);
                    throw;
                }
            }
        }

        public override void Dispose()
        {
            try
            {
                // Release goes to the registered record itself, which every other license built
                // for the same type also wraps.
                this.data.Release();
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex, (object)this);
                throw;
            }
        }
    }
}
