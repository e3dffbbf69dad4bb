using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SelroTro.Setup;

/// <summary>Duplex setup transport bound to one launcher process.</summary>
internal interface IInAppUpdateTransport
{
    int PeerProcessId { get; }

    Task SendAsync(global::VisionBotStudio.Core.Updates.InAppUpdateMessage message, CancellationToken token);

    Task<global::VisionBotStudio.Core.Updates.InAppUpdateMessage> ReceiveAsync(CancellationToken token);
}
