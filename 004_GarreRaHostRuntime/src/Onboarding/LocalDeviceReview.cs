/*
 * Holds the four values that identify one saved device review. JSON must supply each of them, even
 * when the value is null. Empty gives revision zero with no operation, save time or fingerprint.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.HostRuntime.Notifications;
using GarreRa.HostRuntime.Overlay;
using GarreRa.HostRuntime.Reminders;
using GarreRa.HostRuntime.Settings;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed record LocalDeviceReview(
    [property: JsonRequired] long Revision,
    [property: JsonRequired] string? OperationId,
    [property: JsonRequired] DateTimeOffset? SavedAt,
    [property: JsonRequired] string? Fingerprint)
{
    internal static LocalDeviceReview Empty => new(0, null, null, null);
}
