/*
 * Checks the fingerprint and binding rules: two captures give the same hash and DeviceId, a
 * licence bound to all of this machine's components authorizes, and one that matches too few is
 * refused as HardwareMismatch with its score and minimum on the snapshot.
 */
using Newtonsoft.Json.Linq;
using Plugin.Platform.Token.Services;
using SDM.Core.Abstractions;

namespace Plugin.Platform.Token.Tests;

public class HardwareBindingTests
{
    [Fact]
    public void Capture_IsStableFromOneCaptureToTheNext()
    {
        var provider = new HardwareFingerprintProvider();

        var first = provider.Capture();
        var second = provider.Capture();

        Assert.Equal(first.FingerprintHash, second.FingerprintHash);
        Assert.Equal(first.DeviceId, second.DeviceId);
        Assert.Contains("machineName", first.Components.Keys);
    }

    [Fact]
    public async Task Validate_LicenceBoundToThisMachine_IsAuthorized()
    {
        using var host = new TestHost();
        var components = host.Service.HardwareFingerprint.Components;
        // minimumScore equals the component count, so every captured hash must match.
        var binding = new JObject { ["minimumScore"] = components.Count, ["components"] = JObject.FromObject(components) };

        Assert.True(await host.Service.ActivateAsync(TestHost.MakeCode(payload => payload["hardwareBinding"] = binding)));
        Assert.Equal(LicenseAuthorizationStatus.Authorized, host.Service.Status);
    }

    [Fact]
    public async Task Validate_LicenceBoundElsewhere_IsHardwareMismatchWithScores()
    {
        using var host = new TestHost();
        // Match ignores case, so the lower-cased machineName hash still scores 1, while the
        // 64-zero cpu value differs from the captured hash; 1 is below the minimum of 2.
        var binding = new JObject
        {
            ["minimumScore"] = 2,
            ["components"] = new JObject
            {
                ["machineName"] = host.Service.HardwareFingerprint.Components["machineName"].ToLowerInvariant(),
                ["cpu"] = new string('0', 64)
            }
        };

        Assert.False(await host.Service.ActivateAsync(TestHost.MakeCode(payload => payload["hardwareBinding"] = binding)));

        var snapshot = host.Service.CurrentSnapshot;
        Assert.Equal(LicenseAuthorizationStatus.HardwareMismatch, snapshot.Status);
        Assert.Equal(1, snapshot.HardwareMatchScore);
        Assert.Equal(2, snapshot.HardwareMinimumScore);
        // The reason text carries the minimum score, 2.
        Assert.Contains("2", snapshot.Reason);
    }
}
