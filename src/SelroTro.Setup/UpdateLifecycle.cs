using System.Diagnostics;

namespace SelroTro.Setup;

/// <summary>
/// Closes running instances of one executable before an update. It restarts them only if this
/// instance closed them and the update was verified.
/// </summary>
internal sealed class UpdateLifecycle
{
    private readonly IUpdateProcessHost _host;

    private readonly TimeSpan _timeout;

    private bool _closedForUpdate;

    public UpdateLifecycle(IUpdateProcessHost host, TimeSpan timeout)
    {
        _host = host;
        _timeout = timeout;
    }

    internal bool ClosedForUpdate => _closedForUpdate;

    internal async Task<bool> CloseForUpdateAsync(string executable)
    {
        // Reset first, so a failed or empty attempt never leaves an earlier true for
        // ReopenAfterVerifiedUpdate.
        _closedForUpdate = false;
        var apps = _host.FindApps();
        try
        {
            var matches = apps
                .Where(app =>
                {
                    // Instances whose path can't be read are excluded. Paths are compared fully
                    // normalized and case-insensitive.
                    var path = app.ExecutablePath;
                    return path is not null
                        && string.Equals(
                            Path.GetFullPath(path),
                            Path.GetFullPath(executable),
                            StringComparison.OrdinalIgnoreCase);
                })
                .ToArray();
            // All matches are checked before any is closed, so a legacy instance stops the update
            // with nothing closed.
            if (matches.Any(static app => app.HasUnsafeLegacyWindows))
            {
                throw new IOException(SetupText.Text("Setup.Error.LegacyEditor"));
            }

            // Closes one at a time. The first failure throws and leaves the flag false, so
            // instances already closed are not reopened.
            foreach (var app in matches)
            {
                if (!app.RequestClose())
                {
                    throw new IOException(SetupText.Text("Setup.Error.CloseRunning"));
                }
                if (!await app.WaitForExitAsync(_timeout))
                {
                    throw new IOException(SetupText.Text("Setup.Error.CloseTimeout"));
                }
            }
            _closedForUpdate = matches.Length > 0;
            return matches.Length > 0;
        }
        finally
        {
            // Disposes every process found, matching or not, even when a step above throws.
            foreach (var app in apps)
            {
                app.Dispose();
            }
        }
    }

    internal void ReopenAfterVerifiedUpdate(string executable, bool verified)
    {
        // Restarts at most once per close, since the flag is cleared after starting.
        if (!verified || !_closedForUpdate)
        {
            return;
        }

        _host.Start(executable);
        _closedForUpdate = false;
    }
}

internal interface IUpdateProcessHost
{
    IReadOnlyList<IUpdateAppProcess> FindApps();
    void Start(string executable);
}

internal interface IUpdateAppProcess : IDisposable
{
    string? ExecutablePath { get; }
    bool HasUnsafeLegacyWindows { get; }
    bool RequestClose();
    Task<bool> WaitForExitAsync(TimeSpan timeout);
}

internal sealed class WindowsUpdateProcessHost : IUpdateProcessHost
{
    public IReadOnlyList<IUpdateAppProcess> FindApps() =>
        Process.GetProcessesByName("SelroTro")
            .Select(static process => (IUpdateAppProcess)new WindowsUpdateAppProcess(process))
            .ToArray();

    /// <summary>
    /// Uses shell execute with the executable's folder as the working directory.
    /// </summary>
    public void Start(string executable)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(executable),
        };
        using var process = Process.Start(info)
            ?? throw new IOException(SetupText.Text("Setup.Error.Launch", executable));
    }
}

internal sealed class WindowsUpdateAppProcess : IUpdateAppProcess
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowProc callback, IntPtr parameter);
    private delegate bool EnumWindowProc(IntPtr window, IntPtr parameter);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr window, uint command);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    private readonly Process _process;

    public WindowsUpdateAppProcess(Process process)
    {
        _process = process;
    }

    public string? ExecutablePath
    {
        get
        {
            try
            {
                return _process.MainModule?.FileName;
            }
            catch (Exception exception) when (
                exception is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// An unreadable path counts as true. A major version above 0, or 0.8.145 and later, returns
    /// false without looking. Otherwise any visible window of the process that is not its main
    /// window, or that has an owner, makes it true.
    /// </summary>
    public bool HasUnsafeLegacyWindows
    {
        get
        {
            var executable = ExecutablePath;
            if (executable is null)
            {
                return true;
            }
            var version = FileVersionInfo.GetVersionInfo(executable);
            if (version.FileMajorPart > 0
                || version.FileMinorPart > 8
                || (version.FileMinorPart == 8 && version.FileBuildPart >= 145))
            {
                return false;
            }
            var unsafeWindow = false;
            EnumWindows((window, _) =>
            {
                GetWindowThreadProcessId(window, out var processId);
                if (processId == (uint)_process.Id && IsWindowVisible(window))
                {
                    const uint gwOwner = 4;
                    if (window != _process.MainWindowHandle
                        || GetWindow(window, gwOwner) != IntPtr.Zero)
                    {
                        unsafeWindow = true;
                    }
                }
                return true;
            }, IntPtr.Zero);
            return unsafeWindow;
        }
    }

    public bool RequestClose()
    {
        try
        {
            // An instance that has already exited counts as closed.
            return _process.HasExited || _process.CloseMainWindow();
        }
        catch (InvalidOperationException)
        {
            return _process.HasExited;
        }
    }

    public async Task<bool> WaitForExitAsync(TimeSpan timeout)
    {
        // Bounded only by the timeout; there is no caller token to cancel earlier.
        using var cancellation = new CancellationTokenSource(timeout);
        try
        {
            await _process.WaitForExitAsync(cancellation.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public void Dispose() => _process.Dispose();
}
