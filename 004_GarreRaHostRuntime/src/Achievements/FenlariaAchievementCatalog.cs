/*
 * Checks a deserialized achievement catalog against fixed limits and makes copies of it. Validate
 * walks the items once and throws InvalidDataException at the first bad header field, id, text,
 * enum value, timestamp or image URL. It also keeps a running UTF-8 byte total of item text and
 * image URLs across the whole catalog. Copy returns a new Items array that holds the same item
 * references.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GarreRa.HostRuntime.Achievements;

public sealed record FenlariaAchievementCatalog(
    int SchemaVersion,
    DateTimeOffset ReadAtUtc,
    FenlariaAchievementItem[] Items)
{
    public void Validate()
    {
        // The read time must fall after the Unix epoch and no more than five minutes ahead of the
        // local clock, and Items may hold at most 4096 entries.
        if (SchemaVersion != 1
            || ReadAtUtc <= DateTimeOffset.UnixEpoch
            || ReadAtUtc > DateTimeOffset.UtcNow.AddMinutes(5)
            || Items is null
            || Items.Length > 4096)
            throw new InvalidDataException("Invalid FENLARIA catalog.");
        // The set compares ordinally, so ids that differ only in case are distinct, and a repeated
        // id fails because Add returns false.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // This total is never reset per item, so the budget applies to the catalog as a whole.
        var bytes = 0;
        foreach (var item in Items)
        {
            // Id must be "fenlaria-" plus a positive decimal with no sign, spaces or leading zeros, so
            // "fenlaria-012" fails the round-trip comparison.
            if (item?.Id is not { Length: > 4 and <= 24 } id
                || !id.StartsWith("fenlaria-", StringComparison.Ordinal)
                || !long.TryParse(id.AsSpan("fenlaria-".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var numericId)
                || numericId <= 0
                || id != $"fenlaria-{numericId}"
                || !ids.Add(id)
                || string.IsNullOrWhiteSpace(item.Name)
                || item.Name.Length > 160
                || item.Title is { Length: > 300 }
                || item.Description is { Length: > 4000 }
                || item.Condition is { Length: > 4000 }
                || item.Type is not ("NORMAL" or "SPECIAL" or "HIDDEN" or "HOLIDAY" or "EVENT_LIMITED")
                || item.Rarity is not null
                    and not ("COMMON" or "RARE" or "EPIC" or "LEGENDARY")
                || item.CurrentValue is < 0m
                || item.TargetValue is <= 0m
                || !item.Unlocked && item.UnlockedAtUtc is not null
                || item.UnlockedAtUtc is { } unlockedAt
                    && (unlockedAt <= DateTimeOffset.UnixEpoch
                        || unlockedAt > DateTimeOffset.UtcNow.AddMinutes(5)))
                throw new InvalidDataException("Invalid FENLARIA achievement.");
            foreach (var value in new[]
                { item.Name, item.Title, item.Description, item.Condition })
            {
                if (value is null)
                    continue;
                // Newline and tab are allowed, but carriage return and every other control
                // character throw.
                if (value.Any(c => char.IsControl(c) && c is not ('\n' or '\t')))
                    throw new InvalidDataException();
                // checked makes an overflowing total throw OverflowException rather than wrap
                // around.
                bytes = checked(bytes + Encoding.UTF8.GetByteCount(value));
            }
            if (item.ImageUrl is { } image)
            {
                // Only absolute https URLs pass, with no user info, no fragment, and a DNS host
                // that contains a dot, so IP literals and single-label hosts such as localhost are
                // refused.
                if (image.Length > 2048
                    || !Uri.TryCreate(image, UriKind.Absolute, out var uri)
                    || uri.Scheme != Uri.UriSchemeHttps
                    || uri.UserInfo.Length != 0
                    || uri.Fragment.Length != 0
                    || uri.HostNameType != UriHostNameType.Dns
                    || !uri.Host.Contains('.'))
                    throw new InvalidDataException("Invalid FENLARIA image reference.");
                bytes = checked(bytes + Encoding.UTF8.GetByteCount(image));
            }
            // The limit is tested after each item, so validation fails at the first item that
            // pushes the total past 1,200,000 bytes.
            if (bytes > 1_200_000)
                throw new InvalidDataException("FENLARIA catalog exceeds the display budget.");
        }
    }

    public FenlariaAchievementCatalog Copy() => this with
    {
        Items = Items.ToArray()
    };
}
