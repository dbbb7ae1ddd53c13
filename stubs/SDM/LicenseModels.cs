// Stand-in for the host SDK's licence types (SDM.Core.Abstractions is not to be had here): the
// properties the module sets and reads.
namespace SDM.Core.Abstractions;

public enum LicenseAuthorizationStatus
{
    NoLicense,
    Missing,
    Corrupted,
    SignatureInvalid,
    InvalidFormat,
    BeforeNotBefore,
    Expired,
    HardwareMismatch,
    RuntimeLedgerInvalid,
    RuntimeExceeded,
    Authorized
}

public enum LicenseType
{
    Standard
}

/// <summary>
/// A verified licence.
/// </summary>
public sealed class LicenseInfo
{
    public string LicenseId { get; set; } = string.Empty;
    public LicenseType Type { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public DateTime ActivationTime { get; set; }
    public DateTime IssuedAtUtc { get; set; }
    public DateTime NotBeforeUtc { get; set; }
    public DateTime? ExpirationTime { get; set; }
    public long? MaxAppRuntimeSeconds { get; set; }
    public HardwareBinding? HardwareBinding { get; set; }
    public int FingerprintPolicyVersion { get; set; }
    public string[] Features { get; set; } = [];
}

/// <summary>
/// The machine a licence is bound to: expected component hashes by component name, and how many
/// of them must match.
/// </summary>
public sealed class HardwareBinding
{
    public int MinimumScore { get; set; }
    public Dictionary<string, string> Components { get; set; } = [];
}

/// <summary>
/// This machine's fingerprint: component hashes by component name and one hash over them all.
/// </summary>
public sealed class HardwareFingerprintSnapshot
{
    public string DeviceId { get; set; } = string.Empty;
    public string FingerprintHash { get; set; } = string.Empty;
    public Dictionary<string, string> Components { get; set; } = [];
}

public sealed class LicenseAuthorizationSnapshot
{
    public bool IsAuthorized { get; set; }
    public LicenseAuthorizationStatus Status { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public DateTime? ExpirationTime { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public long? MaxAppRuntimeSeconds { get; set; }
    public long AccumulatedAppRuntimeSeconds { get; set; }
    public long? RemainingAppRuntimeSeconds { get; set; }
    public int HardwareMatchScore { get; set; }
    public int HardwareMinimumScore { get; set; }
}

public sealed class LicenseRuntimeSnapshot
{
    public string LicenseId { get; set; } = string.Empty;
    public long AccumulatedAppRuntimeSeconds { get; set; }
    public long CurrentSessionRuntimeSeconds { get; set; }
    public DateTime? LastHeartbeatAtUtc { get; set; }
    public bool IsTampered { get; set; }
    public string TamperReason { get; set; } = string.Empty;
}
