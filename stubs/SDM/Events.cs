// Stand-in for the host SDK's events (SDM.Core.Events is not to be had here).
using SDM.Core.Abstractions;

namespace SDM.Core.Events;

/// <summary>
/// Published when the authorization status changes.
/// </summary>
public sealed record AuthorizationSnapshotChangedEvent(LicenseAuthorizationSnapshot Snapshot);
