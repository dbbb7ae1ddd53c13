/*
 * Checks an offline license string and turns it into a LicenseInfo. Verify first normalizes the
 * input to envelope JSON and checks the version and algorithm fields. It then verifies an RSA
 * SHA-256 PKCS#1 signature over the still-encoded payload text, and only after that decodes the
 * payload and validates its fields. Every expected failure comes back as a result with a status
 * and a message instead of an exception. The instance holds only the public key text, and each
 * verification builds and disposes its own RSA object.
 */
using System.Security.Cryptography;
using System.Text;
using SDM.Core.Abstractions;
using SDM.Core.License;
using SDM.Core.Security;
using SDM.Plugin.SDK.Registration;
using Newtonsoft.Json;
using Plugin.Platform.Token.Models;

namespace Plugin.Platform.Token.Services;

[Singleton]
internal sealed class OfflineLicenseVerifier
{
    /// <summary>
    /// Embedded RSA public key in .NET XML key format. It is used by the parameterless constructor,
    /// and whenever a supplied key is blank.
    /// </summary>
    private const string DefaultPublicKeyXml = "<RSAKeyValue><Modulus>4ItB8Pbg3k1Zby0EP4M1/c0/hWEMqzl2VqleURK0rCLx568NKYxRFmPYbG06eFbkDHVxZai+RNLSvqfAKzm1Cjj8VFVi/rBCkyY8vf4ZaFzrNtAMMbV6eOU9fBUFVMa0MKx10iQC2c1c+q4WxW7Eudl0kqL77azZGy6gxJEXiCyzvWusmgNyGnolLaOavMB9d7FaBVA39IYtGsomNwQ0VUqcez2wh1AZoYUcGzQeWXg3imuBV3ZpRfFwOcVndQEwHERaFMO/xkpRAPBPIgbTfWfRIz+n4pcjPqoNDxhdk2cp6Wg+RsEN9PV5QDLU3eBfsyne8UjZZO/uLSZOfWVzJw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    private readonly string _publicKeyXml;

    public OfflineLicenseVerifier()
        : this(DefaultPublicKeyXml)
    {
    }

    /// <summary>
    /// Lets another key be supplied. A null, empty or whitespace key falls back to the embedded
    /// default.
    /// </summary>
    internal OfflineLicenseVerifier(string publicKeyXml)
    {
        _publicKeyXml = string.IsNullOrWhiteSpace(publicKeyXml)
            ? DefaultPublicKeyXml
            : publicKeyXml;
    }

    /// <summary>
    /// 校验授权文件：JSON 外壳 -> RSA 签名 -> 载荷映射为授权信息。
    /// </summary>
    public OfflineLicenseVerificationResult Verify(string rawLicense)
    {
        // Null or whitespace input is reported as Missing, not Corrupted, and is echoed back
        // unchanged in RawLicense.
        if (string.IsNullOrWhiteSpace(rawLicense))
        {
            return Fail(LicenseAuthorizationStatus.Missing, "未找到授权文件或授权内容为空。", rawLicense);
        }

        try
        {
            // From here on, a FormatException, JsonException, CryptographicException or
            // ArgumentException becomes a failure result through the catch blocks below. Other
            // exception types propagate to the caller.
            var envelopeJson = OfflineLicenseCode.NormalizeToEnvelopeJson(rawLicense);
            var envelope = JsonConvert.DeserializeObject<OfflineLicenseEnvelope>(envelopeJson);

            // The deserializer returns null for a literal "null" document. That case, and any
            // envelope without a payload or signature, counts as incomplete.
            if (envelope == null ||
                string.IsNullOrWhiteSpace(envelope.Payload) ||
                string.IsNullOrWhiteSpace(envelope.Signature))
            {
                return Fail(LicenseAuthorizationStatus.Corrupted, "授权文件格式不完整。", rawLicense);
            }

            // Only envelope version 1 is accepted.
            if (envelope.Version != 1)
            {
                return Fail(LicenseAuthorizationStatus.Corrupted, $"不支持的授权文件版本：{envelope.Version}", rawLicense);
            }

            // The algorithm name is compared case-insensitively. A null Algorithm also fails, and
            // appears as empty text in the message.
            if (!string.Equals(envelope.Algorithm, "RSA_SHA256", StringComparison.OrdinalIgnoreCase))
            {
                return Fail(LicenseAuthorizationStatus.Corrupted, "不支持的授权签名算法：" + envelope.Algorithm, rawLicense);
            }

            // The signature is checked before the payload is decoded, so an altered payload never
            // reaches parsing. It covers the exact encoded payload text, so any re-encoding of
            // that text breaks verification.
            if (!VerifySignature(envelope.Payload, envelope.Signature))
            {
                return Fail(LicenseAuthorizationStatus.SignatureInvalid, "授权签名无效。", rawLicense);
            }

            // The payload is decoded only after the signature passes. A null decode result counts
            // as Corrupted.
            var payload = Base64UrlCodec.DecodeJson<OfflineLicensePayload>(envelope.Payload);
            if (payload == null)
            {
                return Fail(LicenseAuthorizationStatus.Corrupted, "授权载荷无法解析。", rawLicense);
            }

            // Field-level problems in a correctly signed payload are still reported as Corrupted,
            // with the specific reason.
            if (!TryCreateLicenseInfo(payload, out var license, out var mapReason))
            {
                return Fail(LicenseAuthorizationStatus.Corrupted, mapReason, rawLicense);
            }

            // On success FailureStatus keeps its default value and Reason stays empty.
            return new OfflineLicenseVerificationResult
            {
                Success = true,
                License = license,
                RawLicense = rawLicense
            };
        }
        catch (FormatException ex)
        {
            // Malformed encoded text, for example in the envelope or the signature, ends up here.
            return Fail(LicenseAuthorizationStatus.Corrupted, "授权编码无效：" + ex.Message, rawLicense);
        }
        catch (JsonException ex)
        {
            return Fail(LicenseAuthorizationStatus.Corrupted, "授权 JSON 无效：" + ex.Message, rawLicense);
        }
        catch (CryptographicException ex)
        {
            // Crypto errors, such as a malformed key or signature, are reported as
            // SignatureInvalid rather than Corrupted.
            return Fail(LicenseAuthorizationStatus.SignatureInvalid, "授权签名校验失败：" + ex.Message, rawLicense);
        }
        catch (ArgumentException ex)
        {
            // ArgumentNullException derives from ArgumentException, so null arguments raised by
            // the calls above are also caught here.
            return Fail(LicenseAuthorizationStatus.Corrupted, "授权解析失败：" + ex.Message, rawLicense);
        }
    }

    private bool VerifySignature(string payload, string signature)
    {
        // A new RSA instance per call, disposed when the method returns, so concurrent calls share
        // no key object.
        using var rsa = RSA.Create();
        rsa.FromXmlString(_publicKeyXml);

        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        var signatureBytes = Base64UrlCodec.Decode(signature);
        // PKCS#1 v1.5 padding with SHA-256 is the pairing the envelope's "RSA_SHA256" value is
        // checked against.
        return rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Checks the required fields in a fixed order and returns the first problem found. On failure
    /// license stays null.
    /// </summary>
    private static bool TryCreateLicenseInfo(OfflineLicensePayload payload, out LicenseInfo? license, out string reason)
    {
        license = null;
        reason = string.Empty;

        if (string.IsNullOrWhiteSpace(payload.LicenseId))
        {
            reason = "授权载荷缺少 licenseId。";
            return false;
        }

        if (string.IsNullOrWhiteSpace(payload.CustomerName))
        {
            reason = "授权载荷缺少 customerName。";
            return false;
        }

        if (string.IsNullOrWhiteSpace(payload.Edition))
        {
            reason = "授权载荷缺少 edition。";
            return false;
        }

        if (!TryMapLicenseType(payload.Edition, out var licenseType))
        {
            reason = "不支持的授权版本：" + payload.Edition;
            return false;
        }

        // The default DateTime value, DateTime.MinValue, is treated as an absent timestamp.
        if (payload.IssuedAtUtc == default)
        {
            reason = "授权载荷缺少 issuedAtUtc。";
            return false;
        }

        if (payload.NotBeforeUtc == default)
        {
            reason = "授权载荷缺少 notBeforeUtc。";
            return false;
        }

        // This pattern is false for null, so an absent limit passes and is copied through as null.
        // Zero is accepted.
        if (payload.MaxAppRuntimeSeconds is < 0)
        {
            reason = "软件累计运行时长上限不能小于 0。";
            return false;
        }

        // ActivationTime is the current UTC time at the moment of verification, not a value from
        // the payload, so each Verify call produces a new one. A policy version of zero or less
        // becomes 1. Features are trimmed, blanks are dropped, and duplicates are removed ignoring
        // case, keeping the first spelling. For example, [" A", "a", ""] becomes ["A"].
        license = new LicenseInfo
        {
            LicenseId = payload.LicenseId.Trim(),
            Type = licenseType,
            CustomerName = payload.CustomerName.Trim(),
            ActivationTime = DateTime.UtcNow,
            IssuedAtUtc = ToUtc(payload.IssuedAtUtc),
            NotBeforeUtc = ToUtc(payload.NotBeforeUtc),
            ExpirationTime = payload.ExpiresAtUtc.HasValue ? ToUtc(payload.ExpiresAtUtc.Value) : null,
            MaxAppRuntimeSeconds = payload.MaxAppRuntimeSeconds,
            HardwareBinding = payload.HardwareBinding,
            FingerprintPolicyVersion = payload.FingerprintPolicyVersion <= 0 ? 1 : payload.FingerprintPolicyVersion,
            Features = (payload.Features ?? new List<string>())
                .Where(feature => !string.IsNullOrWhiteSpace(feature))
                .Select(feature => feature.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };

        return true;
    }

    private static bool TryMapLicenseType(string edition, out LicenseType type)
    {
        // The edition is trimmed and matched case-insensitively, so " standard " maps to Standard.
        // Enum.TryParse also accepts numeric text such as "0".
        if (Enum.TryParse(edition.Trim(), ignoreCase: true, out type))
        {
            return true;
        }

        // The out value must be assigned, but callers ignore it when the method returns false.
        type = LicenseType.Standard;
        return false;
    }

    /// <summary>
    /// Unspecified times are relabeled as UTC without shifting the clock value, so an unspecified
    /// 08:00 becomes 08:00 UTC. Local times are converted.
    /// </summary>
    private static DateTime ToUtc(DateTime value)
    {
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// Builds a failed result, leaving License null.
    /// </summary>
    private static OfflineLicenseVerificationResult Fail(
        LicenseAuthorizationStatus status,
        string reason,
        string rawLicense)
    {
        return new OfflineLicenseVerificationResult
        {
            Success = false,
            FailureStatus = status,
            Reason = reason,
            RawLicense = rawLicense
        };
    }
}
