namespace GarreRa.PrivateAppearances.GaldaLia.Client;

/// <summary>
/// The server refused the report because another lease or a newer sequence owns the progress.
/// </summary>
internal sealed class ProgressConflictException() : Exception(Code)
{
    internal const string Code = "conflict";
}

/// <summary>
/// The server no longer holds the lease; a new begin is needed before reports count again.
/// </summary>
internal sealed class ProgressRestartException() : Exception(Code)
{
    internal const string Code = "restartRequired";
}

/// <summary>
/// The server cannot record progress at the moment.
/// </summary>
internal sealed class ProgressUnavailableException() : Exception(Code)
{
    internal const string Code = "unavailable";
}
