/*
 * Maps HTTP statuses and exceptions from a profile read to AccountBridgeHostException codes and
 * marks which of them are retryable; IsReadFailure recognizes every code these mappings produce.
 */
using System;
using System.Text.Json;
namespace GarreRa.HostRuntime.Account;
internal static class PersonalProfileReadFailures
{
  internal static bool IsReadFailure(string code) => code is
    "personal_profile.read_unavailable" or "personal_profile.read_transient" or "personal_profile.read_forbidden" or "personal_profile.data_invalid"
    or "account.reauthorization_required";
  internal static AccountBridgeHostException FromStatus(System.Net.HttpStatusCode status) => status switch
  {
    >= System.Net.HttpStatusCode.InternalServerError and <= (System.Net.HttpStatusCode)599 => Unavailable(true),
    System.Net.HttpStatusCode.Unauthorized => new("account.reauthorization_required"),
    System.Net.HttpStatusCode.Forbidden => new("personal_profile.read_forbidden"),
    System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests => Unavailable(true),
    _ => Unavailable(false)
  };
  internal static AccountBridgeHostException FromException(Exception error, System.Threading.CancellationToken token)
  {
    // Cancellation of the caller's own token propagates unchanged; any other cancellation is
    // treated as transient below.
    token.ThrowIfCancellationRequested();
    return error switch
    {
      Auth.FenlariaRefreshTemporarilyUnavailableException => Unavailable(true),
      System.Net.Http.HttpRequestException requestError when requestError.StatusCode is { } status => FromStatus(status),
      System.Net.Http.HttpRequestException => Unavailable(true),
      OperationCanceledException or System.IO.IOException => Unavailable(true),
      JsonException or InvalidOperationException or System.IO.InvalidDataException => new("personal_profile.data_invalid"),
      _ => Unavailable(false)
    };
  }
  private static AccountBridgeHostException Unavailable(bool retryable) => new(retryable ? "personal_profile.read_transient" : "personal_profile.read_unavailable", retryable);
}
