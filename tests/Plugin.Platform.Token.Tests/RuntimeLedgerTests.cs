/*
 * Checks the runtime ledger and anchor files kept under the state folder's License directory. It
 * covers three cases: run time carried from one service instance to the next through the same
 * folder, refusal with RuntimeLedgerInvalid when either file is deleted or altered, and refusal to
 * reactivate a code once its ledger is gone. Each case first activates a code signed with the
 * shared test key.
 */
using Newtonsoft.Json.Linq;
using SDM.Core.Abstractions;

namespace Plugin.Platform.Token.Tests;

public class RuntimeLedgerTests
{
    [Fact]
    public async Task RunTime_AccumulatesAcrossRestart()
    {
        string stateFolder;
        // The using block has to end before the second host is built, so the first service is
        // disposed before the restart reads the same folder.
        using (var host = new TestHost())
        {
            stateFolder = host.StateFolder;
            Assert.True(await host.Service.ActivateAsync(TestHost.MakeCode()));
            await Task.Delay(TimeSpan.FromSeconds(2));
        }

        using var restarted = new TestHost(stateFolder);

        Assert.True(await restarted.Service.ValidateAsync());
        // Two seconds ran before disposal, and the upper bound of 10 leaves slack for slow runs.
        Assert.InRange(restarted.Service.RuntimeSnapshot.AccumulatedAppRuntimeSeconds, 2, 10);
    }

    [Fact]
    public async Task Validate_TamperedLedgerOrAnchor_IsRuntimeLedgerInvalid()
    {
        Action<TestHost>[] tamperings =
        [
            host => File.Delete(host.SingleFile("RuntimeLedgers")),
            host =>
            {
                var ledger = JObject.Parse(File.ReadAllText(host.SingleFile("RuntimeLedgers")));
                ledger["AccumulatedAppRuntimeSeconds"] = 12345;
                File.WriteAllText(host.SingleFile("RuntimeLedgers"), ledger.ToString());
            },
            host =>
            {
                var anchor = Convert.FromBase64String(File.ReadAllText(host.SingleFile("RuntimeAnchors")));
                // Flips the lowest bit of the anchor's last byte, a one-bit change that still
                // encodes as valid base64.
                anchor[^1] ^= 1;
                File.WriteAllText(host.SingleFile("RuntimeAnchors"), Convert.ToBase64String(anchor));
            }
        ];

        foreach (var tamper in tamperings)
        {
            using var host = new TestHost();
            Assert.True(await host.Service.ActivateAsync(TestHost.MakeCode()));

            tamper(host);

            Assert.False(await host.Service.ValidateAsync());
            Assert.Equal(LicenseAuthorizationStatus.RuntimeLedgerInvalid, host.Service.Status);
        }
    }

    [Fact]
    public async Task Activate_SameLicenceAfterLedgerDeleted_IsRefused()
    {
        using var host = new TestHost();
        var code = TestHost.MakeCode();
        Assert.True(await host.Service.ActivateAsync(code));

        File.Delete(host.SingleFile("RuntimeLedgers"));

        Assert.False(await host.Service.ActivateAsync(code));
        Assert.Equal(LicenseAuthorizationStatus.RuntimeLedgerInvalid, host.Service.Status);
    }
}
