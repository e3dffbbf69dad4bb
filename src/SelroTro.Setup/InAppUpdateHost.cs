using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace SelroTro.Setup;

/// <summary>Setup ownership, process and install operations used by the in-app update.</summary>
internal interface IInAppUpdateHost
{
    string CurrentOwnerSid { get; }
    string LocalAppDataPath { get; }
    string EngineVersion { get; }
    void ValidatePrivateFiles(string requestPath, global::VisionBotStudio.Core.Updates.InAppUpdateRequest request, bool expectClosing);
    UpdateParentIdentity InspectParent(int processId);
    IReadOnlyList<UpdateParentIdentity> FindInstances(string executable);
    bool RequestClose(UpdateParentIdentity parent);
    Task<bool> WaitForExitAsync(UpdateParentIdentity parent, TimeSpan timeout, CancellationToken token);
    Task<int> InstallAsync(global::VisionBotStudio.Core.Updates.InAppUpdateRequest request, IProgress<InstallProgress> progress, Func<CancellationToken, Task>? beforeReplace, CancellationToken token);
    string? InstalledVersion(string executable);
    void ShowReplacementProgress(global::VisionBotStudio.Core.Updates.InAppUpdateRequest request, int initialPercent);
    void ReportProgress(InstallProgress progress);
    void ReportFailure(string localizationKey);
    void Launch(string executable, string ticketPath);
}

/// <summary>
/// Windows implementation. It checks file ownership and ACLs, identifies a process by id, UTC start
/// ticks, image path and token user SID, and forwards UI callbacks to the delegates given at
/// construction.
/// </summary>
internal sealed class WindowsInAppUpdateHost : IInAppUpdateHost
{
    private readonly Action<global::VisionBotStudio.Core.Updates.InAppUpdateRequest, int> _showProgress;
    private readonly Action<InstallProgress> _reportProgress;
    private readonly Action<string> _reportFailure;
    /// <summary>
    /// Set by a successful RequestClose and taken by WaitForExitAsync, which clears and disposes
    /// it, so the process awaited is the same object that was asked to close.
    /// </summary>
    private Process? _closingParent;

    public WindowsInAppUpdateHost(Action<global::VisionBotStudio.Core.Updates.InAppUpdateRequest, int> showProgress, Action<InstallProgress> reportProgress, Action<string> reportFailure)
    {
        _showProgress = showProgress;
        _reportProgress = reportProgress;
        _reportFailure = reportFailure;
    }

    public string CurrentOwnerSid =>
        WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidDataException();

    public string LocalAppDataPath =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public string EngineVersion =>
        typeof(WindowsInAppUpdateHost).Assembly.GetName().Version?.ToString()
        ?? throw new InvalidDataException();

    /// <summary>
    /// Throws InvalidDataException unless the request file is private to the current user, the
    /// install path has no reparse points and the file's content equals the request given. With
    /// expectClosing, the restart ticket must also be private and match the request id and target
    /// version.
    /// </summary>
    public void ValidatePrivateFiles(string requestPath, global::VisionBotStudio.Core.Updates.InAppUpdateRequest request, bool expectClosing)
    {
        EnsurePrivateFile(requestPath, CurrentOwnerSid);
        EnsureNoLinks(request.InstallDirectory);
        EnsureNoLinks(Path.Combine(request.InstallDirectory, "SelroTro.exe"));
        // Re-reads the file (at most 8192 bytes) and compares it with the request in hand, so a
        // file whose content differs from it is rejected.
        if (InAppUpdateWire.ReadPrivateJson<
                global::VisionBotStudio.Core.Updates.InAppUpdateRequest>(
                requestPath, 8192)
            != request)
        {
            throw new InvalidDataException();
        }
        if (!expectClosing)
        {
            return;
        }
        EnsurePrivateFile(request.RestartTicketPath, CurrentOwnerSid);
        var ticket = InAppUpdateWire.ReadPrivateJson<
            global::VisionBotStudio.Core.Updates.InAppUpdateRestartTicket>(
            request.RestartTicketPath, 16 * 1024);
        if (ticket.RequestId != request.RequestId || ticket.ExpectedVersion != request.TargetVersion)
        {
            throw new InvalidDataException();
        }
        // Runs only after the id and version match above, with the current time and this engine's
        // version.
        global::VisionBotStudio.Core.Updates.InAppUpdateProtocol.ValidateTicket(
            ticket, request.RestartTicketPath, request.InstallDirectory, Version.Parse(EngineVersion), DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Walks from the full path up to the root and throws if any existing component is a reparse
    /// point. Components that don't exist are skipped, so a missing leaf passes. GetDirectoryName
    /// returns null at the root, which ends the loop.
    /// </summary>
    internal static void EnsureNoLinks(string path)
    {
        var full = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(full))
        {
            if ((File.Exists(full) || Directory.Exists(full))
                && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException();
            }
            full = Path.GetDirectoryName(full)!;
        }
    }

    /// <summary>
    /// The file must exist. Both it and its parent must be owned by ownerSid and allow only that
    /// SID or LocalSystem.
    /// </summary>
    internal static void EnsurePrivateFile(string path, string ownerSid)
    {
        EnsureNoLinks(path);
        var file = new FileInfo(path);
        if (!file.Exists || file.Directory is not { Exists: true } parent)
        {
            throw new InvalidDataException();
        }
        var parentAcl = parent.GetAccessControl(
            AccessControlSections.Access | AccessControlSections.Owner);
        // An unprotected parent would carry inherited entries from its ancestors, so it is refused
        // outright.
        if (!parentAcl.AreAccessRulesProtected)
        {
            throw new InvalidDataException();
        }
        EnsurePrivateAcl(parentAcl, ownerSid);
        EnsurePrivateAcl(
            file.GetAccessControl(
                AccessControlSections.Access | AccessControlSections.Owner),
            ownerSid);
    }

    /// <summary>
    /// Every rule, explicit or inherited, must be Allow and name the owner or LocalSystem; any Deny
    /// rule throws. At least one owner rule must hold full control, so an empty rule list fails.
    /// </summary>
    internal static void EnsurePrivateAcl(FileSystemSecurity acl, string ownerSid)
    {
        if (acl.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner
            || owner.Value != ownerSid)
        {
            throw new InvalidDataException();
        }
        var hasOwnerControl = false;
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(
                     includeExplicit: true,
                     includeInherited: true,
                     typeof(SecurityIdentifier)))
        {
            var sid = rule.IdentityReference.Value;
            if (rule.AccessControlType != AccessControlType.Allow
                || sid != ownerSid && sid != LocalSystemSid)
            {
                throw new InvalidDataException();
            }
            // FullControl is a set of bits; all of them must be present, not just any one.
            if (sid == ownerSid && (rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
            {
                hasOwnerControl = true;
            }
        }
        if (!hasOwnerControl)
        {
            throw new InvalidDataException();
        }
    }

    /// <summary>
    /// Opens the process with limited-query rights only. Throws if it has exited, its token can't
    /// be read or its image name can't be queried.
    /// </summary>
    public UpdateParentIdentity InspectParent(int processId)
    {
        using var process = Process.GetProcessById(processId);
        if (process.HasExited)
        {
            throw new InvalidDataException();
        }
        using var handle = OpenProcess(QueryLimitedInformation, false, processId);
        if (handle.IsInvalid || !OpenProcessToken(handle, TokenQuery, out var tokenHandle))
        {
            throw new InvalidDataException();
        }
        using (tokenHandle)
        using (var identity = new WindowsIdentity(tokenHandle.DangerousGetHandle()))
        {
            // On success length becomes the count of characters written. An image path longer than
            // 1024 characters fails the call and throws.
            var buffer = new char[1024];
            var length = buffer.Length;
            if (!QueryFullProcessImageName(handle, 0, buffer, ref length))
            {
                throw new InvalidDataException();
            }
            return new UpdateParentIdentity(
                processId,
                process.StartTime.ToUniversalTime().Ticks,
                new string(buffer, 0, length),
                identity.User?.Value ?? throw new InvalidDataException());
        }
    }

    /// <summary>
    /// Processes that exit or can't be inspected while being enumerated are skipped rather than
    /// aborting the search.
    /// </summary>
    public IReadOnlyList<UpdateParentIdentity> FindInstances(string executable)
    {
        var result = new List<UpdateParentIdentity>();
        foreach (var process in Process.GetProcessesByName("SelroTro"))
        {
            using (process)
            {
                UpdateParentIdentity parent;
                try { parent = InspectParent(process.Id); }
                catch (ArgumentException) { continue; }
                catch (InvalidDataException) { continue; }
                catch (InvalidOperationException) when (process.HasExited) { continue; }
                if (global::VisionBotStudio.Core.Updates.InAppUpdateProtocol.SamePath(parent.ExecutablePath, executable))
                {
                    result.Add(parent);
                }
            }
        }
        return result;
    }

    public bool RequestClose(UpdateParentIdentity parent)
    {
        // Re-inspects first, so a reused id or a changed image or user throws before any close
        // message is sent.
        if (InspectParent(parent.ProcessId) != parent)
        {
            throw new InvalidDataException();
        }
        var process = Process.GetProcessById(parent.ProcessId);
        try
        {
            // Opens the handle before the start-time check, so the checked process and the one
            // asked to close are the same object.
            _ = process.SafeHandle;
            if (process.StartTime.ToUniversalTime().Ticks != parent.StartedUtcTicks)
            {
                throw new InvalidDataException();
            }
            // False when there is no main window to close. The handle is released and nothing is
            // kept for a later wait.
            if (!process.CloseMainWindow())
            {
                process.Dispose();
                return false;
            }
            _closingParent = process;
            return true;
        }
        catch
        {
            process.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Requires a preceding successful RequestClose, or it throws. Both the timeout and caller
    /// cancellation return false.
    /// </summary>
    public async Task<bool> WaitForExitAsync(UpdateParentIdentity parent, TimeSpan timeout, CancellationToken token)
    {
        using var process = _closingParent ?? throw new InvalidDataException();
        // Cleared before the checks, so a second call can never reuse this handle; the using
        // disposes it either way.
        _closingParent = null;
        if (process.Id != parent.ProcessId
            || process.StartTime.ToUniversalTime().Ticks != parent.StartedUtcTicks)
        {
            throw new InvalidDataException();
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        try { await process.WaitForExitAsync(deadline.Token); return true; }
        catch (OperationCanceledException) { return false; }
    }

    public Task<int> InstallAsync(
        global::VisionBotStudio.Core.Updates.InAppUpdateRequest request,
        IProgress<InstallProgress> progress,
        Func<CancellationToken, Task>? beforeReplace,
        CancellationToken token)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
        // Passes only whether each shortcut exists right now.
        return EngineLauncher.InstallAsync(
            request.InstallDirectory,
            File.Exists(Path.Combine(desktop, "Rensavia.lnk")),
            File.Exists(Path.Combine(startMenu, "Programs", "Rensavia", "Rensavia.lnk")),
            progress,
            beforeStart: null,
            beforeReplace: beforeReplace,
            token: token);
    }

    /// <summary>
    /// Returns the file version up to the first '+', e.g. "1.2.3+abc" gives "1.2.3". Returns null
    /// when the file or its version is missing.
    /// </summary>
    public string? InstalledVersion(string executable)
    {
        EnsureNoLinks(executable);
        return File.Exists(executable)
            ? FileVersionInfo.GetVersionInfo(executable).FileVersion?.Split('+', StringSplitOptions.None)[0]
            : null;
    }
    public void ShowReplacementProgress(global::VisionBotStudio.Core.Updates.InAppUpdateRequest request, int initialPercent) => _showProgress(request, initialPercent);

    public void ReportProgress(InstallProgress progress) => _reportProgress(progress);

    public void ReportFailure(string localizationKey) => _reportFailure(localizationKey);

    /// <summary>
    /// ArgumentList passes the ticket path as a single argument without shell parsing. The child is
    /// not awaited, and its handle is released at once.
    /// </summary>
    public void Launch(string executable, string ticketPath)
    {
        EnsureNoLinks(executable);
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable)
        };
        info.ArgumentList.Add("--resume-update");
        info.ArgumentList.Add(ticketPath);
        using var process = Process.Start(info) ?? throw new IOException();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, int processId);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint desiredAccess, out SafeAccessTokenHandle token);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, [Out] char[] path, ref int size);
    private const uint QueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const string LocalSystemSid = "S-1-5-18";
}
