/*
 * Checks DpapiLicenseStore against a file in a fresh temporary folder. A full state must survive
 * Save and Load, the sealed bytes must not show the token, and Load must return null after Delete.
 * A flipped byte or a state without a token must make Load throw. Each test instance gets its own
 * folder, and Dispose deletes it with everything in it.
 */
using System.Security.Cryptography;

namespace GalviVo.Licensing.Tests;

public sealed class DpapiLicenseStoreTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
    private readonly string _path;
    private readonly DpapiLicenseStore _store;

    public DpapiLicenseStoreTests()
    {
        // The extra nested folder does not exist yet, so Save must create missing directories
        // before it writes.
        _path = Path.Combine(_folder.FullName, "nested", "license.dat");
        _store = new DpapiLicenseStore(_path);
    }

    public void Dispose() => _folder.Delete(recursive: true);

    [Fact]
    public void Saves_loads_and_deletes_the_state()
    {
        var online = new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
        _store.Save(new StoredLicenseState { LicenseToken = "a.b.c", DeviceHash = "hash", LastFour = "WXYZ", LastKnownServerStatus = "license_revoked", LastOnlineValidationUtc = online });

        var loaded = _store.Load()!;
        Assert.Equal(("a.b.c", "hash", "WXYZ", "license_revoked", online),
            (loaded.LicenseToken, loaded.DeviceHash, loaded.LastFour, loaded.LastKnownServerStatus, loaded.LastOnlineValidationUtc));
        Assert.DoesNotContain("a.b.c", File.ReadAllText(_path));

        _store.Delete();
        Assert.Null(_store.Load());
    }

    [Fact]
    public void An_altered_or_tokenless_file_is_refused()
    {
        _store.Save(new StoredLicenseState { LicenseToken = "a.b.c" });
        var sealedData = File.ReadAllBytes(_path);
        // Flipping one bit of the last byte alters the sealed content, so unsealing fails before
        // any JSON is read.
        sealedData[^1] ^= 1;
        File.WriteAllBytes(_path, sealedData);
        Assert.ThrowsAny<CryptographicException>(() => _store.Load());

        _store.Save(new StoredLicenseState());
        Assert.Throws<InvalidDataException>(() => _store.Load());
    }
}
