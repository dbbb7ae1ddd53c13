/*
 * Checks that ITokenService and DefaultTokenService resolve to one shared instance, and that
 * resolving again returns it.
 */
using SDM.Core.Abstractions;

namespace Plugin.Platform.Token.Tests;

public class TokenModuleTests
{
    [Fact]
    public void RegisterTypes_ResolvesTokenServiceAndDefaultTokenServiceToOneSingleton()
    {
        using var host = new TestHost();

        var tokenService = host.Resolve<ITokenService>();

        Assert.Same(host.Service, tokenService);
        Assert.Same(tokenService, host.Resolve<ITokenService>());
    }
}
