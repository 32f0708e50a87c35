namespace GarreRa.Desktop;

/// <summary>One chat message of an overlay channel.</summary>
internal sealed record OverlayChatMessage(
    long Id,
    string ChannelId,
    string SenderId,
    string SenderName,
    string Text,
    DateTimeOffset SentAt,
    bool Own,
    bool System,
    string Color,
    string? SourceKey = null,
    string? SourceLabel = null);
