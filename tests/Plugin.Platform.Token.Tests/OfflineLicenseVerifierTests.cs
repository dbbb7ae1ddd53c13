/*
 * Checks OfflineLicenseVerifier against the test public key: one envelope is accepted both as raw
 * JSON and as an SDMLIC- code, a payload swapped after signing is SignatureInvalid, and envelopes
 * with an unsupported version or algorithm, a missing or unknown field, or an undecodable code are
 * Corrupted.
 */
using System.Buffers.Text;
using System.Text;
using Newtonsoft.Json.Linq;
using Plugin.Platform.Token.Services;
using SDM.Core.Abstractions;

namespace Plugin.Platform.Token.Tests;

public class OfflineLicenseVerifierTests
{
    /// <summary>
    /// ToXmlString(false) hands over only the public parameters.
    /// </summary>
    private readonly OfflineLicenseVerifier _verifier = new(TestHost.TestKey.ToXmlString(false));

    [Fact]
    public void Verify_AcceptsCodeAndEnvelopeJson()
    {
        var envelope = TestHost.MakeEnvelope(payload => payload["maxAppRuntimeSeconds"] = 3600);
        // Built as OfflineLicenseCode reads it: the prefix, then unpadded Base64Url of the
        // envelope's UTF-8 bytes.
        var code = "SDMLIC-" + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(envelope));

        foreach (var raw in new[] { envelope, code })
        {
            var result = _verifier.Verify(raw);

            Assert.True(result.Success, result.Reason);
            Assert.Equal(LicenseType.Standard, result.License!.Type);
            Assert.Equal(3600, result.License.MaxAppRuntimeSeconds);
            // The expiry must come back with Kind Utc.
            Assert.Equal(DateTimeKind.Utc, result.License.ExpirationTime!.Value.Kind);
        }
    }

    [Fact]
    public void Verify_PayloadChangedAfterSigning_IsSignatureInvalid()
    {
        var signed = JObject.Parse(TestHost.MakeEnvelope());
        // The signature stays that of the first payload, while the payload comes from an envelope
        // with another customerName.
        signed["payload"] = JObject.Parse(TestHost.MakeEnvelope(payload => payload["customerName"] = "Someone Else"))["payload"];

        var result = _verifier.Verify(signed.ToString());

        Assert.Equal(LicenseAuthorizationStatus.SignatureInvalid, result.FailureStatus);
    }

    [Fact]
    public void Verify_UnsupportedEnvelopeOrIncompletePayload_IsCorrupted()
    {
        // The last entry has "*", which is not a Base64Url character, so decoding fails; that too
        // must come back as Corrupted, not as an exception.
        string[] envelopes =
        [
            TestHost.MakeEnvelope(version: 2),
            TestHost.MakeEnvelope(algorithm: "RSA_SHA1"),
            TestHost.MakeEnvelope(payload => payload.Remove("customerName")),
            TestHost.MakeEnvelope(payload => payload["edition"] = "Platinum"),
            "SDMLIC-not*base64"
        ];

        foreach (var envelope in envelopes)
        {
            var result = _verifier.Verify(envelope);

            Assert.False(result.Success);
            Assert.Equal(LicenseAuthorizationStatus.Corrupted, result.FailureStatus);
        }
    }
}
