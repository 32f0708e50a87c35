/*
 * Declares parsing of one log line into a nullable fleet event.
 */
using GarreRa.Core.Events;

namespace GarreRa.Core.Parsing;

public enum LocalGameIdentityLineState
{
    Unrelated,
    Valid,
    Invalid,
}

public interface ILogEventParser
{
    FleetEvent? TryParse(string line);
}
