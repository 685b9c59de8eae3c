/*
 * Wraps the default Newtonsoft binder so that type names that cannot be resolved raise an error.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

internal sealed class CheckedSerializationBinder : ISerializationBinder
{
    private readonly DefaultSerializationBinder defaultSerializationBinder = new();

    public Type BindToType(string? assemblyName, string typeName)
    {
        // The default binder's null result becomes an exception, and names are produced unchanged.
        var ret = defaultSerializationBinder.BindToType(assemblyName, typeName);
        if (ret is null)
            throw new JsonSerializationException("Unable to bind to assembly name " + typeName + " - " + assemblyName);
        return ret;
    }

    public void BindToName(Type serializedType, out string? assemblyName, out string? typeName)
    {
        defaultSerializationBinder.BindToName(serializedType, out assemblyName, out typeName);
    }
}
