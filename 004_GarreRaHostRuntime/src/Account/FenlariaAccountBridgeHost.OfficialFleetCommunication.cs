/*
 * Serves the official fleet's announcement, rally and activity-wait calls from the front end. Most
 * calls start from a governance read that supplies the session, the current fleet and an
 * authorization context, then call the fleet service through FleetCallAsync and answer with an
 * anonymous shape. Announcement changes go through a journal session: the record for a requestId
 * is saved as prepared, checked against the ManageAnnouncements decision and the timeline
 * revision, moved to sendStarted or rejected, and finally to accepted, rejected or unknown. The
 * record is saved after each step, so a repeated requestId continues from its stored phase. The
 * two waits share WaitFleetAsync and differ only in activity kind and schema version.
 */
using System.Text.Json;
using GarreRa.Core.FleetAnnouncements;
using GarreRa.Core.FleetBroadcasts;
using GarreRa.Core.Organizations;
using GarreRa.HostRuntime.Communities;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The official fleet's communication: the announcement timeline its managers keep, the rally
/// broadcasts shown to its members, and the waits for the fleet's next activity. Publishing an
/// announcement or a rally needs the capability the organization policy grants for it.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost
{
    public async Task<object> ReadOfficialFleetAnnouncementEditorAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var governance = await ReadGovernanceAsync(context, payload, token).ConfigureAwait(false);
        var timeline = await FleetCallAsync(governance.Session, HttpMethod.Get, "announcements?sid=" + Uri.EscapeDataString(governance.Fleet.Sid),
            null, token).ConfigureAwait(false);
        // The policyRevision and timelineRevision returned here are what a later manage request
        // must send back; the manage path compares both before anything is sent.
        var decision = OrganizationAuthorizationPolicy.EvaluateUse(governance.Context, OrganizationCapabilityCatalog.ManageAnnouncements);
        return new
        {
            schemaVersion = 1,
            sourceRef = governance.Fleet.SourceRef,
            policyRevision = governance.Context.Policy.Revision,
            timelineRevision = timeline.GetProperty("revision").GetInt64(),
            canManage = decision.Outcome == OrganizationAuthorizationOutcome.Allowed,
            decision = DecisionView(decision),
            limits = new { title = AnnouncementAttemptJournal.MaximumTitleLength, content = AnnouncementAttemptJournal.MaximumContentLength },
            announcements = timeline.GetProperty("announcements"),
        };
    }

    /// <summary>
    /// Publishes, edits or withdraws an announcement once per requestId, through the account's
    /// recovery journal as role templates are: the operation is kept before it is sent, refused
    /// locally when the policy does not let the account manage announcements or the policy or
    /// timeline moved on since the editor was read, and answered from the journal when repeated.
    /// </summary>
    public async Task<object> ManageOfficialFleetAnnouncementsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var governance = await ReadGovernanceAsync(context, payload, token).ConfigureAwait(false);
        // A missing or non-string field reads as an empty string, so a withdraw with no title or
        // content still builds an intent.
        string Field(string name) => payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        // policyRevision and timelineRevision are required and answer
        // official_fleet.invalid_request when absent; itemRevision stays null when absent. The
        // whole intent is fingerprinted below, so reusing a requestId with any field changed is
        // refused as request_reused.
        var intent = new AnnouncementJournalIntent(governance.Fleet.SourceRef, ScopeKey(governance), AuthorityBinding(governance),
            FleetText(payload, "action"), Optional<long>(payload, "policyRevision") ?? throw new AccountBridgeHostException("official_fleet.invalid_request"),
            Optional<long>(payload, "timelineRevision") ?? throw new AccountBridgeHostException("official_fleet.invalid_request"),
            Field("announcementId"), Optional<int>(payload, "itemRevision"), Field("title"), Field("content"));
        return await JournalAsync(context, payload, async session =>
        {
            var requestId = FleetText(payload, "requestId");
            // A new requestId gets a prepared record that is saved before any check or send, so a
            // later call with the same requestId finds it and resumes from its phase.
            var record = session.Find(requestId);
            if (record is null)
            {
                record = new(requestId, AnnouncementAttemptJournal.OperationId(JournalAccount(context), Settings.ApiBase, requestId), intent,
                    AnnouncementAttemptJournal.Fingerprint(intent), BridgeFingerprint(payload), DateTimeOffset.UtcNow, "prepared");
                await session.SaveAsync(record).ConfigureAwait(false);
            }
            else if (record.Fingerprint != AnnouncementAttemptJournal.Fingerprint(intent))
                throw new AccountBridgeHostException("official_fleet.request_reused");
            // Only a prepared record is checked. A record left in sendStarted or unknown skips
            // these checks and is sent again with the same OperationId, which derives only from
            // the account, the API base and the requestId.
            if (record.Phase == "prepared")
            {
                var decision = OrganizationAuthorizationPolicy.EvaluateUse(governance.Context, OrganizationCapabilityCatalog.ManageAnnouncements);
                // For example, Allowed with intent.PolicyRevision 7 while the policy is now at 8
                // gives refreshRequired; Unavailable gives unavailable, Invalid gives dataInvalid,
                // and any other outcome gives notAllowed.
                var error = decision.Outcome switch
                {
                    OrganizationAuthorizationOutcome.Allowed => intent.PolicyRevision != governance.Context.Policy.Revision ? "refreshRequired" : null,
                    OrganizationAuthorizationOutcome.Unavailable => "unavailable",
                    OrganizationAuthorizationOutcome.Invalid => "dataInvalid",
                    _ => "notAllowed",
                };
                // Only when the policy check passed is the timeline read again. If the editor was
                // read at revision 12 and the timeline is now at 13, the request becomes
                // announcementsChanged instead of being sent.
                if (error is null && (await FleetCallAsync(governance.Session, HttpMethod.Get, "announcements?sid=" + Uri.EscapeDataString(governance.Fleet.Sid),
                        null, token).ConfigureAwait(false)).GetProperty("revision").GetInt64() != intent.TimelineRevision)
                    error = "announcementsChanged";
                // The phase is persisted before the network send, so an interrupted send leaves
                // sendStarted rather than prepared.
                await session.SaveAsync(record = error is null ? record with { Phase = "sendStarted" } : record with { Phase = "rejected", Error = error })
                    .ConfigureAwait(false);
            }
            // Final phases answer from the journal without calling the service, which is what lets
            // a repeated request return the first result.
            if (record.Phase is "accepted" or "rejected") return AnnouncementOutcome(record);
            try
            {
                // The action is matched by name: publish and edit are explicit, and any other
                // action string builds a withdraw request. Edit and withdraw carry itemRevision,
                // and all three carry the record's OperationId.
                object body = intent.Action switch
                {
                    "publish" => new FleetAnnouncementPublishRequestContract(governance.Fleet.Sid, intent.Title, intent.Content, record.OperationId),
                    "edit" => new FleetAnnouncementEditRequestContract(governance.Fleet.Sid, intent.AnnouncementId, intent.ItemRevision!.Value,
                        intent.Title, intent.Content, record.OperationId),
                    _ => new FleetAnnouncementWithdrawRequestContract(governance.Fleet.Sid, intent.AnnouncementId, intent.ItemRevision!.Value,
                        record.OperationId),
                };
                // The policy revision the intent was checked against travels in the query; the
                // receipt keeps the service's policy revision, timeline revision and audit
                // sequence.
                var done = (await FleetCallAsync(governance.Session, HttpMethod.Post, $"announcements/{intent.Action}?policyRevision={intent.PolicyRevision}",
                    body, token).ConfigureAwait(false)).Deserialize<FleetAnnouncementMutationResponseContract>(GovernanceJson)!;
                record = record with { Phase = "accepted", Receipt = new(done.Timeline.PolicyRevision, done.Timeline.Revision, done.Timeline.AuditSequence) };
            }
            catch (AccountBridgeHostException refused) when (refused.Code is "official_fleet.announcements_changed" or "official_fleet.policy_changed"
                && record.Phase == "sendStarted")
            {
                // Only while the record is sendStarted do these two service refusals count as a
                // definite rejection, mapped to the same local reasons as the checks above. From
                // the unknown phase they fall through to the next catch.
                record = record with { Phase = "rejected", Error = refused.Code == "official_fleet.policy_changed" ? "refreshRequired" : "announcementsChanged" };
            }
            catch (AccountBridgeHostException) when (!token.IsCancellationRequested)
            {
                // FleetCallAsync turns service and transport failures into
                // AccountBridgeHostException, so any other refusal leaves the outcome unknown. A
                // later call with the same requestId sends again. On cancellation the exception
                // escapes and the record stays as last saved.
                record = record with { Phase = "unknown", Error = "outcomeUnknown" };
            }
            // Saves the final phase, so a later outcome read or repeat reports it.
            await session.SaveAsync(record).ConfigureAwait(false);
            return AnnouncementOutcome(record);
        }, token).ConfigureAwait(false);
    }

    public async Task<object> ReadOfficialFleetAnnouncementOutcomeAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var requestId = FleetText(payload, "requestId");
        // A read-only lookup: an unknown requestId answers phase none with a null error and
        // receipt rather than failing.
        return await JournalAsync(context, payload, session => Task.FromResult(session.Find(requestId) is { } record
            ? AnnouncementOutcome(record) : new { schemaVersion = 1, requestId, phase = "none", error = (string?)null, receipt = (object?)null }), token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Shares its fields with the none answer above, so an outcome always has the same shape
    /// whether or not a record exists.
    /// </summary>
    private static object AnnouncementOutcome(AnnouncementJournalRecord record) =>
        new { schemaVersion = 1, requestId = record.RequestId, phase = record.Phase, error = record.Error, receipt = (object?)record.Receipt };

    /// <summary>
    /// What the fleet's members read: its announcements and the rally broadcasts still showing,
    /// with whether this account may send one.
    /// </summary>
    public async Task<object> OfficialFleetCommunicationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var governance = await ReadGovernanceAsync(context, payload, token).ConfigureAwait(false);
        var data = await FleetCallAsync(governance.Session, HttpMethod.Get, "communication?sid=" + Uri.EscapeDataString(governance.Fleet.Sid), null, token)
            .ConfigureAwait(false);
        var feed = data.GetProperty("broadcasts").Deserialize<FleetBroadcastFeedContract>(GovernanceJson)!;
        // Expiry is judged against the feed's own ServerTime, not this device's clock; a broadcast
        // whose ExpiresAt equals ServerTime is dropped. CanPublish is replaced by the local
        // ManageRally decision.
        feed = feed with
        {
            Broadcasts = [.. feed.Broadcasts.Where(broadcast => broadcast.ExpiresAt > feed.ServerTime)],
            CanPublish = OrganizationAuthorizationPolicy.EvaluateUse(governance.Context, OrganizationCapabilityCatalog.ManageRally).Outcome
                == OrganizationAuthorizationOutcome.Allowed,
        };
        return new
        {
            schemaVersion = 1,
            sourceRef = governance.Fleet.SourceRef,
            timelineRevision = data.GetProperty("timelineRevision").GetInt64(),
            announcements = data.GetProperty("announcements"),
            broadcasts = feed,
        };
    }

    /// <summary>
    /// Sends a rally broadcast to the fleet's members; the policy must let the account manage rallies.
    /// </summary>
    public async Task<object> OfficialFleetRallyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var governance = await ReadGovernanceAsync(context, payload, token).ConfigureAwait(false);
        // The capability is checked before the request is built. message and clientRequestId must
        // be non-empty strings of at most 256 characters, or the call answers
        // official_fleet.invalid_request.
        RequireAllowed(OrganizationAuthorizationPolicy.EvaluateUse(governance.Context, OrganizationCapabilityCatalog.ManageRally));
        var request = new FleetBroadcastPublishRequestContract(governance.Fleet.Sid, FleetText(payload, "message"),
            Read<FleetBroadcastAppearanceContract>(payload, "appearance"), FleetText(payload, "clientRequestId"));
        // Unlike announcements, a rally is not journaled; the clientRequestId is passed to the
        // service as given.
        var sent = await FleetCallAsync(governance.Session, HttpMethod.Post, "broadcasts", request, token).ConfigureAwait(false);
        return new { schemaVersion = 1, sourceRef = governance.Fleet.SourceRef, broadcast = sent.Deserialize<FleetBroadcastContract>(GovernanceJson) };
    }

    /// <summary>
    /// Fleet activity uses kind fleet and answers with schema version 1.
    /// </summary>
    public Task<object> WaitOfficialFleetActivityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        WaitFleetAsync(context, payload, "fleet", 1, token);

    /// <summary>
    /// Runtime-member activity uses kind runtime and answers with schema version 2.
    /// </summary>
    public Task<object> WaitOfficialFleetRuntimeActivityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        WaitFleetAsync(context, payload, "runtime", 2, token);

    /// <summary>
    /// Waits until the fleet's activity (announcements, rallies, policy) or its runtime members
    /// moved past the sequence <c>after</c> the front end saw; the service ends a wait with nothing
    /// new after a while, and the answer then says changed false.
    /// </summary>
    private async Task<object> WaitFleetAsync(BridgeAccountContext context, JsonElement payload, string kind, int schemaVersion, CancellationToken token)
    {
        var session = RequireSession(context);
        var fleet = await RequireCurrentFleetAsync(session, payload, token).ConfigureAwait(false);
        // A missing after counts as 0, so the first wait reports any activity at all as changed.
        var after = Optional<long>(payload, "after") ?? 0;
        var data = await FleetCallAsync(session, HttpMethod.Get, $"activity?sid={Uri.EscapeDataString(fleet.Sid)}&kind={kind}&after={after}", null, token)
            .ConfigureAwait(false);
        var sequence = data.GetProperty("sequence").GetInt64();
        // changed is decided here, not by the service. With after 40, a timeout returning sequence
        // 40 gives false and a sequence of 43 gives true; a sequence below after also gives false.
        return new { schemaVersion, sourceRef = fleet.SourceRef, sequence, changed = sequence > after };
    }
}
