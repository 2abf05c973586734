/*
 * Names the states of an authentication attempt; Idle is the default value 0.
 */
namespace Screener.Client.ViewModels;

public enum AuthState
{
    Idle,
    Connecting,
    Error,
    Success
}
