/*
 * Signs compact ES256 tokens with its own key and acts as the HttpClient handler, so the client's
 * requests never leave the process. CreateValidator returns a validator for this instance's key,
 * and CreateClient returns a client whose requests come to this instance. Every request is logged
 * in Calls and answered by whatever Respond holds at that moment, so a test sets Respond before it
 * acts.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalviVo.Licensing.Tests;

/// <summary>
/// Plays the licence server inside a test: signs tokens with the test's own P-256 key and answers
/// the client's requests through an HttpClient handler.
/// </summary>
public sealed class TestServer : HttpMessageHandler
{
    /// <summary>
    /// Each instance makes a new key, so tokens from one TestServer never verify against another
    /// instance's validator.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>What the next request gets; throwing stands for a failed connection.</summary>
    public Func<HttpResponseMessage> Respond { get; set; } = () => throw new InvalidOperationException("No call was expected.");
    public List<string> Calls { get; } = [];

    public OfflineLicenseTokenValidator CreateValidator() => new(_key.ExportSubjectPublicKeyInfoPem());

    public SupabaseLicenseApiClient CreateClient() => new(new HttpClient(this));

    public string Token(string deviceHash, DateTimeOffset expiresAtUtc, string licenseId = "lic-1") =>
        Sign(new
        {
            license_id = licenseId,
            license_type = "personal",
            customer_email = "user@example.com",
            device_hash = deviceHash,
            exp = expiresAtUtc.ToUnixTimeSeconds()
        });

    public string Sign(object claims)
    {
        // The header is fixed to ES256, and the signed text is the base64url of the header JSON
        // and the claims JSON joined by a dot.
        var signedPart = $"{Encode(new { alg = "ES256", typ = "JWT" })}.{Encode(claims)}";
        // ECDsa.SignData returns r||s in IEEE P1363 form by default, which is the form the
        // validator's VerifyData checks.
        var signature = _key.SignData(Encoding.ASCII.GetBytes(signedPart), HashAlgorithmName.SHA256);
        return $"{signedPart}.{Base64Url.EncodeToString(signature)}";
    }

    private static string Encode(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));

    public static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage TokenReply(string token, string status = "active") =>
        Json(HttpStatusCode.OK, JsonSerializer.Serialize(new { licenseToken = token, licenseType = "personal", status }));

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The call is recorded before Respond runs, so a request whose Respond throws still shows
        // up in Calls.
        Calls.Add(request.RequestUri!.Segments[^1]);
        return Task.FromResult(Respond());
    }

    protected override void Dispose(bool disposing)
    {
        _key.Dispose();
        base.Dispose(disposing);
    }
}
