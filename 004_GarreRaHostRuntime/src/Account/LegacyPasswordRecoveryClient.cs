using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// Password recovery of the older account at the relay: a reset code is mailed to the account,
/// and the code with a new password sets it. The relay answers a code request the same way for
/// every name, so no account can be probed with it.
/// </summary>
internal sealed class LegacyPasswordRecoveryClient(HttpClient relay)
{
    /// <summary>
    /// Reads a JSON body of at most <paramref name="maximumBytes"/> whose root is of
    /// <paramref name="kind"/>; anything else throws <see cref="JsonException"/>.
    /// </summary>
    internal static async Task<JsonDocument> ReadBoundedJsonAsync(HttpContent content, CancellationToken token, int maximumBytes,
        JsonValueKind kind)
    {
        if (content.Headers.ContentLength > maximumBytes) throw new JsonException("The body is too large.");
        await using var stream = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maximumBytes) throw new JsonException("The body is too large.");
            buffer.Write(chunk, 0, read);
        }
        var document = JsonDocument.Parse(buffer.ToArray(), new JsonDocumentOptions { MaxDepth = 32 });
        if (document.RootElement.ValueKind == kind) return document;
        document.Dispose();
        throw new JsonException("The body has another shape.");
    }

    internal async Task SendCodeAsync(string accountName, CancellationToken token)
    {
        using var response = await relay.PostAsJsonAsync("api/legacy/v1/password-reset/code", new { accountName }, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw Unavailable(response.StatusCode);
    }

    /// <summary>
    /// Sets <paramref name="password"/> with the mailed <paramref name="code"/>. A code the relay
    /// does not accept for this account is account.password_reset_code_invalid.
    /// </summary>
    internal async Task ConfirmAsync(string accountName, string code, string password, CancellationToken token)
    {
        using var response = await relay.PostAsJsonAsync("api/legacy/v1/password-reset/confirm",
            new { accountName, code, newPassword = password }, token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.BadRequest) throw new AccountBridgeHostException("account.password_reset_code_invalid");
        if (!response.IsSuccessStatusCode) throw Unavailable(response.StatusCode);
    }

    private static AccountBridgeHostException Unavailable(HttpStatusCode status) =>
        new("account.password_reset_unavailable", status is HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError, status);
}
