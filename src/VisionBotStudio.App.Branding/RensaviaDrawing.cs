using System.Windows;
using System.Windows.Media;

namespace VisionBotStudio.App.Branding;

/// <summary>Vector geometry rendered as wordmark pixels.</summary>
public static class RensaviaDrawing
{
    private static readonly Geometry Mark = Geometry.Parse("M14,12 L37,12 34,18 20,18 18,23 31,23 29,29 16,29 13,37 6,37Z");

    public static void DrawWordmark(DrawingContext dc, Rect bounds)
    {
        // At angle 90 the gradient runs top to bottom, from white to grey.
        var text = new FormattedText("RENSAVIA", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Italic, FontWeights.Black, FontStretches.Normal), 48, new LinearGradientBrush(Colors.White, Color.FromRgb(0xA8, 0xB2, 0xC1), 90), 1);
        // Text is stretched to fill bounds exactly, without keeping its aspect. Pops undo the
        // pushes in reverse.
        dc.PushTransform(new TranslateTransform(bounds.X, bounds.Y)); dc.PushTransform(new ScaleTransform(bounds.Width / text.Width, bounds.Height / text.Height)); dc.DrawText(text, new Point(0, 0)); dc.Pop(); dc.Pop();
    }

    public static void DrawHeader(DrawingContext dc, double scale, string tagline)
    {
        // All header coordinates are in 1036-wide design units. The last Pop closes this scale.
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(8, 14, 18)), null, new Rect(134, 20, 395, 69));
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(8, 14, 18)), null, new Rect(20, 17, 80, 71));
        // The 48-unit badge is stretched to about 78x69 at (21,18), covering the dark square
        // behind it.
        dc.PushTransform(new TranslateTransform(21, 18)); dc.PushTransform(new ScaleTransform(1.62, 1.44));
        dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(238, 255, 34)), null, Geometry.Parse("M8,2 L46,2 46,40 40,46 2,46 2,8Z"));
        dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(8, 14, 18)), null, Mark);
        dc.Pop(); dc.Pop();
        DrawWordmark(dc, new Rect(138, 21, 383, 51));
        var slogan = new FormattedText(tagline, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, new SolidColorBrush(Color.FromRgb(0xA9, 0xB7, 0xCC)), 1);
        // The tagline shrinks horizontally to fit 360 units but never grows. Max avoids dividing
        // by zero on empty text. For example, width 450 gives 0.8.
        double tx = Math.Min(1, 360 / Math.Max(1, slogan.Width));
        dc.PushTransform(new TranslateTransform(151, 74)); dc.PushTransform(new ScaleTransform(tx, 1));
        dc.DrawText(slogan, default); dc.Pop(); dc.Pop();
        dc.Pop();
    }
}
