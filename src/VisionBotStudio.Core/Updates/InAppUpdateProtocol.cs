/*
 * Checks that the app and the setup both apply to in-app update requests, restart tickets and
 * messages. Every failed check throws an InvalidDataException with no message. Paths are compared
 * after full resolution and trimming of any trailing separator, ignoring case.
 */
namespace VisionBotStudio.Core.Updates;

/// <summary>Rules both sides of an in-app update hold its files and messages to.</summary>
public static class InAppUpdateProtocol
{
    /// <summary>
    /// Upper length for a message's Stage and Error texts.
    /// </summary>
    private const int MaxTextLength = 128;

    private static readonly string[] Kinds = ["hello", "progress", "ready", "close", "cancel", "complete", "error"];

    /// <summary>
    /// For example, "C:\App\" and "c:\app" count as the same path, while a null on either side
    /// never matches.
    /// </summary>
    public static bool SamePath(string? left, string? right) =>
        left is not null && right is not null &&
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A request must belong to ownerSid and must sit at updatesDirectory\&lt;RequestId as 32 hex
    /// digits&gt;\request.json.
    /// </summary>
    public static void ValidateRequest(InAppUpdateRequest request, string requestPath, string updatesDirectory, string ownerSid)
    {
        if (request.OwnerSid != ownerSid ||
            !SamePath(requestPath, Path.Combine(updatesDirectory, request.RequestId.ToString("N"), "request.json")))
        {
            throw new InvalidDataException();
        }
    }

    public static void ValidateTicket(InAppUpdateRestartTicket ticket, string ticketPath, string installDirectory,
        Version engineVersion, DateTimeOffset now)
    {
        // A ticket must sit in a folder named after its request id and name the same install
        // folder. Its expected version must match the engine's, with a missing revision counted as
        // 0, so "1.2.3" matches 1.2.3.0. It must also expire after now, so an expiry equal to now
        // fails.
        if (!string.Equals(Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(ticketPath))),
                ticket.RequestId.ToString("N"), StringComparison.OrdinalIgnoreCase) ||
            !SamePath(ticket.InstallDirectory, installDirectory) ||
            !Version.TryParse(ticket.ExpectedVersion, out var expected) ||
            expected.Major != engineVersion.Major || expected.Minor != engineVersion.Minor ||
            expected.Build != engineVersion.Build ||
            Math.Max(expected.Revision, 0) != Math.Max(engineVersion.Revision, 0) ||
            ticket.ExpiresUtc <= now)
        {
            throw new InvalidDataException();
        }
    }

    public static void ValidateMessage(InAppUpdateMessage message, Guid requestId)
    {
        // A message must carry the request id and one of the seven kinds. Its Percent, when
        // present, must be 0–100. Stage must be non-null and at most 128 characters, and Error
        // must be null or at most 128 characters.
        if (message.RequestId != requestId ||
            !Kinds.Contains(message.Kind) ||
            message.Percent is < 0 or > 100 ||
            message.Stage is not { Length: <= MaxTextLength } ||
            message.Error is { Length: > MaxTextLength })
        {
            throw new InvalidDataException();
        }
    }
}
