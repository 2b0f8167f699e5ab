using System;
using System.Windows;
using System.Windows.Media;
using Valdemex.Theme;

namespace Valdemex.Countdown;

/// <summary>The reminder screen's bell: the brand bell on a soft halo, 112 pixels square.</summary>
public sealed class ReminderBellControl : FrameworkElement
{
    // A bell in a 24×24 box: the dome with its flared rim, then the clapper below.
    private static readonly Geometry Bell = Frozen(Geometry.Parse(
        "M12,2 C8.7,2 6,4.7 6,8 V13 L4,16 V17 H20 V16 L18,13 V8 C18,4.7 15.3,2 12,2 Z M9.5,18.5 A2.5,2.5 0 0 0 14.5,18.5 Z"));

    public ReminderBellControl()
    {
        Width = 112;
        Height = 112;
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var pal = BrandPalette.Valdemex;
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        double r = Math.Min(ActualWidth, ActualHeight) / 2;
        dc.DrawEllipse(BrandPalette.BrushWithOpacity(pal.Light, 0.12), null, c, r, r);
        // The 24-unit bell fills 60% of the halo, centred.
        double scale = r * 1.2 / 24;
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, c.X - 12 * scale, c.Y - 12 * scale));
        dc.DrawGeometry(BrandTheme.BellGradient, null, Bell);
        dc.Pop();
    }

    private static Geometry Frozen(Geometry g) { g.Freeze(); return g; }
}

/// <summary>The small clock glyph in the reminder screen's time tag, in the tag's mint.</summary>
public sealed class ReminderClockIcon : FrameworkElement
{
    public ReminderClockIcon()
    {
        Width = 14;
        Height = 14;
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var pen = new Pen(BrandPalette.Valdemex.MintBrush, 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        double r = Math.Min(ActualWidth, ActualHeight) / 2 - pen.Thickness / 2;
        dc.DrawEllipse(null, pen, c, r, r);
        // The hands: one up to twelve, one out to three.
        dc.DrawLine(pen, c, new Point(c.X, c.Y - r * 0.55));
        dc.DrawLine(pen, c, new Point(c.X + r * 0.5, c.Y));
    }
}
