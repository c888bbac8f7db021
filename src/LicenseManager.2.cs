namespace GalviVo.Licensing;

/// <summary>
/// UI-facing license states; NotActivated means no stored license exists.
/// </summary>
public enum LicenseUiState
{
    NotActivated,
    Active,
    Expired,
    Revoked,
    Suspended,
    Refunded,
    Inactive,
    Invalid
}

/// <summary>
/// Remote license operations; implementations report failures by throwing rather than by return
/// values.
/// </summary>
public interface ILicenseApi
{
    Task<LicenseTokenResponse> ActivatePersonalAsync(
        string email,
        string licenseKey,
        string deviceHash,
        string appVersion,
        CancellationToken cancellationToken = default);

    Task<LicenseTokenResponse> RefreshPersonalAsync(
        string signedToken,
        string deviceHash,
        string appVersion,
        CancellationToken cancellationToken = default);

    Task DeactivatePersonalAsync(
        string email,
        string licenseKey,
        string deviceHash,
        CancellationToken cancellationToken = default);
}

public interface ILicenseStore
{
    /// <summary>
    /// Returns null when nothing has been saved or after Delete.
    /// </summary>
    StoredLicenseState? Load();
    void Save(StoredLicenseState state);
    void Delete();
}

public interface IDeviceIdentity
{
    /// <summary>
    /// The device hash binds activation, refresh and deactivation to one machine, so it must be
    /// stable across runs.
    /// </summary>
    string GetDeviceHash();
}
