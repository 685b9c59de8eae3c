// Members the editor reads from the engine's AssetAutomation (the project's variables) under the names it uses for them.
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class AutomationEditorMembers
{
    extension(AssetAutomation)
    {
        internal static Dictionary<string, Variable> All => AssetAutomation.Variables;
        internal static Variable GetNamedVariable(string name) => AssetAutomation.Variables.GetValueOrDefault(name);
        internal static void RenameNamedVariable(string oldName, string newName) => AssetAutomation.RenameVariable(oldName, newName);
        internal static void UpdateNamedVariable(Variable v) => AssetAutomation.AddOrUpdateVariable(v.Name, v);
    }
}
