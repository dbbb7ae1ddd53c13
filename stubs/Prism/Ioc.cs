// Stand-in for Prism's container abstractions (Prism.Core is not served here), handing on to
// Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

/// <summary>
/// Where modules register their types.
/// </summary>
public interface IContainerRegistry
{
    void RegisterSingleton(Type from, Type to);

    void RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod);

    void RegisterInstance(Type type, object instance);
}

/// <summary>
/// Where registered types are resolved.
/// </summary>
public interface IContainerProvider
{
    object Resolve(Type type);
}

/// <summary>
/// The host's container: registrations go into a ServiceCollection, and the provider is built at
/// the first Resolve. As in that package, the last registration of a type wins.
/// </summary>
public sealed class DependencyInjectionContainer : IContainerRegistry, IContainerProvider
{
    private readonly ServiceCollection _services = new();
    private readonly object _sync = new();
    private ServiceProvider? _provider;

    public void RegisterSingleton(Type from, Type to) => _services.AddSingleton(from, to);

    public void RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod) =>
        _services.AddSingleton(type, _ => factoryMethod(this));

    public void RegisterInstance(Type type, object instance) => _services.AddSingleton(type, instance);

    public object Resolve(Type type)
    {
        lock (_sync)
        {
            _provider ??= _services.BuildServiceProvider();
        }

        return _provider.GetRequiredService(type);
    }
}
