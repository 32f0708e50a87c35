/*
 * Persists the progress of a selected legacy-profile import for each account, so that preview,
 * consent and local application can resume across runs. RunAsync derives an owner key, takes an
 * exclusive lock file, decrypts and validates any existing journal and its showcase side file,
 * then hands a Session to the caller. Session methods move one Intent through staging,
 * confirmation and application. Every change goes through the persist callback, which rewrites
 * both files by temp-file replacement before the Session's in-memory intent is updated. Session
 * calls made after the action's task completes run without the lock.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarreRa.Core.Profiles;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Hangar;
using GarreRa.NativeBridge;
namespace GarreRa.HostRuntime.Profiles;
internal sealed partial class SelectedProfileImportCoordinator {
  /// <summary>
  /// Limit caps the journal when it is read back, applied to both the encrypted file and its
  /// decrypted bytes. Writes use a tighter 262144-byte cleartext cap, which leaves room for
  /// encryption overhead under this limit.
  /// </summary>
  private readonly LocalPersonalProfileStore profiles; private readonly LocalHangarStore? hangar; private const int Limit=512*1024;
  /// <summary>
  /// Skipping unmapped members drops any JSON property the Disk records don't declare instead of
  /// failing, which is how FrozenBytes trims an Intent to its on-disk shape.
  /// </summary>
  private static readonly JsonSerializerOptions ProjectionJson=new(LocalPersonalProfileStore.Json){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip};
  /// <summary>
  /// The envelope is round-tripped through DiskEnvelope, so only fields declared by the Disk
  /// records are written. The showcase fields of LocalProfileContent have no Disk counterpart and
  /// are dropped here, which is why they are kept in the separate .showcases file. The intermediate
  /// buffer is zeroed after use.
  /// </summary>
  private static byte[] FrozenBytes(string key,Intent value){var input=JsonSerializer.SerializeToUtf8Bytes(new Envelope(1,key,value),LocalPersonalProfileStore.Json); try{return JsonSerializer.SerializeToUtf8Bytes(JsonSerializer.Deserialize<DiskEnvelope>(input,ProjectionJson),LocalPersonalProfileStore.Json);}finally{CryptographicOperations.ZeroMemory(input);}}
  /// <summary>
  /// Without a hangar store, staging records no hangar revision. A loaded journal that carries one
  /// then fails confirmation and apply with a conflict.
  /// </summary>
  public SelectedProfileImportCoordinator(LocalPersonalProfileStore profiles,LocalHangarStore? hangar=null)=>(this.profiles,this.hangar)=(profiles,hangar);
  /// <summary>
  /// The journal name is the SHA-256 hex of the serialized account context, so each distinct owner
  /// gets its own file. Every path component is checked for links before use. The .lock file is
  /// opened with FileShare.None and stays open until the action's task completes, so a second
  /// RunAsync for the same owner fails to open it instead of interleaving writes.
  /// </summary>
  internal async Task<T> RunAsync<T>(BridgeAccountContext owner,Func<bool> current,Func<Session,Task<T>> action){if(!owner.IsComplete||!current())throw new LocalProfileException("profile_local.account_changed");var key=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(owner)));var directory=profiles.ImportJournalDirectory;Check(directory);Directory.CreateDirectory(directory);var path=Path.Combine(directory,key+".dat");Check(path);Check(path+".lock");using var lease=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
    // The entropy mixes in the owner key, so a journal copied under another owner's name does not
    // decrypt. committedHash holds the operation binding of what is on disk, and stays null when
    // no journal exists.
    var entropy=System.Text.Encoding.UTF8.GetBytes("GarreRa.SelectedProfileImport.v1\0"+key);Intent? intent=null;string? committedHash=null;
    // Loading rejects oversized files, duplicate JSON properties, any version other than 1 and an
    // owner mismatch, then validates the intent. The stored bytes' binding and digest go to
    // ReadAdditions with the .showcases path, and the intent it returns is used from here on. The
    // decrypted buffer is zeroed even on failure.
    if(File.Exists(path)){if(new FileInfo(path).Length>Limit)throw new IOException("Import journal too large.");var clear=ProtectedData.Unprotect(File.ReadAllBytes(path),entropy,DataProtectionScope.CurrentUser);try{if(clear.Length>Limit)throw new IOException("Import journal too large.");using var document=JsonDocument.Parse(clear);LocalPersonalProfileStore.RejectDuplicates(document.RootElement);var envelope=JsonSerializer.Deserialize<Envelope>(clear,LocalPersonalProfileStore.Json);if(envelope is null||envelope.Version!=1||envelope.Owner!=key)throw new IOException("Invalid import owner.");intent=envelope.Intent;if(intent is not null)Validate(intent);committedHash=OperationBinding(clear);intent=ReadAdditions(path+".showcases",key,entropy,committedHash,Digest(clear),intent);}finally{CryptographicOperations.ZeroMemory(clear);}}
    // persist validates, re-checks the account, freezes and encrypts the intent, then writes
    // .showcases before the main journal. The binding ignores confirmed and applied, so flipping
    // those must not change showcase data. A new operation keeps the previous entry next to the
    // new one: staging op B over committed op A writes entries [A, B]. The side file is skipped
    // only when the binding is unchanged and additions are unavailable. The journal is replaced
    // through a write-through temp file, and committedHash and intent advance only after that
    // replace succeeds.
    return await action(new(profiles,hangar,owner,intent,current,value=>{Validate(value);if(!current())throw new LocalProfileException("profile_local.account_changed");var frozen=FrozenBytes(key,value);string binding;byte[] bytes;try{if(frozen.Length>262144)throw new IOException("Import journal too large.");binding=OperationBinding(frozen);bytes=ProtectedData.Protect(frozen,entropy,DataProtectionScope.CurrentUser);var newAdditions=AdditionsFor(value);if(committedHash==binding&&intent is not null&&JsonSerializer.Serialize(AdditionsFor(intent),LocalPersonalProfileStore.Json)!=JsonSerializer.Serialize(newAdditions,LocalPersonalProfileStore.Json))throw new IOException("Import journal content changed without a new operation.");if(committedHash!=binding||!value.ShowcaseAdditionsUnavailable){var entries=new List<AdditionEntry>();if(committedHash is not null&&intent is not null&&committedHash!=binding)entries.Add(new(committedHash,AdditionsFor(intent)));entries.Add(new(binding,newAdditions));WriteAdditions(path+".showcases",key,entropy,[.. entries],current);}}finally{CryptographicOperations.ZeroMemory(frozen);}var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; try{Check(directory);Check(path);using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){output.Write(bytes);output.Flush(true);}if(!current())throw new LocalProfileException("profile_local.account_changed");if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);committedHash=binding;intent=value;}finally{if(File.Exists(temp))File.Delete(temp);}})); }
  /// <summary>
  /// Journal invariants: the ticket is non-blank and at most 64 characters, ExpectedRevision is
  /// non-negative, and Operation is a 32-digit hex GUID. The preview must be previewed under the
  /// ticket's id. Version 2 choices need a presentation, a previous snapshot and content, while
  /// other versions need selected content that matches the choices. Applied without Confirmed is
  /// rejected, and content and previous content also pass the store's validator.
  /// </summary>
  private static void Validate(Intent intent){if(string.IsNullOrWhiteSpace(intent.Ticket)||intent.Ticket.Length>64||intent.ExpectedRevision<0||!Guid.TryParseExact(intent.Operation,"N",out _)||intent.Preview.State!="previewed"||intent.Preview.PreviewId!=intent.Ticket||intent.Preview.Choices is null||(intent.Preview.Choices.Version==2?intent.Preview.Presentation is null||intent.Previous is null||intent.Content is null:intent.Preview.SelectedContent is null||!intent.Preview.SelectedContent.Matches(intent.Preview.Choices))||(intent.Applied&&!intent.Confirmed))throw new IOException("Invalid import journal.");if(intent.Content is not null)LocalPersonalProfileStore.Validate(intent.Content);var previous=intent.Previous?.Content;if(previous is not null)LocalPersonalProfileStore.Validate(previous);}
  /// <summary>
  /// Walks from the full path up to the root and rejects any existing component that is a reparse
  /// point. Components that don't exist yet are skipped, so the check works before the directory is
  /// created.
  /// </summary>
  private static void Check(string path){for(string?current=Path.GetFullPath(path);current is not null;current=Directory.GetParent(current)?.FullName){try{if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("Import path cannot traverse links.");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}}}
  private static string Digest(byte[] clear)=>Convert.ToHexString(SHA256.HashData(clear));
  /// <summary>
  /// The digest covers version, owner and every entry in order, so altering or reordering any entry
  /// changes it.
  /// </summary>
  private static string AdditionIntegrity(int version,string owner,AdditionEntry[] entries)=>Digest(JsonSerializer.SerializeToUtf8Bytes(new{version,owner,entries},LocalPersonalProfileStore.Json));
  /// <summary>
  /// Forces the confirmed and applied flags to false before hashing. One operation therefore keeps
  /// a single binding as it moves from staged to confirmed to applied, while a change in ticket,
  /// operation or content changes it. The canonical buffer is zeroed afterwards.
  /// </summary>
  private static string OperationBinding(byte[] clear){var root=JsonNode.Parse(clear)!;if(root["intent"]is JsonObject journalIntent){journalIntent["confirmed"]=false;journalIntent["applied"]=false;}byte[] canonical=JsonSerializer.SerializeToUtf8Bytes(root,LocalPersonalProfileStore.Json);try{return Digest(canonical);}finally{CryptographicOperations.ZeroMemory(canonical);}}
  private static ShowcaseFields? Fields(LocalProfileContent? contents)=>contents is null?null:new(contents.Showcases,contents.AchievementShowcase);
  /// <summary>
  /// Captures the showcase fields of the intended content, of the previous snapshot's content and
  /// of the preview presentation. A missing source gives null.
  /// </summary>
  private static Additions AdditionsFor(Intent value)=>new(Fields(value.Content),Fields(value.Previous?.Content),value.Preview.Presentation is null?null:new(value.Preview.Presentation.Content.Showcases,value.Preview.Presentation.Content.AchievementShowcase));
  /// <summary>
  /// Fills only the showcase fields that are null in value, so values already present win. A null
  /// value stays null.
  /// </summary>
  private static LocalProfileContent? Merge(LocalProfileContent? value,ShowcaseFields? fields)=>value is null?null:value with{Showcases=value.Showcases??fields?.Showcases,AchievementShowcase=value.AchievementShowcase??fields?.AchievementShowcase};
  /// <summary>
  /// Writes the side file as version 2 with its integrity digest, refusing more than 262144
  /// cleartext bytes. The path and the account are re-checked before the temp file is created and
  /// again after it is flushed, so an account switch mid-write leaves the old file in place. The
  /// temp file is deleted whenever the replace did not consume it.
  /// </summary>
  private static void WriteAdditions(string path,string key,byte[] entropy,AdditionEntry[] entries,Func<bool> current){var clear=JsonSerializer.SerializeToUtf8Bytes(new AdditionFile(2,key,entries,AdditionIntegrity(2,key,entries)),LocalPersonalProfileStore.Json);byte[] bytes;try{if(clear.Length>262144)throw new IOException("Import additions too large.");bytes=ProtectedData.Protect(clear,entropy,DataProtectionScope.CurrentUser);}finally{CryptographicOperations.ZeroMemory(clear);}var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{Check(path);if(!current())throw new LocalProfileException("profile_local.account_changed");using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){output.Write(bytes);output.Flush(true);}Check(path);if(!current())throw new LocalProfileException("profile_local.account_changed");if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
  /// <summary>
  /// DiskEnvelope and the Disk records below define the persisted schema, and FrozenBytes drops
  /// everything they don't declare.
  /// </summary>
  private sealed record DiskEnvelope(int Version,string Owner,DiskIntent Intent);
  private sealed record DiskIntent(string Ticket,long ExpectedRevision,string Operation,DiskContent? Content,DiskPreview Preview,bool Confirmed=false,bool Applied=false,DiskSnapshot? Previous=null,long? HangarRevision=null);
  private sealed record DiskLayout(string Id,int Span,bool IsVisible,int Position,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]IReadOnlyList<string>? FavoriteShipIds=null);
  /// <summary>
  /// PreserveEmptyFields is written only when true, and a null play style or schedule is omitted,
  /// so a default journal carries none of these properties.
  /// </summary>
  private sealed record DiskContent(string? CallSign,string? Introduction,int AvatarStyle,string? WallpaperId,IReadOnlyList<DiskLayout> Modules,IReadOnlyList<string> FavoriteShipIds,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]DiskPlayStyle? PlayStyle=null,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]DiskSchedule? Schedule=null,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]bool PreserveEmptyFields=false);
  private sealed record DiskPlayStyle([property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]IReadOnlyList<string>? Roles=null,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]IReadOnlyList<string>? Interests=null,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]IReadOnlyList<string>? Support=null);
  private sealed record DiskWindow(IReadOnlyList<int> Days,string StartTime,string EndTime);
  private sealed record DiskSchedule(string? TimeZoneId,string? Rhythm,IReadOnlyList<DiskWindow> Windows);
  private sealed record DiskSnapshot(long Revision,DateTimeOffset? SavedAt,string OperationId,DiskContent? Content);
  private sealed record DiskSummary(string? CallSign,string? Introduction,int Modules,int Favorites,long? PlayTimeSeconds);
  private sealed record DiskPreview(string State,string? PreviewId=null,string? SourceGameId=null,long SourceRevision=0,long TargetRevision=0,DateTimeOffset? ExpiresAt=null,bool Conflict=false,DiskSummary? Source=null,DiskSummary? Target=null,long? CompletedRevision=null,DiskChoices? Choices=null,string? AvatarPreview=null,DiskSelected? SelectedContent=null,DiskPresentation? Presentation=null);
  private sealed record DiskChoices(int Version,string[] Modules,string[] ReplaceModules,bool UseLegacyCallSign,string[] NeedsReselection,bool UseLegacyAvatar=false);
  private sealed record DiskSelectedModule(string Id,int Span);
  private sealed record DiskSelected(string? CallSign,DiskSelectedModule[] Modules,string[] SkilledRoles,string[] SupportCapabilities,string[] ParticipationInterests);
  private sealed record DiskPresentation(string CallSign,int AvatarStyle,string? WallpaperId,DiskPresentationContent Content);
  /// <summary>
  /// Position falls back to -1 when the journal omits it.
  /// </summary>
  private sealed record DiskModule(string Id,int Span,bool IsVisible,int Order,int Position=-1,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]string[]? FavoriteShipIds=null);
  private sealed record DiskAvailability(int[] Days,string StartTime,string EndTime);
  private sealed record DiskPresentationContent(
    bool ShowOnlineTime,string OnlineTimeStart,string OnlineTimeEnd,
    string ActivityRhythm,string Introduction,
    string[] SkilledRoles,string[] SupportCapabilities,string[] ParticipationInterests,
    string[] ShipWishlist,string[] FavoriteShipCodes,
    DiskModule[] Modules,string? AvailabilityTimeZoneId=null,DiskAvailability[]? AvailabilityWindows=null,string? PresenceIntent=null);
  /// <summary>
  /// The journal's unit of work. It holds the import ticket, the profile revision the import was
  /// staged against, a fresh operation id, the content to save, the source preview and the progress
  /// flags. For version 2 it also holds the previous snapshot and the hangar revision.
  /// </summary>
  internal sealed record Intent(
    string Ticket,long ExpectedRevision,string Operation,
    LocalProfileContent? Content,LegacyProfileMigrationView Preview,
    bool Confirmed=false,bool Applied=false,LocalProfileSnapshot? Previous=null,long? HangarRevision=null){
    /// <summary>
    /// Never serialized, so it exists only in memory. When it is true and the operation is
    /// unchanged, persist leaves .showcases as is. Apply then asks for showcase saving only if the
    /// content itself carries showcases.
    /// </summary>
    [property:System.Text.Json.Serialization.JsonIgnore]internal bool ShowcaseAdditionsUnavailable {get;init;}
  }
  /// <summary>
  /// Owner must equal the file's key when the journal is loaded.
  /// </summary>
  private sealed record Envelope(int Version,string Owner,Intent Intent);
  /// <summary>
  /// Works on the intent loaded under the lock. The intent parameter is the only copy the methods
  /// consult, and Save is the only place it changes.
  /// </summary>
  internal sealed class Session(LocalPersonalProfileStore profiles,LocalHangarStore? hangar,BridgeAccountContext owner,Intent? intent,Func<bool> current,Action<Intent> persist){
    /// <summary>
    /// Persisting first means a failed write leaves the session on the last committed intent.
    /// </summary>
    private void Save(Intent next){persist(next);intent=next;}
    /// <summary>
    /// When a new preview follows a completed one, that prior preview must be the applied intent;
    /// otherwise staging is required first.
    /// </summary>
    internal void BeforePreview(LegacyProfileImportSelection? selection){var previous=selection?.PreviousCompletedPreviewId;if(previous is null)return;if(intent is null||!intent.Applied||intent.Ticket!=previous)throw new LocalProfileException("profile_local.import_preview_required");if(!current())throw new LocalProfileException("profile_local.account_changed");}
    /// <summary>
    /// Version 2 stages a full display replacement only when ReplaceAllDisplayContent is requested.
    /// A completed preview already applied locally is returned unchanged; otherwise it is reopened
    /// as previewed with a conflict flag and a 15-minute expiry. Other versions reopen a completed
    /// preview only if the module, call-sign and avatar choices equal the request. They then
    /// project the selection onto the current profile, with new modules hidden at position -1 and
    /// favorites cleared; without local content the staged content stays null. Each staging saves a
    /// new operation id.
    /// </summary>
    internal LegacyProfileMigrationView Stage(LegacyProfileMigrationView view,LegacyProfileImportSelection? requested=null){if(view.Choices?.Version==2){if(requested?.ReplaceAllDisplayContent!=true)return new("selectionAlreadyCompleted");if(view.State=="completed"){if(intent is not null&&intent.Applied&&intent.Ticket==view.PreviewId)return view;view=view with{State="previewed",Conflict=true,ExpiresAt=DateTimeOffset.UtcNow.AddMinutes(15)};}if(view.State!="previewed")return Status(view);var before=profiles.Read(owner);var fields=view.Presentation?.Content.FavoriteShipCodes.Length>0?hangar?.Read(owner):null;var merged=FullProfilePresentationImport.Project(view,fields);Save(new(view.PreviewId,before.Revision,Guid.NewGuid().ToString("N"),merged,view,Previous:before,HangarRevision:fields?.Revision));return view;}if(view.State=="completed"){var completedChoices=view.Choices;if(completedChoices is not null&&view.SelectedContent is not null){if(requested is null||!requested.Modules.SequenceEqual(completedChoices.Modules)||requested.UseLegacyCallSign!=completedChoices.UseLegacyCallSign||requested.UseLegacyAvatar!=completedChoices.UseLegacyAvatar)return new("selectionAlreadyCompleted");if(intent is not null&&intent.Applied&&intent.Ticket==view.PreviewId)return view;view=view with{State="previewed",ExpiresAt=DateTimeOffset.UtcNow.AddMinutes(15),Choices=completedChoices with{ReplaceModules=requested.ReplaceModules}};}}if(view.State!="previewed")return Status(view);if(view.Choices is null||view.SelectedContent is null||!view.SelectedContent.Matches(view.Choices))throw new LocalProfileException("profile_local.invalid_request");var local=profiles.Read(owner);LocalProfileContent? content=null;var contents=local.Content;if(contents is not null)content=SelectedLocalProfileImport.Project(contents,contents with{CallSign=view.SelectedContent.CallSign??contents.CallSign,Modules=view.SelectedContent.Modules.Select(m=>new LocalProfileLayout(m.Id,m.Span,false,-1,m.Id=="favorite-ships"?Array.Empty<string>():null)).ToArray(),FavoriteShipIds=Array.Empty<string>(),MainRole=null,PlayStyle=view.SelectedContent.SkilledRoles is null?null:new(view.SelectedContent.SkilledRoles,view.SelectedContent.ParticipationInterests,view.SelectedContent.SupportCapabilities)},new(view.Choices.Modules,view.Choices.ReplaceModules,view.Choices.UseLegacyCallSign,view.Choices.UseLegacyAvatar))with{FieldStates=null};Save(new(view.PreviewId,local.Revision,Guid.NewGuid().ToString("N"),content,view,Previous:null as LocalProfileSnapshot));return view;}
    /// <summary>
    /// A completed remote preview with choices becomes localPreviewRequired when no intent has its
    /// ticket. It becomes the stored preview marked localApplyRequired when that intent is not yet
    /// applied. Anything else passes through unchanged.
    /// </summary>
    internal LegacyProfileMigrationView Status(LegacyProfileMigrationView remote){if(remote.State=="completed"&&remote.Choices is not null&&(intent is null||intent.Ticket!=remote.PreviewId))return remote with{State="localPreviewRequired"};if(remote.State=="completed"&&remote.Choices is not null&&intent is not null&&!intent.Applied)return intent.Preview with{State="localApplyRequired"};return remote;}
    /// <summary>
    /// Returns without checks once the intent is applied. It fails on a changed hangar revision,
    /// and on a changed profile revision unless AlreadySaved reports this operation as committed.
    /// With recordConsent false, it checks without persisting.
    /// </summary>
    internal void BeforeConfirm(string ticket,bool recordConsent=true){if(intent is null||intent.Ticket!=ticket)throw new LocalProfileException("profile_local.import_preview_required");if(intent.Applied)return;if(!current())throw new LocalProfileException("profile_local.account_changed");if(intent.HangarRevision is{}hangarRevision&&hangar?.Read(owner).Revision!=hangarRevision)throw new LocalProfileException("profile_local.conflict");if(profiles.Read(owner).Revision!=intent.ExpectedRevision&&!AlreadySaved())throw new LocalProfileException("profile_local.conflict");if(recordConsent)Save(intent with{Confirmed=true});}
    /// <summary>
    /// Needs a confirmed intent for this preview, and remote selected content, presentation and
    /// choices equal to the staged ones; only ReplaceModules may differ. For version 1 at an
    /// unchanged revision, existing field states survive except those the import replaces. With
    /// modules ["favorite-ships"], states modules, favoriteShipIds and roles keep only roles.
    /// Without content, the revision must be unchanged. Applied is recorded last.
    /// </summary>
    internal LegacyProfileMigrationView Apply(LegacyProfileMigrationView remote){if(remote.State!="completed")return remote;if(intent is null||!intent.Confirmed||intent.Ticket!=remote.PreviewId)return remote with{State="localPreviewRequired"};if(intent.Applied)return remote;if(!current())throw new LocalProfileException("profile_local.account_changed");if(JsonSerializer.Serialize(remote.SelectedContent)!=JsonSerializer.Serialize(intent.Preview.SelectedContent)||JsonSerializer.Serialize(remote.Presentation)!=JsonSerializer.Serialize(intent.Preview.Presentation)||remote.Choices is null||JsonSerializer.Serialize(remote.Choices with{ReplaceModules=intent.Preview.Choices.ReplaceModules})!=JsonSerializer.Serialize(intent.Preview.Choices))throw new LocalProfileException("profile_local.invalid_request");if(intent.HangarRevision is{}hangarRevision&&hangar?.Read(owner).Revision!=hangarRevision)throw new LocalProfileException("profile_local.conflict");if(intent.Content is not null){var snapshot=profiles.Read(owner);var choices=intent.Preview.Choices;var states=choices.Version==1&&snapshot.Revision==intent.ExpectedRevision&&snapshot.Content?.FieldStates is{}existing?existing.Where(field=>field.Key switch{"modules"=>choices.Modules.Length==0,"roles" or "interests" or "support"=>!choices.Modules.Contains("skilled-roles",StringComparer.Ordinal),"favoriteShipIds"=>!choices.Modules.Contains("favorite-ships",StringComparer.Ordinal),_=>true}).ToDictionary(field=>field.Key,field=>field.Value,StringComparer.Ordinal):null;var fieldStates=states?.Count>0?states:null;profiles.SaveImported(owner,intent.ExpectedRevision,intent.Operation,intent.Content with{FieldStates=fieldStates},current,!intent.ShowcaseAdditionsUnavailable||intent.Content.Showcases is not null||intent.Content.AchievementShowcase is not null);}else if(profiles.Read(owner).Revision!=intent.ExpectedRevision)throw new LocalProfileException("profile_local.conflict");Save(intent with{Applied=true});return remote;}
    /// <summary>
    /// True only when the staged intent has this ticket and version 2 choices.
    /// </summary>
    internal bool FullPresentation(string ticket)=>intent?.Ticket==ticket&&intent.Preview.Choices?.Version==2;
    /// <summary>
    /// Delegates to the store with the staged revision, operation and content, so a save this
    /// operation already committed is recognized.
    /// </summary>
    private bool AlreadySaved()=>intent is not null&&profiles.IsCommittedImport(owner,intent.ExpectedRevision,intent.Operation,intent.Content);
  }
  private sealed record ShowcaseFields(IReadOnlyList<PersonalProfileShowcaseContract>? Showcases,IReadOnlyList<string>? AchievementShowcase);
  private sealed record Additions(ShowcaseFields? Content,ShowcaseFields? Previous,ShowcaseFields? Presentation);
  /// <summary>
  /// MainHash ties each entry to a journal's operation binding, so showcase data for the previous
  /// and the current operation can be told apart.
  /// </summary>
  private sealed record AdditionEntry(string MainHash,Additions Fields);
  /// <summary>
  /// The decrypted layout of the .showcases file, checked through Integrity.
  /// </summary>
  private sealed record AdditionFile(int Version,string Owner,AdditionEntry[] Entries,string Integrity);
}
