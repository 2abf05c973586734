namespace Screener.Client.Services;

/// <summary>
/// Thrown by <see cref="IScreenerApiService.ValidateLicenseAsync"/> with a message
/// describing the server's answer. <see cref="Diagnostic"/> is the raw
/// request+response pair and <see cref="Reason"/> classifies the failure.
/// </summary>
public sealed class LicenseCheckException(string message, string diagnostic, LicenseCheckReason reason) : Exception(message)
{
    public string Diagnostic { get; } = diagnostic;
    /// <summary>
    /// Lets callers branch on the failure kind without parsing the localized message.
    /// </summary>
    public LicenseCheckReason Reason { get; } = reason;
}
