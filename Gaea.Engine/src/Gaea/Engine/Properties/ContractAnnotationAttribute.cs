/*
 * Attribute that stores a contract string for a method and may be applied several times per
 * method. Its ForceFullStates flag defaults to false when the one-argument constructor is used.
 */
using System;

namespace Gaea.Engine.Properties
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple=true)]
	public sealed class ContractAnnotationAttribute : Attribute
	{
		[NotNull]
		public string Contract
		{
			get;
		}
		public bool ForceFullStates
		{
			get;
		}
		public ContractAnnotationAttribute([NotNull] string contract) : this(contract, false)
		{
		}
		public ContractAnnotationAttribute([NotNull] string contract, bool forceFullStates)
		{
			Contract = contract;
			ForceFullStates = forceFullStates;
		}
	}
}
