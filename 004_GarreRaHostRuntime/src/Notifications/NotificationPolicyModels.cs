/*
 * Parses and validates notification policy rows from JSON and turns stored rules back into output
 * shapes. ValidateRow checks which fields a row may have. Types and Quiet return null when their
 * property is absent, and otherwise throw JsonException on any shape or value outside the accepted
 * set. TypeOutput and QuietOutput fill in defaults when a rule has no type rules or quiet hours.
 */
namespace GarreRa.HostRuntime.Notifications;

/// <summary>
/// Keeps the underlying failure as the inner exception under a fixed message.
/// </summary>
internal sealed class NotificationPolicySaveException : Exception
{
    public NotificationPolicySaveException(Exception inner) : base("Notification policy save failed.", inner) { }
}

internal static class NotificationPolicyWire
{
    /// <summary>
    /// A row must contain sourceRef and mode; typeRules and quietHours are allowed only when
    /// extended is true, and any other field name throws.
    /// </summary>
    internal static void ValidateRow(System.Text.Json.JsonElement row, bool extended)
    {
        var fields = row.EnumerateObject().Select(p => p.Name).ToArray();
        if (!fields.Contains("sourceRef") || !fields.Contains("mode")
         || fields.Any(f => f is not "sourceRef" and not "mode" && (!extended || f is not "typeRules" and not "quietHours")))
            throw new System.Text.Json.JsonException();
    }

    internal static NotificationTypeRule[]? Types(System.Text.Json.JsonElement row)
    {
        if (!row.TryGetProperty("typeRules", out var types)) return null;
        // Three entries at most, one per known type.
        if (types.ValueKind != System.Text.Json.JsonValueKind.Array || types.GetArrayLength() > 3)
            throw new System.Text.Json.JsonException();
        var values = types.EnumerateArray().Select(t =>
        {
            // Each entry must have exactly two properties, and both must be named type or mode.
            if (t.EnumerateObject().Count() != 2
             || t.EnumerateObject().Any(p => p.Name is not "type" and not "mode"))
                throw new System.Text.Json.JsonException();
            var type = t.GetProperty("type").GetString();
            var mode = t.GetProperty("mode").GetString();
            if (type is not ("chat" or "announcement" or "activity") || mode is not ("inherit" or "enabled" or "disabled"))
                throw new System.Text.Json.JsonException();
            return new NotificationTypeRule(type!, mode!);
        }).ToArray();
        // Rejects repeated types, e.g. two chat entries give one distinct value against a length
        // of two.
        if (values.Select(t => t.Type).Distinct().Count() != values.Length) throw new System.Text.Json.JsonException();
        return values;
    }

    internal static NotificationQuietHours? Quiet(System.Text.Json.JsonElement row)
    {
        if (!row.TryGetProperty("quietHours", out var quiet)) return null;
        if (quiet.EnumerateObject().Count() != 4
         || quiet.EnumerateObject().Any(p => p.Name is not "enabled" and not "startMinute" and not "endMinute" and not "clock"))
            throw new System.Text.Json.JsonException();
        var value = new NotificationQuietHours(
            quiet.GetProperty("enabled").GetBoolean(),
            quiet.GetProperty("startMinute").GetInt32(),
            quiet.GetProperty("endMinute").GetInt32(),
            quiet.GetProperty("clock").GetString() ?? "");
        // Minutes must fall in 0–1439 and differ; a start above the end, as in the 1320–480
        // default, is accepted.
        if ((value.Clock != "local") || value.StartMinute is < 0 or > 1439 || value.EndMinute is < 0 or > 1439
            || value.StartMinute == value.EndMinute)
            throw new System.Text.Json.JsonException();
        return value;
    }

    internal static object[] TypeOutput(NotificationPolicyRule rule)
        => new[] { "chat", "announcement", "activity" }.Select(type =>
            new { type, mode = rule.TypeRules?.FirstOrDefault(t => t.Type == type)?.Mode ?? (type == "chat" ? "inherit" : "disabled") })
            .ToArray<object>();

    internal static object QuietOutput(NotificationPolicyRule rule)
    {
        // Missing quiet hours are reported as disabled with 1320, 480 and a local clock.
        var q = rule.QuietHours ?? new NotificationQuietHours(false, 1320, 480, "local");
        return new { q.Enabled, q.StartMinute, q.EndMinute, q.Clock };
    }
}
