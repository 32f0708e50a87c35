/*
 * A disposable snapshot that enumerates game process entries.
 */
namespace GarreRa.HostRuntime.Presence;

internal interface IGameProcessSnapshot : IDisposable
{
    IEnumerable<GameProcessEntry> Entries { get; }
}
