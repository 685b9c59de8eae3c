/*
 * Resolves a method by metadata token and stores a delegate to it in the non-public static fields
 * of a resolved type. Static methods are bound directly with Delegate.CreateDelegate, using each
 * field's own type. Instance methods get a dynamic method whose first parameter carries the
 * target, followed by the method's parameters, which forwards to the method with call or callvirt.
 * A failure to resolve a token escapes Bind. A failure for one field is swallowed and leaves that
 * field unchanged.
 */
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Concurrent;

namespace A
{
    internal class MethodProxyBinder
    {
        private static readonly System.ModuleHandle CurrentModule;

        static MethodProxyBinder()
        {
            if (typeof(MulticastDelegate) != null) CurrentModule = Assembly.GetExecutingAssembly().GetModules()[0].ModuleHandle;
        }

        public MethodProxyBinder() {}

        public static void Bind(int typeToken, int methodToken, int contextToken)
        {
            Type type;
            MethodInfo methodInfo;
            try
            {
                type = Type.GetTypeFromHandle(CurrentModule.ResolveTypeHandle(typeToken));
                methodInfo = (MethodInfo)((contextToken == 16777215) ? MethodBase.GetMethodFromHandle(CurrentModule.ResolveMethodHandle(methodToken)) : MethodBase.GetMethodFromHandle(CurrentModule.ResolveMethodHandle(methodToken), CurrentModule.ResolveTypeHandle(contextToken)));
            }
            catch (Exception)
            {
                throw;
            }
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetField))
                try
                {
                    Delegate value;
                    // A static method needs no IL. If the field's delegate type does not match the
                    // method's signature, CreateDelegate throws and the field is skipped.
                    if (methodInfo.IsStatic)
                        value = Delegate.CreateDelegate(field.FieldType, methodInfo);
                    else
                    {
                        ParameterInfo[] parameters = methodInfo.GetParameters();
                        int num = parameters.Length + 1;
                        Type[] parameterTypes = new Type[num];
                        // A value-type target is taken by reference, because an instance method on
                        // a struct expects a managed pointer to it. A reference-type target is
                        // typed as object.
                        if (methodInfo.DeclaringType.IsValueType)
                            parameterTypes[0] = methodInfo.DeclaringType.MakeByRefType();
                        else
                            parameterTypes[0] = typeof(object);
                        // Example: an instance method string F(int, bool) on a class gives
                        // parameter types [object, int, bool] and num 3. The emitted IL is
                        // ldarg_0, ldarg_1, ldarg_2, then call or callvirt, then ret.
                        for (int index = 1; index < num; ++index)
                            parameterTypes[index] = parameters[index - 1].ParameterType;
                        DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, methodInfo.ReturnType, parameterTypes, type, true);
                        ILGenerator iLGenerator = dynamicMethod.GetILGenerator();
                        iLGenerator.Emit(OpCodes.Ldarg_0);
                        if (num > 1)
                            iLGenerator.Emit(OpCodes.Ldarg_1);
                        if (num > 2)
                            iLGenerator.Emit(OpCodes.Ldarg_2);
                        if (num > 3)
                            iLGenerator.Emit(OpCodes.Ldarg_3);
                        if (num > 4)
                            for (int index = 4; index < num; ++index)
                                iLGenerator.Emit(OpCodes.Ldarg_S, (byte)index);
                        // The field's accessibility decides how the call dispatches. A field
                        // marked protected internal gets callvirt, which dispatches virtually on
                        // the target. Any other field gets call, which runs exactly the resolved
                        // method.
                        iLGenerator.Emit(field.IsFamilyOrAssembly ? OpCodes.Callvirt : OpCodes.Call, methodInfo);
                        iLGenerator.Emit(OpCodes.Ret);
                        value = dynamicMethod.CreateDelegate(field.FieldType);
                    }
                    field.SetValue(null, value);
                }
                catch (Exception) { }
        }
    }
}
