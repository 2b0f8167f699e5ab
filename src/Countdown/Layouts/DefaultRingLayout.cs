/*
 * Draws a circular countdown ring. DefaultRingArc strokes one ring: either the full circle, or a
 * clockwise arc from 12 o'clock whose length is Fraction. With a glow it draws a stack of wider,
 * fainter strokes under the line. DefaultRingLayout stacks a faint full track and three accent
 * arcs with glows of 90, 34 and 0 under centered digits and a caption. While loaded, it listens to
 * the view model's PropertyChanged and to CompositionTarget.Rendering. Each frame recomputes the
 * remaining fraction from TimeLeft/Duration and pulses the opacity of the two glow arcs. Property
 * changes update the digit text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Valdemex.Theme;

namespace Valdemex.Countdown.Layouts;

/// <summary>
/// A single arc of the default ring, drawn with vector geometry that carries its own glow.
/// Sweep starts at the top (12 o'clock) and grows clockwise.
/// </summary>
internal sealed class DefaultRingArc : FrameworkElement
{
    /// <summary>
    /// The element is ring + 2*Pad square and is placed at -Pad, so its center matches the ring's.
    /// The widest glow stroke (glow 90) is 15 + 180 = 195 wide, which reaches 97.5 past the radius
    /// and stays inside the 130 margin.
    /// </summary>
    public const double Pad = 130;   // padding so the outer glow isn't clipped

    private readonly double _ring;
    private readonly double _lineWidth;
    /// <summary>
    /// A track ignores Fraction and always draws the whole circle.
    /// </summary>
    private readonly bool _isTrack;
    /// <summary>
    /// Extra width added on each side of the widest glow stroke. A value of 0 draws one plain
    /// stroke instead.
    /// </summary>
    private readonly double _glow;
    private Color _color;
    private double _fraction;

    public DefaultRingArc(double ring, double lineWidth, Color color, bool isTrack, double glow = 0)
    {
        _ring = ring; _lineWidth = lineWidth; _color = color; _isTrack = isTrack; _glow = glow;
        // Starts full, so a new arc draws whole until its first Fraction update.
        _fraction = 1;
        Width = Height = ring + Pad * 2;
        // The arcs are stacked over each other, so they pass mouse input through.
        IsHitTestVisible = false;
    }

    public Color Color
    {
        get => _color;
        set { _color = value; InvalidateVisual(); }
    }

    public double Fraction
    {
        get => _fraction;
        set { _fraction = value; InvalidateVisual(); }
    }

    private Pen MakePen(double width, double alpha)
    {
        // Alpha is clamped to [0,1] before it is scaled to a byte. Only the RGB of _color is kept,
        // so in glow mode the color's own alpha has no effect.
        var brush = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * Math.Max(0, Math.Min(1, alpha))),
            _color.R, _color.G, _color.B));
        brush.Freeze();
        var p = new Pen(brush, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        p.Freeze();
        return p;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var center = new Point(Width / 2, Height / 2);
        var radius = _ring / 2;
        // A fraction at or below 0.0001 draws nothing, so once the countdown ends only the track
        // stays visible.
        double f = _isTrack ? 1 : Math.Max(0, Math.Min(1, _fraction));
        if (f <= 0.0001) return;

        Geometry? geo = null;
        // A fraction near 1 is drawn as an ellipse, because an arc whose start and end points
        // coincide renders nothing.
        bool full = f >= 0.9999;
        if (!full)
        {
            const double start = -90; // degrees, clockwise from 12 o'clock
            // In screen coordinates (y down), -90° is the top and angles grow clockwise. For f =
            // 0.25, end = 0°, which puts p1 at (center.X + radius, center.Y), the 3 o'clock point.
            double end = start + 360 * f;
            double a0 = start * Math.PI / 180, a1 = end * Math.PI / 180;
            var p0 = new Point(center.X + radius * Math.Cos(a0), center.Y + radius * Math.Sin(a0));
            var p1 = new Point(center.X + radius * Math.Cos(a1), center.Y + radius * Math.Sin(a1));

            var fig = new StreamGeometry();
            using (var ctx = fig.Open())
            {
                // The figure is unfilled and open, so only the curve is stroked.
                ctx.BeginFigure(p0, false, false);
                // isLargeArc is true once more than half the circle is covered. Without it, the
                // shorter way from p0 to p1 would be drawn.
                ctx.ArcTo(p1, new Size(radius, radius), 0, f > 0.5, SweepDirection.Clockwise, true, false);
            }
            fig.Freeze();
            geo = fig;
        }

        if (_glow > 0)
        {
            // Outward falloff: largest/faintest first, each step smaller & stronger.
            const int steps = 9;
            // Draws widest first so narrower, stronger strokes land on top.
            for (int i = steps; i >= 1; i--)
            {
                double t = i / (double)steps;
                double w = _lineWidth + 2 * _glow * t;
                // Worked example for glow 34. At i = 9 (t = 1), w = 15 + 68 = 83 and a = 0.16 ×
                // 0.15² ≈ 0.0036. At i = 1 (t ≈ 0.111), w ≈ 22.6 and a ≈ 0.16 × 0.906² ≈ 0.131.
                double a = 0.16 * (1 - t * 0.85) * (1 - t * 0.85);
                var pen = MakePen(w, a);
                if (full) dc.DrawEllipse(null, pen, center, radius, radius);
                else dc.DrawGeometry(null, pen, geo!);
            }
        }
        else
        {
            // A plain stroke keeps the color's own alpha, so the track's reduced opacity shows
            // here.
            var pen = MakePen(_lineWidth, _color.A / 255.0);
            if (full) dc.DrawEllipse(null, pen, center, radius, radius);
            else dc.DrawGeometry(null, pen, geo!);
        }
    }
}

/// <summary>
/// Default preset: a stack of concentric arc rings — a white track plus the accent arc at
/// several glow radii — with the digits centered on top.
/// </summary>
internal sealed class DefaultRingLayout : Canvas
{
    /// <summary>
    /// Diameter of the stroke centerline, and also the canvas size.
    /// </summary>
    private const double RingSize = 419;
    private const double LineWidth = 15;

    private readonly CountdownViewModel _vm;
    private readonly bool _useMinutes;
    private readonly DefaultRingArc _track;
    /// <summary>
    /// The three accent arcs always share one Fraction. _crisp has no glow and draws the solid line
    /// on top.
    /// </summary>
    private readonly DefaultRingArc _outer, _mid, _crisp;
    private readonly DefaultTrackedText _digits;
    private readonly DefaultTrackedText _caption;
    /// <summary>
    /// Guards Attach/Detach so each handler is added and removed once.
    /// </summary>
    private bool _attached;

    public DefaultRingLayout(CountdownViewModel vm, BrandPalette palette)
    {
        _vm = vm;
        // Read once here, so the digit size and the caption text are fixed for this instance.
        _useMinutes = vm.UsesMinutes;
        Width = Height = RingSize;

        _track = new DefaultRingArc(RingSize, LineWidth,
            BrandPalette.WithOpacity(palette.Light, 0.12), isTrack: true, glow: 0);
        _outer = new DefaultRingArc(RingSize, LineWidth, palette.Accent, isTrack: false, glow: 90);
        _mid = new DefaultRingArc(RingSize, LineWidth, palette.Accent, isTrack: false, glow: 34);
        _crisp = new DefaultRingArc(RingSize, LineWidth, palette.Accent, isTrack: false, glow: 0);

        // Child order is z-order: the track is at the bottom and the crisp arc is on top.
        foreach (var arc in new[] { _track, _outer, _mid, _crisp })
        {
            SetLeft(arc, -DefaultRingArc.Pad);
            SetTop(arc, -DefaultRingArc.Pad);
            Children.Add(arc);
        }

        _digits = new DefaultTrackedText
        {
            FontFamily = IndigoTheme.Display(FontWeights.ExtraBold),
            FontWeight = IndigoTheme.DisplayWeight(FontWeights.ExtraBold),
            FontSize = _useMinutes ? 146 : 176,
            Foreground = IndigoTheme.Fixed.TextBrush,
            Tracking = 2,
            MonospaceDigits = true,
            Text = vm.ClockText,
            HorizontalAlignment = HorizontalAlignment.Center,
            Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.55, BlurRadius = 16, ShadowDepth = 2, Direction = 270 },
        };
        _caption = new DefaultTrackedText
        {
            FontFamily = IndigoTheme.Ui(FontWeights.Bold),
            FontWeight = IndigoTheme.UiWeight(FontWeights.Bold),
            FontSize = 14,
            Foreground = palette.MintBrush,
            Tracking = 5,
            Text = _useMinutes ? "MINUTES" : "SECONDS",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        };

        var stack = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // A down-only Viewbox shrinks digits wider than 340 to fit but never enlarges them.
        stack.Children.Add(new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, MaxWidth = 340, HorizontalAlignment = HorizontalAlignment.Center, Child = _digits });
        stack.Children.Add(_caption);

        // The host has the ring's size, so the centered stack sits in the middle of the ring.
        var host = new Grid { Width = RingSize, Height = RingSize };
        host.Children.Add(stack);
        SetLeft(host, 0);
        SetTop(host, 0);
        Children.Add(host);

        // Follow the view model and the render loop only while loaded.
        Loaded += (_, _) => Attach();
        // Rendering is a static event, so removing the handler here stops frame work after unload.
        Unloaded += (_, _) => Detach();
    }

    public void ApplyPalette(BrandPalette p)
    {
        _track.Color = BrandPalette.WithOpacity(p.Light, 0.12);
        // Only the color changes here. OnFrame keeps driving Opacity for the glow arcs.
        _outer.Color = _mid.Color = _crisp.Color = p.Accent;
        _caption.Foreground = p.MintBrush;
    }

    private void Attach()
    {
        if (_attached) return;
        _attached = true;
        _vm.PropertyChanged += OnVm;
        CompositionTarget.Rendering += OnFrame;
        // Syncs immediately so the ring and digits don't show stale values until the next event or
        // frame.
        Sync();
    }

    private void Detach()
    {
        if (!_attached) return;
        _attached = false;
        _vm.PropertyChanged -= OnVm;
        CompositionTarget.Rendering -= OnFrame;
    }

    /// <summary>
    /// Bring the arcs and digits up to date the instant this layout is shown.
    /// </summary>
    private void Sync()
    {
        _outer.Fraction = _mid.Fraction = _crisp.Fraction = _vm.Fractional;
        // Updates the text without DefaultDigitMotion.Bump, so showing the layout does not animate
        // the digits.
        if (_digits.Text != _vm.ClockText) _digits.Text = _vm.ClockText;
    }

    private void OnVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Both property names count, but the text is compared first so Bump runs only on a visible
        // change.
        if (e.PropertyName is nameof(CountdownViewModel.Remaining) or nameof(CountdownViewModel.ClockText))
        {
            if (_digits.Text != _vm.ClockText)
            {
                _digits.Text = _vm.ClockText;
                DefaultDigitMotion.Bump(_digits);
            }
        }
    }

    // Static "breath": one sine swing on the glow opacity over a 4s cycle — no per-frame color churn.
    private static double BreathSwing(double t)
    {
        double period = 4;
        // u runs over [0,1) each 4 s. For t = 1, u = 0.25 and the swing is (1 − cos π/2)/2 = 0.5.
        // For t = 2 it is 1, and for t = 4 it is back to 0.
        double u = (t % period) / period;
        return (1 - Math.Cos(u * 2 * Math.PI)) / 2; // 0→1 each cycle
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        // Skipped when Duration is 0, which avoids a division by zero and leaves the arcs at their
        // last fraction.
        if (_vm.Duration > 0)
        {
            double left = Math.Max(0, Math.Min(1, _vm.TimeLeft(DateTime.Now) / _vm.Duration));
            // Changes below 0.00005 are ignored, so a frame with no visible progress triggers no
            // redraw.
            if (Math.Abs(left - _outer.Fraction) > 0.00005)
                _outer.Fraction = _mid.Fraction = _crisp.Fraction = left;
        }

        // The outer and middle glow layers breathe on the shared reference clock.
        double swing = BreathSwing(DefaultAnimatedElement.ReferenceSeconds());
        // The outer glow ranges over 0.65–0.95 and the middle over 0.6–0.85. The crisp arc is left
        // fully opaque.
        _outer.Opacity = 0.65 + 0.3 * swing;
        _mid.Opacity = 0.6 + 0.25 * swing;
    }
}
