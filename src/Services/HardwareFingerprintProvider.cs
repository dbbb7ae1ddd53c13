using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Plugin.Platform.Token.Models;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Token.Services;

/// <summary>
/// Captures this machine's hardware fingerprint and scores a licence's hardware binding against it.
/// </summary>
[Singleton]
internal sealed class HardwareFingerprintProvider
{
    private const string MachineIdPath = "/etc/machine-id";

    /// <summary>
    /// Each component is kept only as its SHA-256 hex; empty components are left out. The same
    /// machine gives the same result on every capture.
    /// </summary>
    public HardwareFingerprintSnapshot Capture()
    {
        var components = new Dictionary<string, string>(StringComparer.Ordinal);
        AddComponent(components, "machineName", Environment.MachineName);
        AddComponent(components, "machineId", File.Exists(MachineIdPath) ? File.ReadAllText(MachineIdPath).Trim() : string.Empty);
        AddComponent(components, "cpu", Environment.ProcessorCount + "|" + RuntimeInformation.ProcessArchitecture);
        AddComponent(components, "mac", string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
            .Where(networkInterface => networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(networkInterface => networkInterface.GetPhysicalAddress().ToString())
            .Where(address => address.Length > 0)
            .Order(StringComparer.Ordinal)));

        var fingerprintHash = LicenseRuntimeLedgerService.HashText(string.Join("|", components
            .OrderBy(component => component.Key, StringComparer.Ordinal)
            .Select(component => component.Key + "=" + component.Value)));
        return new HardwareFingerprintSnapshot
        {
            // A short readable form of the fingerprint hash, such as 1A2B-3C4D-5E6F-7A8B.
            DeviceId = string.Join("-", fingerprintHash[..16].Chunk(4).Select(part => new string(part))),
            FingerprintHash = fingerprintHash,
            Components = components
        };
    }

    /// <summary>
    /// One point for each binding component whose hash equals this machine's; no binding passes.
    /// </summary>
    public static HardwareMatchResult Match(HardwareFingerprintSnapshot snapshot, HardwareBinding? binding)
    {
        if (binding == null)
        {
            return new HardwareMatchResult(true, 0, 0, "授权未绑定硬件。");
        }

        var score = binding.Components.Count(component =>
            snapshot.Components.TryGetValue(component.Key, out var hash) &&
            string.Equals(hash, component.Value, StringComparison.OrdinalIgnoreCase));
        return score >= binding.MinimumScore
            ? new HardwareMatchResult(true, score, binding.MinimumScore, "硬件指纹匹配。")
            : new HardwareMatchResult(false, score, binding.MinimumScore, $"硬件指纹不匹配：匹配得分 {score}，最低要求 {binding.MinimumScore}。");
    }

    private static void AddComponent(Dictionary<string, string> components, string name, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            components[name] = LicenseRuntimeLedgerService.HashText(value);
        }
    }
}
