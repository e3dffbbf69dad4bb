using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using VisionBotStudio.Core.Localization;

namespace SelroTro.Setup;

public partial class MainWindow : Window
{
    private readonly bool _preview;
    private bool _resolvingDirectory;
    private readonly string _languagePreferencePath;
    private string? _selectedLanguageCode;
    private WizardPage _page;
    private bool _updateWasRunning;
    private readonly UpdateLifecycle _updateLifecycle = new(new WindowsUpdateProcessHost(), TimeSpan.FromMinutes(2));
    private string _installedPath = "";
    private bool _installing;
    private bool _installed;
    private bool _settingLanguage = true;
    private bool _languageChoiceChanged;
    private int _reportedProgress;
    private readonly Stopwatch _progressClock = new();
    private System.Windows.Threading.DispatcherTimer? _progressTimer;
    private double _lastProgressSeconds;
    private string _progressStage = "Setup.Progress.Prepare";
    private string? _errorKey;
    private object[] _errorArguments = Array.Empty<object>();

    public MainWindow(
        bool preview,
        string? savedLanguageCode = null,
        string? languagePreferencePath = null,
        Func<Task<string>>? directoryResolver = null)
    {
        _preview = preview;
        // Next stays disabled from the start until the Loaded handler has resolved the folder.
        _resolvingDirectory = !preview;
        _languagePreferencePath = languagePreferencePath ?? LanguagePreferenceStore.DefaultPath;
        // An unsupported saved code is dropped, so Resolve falls back to the current UI culture.
        _selectedLanguageCode = LanguageCatalog.IsSupported(savedLanguageCode) ? savedLanguageCode : null;
        LocalizationService.Instance.SetLanguage(
            LanguageCatalog.Resolve(_selectedLanguageCode, CultureInfo.CurrentUICulture.Name));

        InitializeComponent();
        FolderText.Text = preview
            ? "C:\\Users\\Player\\AppData\\Local\\Programs\\Rensavia"
            : "";
        if (!preview)
        {
            Loaded += async (_, _) => await ResolveDirectoryAsync(
                directoryResolver ?? (() => InstallationDirectory.ResolveAsync(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))));
        }

        RefreshLanguageChoices();
        LocalizationService.Instance.LanguageChanged += LanguageChanged;
        Closed += (_, _) =>
        {
            _progressTimer?.Stop();
            LocalizationService.Instance.LanguageChanged -= LanguageChanged;
        };
        _settingLanguage = false;

        RenderPage(WizardPage.Welcome);
        if (!preview && !EngineLauncher.HasEngine)
        {
            ShowError("Setup.Error.PackageMissing");
            NextButton.IsEnabled = false;
        }
    }

    private async Task ResolveDirectoryAsync(Func<Task<string>> resolve)
    {
        _resolvingDirectory = true;
        FolderText.Text = "";
        UpdateNext();
        try
        {
            // Only the listed exceptions become an error message. Any other exception is not
            // caught here.
            FolderText.Text = await resolve();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowError("Setup.Error.InvalidPath");
        }
        finally
        {
            _resolvingDirectory = false;
            UpdateNext();
        }
    }

    private void RefreshLanguageChoices()
    {
        // Setting ItemsSource and SelectedIndex raises SelectionChanged. The flag suppresses it,
        // and restoring the previous value keeps the constructor's suppression intact.
        var restore = _settingLanguage;
        _settingLanguage = true;
        LanguageSelector.ItemsSource = LanguageCatalog.SupportedLanguages
            .Select(language => new SetupLanguageChoice(language.Code, language.NativeName)).ToArray();
        // If the current language is not in the list, FindIndex gives -1 and nothing is selected.
        LanguageSelector.SelectedIndex = LanguageCatalog.SupportedLanguages.ToList().FindIndex(
            language => language.Code == LocalizationService.Instance.LanguageCode);
        _settingLanguage = restore;
    }

    private async void LanguageSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_settingLanguage || _installing || LanguageSelector.SelectedItem is not SetupLanguageChoice choice)
        {
            return;
        }

        _selectedLanguageCode = choice.Code;
        _languageChoiceChanged = true;
        LocalizationService.Instance.SetLanguage(LanguageCatalog.Resolve(
            choice.Code, CultureInfo.CurrentUICulture.Name));
        // After installation the choice is saved immediately. Before it, the flag defers saving to
        // the install path.
        if (_installed && !_preview)
        {
            await SaveLanguageChoiceAsync();
        }
    }

    private void LanguageChanged(object? sender, EventArgs e)
    {
        // LanguageChanged may be raised off the UI thread, so it is re-posted to the dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => LanguageChanged(sender, e));
            return;
        }

        RefreshLanguageChoices();
        RefreshPageText();
    }

    private void RefreshPageText()
    {
        RefreshLicense();
        VersionLabel.Text = SetupText.Text("Setup.Version", VersionText);
        // Clear the inlines so earlier right-to-left pieces do not linger when the language or
        // page changes.
        StepLabel.Inlines.Clear();
        // This is the page index plus one, two digits. For example, Options (index 2) shows "03".
        var number = ((int)_page + 1).ToString("00", CultureInfo.InvariantCulture);
        if (_page == WizardPage.Finish)
        {
            StepLabel.Text = "";
        }
        else if (LocalizationService.Instance.IsRightToLeft)
        {
            // In right-to-left languages the template is split around the placeholder. The number
            // and trailing text go in a left-to-right block so they are not reordered, followed by
            // the label as a right-to-left run. For example, "03" + "/06" becomes "03 / 06".
            var template = SetupText.Text("Setup.Step", "@STEP@");
            var placeholderStart = template.IndexOf("@STEP@", StringComparison.Ordinal);
            // This is a fallback for translations whose step text lacks the placeholder.
            if (placeholderStart < 0)
            {
                StepLabel.Text = SetupText.Text("Setup.Step", number);
            }
            else
            {
                var label = StripDirectionalBidiIsolates(template[..placeholderStart]);
                var trailing = StripDirectionalBidiIsolates(
                    template[(placeholderStart + "@STEP@".Length)..]);
                var progress = (number + trailing).Replace("/", " / ").Replace("  ", " ");
                StepLabel.Inlines.Add(new System.Windows.Documents.InlineUIContainer(
                    new System.Windows.Controls.TextBlock
                    {
                        Text = progress,
                        FlowDirection = FlowDirection.LeftToRight,
                    }));
                StepLabel.Inlines.Add(new System.Windows.Documents.Run($" {label}")
                {
                    FlowDirection = FlowDirection.RightToLeft,
                });
            }
        }
        else
        {
            StepLabel.Text = SetupText.Text("Setup.Step", number);
        }
        StepLabel.TextAlignment = LocalizationService.Instance.IsRightToLeft
            ? TextAlignment.Right : TextAlignment.Left;
        Heading.Text = SetupText.Text($"Setup.Heading.{_page}");
        ConfirmShortcuts.Text = SetupText.Text(
            "Setup.Confirm.Shortcuts",
            SetupText.Text(DesktopShortcut.IsChecked == true ? "Setup.Yes" : "Setup.No"),
            SetupText.Text(StartMenuShortcut.IsChecked == true ? "Setup.Yes" : "Setup.No"));
        FinishShortcuts.Text = ShortcutLocations();
        NextButton.Content = SetupText.Text(
            _page == WizardPage.Confirm ? "Setup.Install" :
            _page == WizardPage.Finish ? "Setup.Done" : "Setup.Next");
        ProgressStatus.Text = SetupText.Text(_progressStage);
        if (_errorKey != null)
        {
            ErrorLabel.Text = SetupText.Text(_errorKey, _errorArguments);
        }
    }

    private void RefreshLicense()
    {
        // Handlers wired in XAML can run while InitializeComponent is still creating elements, so
        // named fields may be null.
        if (LicenseText == null)
        {
            return;
        }

        var languageCode = LocalizationService.Instance.LanguageCode;
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
            $"SelroTro.Setup.License.{languageCode}") ??
            throw new InvalidDataException(SetupText.Text("Setup.Error.LicenseMissing"));
        // The license is read as strict UTF-8, throwing on invalid bytes, with byte-order-mark
        // detection.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true);
        var text = reader.ReadToEnd();
        // Replace the text and scroll to the top only when it differs, so a refresh with the same
        // license keeps the scroll position.
        if (LicenseText.Text != text)
        {
            LicenseText.Text = text;
            LicenseText.ScrollToHome();
        }
        LicenseText.FlowDirection = languageCode == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    internal void RenderPage(WizardPage page)
    {
        _page = page;
        Height = page == WizardPage.Progress ? 400 : 510;
        // Stop the timer and remove any animation on Value so the direct assignments below take
        // effect.
        _progressTimer?.Stop();
        InstallBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
        if (page == WizardPage.Progress)
        {
            // Preview shows a fixed 68% with no timer.
            _reportedProgress = _preview ? 68 : 0;
            InstallBar.Value = _reportedProgress;
            ProgressPercent.Text = _preview ? "68%" : "0%";
            _progressStage = _preview ? "Setup.Progress.Copy" : "Setup.Progress.Prepare";
            if (!_preview)
            {
                _progressTimer ??= new(
                    System.Windows.Threading.DispatcherPriority.Render, Dispatcher)
                    { Interval = TimeSpan.FromMilliseconds(16) };
                // Remove before adding so repeated visits to Progress attach the handler only
                // once.
                _progressTimer.Tick -= AdvanceProgress;
                _progressTimer.Tick += AdvanceProgress;
                _lastProgressSeconds = 0;
                _progressClock.Restart();
                _progressTimer.Start();
            }
        }
        // The order must match the WizardPage values, because the page is picked by index.
        FrameworkElement[] pages = { WelcomePage, LicensePage, OptionsPage, ConfirmPage, ProgressPage, FinishPage };
        foreach (var item in pages)
        {
            item.Visibility = Visibility.Collapsed;
        }

        pages[(int)page].Visibility = Visibility.Visible;
        ConfirmPath.Text = FinishPath.Text = FolderText.Text;
        BackButton.Visibility = page is WizardPage.License or WizardPage.Options or WizardPage.Confirm ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Visibility = page == WizardPage.Progress ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Visibility = page is WizardPage.Progress or WizardPage.Finish ? Visibility.Collapsed : Visibility.Visible;
        CloseButton.IsEnabled = page != WizardPage.Progress;
        LanguageSelector.IsEnabled = !_installing;
        LanguagePanel.Visibility = page is WizardPage.Progress or WizardPage.Finish ? Visibility.Collapsed : Visibility.Visible;
        LaunchButton.IsEnabled = _installed || _preview;
        // Any visible error is cleared on every page change, so ShowError must follow RenderPage.
        ErrorLabel.Visibility = Visibility.Collapsed;
        _errorKey = null;
        RefreshPageText();
        UpdateNext();
    }

    private string ShortcutLocations()
    {
        var desktop = _preview
            ? "C:\\Users\\Player\\Desktop"
            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var startMenu = _preview
            ? "C:\\Users\\Player\\AppData\\Roaming\\Microsoft\\Windows\\Start Menu\\Programs"
            : Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        var paths = new List<string>();
        if (DesktopShortcut.IsChecked == true)
        {
            paths.Add(Path.Combine(desktop, "Rensavia.lnk"));
        }

        if (StartMenuShortcut.IsChecked == true)
        {
            paths.Add(Path.Combine(startMenu, "Rensavia", "Rensavia.lnk"));
        }

        return paths.Count == 0 ? SetupText.Text("Setup.Shortcuts.None") : string.Join("\n", paths);
    }

    private void UpdateNext()
    {
        // This has the same early-call guard as RefreshLicense.
        if (NextButton == null)
        {
            return;
        }

        FolderText.IsEnabled = !_resolvingDirectory && !_installing;
        if (BrowseButton != null)
        {
            BrowseButton.IsEnabled = !_resolvingDirectory && !_installing;
        }

        NextButton.IsEnabled = _page switch
        {
            WizardPage.Welcome => _preview || EngineLauncher.HasEngine,
            WizardPage.License => AcceptLicense.IsChecked == true,
            WizardPage.Options => !_resolvingDirectory && !string.IsNullOrWhiteSpace(FolderText.Text),
            WizardPage.Confirm => !_resolvingDirectory &&
                !string.IsNullOrWhiteSpace(FolderText.Text) && (_preview || AcceptLicense.IsChecked == true),
            WizardPage.Progress => false,
            _ => true,
        };
    }

    private void AgreementChanged(object sender, RoutedEventArgs e)
    {
        UpdateNext();
    }

    private void FolderChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateNext();
    }

    private void Browse(object sender, RoutedEventArgs e)
    {
        if (_resolvingDirectory || _installing)
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = SetupText.Text("Setup.Browse.Title"),
            Multiselect = false,
        };
        if (Directory.Exists(FolderText.Text))
        {
            dialog.InitialDirectory = FolderText.Text;
        }

        if (dialog.ShowDialog(this) == true)
        {
            FolderText.Text = dialog.FolderName;
        }
    }

    private void Back(object sender, RoutedEventArgs e)
    {
        // This moves to the previous WizardPage value, which relies on the enum order.
        if (!_installing && _page is WizardPage.License or WizardPage.Options or WizardPage.Confirm)
        {
            RenderPage(_page - 1);
        }
    }

    private async void Next(object sender, RoutedEventArgs e)
    {
        if (_preview || _installing)
        {
            return;
        }

        if (_page == WizardPage.Finish)
        {
            Close();
            return;
        }

        if (_page == WizardPage.License && AcceptLicense.IsChecked != true)
        {
            return;
        }

        if (_page != WizardPage.Confirm)
        {
            RenderPage(_page + 1);
            return;
        }

        // Recheck every install precondition, since the button state alone is not relied on.
        if (_resolvingDirectory ||
            string.IsNullOrWhiteSpace(FolderText.Text) || AcceptLicense.IsChecked != true || !EngineLauncher.HasEngine)
        {
            return;
        }

        // The path is captured once so later edits to the folder box cannot change the target.
        _installedPath = FolderText.Text;
        _updateWasRunning = false;
        _installing = true;
        RenderPage(WizardPage.Progress);
        try
        {
            var progress = new Progress<InstallProgress>(ReportInstallProgress);
            var exitCode = await EngineLauncher.InstallAsync(
                _installedPath, DesktopShortcut.IsChecked == true, StartMenuShortcut.IsChecked == true, progress, _updateLifecycle);
            _updateWasRunning = _updateLifecycle.ClosedForUpdate;
            if (exitCode != 0)
            {
                throw new IOException(SetupText.Text("Setup.Error.InstallFailed", exitCode));
            }

            var launchExecutable = Path.Combine(_installedPath, "SelroTro.exe");
            if (!File.Exists(launchExecutable) ||
                FileVersionInfo.GetVersionInfo(launchExecutable).FileVersion?
                    .Split('+')[0] != Assembly.GetExecutingAssembly().GetName().Version?.ToString())
            {
                throw new IOException(SetupText.Text("Setup.Error.VersionUnverified"));
            }

            _installed = true;
            // Wait for the timer animation to reach 100. This relies on AdvanceProgress still
            // running with _installed set.
            _reportedProgress = 100;
            while (InstallBar.Value < 100)
            {
                await Task.Delay(16);
            }

            _progressTimer?.Stop();
            ProgressPercent.Text = "100%";
            RenderPage(WizardPage.Finish);
            // A language picked before installing is only saved after the install succeeds.
            if (_languageChoiceChanged)
            {
                await SaveLanguageChoiceAsync();
            }
            // A launch failure only shows an error here. It does not return the wizard to Confirm
            // like install failures do.
            try
            {
                _updateLifecycle.ReopenAfterVerifiedUpdate(launchExecutable, verified: true);
            }
            catch (Exception ex)
            {
                ShowError("Setup.Error.Launch", ex.Message);
            }
        }
        catch (Exception ex)
        {
            // RenderPage clears the error, so the page must be rendered before ShowError.
            RenderPage(WizardPage.Confirm);
            ShowError("Setup.Error.Operation", ex.Message);
        }
        finally
        {
            _progressTimer?.Stop();
            _installing = false;
            CloseButton.IsEnabled = true;
            LanguageSelector.IsEnabled = true;
            // After a successful update of an app that was running, the window closes once
            // ClosedForUpdate is no longer set.
            if (_updateWasRunning && _installed && _page == WizardPage.Finish &&
                !_updateLifecycle.ClosedForUpdate)
            {
                Close();
            }
        }
    }

    private async Task SaveLanguageChoiceAsync()
    {
        try
        {
            await new LanguagePreferenceStore().SaveAsync(_languagePreferencePath, _selectedLanguageCode);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("Setup.Error.LanguageSave", ex.Message);
        }
    }

    private void ReportInstallProgress(InstallProgress value)
    {
        if (!_installing || _page != WizardPage.Progress)
        {
            return;
        }

        var percent = Math.Clamp(value.Percent, 0, 99);
        if (percent < _reportedProgress)
        {
            return;
        }

        _reportedProgress = percent;
        _progressStage = value.Stage;
        ProgressStatus.Text = SetupText.Text(_progressStage);
    }

    private void AdvanceProgress(object? sender, EventArgs e)
    {
        if (!_installing || _page != WizardPage.Progress)
        {
            _progressTimer?.Stop();
            return;
        }

        var seconds = _progressClock.Elapsed.TotalSeconds;
        // Each tick advances by at most 0.05 s of elapsed time, so a stalled dispatcher cannot
        // make the bar jump.
        var delta = Math.Clamp(seconds - _lastProgressSeconds, 0, .05);
        _lastProgressSeconds = seconds;
        var current = InstallBar.Value;
        var cap = _installed ? 100d : 99d;
        var remaining = cap - current;
        if (remaining <= .001 && _installed)
        {
            InstallBar.Value = 100;
            ProgressPercent.Text = "100%";
            return;
        }

        // After install the bar fills at 12.5 %/s. Before that it chases the last report at
        // gap/1.6 per second, capped at 12.5, and never slower than remaining/80, so it keeps
        // creeping toward 99 without reports. For example, at 40 with 60 reported the rate is
        // 12.5, or 0.2 per 16 ms tick.
        var targetRate = _installed
            ? 12.5
            : Math.Max(remaining / 80, Math.Min(12.5, Math.Max(0, _reportedProgress - current) / 1.6));
        // A single tick never moves the bar more than half a percent.
        var advance = Math.Min(.5, Math.Max(0, targetRate * delta));
        InstallBar.Value = Math.Min(cap, current + advance);
        // Flooring keeps the text at 99% until the bar actually reaches 100.
        ProgressPercent.Text = Math.Floor(InstallBar.Value).ToString(CultureInfo.InvariantCulture) + "%";
    }

    private void Launch(object sender, RoutedEventArgs e)
    {
        if (_preview || !_installed || _installing)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(_installedPath, "SelroTro.exe"))
            {
                UseShellExecute = true,
                WorkingDirectory = _installedPath,
            });
            Close();
        }
        catch (Exception ex)
        {
            ShowError("Setup.Error.Launch", ex.Message);
        }
    }

    /// <summary>
    /// The key and arguments are kept so RefreshPageText can re-translate the error after a
    /// language change.
    /// </summary>
    private void ShowError(string key, params object[] arguments)
    {
        _errorKey = key;
        _errorArguments = arguments;
        ErrorLabel.Text = SetupText.Text(key, arguments);
        ErrorLabel.Visibility = Visibility.Visible;
    }

    private void Minimize(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void Exit(object sender, RoutedEventArgs e)
    {
        if (!_installing)
        {
            Close();
        }
    }

    /// <summary>
    /// Closing is refused while installing, whatever the source, e.g. Alt+F4.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_installing)
        {
            e.Cancel = true;
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // The first Escape only closes an open language list.
            if (LanguageSelector.IsDropDownOpen)
            {
                LanguageSelector.IsDropDownOpen = false;
            }
            else if (!_installing)
            {
                Close();
            }

            e.Handled = true;
        }
    }

    private static string VersionText =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";
    internal FrameworkElement Surface => RootSurface;

    /// <summary>
    /// This removes U+202A and U+202C and trims, so each piece can be given its own direction.
    /// </summary>
    internal static string StripDirectionalBidiIsolates(string value) =>
        value.Replace("\u202A", "").Replace("\u202C", "").Trim();
}
