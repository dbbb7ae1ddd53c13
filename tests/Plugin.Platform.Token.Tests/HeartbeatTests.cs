/*
 * Checks that a forced heartbeat past a one-second runtime cap revokes authorization and publishes
 * the change once.
 */
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Events;

namespace Plugin.Platform.Token.Tests;

public class HeartbeatTests
{
    [Fact]
    public async Task Heartbeat_AtRuntimeCap_RevokesAndPublishesOnce()
    {
        using var host = new TestHost();
        Assert.True(await host.Service.ActivateAsync(TestHost.MakeCode(payload => payload["maxAppRuntimeSeconds"] = 1)));
        var published = new List<LicenseAuthorizationStatus>();
        host.Events.GetEvent<PubSubEvent<AuthorizationSnapshotChangedEvent>>()
            .Subscribe(changed => published.Add(changed.Snapshot.Status));
        // Waits past the one-second cap so the next heartbeat counts enough runtime.
        await Task.Delay(TimeSpan.FromSeconds(1.2));

        host.Service.Heartbeat(force: true);
        host.Service.Heartbeat(force: true);

        Assert.Equal(LicenseAuthorizationStatus.RuntimeExceeded, host.Service.Status);
        Assert.False(host.Service.IsAuthorized);
        // Subscribed after activation, so only RuntimeExceeded is seen; a single entry shows the
        // second heartbeat published nothing more.
        Assert.Equal([LicenseAuthorizationStatus.RuntimeExceeded], published);
    }
}
