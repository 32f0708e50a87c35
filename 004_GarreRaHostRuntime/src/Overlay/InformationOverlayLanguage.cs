/*
 * Reduces a culture name, or the current UI culture when blank, to one of three overlay language
 * codes, defaulting to English.
 */
using System.Globalization;

namespace GarreRa.HostRuntime.Overlay;

public static class InformationOverlayLanguage
{
    public static string Resolve(string value)
    {
        var requestedCulture = string.IsNullOrWhiteSpace(value)
            ? CultureInfo.CurrentUICulture.Name
            : value.Trim();
        // Must precede the zh prefix test, or zh-TW and zh-HK would map to plain zh.
        if (requestedCulture.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
            || requestedCulture.Equals("zh-TW", StringComparison.OrdinalIgnoreCase)
            || requestedCulture.Equals("zh-HK", StringComparison.OrdinalIgnoreCase))
        {
            return "zh-Hant";
        }

        return requestedCulture.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? "zh"
            : "en";
    }
}
