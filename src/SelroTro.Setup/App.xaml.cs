using System.IO;
using VisionBotStudio.Core.Localization;
using VisionBotStudio.Core.Updates;
using System.Windows;
using System.Windows.Media.Imaging;
using VisionBotStudio.App.Branding;

namespace SelroTro.Setup;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The in-app updater passes exactly one value after the flag, the path of its request
        // file.
        if (e.Args.Length == 2 && e.Args[0] == "--in-app-update")
        {
            // The normal installer wizard uses MainWindow; the in-app updater owns a separate window.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            await RunInAppUpdateAsync(e.Args[1]);
            return;
        }
        if (e.Args.Length is 2 or 3 && e.Args[0] == "--render-preview")
        {
            // Any failure while rendering writes the full exception to a file in the temp folder
            // and exits with code 1.
            try
            {
                // The exit code comes only from the explicit Shutdown calls, never from window
                // closing.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                string output = Path.GetFullPath(e.Args[1]);
                Directory.CreateDirectory(output);
                // Without a third argument the previews are rendered in Russian.
                string previewLanguage = e.Args.Length == 3 ? e.Args[2] : "ru";
                var window = new MainWindow(true, previewLanguage);
                foreach (WizardPage page in Enum.GetValues<WizardPage>())
                {
                    window.RenderPage(page);
                    FrameworkElement surface = window.Surface;
                    // The window is never shown, so layout has to be forced before the surface can
                    // be rendered.
                    surface.Measure(new Size(window.Width, window.Height));
                    surface.Arrange(new Rect(0, 0, window.Width, window.Height));
                    surface.UpdateLayout();
                    // At 96 DPI one pixel equals one device-independent unit, so the PNG matches
                    // the window's size.
                    var bitmap = new RenderTargetBitmap((int)window.Width, (int)window.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(surface);
                    var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    // Each wizard page becomes one PNG named after the lower-cased enum value.
                    using var stream = File.Create(Path.Combine(output, page.ToString().ToLowerInvariant() + ".png"));
                    encoder.Save(stream);
                }
                Shutdown(0);
            }
            catch (Exception ex) { File.WriteAllText(Path.Combine(Path.GetTempPath(), "SelroTro-setup-preview-error.txt"), ex.ToString()); Shutdown(1); }
            return;
        }
        // Unknown arguments exit with code 2 and show nothing.
        if (e.Args.Length != 0) { Shutdown(2); return; }
        string language = await new LanguagePreferenceStore().LoadAsync(LanguagePreferenceStore.DefaultPath);
        new MainWindow(false, language).Show();
    }

    private async Task RunInAppUpdateAsync(string requestPath)
    {
        InAppUpdateProgressWindow? replacement = null;
        var latest = new InstallProgress(0, "Setup.Progress.Prepare");
        // Once a failure is shown in the progress window, exit is deferred until the user closes
        // that window.
        bool failedAfterClose = false;
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            InAppUpdateCoordinator.ValidateRequestFileLocation(requestPath, localAppData);
            // Throws when the current identity has no user SID.
            WindowsInAppUpdateHost.EnsurePrivateFile(requestPath, System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidDataException());
            var request = InAppUpdateWire.ReadPrivateJson<InAppUpdateRequest>(requestPath, 8192);
            InAppUpdateCoordinator.ValidateRequest(requestPath, request, localAppData, System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value);
            string language = await new LanguagePreferenceStore().LoadAsync(LanguagePreferenceStore.DefaultPath);
            LocalizationService.Instance.SetLanguage(LanguageCatalog.Resolve(language, System.Globalization.CultureInfo.CurrentUICulture.Name));
            await using WindowsInAppUpdateTransport? pipe = await WindowsInAppUpdateTransport.ConnectAsync(request, CancellationToken.None);
            var host = new WindowsInAppUpdateHost(
                (value, initialPercent) => Dispatcher.Invoke(() =>
                {
                    replacement = new InAppUpdateProgressWindow(value, initialPercent);
                    // Closing the window only ends the process after a failure; a successful run
                    // shuts down itself.
                    replacement.Closed += (_, _) => { if (failedAfterClose) Shutdown(1); };
                    replacement.Report(latest);
                    replacement.Show();
                }),
                value => Dispatcher.Invoke(() => { var translated = value with { Percent = CombinedPercent(value.Percent) }; latest = translated; replacement?.Report(latest); }),
                key => Dispatcher.Invoke(() => { failedAfterClose = true; replacement?.Fail(key); }));
            bool ok = await new InAppUpdateCoordinator(host).RunAsync(requestPath, request, pipe);
            if (ok) { replacement?.Finish(); Shutdown(0); }
            else if (!failedAfterClose) Shutdown(1);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
            // Before the progress window exists there is nothing to show the error in, so the
            // process exits with code 1.
            if (replacement is null) Shutdown(1);
            else { failedAfterClose = true; replacement.Fail("Setup.Error.StartEngine"); }
        }
    }

    /// <summary>
    /// Maps engine progress into 70–100. For 0–10 the result is 70 + percent/2, so 4 gives 72 and
    /// 10 gives 75. For 11–99 the value is clamped to 15–99 and scaled into 75–100, so 57 gives 87
    /// and 99 gives 99. Only 100 gives 100.
    /// </summary>
    private static int CombinedPercent(int enginePercent) => enginePercent switch
    {
        100 => 100,
        > 10 => (int)(75 + ((Math.Clamp(enginePercent, 15, 99) - 15) * 25.0 / 85.0)),
        _ => 70 + Math.Clamp(enginePercent, 0, 10) / 2
    };
}
