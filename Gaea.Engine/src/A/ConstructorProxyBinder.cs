/*
 * Builds a delegate that calls a constructor and stores it in static fields. Bind resolves a type
 * token and a constructor token against the executing assembly's first module. For each non-public
 * static field of that type, it emits a dynamic method that pushes every argument, runs newobj on
 * the constructor and returns the new object. The resolved type itself is used as the delegate
 * type. A field whose delegate cannot be built is skipped silently.
 */
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Concurrent;

namespace A
{
    internal class ConstructorProxyBinder
    {
        /// <summary>
        /// Module that every token is resolved in; the static constructor sets it before any Bind
        /// call can run.
        /// </summary>
        private static readonly System.ModuleHandle CurrentModule;

        static ConstructorProxyBinder()
        {
            if (typeof(MulticastDelegate) != null)
                CurrentModule = Assembly.GetExecutingAssembly().GetModules()[0].ModuleHandle;
        }

        public ConstructorProxyBinder()
        {
        }

        public static void Bind(int typeToken, int constructorToken, int contextToken)
        {
            Type type;
            ConstructorInfo constructorInfo;
            try
            {
                type = Type.GetTypeFromHandle(CurrentModule.ResolveTypeHandle(typeToken));
                // When contextToken is 16777215, the constructor is resolved on its own. Any other
                // value is also resolved as a type handle and passed as the declaring-type
                // context.
                constructorInfo = (ConstructorInfo)((contextToken == 16777215) ? MethodBase.GetMethodFromHandle(CurrentModule.ResolveMethodHandle(constructorToken)) : MethodBase.GetMethodFromHandle(CurrentModule.ResolveMethodHandle(constructorToken), CurrentModule.ResolveTypeHandle(contextToken)));
            }
            catch (Exception)
            {
                throw;
            }
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetField))
                try
                {
                    ParameterInfo[] parameters = constructorInfo.GetParameters();
                    int num = parameters.Length;
                    Type[] array = new Type[num];
                    for (int i = 0; i < num; i++)
                        array[i] = parameters[i].ParameterType;
                    DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, constructorInfo.DeclaringType, array, type, true);
                    ILGenerator iLGenerator = dynamicMethod.GetILGenerator();
                    // Arguments are pushed in order, using the short opcodes for indices 0 to 3
                    // and Ldarg_S above that. For example, six parameters emit Ldarg_0 through
                    // Ldarg_3, then Ldarg_S 4 and Ldarg_S 5.
                    if (num > 0)
                        iLGenerator.Emit(OpCodes.Ldarg_0);
                    if (num > 1)
                        iLGenerator.Emit(OpCodes.Ldarg_1);
                    if (num > 2)
                        iLGenerator.Emit(OpCodes.Ldarg_2);
                    if (num > 3)
                        iLGenerator.Emit(OpCodes.Ldarg_3);
                    if (num > 4)
                        for (int j = 4; j < num; j++)
                            iLGenerator.Emit(OpCodes.Ldarg_S, (byte)j);
                    iLGenerator.Emit(OpCodes.Newobj, constructorInfo);
                    iLGenerator.Emit(OpCodes.Ret);
                    Delegate value = dynamicMethod.CreateDelegate(type);
                    field.SetValue(null, value);
                }
                catch (Exception) { }
        }
    }
}
