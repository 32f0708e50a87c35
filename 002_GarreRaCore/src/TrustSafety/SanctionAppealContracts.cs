/*
 * Contracts for a reviewer's appeal decision, an admin queue of appeal summaries with its filter
 * and update time, and one appeal's detail with account, sanction and audit trail.
 */
using System;

namespace GarreRa.Core.TrustSafety;

public sealed record ReviewSanctionAppealRequestContract(
    string Status,
    string Reviewer,
    string InternalNote,
    string OutcomeSummary,
    string ClientRequestId = null);

public sealed record AdminSanctionAppealQueueContract(
    AdminSanctionAppealSummaryContract[] Appeals,
    string StatusFilter,
    DateTimeOffset UpdatedAt);

public sealed record AdminSanctionAppealDetailContract(
    SanctionAppealRecordContract Appeal,
    string AccountId,
    AccountSanctionContract Sanction,
    ReportAuditEntryContract[] AuditTrail);
