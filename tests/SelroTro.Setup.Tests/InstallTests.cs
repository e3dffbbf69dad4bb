using VisionBotStudio.Core.Localization;

namespace SelroTro.Setup.Tests;

public sealed class InstallTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "selrotro-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _events = [];

    private string Executable => Path.Combine(_folder, "SelroTro.exe");

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public async Task InstallClosesTheRunningAppBeforeCopyingAndReopensIt()
    {
        var host = new RunningAppHost(Executable, closes: true, _events);
        var lifecycle = new UpdateLifecycle(host, TimeSpan.FromSeconds(5));

        // The running app is closed after the backup and before any file is copied.
        var code = await EngineLauncher.InstallAsync(_folder, true, false, new EventProgress(_events), lifecycle);

        Assert.Equal(0, code);
        Assert.Equal(
            [
                "Setup.Progress.Prepare", "Setup.Progress.Extract", "Setup.Progress.Verify", "Setup.Progress.Backup",
                "close", "Setup.Progress.Copy", "Setup.Progress.Copy", "Setup.Progress.Shortcuts", "Setup.Progress.Finish",
            ],
            _events);
        Assert.True(File.Exists(Executable));
        Assert.True(lifecycle.ClosedForUpdate);
        // Reopening happens only after the update has been verified.
        lifecycle.ReopenAfterVerifiedUpdate(Executable, verified: true);
        Assert.Equal(Executable, host.Started);
    }

    [Fact]
    public async Task AnAppThatRefusesToCloseStopsTheInstallBeforeCopying()
    {
        var lifecycle = new UpdateLifecycle(new RunningAppHost(Executable, closes: false, _events), TimeSpan.FromSeconds(5));

        // When the app refuses to close, the install throws before the copy stage and leaves no
        // executable.
        await Assert.ThrowsAsync<IOException>(() =>
            EngineLauncher.InstallAsync(_folder, false, false, new EventProgress(_events), lifecycle));

        Assert.DoesNotContain("Setup.Progress.Copy", _events);
        Assert.False(File.Exists(Executable));
    }

    [Fact]
    public void OnlyEngineProgressLinesAreRead()
    {
        // A leading BOM is ignored. 15 is accepted, while 14 and 100 are refused, as are unknown
        // stages and overlong lines.
        Assert.True(InstallProgress.TryParse("\uFEFF15|prepare", out var progress));
        Assert.Equal(new InstallProgress(15, "Setup.Progress.Prepare"), progress);
        Assert.False(InstallProgress.TryParse("14|prepare", out _));
        Assert.False(InstallProgress.TryParse("100|finish", out _));
        Assert.False(InstallProgress.TryParse("50|unpack", out _));
        Assert.False(InstallProgress.TryParse("50|copy" + new string(' ', 128), out _));
    }

    [Fact]
    public void EverySupportedLanguageHasALicence()
    {
        foreach (var language in LanguageCatalog.SupportedLanguages)
        {
            // Each language code needs a non-empty embedded licence resource.
            using var stream = typeof(EngineLauncher).Assembly.GetManifestResourceStream(
                $"SelroTro.Setup.License.{language.Code}");
            Assert.True(stream is { Length: > 0 }, language.Code);
        }
    }

    private sealed class EventProgress(List<string> events) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => events.Add(value.Stage);
    }

    private sealed class RunningAppHost(string executable, bool closes, List<string> events) : IUpdateProcessHost, IUpdateAppProcess
    {
        public string? Started { get; private set; }

        public string? ExecutablePath => executable;

        public bool HasUnsafeLegacyWindows => false;

        public IReadOnlyList<IUpdateAppProcess> FindApps() => [this];

        public void Start(string path) => Started = path;

        public bool RequestClose()
        {
            events.Add("close");
            return closes;
        }

        /// <summary>
        /// Always reports an exit, so the outcome depends only on RequestClose.
        /// </summary>
        public Task<bool> WaitForExitAsync(TimeSpan timeout) => Task.FromResult(true);

        public void Dispose()
        {
        }
    }
}
