/*
 * Pairs a scope type string with a numeric id, compared by value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace GarreRa.HostRuntime.Auth;

internal sealed record FenlariaFleetBroadcastScope(string ScopeType, long ScopeId);
