/*
 * Value record pairing a Binding string with a process id.
 */
namespace GarreRa.HostRuntime.Notifications;

public sealed record GameStartupHintContent(string Binding, int ProcessId);
