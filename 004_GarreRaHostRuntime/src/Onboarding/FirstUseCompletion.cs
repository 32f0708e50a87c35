/*
 * Persisted record of a finished first-use completion: every field except LogDeferred and
 * Unconfirmed must be present in JSON, and Unconfirmed is never serialized.
 */
using System.Text.Json.Serialization;
namespace GarreRa.HostRuntime.Onboarding;

internal sealed record FirstUseCompletion([property: JsonRequired] long Revision, [property: JsonRequired] string OperationId, [property: JsonRequired] DateTimeOffset CompletedAt, [property: JsonRequired] string Mode, [property: JsonRequired] string ProfileId, [property: JsonRequired] string SourceKey, bool LogDeferred = false, [property: JsonIgnore] bool Unconfirmed = false);
