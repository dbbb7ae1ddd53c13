using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Plugin.Platform.Token.Models;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Token.Services;

/// <summary>
/// Keeps the protected runtime anchor: one file per licence and device, encrypted with AES-GCM, so
/// an edited, swapped or damaged anchor cannot be read back as valid.
/// </summary>
[Singleton]
internal sealed class LicenseRuntimeAnchorStore
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly IFileStorageService _fileStorageService;
    private readonly string _anchorDirectory;

    public LicenseRuntimeAnchorStore(IFileStorageService fileStorageService, IStoragePathService storagePathService)
    {
        _fileStorageService = fileStorageService;
        _anchorDirectory = storagePathService.GetApplicationStatePath("License", "RuntimeAnchors");
    }

    /// <summary>
    /// Stores the anchor as Base64 of nonce + tag + cipher text, under a fresh random nonce.
    /// </summary>
    public void Write(LicenseRuntimeAnchor anchor)
    {
        var plainText = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(anchor));
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipherText = new byte[plainText.Length];
        using (var aes = new AesGcm(DeriveKey(anchor.LicenseId, anchor.DeviceFingerprintHash), TagSize))
        {
            aes.Encrypt(nonce, plainText, cipherText, tag);
        }

        _fileStorageService.WriteAllTextAtomic(
            GetAnchorPath(anchor.LicenseId, anchor.DeviceFingerprintHash),
            Convert.ToBase64String([.. nonce, .. tag, .. cipherText]));
    }

    /// <summary>
    /// Missing when there is no anchor; Invalid, never an exception, when it does not decode,
    /// decrypt or parse.
    /// </summary>
    public LicenseRuntimeAnchorReadResult Read(string licenseId, string fingerprintHash)
    {
        var text = _fileStorageService.ReadAllText(GetAnchorPath(licenseId, fingerprintHash));
        if (string.IsNullOrWhiteSpace(text))
        {
            return LicenseRuntimeAnchorReadResult.Missing;
        }

        try
        {
            var data = Convert.FromBase64String(text.Trim());
            if (data.Length < NonceSize + TagSize)
            {
                return LicenseRuntimeAnchorReadResult.Invalid;
            }

            var plainText = new byte[data.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(DeriveKey(licenseId, fingerprintHash), TagSize))
            {
                aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plainText);
            }

            var anchor = JsonConvert.DeserializeObject<LicenseRuntimeAnchor>(Encoding.UTF8.GetString(plainText));
            return anchor == null
                ? LicenseRuntimeAnchorReadResult.Invalid
                : new LicenseRuntimeAnchorReadResult(LicenseRuntimeAnchorReadStatus.Valid, anchor);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
        {
            return LicenseRuntimeAnchorReadResult.Invalid;
        }
    }

    private static byte[] DeriveKey(string licenseId, string fingerprintHash)
    {
        // Prefixed so the key differs from the hash that names the file.
        return SHA256.HashData(Encoding.UTF8.GetBytes("runtime-anchor-key|" + licenseId + "|" + fingerprintHash));
    }

    private string GetAnchorPath(string licenseId, string fingerprintHash)
    {
        var pathFragment = LicenseRuntimeLedgerService.HashText(licenseId + "|" + fingerprintHash);
        return Path.Combine(_anchorDirectory, "runtime-anchor-" + pathFragment.Substring(0, 16) + ".dat");
    }
}
