namespace GarreRa.Core.Identity;

public static class IdentityBindingPolicy
{
    /// <summary>
    /// A game name is 2 to 64 characters of ASCII letters, digits, '-' or '_', so it can hold no
    /// whitespace, quotes or control characters. Null fails.
    /// </summary>
    public static bool IsValidGameName(string? value) =>
        value is { Length: >= 2 and <= 64 } &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
