using System.Security.Cryptography;
using System.Text.Json;

namespace GalviVo.Licensing;

/// <summary>
/// Keeps the activation in one file sealed with DPAPI for the current user, so a copy of the
/// file is unreadable to other accounts and machines.
/// </summary>
public sealed class DpapiLicenseStore : ILicenseStore
{
    private readonly string _filePath;

    public DpapiLicenseStore(string? filePath)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalviVo.Licensing",
            "license.dat");
    }

    public StoredLicenseState? Load()
    {
        if (!File.Exists(_filePath)) return null;
        // CryptographicException from unsealing passes through; the manager treats it like an
        // unreadable store.
        var json = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), null, DataProtectionScope.CurrentUser);
        StoredLicenseState? state;
        try { state = JsonSerializer.Deserialize<StoredLicenseState>(json); }
        catch (JsonException ex) { throw new InvalidDataException("The stored license state is unreadable.", ex); }
        if (string.IsNullOrWhiteSpace(state?.LicenseToken))
            throw new InvalidDataException("The stored license state holds no token.");
        return state;
    }

    public void Save(StoredLicenseState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
        var json = JsonSerializer.SerializeToUtf8Bytes(state);
        File.WriteAllBytes(_filePath, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
    }

    public void Delete() => File.Delete(_filePath);
}
