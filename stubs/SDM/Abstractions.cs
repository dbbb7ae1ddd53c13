// Stand-in for the host SDK's service contracts (SDM.Core.Abstractions is not to be had here).
namespace SDM.Core.Abstractions;

/// <summary>
/// The host's contract for the licence service.
/// </summary>
public interface ITokenService
{
    bool IsAuthorized { get; }

    DateTime? ExpirationTime { get; }

    string DeviceId { get; }

    LicenseAuthorizationStatus Status { get; }

    LicenseAuthorizationSnapshot CurrentSnapshot { get; }

    HardwareFingerprintSnapshot HardwareFingerprint { get; }

    LicenseRuntimeSnapshot RuntimeSnapshot { get; }

    void EnsureDefaultLicenseFileExists();

    Task<bool> ValidateAsync(CancellationToken ct = default);

    Task<bool> ActivateAsync(string licenseKey, CancellationToken ct = default);

    LicenseInfo? GetLicenseInfo();

    void Heartbeat(bool force = false);
}

public interface ILogService
{
    void Info(string message);

    void Warn(string message);
}

public interface IFileStorageService
{
    /// <summary>
    /// The file's text, or null when the file is absent.
    /// </summary>
    string? ReadAllText(string path);

    /// <summary>
    /// Writes a temporary file beside the target and moves it over, so a reader never sees half a
    /// file.
    /// </summary>
    void WriteAllTextAtomic(string path, string content);

    bool Exists(string path);
}

public interface IStoragePathService
{
    /// <summary>
    /// The parts joined under the host's state folder.
    /// </summary>
    string GetApplicationStatePath(params string[] parts);
}
