/*
 * Mutable runtime-accounting state for one license on one device. It holds start and heartbeat
 * times as long values, session and accumulated runtime seconds, the largest observed time, a
 * ledger hash, a commit state and an open-session flag.
 */
namespace Plugin.Platform.Token.Models;

internal sealed class LicenseRuntimeAnchor
{
    public int Version { get; set; }
    public string LicenseId { get; set; } = string.Empty;
    public string DeviceFingerprintHash { get; set; } = string.Empty;
    public long StartedAtUtcBinary { get; set; }
    public long LastHeartbeatAtUtcBinary { get; set; }
    public long LastMonotonicSessionSeconds { get; set; }
    public long AccumulatedAppRuntimeSeconds { get; set; }
    public long MaxObservedUtcBinary { get; set; }
    public string LedgerHash { get; set; } = string.Empty;
    public LicenseRuntimeAnchorCommitState CommitState { get; set; }
    public bool SessionOpen { get; set; }
}

/// <summary>
/// Pending is 0, so a newly constructed anchor starts as Pending until it is set explicitly.
/// </summary>
internal enum LicenseRuntimeAnchorCommitState
{
    Pending = 0,
    Committed = 1
}
