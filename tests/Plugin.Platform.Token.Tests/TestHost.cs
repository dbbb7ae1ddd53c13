/*
 * Assembles the token module over real file storage in a temporary state folder, and mints licence
 * codes signed with a key generated once per test process. Tests build a host, drive
 * DefaultTokenService through Service, and inspect the files it writes by folder name. Passing an
 * existing folder to the constructor reopens that state as a restart would.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Plugin.Platform.Token.Services;
using Prism.Events;
using Prism.Ioc;
using SDM.Core.Abstractions;

namespace Plugin.Platform.Token.Tests;

/// <summary>
/// Builds the container as the host does, in a fresh state folder, with the verifier swapped for
/// one holding a key made in memory for this test run.
/// </summary>
internal sealed class TestHost : IDisposable
{
    /// <summary>
    /// Static, so every host and every code made in the process share one key pair.
    /// </summary>
    public static readonly RSA TestKey = RSA.Create(2048);

    private readonly DependencyInjectionContainer _container = new();

    public TestHost(string? stateFolder = null)
    {
        StateFolder = stateFolder ?? Directory.CreateTempSubdirectory("token-tests-").FullName;
        _container.RegisterInstance(typeof(ILogService), new ConsoleLogService());
        _container.RegisterInstance(typeof(IFileStorageService), new FileStorageService());
        _container.RegisterInstance(typeof(IStoragePathService), new StoragePathService(StateFolder));
        _container.RegisterInstance(typeof(IEventAggregator), Events);
        var module = new TokenModule();
        module.RegisterTypes(_container);
        // Only the public half is exported. Placed after RegisterTypes and before OnInitialized so
        // that initialization runs with this verifier.
        _container.RegisterInstance(typeof(OfflineLicenseVerifier), new OfflineLicenseVerifier(TestKey.ToXmlString(false)));
        module.OnInitialized(_container);
    }

    public string StateFolder { get; }

    public EventAggregator Events { get; } = new();

    public DefaultTokenService Service => Resolve<DefaultTokenService>();

    public string LicensePath => Path.Combine(StateFolder, "License", "license.dat");

    public T Resolve<T>() => (T)_container.Resolve(typeof(T));

    /// <summary>
    /// Single throws unless the folder holds exactly one file, so callers rely on one ledger or
    /// anchor file per activation.
    /// </summary>
    public string SingleFile(string folder) => Directory.GetFiles(Path.Combine(StateFolder, "License", folder)).Single();

    /// <summary>
    /// Stops the service as the host does; the state folder stays for a restart.
    /// </summary>
    public void Dispose() => Service.Dispose();

    /// <summary>
    /// A valid payload, changed by <paramref name="edit"/>, signed into envelope JSON.
    /// </summary>
    public static string MakeEnvelope(Action<JObject>? edit = null, RSA? key = null, int version = 1, string algorithm = "RSA_SHA256")
    {
        var now = DateTime.UtcNow;
        var payload = new JObject
        {
            ["licenseId"] = "LIC-" + Guid.NewGuid().ToString("N"),
            ["customerName"] = "Test Customer",
            ["edition"] = "Standard",
            ["issuedAtUtc"] = now.AddDays(-1),
            ["notBeforeUtc"] = now.AddDays(-1),
            ["expiresAtUtc"] = now.AddDays(30),
            ["features"] = new JArray("reports", "export")
        };
        // The edit runs before encoding, so changed fields are still covered by a valid signature.
        edit?.Invoke(payload);
        var encodedPayload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToString()));
        // The signature covers the UTF-8 bytes of the base64url payload text, not the raw JSON.
        // Passing another key yields a well-formed envelope whose signature the test public key
        // does not match.
        var signature = (key ?? TestKey).SignData(Encoding.UTF8.GetBytes(encodedPayload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new JObject
        {
            ["version"] = version,
            ["algorithm"] = algorithm,
            ["payload"] = encodedPayload,
            ["signature"] = Base64Url.EncodeToString(signature)
        }.ToString();
    }

    /// <summary>
    /// Version and algorithm are always the defaults here.
    /// </summary>
    public static string MakeCode(Action<JObject>? edit = null, RSA? key = null) =>
        "SDMLIC-" + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(MakeEnvelope(edit, key)));
}
