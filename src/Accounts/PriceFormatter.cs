/*
 * Turns an amount in minor units into a prefixed decimal string. Four currency codes, compared
 * case-insensitively, get fixed prefixes. Any other code is upper-cased and joined to a fixed
 * suffix.
 */
using App.Text;

namespace Accounts;

/// <summary>Formats an amount in minor units with its currency prefix.</summary>
public static class PriceFormatter
{
    public static string Format(long amountMinor, string currency)
    {
        var code = currency.ToLowerInvariant();
        string prefix;
        if (code == StringTable.CachedText348())
        {
            prefix = StringTable.CachedText352();
        }
        else if (code == StringTable.CachedText349())
        {
            prefix = StringTable.CachedText353();
        }
        else if (code == StringTable.CachedText350())
        {
            prefix = StringTable.CachedText354();
        }
        else if (code == StringTable.CachedText351())
        {
            prefix = StringTable.CachedText355();
        }
        else
        {
            prefix = currency.ToUpperInvariant() + StringTable.CachedText356();
        }
        // Decimal division keeps the value exact, so 1999 becomes 19.99 before formatting with the
        // fixed pattern in the invariant culture.
        return prefix + ((decimal)amountMinor / 100m).ToString(StringTable.CachedText357(), System.Globalization.CultureInfo.InvariantCulture);
    }
}
