/*
 * Turns per-account announcement feeds into notification candidates while keeping a persisted
 * snapshot of seen slots and entry keys per owner, so restarts and gaps never re-announce known
 * entries. Every public entry point takes _gate and first binds the owner, which may retire slot
 * bindings when the account changes. Mutate and ObserveCore load the snapshot, change it, write it
 * back when changed and bump MembershipRevision. An I/O or data failure adds the owner to _blocked
 * for this instance's lifetime. _sources keeps the last poll per source, so close, consecutive
 * polls can announce single entries.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Communities;
using GarreRa.NativeBridge;
namespace GarreRa.HostRuntime.Notifications;
internal sealed class AnnouncementNotificationObserver(AnnouncementObservationStore store,TimeProvider? time=null,Func<BridgeAccountContext,NotificationPolicySnapshot>? policies=null){
AnnouncementObservationStore _store=store;Func<BridgeAccountContext,NotificationPolicySnapshot>? _policies=policies;readonly TimeProvider _time=time??TimeProvider.System;readonly Dictionary<string,State> _sources=new(StringComparer.Ordinal);readonly HashSet<string> _blocked=new(StringComparer.Ordinal);readonly HashSet<string> _persisted=new(StringComparer.Ordinal);string? _owner;long _generation;readonly object _gate=new();long _membershipRevision;
internal long MembershipRevision=>Interlocked.Read(ref _membershipRevision);
/// <summary>
/// With no policy source every event passes; a policy that cannot be read denies the event instead
/// of throwing.
/// </summary>
internal bool Allows(BridgeAccountContext context,CommunityNotificationSource source,DateTimeOffset? occurredAt){try{return _policies is null||
NotificationOrganizationPolicy.AllowsEvent(_policies(context).Rule(source.PolicyKey),NotificationEventKind.OrganizationAnnouncement,occurredAt,
_time.GetUtcNow(),NotificationOrganizationPolicy.LocalZone(_time));}catch(Exception ex)when(ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException){return false;}}
/// <summary>
/// Only the per-source continuity state is dropped, which forces the next poll of each source to be
/// treated as non-seamless.
/// </summary>
internal void Reset(){lock(_gate)_sources.Clear();}
AnnouncementObservationStore.Snapshot Load(string owner){
 // Once an owner's file has been written or seen, its disappearance is treated as an I/O failure,
 // which blocks the owner, rather than a reason to start over from empty.
 if(_persisted.Contains(owner)&&!File.Exists(_store.PathFor(owner)))throw new IOException("Observation file disappeared.");
 // Unparseable content yields a fresh snapshot marked Changed, so the caller overwrites the bad
 // file.
 try{return _store.ReadSnapshot(owner);}catch(Exception ex)when(ex is InvalidDataException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException){Reset();return new(){Changed=true};}
}
internal void BindOwner(BridgeAccountContext? context){
 void Retire(AnnouncementObservationStore.Snapshot data){
  // Observing each slot with a null binding keeps the slot but clears what it was bound to.
  foreach(var member in data.Slots.Values.ToArray())data.Observe(member.Slot,null,member.Official);
 }
 // Rebinding is reentrant under the same Monitor lock. On a switch between two owners, both the
 // outgoing and incoming snapshots have their slots retired. A first bind, with no previous owner,
 // retires nothing.
 lock(_gate){if(context is null)return;var owner=AnnouncementObservationStore.Owner(context);if(_owner==owner)return;var oldOwner=_owner;if(oldOwner is not null){Mutate(oldOwner,Retire,()=>true);Mutate(owner,Retire,()=>true);}_owner=owner;Interlocked.Increment(ref _membershipRevision);Reset();}
}
void Mutate(string owner,Action<AnnouncementObservationStore.Snapshot> change,Func<bool> current){
 // Blocked owners are skipped silently. The write is passed current so the store can refuse a
 // stale write.
 if(_blocked.Contains(owner))return;try{var data=Load(owner);change(data);if(data.Changed){_store.WriteSnapshot(owner,data,current);_persisted.Add(owner);Interlocked.Increment(ref _membershipRevision);}}catch(Exception ex)when(ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or OverflowException){_blocked.Add(owner);Interlocked.Increment(ref _membershipRevision);Reset();}
}
internal void ObserveOfficialMembership(BridgeAccountContext context,string? source,Func<bool> current){lock(_gate){BindOwner(context);Mutate(AnnouncementObservationStore.Owner(context),data=>data.Observe(AnnouncementObservationStore.Slot("",true),
source is null?null:AnnouncementObservationStore.Binding(source,NotificationPolicyStore.OfficialFleet(source)),true),current);}}
internal void ConfirmCommunities(BridgeAccountContext context,IEnumerable<string> codes,Func<bool> current,bool removed=false){
 lock(_gate){var slots=codes.Select(code=>AnnouncementObservationStore.Slot("community:"+code.ToUpperInvariant(),false)).ToHashSet();
 // With removed, the listed community slots are cleared; otherwise every community slot not listed
 // is cleared. Official slots are never touched.
 Mutate(AnnouncementObservationStore.Owner(context),data=>{foreach(var slot in data.Slots.Values.Where(s=>!s.Official&&(removed?slots.Contains(s.Slot):!slots.Contains(s.Slot))).ToArray())data.Observe(slot.Slot,null,false);},current);}
}
internal IReadOnlyList<CommunityNotificationCandidate> Observe(BridgeAccountContext context,long generation,CommunityNotificationFeed feed,
Func<bool> current){lock(_gate)return ObserveCore(context,generation,feed,current);}
IReadOnlyList<CommunityNotificationCandidate> ObserveCore(BridgeAccountContext context,long generation,CommunityNotificationFeed feed,
Func<bool> current){
// A change of owner or generation discards continuity, because the timing gaps in State are only
// comparable within one run.
BindOwner(context);var owner=AnnouncementObservationStore.Owner(context);if(_blocked.Contains(owner)){Reset();return[];}if(!feed.IsBounded){Reset();return[];}if(_owner!=owner||_generation!=generation)Reset();
var pending=new Dictionary<string,State>(StringComparer.Ordinal);var candidates=new List<CommunityNotificationCandidate>();try{
var data=Load(owner);var baselines=data.Keys;var presentSlots=new HashSet<string>(StringComparer.Ordinal);
foreach(var source in feed.Sources.Where(s=>ValidIdentity(s.AnnouncementIdentity)&&!string.IsNullOrWhiteSpace(s.PolicyKey))){
var official=source.SourceKind==OrganizationNotificationSourceKind.OfficialFleet;var slot=AnnouncementObservationStore.Slot(source.AnnouncementIdentity!,official);presentSlots.Add(slot);
data.Observe(slot,AnnouncementObservationStore.Binding(source.AnnouncementIdentity,source.PolicyKey),official);}
// Confirmed official membership with no official source clears the official slot, which has the
// empty identity.
if(feed.OfficialMembershipConfirmed&&feed.OfficialMembershipSource is null)data.Observe(AnnouncementObservationStore.Slot("",true),null,true);
// Confirmed communities retire any community slot whose source is missing from this feed.
if(feed.CommunitiesConfirmed)foreach(var stale in data.Slots.Values.Where(s=>!s.Official&&!presentSlots.Contains(s.Slot)).ToArray())data.Observe(stale.Slot,null,false);
var policy=_policies?.Invoke(context);
var zone=NotificationOrganizationPolicy.LocalZone(_time);
if(File.Exists(_store.PathFor(owner)))_persisted.Add(owner);
var membershipChanged=false;foreach(var source in feed.Sources){var page=source.Announcements;if(page is null)continue;var announcementIdentity=source.AnnouncementIdentity;if(announcementIdentity is null||announcementIdentity.Length<=0||announcementIdentity.Length>68+4+200||
announcementIdentity.Any(char.IsControl)||page.Entries.Length>100
||page.Entries.Any(e=>string.IsNullOrWhiteSpace(e.Id)||e.Id.Length>128||e.PublishedAt>page.ServerTime)||
page.Entries.Select(e=>e.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=page.Entries.Length||
string.IsNullOrWhiteSpace(source.PolicyKey))continue;
var official=source.SourceKind==OrganizationNotificationSourceKind.OfficialFleet;var sourceKey=source.SourceKey;var baseline=AnnouncementObservationStore.Baseline(
owner,announcementIdentity,source.PolicyKey,data.Slots[AnnouncementObservationStore.Slot(announcementIdentity,official)].Epoch);
var firstBaseline=!baselines.Contains(baseline);var previous=_sources.GetValueOrDefault(sourceKey);
// Seamless means the same baseline, and a received time and a server time that each moved forward
// by at most 30 seconds. The monotonic clock must also show at most 30 seconds since the previous
// poll.
var seamless=previous is not null&&previous.Baseline==baseline&&
feed.ReceivedAt>previous.Received&&feed.ReceivedAt-previous.Received<=TimeSpan.FromSeconds(30)&&page.ServerTime>previous.Server&&
page.ServerTime-previous.Server<=TimeSpan.FromSeconds(30)&&_time.GetElapsedTime(previous.Timestamp)<=TimeSpan.FromSeconds(30);
var matchingSources=0;
// Keys already in the snapshot are skipped, so each entry is counted at most once per owner.
foreach(var it in page.Entries){var key=AnnouncementObservationStore.Key(owner,announcementIdentity,it.Id);if(!baselines.Add(key))continue;membershipChanged=true;
var eligible=it.Published&&it.PublishedAt!=default&&!NotificationOrganizationPolicy.Quiet(policy?.Rule(source.PolicyKey).QuietHours,it.PublishedAt,zone);
if(eligible)matchingSources++;
// In a seamless poll, each new eligible entry published after the previous server time becomes its
// own candidate with count 0.
if(seamless&&eligible&&it.PublishedAt>previous!.Server){candidates.Add(new(sourceKey,NotificationEventKind.OrganizationAnnouncement,it.PublishedAt,0));}}
// After a gap, new eligible entries collapse into one summary candidate. For example, 3 such
// entries give one candidate at feed.ReceivedAt with count 3, and counts are capped at 100. A
// first baseline announces nothing and only records entries.
if(!seamless&&!firstBaseline&&matchingSources>0)
candidates.Add(new(sourceKey,NotificationEventKind.OrganizationAnnouncement,feed.ReceivedAt,Math.Min(matchingSources,100)));
membershipChanged|=baselines.Add(baseline);pending[sourceKey]=new(page.ServerTime,feed.ReceivedAt,_time.GetTimestamp(),baseline);}
if(membershipChanged||data.Changed){_store.WriteSnapshot(owner,data,current);_persisted.Add(owner);}
if(data.Changed)Interlocked.Increment(ref _membershipRevision);
// If the poll is no longer current, nothing is returned and continuity is cleared. Otherwise
// _sources is replaced, so a source absent from this poll loses continuity.
if(!current()){Reset();return[];}_sources.Clear();foreach(var item in pending)_sources.Add(item.Key,item.Value);_owner=owner;_generation=generation;
// Only the first candidate for each source is kept.
return candidates.GroupBy(c=>c.SourceKey).Select(g=>g.First()).ToArray();}
catch(Exception ex)when(ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or OverflowException)
{_blocked.Add(owner);Reset();return[];}
}
static bool ValidIdentity(string? identity)=>identity is{Length:>0}value&&value.Length<=68+4+200&&!value.Any(char.IsControl);
/// <summary>
/// Server and Received are the times the previous poll reported. Timestamp is a monotonic
/// TimeProvider reading.
/// </summary>
sealed record State(DateTimeOffset Server,DateTimeOffset Received,long Timestamp,string Baseline);
}
