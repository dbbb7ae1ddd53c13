// Stand-in for the host SDK's code helpers (SDM.Core.Security is not to be had here).
using System.Buffers.Text;
using System.Text;
using Newtonsoft.Json;

namespace SDM.Core.Security;

/// <summary>
/// The short code forms: activation codes (SDMA-) and usage codes (SDMU-).
/// </summary>
public static class ShortLicenseCodes
{
    public static bool IsActivationCode(string code) => code.Trim().StartsWith("SDMA-", StringComparison.OrdinalIgnoreCase);

    public static bool IsUsageCode(string code) => code.Trim().StartsWith("SDMU-", StringComparison.OrdinalIgnoreCase);

    public static string NormalizeUsageCode(string code) => code.Trim().ToUpperInvariant();
}

/// <summary>
/// Base64Url (RFC 4648 section 5), padding optional.
/// </summary>
public static class Base64UrlCodec
{
    /// <exception cref="FormatException">The text is not Base64Url.</exception>
    public static byte[] Decode(string text) => Base64Url.DecodeFromChars(text.Trim());

    public static T? DecodeJson<T>(string text) => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Decode(text)));
}
