using System.Text.Json;
using VisionBotStudio.Core.Updates;

namespace SelroTro.Setup.Tests;

public sealed class InAppUpdateTests : IDisposable
{
    private const string OwnerSid = "S-1-5-21-1000";
    /// <summary>
    /// Each test instance gets its own folder, which Dispose deletes.
    /// </summary>
    private readonly string _localAppData = Path.Combine(Path.GetTempPath(), "selrotro-" + Guid.NewGuid().ToString("N"));
    private readonly string _requestPath;
    private readonly InAppUpdateRequest _request;

    public InAppUpdateTests()
    {
        var requestId = Guid.NewGuid();
        var folder = Path.Combine(_localAppData, "SelroTro", "updates", requestId.ToString("N"));
        _requestPath = Path.Combine(folder, "request.json");
        // Parent id 4242 equals TestTransport.PeerProcessId. The pipe name and resume path are
        // derived from the request id and its folder, which ValidateRequest checks.
        _request = new InAppUpdateRequest(1, requestId, 4242, 638000000000000000, OwnerSid, $"RensaviaUpdate_{requestId:N}",
            Path.Combine(_localAppData, "Programs", "Rensavia"), Path.Combine(folder, "resume.json"), "1.2.3", 10, 20, 300, 24);
    }

    private string Executable => Path.Combine(_request.InstallDirectory, "SelroTro.exe");

    public void Dispose()
    {
        if (Directory.Exists(_localAppData))
        {
            Directory.Delete(_localAppData, recursive: true);
        }
    }

    [Fact]
    public async Task UpdateClosesTheAppInstallsAndRestartsIt()
    {
        var host = new TestHost(this);
        var transport = new TestTransport("close");

        Assert.True(await new InAppUpdateCoordinator(host).RunAsync(_requestPath, _request, transport));

        // Exact order the coordinator reports to the running app: hello, four progress steps,
        // ready, then complete.
        Assert.Equal(["hello", "progress", "progress", "progress", "progress", "ready", "complete"], transport.Sent.Select(message => message.Kind));
        Assert.True(host.Closed);
        // The replacement progress window starts at 0 percent.
        Assert.Equal(0, host.ShownPercent);
        Assert.True(File.Exists(Executable));
        Assert.Equal((Executable, _request.RestartTicketPath), host.Launched);
    }

    [Fact]
    public async Task ACancelReplyEndsTheUpdateWithAnError()
    {
        var host = new TestHost(this);
        var transport = new TestTransport("cancel");

        Assert.False(await new InAppUpdateCoordinator(host).RunAsync(_requestPath, _request, transport));

        // A cancel reply ends with an error message carrying this key. Nothing is closed, launched
        // or installed.
        Assert.Equal(("error", "Setup.Error.StartEngine"), (transport.Sent[^1].Kind, transport.Sent[^1].Error));
        Assert.False(host.Closed);
        Assert.Null(host.Launched);
        Assert.False(File.Exists(Executable));
    }

    [Fact]
    public void RequestsNamingAnotherPipeOrFolderAreRefused()
    {
        var otherFolder = Path.Combine(_localAppData, "SelroTro", "updates", Guid.NewGuid().ToString("N"), "request.json");
        Assert.Throws<InvalidDataException>(() => InAppUpdateCoordinator.ValidateRequest(
            _requestPath, _request with { PipeName = "RensaviaUpdate_other" }, _localAppData, OwnerSid));
        // A request file under another request id's folder is refused.
        Assert.Throws<InvalidDataException>(() => InAppUpdateCoordinator.ValidateRequest(
            otherFolder, _request, _localAppData, OwnerSid));
    }

    [Fact]
    public void PrivateJsonOverItsLimitIsRefused()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_requestPath)!);
        File.WriteAllText(_requestPath, JsonSerializer.Serialize(_request));

        Assert.Equal(_request, InAppUpdateWire.ReadPrivateJson<InAppUpdateRequest>(_requestPath, 8192));
        // The serialized request fits within 8192 bytes, but a 64-byte limit makes the same file
        // fail.
        Assert.Throws<InvalidDataException>(() => InAppUpdateWire.ReadPrivateJson<InAppUpdateRequest>(_requestPath, 64));
    }

    private sealed class TestTransport(string reply) : IInAppUpdateTransport
    {
        public List<InAppUpdateMessage> Sent { get; } = [];

        public int PeerProcessId => 4242;

        public Task SendAsync(InAppUpdateMessage message, CancellationToken token)
        {
            Sent.Add(message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The reply echoes the request id of the first sent message so it validates. Receiving
        /// before anything is sent would throw.
        /// </summary>
        public Task<InAppUpdateMessage> ReceiveAsync(CancellationToken token) =>
            Task.FromResult(new InAppUpdateMessage(reply, Sent[0].RequestId, 0, "", null));
    }

    private sealed class TestHost(InAppUpdateTests test) : IInAppUpdateHost
    {
        public bool Closed { get; private set; }

        public int? ShownPercent { get; private set; }

        public (string, string)? Launched { get; private set; }

        public string CurrentOwnerSid => OwnerSid;

        public string LocalAppDataPath => test._localAppData;

        public string EngineVersion => "1.2.3";

        /// <summary>
        /// No-op so files created under the temp folder pass without private-file checks.
        /// </summary>
        public void ValidatePrivateFiles(string requestPath, InAppUpdateRequest request, bool requireTicket)
        {
        }

        /// <summary>
        /// Reports the start ticks and executable the request expects, so the parent matches the
        /// request.
        /// </summary>
        public UpdateParentIdentity InspectParent(int processId) =>
            new(processId, test._request.ParentStartedUtcTicks, test.Executable, OwnerSid);

        public IReadOnlyList<UpdateParentIdentity> FindInstances(string executable) =>
            [InspectParent(test._request.ParentProcessId)];

        public bool RequestClose(UpdateParentIdentity parent) => Closed = true;

        /// <summary>
        /// The parent counts as exited only once RequestClose has run.
        /// </summary>
        public Task<bool> WaitForExitAsync(UpdateParentIdentity parent, TimeSpan timeout, CancellationToken token) =>
            Task.FromResult(Closed);

        /// <summary>
        /// Runs the real install into the test's install directory.
        /// </summary>
        public Task<int> InstallAsync(InAppUpdateRequest request, IProgress<InstallProgress> progress,
            Func<CancellationToken, Task>? beforeReplace, CancellationToken token) =>
            EngineLauncher.InstallAsync(request.InstallDirectory, false, false, progress, null, beforeReplace, token);

        /// <summary>
        /// A version is reported only after the executable has been installed.
        /// </summary>
        public string? InstalledVersion(string executable) => File.Exists(executable) ? EngineVersion : null;

        public void ShowReplacementProgress(InAppUpdateRequest request, int initialPercent) => ShownPercent = initialPercent;

        public void ReportProgress(InstallProgress progress)
        {
        }

        public void ReportFailure(string localizationKey)
        {
        }

        public void Launch(string executable, string ticketPath) => Launched = (executable, ticketPath);
    }
}
