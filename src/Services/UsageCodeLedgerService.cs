/*
 * Remembers redeemed usage codes in a JSON file under the application state License folder. Codes
 * are normalized through ShortLicenseCodes and compared case-insensitively. Each query and each
 * record call rereads the file inside a lock, so calls on one instance are serialized. New codes
 * go first, the list is capped at 500, and the file is replaced with an atomic write. A missing or
 * unparsable file reads as an empty ledger.
 */
using SDM.Core.Abstractions;
using SDM.Core.Security;
using Newtonsoft.Json;

namespace Plugin.Platform.Token.Services;

internal sealed class UsageCodeLedgerService
{
    private readonly IFileStorageService _fileStorage;
    private readonly string _ledgerPath;
    private readonly object _sync = new();

    public UsageCodeLedgerService(IFileStorageService fileStorage, IStoragePathService storagePathService)
    {
        _fileStorage = fileStorage;
        _ledgerPath = storagePathService.GetApplicationStatePath("License", "redeemed-usage-codes.json");
    }

    public bool HasRedeemed(string usageCode)
    {
        // Normalization runs outside the lock because it touches no shared state.
        var normalized = ShortLicenseCodes.NormalizeUsageCode(usageCode);
        lock (_sync)
        {
            return LoadUnlocked().Entries.Any(entry => string.Equals(entry.UsageCode, normalized, StringComparison.OrdinalIgnoreCase));
        }
    }

    public void RecordRedeemed(string usageCode, string licenseId)
    {
        var normalized = ShortLicenseCodes.NormalizeUsageCode(usageCode);
        lock (_sync)
        {
            var ledger = LoadUnlocked();
            // Recording a code that is already present does nothing: the original license id and
            // redemption time are kept.
            if (ledger.Entries.Any(entry => string.Equals(entry.UsageCode, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // Newest entries are inserted at the front, so the cap below drops the oldest.
            ledger.Entries.Insert(0, new UsageCodeLedgerEntry
            {
                UsageCode = normalized,
                LicenseId = licenseId,
                RedeemedAtUtc = DateTime.UtcNow
            });

            // With 501 entries, the oldest one is cut. After that, HasRedeemed no longer reports
            // that code.
            if (ledger.Entries.Count > 500)
            {
                ledger.Entries = ledger.Entries.Take(500).ToList();
            }

            _fileStorage.WriteAllTextAtomic(_ledgerPath, JsonConvert.SerializeObject(ledger, Formatting.Indented));
        }
    }

    private UsageCodeLedger LoadUnlocked()
    {
        if (!_fileStorage.Exists(_ledgerPath))
        {
            return new UsageCodeLedger();
        }

        try
        {
            var json = _fileStorage.ReadAllText(_ledgerPath);
            // Null text, or a literal "null" document, also yields an empty ledger.
            return JsonConvert.DeserializeObject<UsageCodeLedger>(json ?? string.Empty) ?? new UsageCodeLedger();
        }
        catch (JsonException)
        {
            // Only JSON errors are absorbed. Storage errors propagate. After corrupt content, the
            // next successful record call rewrites the file with just the new entry.
            return new UsageCodeLedger();
        }
    }

    private sealed class UsageCodeLedger
    {
        [JsonProperty("entries")]
        public List<UsageCodeLedgerEntry> Entries { get; set; } = [];
    }

    private sealed class UsageCodeLedgerEntry
    {
        [JsonProperty("usageCode")]
        public string UsageCode { get; set; } = string.Empty;

        [JsonProperty("licenseId")]
        public string LicenseId { get; set; } = string.Empty;

        [JsonProperty("redeemedAtUtc")]
        public DateTime RedeemedAtUtc { get; set; }
    }
}
