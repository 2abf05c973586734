/*
 * Names the outcomes a license check can report besides success, from an unreachable server to an
 * unknown status.
 */
namespace Screener.Client.Services;

public enum LicenseCheckReason
{
    ServerUnavailable,
    EmptyResponse,
    NotFound,
    Expired,
    NotAllowed,
    ServerError,
    UnknownStatus
}
