// Stand-in for the host SDK's registration helpers (SDM.Plugin.SDK.Registration is not to be had
// here).
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;

namespace SDM.Plugin.SDK.Registration;

/// <summary>
/// Marks a module the host registers by itself.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AutoRegisterAttribute : Attribute
{
}

/// <summary>
/// Marks a class registered as a singleton.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SingletonAttribute : Attribute
{
}

/// <summary>
/// Marks a class registered as the singleton behind TService.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class SingletonAttribute<TService> : Attribute
{
}

public static class ServiceRegistrationExtensions
{
    /// <summary>
    /// TService resolves to the same TImplementation singleton.
    /// </summary>
    public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
        where TService : class
        where TImplementation : class, TService
    {
        return services.AddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());
    }

    /// <summary>
    /// Copies each singleton registration into the container; a factory gets a provider that
    /// resolves from the container.
    /// </summary>
    public static void Populate(this IContainerRegistry containerRegistry, IServiceCollection services)
    {
        foreach (var descriptor in services.Where(descriptor => descriptor.Lifetime == ServiceLifetime.Singleton))
        {
            if (descriptor.ImplementationInstance is { } instance)
            {
                containerRegistry.RegisterInstance(descriptor.ServiceType, instance);
            }
            else if (descriptor.ImplementationFactory is { } factory)
            {
                containerRegistry.RegisterSingleton(descriptor.ServiceType, container => factory(new ContainerServiceProvider(container)));
            }
            else
            {
                containerRegistry.RegisterSingleton(descriptor.ServiceType, descriptor.ImplementationType!);
            }
        }
    }

    private sealed class ContainerServiceProvider(IContainerProvider container) : IServiceProvider
    {
        public object? GetService(Type serviceType) => container.Resolve(serviceType);
    }
}
