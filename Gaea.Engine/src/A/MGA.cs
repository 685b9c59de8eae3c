/*
 * Resolves a type and a constructor from metadata tokens of the executing assembly's first module,
 * emits a small dynamic method that forwards its arguments to that constructor, and stores a
 * delegate to it in the resolved type's non-public static fields. The static constructor captures
 * the module handle once, and IC relies on it for every token lookup, so tokens passed in must
 * belong to that module. Each IC call binds the fields of one resolved type.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace A
{
    /// <summary>
    /// Binds static delegate fields to methods resolved by metadata token.
    /// </summary>
    internal class MGA
    {
        private static readonly int reserved1;

        private static readonly int reserved2;

        private static readonly int reserved3;

        private static readonly int reserved4;

        private static readonly int reserved5;

        private static readonly int reserved6;

        private static readonly int reserved7;

        private static readonly int reserved8;

        private static readonly int reserved9;

        private static readonly int reserved10;

        private static readonly int reserved11;

        private static readonly int reserved12;

        private static readonly int reserved13;

        private static readonly int reserved14;

        private static readonly int reserved15;

        private static readonly int reserved16;

        private static readonly int reserved17;

        private static readonly int reserved18;

        private static readonly int reserved19;

        private static readonly int reserved20;

        /// <summary>
        /// Every token given to IC is resolved against this module alone, so a token from another
        /// module resolves to the wrong member or throws.
        /// </summary>
        private static readonly ModuleHandle module;

        static MGA()
        {
            if (typeof(MulticastDelegate) != null)
            {
                module = Assembly.GetExecutingAssembly().GetModules()[0].ModuleHandle;
            }
        }

        /// <summary>
        /// typeToken names the type whose fields receive the delegate and which is also used as the
        /// delegate type; methodToken names the constructor to wrap; contextTypeToken supplies a
        /// type for resolving the method handle unless it equals the value checked below.
        /// </summary>
        public static void IC(int typeToken, int methodToken, int contextTypeToken)
        {
            Type declaring_type;
            ConstructorInfo constructor;

            try
            {
                declaring_type = Type.GetTypeFromHandle(module.ResolveTypeHandle(typeToken));
                // This value selects resolution without a context type; any other value resolves
                // the method in the context of that type, which is what lets a constructor of a
                // generic type instantiation resolve.
                if (contextTypeToken == 16777215)
                {
                    object obj = MethodBase.GetMethodFromHandle(module.ResolveMethodHandle(methodToken));
                    // A resolved member that is not a constructor fails this cast with
                    // InvalidCastException, which leaves IC through the rethrow before any field
                    // is touched.
                    constructor = (ConstructorInfo)obj;
                }
                else
                {
                    object obj2 = MethodBase.GetMethodFromHandle(module.ResolveMethodHandle(methodToken), module.ResolveTypeHandle(contextTypeToken));
                    constructor = (ConstructorInfo)obj2;
                }
            }
            catch (Exception)
            {
                throw;
            }
            // Each non-public static field is visited and gets its own, identical dynamic method;
            // a field whose type can't hold the delegate fails in SetValue and is skipped by the
            // catch, so the loop still reaches the rest.
            foreach (FieldInfo field in declaring_type.GetFields(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.GetField))
            {
                try
                {
                    // Structure is the owner instance, arguments
                    ParameterInfo[] parameters = constructor.GetParameters();
                    int count = parameters.Length + 1;
                    Type[] types = new Type[count];
                    // Slot 0 is a by-ref of the constructor's declaring type, so the emitted call
                    // runs the constructor on storage the caller passes in. Example: a constructor
                    // (string, int) gives count 3 and types [Owner&, string, int].
                    types[0] = constructor.DeclaringType.MakeByRefType();
                    for (int i = 1; i < count; i++)
                        types[i] = parameters[i - 1].ParameterType;

                    // An empty name and a void return; owning the method by declaring_type with
                    // skipVisibility true lets the IL call a constructor that isn't public.
                    DynamicMethod dynamic_method = new DynamicMethod(string.Empty, null, types, declaring_type, true);
                    ILGenerator il = dynamic_method.GetILGenerator();

                    // Arguments are pushed in order, the first four with short ldarg opcodes and
                    // the rest with Ldarg_S and a byte index; for the (string, int) example this
                    // emits ldarg.0, ldarg.1, ldarg.2, call, ret.
                    if (count > 0)
                        il.Emit(OpCodes.Ldarg_0);

                    if (count > 1)
                        il.Emit(OpCodes.Ldarg_1);

                    if (count > 2)
                        il.Emit(OpCodes.Ldarg_2);

                    if (count > 3)
                        il.Emit(OpCodes.Ldarg_3);

                    if (count > 4)
                    {
                        for (int i = 4; i < count; i++)
                            il.Emit(OpCodes.Ldarg_S, (byte)i);
                    }

                    il.Emit(OpCodes.Call, constructor);
                    il.Emit(OpCodes.Ret);
                    // The delegate type is declaring_type itself, so its Invoke signature must
                    // match the parameter list built above or CreateDelegate throws and that field
                    // is skipped.
                    var @delegate = dynamic_method.CreateDelegate(declaring_type);
                    field.SetValue(null, @delegate);
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }
    }
}
