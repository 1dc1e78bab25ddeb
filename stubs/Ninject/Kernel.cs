// Stand-in for Ninject's kernel (no registry serves Ninject): the modules' bindings become
// Microsoft.Extensions.DependencyInjection registrations. A bound class is built through its
// longest constructor whose parameters are all named constructor arguments or resolvable services,
// then the named property values are set, as Ninject does.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Ninject.Extensions.Logging;
using Ninject.Modules;

namespace Ninject
{
    public interface IKernel : IServiceProvider, IDisposable
    {
        T Get<T>();
    }

    public class StandardKernel : IKernel
    {
        private readonly ServiceProvider _provider;

        public StandardKernel(params INinjectModule[] modules)
        {
            IServiceCollection services = new ServiceCollection();
            services.AddSingleton<IKernel>(this);
            services.AddTransient<ILoggerFactory, Log4NetLoggerFactory>();
            services.AddTransient<ILogger>(sp => sp.GetRequiredService<ILoggerFactory>().GetLogger("VirtFsService"));
            foreach (var module in modules)
            {
                module.OnLoad(this);
                foreach (var binding in ((NinjectModule)module).Bindings)
                {
                    var implementation = binding.Implementation ?? binding.Service;
                    object Factory(IServiceProvider sp) => Activate(sp, implementation, binding);
                    services.Add(new ServiceDescriptor(binding.Service, Factory,
                        binding.Singleton ? ServiceLifetime.Singleton : ServiceLifetime.Transient));
                }
            }
            _provider = services.BuildServiceProvider();
        }

        public T Get<T>() => (T)Get(typeof(T));

        public object Get(Type service) =>
            _provider.GetService(service) ?? Activate(_provider, service, new Binding(service));

        public object? GetService(Type serviceType) => _provider.GetService(serviceType);

        public void Dispose() => _provider.Dispose();

        private static object Activate(IServiceProvider sp, Type implementation, Binding binding)
        {
            var isService = sp.GetRequiredService<IServiceProviderIsService>();
            var arguments = binding.ConstructorArguments.ToDictionary(a => a.Name, a => a.Value);
            bool CanSupply(ParameterInfo p) =>
                arguments.ContainsKey(p.Name!) || isService.IsService(p.ParameterType) || p.HasDefaultValue;
            var constructor = implementation.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(CanSupply))
                ?? throw new InvalidOperationException(
                    $"Error activating {implementation.Name}: no constructor whose parameters can all be resolved.");
            var values = constructor.GetParameters().Select(p =>
                arguments.TryGetValue(p.Name!, out var value) ? value
                : isService.IsService(p.ParameterType) ? sp.GetRequiredService(p.ParameterType)
                : p.DefaultValue).ToArray();
            var instance = constructor.Invoke(values);
            foreach (var property in binding.PropertyValues)
            {
                var info = implementation.GetProperty(property.Name)
                    ?? throw new InvalidOperationException($"Error activating {implementation.Name}: no property {property.Name}.");
                info.SetValue(instance, property.Value);
            }
            return instance;
        }
    }
}
