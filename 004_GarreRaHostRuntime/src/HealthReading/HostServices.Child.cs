using GarreRa.HostRuntime.Communities;
using GarreRa.HostRuntime.Friends;
using GarreRa.HostRuntime.Messages;
using GarreRa.HostRuntime.Voice;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// Unknown is 0, which is also the default.
/// </summary>
internal enum SelfHealthPresence
{
    Unknown,
    Away,
    InUniverse
}

internal enum SelfHealthState
{
    Unknown,
    Normal,
    Downed,
    Dead
}

/// <summary>
/// None is 0, so an unset outcome reads as None.
/// </summary>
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
    Away
}

/// <summary>
/// Unknown is 0, which is also the default.
/// </summary>
internal enum SelfHealthVisorKind
{
    Unknown,
    Alive,
    Downed,
    Dead
}

internal interface IHudFrameSourceFactory
{
    IHudFrameSource? TryCreate();
}
