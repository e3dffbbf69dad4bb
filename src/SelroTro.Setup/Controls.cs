using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelroTro.Setup;

/// <summary>Chamfered setup panel whose OnRender border follows the exact same polyline as the clip.</summary>
public sealed class CutPanel : Border
{
    public static readonly DependencyProperty CutProperty = DependencyProperty.Register(nameof(Cut), typeof(double), typeof(CutPanel), new FrameworkPropertyMetadata(8.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Cut { get => (double)GetValue(CutProperty); set => SetValue(CutProperty, value); }

    private Geometry Shape(double inset)
    {
        // Clamped at zero so a stroke wider than the panel still yields a valid figure.
        double width = Math.Max(0, ActualWidth - 2 * inset);
        double height = Math.Max(0, ActualHeight - 2 * inset);
        // Chamfer size is capped at a third of the shorter inner side so the two corners never
        // meet. For example, 18 wide with Cut 8 gives 6.
        double limit = Math.Min(Cut, Math.Min(width, height) / 3);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(limit + inset, inset), isFilled: true, isClosed: true);
            context.PolyLineTo([
                new Point(width + inset, inset),
                new Point(width + inset, height - limit + inset),
                new Point(width - limit + inset, height + inset),
                new Point(inset, height + inset),
                new Point(inset, limit + inset)
            ], isStroked: true, isSmoothJoin: false);
        }

        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Uses the actual size, not the slot, so the clip matches the drawn border.
    /// </summary>
    protected override Geometry GetLayoutClip(Size layoutSlotSize) => Shape(0);

    protected override void OnRender(DrawingContext dc)
    {
        double stroke = BorderThickness.Left;
        // Inset by half the stroke so the pen's outer edge lands on the clip outline instead of
        // being cut off. Only the left thickness is used.
        dc.DrawGeometry(Background, stroke > 0 ? new Pen(BorderBrush, stroke) : null, Shape(stroke / 2));
    }
}
