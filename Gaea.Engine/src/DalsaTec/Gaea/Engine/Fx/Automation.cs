/*
 * Serializable holder for an asset's variables keyed by name, a list of variable bindings and
 * named expression strings.
 */
using System;
using System.Collections.Generic;   
namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class Automation
{
	private Dictionary<string, Variable> fkd = new Dictionary<string, Variable>();

	public Dictionary<string, Variable> Variables
	{
		get
		{
			return fkd;
		}
		set
		{
			fkd = value;
		}
	}

	public List<VarBinding> Bindings = new List<VarBinding>();

	public Dictionary<string, string> Expressions = new Dictionary<string, string>();
}
