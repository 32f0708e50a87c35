/*
 * Defines a completed-contract observation that checks its own fields, and a receipt pairing
 * earned-achievement times with the awards newly earned from one input; the receipt validates its
 * snapshot view first, then its new awards.
 */
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Achievements;

/// <summary>A trusted bounded accepted-contract result. It never contains a player name or arbitrary text.</summary>
public sealed record ContractObservation(int SchemaVersion,string HandleHash,string MissionId,string Contract,string? DefinitionId,string Outcome,bool Owner,bool CompleteRun,int Deaths,DateTimeOffset AcceptedAt,DateTimeOffset? ArrivedAt,DateTimeOffset CompletedAt)
{
 /// <summary>
 /// Accepts 1 to 128 ASCII letters, digits, '-' or '_', but not a leading '-': "abc-1" passes,
 /// "-abc" fails.
 /// </summary>
 internal static bool IsValidContract(string value)=>value is {Length:>0 and <=128} && (char.IsAsciiLetterOrDigit(value[0])||value[0]=='_') && value.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c=='_');
 /// <summary>
 /// Requires a 64-character lowercase hex hash, non-empty "D"-format GUIDs, zero offsets and
 /// AcceptedAt &lt;= ArrivedAt &lt;= CompletedAt when ArrivedAt is present.
 /// </summary>
 [JsonIgnore] public bool IsValid=>SchemaVersion==1&&HandleHash?.Length==64&&HandleHash.All(c=>(c>='a'&&c<='f')||(c>='0'&&c<='9'))&&Guid.TryParseExact(MissionId,"D",out var m)&&m!=Guid.Empty&&IsValidContract(Contract)&&(DefinitionId is null||(Guid.TryParseExact(DefinitionId,"D",out var d)&&d!=Guid.Empty))&&Outcome=="completed"&&Deaths is>=0 and <=10000&&AcceptedAt>DateTimeOffset.UnixEpoch&&AcceptedAt.Offset==TimeSpan.Zero&&CompletedAt.Offset==TimeSpan.Zero&&AcceptedAt<=CompletedAt&&(ArrivedAt is not {} a||(a.Offset==TimeSpan.Zero&&a>=AcceptedAt&&a<=CompletedAt));
}

/// <summary>The durable projection and deterministic award delta for one externally provenanced input.</summary>
public sealed record ContractAchievementReceipt(int SchemaVersion,Dictionary<string,DateTimeOffset> EarnedAt,string[] NewlyEarned,Dictionary<string,int>? Progress=null)
{
 /// <summary>
 /// Each access builds a new snapshot over the same dictionaries.
 /// </summary>
 public AchievementSnapshot Snapshot=>new(SchemaVersion,EarnedAt,Progress);
 /// <summary>
 /// Rejects a null, duplicated or over-five NewlyEarned list, or any entry that is not a policy
 /// award or lacks an EarnedAt time.
 /// </summary>
 public void Validate(){Snapshot.Validate();if(NewlyEarned is null||NewlyEarned.Length>5||NewlyEarned.Distinct().Count()!=NewlyEarned.Length||NewlyEarned.Any(id=>!Core.Achievements.ContractAchievementPolicy.IsAward(id)||!EarnedAt.ContainsKey(id)))throw new InvalidDataException("Invalid contract receipt.");}
}
