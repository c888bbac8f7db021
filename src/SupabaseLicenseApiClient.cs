/*
 * Sends license activate, refresh and deactivate requests as JSON POSTs to named functions under a
 * base URL, and turns failures into a LicenseApiException carrying a short error code and the HTTP
 * status. Each public method posts through PostAsync, which maps transport timeouts and connection
 * failures to codes with status 0. The response then goes to ReadTokenResponseAsync or an inline
 * check; both dispose it and, on a non-success status, build the exception from the body's error
 * code through CreateApiExceptionAsync.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace GalviVo.Licensing;

public sealed class SupabaseLicenseApiClient : ILicenseApi, IDisposable
{
    // LICENSE_FUNCTIONS_URL moves where the client talks, say to a local stand-in; every token
    // still has to verify against the embedded key.
    public static readonly string FunctionBaseUrl =
        Environment.GetEnvironmentVariable("LICENSE_FUNCTIONS_URL") ??
        "https://licensing-project.example/functions/v1";

    /// <summary>
    /// Web defaults give camelCase names when writing and case-insensitive matching when reading,
    /// so the anonymous bodies go out as email, licenseKey and so on, and response fields bind to
    /// LicenseTokenResponse whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the client, so Dispose leaves a caller-supplied
    /// HttpClient for its owner to dispose.
    /// </summary>
    private readonly bool _ownsClient;

    public SupabaseLicenseApiClient(HttpClient? httpClient = null)
    {
        _ownsClient = httpClient is null;
        // When the 20-second timeout elapses, HttpClient throws a cancellation exception that
        // PostAsync reports as network_timeout.
        _httpClient = httpClient ?? new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    public async Task<LicenseTokenResponse> ActivatePersonalAsync(
        string email,
        string licenseKey,
        string deviceHash,
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        var response = await PostAsync(
            "license-activate-personal",
            new { email, licenseKey, deviceHash, appVersion },
            cancellationToken);

        return await ReadTokenResponseAsync(response, cancellationToken);
    }

    public async Task<LicenseTokenResponse> RefreshPersonalAsync(
        string signedToken,
        string deviceHash,
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        var response = await PostAsync(
            "license-refresh-personal",
            new { signedToken, deviceHash, appVersion },
            cancellationToken);

        return await ReadTokenResponseAsync(response, cancellationToken);
    }

    public async Task DeactivatePersonalAsync(
        string email,
        string licenseKey,
        string deviceHash,
        CancellationToken cancellationToken = default)
    {
        var response = await PostAsync(
            "license-deactivate-personal",
            new { email, licenseKey, deviceHash },
            cancellationToken);

        // Deactivation returns no token, so success is confirmed only by a deactivated property
        // that is JSON true; a string "true", a 1 or a missing property all raise
        // invalid_server_response with the real status.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw await CreateApiExceptionAsync(response, cancellationToken);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            if (!document.RootElement.TryGetProperty("deactivated", out var deactivated) ||
                deactivated.ValueKind != JsonValueKind.True)
            {
                throw new LicenseApiException(
                    "invalid_server_response",
                    (int)response.StatusCode);
            }
        }
    }

    private async Task<HttpResponseMessage> PostAsync(
        string functionName,
        object body,
        CancellationToken cancellationToken)
    {
        var endpoint = $"{FunctionBaseUrl}/{functionName}";

        try
        {
            // The when filter separates the two cancellation cases: a cancellation the caller did
            // not request, such as the client timeout, becomes network_timeout, while the caller's
            // own cancellation propagates unchanged.
            return await _httpClient.PostAsJsonAsync(endpoint, body, JsonOptions, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new LicenseApiException("network_timeout", 0);
        }
        catch (HttpRequestException)
        {
            throw new LicenseApiException("network_unavailable", 0);
        }
    }

    private static async Task<LicenseTokenResponse> ReadTokenResponseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // Disposing here releases the response on every exit, including the exceptions thrown
        // below.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw await CreateApiExceptionAsync(response, cancellationToken);
            }

            try
            {
                var payload = await response.Content.ReadFromJsonAsync<LicenseTokenResponse>(
                    JsonOptions,
                    cancellationToken);

                // A parsed body is accepted only with a non-blank token and type and a status of
                // exactly "active", compared case-sensitively; for example, status "expired" on a
                // 200 response is reported as invalid_server_response with code 200.
                if (payload is null ||
                    string.IsNullOrWhiteSpace(payload.LicenseToken) ||
                    string.IsNullOrWhiteSpace(payload.LicenseType) ||
                    payload.Status != "active")
                {
                    throw new LicenseApiException(
                        "invalid_server_response",
                        (int)response.StatusCode);
                }

                return payload;
            }
            catch (JsonException)
            {
                throw new LicenseApiException(
                    "invalid_server_response",
                    (int)response.StatusCode);
            }
        }
    }

    private static async Task<LicenseApiException> CreateApiExceptionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // This code is kept when the body has no usable error code, so a non-success status with
        // an empty or HTML body still yields server_error.
        string errorCode = "server_error";

        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            if (document.RootElement.TryGetProperty("error", out var errorElement) &&
                errorElement.ValueKind == JsonValueKind.Object &&
                errorElement.TryGetProperty("code", out var codeElement) &&
                codeElement.ValueKind == JsonValueKind.String)
            {
                var candidate = codeElement.GetString();
                // The server's code is used only if it is 1 to 64 characters of ASCII letters,
                // digits, hyphens or underscores; "seat_limit" is kept, while "bad code!" falls
                // back to server_error.
                if (!string.IsNullOrWhiteSpace(candidate) &&
                    candidate.Length <= 64 &&
                    candidate.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
                {
                    errorCode = candidate;
                }
            }
        }
        catch (JsonException)
        {
            // Preserve the HTTP status fallback below.
        }
        catch (IOException)
        {
            // The body stream could not be read, so the error is reported as response_unavailable
            // with the status still attached.
            errorCode = "response_unavailable";
        }

        return new LicenseApiException(errorCode, (int)response.StatusCode);
    }

    public void Dispose()
    {
        if (_ownsClient)
        {
            _httpClient.Dispose();
        }
    }
}
