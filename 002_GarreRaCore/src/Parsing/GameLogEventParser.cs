using System.Text.RegularExpressions;
using GarreRa.Core.Events;

namespace GarreRa.Core.Parsing;

/// <summary>
/// Reads one game-log line, "&lt;2025-01-02T03:04:05.678Z&gt; …", into an event. Only the line kinds
/// named here are read: an &lt;ObjectiveUpserted&gt; line is the progress of a group contract's
/// objective. Its fields are the named values of the line (MissionId[…], objective_id: …,
/// state=…), the names compared without case or underscores; a line without a mission id yields
/// nothing. Every other line yields no event.
/// </summary>
public sealed class GameLogEventParser : ILogEventParser
{
    private const string ObjectiveUpserted = "<ObjectiveUpserted>";

    /// <summary>
    /// A name followed by "[value]", ": value" or "= value", the value optionally quoted. The
    /// match has a 100 ms limit; a timeout yields no event.
    /// </summary>
    private static readonly Regex NamedValue = new(
        @"(?<![A-Za-z0-9_])(?<name>[A-Za-z][A-Za-z_]*)\s*(?:\[|[:=]\s*\[?)\s*""?(?<value>[^\]\s"",;]+)",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public FleetEvent? TryParse(string line)
    {
        if (line.Length > 65_536 || !line.Contains(ObjectiveUpserted, StringComparison.Ordinal))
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

        return new FleetEvent(
            FleetEventType.GroupContractObjectiveProgress,
            LocalGameIdentityLine.TryTimestamp(line, DateTimeOffset.MaxValue, out var at, out _) ? at : null,
            new ContractLogEvidence(
                mission,
                ObjectiveId: values.GetValueOrDefault("objectiveid"),
                Contract: values.GetValueOrDefault("contract"),
                DefinitionId: values.GetValueOrDefault("definitionid"),
                State: values.GetValueOrDefault("state"),
                PlayerId: values.GetValueOrDefault("playerid"),
                ObjectiveUpserted: true),
            line);
    }
}
