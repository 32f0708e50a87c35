namespace GarreRa.HostRuntime.Presence;

/// <summary>
/// One process as a snapshot lists it: its id and its executable file name (for example
/// "StarCitizen.exe"), never its path. Equal entries name the same listed process, so the cache can
/// key held handles and backoff by entry.
/// </summary>
internal sealed record GameProcessEntry(int Pid, string Name);
