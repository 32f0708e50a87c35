using System.Text.RegularExpressions;
using GarreRa.Core.Events;

namespace GarreRa.Core.Parsing;

/// <summary>
/// Reads one game-log line, "&lt;2025-01-02T03:04:05.678Z&gt; …", into an event. Only the line kinds
/// named here are read: an &lt;ObjectiveUpserted&gt; line is the progress of a group contract's
/// objective, a &lt;CLocalMissionPhaseMarker::CreateMarker&gt; line the definition of a contract's
/// objective marker (its contract and contractDefinitionId) and an &lt;EndMission&gt; line the
/// contract's outcome (its CompletionType Complete, Fail, Abandon or Withdraw as the state
/// COMPLETED, FAILED, ABANDONED or WITHDRAWN). Their fields are the named values of the line
/// (MissionId[…], objective_id: …, state=…), the names compared without case or underscores; a
/// line without a mission id yields nothing. Every other line yields no event.
/// </summary>
public sealed class GameLogEventParser : ILogEventParser
{
    private const string ObjectiveUpserted = "<ObjectiveUpserted>";

    private static readonly (string Tag, FleetEventType Type)[] Kinds =
    [
        (ObjectiveUpserted, FleetEventType.GroupContractObjectiveProgress),
        ("<CLocalMissionPhaseMarker::CreateMarker>", FleetEventType.GroupContractObjectiveDefinition),
        ("<EndMission>", FleetEventType.GroupContractOutcome),
    ];

    /// <summary>
    /// A name followed by "[value]", ": value" or "= value", the value optionally quoted. The value
    /// is only looked ahead at, so a name that follows a colon ("marker: missionId [..]") is still
    /// read. The match has a 100 ms limit; a timeout yields no event.
    /// </summary>
    private static readonly Regex NamedValue = new(
        @"(?<![A-Za-z0-9_])(?<name>[A-Za-z][A-Za-z_]*)\s*(?:\[|[:=]\s*\[?)\s*""?(?=(?<value>[^\]\s"",;]+))",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public FleetEvent? TryParse(string line)
    {
        var kindIndex = Array.FindIndex(Kinds, kind => line.Contains(kind.Tag, StringComparison.Ordinal));
        if (line.Length > 65_536 || kindIndex < 0)
        {
            return null;
        }

        Dictionary<string, string> values;
        try
        {
            values = NamedValue.Matches(line)
                .GroupBy(match => match.Groups["name"].Value.Replace("_", "").ToLowerInvariant())
                .ToDictionary(group => group.Key, group => group.First().Groups["value"].Value);
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }

        if (values.GetValueOrDefault("missionid") is not { } mission)
        {
            return null;
        }

        var type = Kinds[kindIndex].Type;
        var state = type == FleetEventType.GroupContractOutcome && values.GetValueOrDefault("completiontype") is { } completion
            ? completion.ToUpperInvariant() switch
            {
                "COMPLETE" => "COMPLETED",
                "FAIL" => "FAILED",
                "ABANDON" => "ABANDONED",
                "WITHDRAW" => "WITHDRAWN",
                var other => other,
            }
            : values.GetValueOrDefault("state");
        return new FleetEvent(
            type,
            LocalGameIdentityLine.TryTimestamp(line, DateTimeOffset.MaxValue, out var at, out _) ? at : null,
            new ContractLogEvidence(
                mission,
                ObjectiveId: values.GetValueOrDefault("objectiveid"),
                Contract: values.GetValueOrDefault("contract"),
                DefinitionId: values.GetValueOrDefault("definitionid") ?? values.GetValueOrDefault("contractdefinitionid"),
                State: state,
                PlayerId: values.GetValueOrDefault("playerid"),
                ObjectiveUpserted: type == FleetEventType.GroupContractObjectiveProgress),
            line);
    }
}
