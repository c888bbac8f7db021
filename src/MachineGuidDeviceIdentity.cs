using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GalviVo.Licensing;

/// <summary>
/// Derives the device hash from the Windows installation's MachineGuid, which stays the same
/// across runs and user accounts.
/// </summary>
public sealed class MachineGuidDeviceIdentity : IDeviceIdentity
{
    public string GetDeviceHash()
    {
        var machineGuid = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        if (string.IsNullOrWhiteSpace(machineGuid))
            throw new InvalidOperationException("The machine GUID is unavailable.");
        // Only a hash leaves the machine, never the GUID itself.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid)));
    }
}
