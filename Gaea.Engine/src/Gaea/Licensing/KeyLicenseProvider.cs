/*
 * Issues key-based licenses for types that were registered along with their LicenseData. At design
 * time it saves the record's key, plain or encoded, into the license context. At run time it reads
 * that saved key, or searches the embedded resources of registered assemblies for it. The
 * registries are static and shared by every provider instance, so registration must happen before
 * GetLicense is asked for a type.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Gaea.Licensing
{
    [ComVisible(false)]
    internal sealed class KeyLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// Maps a Type to its LicenseData; registering a type again replaces its earlier record.
        /// </summary>
        internal static Hashtable registeredTypes = new Hashtable();
        /// <summary>
        /// Assemblies are scanned in the order they were added, and an assembly added twice is
        /// scanned twice.
        /// </summary>
        internal static ArrayList registeredAssemblies = new ArrayList();

        public KeyLicenseProvider()
        {
        }

        public static void RegisterAssembly(Assembly assembly)
        {
            try
            {
                registeredAssemblies.Add(assembly);
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex, (object)assembly);
                throw;
            }
        }

        public static void RegisterType(Type type, LicenseData data)
        {
            try
            {
                registeredTypes[type] = data;
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex, type, data);
                throw;
            }
        }

        public static LicenseData GetLicenseData(Type type)
        {
            try
            {
                // An unregistered type yields null, because the Hashtable indexer returns null for
                // a missing key.
                return registeredTypes[type] as LicenseData;
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex, (object)type);
                throw;
            }
        }

        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            try
            {
                LicenseData data = registeredTypes[type] as LicenseData;
                // At design time an unregistered type gets no license, and a record without a key
                // has one created before it is saved under this type.
                if (context.UsageMode == LicenseUsageMode.Designtime)
                {
                    if (data == null)
                        return null;
                    if (StringHelper.IsNullOrEmpty(data.Key))
                        data.CreateKey();
                    string savedKey = data.UseEncodedKey ? data.GetEncodedKey() : data.Key;
                    context.SetSavedLicenseKey(type, savedKey);
                    return new KeyLicense(data);
                }

                // At run time a key saved in the context takes precedence, and the resources are
                // read only when that key is missing or empty.
                string licenseKey = context.GetSavedLicenseKey(type, null);
                if (!StringHelper.IsNullOrEmpty(licenseKey))
                {
                    data.Key = licenseKey;
                }
                else
                {
                    foreach (Assembly assembly in registeredAssemblies)
                    {
                        foreach (string name in assembly.GetManifestResourceNames())
                        {
                            // The resource name is lowercased before the suffix test, so the case
                            // of the name does not affect the match.
                            if (name.ToLower().EndsWith(StringTable.Get(44268)))
                            {
                                Stream manifestResourceStream = assembly.GetManifestResourceStream(name);
                                if (manifestResourceStream != null)
                                {
                                    // The binder allows only object arrays, Hashtables, strings
                                    // and string arrays; any other type throws, and the outer
                                    // catch then returns null.
                                    IFormatter formatter = new BinaryFormatter();
                                    formatter.Binder = new LicenseResourceBinder();
                                    object[] objArray = formatter.Deserialize(manifestResourceStream) as object[];
                                    manifestResourceStream.Close();
                                    if (objArray != null)
                                    {
                                        // Element one is taken as a table from assembly-qualified
                                        // type names to keys. Each matching resource with an entry
                                        // overwrites the key, so the last one found wins.
                                        Hashtable hashtable = (Hashtable)objArray[1];
                                        licenseKey = hashtable[type.AssemblyQualifiedName] as string;
                                        if (!StringHelper.IsNullOrEmpty(licenseKey))
                                            data.Key = licenseKey;
                                    }
                                }
                            }
                        }
                    }
                }
                return new KeyLicense(data);
            }
            catch
            {
                // Any failure here, including a run-time lookup of a type with no record, returns
                // null instead of throwing, whatever allowExceptions is.
                return null;
            }
        }

        private sealed class LicenseResourceBinder : SerializationBinder
        {
            private static readonly Type[] AllowedTypes = { typeof(object[]), typeof(Hashtable), typeof(string), typeof(string[]) };

            /// <summary>
            /// Only the full type name is compared; assemblyName is ignored and the matching
            /// framework type is returned.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type allowed in AllowedTypes)
                {
                    if (allowed.FullName == typeName)
                        return allowed;
                }
                throw new SerializationException(typeName);
            }
        }
    }
}
