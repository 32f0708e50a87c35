/*
 * Maps ship names to a FenlariaShipSpecificationMapping by normalizing them to uppercase letters
 * and digits and looking them up in a static alias table, built once when the type initializes.
 * Find checks the original name, then the runtime name. It falls back to the English name only
 * when the runtime name is absent or normalizes differently. Several aliases share one mapping
 * instance, and loops generate one mapping per variant suffix.
 */
namespace GarreRa.HostRuntime.Ships;

internal sealed record FenlariaShipSpecificationMapping(
    string SourceRuntime,
    string? PaintBaseModel = null,
    string? RequiredRole = null,
    string? ParameterModel = null,
    string? RequiredOriginalName = null,
    string? BundleBaseModel = null);

internal static class FenlariaShipSpecificationMappings
{
    /// <summary>
    /// The first match in the order original, runtime, English wins, and null means nothing
    /// matched. For example, original "F7A" with a null runtime gives key "F7A", which is a listed
    /// alias, so the Hornet mapping is returned.
    /// </summary>
    internal static FenlariaShipSpecificationMapping? Find(string original, string? runtime, string english)
    {
        foreach (var value in new[] { original, runtime })
        {
            if (value is not null && Rules.TryGetValue(Key(value), out var rule))
            {
                return rule;
            }
        }
        // If the runtime name normalizes to the same key as the original, the result is null and
        // the English name is never tried, even if it is an alias.
        if (runtime is not null && Key(original) == Key(runtime))
        {
            return null;
        }
        return Rules.TryGetValue(Key(english), out var englishRule) ? englishRule : null;
    }

    /// <summary>
    /// Drops every character that is not a letter or digit, then uppercases with the invariant
    /// culture. So "S-65 Stingray" becomes "S65STINGRAY" and "Carrack w/C8X" becomes "CARRACKWC8X",
    /// while CJK characters count as letters and pass through.
    /// </summary>
    private static string Key(string value) => new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static readonly IReadOnlyDictionary<string, FenlariaShipSpecificationMapping> Rules = Build();

    private static IReadOnlyDictionary<string, FenlariaShipSpecificationMapping> Build()
    {
        var rules = new Dictionary<string, FenlariaShipSpecificationMapping>(StringComparer.Ordinal);
        // Dictionary.Add throws on an existing key, so two aliases that normalize alike would make
        // Build, and therefore the type's static initialization, fail.
        void Add(FenlariaShipSpecificationMapping rule, params string[] aliases)
        {
            foreach (var alias in aliases) { rules.Add(Key(alias), rule); }
        }
        Add(new FenlariaShipSpecificationMapping("ANVL_Hornet_F7A_Mk1", ParameterModel: "F7A Hornet Mk I"), "ANVL_Hornet_F7A", "F7A", "F7A Hornet", "F7A Hornet Mk I", "F7A Hornet Mk1", "Hornet F7A");
        foreach (var suffix in new[] { "CL", "ES", "LN", "LX", "MR", "SE" })
        {
            // Each suffix gets its own mapping; for example, "LN" yields source
            // "RSI_Aurora_GS_LN", reachable through "Aurora LN" or "RSI Aurora Mk I LN".
            Add(new FenlariaShipSpecificationMapping("RSI_Aurora_GS_" + suffix), "RSI_Aurora_" + suffix, "Aurora " + suffix, "Aurora Mk I " + suffix, "RSI Aurora Mk I " + suffix);
        }
        Add(new FenlariaShipSpecificationMapping("GAMA_Tyilui"), "Tyilui", "Gatac Tyilui", "GAMA_Tyilui", "盖塔克 缇伦");
        Add(new FenlariaShipSpecificationMapping("GAMA_Railen"), "Railen", "Gatac Railen", "GAMA_Railen", "XIAN_Railen", "盖塔克 锐伦");
        Add(new FenlariaShipSpecificationMapping("ARGO_MOLE", "MOLE"), "ARGO_Mole_Carbon", "Mole Carbon", "Argo Mole Carbon Edition", "MOLE Carbon Edition");
        Add(new FenlariaShipSpecificationMapping("ARGO_MOLE", "MOLE"), "ARGO_Mole_Talus", "Mole Talus", "Argo Mole Talus Edition", "MOLE Talus Edition");
        Add(new FenlariaShipSpecificationMapping("ANVL_Valkyrie", "Valkyrie"), "ANVL_Valkyrie_CitizenCon", "Valkyrie CitizenCon", "Valkyrie Liberator Edition", "Valkyrie Liberator");
        Add(new FenlariaShipSpecificationMapping("CNOU_Mustang_Alpha", "Mustang Alpha"), "CNOU_Mustang_Alpha_CitizenCon2018", "Mustang Alpha CitizenCon2018", "Mustang Alpha Vindicator");
        Add(new FenlariaShipSpecificationMapping("ORIG_600i", RequiredRole: "Expedition", ParameterModel: "600i Explorer"), "600i Explorer", "Origin 600i Explorer", "600i Exploration");
        Add(new FenlariaShipSpecificationMapping("ORIG_600i_Touring", RequiredRole: "Luxury Touring", ParameterModel: "600i Touring"), "600i Touring", "Origin 600i Touring", "ORIG_600i_Touring");
        // The bare suffix, such as "Glaive", is also an alias, and the Esperia name is stored as
        // RequiredOriginalName.
        foreach (var suffix in new[] { "Blade", "Glaive", "Stinger" }) { Add(new FenlariaShipSpecificationMapping("VNCL_" + suffix, ParameterModel: "Esperia " + suffix, RequiredOriginalName: "Esperia " + suffix), suffix, "Esperia " + suffix, "ESPR_" + suffix); }
        Add(new FenlariaShipSpecificationMapping("ANVL_Carrack", ParameterModel: "Carrack w/C8X", BundleBaseModel: "Carrack"), "Carrack w/C8X", "Anvil Carrack w/C8X");
        Add(new FenlariaShipSpecificationMapping("ANVL_Carrack_Expedition", ParameterModel: "Carrack Expedition w/C8X", BundleBaseModel: "Carrack Expedition"), "Carrack Expedition w/C8X", "Anvil Carrack Expedition w/C8X");
        Add(new FenlariaShipSpecificationMapping("RSI_Skylark"), "Skylark", "RSI Skylark");
        Add(new FenlariaShipSpecificationMapping("KRIG_S65_Stingray"), "S-65 Stingray", "Kruger S-65 Stingray", "KRIG_S65_Stingray");
        return rules;
    }
}
