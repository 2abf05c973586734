/*
 * Names the two account types; Premium is the default value 0.
 */
namespace Screener.Client.Models;

public enum AccountType
{
    Premium,
    Zero
}
