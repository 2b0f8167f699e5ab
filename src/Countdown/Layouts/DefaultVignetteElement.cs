using System;
using System.Windows;
using System.Windows.Media;
using Valdemex.Theme;

namespace Valdemex.Countdown.Layouts;

/// <summary>
/// The radial vignette background. Two large radial glows orbit just beyond the left
/// and right edges on different periods (14s and 11s), so the field always looks alive
/// yet rarely visibly loops.
/// </summary>
internal sealed class DefaultVignetteElement : DefaultAnimatedElement
{
    private Color _accent;

    public DefaultVignetteElement(Color accent)
    {
        _accent = accent;
    }

    // The radials barely change frame to frame — render at ~30fps.
    protected override double MinFrameInterval => 1.0 / 30.0;

    public Color Accent
    {
        get => _accent;
        set { _accent = value; InvalidateVisual(); }
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Before layout, the size is zero, and there is nothing to paint.
        if (w <= 0 || h <= 0) return;

        double t = ReferenceSeconds();

        // Two glow sources drifting on different phases, sampled from the shared reference clock.
        double cycle1 = t / 14 * 2 * Math.PI;
        // The centers stay near x = -15% and x = 115% of the width, so they sit just outside the
        // left and right edges. Vertically they swing 18% to 82% of the height.
        var c1 = new Point(w * (-0.15 + 0.05 * Math.Cos(cycle1)),
                           h * (0.50 + 0.32 * Math.Sin(cycle1)));
        // Adding π starts the right glow half a cycle out of step with the left one.
        double cycle2 = t / 11 * 2 * Math.PI + Math.PI;
        var c2 = new Point(w * (1.15 + 0.05 * Math.Cos(cycle2)),
                           h * (0.50 + 0.32 * Math.Sin(cycle2)));

        var bounds = new Rect(0, 0, w, h);
        dc.DrawRectangle(Glow(c1), null, bounds);
        dc.DrawRectangle(Glow(c2), null, bounds);
    }

    private Brush Glow(Point center)
    {
        // Absolute mapping keeps the 700-unit radius in pixels, so the glow size doesn't depend on
        // element size.
        var brush = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = center,
            GradientOrigin = center,
            RadiusX = 700,
            RadiusY = 700,
        };
        // The peak alpha is about 31 of 255 (12%), fading to fully transparent at the radius.
        byte a = (byte)Math.Round(255 * 0.12);
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(a, _accent.R, _accent.G, _accent.B), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent.R, _accent.G, _accent.B), 1));
        return brush;
    }
}
