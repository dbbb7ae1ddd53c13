/*
 * Exercises the redeemed usage-code ledger directly over file storage. xUnit builds the class anew
 * for each test, so each test gets its own temporary state folder.
 */
using Plugin.Platform.Token.Services;
using SDM.Core.Abstractions;

namespace Plugin.Platform.Token.Tests;

public class UsageCodeLedgerTests
{
    private readonly FileStorageService _storage = new();
    private readonly StoragePathService _paths = new(Directory.CreateTempSubdirectory("usage-codes-").FullName);

    [Fact]
    public void RecordedCode_IsFoundWhateverItsCaseAndSpaces()
    {
        new UsageCodeLedgerService(_storage, _paths).RecordRedeemed("  sdmu-abcd-1234 ", "LIC-1");

        // A second instance reads what the first wrote, and the lookup ignores case and
        // surrounding spaces.
        var ledger = new UsageCodeLedgerService(_storage, _paths);
        Assert.True(ledger.HasRedeemed("SDMU-ABCD-1234"));
        Assert.False(ledger.HasRedeemed("SDMU-ABCD-9999"));
    }

    [Fact]
    public void CorruptLedgerFile_ReadsAsEmpty()
    {
        var ledger = new UsageCodeLedgerService(_storage, _paths);
        ledger.RecordRedeemed("SDMU-ABCD-1234", "LIC-1");

        File.WriteAllText(_paths.GetApplicationStatePath("License", "redeemed-usage-codes.json"), "{ not json");

        // The same instance rereads the file, so corrupt content counts as no codes recorded.
        Assert.False(ledger.HasRedeemed("SDMU-ABCD-1234"));
    }
}
