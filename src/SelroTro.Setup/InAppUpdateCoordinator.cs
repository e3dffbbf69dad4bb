using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VisionBotStudio.Core.Updates;

namespace SelroTro.Setup;
 
sealed class InAppUpdateCoordinator(IInAppUpdateHost host)
{
    readonly IInAppUpdateHost updateHost = host;
 
    internal async Task<bool> RunAsync(string requestPath, InAppUpdateRequest request,
        IInAppUpdateTransport transport, CancellationToken token = default)
    {
        var parentGone = false;
        var failureKey = "Setup.Error.StartEngine";
        try
        {
            token.ThrowIfCancellationRequested();
            ValidateRequest(requestPath, request, updateHost.LocalAppDataPath, updateHost.CurrentOwnerSid);
            if (!SameVersion(request.TargetVersion, updateHost.EngineVersion))
            {
                throw new InvalidDataException();
            }
 
            if (transport.PeerProcessId != request.ParentProcessId)
            {
                throw new InvalidDataException();
            }
 
            var executable = Path.Combine(request.InstallDirectory, "SelroTro.exe");
            var parent = ValidateParent(request, executable);
            updateHost.ValidatePrivateFiles(requestPath, request, expectClosing: false);
            RejectOtherInstances(parent, executable);
            await transport.SendAsync(new InAppUpdateMessage(
                "hello", request.RequestId, 0, "", null), token);
            var pendingProgress = new List<Task>();
            IProgress<InstallProgress> reportProgress = new InlineProgress(value =>
            {
                // Progress is capped at 99 so that 100 is reported only after the installed
                // version has been verified.
                var progress = value with { Percent = Math.Clamp(value.Percent, 0, 99) };
                updateHost.ReportProgress(progress);
                // Once the parent has exited, its pipe end is gone, so progress is shown locally
                // only.
                if (!parentGone)
                {
                    pendingProgress.Add(transport.SendAsync(new InAppUpdateMessage(
                        "progress", request.RequestId,
                        progress.Percent, progress.Stage, null), token));
                }
            });
            async Task ReplaceAfterCloseAsync(CancellationToken preparationToken)
            {
                preparationToken.ThrowIfCancellationRequested();
                // Queued progress sends must finish before "ready" so the parent never sees
                // progress after it was told to close.
                await Task.WhenAll(pendingProgress).ConfigureAwait(false);
                await transport.SendAsync(new InAppUpdateMessage(
                    "ready", request.RequestId, 0, "", null), preparationToken)
                    .ConfigureAwait(false);
                using var waitTokenSource = CancellationTokenSource.CreateLinkedTokenSource(preparationToken);
                // If no reply arrives within two minutes, the receive is cancelled and the
                // resulting OperationCanceledException fails the update.
                waitTokenSource.CancelAfter(TimeSpan.FromMinutes(2));
                var reply = await transport.ReceiveAsync(waitTokenSource.Token).ConfigureAwait(false);
                InAppUpdateProtocol.ValidateMessage(reply, request.RequestId);
                if (reply.Kind != "close")
                {
                    throw new OperationCanceledException();
                }
 
                // A close reply must carry only its kind: no stage, no error and a percent below
                // 100.
                if (reply.Percent is 100 || reply.Stage is not "" || reply.Error is not null)
                {
                    throw new InvalidDataException();
                }
 
                // The files, the parent and the other instances are checked again because the wait
                // for the reply gave them time to change.
                updateHost.ValidatePrivateFiles(requestPath, request, expectClosing: true);
                parent = ValidateParent(request, executable);
                RejectOtherInstances(parent, executable);
                // The failure key is moved forward before each step, so an error message names the
                // step that failed.
                failureKey = "Setup.Error.CloseRunning";
                if (!updateHost.RequestClose(parent))
                {
                    throw new IOException();
                }
 
                failureKey = "Setup.Error.CloseTimeout";
                if (!await updateHost.WaitForExitAsync(parent, TimeSpan.FromMinutes(2),
                        preparationToken).ConfigureAwait(false))
                {
                    throw new IOException();
                }
 
                parentGone = true;
                failureKey = "Setup.Error.InstallFailed";
                updateHost.ShowReplacementProgress(request, reply.Percent);
            }
            var code = await updateHost.InstallAsync(request, reportProgress, ReplaceAfterCloseAsync, token);
            failureKey = "Setup.Error.InstallFailed";
            // An exit code of 0 is not enough; the install must also have run the close callback
            // that saw the parent exit.
            if (!parentGone || code != 0)
            {
                throw new IOException();
            }
 
            failureKey = "Setup.Error.VersionUnverified";
            if (!SameVersion(updateHost.InstalledVersion(executable), request.TargetVersion))
            {
                throw new IOException();
            }
 
            updateHost.ReportProgress(new InstallProgress(100, "Setup.Progress.Finish"));
            try
            {
                // This send can fail because the parent may already have dropped the pipe, so
                // failures are ignored.
                await transport.SendAsync(new InAppUpdateMessage(
                    "complete", request.RequestId,
                    100, "Setup.Progress.Finish", null), CancellationToken.None);
            }
            catch (Exception exception) when (exception is
                IOException or ObjectDisposedException or OperationCanceledException)
            {
            }
 
            failureKey = "Setup.Update.RestartFailed";
            updateHost.Launch(executable, request.RestartTicketPath);
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or
            System.Text.Json.JsonException or UnauthorizedAccessException or ArgumentException or
            InvalidOperationException or OperationCanceledException or
            System.ComponentModel.Win32Exception)
        {
            try
            {
                // CancellationToken.None lets the error still reach the parent after the main
                // token was cancelled.
                await transport.SendAsync(new InAppUpdateMessage(
                    "error", request.RequestId, 0, "", failureKey),
                    CancellationToken.None);
            }
            catch (Exception feedbackException) when (feedbackException is IOException or
                ObjectDisposedException or OperationCanceledException)
            {
            }
 
            // While the parent is alive, it shows the error it received; once it is gone, this
            // process must show it.
            if (parentGone)
            {
                updateHost.ReportFailure(failureKey);
            }
 
            return false;
        }
    }
 
    UpdateParentIdentity ValidateParent(InAppUpdateRequest request, string executable)
    {
        var parent = updateHost.InspectParent(request.ParentProcessId);
        // The start time is compared along with the id, so a new process that reused the parent's
        // id is rejected.
        if (parent.ProcessId != request.ParentProcessId ||
            parent.StartedUtcTicks != request.ParentStartedUtcTicks ||
            parent.OwnerSid != updateHost.CurrentOwnerSid ||
            !SamePath(parent.ExecutablePath, executable))
        {
            throw new InvalidDataException();
        }
 
        return parent;
    }
 
    void RejectOtherInstances(UpdateParentIdentity parent, string executable)
    {
        // Any other process running the same executable blocks the update, because it would keep
        // the files in use.
        if (updateHost.FindInstances(executable).Any(instance =>
                SamePath(instance.ExecutablePath, executable) &&
                (instance.ProcessId != parent.ProcessId ||
                 instance.StartedUtcTicks != parent.StartedUtcTicks)))
        {
            throw new IOException();
        }
    }
 
    internal static void ValidateRequest(string path, InAppUpdateRequest request,
        string localAppData, string ownerSid)
    {
        InAppUpdateProtocol.ValidateRequest(
            request, path, Path.Combine(localAppData, "SelroTro", "updates"), ownerSid);
        var directory = Path.Combine(
            localAppData, "SelroTro", "updates", request.RequestId.ToString("N"));
        // The request file and the restart ticket must both sit in updates\<RequestId as 32 hex
        // digits>, and the bar geometry must be finite and within fixed bounds.
        var valid =
            request.FormatVersion == 1 &&
            request.RequestId != Guid.Empty &&
            request.ParentProcessId > 0 &&
            request.ParentStartedUtcTicks > 0 &&
            request.OwnerSid == ownerSid &&
            request.PipeName == $"RensaviaUpdate_{request.RequestId:N}" &&
            CanonicalPath(request.InstallDirectory) &&
            SamePath(path, Path.Combine(directory, "request.json")) &&
            SamePath(request.RestartTicketPath, Path.Combine(directory, "resume.json")) &&
            CanonicalPath(path) &&
            CanonicalPath(request.RestartTicketPath) &&
            Version.TryParse(request.TargetVersion, out var version) &&
            version.Major >= 0 && version.Minor >= 0 && version.Build >= 0 &&
            double.IsFinite(request.BarLeft) && double.IsFinite(request.BarTop) &&
            double.IsFinite(request.BarWidth) && double.IsFinite(request.BarHeight) &&
            (request.BarLeft is >= -32768 and <= 32768) &&
            (request.BarTop is >= -32768 and <= 32768) &&
            (request.BarWidth is >= 100 and <= 4096) &&
            (request.BarHeight is >= 16 and <= 256);
        if (!valid)
        {
            throw new InvalidDataException();
        }
    }
 
    internal static void ValidateRequestFileLocation(string path, string localAppData)
    {
        // The request id is taken from the folder name, so the path alone decides the only place
        // the file may be.
        var directory = Path.GetDirectoryName(path) ?? "";
        if (!(CanonicalPath(path) &&
              Guid.TryParseExact(Path.GetFileName(directory), "N", out var requestId) &&
              requestId != Guid.Empty &&
              SamePath(path, Path.Combine(localAppData, "SelroTro", "updates",
                  requestId.ToString("N"), "request.json"))))
        {
            throw new InvalidDataException();
        }
    }
 
    /// <summary>
    /// A path passes only if it is absolute, has no quotes, control characters or "." / ".."
    /// segments, and GetFullPath changes nothing but a trailing separator.
    /// </summary>
    static bool CanonicalPath(string path) =>
        path is { Length: > 0 and <= 1024 } && Path.IsPathFullyQualified(path) &&
        !path.Contains('"') && path.All(character => !char.IsControl(character)) &&
        !path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(part => part is "." or "..") &&
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)),
            Path.TrimEndingDirectorySeparator(path), StringComparison.OrdinalIgnoreCase);
 
    static bool SamePath(string? left, string? right) =>
        left is not null && right is not null &&
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);
 
    static bool SameVersion(string? left, string? right) =>
        Version.TryParse(left, out var first) && Version.TryParse(right, out var second) &&
        first.Major == second.Major && first.Minor == second.Minor && first.Build == second.Build &&
        Math.Max(first.Revision, 0) == Math.Max(second.Revision, 0);
 
    sealed class InlineProgress(Action<InstallProgress> report) : IProgress<InstallProgress>
    {
        readonly Action<InstallProgress> callback = report;
 
        public void Report(InstallProgress value) => callback(value);
    }
}
