/*
 * Tests OfflineLicenseTokenValidator on tokens signed by a TestServer key, with the clock fixed at
 * Now. The Code helper captures the LicenseTokenException code that each bad token produces.
 */
namespace GalviVo.Licensing.Tests;

public sealed class OfflineLicenseTokenValidatorTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly TestServer _server = new();
    private readonly OfflineLicenseTokenValidator _validator;

    public OfflineLicenseTokenValidatorTests() => _validator = _server.CreateValidator();

    public void Dispose()
    {
        _validator.Dispose();
        _server.Dispose();
    }

    private string Code(string token, bool allowExpired = false) =>
        Assert.Throws<LicenseTokenException>(() => _validator.Verify(token, Now, allowExpired)).Code;

    [Fact]
    public void Refuses_another_keys_signature_and_a_tampered_payload()
    {
        using var otherServer = new TestServer();
        // A second TestServer has its own fresh key, so its correctly shaped token fails the
        // signature check.
        Assert.Equal("token_signature_invalid", Code(otherServer.Token("hash", Now.AddDays(30))));

        var parts = _server.Token("hash", Now.AddDays(30)).Split('.');
        var otherPayload = _server.Token("other", Now.AddDays(30)).Split('.')[1];
        // The payload of another token from the same key is swapped in, which keeps a valid format
        // but breaks the signature over header.payload.
        Assert.Equal("token_signature_invalid", Code($"{parts[0]}.{otherPayload}.{parts[2]}"));
    }

    [Fact]
    public void Expiry_at_now_is_refused_unless_expired_tokens_are_allowed()
    {
        // An expiry exactly at Now is refused because the comparison is inclusive, yet with
        // allowExpired the same token still returns every claim.
        var token = _server.Token("hash", Now);
        Assert.Equal("token_expired", Code(token));

        var claims = _validator.Verify(token, Now, allowExpired: true);
        Assert.Equal(("lic-1", "personal", "user@example.com", "hash", Now),
            (claims.LicenseId, claims.LicenseType, claims.CustomerEmail, claims.DeviceHash, claims.ExpiresAtUtc));
    }

    [Fact]
    public void Malformed_tokens_are_reported_as_such()
    {
        var parts = _server.Token("hash", Now.AddDays(30)).Split('.');
        // A token with two parts, a signature with characters outside base64url, and a correctly
        // signed payload that lacks claims all come out as token_malformed.
        Assert.Equal("token_malformed", Code($"{parts[0]}.{parts[1]}"));
        Assert.Equal("token_malformed", Code($"{parts[0]}.{parts[1]}.not*base64url"));
        Assert.Equal("token_malformed", Code(_server.Sign(new { license_id = "lic-1", exp = Now.AddDays(30).ToUnixTimeSeconds() })));
    }
}
