// Stand-in for the Windows registry (Microsoft.Win32.Registry), compiled when not building on
// Windows. It answers the one value the library reads, the machine GUID, from this machine's
// /etc/machine-id, and defaultValue for anything else.
namespace Microsoft.Win32;

public static class Registry
{
    private const string MachineIdPath = "/etc/machine-id";

    public static object? GetValue(string keyName, string? valueName, object? defaultValue)
    {
        if (!string.Equals(keyName, @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(valueName, "MachineGuid", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(MachineIdPath))
            return defaultValue;
        return File.ReadAllText(MachineIdPath).Trim();
    }
}
