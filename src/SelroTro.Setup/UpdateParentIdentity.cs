namespace SelroTro.Setup;

/// <summary>A running SelroTro.exe, pinned by its id, start time, image and owner.</summary>
internal sealed record UpdateParentIdentity(int ProcessId, long StartedUtcTicks, string ExecutablePath, string OwnerSid);
