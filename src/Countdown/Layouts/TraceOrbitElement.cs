using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Valdemex.Theme;

namespace Valdemex.Countdown.Layouts;

/// <summary>
/// The live orbit of the Fall Card's trace, drawn for the current instant.
///
/// Four round-capped arcs in two bands, a light inner band and a dark outer band, each piece
/// placed at its own anchor angle. In every 1.4 s period a piece spends 1 s travelling once
/// around the ring on an ease-in-out curve, its arc stretching from its rest span toward its
/// stretch span and back on a half sine, and then rests at its anchor for the remainder. Each
/// piece has its own start delay.
///
/// The motion is closed-form in the time since the element was attached, so every frame is
/// computed from the clock alone.
/// </summary>
internal sealed class TraceOrbitElement : DefaultAnimatedElement
{
    private readonly Dictionary<(bool Light, double Thickness), Pen> _pens = new();
    private Brush _light;
    private Brush _dark;
    /// <summary>
    /// This is reset on attach, so each piece's cycle starts from zero whenever the element is
    /// shown again.
    /// </summary>
    private DateTime _appearedAt = DateTime.UtcNow;

    public TraceOrbitElement(Color light, Color dark)
    {
        _light = Frozen(light);
        _dark = Frozen(dark);
    }

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    public void SetColors(Color light, Color dark)
    {
        _light = Frozen(light);
        _dark = Frozen(dark);
        // A preset change keeps the window open; pens built before it would keep the old stage.
        _pens.Clear();
        InvalidateVisual();
    }

    protected override void OnAttached() => _appearedAt = DateTime.UtcNow;

    /// <summary>
    /// A pen is keyed by the two things that vary between pieces: which band's colour and how
    /// thick the stroke is, so frames reuse frozen pens instead of building new ones.
    /// </summary>
    private Pen PenFor(ShapeSpec spec)
    {
        var key = (spec.UsesLight, spec.Thickness);
        if (!_pens.TryGetValue(key, out var pen))
        {
            pen = new Pen(spec.UsesLight ? _light : _dark, spec.Thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            pen.Freeze();
            _pens[key] = pen;
        }
        return pen;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        double h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        // UtcNow is used here so a local clock shift does not jump the phase.
        double elapsed = (DateTime.UtcNow - _appearedAt).TotalSeconds;
        // Bands sit at r0 - 35 and r0 + 35. For a 400-wide square r0 is 220, which gives radii 185
        // and 255.
        double r0 = Math.Min(w, h) * 0.55;
        var origin = new Point(w / 2, h / 2);
        foreach (var spec in Specs)
        {
            State(spec, elapsed, out double displacement, out double arcSpan);
            double anchor = spec.AnchorAngle + displacement;
            // Angles run clockwise from three o'clock in screen coordinates (y down), so an
            // on-screen-clockwise arc is the +cos / +sin form.
            double half = Math.Max(0.001, arcSpan / 2);
            double r = r0 + spec.RadiusOffset;
            double a0 = (anchor - half) * Math.PI / 180;
            double a1 = (anchor + half) * Math.PI / 180;
            var from = new Point(origin.X + r * Math.Cos(a0), origin.Y + r * Math.Sin(a0));
            var to = new Point(origin.X + r * Math.Cos(a1), origin.Y + r * Math.Sin(a1));
            var g = new StreamGeometry();
            using (var gc = g.Open())
            {
                gc.BeginFigure(from, false, false);
                // The large-arc flag must follow the span, or arcs over 180 degrees would be drawn
                // the short way round.
                gc.ArcTo(to, new Size(r, r), 0, arcSpan > 180, SweepDirection.Clockwise, true, false);
            }
            g.Freeze();
            dc.DrawGeometry(null, PenFor(spec), g);
        }
    }

    private const double MotionDuration = 1.0;
    private const double CyclePeriod = 1.4;

    private static void State(ShapeSpec spec, double elapsed,
        out double displacement, out double arcSpan)
    {
        double t = elapsed - spec.StartDelay;
        // This is a floored modulo that stays in [0, 1.4) even while t is negative during the
        // start delay. For example, t = -0.2 gives step 1.2, which is at rest.
        double step = t - CyclePeriod * Math.Floor(t / CyclePeriod);
        if (step >= MotionDuration)
        {
            displacement = 0;
            arcSpan = spec.RestArcSpan;
            return;
        }
        double p = step / MotionDuration;
        // This is an ease-in-out over one full turn: 0 degrees at p = 0, 180 at p = 0.5, 360 at p
        // = 1. It ends where it began, so moving into the rest phase causes no jump.
        displacement = 360 * ((1 - Math.Cos(Math.PI * p)) / 2);
        // The stretch peaks at mid-travel (p = 0.5) and is 0 at both ends. A spec whose rest span
        // equals its stretch span does not change length.
        double stretch = Math.Sin(Math.PI * p);
        arcSpan = spec.RestArcSpan + (spec.StretchArcSpan - spec.RestArcSpan) * stretch;
    }

    /// <summary>
    /// Four pieces in two bands, two a band, anchored either side of three o'clock.
    /// </summary>
    private static readonly ShapeSpec[] Specs =
    {
        // Thin band
        new() { AnchorAngle = 25,  RadiusOffset = -35, RestArcSpan = 0.5, StretchArcSpan = 8,
                Thickness = 130, UsesLight = true,  StartDelay = 0 },
        new() { AnchorAngle = -25, RadiusOffset = -35, RestArcSpan = 28,  StretchArcSpan = 28,
                Thickness = 130, UsesLight = true,  StartDelay = 0.01 },
        // Thick band
        new() { AnchorAngle = 25,  RadiusOffset = 35,  RestArcSpan = 0.5, StretchArcSpan = 10,
                Thickness = 139, UsesLight = false, StartDelay = 0.5 },
        new() { AnchorAngle = -25, RadiusOffset = 35,  RestArcSpan = 30,  StretchArcSpan = 30,
                Thickness = 139, UsesLight = false, StartDelay = 0.51 },
    };

    private sealed class ShapeSpec
    {
        public double AnchorAngle;       // angular placement, degrees
        public double RadiusOffset;      // radius offset from the base radius, pt
        public double RestArcSpan;       // rest arc-span, degrees
        public double StretchArcSpan;    // peak arc span when stretching, degrees
        public double Thickness;         // stroke width, pt
        public bool UsesLight;           // light / dark brand stage
        public double StartDelay;        // stagger delay, seconds
    }
}
