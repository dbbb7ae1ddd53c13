// Stand-in for Prism's module contract (Prism.Core is not served here): the members the module implements.
using Prism.Ioc;

namespace Prism.Modularity;

/// <summary>
/// A module the host loads: it registers its types, then is told the container is ready.
/// </summary>
public interface IModule
{
    void RegisterTypes(IContainerRegistry containerRegistry);

    void OnInitialized(IContainerProvider containerProvider);
}
