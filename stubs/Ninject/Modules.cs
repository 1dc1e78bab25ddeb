// Stand-in for Ninject's modules and binding syntax (no registry serves Ninject): a module records
// its bindings; StandardKernel hands them to Microsoft.Extensions.DependencyInjection.
using Ninject.Parameters;

namespace Ninject.Modules
{
    public interface INinjectModule
    {
        void OnLoad(IKernel kernel);
    }

    public abstract class NinjectModule : INinjectModule
    {
        internal readonly List<Binding> Bindings = new();

        public abstract void Load();

        public void OnLoad(IKernel kernel)
        {
            Bindings.Clear();
            Load();
        }

        protected BindingBuilder<T> Bind<T>()
        {
            var binding = new Binding(typeof(T));
            Bindings.Add(binding);
            return new BindingBuilder<T>(binding);
        }
    }

    public sealed class Binding
    {
        public Binding(Type service) => Service = service;

        public Type Service { get; }
        public Type? Implementation { get; set; }
        public bool Singleton { get; set; }
        public List<ConstructorArgument> ConstructorArguments { get; } = new();
        public List<PropertyValue> PropertyValues { get; } = new();
    }

    public sealed class BindingBuilder<T>
    {
        private readonly Binding _binding;

        internal BindingBuilder(Binding binding) => _binding = binding;

        public BindingBuilder<T> To<TImplementation>() where TImplementation : T
        {
            _binding.Implementation = typeof(TImplementation);
            return this;
        }

        public BindingBuilder<T> InSingletonScope()
        {
            _binding.Singleton = true;
            return this;
        }

        public BindingBuilder<T> WithConstructorArgument(string name, object value)
        {
            _binding.ConstructorArguments.Add(new ConstructorArgument(name, value));
            return this;
        }

        public BindingBuilder<T> WithPropertyValue(string name, object value)
        {
            _binding.PropertyValues.Add(new PropertyValue(name, value));
            return this;
        }
    }
}

namespace Ninject.Parameters
{
    public interface IParameter
    {
        string Name { get; }
        object Value { get; }
    }

    public sealed record ConstructorArgument(string Name, object Value) : IParameter;

    public sealed record PropertyValue(string Name, object Value) : IParameter;
}
