/*
 * Drives LicenseManager through activation, local status, online refresh and deactivation. A
 * TestServer supplies the HTTP replies and the signing key, the DpapiLicenseStore sits in a
 * temporary folder per test, the machine identity is real and the clock is fixed at Now. Helpers
 * mint signed tokens and write stored states directly, so a test sets up the state it needs before
 * calling the manager. Assertions check the returned snapshot and also, through TestServer.Calls
 * and the store, whether a request went out and what was kept.
 */
using System.Net;

namespace GalviVo.Licensing.Tests;

/// <summary>
/// Each job through LicenseManager joined as CreateDefault joins it, with the server, the store
/// file, the token key and the clock the test's own.
/// </summary>
public sealed class LicenseManagerTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly TestServer _server = new();
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
    private readonly DpapiLicenseStore _store;
    /// <summary>
    /// This is the real hash for this machine, so tokens from Token match it unless a test passes
    /// another device hash.
    /// </summary>
    private readonly string _deviceHash = new MachineGuidDeviceIdentity().GetDeviceHash();
    private readonly LicenseManager _manager;

    public LicenseManagerTests()
    {
        _store = new DpapiLicenseStore(Path.Combine(_folder.FullName, "license.dat"));
        // The clock delegate returns Now on every call, which makes the expiry and refresh-window
        // cases exact.
        _manager = new LicenseManager(_server.CreateClient(), _store, new MachineGuidDeviceIdentity(), _server.CreateValidator(), () => Now);
    }

    public void Dispose()
    {
        _manager.Dispose();
        _server.Dispose();
        _folder.Delete(recursive: true);
    }

    private string Token(DateTimeOffset expiresAtUtc, string? deviceHash = null, string licenseId = "lic-1") =>
        _server.Token(deviceHash ?? _deviceHash, expiresAtUtc, licenseId);

    /// <summary>
    /// The state is written as if an online check had already happened. LastFour "WXYZ" matches the
    /// key "abcd-1234-wxyz" used in the jobs below, and serverStatus is the last verdict the server
    /// gave.
    /// </summary>
    private void Store(string token, string serverStatus = "active", DateTimeOffset? lastOnline = null) =>
        _store.Save(new StoredLicenseState
        {
            LicenseToken = token,
            DeviceHash = _deviceHash,
            LastFour = "WXYZ",
            LastKnownServerStatus = serverStatus,
            LastOnlineValidationUtc = lastOnline
        });

    [Fact]
    public void Default_wiring_reads_no_licence_and_trusts_only_the_release_key()
    {
        // This uses the default store location for the current user, so it expects no licence to
        // be saved there.
        using var manager = LicenseManager.CreateDefault();
        Assert.Equal(LicenseUiState.NotActivated, manager.ReadLocalState().State);

        using var production = OfflineLicenseTokenValidator.CreateProduction();
        // A token signed by the test key must be refused by the built-in production key.
        var ex = Assert.Throws<LicenseTokenException>(() => production.Verify(Token(Now.AddDays(30)), Now, false));
        Assert.Equal("token_signature_invalid", ex.Code);
    }

    [Fact]
    public async Task Activation_saves_the_state_and_reads_back_active()
    {
        _server.Respond = () => TestServer.TokenReply(Token(Now.AddDays(30)));
        // The email is padded and capitalised here, and the local read below expects it back
        // trimmed and lower-cased.
        var activated = await _manager.ActivatePersonalAsync(" User@Example.com ", "abcd-1234-wxyz");
        Assert.Equal((LicenseUiState.Active, "license_activation_success"), (activated.State, activated.ErrorCode));

        var local = _manager.ReadLocalState();
        Assert.Equal((LicenseUiState.Active, "WXYZ", "user@example.com"), (local.State, local.LastFour, local.CustomerEmail));
    }

    [Fact]
    public async Task Activation_refuses_blank_fields_and_a_reply_for_another_device()
    {
        var blank = await _manager.ActivatePersonalAsync(" ", "abcd-1234-wxyz");
        Assert.Equal("license_email_and_key_required", blank.ErrorCode);
        // A blank field is refused before any request is sent.
        Assert.Empty(_server.Calls);

        _server.Respond = () => TestServer.TokenReply(Token(Now.AddDays(30), deviceHash: "another-machine"));
        var ex = await Assert.ThrowsAsync<LicenseTokenException>(() => _manager.ActivatePersonalAsync("user@example.com", "abcd-1234-wxyz"));
        Assert.Equal("invalid_activation_response", ex.Code);
        // A reply bound to another device hash must leave nothing saved.
        Assert.Null(_store.Load());
    }

    [Fact]
    public void Status_checks_the_binding_then_the_stored_verdict_then_expiry()
    {
        // The order matters. A token bound to another device is reported as a mismatch even though
        // it has not expired. A stored revoked verdict wins over a valid expiry. A token expiring
        // exactly at Now already counts as expired.
        Store(Token(Now.AddDays(30), deviceHash: "another-machine"));
        var copied = _manager.ReadLocalState();
        Assert.Equal((LicenseUiState.Invalid, "device_binding_mismatch"), (copied.State, copied.ErrorCode));

        Store(Token(Now.AddDays(30)), serverStatus: "license_revoked");
        Assert.Equal(LicenseUiState.Revoked, _manager.ReadLocalState().State);

        Store(Token(Now));
        Assert.Equal(LicenseUiState.Expired, _manager.ReadLocalState().State);
    }

    [Fact]
    public async Task Refresh_makes_no_call_inside_24_hours_with_over_7_days_left()
    {
        // The token has 8 days left and the last online check was 23 hours ago, which falls inside
        // both limits, so the manager must answer from the store without calling the server.
        Store(Token(Now.AddDays(8)), lastOnline: Now.AddHours(-23));
        Assert.Equal(LicenseUiState.Active, (await _manager.RefreshOnlineAsync()).State);
        Assert.Empty(_server.Calls);
    }

    [Fact]
    public async Task Refresh_stays_local_offline_and_keeps_a_revoked_verdict()
    {
        Store(Token(Now.AddDays(30)));
        // The thrown HttpRequestException makes the server unreachable; the stored active state is
        // still reported, flagged offline.
        _server.Respond = () => throw new HttpRequestException("Connection refused");
        var offline = await _manager.RefreshOnlineAsync();
        Assert.Equal((LicenseUiState.Active, true), (offline.State, offline.IsOffline));

        // The revoked verdict from this 403 reply must be stored, because the later local read
        // still reports Revoked.
        _server.Respond = () => TestServer.Json(HttpStatusCode.Forbidden, """{"error":{"code":"license_revoked"}}""");
        Assert.Equal(LicenseUiState.Revoked, (await _manager.RefreshOnlineAsync()).State);
        Assert.Equal(LicenseUiState.Revoked, _manager.ReadLocalState().State);
    }

    [Fact]
    public async Task Refresh_keeps_the_old_token_when_the_new_one_is_another_licence()
    {
        var oldToken = Token(Now.AddDays(30));
        Store(oldToken);
        // This token has the same device and a later expiry but licence id lic-2 instead of lic-1,
        // so the refresh must be refused and the old token kept.
        _server.Respond = () => TestServer.TokenReply(Token(Now.AddDays(60), licenseId: "lic-2"));
        Assert.Equal("invalid_refresh_response", (await _manager.RefreshOnlineAsync()).ErrorCode);
        Assert.Equal(oldToken, _store.Load()!.LicenseToken);
    }

    [Fact]
    public async Task Deactivation_checks_the_last_four_first_and_then_deletes_the_state()
    {
        Store(Token(Now.AddDays(30)));
        // Only the last character differs from the stored last four. The check is local, so no
        // request reaches the server.
        var ex = await Assert.ThrowsAsync<LicenseApiException>(() => _manager.DeactivateThisDeviceAsync("abcd-1234-wxy0"));
        Assert.Equal("invalid_credentials", ex.Code);
        Assert.Empty(_server.Calls);

        _server.Respond = () => TestServer.Json(HttpStatusCode.OK, """{"deactivated":true}""");
        var result = await _manager.DeactivateThisDeviceAsync("abcd-1234-wxyz");
        Assert.Equal((LicenseUiState.NotActivated, "license_deactivation_success"), (result.State, result.ErrorCode));
        Assert.Null(_store.Load());
    }
}
