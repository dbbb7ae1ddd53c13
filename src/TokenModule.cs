/*
 * Registers the license service and its verifier, fingerprint, anchor-store and runtime-ledger
 * dependencies as singletons. RegisterTypes builds a ServiceCollection and hands it to the Prism
 * container.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Token.Services;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Token;

[AutoRegister]
public class TokenModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        var serviceCollection = new ServiceCollection();
        serviceCollection.AddSingleton<DefaultTokenService>();
        // ITokenService is registered through AddSingletonAlias against the DefaultTokenService
        // registration above.
        serviceCollection.AddSingletonAlias<ITokenService, DefaultTokenService>();
        serviceCollection.AddSingleton<HardwareFingerprintProvider>();
        serviceCollection.AddSingleton<LicenseRuntimeAnchorStore>();
        serviceCollection.AddSingleton<LicenseRuntimeLedgerService>();
        serviceCollection.AddSingleton<OfflineLicenseVerifier>();
        containerRegistry.Populate(serviceCollection);
    }

    /// <summary>
    /// Nothing is resolved or started at initialization.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
