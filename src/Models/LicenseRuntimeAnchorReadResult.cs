/*
 * Pairs a read status with the runtime anchor that was read. The shared Missing and Invalid
 * results carry no anchor.
 */
namespace Plugin.Platform.Token.Models;

internal enum LicenseRuntimeAnchorReadStatus
{
    /// <summary>
    /// Missing is 0, so a default result reads as Missing with a null anchor.
    /// </summary>
    Missing = 0,
    Valid = 1,
    Invalid = 2
}

internal readonly record struct LicenseRuntimeAnchorReadResult(
    LicenseRuntimeAnchorReadStatus Status,
    LicenseRuntimeAnchor? Anchor)
{
    public static LicenseRuntimeAnchorReadResult Missing { get; } = new(LicenseRuntimeAnchorReadStatus.Missing, null);

    public static LicenseRuntimeAnchorReadResult Invalid { get; } = new(LicenseRuntimeAnchorReadStatus.Invalid, null);
}
