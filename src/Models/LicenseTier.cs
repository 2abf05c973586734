/*
 * Numbers license tiers from 1 to 3, so an unset LicenseTier is 0 and matches no named tier.
 */
namespace Screener.Client.Models;

public enum LicenseTier
{
    Demo = 1,
    Basic = 2,
    Advanced = 3,
}
