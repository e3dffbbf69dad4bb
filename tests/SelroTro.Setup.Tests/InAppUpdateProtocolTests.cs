using VisionBotStudio.Core.Updates;

namespace SelroTro.Setup.Tests;

public sealed class InAppUpdateProtocolTests
{
    [Fact]
    public void MessagesOfAnotherRequestOrOfAnUnknownKindAreRefused()
    {
        var requestId = Guid.NewGuid();
        // Passes only when the request id matches and the kind is known. Another id or the kind
        // "restart" is refused.
        InAppUpdateProtocol.ValidateMessage(new("close", requestId, 0, "", null), requestId);
        Assert.Throws<InvalidDataException>(() =>
            InAppUpdateProtocol.ValidateMessage(new("close", Guid.NewGuid(), 0, "", null), requestId));
        Assert.Throws<InvalidDataException>(() =>
            InAppUpdateProtocol.ValidateMessage(new("restart", requestId, 0, "", null), requestId));
    }

    [Fact]
    public void OnlyACurrentTicketForThisFolderAndVersionPasses()
    {
        var requestId = Guid.NewGuid();
        var root = Path.GetTempPath();
        var installDirectory = Path.Combine(root, "Programs", "Rensavia");
        var ticketPath = Path.Combine(root, "SelroTro", "updates", requestId.ToString("N"), "resume.json");
        var now = DateTimeOffset.UtcNow;
        var ticket = new InAppUpdateRestartTicket(requestId, "1.2.3", installDirectory, now.AddMinutes(5));
        var version = new Version(1, 2, 3, 0);

        // A ticket passes when it is unexpired, names the same install folder and expects the
        // running version. "1.2.3" matches Version 1.2.3.0. Expiry one second ago, another folder
        // or "1.2.4" is refused.
        InAppUpdateProtocol.ValidateTicket(ticket, ticketPath, installDirectory, version, now);
        Assert.Throws<InvalidDataException>(() => InAppUpdateProtocol.ValidateTicket(
            ticket with { ExpiresUtc = now.AddSeconds(-1) }, ticketPath, installDirectory, version, now));
        Assert.Throws<InvalidDataException>(() => InAppUpdateProtocol.ValidateTicket(
            ticket, ticketPath, Path.Combine(root, "Programs", "Other"), version, now));
        Assert.Throws<InvalidDataException>(() => InAppUpdateProtocol.ValidateTicket(
            ticket with { ExpectedVersion = "1.2.4" }, ticketPath, installDirectory, version, now));
    }
}
