using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VisionBotStudio.App.Branding;
using VisionBotStudio.Core.Localization;

namespace SelroTro.Setup;

/// <summary>Window chrome composed from reference bitmaps around the branded header.</summary>
public sealed class ChromeArtwork : FrameworkElement
{
    /// <summary>
    /// Loaded once per type and frozen so every instance shares the bitmaps.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Images = new[]
    {
        "header-left", "header-middle", "header-right", "footer-left", "footer-middle", "footer-right",
        "footer-left-rise", "footer-right-rise", "edge-left-upper", "edge-right-upper", "edge-left-middle", "edge-right-middle"
    }.ToDictionary(name => name, name =>
    {
        var image = new BitmapImage(new System.Uri($"pack://application:,,,/SelroTro.Setup;component/Assets/ChromeReference/{name}.png"));
        image.Freeze();
        return image;
    });

    protected override void OnRender(DrawingContext dc)
    {
        // Slices with no positive size are skipped, so a tiny window just drops them.
        void Draw(string name, double x, double y, double width, double height)
        { if (width > 0 && height > 0) dc.DrawImage(Images[name], new Rect(x, y, width, height)); }
        // s only scales down: wider than 1036 stays 1:1 and the middle slices stretch. For
        // example, w=518 gives s=0.5.
        double w = ActualWidth, h = ActualHeight, s = Math.Min(1, w / 1036);
        double hl = 584 * s, hr = 382 * s, ht = 94 * s;
        Draw("header-left", 0, 0, hl, ht); Draw("header-middle", hl, 0, w - hl - hr, ht); Draw("header-right", w - hr, 0, hr, ht);
        // DrawHeader applies s itself, so it gets unscaled coordinates.
        RensaviaDrawing.DrawHeader(dc, s, SetupText.Text("app.Themes.SelroTroTheme.Text.3ffc1f762b"));
        // The upper edges end at 333*s, or 118*s above the bottom when the window is shorter.
        double joint = Math.Min(333 * s, h - 118 * s);
        Draw("edge-left-upper", 0, ht, 20 * s, joint - ht); Draw("edge-right-upper", w - 16 * s, ht, 16 * s, joint - ht);
        Draw("edge-left-middle", 0, joint, 8 * s, h - 108 * s - joint); Draw("edge-right-middle", w - 16 * s, joint, 16 * s, h - 118 * s - joint);
        Draw("footer-left-rise", 0, h - 108 * s, 38 * s, 52 * s); Draw("footer-right-rise", w - 25 * s, h - 118 * s, 25 * s, 62 * s);
        // hl and hr are reused as the footer corner widths.
        hl = 264 * s; hr = 262 * s; Draw("footer-left", 0, h - 56 * s, hl, 56 * s); Draw("footer-middle", hl, h - 56 * s, w - hl - hr, 56 * s); Draw("footer-right", w - hr, h - 56 * s, hr, 56 * s);
    }
}
