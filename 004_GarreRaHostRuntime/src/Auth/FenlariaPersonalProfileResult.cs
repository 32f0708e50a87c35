/*
 * Pairs a personal profile document with an OAuth session in one immutable record.
 */
using GarreRa.Core.Profiles;
using GarreRa.HostRuntime.Account;

namespace GarreRa.HostRuntime.Auth;

public sealed record FenlariaPersonalProfileResult(
    PersonalProfileDocumentContract Profile,
    FenlariaOAuthSession ActiveSession)
{
    /// <summary>
    /// This property is outside the positional constructor, so it keeps its default unless it is
    /// set in an initializer or a with-expression. Only this assembly can see it, yet record
    /// equality still compares it.
    /// </summary>
    internal PersonalProfilePublicHeader Restricted { get; init; }
}
