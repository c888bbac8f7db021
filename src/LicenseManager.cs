/*
 * Handles the license lifecycle on this device. Activation sends the email, key and device hash to
 * the API, verifies the returned signed token and saves it with the device hash, the last four key
 * characters and a server status. ReadLocalState and RefreshOnlineAsync both reload that saved
 * state and re-verify the token. Both then require the token's device hash, the saved hash and the
 * current machine's hash to agree before reporting anything else. Refresh calls the server only
 * when forced, when no validation happened in the last 24 hours, or when expiry is within seven
 * days; on network failure it falls back to the locally derived state. Outcomes come back as
 * LicenseSnapshot values with a UI state and an error code, though activation and deactivation can
 * also throw.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GalviVo.Licensing;

public sealed class LicenseManager : IDisposable
{
    /// <summary>
    /// Both this interval and RefreshBeforeExpiry must be satisfied for RefreshOnlineAsync to skip
    /// the server call; failing either one triggers a request.
    /// </summary>
    private static readonly TimeSpan OnlineRefreshInterval = TimeSpan.FromHours(24);
    private static readonly TimeSpan RefreshBeforeExpiry = TimeSpan.FromDays(7);
    private readonly ILicenseApi _api;
    private readonly ILicenseStore _store;
    private readonly IDeviceIdentity _deviceIdentity;
    private readonly OfflineLicenseTokenValidator _tokenValidator;
    /// <summary>
    /// The clock is read at each decision point rather than once, so an injected clock controls
    /// both the expiry checks and the 24-hour refresh gate.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly string _appVersion;

    public LicenseManager(
        ILicenseApi api,
        ILicenseStore store,
        IDeviceIdentity deviceIdentity,
        OfflineLicenseTokenValidator tokenValidator,
        Func<DateTimeOffset>? utcNow = null,
        string? appVersion = null)
    {
        _api = api;
        _store = store;
        _deviceIdentity = deviceIdentity;
        _tokenValidator = tokenValidator;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        // Uses the argument, else the assembly version, else a fixed literal; the value is sent
        // with activation and refresh requests but not with deactivation.
        _appVersion = appVersion ?? typeof(LicenseManager).Assembly.GetName().Version?.ToString() ?? "1.0.1";
    }

    /// <summary>
    /// Wires the concrete collaborators used in production; the clock and app version take the
    /// constructor defaults.
    /// </summary>
    public static LicenseManager CreateDefault() => new(
        new SupabaseLicenseApiClient(null),
        new DpapiLicenseStore(null),
        new MachineGuidDeviceIdentity(),
        OfflineLicenseTokenValidator.CreateProduction());

    public LicenseSnapshot ReadLocalState()
    {
        StoredLicenseState? state;
        // Only the listed exception kinds become an Invalid snapshot with HasLocalLicense false;
        // any other exception type propagates to the caller.
        try { state = _store.Load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or Win32Exception or InvalidDataException)
        { return new LicenseSnapshot { State = LicenseUiState.Invalid, ErrorCode = "license_store_unavailable" }; }

        if (state is null) return NotActivated();
        try
        {
            var deviceHash = _deviceIdentity.GetDeviceHash();
            // Copying the saved state to another machine fails here, because the current hash then
            // differs from both the claim and the saved hash, giving device_binding_mismatch. The
            // third Verify argument is true for stored tokens and false for server replies.
            var claims = _tokenValidator.Verify(state.LicenseToken, _utcNow(), true);
            if (claims.LicenseType != "personal" || claims.DeviceHash != deviceHash || state.DeviceHash != deviceHash)
                return Snapshot(state, claims, LicenseUiState.Invalid, false, "device_binding_mismatch");
            // A saved server status overrides token validity, so a revoked token that has not
            // expired still reports Revoked, with the raw saved status as the error code.
            var serverState = MapServerState(state.LastKnownServerStatus);
            if (serverState is LicenseUiState.Revoked or LicenseUiState.Suspended or LicenseUiState.Refunded or LicenseUiState.Inactive)
                return Snapshot(state, claims, serverState, false, state.LastKnownServerStatus);
            // Expiry is inclusive: a token whose ExpiresAtUtc equals now is reported Expired.
            var status = claims.ExpiresAtUtc <= _utcNow() ? LicenseUiState.Expired : LicenseUiState.Active;
            return Snapshot(state, claims, status, false, status == LicenseUiState.Expired ? "token_expired" : null);
        }
        catch (LicenseTokenException ex) { return new LicenseSnapshot { State = LicenseUiState.Invalid, HasLocalLicense = true, ErrorCode = ex.Code }; }
        catch (InvalidOperationException) { return new LicenseSnapshot { State = LicenseUiState.Invalid, HasLocalLicense = true, ErrorCode = "device_identity_unavailable" }; }
    }

    public async Task<LicenseSnapshot> ActivatePersonalAsync(string email, string licenseKey, CancellationToken cancellationToken = default)
    {
        // The email is trimmed and lowercased before sending, and the claim email is later
        // compared case-insensitively with this normalized value.
        var normalizedEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
        var suppliedKey = (licenseKey ?? string.Empty).Trim();
        if (normalizedEmail.Length == 0 || suppliedKey.Length == 0)
            return new LicenseSnapshot { State = LicenseUiState.NotActivated, ErrorCode = "license_email_and_key_required" };

        var deviceHash = _deviceIdentity.GetDeviceHash();
        var response = await _api.ActivatePersonalAsync(normalizedEmail, suppliedKey, deviceHash, _appVersion, cancellationToken);
        // A verification failure of the server reply propagates as an exception rather than a
        // snapshot, and nothing is saved.
        var claims = _tokenValidator.Verify(response.LicenseToken, _utcNow(), false);
        if (response.LicenseType != "personal" || claims.LicenseType != "personal" || claims.DeviceHash != deviceHash ||
            !string.Equals(claims.CustomerEmail, normalizedEmail, StringComparison.OrdinalIgnoreCase))
            throw new LicenseTokenException("invalid_activation_response");

        // Hyphens and spaces are removed after uppercasing, so "abcd-1234 wxyz" becomes
        // "ABCD1234WXYZ" and LastFour is "WXYZ"; deactivation repeats this same compaction to
        // compare keys.
        var compact = suppliedKey.ToUpperInvariant().Replace("-", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal);
        if (compact.Length < 4) throw new LicenseTokenException("invalid_activation_response");
        // The new state starts as "active" with now as the last online validation, so a refresh
        // within 24 hours skips the server unless expiry is seven days away or less.
        var state = new StoredLicenseState
        {
            LicenseToken = response.LicenseToken,
            DeviceHash = deviceHash,
            LastFour = compact[^4..],
            LastKnownServerStatus = "active",
            LastOnlineValidationUtc = _utcNow()
        };
        _store.Save(state);
        // Idempotent true yields license_activation_existing; false or null yields
        // license_activation_success.
        return Snapshot(state, claims, LicenseUiState.Active, false,
            response.Idempotent == true ? "license_activation_existing" : "license_activation_success");
    }

    public async Task<LicenseSnapshot> RefreshOnlineAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        StoredLicenseState? state;
        try { state = _store.Load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or Win32Exception or InvalidDataException)
        { return new LicenseSnapshot { State = LicenseUiState.Invalid, ErrorCode = "license_store_unavailable" }; }
        if (state is null) return NotActivated();

        OfflineLicenseClaims claims;
        string deviceHash;
        try
        {
            deviceHash = _deviceIdentity.GetDeviceHash();
            claims = _tokenValidator.Verify(state.LicenseToken, _utcNow(), true);
            if (claims.LicenseType != "personal" || claims.DeviceHash != deviceHash || state.DeviceHash != deviceHash)
                return Snapshot(state, claims, LicenseUiState.Invalid, false, "device_binding_mismatch");
        }
        catch (LicenseTokenException ex) { return new LicenseSnapshot { State = LicenseUiState.Invalid, HasLocalLicense = true, ErrorCode = ex.Code }; }
        catch (InvalidOperationException) { return new LicenseSnapshot { State = LicenseUiState.Invalid, HasLocalLicense = true, ErrorCode = "device_identity_unavailable" }; }

        var now = _utcNow();
        // Example: last validated 10 hours ago with expiry 30 days away skips the server and
        // returns LocalState. With expiry 5 days away, or a null LastOnlineValidationUtc, the
        // server is called.
        if (!force && state.LastOnlineValidationUtc is { } last && now - last < OnlineRefreshInterval && claims.ExpiresAtUtc - now > RefreshBeforeExpiry)
            return Snapshot(state, claims, LocalState(state, claims, now), false, null);

        try
        {
            var response = await _api.RefreshPersonalAsync(state.LicenseToken, deviceHash, _appVersion, cancellationToken);
            var refreshedClaims = _tokenValidator.Verify(response.LicenseToken, _utcNow(), false);
            // A refreshed token must keep the stored license id, device hash and customer email.
            // Any mismatch reports Invalid without saving, so the old token stays stored.
            if (response.LicenseType != "personal" || refreshedClaims.LicenseType != "personal" ||
                refreshedClaims.LicenseId != claims.LicenseId || refreshedClaims.DeviceHash != deviceHash ||
                !string.Equals(refreshedClaims.CustomerEmail, claims.CustomerEmail, StringComparison.OrdinalIgnoreCase))
                return Snapshot(state, claims, LicenseUiState.Invalid, false, "invalid_refresh_response");
            // Success replaces the token and resets any previously saved negative status to
            // "active".
            state.LicenseToken = response.LicenseToken;
            state.LastKnownServerStatus = "active";
            state.LastOnlineValidationUtc = _utcNow();
            _store.Save(state);
            return Snapshot(state, refreshedClaims, LicenseUiState.Active, false, "license_refresh_success");
        }
        catch (LicenseApiException ex)
        {
            // Revoked, suspended, refunded and not-active codes are saved with a fresh timestamp,
            // so ReadLocalState and later offline fallbacks keep reporting that state without
            // network access.
            var status = MapApiCode(ex.Code);
            if (status is LicenseUiState.Revoked or LicenseUiState.Suspended or LicenseUiState.Refunded or LicenseUiState.Inactive)
            {
                state.LastKnownServerStatus = ex.Code;
                state.LastOnlineValidationUtc = _utcNow();
                _store.Save(state);
                return Snapshot(state, claims, status, false, ex.Code);
            }
            // Network-type codes, HttpRequestException and cancellations not requested through the
            // caller's token keep the local state and set IsOffline. Other API codes keep the
            // local state but report the code without the offline flag. A cancellation requested
            // by the caller propagates.
            if (IsNetworkError(ex.Code))
            {
                return Snapshot(state, claims, LocalState(state, claims, _utcNow()), true, "license_offline_status");
            }
            return Snapshot(state, claims, LocalState(state, claims, _utcNow()), false, ex.Code);
        }
        catch (HttpRequestException) { return Snapshot(state, claims, LocalState(state, claims, _utcNow()), true, "license_offline_status"); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        { return Snapshot(state, claims, LocalState(state, claims, _utcNow()), true, "license_offline_status"); }
    }

    /// <summary>
    /// Store, device-identity and verification failures are not caught here. A blank or mismatching
    /// key throws LicenseApiException with status 400 before any server call.
    /// </summary>
    public async Task<LicenseSnapshot> DeactivateThisDeviceAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var state = _store.Load();
        if (state is null) return NotActivated();
        var supplied = (licenseKey ?? string.Empty).Trim();
        if (supplied.Length == 0) throw new LicenseApiException("license_key_required", 400);
        var compact = supplied.ToUpperInvariant().Replace("-", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal);
        // Only the last four compacted characters are checked locally: "wxyz 1234-abcd" compacts
        // to "WXYZ1234ABCD" and must match a saved "ABCD". The trimmed key as typed is what gets
        // sent to the server.
        if (compact.Length < 4 || compact[^4..] != state.LastFour)
            throw new LicenseApiException("invalid_credentials", 400);
        var deviceHash = _deviceIdentity.GetDeviceHash();
        var claims = _tokenValidator.Verify(state.LicenseToken, _utcNow(), true);
        if (claims.LicenseType != "personal" || claims.DeviceHash != deviceHash || state.DeviceHash != deviceHash)
            return Snapshot(state, claims, LicenseUiState.Invalid, false, "device_binding_mismatch");
        // Local state is deleted only after the server call returns; if the call throws, the saved
        // license remains.
        await _api.DeactivatePersonalAsync(claims.CustomerEmail, supplied, deviceHash, cancellationToken);
        _store.Delete();
        return new LicenseSnapshot { State = LicenseUiState.NotActivated, ErrorCode = "license_deactivation_success" };
    }

    /// <summary>
    /// HasLocalLicense is always true here. The reported state comes from the status argument,
    /// while the email, type and expiry come from the claims.
    /// </summary>
    private LicenseSnapshot Snapshot(
        StoredLicenseState state,
        OfflineLicenseClaims claims,
        LicenseUiState status,
        bool offline,
        string? errorCode) => new()
        {
            State = status,
            HasLocalLicense = true,
            LicenseType = claims.LicenseType,
            CustomerEmail = claims.CustomerEmail,
            LastFour = state.LastFour,
            ExpiresAtUtc = claims.ExpiresAtUtc,
            LastOnlineValidationUtc = state.LastOnlineValidationUtc,
            IsOffline = offline,
            ErrorCode = errorCode
        };

    private static LicenseSnapshot NotActivated(string? errorCode = null) => new()
    { State = LicenseUiState.NotActivated, HasLocalLicense = false, ErrorCode = errorCode };

    /// <summary>
    /// Used by the skip-refresh path and the failure fallbacks: a saved negative status wins,
    /// otherwise the token expiry alone decides between Expired and Active.
    /// </summary>
    private static LicenseUiState LocalState(StoredLicenseState state, OfflineLicenseClaims claims, DateTimeOffset now)
    {
        var serverState = MapServerState(state.LastKnownServerStatus);
        if (serverState is LicenseUiState.Revoked or LicenseUiState.Suspended or LicenseUiState.Refunded or LicenseUiState.Inactive)
            return serverState;
        return claims.ExpiresAtUtc <= now ? LicenseUiState.Expired : LicenseUiState.Active;
    }

    /// <summary>
    /// Accepts both API codes and bare status words, since LastKnownServerStatus holds either
    /// "active" or an API code saved after a refresh failure. Any unmatched value, including
    /// "active", maps to Active.
    /// </summary>
    private static LicenseUiState MapServerState(string status) => status switch
    {
        "license_revoked" or "revoked" => LicenseUiState.Revoked,
        "license_suspended" or "suspended" => LicenseUiState.Suspended,
        "license_refunded" or "refunded" => LicenseUiState.Refunded,
        "license_not_active" => LicenseUiState.Inactive,
        _ => LicenseUiState.Active
    };

    /// <summary>
    /// Unlike MapServerState, unmatched codes map to Invalid, which RefreshOnlineAsync passes on to
    /// the network-error check instead of saving.
    /// </summary>
    private static LicenseUiState MapApiCode(string code) => code switch
    {
        "license_revoked" => LicenseUiState.Revoked,
        "license_suspended" => LicenseUiState.Suspended,
        "license_refunded" => LicenseUiState.Refunded,
        "license_not_active" => LicenseUiState.Inactive,
        _ => LicenseUiState.Invalid
    };
    private static bool IsNetworkError(string code) => code is "network_unavailable" or "network_timeout" or "response_unavailable";
    /// <summary>
    /// The API is disposed only if its runtime type is disposable; the store and device identity
    /// are never disposed here.
    /// </summary>
    public void Dispose() { (_api as IDisposable)?.Dispose(); _tokenValidator.Dispose(); }
}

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

/// <summary>
/// RefreshOnlineAsync, ReadLocalState and DeactivateThisDeviceAsync each treat a null Load result
/// as NotActivated.
/// </summary>
public interface ILicenseStore
{
    StoredLicenseState? Load();
    void Save(StoredLicenseState state);
    void Delete();
}

public interface IDeviceIdentity
{
    string GetDeviceHash();
}
