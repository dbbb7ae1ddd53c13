// Stand-in for the host SDK's offline licence format (SDM.Core.License is not to be had here).
using System.Text;
using SDM.Core.Abstractions;
using SDM.Core.Security;

namespace SDM.Core.License;

/// <summary>
/// The signed envelope: the Base64Url payload JSON and its signature.
/// </summary>
public sealed class OfflineLicenseEnvelope
{
    public int Version { get; set; }
    public string Algorithm { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}

/// <summary>
/// The signed licence fields.
/// </summary>
public sealed class OfflineLicensePayload
{
    public string LicenseId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string Edition { get; set; } = string.Empty;
    public DateTime IssuedAtUtc { get; set; }
    public DateTime NotBeforeUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public long? MaxAppRuntimeSeconds { get; set; }
    public HardwareBinding? HardwareBinding { get; set; }
    public int FingerprintPolicyVersion { get; set; }
    public List<string>? Features { get; set; }
}

public static class OfflineLicenseCode
{
    private const string Prefix = "SDMLIC-";

    /// <summary>
    /// Envelope JSON is returned as it is; an SDMLIC- code is decoded to its envelope JSON.
    /// </summary>
    /// <exception cref="FormatException">The text is neither.</exception>
    public static string NormalizeToEnvelopeJson(string rawLicense)
    {
        var text = rawLicense.Trim();
        if (text.StartsWith('{'))
        {
            return text;
        }

        if (text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return Encoding.UTF8.GetString(Base64UrlCodec.Decode(text[Prefix.Length..]));
        }

        throw new FormatException("既不是完整注册码（SDMLIC-），也不是授权 JSON。");
    }
}
