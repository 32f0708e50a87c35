/*
 * Records that describe a notification policy snapshot as JSON, with per-source rules plus
 * optional type rules and quiet hours; extension data keeps unrecognised JSON properties and
 * writes them back on serialisation. Lookups on the snapshot fall back to Normal mode and revision
 * 0.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Notifications;

internal sealed record NotificationTypeRule(string Type, string Mode)
{
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; init; }
}

internal sealed record NotificationQuietHours(
    bool Enabled = false,
    int StartMinute = 22 * 60,
    int EndMinute = 8 * 60,
    string Clock = "local")
{
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; init; }
}

internal sealed record NotificationPolicyRule(string Source, NotificationSourceMode Mode)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NotificationTypeRule[]? TypeRules { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NotificationQuietHours? QuietHours { get; init; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; init; }
}

internal sealed record NotificationPolicySnapshot(long Revision, string OperationId, NotificationPolicyRule[] Rules)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, long>? SuppressionRevisions { get; init; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; init; }

    /// <summary>
    /// Matching is exact, case-sensitive string equality, so with duplicate sources the first rule
    /// wins.
    /// </summary>
    internal NotificationSourceMode For(string source) => Rules.FirstOrDefault(rule => rule.Source == source)?.Mode
        ?? NotificationSourceMode.Normal;

    /// <summary>
    /// An unmatched source gets a new Normal rule without type rules or quiet hours, never null.
    /// </summary>
    internal NotificationPolicyRule Rule(string source) => Rules.FirstOrDefault(rule => rule.Source == source)
        ?? new NotificationPolicyRule(source, NotificationSourceMode.Normal);

    /// <summary>
    /// Yields 0 when the dictionary is absent or lacks the source.
    /// </summary>
    internal long SuppressionRevision(string source) => SuppressionRevisions?.GetValueOrDefault(source) ?? 0;
}
