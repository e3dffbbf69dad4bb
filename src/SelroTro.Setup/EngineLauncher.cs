/*
 * Starts the engine executable from the setup's own folder, passing the install folder and
 * shortcut flags as arguments. Each line the engine writes to standard output that parses as
 * InstallProgress is passed on to the caller's progress. The first time the engine reports the
 * copy stage, the launcher runs the optional before-replace callback and then writes "continue" to
 * the engine's input, so that step finishes before the engine is told to go on. The result is the
 * engine's exit code.
 */
using System.Diagnostics;

namespace SelroTro.Setup;

/// <summary>Runs the install engine that ships beside the setup.</summary>
internal static class EngineLauncher
{
    private static string EnginePath => Path.Combine(AppContext.BaseDirectory, "SelroTro.Engine.exe");

    internal static bool HasEngine => File.Exists(EnginePath);

    /// <summary>
    /// This overload has no start hook and cannot be cancelled. Before files are replaced, it asks
    /// the lifecycle to close SelroTro.exe in the install folder.
    /// </summary>
    internal static Task<int> InstallAsync(
        string installDirectory,
        bool desktopShortcut,
        bool startMenuShortcut,
        IProgress<InstallProgress> progress,
        UpdateLifecycle lifecycle) =>
        InstallAsync(
            installDirectory,
            desktopShortcut,
            startMenuShortcut,
            progress,
            beforeStart: null,
            beforeReplace: _ => lifecycle.CloseForUpdateAsync(Path.Combine(installDirectory, "SelroTro.exe")),
            token: CancellationToken.None);

    internal static async Task<int> InstallAsync(
        string installDirectory,
        bool desktopShortcut,
        bool startMenuShortcut,
        IProgress<InstallProgress> progress,
        Func<CancellationToken, Task>? beforeStart,
        Func<CancellationToken, Task>? beforeReplace,
        CancellationToken token)
    {
        if (beforeStart is not null)
        {
            await beforeStart(token);
        }

        // Output is redirected so progress lines can be read, and input is redirected so the
        // continue reply can be written back. No console window is shown.
        var info = new ProcessStartInfo(EnginePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
        };
        // ArgumentList escapes each entry on its own, so an install path with spaces stays a
        // single argument.
        info.ArgumentList.Add(installDirectory);
        if (desktopShortcut)
        {
            info.ArgumentList.Add("--desktop-shortcut");
        }

        if (startMenuShortcut)
        {
            info.ArgumentList.Add("--start-menu-shortcut");
        }

        using var engine = Process.Start(info) ?? throw new IOException(SetupText.Text("Setup.Error.StartEngine"));
        try
        {
            var replacing = false;
            // The loop ends when the engine closes its output and ReadLineAsync returns null.
            // Lines that do not parse as progress are skipped.
            while (await engine.StandardOutput.ReadLineAsync(token) is { } line)
            {
                if (!InstallProgress.TryParse(line, out var value))
                {
                    continue;
                }

                // The replacing flag makes the hook and the continue reply happen once, even if
                // the copy stage is reported again.
                if (!replacing && value.Stage == "Setup.Progress.Copy")
                {
                    replacing = true;
                    if (beforeReplace is not null)
                    {
                        await beforeReplace(token);
                    }

                    await engine.StandardInput.WriteLineAsync("continue".AsMemory(), token);
                    await engine.StandardInput.FlushAsync(token);
                }

                progress.Report(value);
            }

            await engine.WaitForExitAsync(token);
            return engine.ExitCode;
        }
        catch
        {
            // Any failure kills the engine and its child processes before rethrowing. This
            // includes cancellation, a throwing callback or a failed write.
            engine.Kill(entireProcessTree: true);
            throw;
        }
    }
}
