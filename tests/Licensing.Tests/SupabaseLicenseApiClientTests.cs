/*
 * Tests how SupabaseLicenseApiClient turns server replies and connection failures into
 * LicenseApiException. TestServer is the HTTP handler, so no network is used. Each test sets
 * Respond and then checks the Code and StatusCode of the thrown exception.
 */
using System.Net;

namespace GalviVo.Licensing.Tests;

public sealed class SupabaseLicenseApiClientTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly SupabaseLicenseApiClient _client;

    public SupabaseLicenseApiClientTests() => _client = _server.CreateClient();

    public void Dispose() => _server.Dispose();

    private Task<LicenseApiException> Activate() =>
        Assert.ThrowsAsync<LicenseApiException>(() => _client.ActivatePersonalAsync("user@example.com", "KEY", "hash", "1.0"));

    [Theory]
    [InlineData("license_revoked", "license_revoked")]
    [InlineData("bad code!", "server_error")]
    public async Task Keeps_only_a_well_formed_error_code(string sent, string expected)
    {
        _server.Respond = () => TestServer.Json(HttpStatusCode.Forbidden, $$$"""{"error":{"code":"{{{sent}}}"}}""");
        var ex = await Activate();
        Assert.Equal((expected, 403), (ex.Code, ex.StatusCode));
    }

    [Fact]
    public async Task A_token_reply_that_is_not_active_is_invalid()
    {
        // A 200 reply that carries a token but has status revoked still counts as an invalid
        // server response.
        _server.Respond = () => TestServer.TokenReply("a.b.c", status: "revoked");
        var ex = await Activate();
        Assert.Equal(("invalid_server_response", 200), (ex.Code, ex.StatusCode));
    }

    [Fact]
    public async Task A_deactivation_must_be_confirmed()
    {
        _server.Respond = () => TestServer.Json(HttpStatusCode.OK, """{"deactivated":false}""");
        var ex = await Assert.ThrowsAsync<LicenseApiException>(() => _client.DeactivatePersonalAsync("user@example.com", "KEY", "hash"));
        Assert.Equal("invalid_server_response", ex.Code);
    }

    [Fact]
    public async Task A_connection_failure_is_network_unavailable()
    {
        // A failed connection yields no response, so StatusCode is expected to be 0.
        _server.Respond = () => throw new HttpRequestException("Connection refused");
        var ex = await Activate();
        Assert.Equal(("network_unavailable", 0), (ex.Code, ex.StatusCode));
    }
}
