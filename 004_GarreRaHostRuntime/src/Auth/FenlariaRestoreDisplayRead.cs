/*
 * Hands out the selected offline display owner only while the vault still treats its credential
 * version as current and no closure or cancellation has happened. Rotate can swap in a newer owner
 * for the same authority and subject, and Dispose stops both reads and rotations.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace GarreRa.HostRuntime.Auth;

internal sealed class FenlariaRestoreDisplayRead(
    WindowsTokenVault vault,
    FenlariaOfflineDisplayOwner selected,
    CancellationToken token,
    Task? drained = null,
    CancellationToken displayOwnerCancellation = default) : IDisposable
{
    private int closed;
    internal Task DrainAsync() => drained ?? Task.CompletedTask;
    internal FenlariaOfflineDisplayOwner? ReadCurrent()
    {
        var current = Volatile.Read(ref selected);
        if (Volatile.Read(ref closed) != 0 || token.IsCancellationRequested || displayOwnerCancellation.IsCancellationRequested)
            return null;
        try
        {
            // The closed, cancellation and selection checks repeat after the vault call because
            // any of them may change while it runs. ReferenceEquals drops the result if Rotate
            // replaced the owner in the meantime.
            return vault.IsRetirementCurrent(current.CredentialVersion)
                && Volatile.Read(ref closed) == 0 && !token.IsCancellationRequested
                && !displayOwnerCancellation.IsCancellationRequested && ReferenceEquals(current, Volatile.Read(ref selected))
                ? current : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException or System.Security.SecurityException or NotSupportedException)
        {
            // Vault failures of these kinds mean there is no current owner, so they do not
            // propagate.
            return null;
        }
    }
    internal void Rotate(FenlariaOfflineDisplayOwner next)
    {
        var current = Volatile.Read(ref selected);
        if (Volatile.Read(ref closed) == 0 && next.Authority == current.Authority && next.Subject == current.Subject)
            Volatile.Write(ref selected, next);
    }
    public void Dispose() => Interlocked.Exchange(ref closed, 1);
}
