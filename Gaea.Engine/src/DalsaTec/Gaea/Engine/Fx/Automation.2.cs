/*
 * Serializable holder for string-keyed variables, variable bindings and string expressions keyed
 * by string.
 */
namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class Automation
{
	public Dictionary<string, Variable> Variables { get; set; } = new();

	public List<VarBinding> Bindings = new();

	public Dictionary<string, string> Expressions = new();
}
