/*
 * Tracks how long the application has run under one license on one device, and stores that total
 * twice: in a hashed JSON ledger file and in an anchor held by LicenseRuntimeAnchorStore. If the
 * two copies disagree, it refuses to report trusted time. InitializeNewLicense or Load must run
 * first; they set the license and fingerprint and fill the in-memory ledger. Heartbeat then adds
 * seconds measured by a stopwatch and writes them at most once per interval unless forced, and
 * Dispose does a final write that marks the session closed. Writes go anchor Pending, then ledger,
 * then anchor Committed, and every public entry point locks one shared object.
 */
using Newtonsoft.Json;
using SDM.Core.Abstractions;
using Plugin.Platform.Token.Models;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Plugin.Platform.Token.Services;

/// <summary>
/// 负责本地授权运行时长账本的读写与防篡改校验。
/// </summary>
[SDM.Plugin.SDK.Registration.Singleton]
internal sealed class LicenseRuntimeLedgerService : IDisposable
{
    /// <summary>
    /// ValidateLedger rejects any ledger whose Version differs, and the version is also part of the
    /// hash input, so changing it makes existing ledger files fail as tampered rather than being
    /// migrated.
    /// </summary>
    private const int LedgerVersion = 2;
    /// <summary>
    /// Both ValidateProtectedAnchor and RecoverPendingInitialization reject an anchor whose Version
    /// differs from this value.
    /// </summary>
    private const int AnchorVersion = 1;
    /// <summary>
    /// A non-forced Heartbeat within this gap of the last write does no I/O; its snapshot still
    /// includes the seconds not yet written, through CreateSnapshot.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(60);

    private readonly IFileStorageService _fileStorageService;
    private readonly LicenseRuntimeAnchorStore _anchorStore;
    private readonly ILogService _logger;
    private readonly string _ledgerDirectory;
    /// <summary>
    /// Started when the service is built, so it measures time in this process regardless of
    /// wall-clock changes. The ledger's LastMonotonicSessionSeconds is a reading of this stopwatch,
    /// so deltas against it only make sense after Load or InitializeNewLicense has rebased it in
    /// the current process.
    /// </summary>
    private readonly Stopwatch _sessionStopwatch = Stopwatch.StartNew();
    /// <summary>
    /// Guards every mutable field below; public methods and CloseSession take it before touching
    /// ledger state.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Null whenever there is no trusted ledger: before the first load and after any tamper,
    /// because CreateTamperedSnapshot clears it. When it is null, Heartbeat and CloseSession write
    /// nothing.
    /// </summary>
    private LicenseRuntimeLedger? _ledger;
    /// <summary>
    /// MinValue means the next non-forced Heartbeat writes at once, since any now minus MinValue
    /// exceeds the interval.
    /// </summary>
    private DateTime _lastFlushUtc = DateTime.MinValue;
    private string _licenseId = string.Empty;
    private string _fingerprintHash = string.Empty;
    /// <summary>
    /// A non-empty value latches the tamper state: Heartbeat returns it without I/O and
    /// CloseSession skips its final write. Only Load and InitializeNewLicense clear it.
    /// </summary>
    private string _tamperReason = string.Empty;
    /// <summary>
    /// True once this instance has written a session-open state. Load uses it to tell its own open
    /// session apart from one left open by an earlier process that never closed.
    /// </summary>
    private bool _ownsOpenSession;
    /// <summary>
    /// High-water mark of UTC time seen, stored in each anchor. If it is more than five minutes
    /// ahead of the current clock, the clock is treated as rolled back.
    /// </summary>
    private DateTime _maxObservedUtc = DateTime.MinValue;
    /// <summary>
    /// Set from the anchor when an earlier process left its session open. Load then credits the
    /// wall-clock gap since that process's last heartbeat.
    /// </summary>
    private bool _previousSessionWasOpen;
    private DateTime _previousSessionHeartbeatUtc = DateTime.MinValue;

    public LicenseRuntimeLedgerService(
        IFileStorageService fileStorageService,
        LicenseRuntimeAnchorStore anchorStore,
        ILogService logger,
        IStoragePathService storagePathService)
    {
        _fileStorageService = fileStorageService;
        _anchorStore = anchorStore;
        _logger = logger;
        // Ledger files live under the application state path License/RuntimeLedgers, one file per
        // license and fingerprint pair, named by GetLedgerPath.
        _ledgerDirectory = storagePathService.GetApplicationStatePath("License", "RuntimeLedgers");
    }

    /// <summary>
    /// 为当前激活或续费校验初始化新的运行时长账本。
    /// </summary>
    public LicenseRuntimeSnapshot InitializeNewLicense(string licenseId, string fingerprintHash)
    {
        lock (_sync)
        {
            // Per-license state is reset before any read. Null arguments become empty strings so
            // that path and hash building still work.
            _licenseId = licenseId ?? string.Empty;
            _fingerprintHash = fingerprintHash ?? string.Empty;
            _lastFlushUtc = DateTime.MinValue;
            _tamperReason = string.Empty;
            _maxObservedUtc = DateTime.MinValue;
            _ownsOpenSession = false;
            _previousSessionWasOpen = false;
            LicenseRuntimeLedger? existingLedger;
            try
            {
                // An existing ledger means this pair was already initialized. Load then validates
                // it and keeps its accumulated time instead of starting again from zero.
                existingLedger = ReadLedger();
            }
            catch (Exception ex) when (IsStorageOrSerializationFailure(ex))
            {
                return CreateLedgerReadFailureSnapshot(ex);
            }

            if (existingLedger is not null)
            {
                return Load(_licenseId, _fingerprintHash);
            }

            // With no ledger file, the anchor decides whether this is really a first start.
            var anchorRead = _anchorStore.Read(_licenseId, _fingerprintHash);
            if (anchorRead.Status == LicenseRuntimeAnchorReadStatus.Valid)
            {
                // A valid anchor that is not Pending (or has a null Anchor) while the ledger is
                // missing means the ledger was removed after a commit. Starting a fresh ledger
                // here would reset the total, so the result is tampered instead.
                if (anchorRead.Anchor?.CommitState != LicenseRuntimeAnchorCommitState.Pending)
                {
                    return CreateTamperedSnapshot("运行账本缺失，拒绝重置累计运行时长。");
                }

                // A Pending anchor means an earlier write stopped before commit. The ledger is
                // rebuilt from the anchor, and Load below then revalidates it against the new
                // committed anchor.
                var recoveryError = RecoverPendingInitialization(anchorRead.Anchor);
                if (!string.IsNullOrEmpty(recoveryError))
                {
                    return CreateTamperedSnapshot(recoveryError);
                }

                return Load(_licenseId, _fingerprintHash);
            }

            // An Invalid anchor is tampered; only the Missing status falls through to a fresh
            // ledger.
            if (anchorRead.Status == LicenseRuntimeAnchorReadStatus.Invalid)
            {
                return CreateTamperedSnapshot("受保护的运行时长锚点存在但无法验证。");
            }

            // First start. The accumulated total keeps the model's default, and the monotonic
            // baseline is this process's current stopwatch reading.
            var now = DateTime.UtcNow;
            _ledger = new LicenseRuntimeLedger
            {
                Version = LedgerVersion,
                LicenseId = _licenseId,
                DeviceFingerprintHash = _fingerprintHash,
                StartedAtUtc = now,
                LastHeartbeatAtUtc = now,
                LastMonotonicSessionSeconds = GetCurrentSessionSeconds()
            };
            // Writes the anchor Pending, then the ledger, then the anchor Committed, and reads the
            // result back. Any returned text becomes the tamper reason.
            var initializeError = PersistInitialLedger(_ledger);
            if (!string.IsNullOrEmpty(initializeError))
            {
                return CreateTamperedSnapshot(initializeError);
            }

            _tamperReason = string.Empty;
            // Marks the open session as owned, so that a later Load in this process does not
            // credit closed time for it.
            _ownsOpenSession = true;
            _lastFlushUtc = now;
            return CreateSnapshot(false, string.Empty);
        }
    }

    /// <summary>
    /// 加载当前授权的运行时长账本。
    /// </summary>
    public LicenseRuntimeSnapshot Load(string licenseId, string fingerprintHash)
    {
        lock (_sync)
        {
            var normalizedLicenseId = licenseId ?? string.Empty;
            var normalizedFingerprintHash = fingerprintHash ?? string.Empty;
            // True only if this instance already owns an open session for the same license
            // (ordinal match) and fingerprint (case-insensitive). Ownership carries across the
            // reset below, so ValidateProtectedAnchor will not count this process's own session as
            // one left open by a crash.
            var sameOwnedSession = _ownsOpenSession &&
                string.Equals(_licenseId, normalizedLicenseId, StringComparison.Ordinal) &&
                string.Equals(_fingerprintHash, normalizedFingerprintHash, StringComparison.OrdinalIgnoreCase);
            _licenseId = normalizedLicenseId;
            _fingerprintHash = normalizedFingerprintHash;
            _lastFlushUtc = DateTime.MinValue;
            _tamperReason = string.Empty;
            _maxObservedUtc = DateTime.MinValue;
            _ownsOpenSession = sameOwnedSession;
            _previousSessionWasOpen = false;
            // ValidateProtectedAnchor sets these two fields again on success.
            _previousSessionHeartbeatUtc = DateTime.MinValue;

            try
            {
                // Only the four exception types below become a read-failure snapshot; any other
                // exception propagates to the caller.
                _ledger = ReadLedger();
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                return CreateLedgerReadFailureSnapshot(ex);
            }
            catch (IOException ex)
            {
                return CreateLedgerReadFailureSnapshot(ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                return CreateLedgerReadFailureSnapshot(ex);
            }
            catch (NotSupportedException ex)
            {
                return CreateLedgerReadFailureSnapshot(ex);
            }
            // A null ledger passes ValidateLedger with an empty result, so a missing ledger is
            // caught by the null check that follows.
            var ledgerValidationError = ValidateLedger(_ledger, _licenseId, _fingerprintHash);
            if (!string.IsNullOrEmpty(ledgerValidationError))
            {
                return CreateTamperedSnapshot(ledgerValidationError);
            }

            if (_ledger is null)
            {
                // 账本缺失时禁止重置累计运行时长。
                return CreateTamperedSnapshot("运行账本缺失，拒绝重置累计运行时长。");
            }

            // Also merges the time high-water mark from the anchor and decides whether the
            // previous session was left open. A Pending anchor is recovered here, which rewrites
            // the ledger file from the anchor.
            var anchorValidationError = ValidateProtectedAnchor(_ledger);
            if (!string.IsNullOrEmpty(anchorValidationError))
            {
                return CreateTamperedSnapshot(anchorValidationError);
            }

            var now = DateTime.UtcNow;
            var currentSessionSeconds = GetCurrentSessionSeconds();
            // Credits downtime after an unclean exit, rounded up with a minimum of 1 second.
            // Example: last heartbeat 10:00:00, now 10:02:30.2, so 150.2 seconds rounds up to 151
            // and 151 is added. A zero or negative gap adds nothing.
            if (_previousSessionWasOpen && _previousSessionHeartbeatUtc != DateTime.MinValue)
            {
                var elapsedWhileClosed = now - _previousSessionHeartbeatUtc;
                if (elapsedWhileClosed > TimeSpan.Zero)
                {
                    _ledger.AccumulatedAppRuntimeSeconds += Math.Max(1L, (long)Math.Ceiling(elapsedWhileClosed.TotalSeconds));
                }
            }
            _ledger.LastHeartbeatAtUtc = now;
            // Rebases on this process's stopwatch. The value stored by the earlier process is
            // meaningless here, and without this the first Heartbeat could add a wrong delta.
            _ledger.LastMonotonicSessionSeconds = currentSessionSeconds;

            var saveError = PersistLedgerAndAnchor(_ledger);
            if (!string.IsNullOrEmpty(saveError))
            {
                return CreateTamperedSnapshot(saveError);
            }

            _tamperReason = string.Empty;
            _ownsOpenSession = true;
            _lastFlushUtc = now;
            return CreateSnapshot(false, string.Empty);
        }
    }

    /// <summary>
    /// 记录一次运行时心跳并刷新账本。
    /// </summary>
    public LicenseRuntimeSnapshot Heartbeat(bool force = false)
    {
        lock (_sync)
        {
            // Once tampered, the reason is returned on every call with no clock check or I/O.
            if (!string.IsNullOrEmpty(_tamperReason))
            {
                return CreateSnapshot(true, _tamperReason);
            }

            // Before any successful load, returns an untampered snapshot with zero accumulated
            // time.
            if (_ledger is null)
            {
                return CreateSnapshot(false, string.Empty);
            }

            var now = DateTime.UtcNow;
            // Allows five minutes of backward drift. Example: high-water 12:00 and now 11:56 gives
            // 12:01, which passes; now 11:54 gives 11:59, which is below 12:00, so the result is
            // tampered.
            if (_maxObservedUtc > now.AddMinutes(5))
            {
                return CreateTamperedSnapshot("系统时间低于受保护的历史时间高水位。");
            }

            // Throttled by wall-clock time since the last write; force skips the throttle, though
            // the rollback check above still applies.
            if (!force && now - _lastFlushUtc < HeartbeatInterval)
            {
                return CreateSnapshot(false, string.Empty);
            }

            var currentSessionSeconds = GetCurrentSessionSeconds();
            // The added runtime comes from the stopwatch delta, not from wall-clock time, so clock
            // changes do not alter the total. A non-positive delta adds nothing but still rebases.
            var elapsedSinceLastHeartbeat = currentSessionSeconds - _ledger.LastMonotonicSessionSeconds;
            if (elapsedSinceLastHeartbeat > 0)
            {
                _ledger.AccumulatedAppRuntimeSeconds += elapsedSinceLastHeartbeat;
            }

            _ledger.LastMonotonicSessionSeconds = currentSessionSeconds;
            _ledger.LastHeartbeatAtUtc = now;

            var saveError = PersistLedgerAndAnchor(_ledger);
            if (!string.IsNullOrEmpty(saveError))
            {
                return CreateTamperedSnapshot(saveError);
            }

            _lastFlushUtc = now;
            return CreateSnapshot(false, string.Empty);
        }
    }

    /// <summary>
    /// Runs the final session-closing write. Only the listed storage, serialization and disposal
    /// exceptions are logged; anything else propagates.
    /// </summary>
    public void Dispose()
    {
        try
        {
            CloseSession();
        }
        catch (IOException ex)
        {
            LogDisposeFlushFailure(ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            LogDisposeFlushFailure(ex);
        }
        catch (NotSupportedException ex)
        {
            LogDisposeFlushFailure(ex);
        }
        catch (Newtonsoft.Json.JsonException ex)
        {
            LogDisposeFlushFailure(ex);
        }
        catch (ObjectDisposedException ex)
        {
            LogDisposeFlushFailure(ex);
        }
    }

    /// <summary>
    /// Reads the ledger for the current license and fingerprint, as set in the fields, not from
    /// arguments.
    /// </summary>
    private LicenseRuntimeLedger? ReadLedger()
    {
        var json = _fileStorageService.ReadAllText(GetLedgerPath(_licenseId, _fingerprintHash));
        // Empty or whitespace content counts as no ledger. A JsonException from malformed content
        // propagates, and callers turn it into a tampered snapshot.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        return JsonConvert.DeserializeObject<LicenseRuntimeLedger>(json);
    }

    /// <summary>
    /// Returns an empty string when valid, or a reason text when not. A null ledger also returns
    /// empty, so the caller decides whether absence is acceptable.
    /// </summary>
    private string? ValidateLedger(LicenseRuntimeLedger? ledger, string licenseId, string fingerprintHash)
    {
        if (ledger is null)
        {
            return string.Empty;
        }

        if (ledger.Version != LedgerVersion)
        {
            return "运行账本版本不匹配。";
        }

        if (!string.Equals(ledger.LicenseId, licenseId, StringComparison.Ordinal))
        {
            return "运行账本与当前授权不匹配。";
        }

        if (!string.Equals(ledger.DeviceFingerprintHash, fingerprintHash, StringComparison.OrdinalIgnoreCase))
        {
            return "运行账本与当前设备不匹配。";
        }

        // The hash is recomputed from the stored fields plus the caller's fingerprint, so editing
        // any hashed field or moving the file to another fingerprint fails here.
        var expectedHash = ComputeLedgerHash(ledger, fingerprintHash);
        if (!string.Equals(ledger.LedgerHash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            return "运行账本校验失败。";
        }

        // A last heartbeat more than five minutes in the future means the clock went back since
        // the last write.
        if (ledger.LastHeartbeatAtUtc > DateTime.UtcNow.AddMinutes(5))
        {
            return "系统时间出现异常回退。";
        }

        return string.Empty;
    }

    private string PersistInitialLedger(LicenseRuntimeLedger ledger)
    {
        try
        {
            // The hash is set before the anchors are created, because each anchor copies
            // LedgerHash.
            ledger.LedgerHash = ComputeLedgerHash(ledger, _fingerprintHash);
            // Seeds the high-water mark, which the Pending anchor then carries.
            _maxObservedUtc = MaxUtc(DateTime.UtcNow, ledger.LastHeartbeatAtUtc);
            // 受保护的 Pending 锚点必须先于可变账本落盘，避免删除账本后重置累计运行时长。
            _anchorStore.Write(CreateAnchor(ledger, LicenseRuntimeAnchorCommitState.Pending, sessionOpen: true));
            WriteLedger(ledger);
            // Commits only after the ledger write succeeded. A crash between the two writes leaves
            // a Pending anchor for RecoverPendingInitialization.
            _anchorStore.Write(CreateAnchor(ledger, LicenseRuntimeAnchorCommitState.Committed, sessionOpen: true));
            // Reads the committed anchor back and checks it against the ledger, so a write that
            // silently did not persist is reported.
            var validationError = ValidateProtectedAnchor(ledger);
            return string.IsNullOrEmpty(validationError)
                ? string.Empty
                : "授权运行状态提交后回读失败：" + validationError;
        }
        catch (Exception ex) when (IsStorageOrSerializationFailure(ex))
        {
            _logger.Warn("初始化授权运行状态失败，按不可信处理: " + ex.Message);
            return "授权运行状态初始化失败。";
        }
    }

    /// <summary>
    /// 供上层发生信任失败时统一 fail-close，避免异常绕过运行时状态。
    /// </summary>
    public LicenseRuntimeSnapshot FailClosed(string reason)
    {
        // Lets callers outside this class latch a tamper reason and drop the in-memory ledger.
        // Only a later Load or InitializeNewLicense clears it.
        lock (_sync)
        {
            return CreateTamperedSnapshot(reason);
        }
    }

    /// <summary>
    /// Rebuilds the ledger entirely from a Pending anchor, writes it, and commits the anchor. It
    /// returns an empty string on success or a reason on failure. FromBinary throws
    /// ArgumentException for bad values, which the filter below catches.
    /// </summary>
    private string RecoverPendingInitialization(LicenseRuntimeAnchor anchor)
    {
        try
        {
            if (anchor.Version != AnchorVersion
                || anchor.CommitState != LicenseRuntimeAnchorCommitState.Pending
                || !string.Equals(anchor.LicenseId, _licenseId, StringComparison.Ordinal)
                || !string.Equals(anchor.DeviceFingerprintHash, _fingerprintHash, StringComparison.OrdinalIgnoreCase))
            {
                return "待提交的授权运行状态与当前授权或设备不匹配。";
            }

            var ledger = new LicenseRuntimeLedger
            {
                Version = LedgerVersion,
                LicenseId = anchor.LicenseId,
                DeviceFingerprintHash = anchor.DeviceFingerprintHash,
                AccumulatedAppRuntimeSeconds = anchor.AccumulatedAppRuntimeSeconds,
                StartedAtUtc = DateTime.FromBinary(anchor.StartedAtUtcBinary),
                LastHeartbeatAtUtc = DateTime.FromBinary(anchor.LastHeartbeatAtUtcBinary),
                LastMonotonicSessionSeconds = anchor.LastMonotonicSessionSeconds,
                LedgerHash = anchor.LedgerHash
            };
            // The rebuilt ledger must hash to the anchor's stored hash, so a Pending anchor with
            // altered fields is not accepted.
            if (!string.Equals(
                    ComputeLedgerHash(ledger, _fingerprintHash),
                    anchor.LedgerHash,
                    StringComparison.OrdinalIgnoreCase))
            {
                return "待提交的授权运行状态摘要无效。";
            }

            // Restores the high-water mark saved in the anchor before checking for clock rollback.
            _maxObservedUtc = DateTime.FromBinary(anchor.MaxObservedUtcBinary);
            var now = DateTime.UtcNow;
            if (_maxObservedUtc > now.AddMinutes(5))
            {
                return "系统时间低于受保护的历史时间高水位。";
            }

            WriteLedger(ledger);
            // Keeps the anchor's SessionOpen flag, so an unclean exit before recovery is still
            // credited by Load.
            _anchorStore.Write(CreateAnchor(ledger, LicenseRuntimeAnchorCommitState.Committed, anchor.SessionOpen));
            _ledger = ledger;
            // The recovered session belongs to an earlier process, so it is marked as not owned,
            // and Load then credits its downtime.
            _ownsOpenSession = false;
            _previousSessionWasOpen = anchor.SessionOpen;
            _previousSessionHeartbeatUtc = ledger.LastHeartbeatAtUtc;
            return string.Empty;
        }
        catch (Exception ex) when (IsStorageOrSerializationFailure(ex) || ex is ArgumentException)
        {
            _logger.Warn("恢复待提交授权运行状态失败，按不可信处理: " + ex.Message);
            return "待提交的授权运行状态无法恢复。";
        }
    }

    private string PersistLedgerAndAnchor(LicenseRuntimeLedger ledger, bool sessionOpen = true)
    {
        try
        {
            ledger.LedgerHash = ComputeLedgerHash(ledger, _fingerprintHash);
            // The high-water mark only ever rises: it is the largest of its old value, the current
            // time and the ledger heartbeat.
            _maxObservedUtc = MaxUtc(_maxObservedUtc, MaxUtc(DateTime.UtcNow, ledger.LastHeartbeatAtUtc));
            try
            {
                // If the Pending write fails, the ledger is still attempted. A ledger ahead of the
                // committed anchor passes ValidateProtectedAnchor, and the call reports failure
                // either way.
                _anchorStore.Write(CreateAnchor(ledger, LicenseRuntimeAnchorCommitState.Pending, sessionOpen));
            }
            catch (Exception ex) when (IsStorageOrSerializationFailure(ex))
            {
                try
                {
                    WriteLedger(ledger);
                }
                catch (Exception ledgerEx) when (IsStorageOrSerializationFailure(ledgerEx))
                {
                    _logger.Warn("授权锚点与账本均无法推进，按不可信处理: " + ledgerEx.Message);
                }
                _logger.Warn("写入授权运行 Pending 锚点失败，按不可信处理: " + ex.Message);
                return "授权运行状态持久化失败。";
            }

            WriteLedger(ledger);
            // Commits only after the ledger is on disk. A failure here leaves the anchor Pending,
            // which a later Load recovers.
            _anchorStore.Write(CreateAnchor(ledger, LicenseRuntimeAnchorCommitState.Committed, sessionOpen));
            return string.Empty;
        }
        catch (Exception ex) when (IsStorageOrSerializationFailure(ex))
        {
            _logger.Warn("持久化授权运行状态失败，按不可信处理: " + ex.Message);
            return "授权运行状态持久化失败。";
        }
    }

    /// <summary>
    /// The target path comes from the current license and fingerprint fields, not from the ledger's
    /// own fields.
    /// </summary>
    private void WriteLedger(LicenseRuntimeLedger ledger)
    {
        var json = JsonConvert.SerializeObject(ledger, Formatting.Indented);
        // 账本保持原子写入；最近时间与单调时间由受保护锚点联合判定。
        _fileStorageService.WriteAllTextAtomic(GetLedgerPath(_licenseId, _fingerprintHash), json);
    }

    /// <summary>
    /// Copies the ledger plus the current high-water mark. Times are stored as ToBinary longs, so
    /// FromBinary restores them exactly, including Kind.
    /// </summary>
    private LicenseRuntimeAnchor CreateAnchor(
        LicenseRuntimeLedger ledger,
        LicenseRuntimeAnchorCommitState commitState,
        bool sessionOpen)
    {
        return new LicenseRuntimeAnchor
        {
            Version = AnchorVersion,
            LicenseId = _licenseId,
            DeviceFingerprintHash = _fingerprintHash,
            StartedAtUtcBinary = ledger.StartedAtUtc.ToBinary(),
            LastHeartbeatAtUtcBinary = ledger.LastHeartbeatAtUtc.ToBinary(),
            LastMonotonicSessionSeconds = ledger.LastMonotonicSessionSeconds,
            AccumulatedAppRuntimeSeconds = ledger.AccumulatedAppRuntimeSeconds,
            MaxObservedUtcBinary = _maxObservedUtc.ToBinary(),
            LedgerHash = ledger.LedgerHash,
            CommitState = commitState,
            SessionOpen = sessionOpen
        };
    }

    private string ValidateProtectedAnchor(LicenseRuntimeLedger ledger)
    {
        var read = _anchorStore.Read(_licenseId, _fingerprintHash);
        if (read.Status == LicenseRuntimeAnchorReadStatus.Missing)
        {
            return "受保护的运行时长锚点缺失。";
        }

        if (read.Status == LicenseRuntimeAnchorReadStatus.Invalid || read.Anchor is null)
        {
            return "受保护的运行时长锚点无法解密或格式无效。";
        }

        var anchor = read.Anchor;
        // Enum.IsDefined rejects out-of-range commit states that cast from stored data.
        if (anchor.Version != AnchorVersion
            || !Enum.IsDefined(anchor.CommitState)
            || !string.Equals(anchor.LicenseId, _licenseId, StringComparison.Ordinal)
            || !string.Equals(anchor.DeviceFingerprintHash, _fingerprintHash, StringComparison.OrdinalIgnoreCase))
        {
            return "受保护的运行时长锚点与当前授权或设备不匹配。";
        }

        DateTime anchorMaxObservedUtc;
        DateTime anchorLastHeartbeatUtc;
        try
        {
            anchorMaxObservedUtc = DateTime.FromBinary(anchor.MaxObservedUtcBinary);
            anchorLastHeartbeatUtc = DateTime.FromBinary(anchor.LastHeartbeatAtUtcBinary);
        }
        catch (ArgumentException)
        {
            return "受保护的运行时长锚点时间格式无效。";
        }

        if (anchorMaxObservedUtc > DateTime.UtcNow.AddMinutes(5))
        {
            return "系统时间低于受保护的历史时间高水位。";
        }

        // A Pending anchor found during Load replaces the ledger file with the anchor's contents.
        if (anchor.CommitState == LicenseRuntimeAnchorCommitState.Pending)
        {
            return RecoverPendingInitialization(anchor);
        }

        // The start time must match exactly; a ledger from another initialization fails here.
        if (ledger.StartedAtUtc.ToBinary() != anchor.StartedAtUtcBinary)
        {
            return "运行账本起始时间与受保护锚点不一致。";
        }

        // 正常滞后形态：账本持久化成功但锚点尚未推进时，两者相等或账本更新。
        if (ledger.AccumulatedAppRuntimeSeconds < anchor.AccumulatedAppRuntimeSeconds)
        {
            return "运行账本累计时长小于受保护锚点。";
        }

        if (ledger.LastHeartbeatAtUtc < anchorLastHeartbeatUtc)
        {
            return "运行账本心跳时间早于受保护锚点。";
        }

        // Merges the anchor's high-water mark with the current time and the ledger heartbeat.
        _maxObservedUtc = MaxUtc(anchorMaxObservedUtc, MaxUtc(DateTime.UtcNow, ledger.LastHeartbeatAtUtc));
        // Downtime is credited only when the anchor records an open session that this instance did
        // not open.
        _previousSessionWasOpen = anchor.SessionOpen && !_ownsOpenSession;
        // Uses the later of the two heartbeats, so a lagging anchor does not inflate the credited
        // gap.
        _previousSessionHeartbeatUtc = MaxUtc(anchorLastHeartbeatUtc, ledger.LastHeartbeatAtUtc);
        return string.Empty;
    }

    /// <summary>
    /// Adds the final stopwatch delta and writes with sessionOpen false, so the next Load does not
    /// credit downtime. Failures latch a tamper reason instead of throwing.
    /// </summary>
    private void CloseSession()
    {
        lock (_sync)
        {
            if (_ledger is null || !string.IsNullOrEmpty(_tamperReason))
            {
                return;
            }

            var now = DateTime.UtcNow;
            if (_maxObservedUtc > now.AddMinutes(5))
            {
                CreateTamperedSnapshot("系统时间低于受保护的历史时间高水位。");
                return;
            }

            var currentSessionSeconds = GetCurrentSessionSeconds();
            // Unlike Heartbeat, there is no interval throttle here, and a negative delta is
            // clamped to zero.
            _ledger.AccumulatedAppRuntimeSeconds += Math.Max(0L, currentSessionSeconds - _ledger.LastMonotonicSessionSeconds);
            _ledger.LastMonotonicSessionSeconds = currentSessionSeconds;
            _ledger.LastHeartbeatAtUtc = now;
            var saveError = PersistLedgerAndAnchor(_ledger, sessionOpen: false);
            if (!string.IsNullOrEmpty(saveError))
            {
                CreateTamperedSnapshot(saveError);
                return;
            }

            _ownsOpenSession = false;
        }
    }

    /// <summary>
    /// Used as a catch filter, so exceptions outside these five types propagate.
    /// </summary>
    private static bool IsStorageOrSerializationFailure(Exception ex)
    {
        return ex is IOException
            || ex is UnauthorizedAccessException
            || ex is NotSupportedException
            || ex is Newtonsoft.Json.JsonException
            || ex is CryptographicException;
    }

    private static DateTime MaxUtc(DateTime left, DateTime right)
    {
        return left >= right ? left : right;
    }

    /// <summary>
    /// A trusted snapshot adds the stopwatch seconds not yet written to the stored total. Example:
    /// stored 1000, baseline 300, stopwatch 345, giving 1045. A tampered snapshot follows a cleared
    /// ledger, so it reports 0 and a null heartbeat.
    /// </summary>
    private LicenseRuntimeSnapshot CreateSnapshot(bool isTampered, string tamperReason)
    {
        var accumulated = _ledger?.AccumulatedAppRuntimeSeconds ?? 0L;
        var currentSession = GetCurrentSessionSeconds();
        if (_ledger is not null && !isTampered)
        {
            accumulated += Math.Max(0L, currentSession - _ledger.LastMonotonicSessionSeconds);
        }

        return new LicenseRuntimeSnapshot
        {
            LicenseId = _licenseId,
            AccumulatedAppRuntimeSeconds = accumulated,
            CurrentSessionRuntimeSeconds = currentSession,
            LastHeartbeatAtUtc = _ledger?.LastHeartbeatAtUtc,
            IsTampered = isTampered,
            TamperReason = tamperReason
        };
    }

    private LicenseRuntimeSnapshot CreateLedgerReadFailureSnapshot(Exception ex)
    {
        _logger.Warn("读取授权运行账本失败: " + ex.Message);
        return CreateTamperedSnapshot("运行账本无法解析。");
    }

    /// <summary>
    /// Dropping the ledger stops all later writes until Load or InitializeNewLicense runs again.
    /// </summary>
    private LicenseRuntimeSnapshot CreateTamperedSnapshot(string reason)
    {
        _ledger = null;
        _tamperReason = reason;
        return CreateSnapshot(true, reason);
    }

    private void LogDisposeFlushFailure(Exception ex)
    {
        _logger.Warn("刷新授权运行账本失败: " + ex.Message);
    }

    private string GetLedgerPath(string licenseId, string fingerprintHash)
    {
        // The file name uses the first 16 hex characters of the SHA-256 of
        // "licenseId|fingerprint". The fingerprint's letter case therefore changes the path, while
        // the field comparisons elsewhere ignore case.
        var pathFragment = HashText(licenseId + "|" + fingerprintHash);
        return Path.Combine(_ledgerDirectory, "runtime-ledger-" + pathFragment.Substring(0, 16) + ".json");
    }

    private static string ComputeLedgerHash(LicenseRuntimeLedger ledger, string fingerprintHash)
    {
        // Every ledger field except LedgerHash is hashed, followed by the caller's fingerprint, so
        // the hash ties the ledger to that fingerprint.
        string[] values =
        {
            ledger.Version.ToString(),
            ledger.LicenseId,
            ledger.DeviceFingerprintHash,
            ledger.AccumulatedAppRuntimeSeconds.ToString(),
            ledger.StartedAtUtc.ToBinary().ToString(),
            ledger.LastHeartbeatAtUtc.ToBinary().ToString(),
            ledger.LastMonotonicSessionSeconds.ToString(),
            fingerprintHash
        };

        var payload = string.Join("|", values);
        return HashText(payload);
    }

    private long GetCurrentSessionSeconds()
    {
        // Truncates to whole seconds: 59.9 elapsed seconds gives 59.
        return Math.Max(0L, (long)_sessionStopwatch.Elapsed.TotalSeconds);
    }

    internal static string HashText(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Returns 64 uppercase hex characters for the SHA-256 of the UTF-8 text; comparisons
        // elsewhere ignore case.
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
}
