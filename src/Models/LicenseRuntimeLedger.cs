/*
 * Per-license, per-device runtime totals with heartbeat times and a ledger hash. Unlike the
 * anchor, this type keeps its times as DateTime values.
 */
namespace Plugin.Platform.Token.Models;

internal sealed class LicenseRuntimeLedger
{
    public int Version { get; set; }
    public string LicenseId { get; set; } = string.Empty;
    public string DeviceFingerprintHash { get; set; } = string.Empty;
    public long AccumulatedAppRuntimeSeconds { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime LastHeartbeatAtUtc { get; set; }
    public long LastMonotonicSessionSeconds { get; set; }
    public string LedgerHash { get; set; } = string.Empty;
}
