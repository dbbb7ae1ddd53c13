/*
 * Result of offline license verification. On success License is set; on failure FailureStatus and
 * Reason say why. RawLicense is kept in both cases.
 */
using SDM.Core.Abstractions;

namespace Plugin.Platform.Token.Models;

internal sealed class OfflineLicenseVerificationResult
{
    public bool Success { get; init; }
    public LicenseAuthorizationStatus FailureStatus { get; init; }
    public string Reason { get; init; } = string.Empty;
    public LicenseInfo? License { get; init; }
    public string RawLicense { get; init; } = string.Empty;
}
