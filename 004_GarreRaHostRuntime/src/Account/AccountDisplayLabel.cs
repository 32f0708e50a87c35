/*
 * Masks the part of an account label before its '@'.
 */
namespace GarreRa.HostRuntime.Account;

internal static class AccountDisplayLabel
{
    internal static string? Mask(string? account)
    {
        var value = account?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        var separator = value.IndexOf('@');
        if (separator <= 0 || separator == value.Length - 1) return value;
        var visible = separator <= 4 ? 1 : 4;
        return value[..visible] + "****" + value[separator..];
    }
}
