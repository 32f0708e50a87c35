using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Achievements;

/// <summary>
/// The platform's own achievements of the signed-in member, through its app API: the list, read
/// into a catalog whose ids are "fenlaria-" and the platform's number, and the trigger that has the
/// platform evaluate the member's achievements again. A refused bearer is refreshed once; an
/// account that is no longer signed in fails with account.context_changed.
/// </summary>
internal sealed class FenlariaAchievementClient(FenlariaAccountBridgeHost account)
{
    private const string ListRoute = "app-api/member/achievement/list";
    private const string TriggerRoute = "app-api/member/achievement/trigger";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Item(long Id, string Name, string? Title, string? Description, string? Condition, string? ImageUrl,
        string? Rarity, string Type, bool Unlocked, DateTimeOffset? UnlockedAt, decimal? CurrentValue, decimal? TargetValue, int Sort);

    internal Task TriggerAsync(BridgeAccountContext context, CancellationToken token) =>
        SendAsync(context, HttpMethod.Post, TriggerRoute, token);

    internal async Task<FenlariaAchievementCatalog> ReadAsync(BridgeAccountContext context, CancellationToken token)
    {
        var data = await SendAsync(context, HttpMethod.Get, ListRoute, token).ConfigureAwait(false);
        var items = data.Deserialize<Item[]>(Json) ?? throw new FenlariaApiProtocolException("The achievement list is missing.");
        var catalog = new FenlariaAchievementCatalog(1, DateTimeOffset.UtcNow, [.. items.Select(static item => new FenlariaAchievementItem(
            $"fenlaria-{item.Id}", item.Name, item.Title, item.Description, item.Condition, item.ImageUrl, item.Rarity, item.Type,
            item.Unlocked, item.UnlockedAt, item.CurrentValue, item.TargetValue, item.Sort))]);
        catalog.Validate();
        return catalog;
    }

    private async Task<JsonElement> SendAsync(BridgeAccountContext context, HttpMethod method, string route, CancellationToken token)
    {
        var session = account.CurrentContext == context ? account.CurrentSession : null;
        if (session is null) throw new AccountBridgeHostException("account.context_changed");
        var (data, _) = await account.Client.SendResourceRequestAsync(session,
            (active, ct) => account.Client.SendAsync(active, method, route, null, ct), token, null).ConfigureAwait(false);
        return data;
    }
}
