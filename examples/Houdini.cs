// Example: read a Houdini input description with Gaea.HoudiniServer and write it back.
#:project ../Gaea.HoudiniServer/Gaea.HoudiniServer.csproj
using Gaea2HoudiniServer.JSON;

var input = HoudiniInput.FromJson(File.ReadAllText(args[0]));
Console.WriteLine($"{input.Label}: {input.Parms?.Length ?? 0} parameters");
Console.WriteLine(input.ToJson());
