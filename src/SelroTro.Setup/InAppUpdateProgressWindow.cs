/*
 * A borderless, topmost window placed exactly over the app's progress bar, at the bounds the
 * request gives. It shows a 0–100 bar with a centred status text translated through SetupText.
 * Report only moves the bar forward. Fail switches the window to a state where a left click closes
 * it. Finish fills the bar.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelroTro.Setup;

/// <summary>Stands over the closed app's progress bar while the update replaces it.</summary>
internal sealed class InAppUpdateProgressWindow : Window
{
    private readonly ProgressBar _bar;
    private readonly TextBlock _status = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    private bool _failed;

    public InAppUpdateProgressWindow(global::VisionBotStudio.Core.Updates.InAppUpdateRequest request, int initialPercent)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = request.BarLeft;
        Top = request.BarTop;
        Width = request.BarWidth;
        Height = request.BarHeight;
        FlowDirection = SetupLocalization.Instance.Direction;
        // The starting value is clamped, so an initial percent of -5 shows as 0.
        _bar = new ProgressBar { Minimum = 0, Maximum = 100, Value = Math.Clamp(initialPercent, 0, 100) };
        Content = new Grid { Children = { _bar, _status } };
        // Before Fail is called, clicking does nothing, so the window cannot be dismissed while
        // the update runs.
        MouseLeftButtonUp += (_, _) =>
        {
            if (_failed)
            {
                Close();
            }
        };
    }

    internal void Report(InstallProgress progress)
    {
        // The bar never goes backwards. At 40, a report of 30 leaves it at 40, and a report of 120
        // is clamped to 100.
        _bar.Value = Math.Max(_bar.Value, Math.Clamp(progress.Percent, 0, 100));
        _status.Text = SetupText.Text(progress.Stage);
    }

    internal void Fail(string key)
    {
        _failed = true;
        _status.Text = SetupText.Text(key);
    }

    internal void Finish() => _bar.Value = 100;
}
