/*
 * Declares the states, hold outcomes and visor kinds used in reading the player's own health. Also
 * declares a factory that can fail to produce a HUD frame source.
 */
using GarreRa.HostRuntime.Communities;
using GarreRa.HostRuntime.Friends;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// Unknown is 0 here and in SelfHealthVisorKind, so unset values of both enums read as Unknown.
/// </summary>
internal enum SelfHealthState
{
    Unknown,
    Normal,
    Downed,
    Dead,
    Away,
    Live
}

internal enum SelfHealthHoldOutcome
{
    None,
    Reading,
    Held,
    NewLifeFull,
    NoTile,
    TileUnread,
    Carried,
    Black,
    Away,
    AlreadyFull,
    Raised
}

internal enum SelfHealthVisorKind
{
    Unknown,
    Alive,
    Downed,
    Dead,
    Hidden
}

internal interface IHudFrameSourceFactory
{
    /// <summary>
    /// Returns null when no source can be created, so callers must check the result.
    /// </summary>
    IHudFrameSource? TryCreate();
}
