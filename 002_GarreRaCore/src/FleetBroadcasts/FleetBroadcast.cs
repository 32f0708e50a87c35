/*
 * Defines immutable records that carry fleet broadcast data, with no logic or validation of their
 * own. A publish request holds a fleet code, message, appearance and client request id. A
 * broadcast holds an id, fleet code, message, author, appearance, and send and expiry times. A
 * feed holds a fleet code, an array of broadcasts, a publish flag and a server time. Each
 * constructor copies its arguments into init-only properties, and each Deconstruct hands them back
 * in the same order.
 */
using System;

namespace GarreRa.Core.FleetBroadcasts;

/// <summary>
/// Equality compares all six properties by value, so two appearances with the same colors,
/// duration, repeat count and scale are equal. Nothing is range-checked: a zero or negative
/// RepeatCount or DurationSeconds is stored as given.
/// </summary>
public sealed record FleetBroadcastAppearanceContract
{
    public FleetBroadcastAppearanceContract(
        string AccentColor,
        string BackgroundColor,
        string TextColor,
        double DurationSeconds,
        int RepeatCount,
        double FontScale)
    {
        // The this. prefix is needed because the parameters share the property names; without it
        // each line would assign the parameter to itself and leave the property at its default.
        this.AccentColor = AccentColor;
        this.BackgroundColor = BackgroundColor;
        this.TextColor = TextColor;
        this.DurationSeconds = DurationSeconds;
        this.RepeatCount = RepeatCount;
        this.FontScale = FontScale;
    }

    public string AccentColor { get; init; }

    public string BackgroundColor { get; init; }

    public string TextColor { get; init; }

    public double DurationSeconds { get; init; }

    public int RepeatCount { get; init; }

    public double FontScale { get; init; }

    /// <summary>
    /// The order matches the constructor, so var (accent, background, text, duration, repeat,
    /// scale) = appearance works. Reordering the three string outputs would still compile and
    /// silently swap colors at every call site.
    /// </summary>
    public void Deconstruct(
        out string AccentColor,
        out string BackgroundColor,
        out string TextColor,
        out double DurationSeconds,
        out int RepeatCount,
        out double FontScale)
    {
        AccentColor = this.AccentColor;
        BackgroundColor = this.BackgroundColor;
        TextColor = this.TextColor;
        DurationSeconds = this.DurationSeconds;
        RepeatCount = this.RepeatCount;
        FontScale = this.FontScale;
    }
}

public sealed record FleetBroadcastAuthorContract
{
    public FleetBroadcastAuthorContract(
        string AccountId,
        string Callsign,
        string GameName,
        string RoleTitle)
    {
        this.AccountId = AccountId;
        this.Callsign = Callsign;
        this.GameName = GameName;
        this.RoleTitle = RoleTitle;
    }

    public string AccountId { get; init; }

    public string Callsign { get; init; }

    public string GameName { get; init; }

    public string RoleTitle { get; init; }

    public void Deconstruct(
        out string AccountId,
        out string Callsign,
        out string GameName,
        out string RoleTitle)
    {
        AccountId = this.AccountId;
        Callsign = this.Callsign;
        GameName = this.GameName;
        RoleTitle = this.RoleTitle;
    }
}

/// <summary>
/// Equality also compares the nested Author and Appearance records by value and the two timestamps
/// as instants, so the same moment written with different offsets counts as equal.
/// </summary>
public sealed record FleetBroadcastContract
{
    public FleetBroadcastContract(
        string Id,
        string FleetCode,
        string Message,
        FleetBroadcastAuthorContract Author,
        FleetBroadcastAppearanceContract Appearance,
        DateTimeOffset SentAt,
        DateTimeOffset ExpiresAt)
    {
        this.Id = Id;
        this.FleetCode = FleetCode;
        this.Message = Message;
        this.Author = Author;
        this.Appearance = Appearance;
        this.SentAt = SentAt;
        this.ExpiresAt = ExpiresAt;
    }

    public string Id { get; init; }

    public string FleetCode { get; init; }

    public string Message { get; init; }

    public FleetBroadcastAuthorContract Author { get; init; }

    public FleetBroadcastAppearanceContract Appearance { get; init; }

    public DateTimeOffset SentAt { get; init; }

    /// <summary>
    /// No check ties ExpiresAt to SentAt, so an expiry before the send time is stored as given.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; init; }

    public void Deconstruct(
        out string Id,
        out string FleetCode,
        out string Message,
        out FleetBroadcastAuthorContract Author,
        out FleetBroadcastAppearanceContract Appearance,
        out DateTimeOffset SentAt,
        out DateTimeOffset ExpiresAt)
    {
        Id = this.Id;
        FleetCode = this.FleetCode;
        Message = this.Message;
        Author = this.Author;
        Appearance = this.Appearance;
        SentAt = this.SentAt;
        ExpiresAt = this.ExpiresAt;
    }
}

/// <summary>
/// Broadcasts is an array, so record equality compares it by reference: two feeds built from
/// separate arrays with equal contents are not equal. Init-only stops the array from being replaced
/// after construction but not its elements from being changed.
/// </summary>
public sealed record FleetBroadcastFeedContract
{
    public FleetBroadcastFeedContract(
        string FleetCode,
        FleetBroadcastContract[] Broadcasts,
        bool CanPublish,
        DateTimeOffset ServerTime)
    {
        this.FleetCode = FleetCode;
        this.Broadcasts = Broadcasts;
        this.CanPublish = CanPublish;
        this.ServerTime = ServerTime;
    }

    public string FleetCode { get; init; }

    public FleetBroadcastContract[] Broadcasts { get; init; }

    public bool CanPublish { get; init; }

    public DateTimeOffset ServerTime { get; init; }

    public void Deconstruct(
        out string FleetCode,
        out FleetBroadcastContract[] Broadcasts,
        out bool CanPublish,
        out DateTimeOffset ServerTime)
    {
        FleetCode = this.FleetCode;
        Broadcasts = this.Broadcasts;
        CanPublish = this.CanPublish;
        ServerTime = this.ServerTime;
    }
}

/// <summary>
/// Unlike the broadcast record, it has no Id, Author, SentAt or ExpiresAt, and it reuses the same
/// appearance record.
/// </summary>
public sealed record FleetBroadcastPublishRequestContract
{
    public FleetBroadcastPublishRequestContract(
        string FleetCode,
        string Message,
        FleetBroadcastAppearanceContract Appearance,
        string ClientRequestId)
    {
        this.FleetCode = FleetCode;
        this.Message = Message;
        this.Appearance = Appearance;
        this.ClientRequestId = ClientRequestId;
    }

    public string FleetCode { get; init; }

    public string Message { get; init; }

    public FleetBroadcastAppearanceContract Appearance { get; init; }

    public string ClientRequestId { get; init; }

    public void Deconstruct(
        out string FleetCode,
        out string Message,
        out FleetBroadcastAppearanceContract Appearance,
        out string ClientRequestId)
    {
        FleetCode = this.FleetCode;
        Message = this.Message;
        Appearance = this.Appearance;
        ClientRequestId = this.ClientRequestId;
    }
}
