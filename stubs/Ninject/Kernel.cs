// Stand-in for Ninject (not served by any registry here): the kernel that loads modules and builds objects by constructor injection.
using System.Reflection;
using System.Runtime.ExceptionServices;
using Ninject.Activation;
using Ninject.Modules;
using Ninject.Syntax;

namespace Ninject
{
    public interface IKernel : IDisposable
    {
        IBindingToSyntax<T> Bind<T>();
        void Load(params NinjectModule[] modules);
        T Get<T>();
        object Get(Type type);
    }

    public class ActivationException : Exception
    {
        public ActivationException(string message) : base(message) { }
    }

    public class StandardKernel : IKernel, IContext
    {
        [ThreadStatic] private static HashSet<Type> building;
        private readonly Dictionary<Type, Binding> bindings = new();
        private static readonly MethodInfo MakeFuncMethod = typeof(StandardKernel).GetMethod(nameof(MakeFunc), BindingFlags.NonPublic | BindingFlags.Instance);

        public StandardKernel(params NinjectModule[] modules) => Load(modules);

        IKernel IContext.Kernel => this;

        public IBindingToSyntax<T> Bind<T>()
        {
            var binding = new Binding(this, typeof(T));
            // A second Bind for the same type replaces the first in this stub. Ninject keeps every
            // binding and throws ActivationException when more than one matches.
            lock (bindings) bindings[typeof(T)] = binding;
            return new BindingSyntax<T>(binding);
        }

        public void Load(params NinjectModule[] modules)
        {
            foreach (var module in modules) module.OnLoad(this);
        }

        public T Get<T>() => (T)Get(typeof(T));

        public object Get(Type type) => Resolve(type, new List<(Type, object)>());

        internal object Resolve(Type type, List<(Type Type, object Value)> args)
        {
            Binding binding;
            lock (bindings) bindings.TryGetValue(type, out binding);
            if (binding != null) return binding.Activate(args);
            if (type == typeof(IKernel) || type == typeof(StandardKernel)) return this;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
                return MakeFuncMethod.MakeGenericMethod(type.GetGenericArguments()).Invoke(this, null);
            if (type.IsClass && !type.IsAbstract && !type.IsArray && type != typeof(string) && !type.ContainsGenericParameters
                && !typeof(Delegate).IsAssignableFrom(type))
                return Create(type, args);
            throw new ActivationException($"Cannot resolve {type.FullName}: it has no binding and is not a concrete class the kernel can build itself.");
        }

        internal object Create(Type type, List<(Type Type, object Value)> args)
        {
            building ??= new HashSet<Type>();
            if (!building.Add(type)) throw new ActivationException($"Cannot build {type.FullName}: it depends on itself.");
            object[] values = null;
            ConstructorInfo chosen = null;
            var errors = new List<string>();
            try
            {
                foreach (var ctor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
                {
                    try
                    {
                        var left = args.ToList();
                        values = ctor.GetParameters().Select(p => Argument(p, left)).ToArray();
                        chosen = ctor;
                        break;
                    }
                    catch (ActivationException e) { errors.Add(e.Message); }
                }
            }
            finally { building.Remove(type); }
            if (chosen == null)
                throw new ActivationException($"Cannot build {type.FullName}: no public constructor can be satisfied. " + string.Join(" ", errors));
            try { return chosen.Invoke(values); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        private object Argument(ParameterInfo parameter, List<(Type Type, object Value)> args)
        {
            var i = args.FindIndex(a => parameter.ParameterType.IsAssignableFrom(a.Type));
            if (i >= 0)
            {
                var value = args[i].Value;
                args.RemoveAt(i);
                return value;
            }
            try { return Resolve(parameter.ParameterType, new List<(Type, object)>()); }
            catch (ActivationException) when (parameter.HasDefaultValue) { return parameter.DefaultValue; }
            catch (ActivationException e)
            {
                throw new ActivationException($"Parameter '{parameter.Name}' of {parameter.Member.DeclaringType.FullName}: {e.Message}");
            }
        }

        private Func<T> MakeFunc<T>() => () => Get<T>();

        public void Dispose()
        {
            List<Binding> all;
            lock (bindings)
            {
                all = bindings.Values.ToList();
                bindings.Clear();
            }
            foreach (var binding in all)
                if (binding.Singleton && binding.Created && !binding.External && binding.Instance is IDisposable disposable) disposable.Dispose();
        }
    }
}
