using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalviVo.Licensing;

/// <summary>
/// Verifies ES256-signed compact tokens offline, so the licence state can be trusted without the
/// server.
/// </summary>
public sealed class OfflineLicenseTokenValidator : IDisposable
{
    // A placeholder P-256 key: the release key is not part of this source, and the private half
    // of this one was never written anywhere, so no token verifies against it until the release
    // key is put here.
    private const string ProductionPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7JgG6tiJwAb+fNm+THtYtvAzsEok
        DC3P3ZEKFUa2FD+JiG8wdULHtePWHOoS0T5IMo+SO2afx+9oWaiqzZP0QA==
        -----END PUBLIC KEY-----
        """;

    private readonly ECDsa _publicKey;

    public OfflineLicenseTokenValidator(string publicKeyPem)
    {
        _publicKey = ECDsa.Create();
        _publicKey.ImportFromPem(publicKeyPem);
    }

    public static OfflineLicenseTokenValidator CreateProduction() => new(ProductionPublicKeyPem);

    public OfflineLicenseClaims Verify(string token, DateTimeOffset nowUtc, bool allowExpired)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) throw new LicenseTokenException("token_malformed");

        OfflineLicenseClaims claims;
        try
        {
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            // The signature is r||s over the ASCII of "header.payload", checked before any claim
            // is read.
            if (!_publicKey.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"),
                    Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256))
                throw new LicenseTokenException("token_signature_invalid");

            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var root = payload.RootElement;
            string Claim(string name) =>
                root.GetProperty(name).GetString() ?? throw new LicenseTokenException("token_malformed");
            claims = new OfflineLicenseClaims(
                Claim("license_id"),
                Claim("license_type"),
                Claim("customer_email"),
                Claim("device_hash"),
                DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64()));
        }
        // JsonElement reports a missing claim or one of the wrong kind by these exceptions; they
        // are mapped here so no caller mistakes them for its own failures.
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or
            InvalidOperationException or ArgumentOutOfRangeException)
        {
            throw new LicenseTokenException("token_malformed");
        }

        // Inclusive, like LicenseManager: a token expiring exactly now is already expired.
        if (!allowExpired && claims.ExpiresAtUtc <= nowUtc) throw new LicenseTokenException("token_expired");
        return claims;
    }

    public void Dispose() => _publicKey.Dispose();
}
