/*
 * Classifies failures from reading an official fleet as host exceptions that carry a code and a
 * retryable flag. FromStatus handles HTTP status codes, and FromException handles any exception.
 * ForProfile reuses an existing AccountBridgeHostException or classifies the error itself, then
 * turns the code into a coarse result kind for a profile read. A cancelled token is rethrown
 * before any classification.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;

namespace GarreRa.HostRuntime.OfficialFleet;

internal static class OfficialFleetReadFailures
{
	internal static AccountBridgeOfficialFleetProfileRead ForProfile(Exception error, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		var failure = error as AccountBridgeHostException ?? FromException(error, token);
		// Only a transient code flagged retryable gives transientFailure, and reauthorization
		// counts as forbidden. Any other code, read_unavailable included, falls to unavailable.
		var kind = (failure.Code, failure.Retryable) switch
		{
			("official_fleet.read_transient", true) => "transientFailure",
			("official_fleet.read_forbidden" or "account.reauthorization_required", _) => "forbidden",
			("official_fleet.data_invalid", _) => "invalid",
			_ => "unavailable"
		};
		return new(kind, null);
	}

	internal static AccountBridgeHostException FromStatus(HttpStatusCode status) => status switch
	{
		HttpStatusCode.Unauthorized => new("account.reauthorization_required", false),
		HttpStatusCode.Forbidden => new("official_fleet.read_forbidden", false),
		HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError and <= (HttpStatusCode)599 =>
			new("official_fleet.read_transient", true),
		_ => new("official_fleet.read_unavailable", false)
	};

	internal static AccountBridgeHostException FromException(Exception error, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		return error switch
		{
			FenlariaRefreshTemporarilyUnavailableException => new AccountBridgeHostException("official_fleet.read_transient", true),
			HttpRequestException { StatusCode: {} status } => FromStatus(status),
			HttpRequestException => new AccountBridgeHostException("official_fleet.read_transient", true),
			RegexMatchTimeoutException or InvalidDataException or JsonException
				or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException =>
					new AccountBridgeHostException("official_fleet.data_invalid", false),
			IOException or OperationCanceledException or TimeoutException => new AccountBridgeHostException("official_fleet.read_transient", true),
			_ => new AccountBridgeHostException("official_fleet.read_unavailable", false)
		};
	}
}
