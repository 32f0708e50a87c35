/*
 * Pairs a state string from a first-use identity read with optional facts: account context,
 * generation and OAuth session.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

internal sealed record FirstUseFenlariaIdentityFacts(
    BridgeAccountContext Context,
    long Generation,
    FenlariaOAuthSession Session);

/// <summary>
/// Facts defaults to null, so a read can report only a State.
/// </summary>
internal sealed record FirstUseFenlariaIdentityRead(string State,
    FirstUseFenlariaIdentityFacts? Facts = null);
