using System.Text.Json;

namespace GarreRa.PrivateAppearances.GaldaLia.Client;

internal sealed partial class NordeZoClient
{
    /// <summary>
    /// A receipt is exactly {revision, totalMs, owned, leaseId, nextSequence}: numbers, an array of
    /// strings and a GUID string or null. Any other body is not a receipt.
    /// </summary>
    private static bool TryReceipt(JsonElement root, out AccountProgressReceipt? receipt)
    {
        receipt = null;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.EnumerateObject().Select(x => x.Name).Order(StringComparer.Ordinal).SequenceEqual(
                ["leaseId", "nextSequence", "owned", "revision", "totalMs"]))
            return false;
        var owned = root.GetProperty("owned");
        var lease = root.GetProperty("leaseId");
        if (root.GetProperty("revision").ValueKind != JsonValueKind.Number ||
            !root.GetProperty("revision").TryGetInt64(out var revision) ||
            root.GetProperty("totalMs").ValueKind != JsonValueKind.Number ||
            !root.GetProperty("totalMs").TryGetInt64(out var totalMs) ||
            root.GetProperty("nextSequence").ValueKind != JsonValueKind.Number ||
            !root.GetProperty("nextSequence").TryGetInt64(out var nextSequence) ||
            owned.ValueKind != JsonValueKind.Array ||
            owned.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String))
            return false;
        Guid? leaseId = null;
        if (lease.ValueKind != JsonValueKind.Null)
        {
            if (lease.ValueKind != JsonValueKind.String || !lease.TryGetGuid(out var parsed))
                return false;
            leaseId = parsed;
        }
        receipt = new(revision, totalMs, owned.EnumerateArray().Select(x => x.GetString()!).ToArray(),
            leaseId, nextSequence);
        return true;
    }

    /// <summary>
    /// The error codes the progress owner acts on get their own exception; any other code stays a
    /// ProgressClientFailure.
    /// </summary>
    private static Exception Failure(string code) => code switch
    {
        ProgressConflictException.Code => new ProgressConflictException(),
        ProgressRestartException.Code => new ProgressRestartException(),
        ProgressUnavailableException.Code => new ProgressUnavailableException(),
        _ => new ProgressClientFailure(code)
    };
}
