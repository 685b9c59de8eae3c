using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

/// <summary>
/// This builds a DynamicMethod from a program's serialized IL, locals and exception clauses. Types
/// come from the given method when one is supplied, otherwise from the program's own type
/// references.
/// </summary>
internal sealed class ILGeneratorImpl
{
    private Module _module;
    private MethodBase _methodBase;
    private Type _returnType;
    private Type _declaringType;
    private Type[] _parameterTypes;

    internal DynamicMethod CreateDynamicMethod(ILGeneratorProgram program)
    {
        // When a method is supplied, its name and signature take the place of the values stored in
        // the program.
        if (_methodBase != null)
        {
            program.MethodName = _methodBase.Name;
            program.HasMethodBase = true;
            var methodInfo = _methodBase as MethodInfo;
            _declaringType = _methodBase.DeclaringType;
            if (methodInfo != null)
            {
                _returnType = methodInfo.ReturnType;
            }
            var paramInfos = _methodBase.GetParameters();
            _parameterTypes = new Type[paramInfos.Length];
            for (int index = 0; index < paramInfos.Length; index++)
            {
                var info = paramInfos[index];
                _parameterTypes[index] = info.ParameterType;
            }
        }
        else
        {
            _declaringType = Converter.CastType(program.DeclaringType, null);
            _returnType = Converter.CastType(program.ReturnType, null);
            _parameterTypes = Converter.CastTypes(program.ParameterTypes, null);
        }

        //Build parameter array
        Type[] types = null;
        if (program.IsStatic)
        {
            types = _parameterTypes;
        }
        else
        {
            // Instance methods get the declaring type added as a hidden first argument, so the
            // argument at index 0 is 'this'.
            types = new Type[_parameterTypes.Length + 1];
            types[0] = _declaringType;
            if (_parameterTypes.Length != 0)
            {
                Array.Copy(_parameterTypes, 0, types, 1, _parameterTypes.Length);
            }
        }

        // For a method that has no return value, _returnType stays null here.
        DynamicMethod dynamic = CreateDynamicMethod(program.MethodName, _returnType, types, _declaringType);

        dynamic.InitLocals = program.InitLocals;
        var dyn = dynamic.GetDynamicILInfo();
        var localSignature = SignatureHelper.GetLocalVarSigHelper();

        //Build local Types
        for (int index = 0; index < program.LocalTypes.Length; ++index)
        {
            var localType = Converter.CastType(program.LocalTypes[index], program);
            localSignature.AddArgument(localType);
        }


        var sig = localSignature.GetSignature();

        dyn.SetLocalSignature(sig);
        //Write out to stream
        using (MemoryStream stream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                //Write out all opcodes and all fields
                program.CodeWriter.WriteAllOpCodeBytes(program, writer, dyn);


                //Write out IL code exception information (optional)
                if (program.Exceptions.Length != 0)
                {

                    // Exception sections must start on a 4-byte boundary; for example, position 13
                    // becomes 16.
                    stream.Position += 3; //Align stream position to a 4 byte boundary
                    stream.Position &= ~3L;

                    byte[] exceptionSchema = WriteAllExceptionSchema(dyn, program.Exceptions, program.UsesLargeExceptionSchemaLayout);
                    dyn.SetExceptions(exceptionSchema); //set Exceptions (if any)

                }

                var bytearray = stream.ToArray();
                // SetCode runs after the exception data is written, so the buffer passed to it
                // also holds the alignment padding.
                dyn.SetCode(bytearray, program.MaxStackSize);
            }
        }

        return dynamic;
    }

    private static byte[] WriteAllExceptionSchema(DynamicILInfo ilInfo, ExceptionLayout[] exceptions, bool useLargeLayout)
    {
        using (var mem = new MemoryStream())
        {
            using (var stream = new BinaryWriter(mem))
            {

                //Write out Exception defintion
                if (exceptions.Length < 21 && !useLargeLayout)
                {
                    // 1 marks an exception-handling section.
                    stream.Write((byte)1);

                    // For small sections, the size byte counts 12 bytes per clause plus 2.
                    stream.Write((byte)(exceptions.Length * 12 + 2));
                    stream.Write(new byte[2]); //reserved

                    foreach (var handler in exceptions)
                    {
                        WriteSmallExceptionSchema(ilInfo, stream, handler);
                    }
                }
                else
                {
                    // 65 marks an exception-handling section in the fat format, with a 3-byte
                    // size.
                    stream.Write((byte)65);
                    // For example, 30 clauses give 30 × 24 + 4 = 724 bytes.
                    var cost = exceptions.Length * 24 + 4; //24 bytes per clause + 4 bytes of section header

                    //Write out size (3 bytes, low byte first)
                    stream.Write((byte)(cost & 0xFF));
                    stream.Write((byte)((cost >> 8) & 0xFF));
                    stream.Write((byte)((cost >> 16) & 0xFF));

                    foreach (var handler in exceptions)
                    {
                        WriteLargeExceptionSchema(ilInfo, stream, handler);
                    }
                }


                return mem.ToArray();
            }
        }
    }

    /// <summary>
    /// Small clause layout: 2-byte flags, 2-byte try offset, 1-byte try length, 2-byte handler
    /// offset, 1-byte handler length, then a 4-byte token. Values that are too wide are cut down
    /// without warning.
    /// </summary>
    private static void WriteSmallExceptionSchema(DynamicILInfo ilInfo, BinaryWriter writer, ExceptionLayout handler)
    {
        writer.Write((ushort)handler.Flags);
        writer.Write((ushort)handler.TryOffset);
        writer.Write((byte)handler.TryLength);
        writer.Write((ushort)handler.HandlerOffset);
        writer.Write((byte)handler.HandlerLength);
        WriteTokenFor(ilInfo, writer, handler);
    }

    private static void WriteLargeExceptionSchema(DynamicILInfo ilInfo, BinaryWriter writer, ExceptionLayout handler)
    {
        writer.Write((uint)handler.Flags);
        writer.Write((uint)handler.TryOffset);
        writer.Write((uint)handler.TryLength);
        writer.Write((uint)handler.HandlerOffset);
        writer.Write((uint)handler.HandlerLength);
        WriteTokenFor(ilInfo, writer, handler);
    }

    private static void WriteTokenFor(DynamicILInfo ilInfo, BinaryWriter writer, ExceptionLayout handler)
    {
        // The last 4 bytes of a clause hold the catch type token for a typed catch, the filter's
        // IL offset for a filter, and zero otherwise.
        switch (handler.Flags)
        {
            case ExceptionClauseKind.Clause:
                {
                    var catchType = Converter.CastType(handler.CatchType, null);
                    var token = (uint)ilInfo.GetTokenFor(catchType.TypeHandle);
                    writer.Write(token);
                    break;
                }
            case ExceptionClauseKind.Filter:
                {
                    writer.Write((uint)handler.FilterOffset);
                    break;
                }
            default:
                writer.Write(0);
                break;
        }
    }


    private DynamicMethod CreateDynamicMethod(string methodName, Type returnType, Type[] types, Type declaringType = null)
    {
        // Without a declaring type, the method is attached to the module and JIT visibility checks
        // are skipped.
        if (declaringType == null) return new DynamicMethod(methodName, returnType, types, _module, true);
        return new DynamicMethod(methodName, System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Static, CallingConventions.Standard, returnType, types,
            declaringType, false);
    }

    public Type ReturnType
    {
        get
        {
            return _returnType;
        }
    }

    public Type[] ParameterTypes
    {
        get
        {
            return _parameterTypes;
        }
    }

    public ILGeneratorImpl(Module module, MethodBase methodBase)
    {
        _module = module;
        _methodBase = methodBase;
    }
}



internal sealed class ILGeneratorProgram : MethodDescriptor

{

    public ILGeneratorProgramOptions ProgramOptions;
    public TypeReference[] LocalTypes;
    public ExceptionLayout[] Exceptions;
    public int MaxStackSize;
    public long MethodCodeSize;
    public object Token;
    public object ScopeToken;
    public string Label;
    public bool HasMethodBase;
    public bool IsBuilt;
    public string Comment;
    internal ILCodeWriter CodeWriter;
    internal MethodBase SourceMethod;

    public bool IsStatic
    {
        get
        {
            return ((ProgramOptions &
                     ILGeneratorProgramOptions.IsStaticCall) ==
                    ILGeneratorProgramOptions.IsStaticCall);
        }
        set
        {
            if (value)
                ProgramOptions |= ILGeneratorProgramOptions.IsStaticCall;
            else
                ProgramOptions &= ~ILGeneratorProgramOptions.IsStaticCall;
        }
    }
    public bool InitLocals
    {
        get
        {
            return ((ProgramOptions &
                     ILGeneratorProgramOptions.InitLocals) ==
                    ILGeneratorProgramOptions.InitLocals);
        }
        set
        {
            if (value)
                ProgramOptions |= ILGeneratorProgramOptions.InitLocals;
            else
                ProgramOptions &= ~ILGeneratorProgramOptions.InitLocals;
        }
    }

    public bool UsesLargeExceptionSchemaLayout
    {
        get
        {
            return ((ProgramOptions &
                     ILGeneratorProgramOptions.LargeExceptionLayout) ==
                    ILGeneratorProgramOptions.LargeExceptionLayout);
        }
        set
        {
            if (value)
                ProgramOptions |= ILGeneratorProgramOptions.LargeExceptionLayout;
            else
                ProgramOptions &= ~ILGeneratorProgramOptions.LargeExceptionLayout;
        }
    }

    public bool EmitWriteLine
    {
        get
        {
            return ((ProgramOptions &
                     ILGeneratorProgramOptions.EmitWriteLine) ==
                    ILGeneratorProgramOptions.EmitWriteLine);
        }
        set
        {
            if (value)
                ProgramOptions |= ILGeneratorProgramOptions.EmitWriteLine;
            else
                ProgramOptions &= ~ILGeneratorProgramOptions.EmitWriteLine;
        }
    }

    public bool ScopeSetManually
    {
        get
        {
            return ((ProgramOptions &
                     ILGeneratorProgramOptions.ScopeSetManually) ==
                    ILGeneratorProgramOptions.ScopeSetManually);
        }
        set
        {
            if (value)
                ProgramOptions |= ILGeneratorProgramOptions.ScopeSetManually;
            else
                ProgramOptions &= ~ILGeneratorProgramOptions.ScopeSetManually;
        }
    }

    public bool SkipParameterCastOnInitialize
    {
        get
        {
            return ((ProgramOptions &
                     ILGeneratorProgramOptions.SkipParameterCastOnInitialize) ==
                    ILGeneratorProgramOptions.SkipParameterCastOnInitialize);
        }
        set
        {
            if (value)
                ProgramOptions |= ILGeneratorProgramOptions.SkipParameterCastOnInitialize;
            else
                ProgramOptions &= ~ILGeneratorProgramOptions.SkipParameterCastOnInitialize;
        }
    }

    public ILGeneratorProgram(string methodName)
        : base(methodName)
    {
        // The default maximum stack depth is 8. Programs that push deeper values must raise it
        // before the method is built.
        MaxStackSize = 8;
    }


}
