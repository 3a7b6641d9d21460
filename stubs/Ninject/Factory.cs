// Stand-in for Ninject.Extensions.Factory (not served by any registry here): ToFactory() builds an interface whose methods resolve their return type.
using System.Reflection;
using System.Reflection.Emit;
using Ninject.Syntax;

namespace Ninject.Extensions.Factory
{
    public static class FactoryExtensions
    {
        private static readonly ModuleBuilder Module = AssemblyBuilder
            .DefineDynamicAssembly(new AssemblyName("Ninject.Factories"), AssemblyBuilderAccess.Run).DefineDynamicModule("Ninject.Factories");
        private static readonly Dictionary<Type, (Type Type, MethodInfo[] Methods)> Types = new();

        public static IBindingInSyntax<T> ToFactory<T>(this IBindingToSyntax<T> syntax) where T : class
        {
            if (!typeof(T).IsInterface || !typeof(T).IsVisible)
                throw new ActivationException($"ToFactory() needs a public interface, not {typeof(T).FullName}.");
            var (type, methods) = Build(typeof(T));
            // Call arguments go to the kernel matched by type, and the method name is ignored.
            // Ninject.Extensions.Factory passes them by parameter name and treats a method named
            // Get plus a name as asking for the binding of that name.
            return syntax.ToMethod(ctx => (T)Activator.CreateInstance(type, new Func<int, object[], object>((i, values) =>
                methods[i].ReturnType == typeof(void) ? null : ((StandardKernel)ctx.Kernel).Resolve(methods[i].ReturnType,
                    methods[i].GetParameters().Select((p, j) => (p.ParameterType, values[j])).ToList()))));
        }

        private static (Type, MethodInfo[]) Build(Type service)
        {
            lock (Types)
            {
                if (Types.TryGetValue(service, out var built)) return built;
                var methods = service.GetInterfaces().Prepend(service).SelectMany(i => i.GetMethods()).ToArray();
                var type = Module.DefineType("Factory" + Types.Count + "_" + service.Name, TypeAttributes.Public | TypeAttributes.Sealed, typeof(object), new[] { service });
                var handler = type.DefineField("handler", typeof(Func<int, object[], object>), FieldAttributes.Private);
                var ctor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { handler.FieldType }).GetILGenerator();
                ctor.Emit(OpCodes.Ldarg_0);
                ctor.Emit(OpCodes.Call, typeof(object).GetConstructor(Type.EmptyTypes));
                ctor.Emit(OpCodes.Ldarg_0);
                ctor.Emit(OpCodes.Ldarg_1);
                ctor.Emit(OpCodes.Stfld, handler);
                ctor.Emit(OpCodes.Ret);
                for (var i = 0; i < methods.Length; i++)
                {
                    var m = methods[i];
                    var parameters = m.GetParameters().Select(p => p.ParameterType).ToArray();
                    var method = type.DefineMethod(m.DeclaringType.FullName + "." + m.Name, MethodAttributes.Private | MethodAttributes.Virtual | MethodAttributes.Final
                        | MethodAttributes.HideBySig | MethodAttributes.NewSlot, m.ReturnType, parameters);
                    var il = method.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldfld, handler);
                    il.Emit(OpCodes.Ldc_I4, i);
                    il.Emit(OpCodes.Ldc_I4, parameters.Length);
                    il.Emit(OpCodes.Newarr, typeof(object));
                    for (var j = 0; j < parameters.Length; j++)
                    {
                        il.Emit(OpCodes.Dup);
                        il.Emit(OpCodes.Ldc_I4, j);
                        il.Emit(OpCodes.Ldarg, (short)(j + 1));
                        if (parameters[j].IsValueType) il.Emit(OpCodes.Box, parameters[j]);
                        il.Emit(OpCodes.Stelem_Ref);
                    }
                    il.Emit(OpCodes.Callvirt, handler.FieldType.GetMethod("Invoke"));
                    if (m.ReturnType == typeof(void)) il.Emit(OpCodes.Pop);
                    else il.Emit(OpCodes.Unbox_Any, m.ReturnType);
                    il.Emit(OpCodes.Ret);
                    type.DefineMethodOverride(method, m);
                }
                return Types[service] = (type.CreateType(), methods);
            }
        }
    }
}
