using System.Security.Cryptography;
using System.Text;
using L4D2AntiCheat.Client.Api.Services.Contracts;
using Microsoft.Win32;

namespace L4D2AntiCheat.Client.Api.Services;

/// <summary>
/// The device id is the SHA-256 of the Windows installation's MachineGuid, so the raw value never
/// leaves the machine.
/// </summary>
public sealed class DeviceIdProvider : IDeviceIdProvider
{
    public string GetDeviceId()
    {
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machineGuid = key?.GetValue("MachineGuid") as string
            ?? throw new InvalidOperationException("MachineGuid is not set.");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid)));
    }
}
