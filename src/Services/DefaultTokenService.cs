/*
 * Decides whether the application is licensed and keeps that state in fields guarded by one lock.
 * ValidateAsync reads the stored license, verifies it, then EvaluateLicense checks the time
 * window, the hardware match, the runtime ledger and the runtime cap. ActivateAsync verifies a
 * pasted code, initializes the ledger, writes the file and then revalidates. A 60-second timer
 * drives Heartbeat, which advances the ledger and rechecks dates and the cap. Every outcome passes
 * through CreateSnapshot and ApplySnapshot, which publishes an event only when the status or the
 * authorized flag changes. Dispose stops the timer, runs a last forced heartbeat and disposes the
 * ledger.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Platform.Token.Models;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Diagnostics;
using SDM.Core.Security;
using SDM.Core.Events;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Token.Services;

/// <summary>
/// Token 插件核心实现服务（单例）。
/// 负责：授权文件的本地读写、授权验签、设备硬件指纹绑定、
/// 过期自然日期校验、累计运行时长校验，以及定时心跳。
/// 安全语义单一真相点——凡决定"是否授权"的代码必须走本类。
/// 宿主停止时会 Dispose 本实例（停止心跳 timer 并做最后一次心跳）。
/// </summary>
[Singleton]
[Singleton<ITokenService>]
internal sealed class DefaultTokenService : ITokenService, IDisposable
{
    /// <summary>
    /// Used as both the first delay and the period of the timer created in the constructor, so the
    /// first tick comes 60 seconds after construction.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(60);
    private readonly ILogService _logger;
    private readonly IFileStorageService _fileStorageService;
    private readonly OfflineLicenseVerifier _licenseVerifier;
    private readonly HardwareFingerprintProvider _hardwareFingerprintProvider;
    private readonly LicenseRuntimeLedgerService _runtimeLedgerService;
    private readonly IEventAggregator? _eventBus;
    private readonly string _licensePath;
    /// <summary>
    /// Guards every mutable field below; ValidateAsync, ActivateAsync, Heartbeat, Dispose and the
    /// heartbeat failure path all take it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Decides which heartbeat failure messages get logged and reports recovery along with the
    /// number of messages it suppressed.
    /// </summary>
    private readonly FailureLogGate _heartbeatLogGate = new();
    private Timer? _heartbeatTimer;
    private bool _disposed;
    private string _rawLicense = string.Empty;
    private LicenseInfo? _licenseInfo;
    private LicenseAuthorizationSnapshot _currentSnapshot = new();
    private HardwareFingerprintSnapshot _hardwareFingerprint = new();
    private LicenseRuntimeSnapshot _runtimeSnapshot = new();
    /// <summary>
    /// True only after EvaluateLicense has loaded an untampered ledger; Heartbeat does nothing
    /// until then.
    /// </summary>
    private bool _runtimeValidationInitialized;

    /// <summary>
    /// 初始化授权服务。
    /// </summary>
    public DefaultTokenService(
        ILogService logger,
        IFileStorageService fileStorageService,
        IStoragePathService storagePathService,
        OfflineLicenseVerifier licenseVerifier,
        HardwareFingerprintProvider hardwareFingerprintProvider,
        LicenseRuntimeLedgerService runtimeLedgerService,
        IEventAggregator? eventBus = null)
    {
        _logger = logger;
        _fileStorageService = fileStorageService;
        _licenseVerifier = licenseVerifier;
        _hardwareFingerprintProvider = hardwareFingerprintProvider;
        _runtimeLedgerService = runtimeLedgerService;
        _eventBus = eventBus;
        // The license is stored in a fixed file under the application state folder and is read
        // again on every ValidateAsync.
        _licensePath = storagePathService.GetApplicationStatePath("License", "license.dat");
        // Captured here so DeviceId is available before any validation; ValidateAsync captures it
        // again on each call.
        _hardwareFingerprint = _hardwareFingerprintProvider.Capture();
        // Assigned directly rather than through ApplySnapshot, so construction publishes no event;
        // IsAuthorized stays false.
        _currentSnapshot = CreateSnapshot(LicenseAuthorizationStatus.NoLicense, "授权尚未验证。", false);
        _runtimeSnapshot = new LicenseRuntimeSnapshot();
        // The timer callbacks run on pool threads, so they can overlap with the other calls, which
        // is why Heartbeat takes the lock.
        _heartbeatTimer = new Timer(_ => HeartbeatSafely(), null, HeartbeatInterval, HeartbeatInterval);
    }

    /// <summary>
    /// 是否授权。
    /// </summary>
    public bool IsAuthorized { get; private set; }

    /// <summary>
    /// 到期时间。
    /// </summary>
    public DateTime? ExpirationTime => _licenseInfo?.ExpirationTime;

    /// <summary>
    /// 设备ID。
    /// </summary>
    public string DeviceId => _hardwareFingerprint.DeviceId;

    /// <summary>
    /// 授权状态。
    /// </summary>
    public LicenseAuthorizationStatus Status => _currentSnapshot.Status;

    /// <summary>
    /// 当前授权快照。
    /// </summary>
    public LicenseAuthorizationSnapshot CurrentSnapshot => _currentSnapshot;

    /// <summary>
    /// 当前硬件指纹快照。
    /// </summary>
    public HardwareFingerprintSnapshot HardwareFingerprint => _hardwareFingerprint;

    /// <summary>
    /// 当前运行时长账本快照。
    /// </summary>
    public LicenseRuntimeSnapshot RuntimeSnapshot => _runtimeSnapshot;


    /// <summary>
    /// 不创建任何默认授权文件（空实现；绝不返回测试/家庭授权）。
    /// </summary>
    public void EnsureDefaultLicenseFileExists()
    {
        // 不自动签发授权——无授权文件即按"无授权"处理，需管理员现场导入授权。
    }

    /// <summary>
    /// 验证授权文件是否有效（本地验签；状态快照逐状态区分；失败时清除运行时验签标记）。
    /// </summary>
    public Task<bool> ValidateAsync(CancellationToken ct = default)
    {
        // Cancellation is only checked here; once the lock is held, the read and verification run
        // to completion.
        ct.ThrowIfCancellationRequested();

        lock (_sync)
        {
            _hardwareFingerprint = _hardwareFingerprintProvider.Capture();
            // A null read is turned into an empty string, so the verifier always receives a
            // string.
            var fileContent = _fileStorageService.ReadAllText(_licensePath) ?? string.Empty;
            var verification = _licenseVerifier.Verify(fileContent);
            if (!verification.Success || verification.License == null)
            {
                // Clearing the flag stops Heartbeat from advancing the ledger for a license that
                // no longer verifies.
                _runtimeValidationInitialized = false;
                ApplySnapshot(CreateSnapshot(
                    verification.FailureStatus,
                    verification.Reason,
                    false));
                _licenseInfo = null;
                _rawLicense = string.Empty;
                return Task.FromResult(false);
            }
            _licenseInfo = verification.License;
            _rawLicense = verification.RawLicense;
            // EvaluateLicense sets _runtimeValidationInitialized itself and returns the ledger
            // snapshot through an out parameter.
            var status = EvaluateLicense(_licenseInfo, out var reason, out var hardwareMatch, out var runtimeSnapshot);
            // Must be stored before CreateSnapshot, which reads _runtimeSnapshot for the
            // accumulated and remaining seconds.
            _runtimeSnapshot = runtimeSnapshot;
            ApplySnapshot(CreateSnapshot(status, reason, status == LicenseAuthorizationStatus.Authorized, hardwareMatch));
            // Returns the value ApplySnapshot just set from the snapshot.
            return Task.FromResult(IsAuthorized);
        }
    }

    /// <summary>
    /// 激活授权密钥；短码一律拒绝，完整注册码本地验签通过后落盘并重新验证。
    /// 传空串时记为"无授权"并返回 false。
    /// </summary>
    public Task<bool> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        lock (_sync)
        {
            // C# locks are re-entrant on the same thread, so the ValidateAsync call inside
            // ActivateLocked can take _sync again without deadlocking.
            return ActivateLocked(licenseKey, ct);
        }
    }

    /// <summary>
    /// 激活（已持锁）。只接受供应商下发的**完整注册码**（SDMLIC-）：本地验签通过并初始化运行时长账本后落盘，
    /// 再经 ValidateAsync 做指纹与期限校验。短码在离线设备不可用，必须拒绝。
    /// </summary>
    private Task<bool> ActivateLocked(string licenseKey, CancellationToken ct)
    {
        // A blank or whitespace-only key is rejected before any file write, so the stored license
        // stays as it was.
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            ApplySnapshot(CreateSnapshot(LicenseAuthorizationStatus.NoLicense, "授权内容为空。", false));
            return Task.FromResult(false);
        }

        // Trimmed once, so the same text is checked for short codes, verified and written to disk.
        var code = licenseKey.Trim();

        // 短码（SDMA-/SDMU-）：激活一律拒绝——绝不落盘。
        if (ShortLicenseCodes.IsUsageCode(code) || ShortLicenseCodes.IsActivationCode(code))
        {
            ApplySnapshot(CreateSnapshot(
                LicenseAuthorizationStatus.InvalidFormat,
                "短码（SDMA-/SDMU-）不能用于激活。请向供应商索取完整注册码（SDMLIC-）并粘贴激活；"
                + "激活与网络无关，也不再支持导入授权文件。",
                false));
            _logger.Warn("拒绝短码激活：激活仅接受完整注册码本地验签。");
            return Task.FromResult(false);
        }

        // The pasted code itself is verified here, not the stored file.
        var verification = _licenseVerifier.Verify(code);
        if (!verification.Success || verification.License == null)
        {
            ApplySnapshot(CreateSnapshot(
                verification.FailureStatus,
                verification.Reason,
                false));
            _logger.Warn($"授权激活失败: {verification.Reason}");
            return Task.FromResult(false);
        }
        // The ledger is initialized before the file is written, so a tampered ledger keeps the new
        // code off disk; the fingerprint hash comes from the last capture.
        var initialRuntime = _runtimeLedgerService.InitializeNewLicense(
            verification.License.LicenseId,
            _hardwareFingerprint.FingerprintHash);
        if (initialRuntime.IsTampered)
        {
            _runtimeSnapshot = initialRuntime;
            ApplySnapshot(CreateSnapshot(
                LicenseAuthorizationStatus.RuntimeLedgerInvalid,
                initialRuntime.TamperReason,
                false));
            _logger.Warn("授权激活失败: 运行时长账本完整性校验未通过。");
            return Task.FromResult(false);
        }
        // Only reached after verification and ledger initialization succeed; the ValidateAsync
        // that follows then checks the dates and the hardware from the written file.
        _fileStorageService.WriteAllTextAtomic(_licensePath, code);
        _logger.Info($"授权激活成功: Type={verification.License.Type}");

        // 重新执行一次验证流程，确保后续状态一致
        return ValidateAsync(ct);
    }

    /// <summary>
    /// 获取当前授权详情
    /// </summary>
    public LicenseInfo? GetLicenseInfo()
    {
        // 直接返回解析后的授权信息
        return _licenseInfo;
    }

    /// <summary>
    /// 释放授权心跳资源：停止 timer，强制做最后一次心跳，并释放运行时长账本。
    /// 幂等/线程安全：获取锁保证与心跳回调互斥；_disposed 标记供心跳回调前检查。
    /// </summary>
    public void Dispose()
    {
        // The lock keeps Dispose from overlapping a heartbeat, and the _disposed check makes a
        // second call return at once.
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // The timer is disposed first so no new periodic ticks are scheduled.
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
            // The final forced heartbeat returns without touching the ledger if no validated
            // license is loaded.
            Heartbeat(force: true);
            // The ledger is disposed last, after the final heartbeat has used it.
            _runtimeLedgerService.Dispose();
        }
    }

    /// <summary>
    /// 授权心跳（静默护栏；60s 定时触发，由 ctor 安排）：累计运行时长账本推进 + 到期/上限失效判定。
    /// 仅在已通过一次本地验签（validated 标记成立）后才真正推进账本，避免意外值。
    /// </summary>
    public void Heartbeat(bool force = false)
    {
        lock (_sync)
        {
            // Both conditions are needed: the license must have parsed and EvaluateLicense must
            // have reached the ledger step.
            if (_licenseInfo == null || !_runtimeValidationInitialized)
            {
                return;
            }

            // The ledger result replaces _runtimeSnapshot before any check, so later snapshots
            // show the new accumulated time.
            _runtimeSnapshot = _runtimeLedgerService.Heartbeat(force);
            if (_runtimeSnapshot.IsTampered)
            {
                ApplySnapshot(CreateSnapshot(
                    LicenseAuthorizationStatus.RuntimeLedgerInvalid,
                    _runtimeSnapshot.TamperReason,
                    false));
                return;
            }

            var now = DateTime.UtcNow;
            // A default NotBeforeUtc means there is no lower bound; all comparisons are made in
            // UTC.
            if (_licenseInfo.NotBeforeUtc != default && _licenseInfo.NotBeforeUtc > now)
            {
                ApplySnapshot(CreateSnapshot(LicenseAuthorizationStatus.BeforeNotBefore, "授权尚未到可用时间。", false));
                return;
            }

            // ExpirationTime is converted with ToUniversalTime, so a value of Unspecified kind is
            // treated as local time before comparing.
            if (_licenseInfo.ExpirationTime.HasValue && _licenseInfo.ExpirationTime.Value.ToUniversalTime() < now)
            {
                ApplySnapshot(CreateSnapshot(LicenseAuthorizationStatus.Expired, "授权自然日期已过期。", false));
                return;
            }

            // The comparison uses >=, so with a cap of 3600 seconds an accumulated 3600 already
            // counts as exceeded.
            if (_licenseInfo.MaxAppRuntimeSeconds.HasValue &&
                _runtimeSnapshot.AccumulatedAppRuntimeSeconds >= _licenseInfo.MaxAppRuntimeSeconds.Value)
            {
                ApplySnapshot(CreateSnapshot(LicenseAuthorizationStatus.RuntimeExceeded, "软件累计运行时长已超出授权上限。", false));
                return;
            }

            // No hardware match is passed here, so this snapshot reports a score of 0 and the
            // minimum score taken from the license binding.
            ApplySnapshot(CreateSnapshot(LicenseAuthorizationStatus.Authorized, "授权有效。", true));
        }
    }

    /// <summary>
    /// Timer callback that turns any exception from Heartbeat into a fail-closed state instead of
    /// letting it escape the timer thread.
    /// </summary>
    private void HeartbeatSafely()
    {
        // Read without the lock; Dispose sets this field while holding the lock.
        if (_disposed)
        {
            return;
        }

        try
        {
            Heartbeat(force: false);
            // Recovery is logged only when the heartbeat succeeds with an untampered ledger and
            // the gate reports a preceding failure.
            if (!_runtimeSnapshot.IsTampered && _heartbeatLogGate.Recovered(out var suppressed))
                _logger.Info("授权运行时长心跳已恢复" + (suppressed > 0 ? $"（其间抑制 {suppressed} 条重复日志）" : ""));
        }
        catch (Exception ex)
        {
            lock (_sync)
            {
                // Any exception is mapped to the ledger's fail-closed snapshot and the
                // RuntimeLedgerInvalid status, which ends authorization.
                _runtimeSnapshot = _runtimeLedgerService.FailClosed("授权运行状态心跳异常。");
                ApplySnapshot(CreateSnapshot(LicenseAuthorizationStatus.RuntimeLedgerInvalid, _runtimeSnapshot.TamperReason, false));
            }
            // The gate is keyed on the exception message, so repeated identical failures can be
            // suppressed.
            if (_heartbeatLogGate.ShouldLog(ex.Message))
                _logger.Warn("授权运行时长心跳失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 授权判定入口：时间范围 → 硬件指纹 → 运行时长账本 → 累计运行时长，逐项校验，失败立刻返回（fail-fast）。
    /// </summary>
    private LicenseAuthorizationStatus EvaluateLicense(
        LicenseInfo license,
        out string reason,
        out HardwareMatchResult hardwareMatch,
        out LicenseRuntimeSnapshot runtimeSnapshot)
    {
        // Cleared first so that every early return leaves Heartbeat inactive.
        _runtimeValidationInitialized = false;
        var now = DateTime.UtcNow;

        // The time checks come before the hardware match and the ledger load; their results are
        // placeholders with zero scores and an empty ledger snapshot that carries only the
        // LicenseId.
        if (license.NotBeforeUtc != default && license.NotBeforeUtc > now)
        {
            hardwareMatch = new HardwareMatchResult(false, 0, 0, "授权尚未到可用时间。");
            runtimeSnapshot = new LicenseRuntimeSnapshot { LicenseId = license.LicenseId };
            reason = "授权尚未到可用时间。";
            return LicenseAuthorizationStatus.BeforeNotBefore;
        }

        if (license.ExpirationTime.HasValue && license.ExpirationTime.Value.ToUniversalTime() < now)
        {
            hardwareMatch = new HardwareMatchResult(false, 0, 0, "授权自然日期已过期。");
            runtimeSnapshot = new LicenseRuntimeSnapshot { LicenseId = license.LicenseId };
            reason = "授权自然日期已过期。";
            return LicenseAuthorizationStatus.Expired;
        }

        // Compares the freshly captured fingerprint with the binding in the license; a failure
        // returns before the ledger is read.
        hardwareMatch = HardwareFingerprintProvider.Match(_hardwareFingerprint, license.HardwareBinding);
        if (!hardwareMatch.Passed)
        {
            runtimeSnapshot = new LicenseRuntimeSnapshot { LicenseId = license.LicenseId };
            reason = hardwareMatch.Reason;
            return LicenseAuthorizationStatus.HardwareMismatch;
        }

        // The ledger is looked up by license id and fingerprint hash.
        runtimeSnapshot = _runtimeLedgerService.Load(license.LicenseId, _hardwareFingerprint.FingerprintHash);
        if (runtimeSnapshot.IsTampered)
        {
            reason = runtimeSnapshot.TamperReason;
            return LicenseAuthorizationStatus.RuntimeLedgerInvalid;
        }

        // Set before the cap check, so heartbeats keep running on a license that has exceeded its
        // runtime and keep reporting RuntimeExceeded.
        _runtimeValidationInitialized = true;

        if (license.MaxAppRuntimeSeconds.HasValue &&
            runtimeSnapshot.AccumulatedAppRuntimeSeconds >= license.MaxAppRuntimeSeconds.Value)
        {
            reason = "软件累计运行时长已超出授权上限。";
            return LicenseAuthorizationStatus.RuntimeExceeded;
        }

        reason = "授权有效。";
        return LicenseAuthorizationStatus.Authorized;
    }

    /// <summary>
    /// 创建授权快照（运行时长剩余量 = 授权上限 - 已累计，便于 UI 直接展示）。
    /// </summary>
    private LicenseAuthorizationSnapshot CreateSnapshot(
        LicenseAuthorizationStatus status,
        string reason,
        bool isAuthorized,
        HardwareMatchResult? hardwareMatch = null)
    {
        // Reads the current _licenseInfo and _runtimeSnapshot, so callers must update those fields
        // before calling.
        var maxAppRuntimeSeconds = _licenseInfo?.MaxAppRuntimeSeconds;
        var accumulatedSeconds = _runtimeSnapshot.AccumulatedAppRuntimeSeconds;
        // Remaining time is clamped at zero: a cap of 3600 with 4000 accumulated gives 0, and no
        // cap gives null. The minimum score falls back from the match result to the license
        // binding, then to 0.
        return new LicenseAuthorizationSnapshot
        {
            IsAuthorized = isAuthorized,
            Status = status,
            Reason = reason,
            LicenseId = _licenseInfo?.LicenseId ?? string.Empty,
            CustomerName = _licenseInfo?.CustomerName ?? string.Empty,
            ExpirationTime = _licenseInfo?.ExpirationTime,
            DeviceId = DeviceId,
            MaxAppRuntimeSeconds = maxAppRuntimeSeconds,
            AccumulatedAppRuntimeSeconds = accumulatedSeconds,
            RemainingAppRuntimeSeconds = maxAppRuntimeSeconds.HasValue
                ? Math.Max(0, maxAppRuntimeSeconds.Value - accumulatedSeconds)
                : null,
            HardwareMatchScore = hardwareMatch?.Score ?? 0,
            HardwareMinimumScore = hardwareMatch?.MinimumScore ?? _licenseInfo?.HardwareBinding?.MinimumScore ?? 0
        };
    }

    /// <summary>
    /// 应用授权快照；仅当授权状态语义真正变化时才发布 AuthorizationSnapshotChangedEvent，
    /// 避免每次心跳刷新都触发订阅者的宿主级吊销流水线。
    /// </summary>
    private void ApplySnapshot(LicenseAuthorizationSnapshot snapshot)
    {
        // The old values are captured before they are overwritten so the change test below can
        // compare them.
        var previousAuthorized = IsAuthorized;
        var previousStatus = _currentSnapshot.Status;
        IsAuthorized = snapshot.IsAuthorized;
        _currentSnapshot = snapshot;

        // 仅在授权语义变化时发布：
        // 心跳/重复刷新大量调用 ApplySnapshot，会话边界订阅者会被误伤执行宿主停机。
        // 语义变化 = 授权状态改变，或授权布尔值改变。
        if (previousStatus != snapshot.Status || previousAuthorized != snapshot.IsAuthorized)
        {
            // The snapshot is always replaced, but the event fires only on a real change; it is
            // published while the caller still holds _sync.
            _eventBus?.GetEvent<PubSubEvent<AuthorizationSnapshotChangedEvent>>().Publish(new AuthorizationSnapshotChangedEvent(snapshot));
        }
    }
}
