// Stand-in for Ninject (not served by any registry here): modules, bindings and their To/In syntax.
using Ninject.Activation;
using Ninject.Syntax;

namespace Ninject.Modules
{
    public abstract class NinjectModule
    {
        private IKernel kernel;

        public abstract void Load();

        protected IBindingToSyntax<T> Bind<T>() => kernel.Bind<T>();

        internal void OnLoad(IKernel target)
        {
            kernel = target;
            Load();
        }
    }
}

namespace Ninject.Activation
{
    public interface IContext
    {
        IKernel Kernel { get; }
    }
}

namespace Ninject.Syntax
{
    public interface IBindingToSyntax<T>
    {
        IBindingInSyntax<T> To<TImplementation>() where TImplementation : T;
        IBindingInSyntax<T> ToSelf();
        IBindingInSyntax<T> ToConstant(T value);
        IBindingInSyntax<T> ToMethod(Func<IContext, T> method);
    }

    public interface IBindingInSyntax<T>
    {
        /// <summary>
        /// These return nothing in this stub, so no further binding call can follow them; in
        /// Ninject they return a syntax that allows more calls.
        /// </summary>
        void InSingletonScope();
        void InTransientScope();
    }

    internal sealed class BindingSyntax<T> : IBindingToSyntax<T>, IBindingInSyntax<T>
    {
        private readonly Binding binding;

        public BindingSyntax(Binding binding) => this.binding = binding;

        public IBindingInSyntax<T> To<TImplementation>() where TImplementation : T => Target(args => binding.Kernel.Create(typeof(TImplementation), args));

        public IBindingInSyntax<T> ToSelf() => Target(args => binding.Kernel.Create(typeof(T), args));

        public IBindingInSyntax<T> ToConstant(T value)
        {
            binding.Make = _ => value;
            binding.Singleton = binding.External = true;
            return this;
        }

        public IBindingInSyntax<T> ToMethod(Func<IContext, T> method) => Target(_ => method(binding.Kernel));

        public void InSingletonScope() => binding.Singleton = true;

        public void InTransientScope() => binding.Singleton = false;

        private IBindingInSyntax<T> Target(Func<List<(Type Type, object Value)>, object> make)
        {
            binding.Make = make;
            return this;
        }
    }

    internal sealed class Binding
    {
        public readonly StandardKernel Kernel;
        public Func<List<(Type Type, object Value)>, object> Make;
        public bool Singleton, Created, External;
        public object Instance;

        public Binding(StandardKernel kernel, Type service)
        {
            Kernel = kernel;
            Make = args => kernel.Create(service, args);
        }

        public object Activate(List<(Type Type, object Value)> args)
        {
            if (!Singleton) return Make(args);
            lock (this)
            {
                if (!Created) (Instance, Created) = (Make(args), true);
                return Instance;
            }
        }
    }
}
