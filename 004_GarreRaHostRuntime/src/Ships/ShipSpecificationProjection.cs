/*
 * Turns a JSON vehicle item into a ShipSpecifications record. Metrics named in a fixed table are
 * read from the item's extendedAttrs object, formatted as numbers and grouped by section. Equipped
 * parts are gathered from selected hardpoint groups by a bounded recursive walk. At and Text are
 * the shared path and string readers, and FenlariaShipThumbnail also uses At.
 */
using System.Globalization;
using System.Text.Json;

namespace GarreRa.HostRuntime.Ships;

internal static class ShipSpecificationProjection
{
    /// <summary>
    /// Each Path is a dot path under extendedAttrs. Groups come out in first-appearance order,
    /// because GroupBy keeps source order, and fields keep table order.
    /// </summary>
    private static readonly (string Group, string Path, string Unit)[] Metrics =
    {
        ("overview", "crew", ""), ("overview", "seats", ""), ("overview", "weaponCrew", ""),
        ("overview", "mass", "kg"), ("overview", "cargo", "SCU"),
        ("overview", "length", "m"), ("overview", "width", "m"), ("overview", "height", "m"),

        ("flight", "flight.speed.fenlaria", "m/s"), ("flight", "flight.speed.max", "m/s"),
        ("flight", "flight.speed.boostForward", "m/s"), ("flight", "flight.speed.boostBackward", "m/s"),
        ("flight", "flight.maneuvering.pitch", "°/s"), ("flight", "flight.maneuvering.yaw", "°/s"),
        ("flight", "flight.maneuvering.roll", "°/s"), ("flight", "flight.maneuvering.pitchBoosted", "°/s"),
        ("flight", "flight.maneuvering.yawBoosted", "°/s"), ("flight", "flight.maneuvering.rollBoosted", "°/s"),
        ("flight", "flight.timing.zeroToFenlaria", "s"), ("flight", "flight.timing.zeroToMax", "s"),
        ("flight", "flight.timing.fenlariaToZero", "s"), ("flight", "flight.timing.maxToZero", "s"),
        ("flight", "flight.acceleration.forward", "m/s²"), ("flight", "flight.acceleration.backward", "m/s²"),
        ("flight", "flight.acceleration.up", "m/s²"), ("flight", "flight.acceleration.down", "m/s²"),
        ("flight", "flight.acceleration.strafe", "m/s²"),

        ("defense", "hullHealth", "HP"), ("defense", "shield.hp", "HP"), ("defense", "shield.regen", "HP/s"),
        ("defense", "armor.health", "HP"), ("defense", "armor.damageMultipliers.energy", "×"),
        ("defense", "armor.damageMultipliers.physical", "×"), ("defense", "distortionPool", ""),

        ("weapons", "dps.pilotDps", "DPS"), ("weapons", "dps.turretDps", "DPS"),
        ("weapons", "missiles", ""), ("weapons", "torpedoes", ""),
        ("weapons", "countermeasures.decoy.ammo", ""), ("weapons", "countermeasures.noise.ammo", ""),

        ("propulsion", "hydrogenFuel", ""), ("propulsion", "propulsion.fuelIntakeRate", ""),
        ("propulsion", "propulsion.maneuveringTimeTillEmpty", "s"),
        ("quantum", "quantum.fuelCapacity", ""), ("quantum", "quantum.speed", "m/s"),
        ("quantum", "quantum.range", "m"), ("quantum", "quantum.spoolTime", "s"), ("quantum", "quantum.cooldown", "s"),

        ("signal", "signal.emission.emQuantum", ""), ("signal", "signal.emission.emShields", ""),
        ("signal", "signal.emission.irQuantum", ""), ("signal", "signal.emission.irShields", ""),
        ("signal", "signal.crossSection.x", ""), ("signal", "signal.crossSection.y", ""), ("signal", "signal.crossSection.z", ""),
        ("radar", "radar.size", ""), ("radar", "radar.count", ""), ("radar", "radar.cooldown", "s"),
        ("insurance", "insurance.expeditedCost", "aUEC"),
    };
    /// <summary>
    /// Only hardpoint properties named here are walked. Matching is ordinal, so casing must be
    /// exact; that is why both "powerPlants" and "powerplants" are listed.
    /// </summary>
    private static readonly HashSet<string> ComponentGroups = new(StringComparer.Ordinal)
    {
        "weapons","turrets","missiles","missileRacks","shields","shieldGenerators","coolers","powerPlants",
        "powerplants","quantumDrives","quantumDrive","radars","radar","thrusters","flightControllers","lifeSupportGenerators"
    };

    internal static ShipSpecifications Project(JsonElement item, string model, DateTimeOffset now)
    {
        var ext = At(item, "extendedAttrs");
        // Input that is not a vehicle throws instead of yielding a partial record. itemType must
        // be the number 1, and extendedAttrs must be an object.
        if (At(item, "itemType").ValueKind != JsonValueKind.Number || At(item, "itemType").GetInt32() != 1 || ext.ValueKind != JsonValueKind.Object)
            throw new JsonException("Not a vehicle specification.");
        var groups = new List<ShipSpecificationGroup>();
        foreach (var g in Metrics.GroupBy(x => x.Group))
        {
            var fields = new List<ShipSpecificationField>();
            foreach (var metric in g)
            {
                var v = At(ext, metric.Path);
                // A dimension is looked up at the top level first, then under dimensions, so
                // "length" can also be read from dimensions.length.
                if (v.ValueKind == JsonValueKind.Undefined && metric.Path is "length" or "width" or "height")
                    v = At(ext, "dimensions." + metric.Path);
                // Metrics that are missing, non-numeric or negative are skipped. A group left with
                // no fields is omitted entirely.
                if (Number(v) is { } text)
                    fields.Add(new(metric.Path, text, metric.Unit));
            }
            if (fields.Count > 0) groups.Add(new(g.Key, fields));
        }
        var components = new List<ShipSpecificationComponent>();
        var hard = At(ext, "hardpoints");
        if (hard.ValueKind == JsonValueKind.Object)
            foreach (var p in hard.EnumerateObject().Where(p => ComponentGroups.Contains(p.Name)))
                if (p.Value.ValueKind == JsonValueKind.Array)
                    foreach (var part in p.Value.EnumerateArray().Take(80)) Project(p.Name, part, 0, ref components);
        // DataVersion is read from the item itself, not from extendedAttrs. Paint, bundle and
        // thumbnail values stay null here.
        return new("ready", model, Text(item, "dataVersion"), now, false, groups, components);
    }

    /// <summary>
    /// Children inherit the hardpoint group. The walk stops below depth 4, so it covers five
    /// levels, or once 240 components are collected across all groups.
    /// </summary>
    private static void Project(string group, JsonElement part, int depth, ref List<ShipSpecificationComponent> components)
    {
        if (depth > 4 || components.Count >= 240 || part.ValueKind != JsonValueKind.Object) return;
        // Only parts with a usable equipped name are recorded, but children are still walked when
        // the parent itself is not equipped.
        if (Text(part, "equipped") is { } equipped)
        {
            var editable = At(part, "editable");
            var type = Text(part, "type");
            // A type beginning with "WeaponGun." files the part under "weapons" whatever hardpoint
            // it sits in. Editable stays null unless the JSON holds a real boolean.
            components.Add(new(type?.StartsWith("WeaponGun.", StringComparison.Ordinal) == true ? "weapons" : group,
                equipped, Text(part, "equipped_cn"), Number(At(part, "size")), Text(part, "grade"),
                editable.ValueKind is JsonValueKind.True or JsonValueKind.False ? editable.GetBoolean() : null));
        }
        var children = At(part, "children");
        if (children.ValueKind == JsonValueKind.Array)
            foreach (var child in children.EnumerateArray().Take(80)) Project(group, child, depth + 1, ref components);
    }

    /// <summary>
    /// Any missing segment, or a non-object met along the way, yields the default Undefined
    /// element. For example, "shield.hp" on {"shield":5} gives Undefined.
    /// </summary>
    internal static JsonElement At(JsonElement value, string path)
    {
        foreach (var name in path.Split('.'))
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out value)) return default;
        return value;
    }
    internal static string? Text(JsonElement value, string path)
    {
        var v = At(value, path);
        var t = v.ValueKind == JsonValueKind.String ? v.GetString()?.Trim() : null;
        // A value counts only when, after trimming, it has 1 to 240 characters and no control
        // characters; otherwise the result is null.
        return t is { Length: > 0 and <= 240 } && !t.Any(char.IsControl) ? t : null;
    }
    private static string? Number(JsonElement value)
    {
        // A value outside decimal range fails TryGetDecimal and gives null. Output keeps up to
        // four decimals and drops trailing zeros, so 12.50 becomes "12.5" and 3.14159 becomes
        // "3.1416".
        return value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var n) && n >= 0
            ? n.ToString("0.####", CultureInfo.InvariantCulture) : null;
    }
}
