/*
 * Saves, loads and deletes refresh tokens keyed by account key, and loads the active account key.
 */
namespace GarreRa.HostRuntime.Auth;

public interface ITokenVault
{
    void SaveRefreshToken(string accountKey, string refreshToken);

    string? LoadRefreshToken(string accountKey);

    string? LoadActiveAccountKey();

    void DeleteRefreshToken(string accountKey);
}
