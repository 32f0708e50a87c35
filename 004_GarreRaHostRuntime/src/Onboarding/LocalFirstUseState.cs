/*
 * Declares first-use progress and device-profile records; JsonRequired makes deserialization fail
 * when any property is absent, including ProfileId, which may still be null.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.HostRuntime.Notifications;
using GarreRa.HostRuntime.Reminders;
using GarreRa.HostRuntime.Settings;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed record LocalFirstUseProgress([property: JsonRequired] string Step, [property: JsonRequired] string Mode, [property: JsonRequired] string SourceKey, [property: JsonRequired] string EvidenceKey, [property: JsonRequired] string? ProfileId = null);
internal sealed record LocalDeviceProfile([property: JsonRequired] string Id, [property: JsonRequired] string Handle, [property: JsonRequired] DateTimeOffset ConfirmedAt);
