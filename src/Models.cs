using System;
using System.Net.Http;
using System.Text.Json;

namespace GalviVo.Licensing;

/// <summary>
/// Persisted record of one activation on this machine; the manager rebuilds its status from this
/// plus the verified token.
/// </summary>
public sealed class StoredLicenseState
{
    public string LicenseToken { get; set; } = string.Empty;
    public string DeviceHash { get; set; } = string.Empty;
    public string LastFour { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "active" so a state without a stored server verdict reads as neither revoked nor
    /// refunded.
    /// </summary>
    public string LastKnownServerStatus { get; set; } = "active";
    public DateTimeOffset? LastOnlineValidationUtc { get; set; }
}

public sealed record LicenseSnapshot
{
    public LicenseUiState State { get; init; }
    public bool HasLocalLicense { get; init; }
    public string? LicenseType { get; init; }
    public string? CustomerEmail { get; init; }
    public string? LastFour { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public DateTimeOffset? LastOnlineValidationUtc { get; init; }
    public bool IsOffline { get; init; }
    public string? ErrorCode { get; init; }
}

/// <summary>
/// Reply of the activate and refresh functions; the client accepts it only with status "active".
/// </summary>
public sealed class LicenseTokenResponse
{
    public string LicenseToken { get; set; } = string.Empty;
    public string LicenseType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// True when the server found this device already activated and handed back its token.
    /// </summary>
    public bool? Idempotent { get; set; }
}

/// <summary>
/// Claims of a token whose signature has been verified against the embedded public key.
/// </summary>
public sealed record OfflineLicenseClaims(
    string LicenseId,
    string LicenseType,
    string CustomerEmail,
    string DeviceHash,
    DateTimeOffset ExpiresAtUtc);
