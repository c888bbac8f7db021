namespace GalviVo.Licensing;

/// <summary>
/// A failed license function call; StatusCode is 0 when no response arrived.
/// </summary>
public sealed class LicenseApiException(string code, int statusCode)
    : Exception($"{code} (HTTP {statusCode})")
{
    public string Code { get; } = code;
    public int StatusCode { get; } = statusCode;
}

/// <summary>
/// A token that failed verification, or a verified token that does not fit this activation.
/// </summary>
public sealed class LicenseTokenException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
