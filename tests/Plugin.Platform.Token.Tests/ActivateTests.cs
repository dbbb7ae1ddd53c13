/*
 * Checks ActivateAsync through a TestHost: each refused code sets its own status and leaves no
 * licence file, and an accepted code padded with whitespace is stored trimmed and authorizes the
 * service.
 */
using System.Security.Cryptography;
using SDM.Core.Abstractions;

namespace Plugin.Platform.Token.Tests;

public class ActivateTests
{
    [Fact]
    public async Task ActivateAsync_RefusedCodes_AnswerTheirStatusAndStoreNothing()
    {
        using var host = new TestHost();
        // A second key, so its code is well formed but must fail the signature check.
        using var otherKey = RSA.Create(2048);
        (string Code, LicenseAuthorizationStatus Status)[] cases =
        [
            ("  ", LicenseAuthorizationStatus.NoLicense),
            ("SDMA-ABCD-1234", LicenseAuthorizationStatus.InvalidFormat),
            ("sdmu-abcd-1234", LicenseAuthorizationStatus.InvalidFormat),
            (TestHost.MakeCode(key: otherKey), LicenseAuthorizationStatus.SignatureInvalid)
        ];

        foreach (var (code, status) in cases)
        {
            Assert.False(await host.Service.ActivateAsync(code));
            Assert.Equal(status, host.Service.Status);
        }

        // Checked after all four cases: none of them left a licence file.
        Assert.False(File.Exists(host.LicensePath));
    }

    [Fact]
    public async Task ActivateAsync_AcceptedCode_IsStoredAndAuthorized()
    {
        using var host = new TestHost();
        var code = TestHost.MakeCode();

        Assert.True(await host.Service.ActivateAsync("  " + code + "\n"));

        // The stored text equals the bare code, so the surrounding spaces and newline were
        // trimmed.
        Assert.Equal(code, File.ReadAllText(host.LicensePath));
        Assert.Equal(LicenseAuthorizationStatus.Authorized, host.Service.Status);
        Assert.True(host.Service.IsAuthorized);
    }
}
