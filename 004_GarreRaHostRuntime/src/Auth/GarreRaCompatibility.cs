/*
 * Defines the outcomes of identity linking and Fenlaria session restore. Also defines the
 * authorization clients for identity links and profile writes, and a store for the legacy
 * migration credential.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Communities;
using GarreRa.HostRuntime.LegacyRelay;

namespace GarreRa.HostRuntime.Auth;

public enum IdentityLinkOutcome
{
    NoLegacyCredential,
    AlreadyLinked,
    Linked,
    Conflict,
    ExistingLinkMismatch
}

/// <summary>
/// NotAttempted is 0, so a restore outcome that was never set reads as NotAttempted.
/// </summary>
public enum FenlariaSessionRestoreOutcome
{
    NotAttempted,
    Restored,
    NoStoredCredential,
    CredentialTemporarilyUnavailable,
    ReauthorizationRequired
}

public interface IIdentityLinkAuthorizationClient
{
    /// <summary>
    /// Takes the current session and returns a session. Progress text goes to reportProgress when
    /// the caller passes one; the parameter defaults to null.
    /// </summary>
    Task<FenlariaOAuthSession> AuthorizeIdentityLinkAsync(
        FenlariaOAuthSession currentSession,
        CancellationToken cancellationToken,
        Action<string>? reportProgress = null);
}

public interface IProfileWriteAuthorizationClient
{
    Task<FenlariaOAuthSession> AuthorizeProfileWriteAsync(
        FenlariaOAuthSession currentSession,
        CancellationToken cancellationToken,
        Action<string>? reportProgress = null);
}

/// <summary>
/// Holds at most one credential through Save, Load and Delete; Load returns null when there is
/// nothing to return.
/// </summary>
public interface ILegacyMigrationCredentialStore
{
    void Save(LegacyMigrationCredential credential);

    LegacyMigrationCredential? Load();

    void Delete();
}
