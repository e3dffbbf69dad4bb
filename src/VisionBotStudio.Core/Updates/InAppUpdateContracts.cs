namespace VisionBotStudio.Core.Updates;

/// <summary>What the running app asks the setup to install, written to its private updates folder.</summary>
public sealed record InAppUpdateRequest(
    int FormatVersion,
    Guid RequestId,
    int ParentProcessId,
    long ParentStartedUtcTicks,
    string OwnerSid,
    string PipeName,
    string InstallDirectory,
    string RestartTicketPath,
    string TargetVersion,
    double BarLeft,
    double BarTop,
    double BarWidth,
    double BarHeight);

/// <summary>One message between the running app and the setup over the update pipe.</summary>
public sealed record InAppUpdateMessage(string Kind, Guid RequestId, int Percent, string Stage, string? Error);

/// <summary>Lets the updated app resume the request that restarted it.</summary>
public sealed record InAppUpdateRestartTicket(Guid RequestId, string ExpectedVersion, string InstallDirectory, DateTimeOffset ExpiresUtc);
