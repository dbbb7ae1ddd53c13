/*
 * Checks ValidateAsync outcomes: no licence file gives Missing, and a code outside its date window
 * is refused with the matching status. An activated code is authorized and exposes its payload
 * through GetLicenseInfo and CurrentSnapshot.
 */
using SDM.Core.Abstractions;

namespace Plugin.Platform.Token.Tests;

public class ValidateTests
{
    [Fact]
    public async Task ValidateAsync_WithoutLicenceFile_IsMissing()
    {
        using var host = new TestHost();

        Assert.False(await host.Service.ValidateAsync());
        Assert.Equal(LicenseAuthorizationStatus.Missing, host.Service.Status);
    }

    [Theory]
    [InlineData("notBeforeUtc", 1, LicenseAuthorizationStatus.BeforeNotBefore)]
    [InlineData("expiresAtUtc", -1, LicenseAuthorizationStatus.Expired)]
    public async Task ValidateAsync_OutsideItsDates_IsRefused(string field, int days, LicenseAuthorizationStatus expected)
    {
        using var host = new TestHost();
        // The fresh state folder has no License directory yet.
        Directory.CreateDirectory(Path.GetDirectoryName(host.LicensePath)!);
        // Writes the code straight to license.dat, skipping ActivateAsync and the runtime ledger
        // it creates.
        File.WriteAllText(host.LicensePath, TestHost.MakeCode(payload => payload[field] = DateTime.UtcNow.AddDays(days)));

        Assert.False(await host.Service.ValidateAsync());
        Assert.Equal(expected, host.Service.Status);
        Assert.False(host.Service.IsAuthorized);
    }

    [Fact]
    public async Task ValidateAsync_ActivatedLicence_IsAuthorizedWithItsInfo()
    {
        using var host = new TestHost();
        // The activation result is not asserted, so ValidateAsync below decides the test.
        await host.Service.ActivateAsync(TestHost.MakeCode(payload => payload["licenseId"] = "LIC-42"));

        Assert.True(await host.Service.ValidateAsync());

        var info = host.Service.GetLicenseInfo()!;
        Assert.Equal(LicenseAuthorizationStatus.Authorized, host.Service.Status);
        Assert.Equal("LIC-42", info.LicenseId);
        Assert.Equal("Test Customer", info.CustomerName);
        Assert.Equal(["reports", "export"], info.Features);
        Assert.Equal("LIC-42", host.Service.CurrentSnapshot.LicenseId);
        Assert.Equal(host.Service.DeviceId, host.Service.CurrentSnapshot.DeviceId);
    }
}
