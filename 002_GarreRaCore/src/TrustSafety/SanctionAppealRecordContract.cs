namespace GarreRa.Core.TrustSafety;

/// <summary>
/// One appeal against a sanction: the account's statement, its review status (pending, upheld or
/// lifted) and, once reviewed, when and with what outcome.
/// </summary>
public sealed record SanctionAppealRecordContract(
    string AppealId,
    string SanctionId,
    string Status,
    string Statement,
    DateTimeOffset SubmittedAt,
    DateTimeOffset? ReviewedAt = null,
    string? OutcomeSummary = null);
