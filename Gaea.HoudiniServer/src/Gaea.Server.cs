/*
 * Describes types as chains of signature objects and turns them into runtime reflection objects.
 * TypeSig and its ElementTypeSpec subclasses (array, pointer, by-ref, generic instance) wrap an
 * inner signature through Next and build display and assembly-qualified names from it.
 * TypeResolver hands those names to Type.GetType to get live Types. ReflectionBinder then picks
 * fields, methods and properties by exact type equality, and can close generic method definitions
 * over its stored type arguments. MetadataEntity, FlaggedTypeInfo, MemberRecord and
 * SignatureContext mostly hold values set by other code.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;

#nullable disable
/// <summary>
/// Matching is exact: a parameter type must equal the argument or requested type, so a derived type
/// or a value that would need conversion never matches. The first candidate that passes is
/// returned, and null means no match.
/// </summary>
internal sealed class ReflectionBinder : Binder
{
	private Type returnType;

	private Type[] typeArguments;

	private bool isGeneric;

	public ReflectionBinder()
	{
	}

	public ReflectionBinder(Type type)
	{
		this.returnType = type;
	}

	/// <summary>
	/// A null or empty typeArguments array gives a non-generic binder, so only non-generic
	/// candidates are accepted.
	/// </summary>
	public ReflectionBinder(Type type, Type[] typeArguments)
	{
		this.returnType = type;
		this.typeArguments = typeArguments;
		this.isGeneric = typeArguments != null && typeArguments.Length != 0;
	}

	public override FieldInfo BindToField(BindingFlags bindingAttr, FieldInfo[] match, object value, CultureInfo culture)
	{
		FieldInfo[] array = match;
		for (int i = 0; i < array.Length; i++)
		{
			FieldInfo fieldInfo = array[i];
			// Matches the field's FieldType against the value's type; a null value throws here.
			if (fieldInfo.FieldType.Equals(value.GetType()))
			{
				return fieldInfo;
			}
		}
		return null;
	}

	/// <summary>
	/// state stays null and ReorderArgumentArray does nothing, so args are never reordered.
	/// ArgumentsMatch calls GetType on each argument, so a null argument throws instead of being
	/// skipped.
	/// </summary>
	public override MethodBase BindToMethod(BindingFlags bindingAttr, MethodBase[] match, ref object[] args, ParameterModifier[] modifiers, CultureInfo culture, string[] names, out object state)
	{
		state = null;
		MethodBase[] array = match;
		foreach (MethodBase methodBase in array)
		{
			if (this.isGeneric == methodBase.IsGenericMethodDefinition)
			{
				ParameterInfo[] parameters = methodBase.GetParameters();
				if (this.ArgumentsMatch(parameters, args))
				{
					return methodBase;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Only InvalidCastException becomes null. Other exceptions from Convert.ChangeType, such as
	/// FormatException or OverflowException, reach the caller.
	/// </summary>
	public override object ChangeType(object value, Type type, CultureInfo culture)
	{
		try
		{
			return Convert.ChangeType(value, type);
		}
		catch (InvalidCastException)
		{
		}
		return null;
	}

	public override void ReorderArgumentArray(ref object[] args, object state)
	{
	}

	public override MethodBase SelectMethod(BindingFlags bindingAttr, MethodBase[] match, Type[] types, ParameterModifier[] modifiers)
	{
		MethodBase result = null;
		MethodBase[] array = match;
		for (int i = 0; i < array.Length; i++)
		{
			MethodBase methodBase = array[i];
			if (this.isGeneric != methodBase.IsGenericMethodDefinition)
			{
				continue;
			}
			// HasMatchingArity reads typeArguments, which is non-empty whenever isGeneric is true.
			if (this.isGeneric && !this.HasMatchingArity(methodBase))
			{
				continue;
			}
			MethodInfo methodInfo = methodBase as MethodInfo;
			if (methodInfo != null)
			{
				if (this.isGeneric)
				{
					try
					{
						// Closing the definition can throw, for example when a type argument
						// breaks a constraint; that candidate is then skipped. Later checks see
						// the closed method, so its return and parameter types are concrete.
						methodBase = methodInfo = methodInfo.MakeGenericMethod(this.typeArguments);
					}
					catch (Exception)
					{
						continue;
					}
				}
				// The return-type filter applies only to MethodInfo candidates. Constructors skip
				// it and are matched on parameters alone.
				if (this.returnType != null && !methodInfo.ReturnType.Equals(this.returnType))
				{
					continue;
				}
			}
			if (ReflectionBinder.TypesMatch(methodBase.GetParameters(), types))
			{
				result = methodBase;
				break;
			}
		}
		return result;
	}

	public override PropertyInfo SelectProperty(BindingFlags bindingAttr, PropertyInfo[] match, Type returnType, Type[] indexes, ParameterModifier[] modifiers)
	{
		PropertyInfo[] array = match;
		foreach (PropertyInfo propertyInfo in array)
		{
			// Compares PropertyType with the requested return type.
			if (propertyInfo.PropertyType.Equals(returnType) && ReflectionBinder.TypesMatch(propertyInfo.GetIndexParameters(), indexes))
			{
				return propertyInfo;
			}
		}
		return null;
	}

	private bool HasMatchingArity(MethodBase method)
	{
		return method.GetGenericArguments().Length == this.typeArguments.Length;
	}

	private bool ArgumentsMatch(ParameterInfo[] parameters, object[] args)
	{
		if (parameters.Length != args.Length)
		{
			return false;
		}
		for (int i = 0; i < parameters.Length; i++)
		{
			if (!parameters[i].ParameterType.Equals(args[i].GetType()))
			{
				return false;
			}
		}
		return true;
	}

	private static bool TypesMatch(ParameterInfo[] parameters, Type[] types)
	{
		if (parameters.Length != types.Length)
		{
			return false;
		}
		for (int i = 0; i < parameters.Length; i++)
		{
			if (!parameters[i].ParameterType.Equals(types[i]))
			{
				return false;
			}
		}
		return true;
	}
}
internal sealed class ArrayType : ElementTypeSpec
{
	private int rank;

	private string rankSuffix;

	/// <summary>
	/// Appends the rank suffix to the element name, so an element named Int32 with rank 2 gives
	/// "Int32[,]". If Next is null, base.Name is null and only the suffix remains.
	/// </summary>
	public override string Name => base.Name + this.BuildRankSuffix();

	public override DecodeState MagicType => DecodeState.Step4;

	public override bool IsArray => true;

	public int Rank => this.rank;

	public ArrayType(TypeSig next, int rank)
		: base(next)
	{
		this.rank = rank;
	}

	private string BuildRankSuffix()
	{
		// Built once and cached. A rank of 3 gives "[,,]", and a rank of 0 or 1 both give "[]".
		if (this.rankSuffix == null)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("[");
			for (int i = 0; i < this.rank; i++)
			{
				if (i > 0)
				{
					stringBuilder.Append(",");
				}
			}
			stringBuilder.Append("]");
			this.rankSuffix = stringBuilder.ToString();
		}
		return this.rankSuffix;
	}
}
internal class ConstantType : TypeSig
{
	private object value;

	private int number;

	public object Value
	{
		get
		{
			return this.value;
		}
		set
		{
			this.value = value;
		}
	}

	public int Number
	{
		get
		{
			return this.number;
		}
		set
		{
			this.number = value;
		}
	}

	public override DecodeState MagicType => DecodeState.Step1;

	public override bool IsConstant => true;

	public ConstantType(string nonStandardName)
		: base(nonStandardName)
	{
	}
}
internal sealed partial class GenericInstanceType : ElementTypeSpec
{
	public TypeSig[] TypeArgs;

	private string suffix;

	public override DecodeState MagicType => DecodeState.Step2;

	public override bool IsGenericInstance => true;

	/// <summary>
	/// True only for a non-null array with at least one element.
	/// </summary>
	public bool HasGenerics
	{
		get
		{
			if (this.TypeArgs != null)
			{
				return this.TypeArgs.Length != 0;
			}
			return false;
		}
	}

	public GenericInstanceType(TypeSig next)
		: base(next)
	{
	}

	public override string Name => base.Name + this.BuildTypeArgsSuffix();
}
internal sealed class ByRefType : ElementTypeSpec
{
	public override DecodeState MagicType => DecodeState.Step5;

	public override bool IsByRef => true;

	public ByRefType(TypeSig next)
		: base(next)
	{
	}

	/// <summary>
	/// Wrappers nest, so a PointerType over a ByRefType over Int32 is named "Int32&amp;*".
	/// </summary>
	public override string Name => base.Name + "&";
}
internal sealed class PointerType : ElementTypeSpec
{
	public PointerType(TypeSig next)
		: base(next)
	{
	}

	public override DecodeState MagicType => DecodeState.Step3;

	public override bool IsPointer => true;

	public override string Name => base.Name + "*";
}
internal abstract class ElementTypeSpec : TypeSig
{
	private TypeSig next;

	public TypeSig Next
	{
		get
		{
			return this.next;
		}
		set
		{
			this.next = value;
		}
	}

	/// <summary>
	/// Each wrapper adds its suffix to this inner name.
	/// </summary>
	public override string Name => this.Next?.Name;

	public override bool IsTypeSpec => true;

	/// <summary>
	/// Recomputed on every read, unlike TypeSig's cached value, so it picks up changes to the inner
	/// chain. It uses this.Name, so the suffixes are included.
	/// </summary>
	public override string AssemblyQualifiedName
	{
		get
		{
			if (this.ScopeAssembly == null)
			{
				return this.Name;
			}
			return this.Name + ", " + this.ScopeAssembly.Name;
		}
	}

	/// <summary>
	/// Reads and writes pass to the inner signature, so every wrapper shares the scope of the
	/// innermost type. Setting it throws when Next is null.
	/// </summary>
	public override AssemblyRef ScopeAssembly
	{
		get
		{
			return this.Next?.ScopeAssembly;
		}
		set
		{
			this.Next.ScopeAssembly = value;
		}
	}

	internal ElementTypeSpec(TypeSig next)
	{
		this.Next = next;
	}
}
internal class GenericVarType : TypeSig
{
	private int genericParameterPosition;

	public int GenericParameterPosition
	{
		get
		{
			return this.genericParameterPosition;
		}
		set
		{
			this.genericParameterPosition = value;
		}
	}

	public GenericVarType(int genericParameterPosition)
	{
		this.GenericParameterPosition = genericParameterPosition;
	}

	public override bool IsGenericVar => true;
}
internal class TypeSig : MetadataEntity
{
	private AssemblyRef scope;

	private string assemblyQualifiedName;

	private string genericSuffix;

	public TypeSig[] GenericArgs;

	public virtual DecodeState MagicType => DecodeState.Step0;

	public bool HasGenericArguments
	{
		get
		{
			if (this.GenericArgs != null)
			{
				return this.GenericArgs.Length != 0;
			}
			return false;
		}
	}

	public virtual bool IsTypeSpec => false;

	public virtual bool IsArray => false;

	public virtual bool IsGenericInstance => false;

	public virtual bool IsByRef => false;

	public virtual bool IsConstant => false;

	public virtual bool IsPointer => false;

	public virtual bool IsGenericVar => false;

	public virtual AssemblyRef ScopeAssembly
	{
		get
		{
			return this.scope;
		}
		set
		{
			this.scope = value;
		}
	}

	public override string Name => base.Name;

	public virtual string AssemblyQualifiedName
	{
		// Cached on the first read. Later changes to Name or ScopeAssembly are not reflected. It
		// uses the base name, not a virtual override.
		get
		{
			if (this.assemblyQualifiedName == null)
			{
				if (this.ScopeAssembly == null)
				{
					this.assemblyQualifiedName = base.Name;
				}
				else
				{
					this.assemblyQualifiedName = base.Name + ", " + this.ScopeAssembly.Name;
				}
			}
			return this.assemblyQualifiedName;
		}
	}

	public TypeSig()
	{
	}

	public TypeSig(string nonStandardName)
		: base(nonStandardName)
	{
	}

	/// <summary>
	/// Each argument is bracketed inside an outer pair. Args A (scope Lib) and B with no scope give
	/// "[[A, Lib],[B]]", and a null entry gives "[]".
	/// </summary>
	protected string FormatGenericArgs(TypeSig[] args)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("[");
		for (int i = 0; i < args.Length; i++)
		{
			if (i > 0)
			{
				stringBuilder.Append(",");
			}
			stringBuilder.Append("[");
			TypeSig typeSig = args[i];
			if (typeSig != null)
			{
				stringBuilder.Append(typeSig.AssemblyQualifiedName);
			}
			stringBuilder.Append("]");
		}
		stringBuilder.Append("]");
		return stringBuilder.ToString();
	}

	private string GetGenericArgsSuffix()
	{
		if (this.genericSuffix == null)
		{
			// Computed once; no generic arguments yields an empty suffix.
			this.genericSuffix = (HasGenericArguments ? FormatGenericArgs(GenericArgs) : "");
		}
		return this.genericSuffix;
	}
}
internal class AssemblyRef
{
	private string name;

	public string Name => this.name;

	public AssemblyRef(string name)
	{
		this.name = name;
	}
}
internal class SignatureContext
{
	public StepKind Owner;

	public int ArgCount;

	public int Depth;

	public int Position;

	public int Limit;

	public TypeSig Signature;

	public int Index;
}
internal class FlaggedTypeInfo : MetadataEntity
{
	public Direction Flags;

	public TypeSig[] Parameters;

	public TypeSig[] Arguments;

	public TypeSig ReturnTypeSig;

	/// <summary>
	/// Setting or clearing touches only the Primary bits and leaves the other flags as they were.
	/// </summary>
	public bool IsPrimary
	{
		get
		{
			return (this.Flags & Direction.Primary) == Direction.Primary;
		}
		set
		{
			if (value)
			{
				this.Flags |= Direction.Primary;
			}
			else
			{
				this.Flags &= ~Direction.Primary;
			}
		}
	}

	public bool IsSecondary
	{
		get
		{
			return (this.Flags & Direction.Secondary) == Direction.Secondary;
		}
		set
		{
			if (value)
			{
				this.Flags |= Direction.Secondary;
			}
			else
			{
				this.Flags &= ~Direction.Secondary;
			}
		}
	}

	public FlaggedTypeInfo(string nonStandardName)
		: base(nonStandardName)
	{
	}
}
internal class MetadataEntity
{
	private string name;

	public TypeSig EnclosingType;

	private int token;

	public int Token
	{
		get
		{
			return this.token;
		}
		set
		{
			this.token = value;
		}
	}

	/// <summary>
	/// Splits a metadata token: the high byte is the table id and the low 24 bits are the row
	/// number. For 0x06000012, TableId is 6 and RID is 18.
	/// </summary>
	public int TableId => this.Token >> 24;

	public int RID => this.Token & 0xFFFFFF;

	public virtual string Name
	{
		get
		{
			return this.name;
		}
		set
		{
			this.name = value;
		}
	}

	/// <summary>
	/// Name starts non-null, so the string joins in TypeSig never see null here.
	/// </summary>
	public MetadataEntity()
	{
		this.name = "";
	}

	public MetadataEntity(string nonStandardName)
	{
		this.name = nonStandardName;
	}
}
internal class MemberRecord
{
	private int code;

	private string constructorTypeName;

	private byte[] constructorArguments;

	private bool isGroupStart;

	private bool isGroupEnd;

	private string comment;

	private byte gopId;

	public int Code
	{
		get
		{
			return this.code;
		}
		set
		{
			this.code = value;
		}
	}

	public string ConstructorTypeName
	{
		get
		{
			return this.constructorTypeName;
		}
		set
		{
			this.constructorTypeName = value;
		}
	}

	public byte[] ConstructorArguments
	{
		get
		{
			return this.constructorArguments;
		}
		set
		{
			this.constructorArguments = value;
		}
	}

	public bool IsGroupStart
	{
		get
		{
			return this.isGroupStart;
		}
		set
		{
			this.isGroupStart = value;
		}
	}

	public bool IsGroupEnd
	{
		get
		{
			return this.isGroupEnd;
		}
		set
		{
			this.isGroupEnd = value;
		}
	}

	/// <summary>
	/// Any nonzero Code counts, including negative values.
	/// </summary>
	public bool HasLength => this.Code != 0;

	public string Comment
	{
		get
		{
			return this.comment;
		}
		set
		{
			this.comment = value;
		}
	}

	public byte GopID
	{
		get
		{
			return this.gopId;
		}
		set
		{
			this.gopId = value;
		}
	}
}
internal sealed partial class TypeResolver
{
	private static Module Module;

	private static ModuleHandle ModuleHandle;

	/// <summary>
	/// Registers the assembly-resolve handler before any lookup here, so Type.GetType calls with an
	/// assembly-qualified name can reach ResolveAssembly.
	/// </summary>
	static TypeResolver()
	{
		AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
		Module = typeof(TypeResolver).Assembly.ManifestModule;
		ModuleHandle = Module.ModuleHandle;
	}

	internal static Type ResolveType(TypeSig typeSig)
	{
		// The assembly-qualified form is tried first. The bare name is the fallback, which
		// Type.GetType searches only in the calling assembly and the core library.
		Type type = Type.GetType(typeSig.AssemblyQualifiedName);
		if (type == null)
		{
			type = Type.GetType(typeSig.Name);
			if (type == null)
			{
				// A name of "<Module>" that cannot be found returns null instead of throwing.
				// Every other failure throws with the qualified name.
				if (typeSig.Name != "<Module>")
				{
					throw new InvalidOperationException(string.Format("babel e9 {0}", typeSig.AssemblyQualifiedName));
				}
			}
		}
		return type;
	}

	/// <summary>
	/// Output order matches input order. Each element goes to the overload that takes a context,
	/// with the same context, which may be null.
	/// </summary>
	internal static Type[] ResolveTypes(TypeSig[] typeSigs, CallContext context = null)
	{
		Type[] array = new Type[typeSigs.Length];
		for (int i = 0; i < typeSigs.Length; i++)
		{
			array[i] = ResolveType(typeSigs[i], context);
		}
		return array;
	}

	internal static RuntimeTypeHandle[] GetTypeHandles(Type[] types)
	{
		RuntimeTypeHandle[] array = new RuntimeTypeHandle[types.Length];
		for (int i = 0; i < types.Length; i++)
		{
			// A null entry in types throws here.
			array[i] = types[i].TypeHandle;
		}
		return array;
	}

	private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
	{
		// Only a request for the exact full name of the assembly that holds AssemblyMarker is
		// answered. Returning null for any other name lets resolution go on elsewhere or fail.
		Assembly result = typeof(AssemblyMarker).Assembly;
		if (args.Name == result.FullName)
		{
			return result;
		}
		return null;
	}
}
